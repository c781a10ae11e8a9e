/*
 * Plays the engine on one device through a WASAPI exclusive stream, with the driver pulling
 * samples by calling the engine's Read. The constructor picks the first format in its list that
 * the device supports in exclusive mode. It adapts the engine's 48 kHz stereo float output to that
 * format by mixing down, resampling and converting sample width. The object owns the device and
 * the engine: both are disposed with it, or when construction fails. Healthy combines the driver's
 * stop event with how recently the engine was read.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PrineRo.Audio;

internal sealed class NativeOutput : IDisposable
{
    public MMDevice Device { get; }
    public PlaybackEngine Engine { get; }
    /// <summary>
    /// Gives a generic message when a stall, not a stop event, made the output unhealthy.
    /// </summary>
    public string Error
        => error != "" ? error : "The selected audio device stopped rendering.";
    /// <summary>
    /// For the first 5 s after opening the output counts as healthy; after that it needs a Read in
    /// the last 5 s. A stalled stream without a stop event therefore still shows as unhealthy.
    /// </summary>
    public bool Healthy => error == "" && player.PlaybackState == PlaybackState.Playing &&
        (Stopwatch.GetElapsedTime(started).TotalSeconds < 5 ||
         Stopwatch.GetElapsedTime(Engine.LastRead).TotalSeconds < 5);

    volatile string error = "";
    readonly long started = Stopwatch.GetTimestamp();
    readonly WasapiOut player;

    public NativeOutput(MMDevice device, PlaybackEngine engine)
    {
        Device = device;
        Engine = engine;
        try
        {
            using var client = device.AudioClient;
            var format = new[]
            {
                new WaveFormat(48000, 16, 2),
                new WaveFormat(44100, 16, 2),
                WaveFormat.CreateIeeeFloatWaveFormat(48000, 2),
                new WaveFormat(48000, 24, 2),
                new WaveFormat(44100, 24, 2),
                new WaveFormat(48000, 16, 1),
                new WaveFormat(44100, 16, 1)
            }.FirstOrDefault(f => client.IsFormatSupported(AudioClientShareMode.Exclusive, f))
                ?? throw new InvalidOperationException("The selected device has no supported exclusive audio format.");
            ISampleProvider provider = engine;
            if (format.Channels == 1) provider = new StereoToMonoSampleProvider(provider);
            if (format.SampleRate != PlaybackEngine.Format.SampleRate)
                provider = new WdlResamplingSampleProvider(provider, format.SampleRate);
            IWaveProvider rendered = format.Encoding == WaveFormatEncoding.IeeeFloat
                ? provider.ToWaveProvider()
                : format.BitsPerSample == 24 ? new SampleToWaveProvider24(provider)
                    : new SampleToWaveProvider16(provider);
            player = new WasapiOut(device, AudioClientShareMode.Exclusive, true, 100);
            player.PlaybackStopped += (_, e) => error = e.Exception?.Message ?? "The audio driver stopped the exclusive stream.";
            player.Init(rendered);
            player.Play();
        }
        catch
        {
            player?.Dispose();
            engine.Dispose();
            device.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try { player.Stop(); } finally { player.Dispose(); Engine.Dispose(); Device.Dispose(); }
    }
}
