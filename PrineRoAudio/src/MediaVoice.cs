/*
 * Turns a decoded file stream into stereo float samples at the engine's rate, so every voice the
 * engine mixes shares one format. ConvertSource builds the conversion chain from the reader,
 * duplicating mono and resampling when the rates differ. Seek moves the reader and then builds a
 * new chain. The voice owns the reader: the reader is disposed with the voice, or at once when the
 * constructor's conversion fails.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PrineRo.Audio;

internal sealed class MediaVoice : IVoice
{
    readonly WaveStream reader;
    ISampleProvider source;
    public WaveFormat WaveFormat => PlaybackEngine.Format;
    public double PositionMs => reader.CurrentTime.TotalMilliseconds;
    public double DurationMs => reader.TotalTime.TotalMilliseconds;

    public MediaVoice(WaveStream stream)
    {
        reader = stream;
        try { source = ConvertSource(); }
        catch { reader.Dispose(); throw; }
    }

    ISampleProvider ConvertSource()
    {
        ISampleProvider provider = reader.ToSampleProvider();
        if (provider.WaveFormat.Channels == 1)
            provider = new MonoToStereoSampleProvider(provider);
        if (provider.WaveFormat.Channels != 2)
            throw new InvalidOperationException("Use a mono or stereo audio file for the dedicated PA.");
        return provider.WaveFormat.SampleRate == PlaybackEngine.Format.SampleRate
            ? provider
            : new WdlResamplingSampleProvider(provider, PlaybackEngine.Format.SampleRate);
    }

    public int Read(float[] buffer, int offset, int count) => source.Read(buffer, offset, count);

    public void Seek(double ms)
    {
        // The upper bound is kept at or above 0, so an empty file gives the range 0 to 0 instead
        // of a minimum above the maximum, which Math.Clamp rejects.
        reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(ms, 0, Math.Max(0, reader.TotalTime.TotalMilliseconds - 1)));
        source = ConvertSource();
    }

    public void Dispose() => reader.Dispose();

    public static IVoice Open(string file) => new MediaVoice(Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".wav" => new WaveFileReader(file),
        ".mp3" => new Mp3FileReaderBase(file, format => new NLayer.NAudioSupport.Mp3FrameDecompressor(format)),
        _ => new MediaFoundationReader(file)
    });
}
