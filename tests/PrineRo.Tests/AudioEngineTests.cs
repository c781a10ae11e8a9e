using PrineRo.Audio;

namespace PrineRo.Tests;

public class AudioEngineTests
{
    [Fact]
    public void EngineSelfTestPasses() => EngineTests.Run();

    [Fact]
    public void Mp3DecodesThroughNLayerIntoRenderFormat()
    {
        // tone.mp3: 0.3 s of a 440 Hz sine at half scale, 44.1 kHz mono 64 kbit/s (made with lame).
        using var voice = MediaVoice.Open(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3"));
        var samples = new float[19200];
        Assert.Equal(samples.Length, voice.Read(samples, 0, samples.Length));
        Assert.Equal(PlaybackEngine.Format, voice.WaveFormat);
        // The second 0.1 s is past the encoder's start-up delay: a real decode gives the same sine
        // on both sides, at its level, crossing zero about 88 times (440 Hz, 0.1 s, 2 per cycle).
        var left = Enumerable.Range(4800, 4800).Select(frame => samples[frame * 2]).ToArray();
        Assert.Equal(left, Enumerable.Range(4800, 4800).Select(frame => samples[frame * 2 + 1]));
        Assert.InRange(left.Max(), .4f, .6f);
        Assert.InRange(left.Zip(left.Skip(1)).Count(p => p.First < 0 != p.Second < 0), 84, 92);
    }
}
