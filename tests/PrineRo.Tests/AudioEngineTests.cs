using System.Text.Json;
using NAudio.Wave;
using PrineRo.Audio;

namespace PrineRo.Tests;

public class AudioEngineTests
{
    [Fact]
    public void EngineSelfTestPasses() => EngineTests.Run();

    [Fact]
    public void Mp3DecodesThroughNLayerIntoRenderFormat()
    {
        // tone.mp3: 0.5 s of a 600 Hz sine at half scale, 22.05 kHz mono 64 kbit/s (made with lame),
        // an MPEG-2 Layer III file as low-rate announcements are.
        using var voice = MediaVoice.Open(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3"));
        var samples = new float[48000];
        Assert.Equal(samples.Length, voice.Read(samples, 0, samples.Length));
        // Past the encoder's start-up delay, 0.1 s to 0.4 s: a real decode gives the same sine on
        // both sides, at its level, crossing zero about 360 times (600 Hz, 0.3 s, 2 per cycle).
        var left = Enumerable.Range(4800, 14400).Select(frame => samples[frame * 2]).ToArray();
        Assert.Equal(left, Enumerable.Range(4800, 14400).Select(frame => samples[frame * 2 + 1]));
        Assert.InRange(left.Max(), .4f, .6f);
        Assert.InRange(left.Zip(left.Skip(1)).Count(p => p.First < 0 != p.Second < 0), 350, 370);
    }

    // A track of the test's own: 960 samples at a level taken from its name ("3.wav" is .3), then its end.
    sealed class Track(float level) : IVoice
    {
        int position;
        public WaveFormat WaveFormat => PlaybackEngine.Format;
        public double PositionMs => position / 96.0;
        public void Seek(double ms) => position = (int)(ms * 96);
        public int Read(float[] buffer, int offset, int count)
        {
            count = Math.Min(count, 960 - position);
            Array.Fill(buffer, level, offset, count);
            position += count;
            return count;
        }
        public void Dispose() { }
    }

    static JsonElement Command(object command) => JsonSerializer.SerializeToElement(command);

    // Each read takes half a track and answers the level that played first.
    static float Next(PlaybackEngine engine)
    {
        var buffer = new float[480];
        engine.Read(buffer, 0, buffer.Length);
        return buffer[0];
    }

    [Fact]
    public void PlaylistRepeatsAndForegroundSoundsResumeOrInterruptIt()
    {
        var reports = new List<RenderResult>();
        using var engine = new PlaybackEngine(Path.GetTempPath(),
            file => new Track(int.Parse(Path.GetFileNameWithoutExtension(file)) / 10f), reports.Add);
        void Start(string repeatMode) => engine.Handle(Command(new
            { type = "music-start", commandId = repeatMode, repeatMode, tracks = new[] { new { file = "1.wav" }, new { file = "2.wav" } } }));

        Start("one");
        Assert.Equal([.1f, .1f, .1f, .1f], Enumerable.Range(0, 4).Select(_ => Next(engine)));
        Start("all");
        Assert.Equal([.1f, .1f, .2f, .2f, .1f], Enumerable.Range(0, 5).Select(_ => Next(engine)));
        Start("off");
        Assert.Equal([.1f, .1f, .2f, .2f, 0f], Enumerable.Range(0, 5).Select(_ => Next(engine)));
        Assert.Equal("render-completed", reports.Last(r => r.commandId == "off").state);

        // The sound plays, then the playlist carries on from where it was.
        Start("all");
        Next(engine);
        engine.Handle(Command(new { type = "play", mediaFile = "3.wav", resumeMusicAfter = true }));
        Assert.Equal([.3f, .3f, .1f, .2f], Enumerable.Range(0, 4).Select(_ => Next(engine)));
        engine.Handle(Command(new { type = "play", mediaFile = "3.wav" }));
        Assert.Equal("render-interrupted", reports.Last(r => r.commandId == "all").state);
        Assert.Equal([.3f, .3f, 0f], Enumerable.Range(0, 3).Select(_ => Next(engine)));
    }

    [Fact]
    public void LivePageDropsRepeatedLateAndForeignChunks()
    {
        using var engine = new PlaybackEngine(Path.GetTempPath(), _ => throw new IOException("no media"), null);
        var pcm = Convert.ToBase64String(Enumerable.Repeat((byte)32, 640).ToArray());
        // 0.1 s a read: a 20 ms chunk plays out in the first and the second is silent again.
        bool Heard()
        {
            var buffer = new float[9600];
            engine.Read(buffer, 0, buffer.Length);
            return buffer.Any(x => x != 0f);
        }
        engine.Handle(Command(new { type = "live-page-start", sessionId = "p" }));
        engine.Handle(Command(new { type = "live-page-chunk", sessionId = "p", seq = 5, pcm }));
        Assert.True(Heard());
        Assert.False(Heard());
        foreach (var (sessionId, seq) in new[] { ("p", 5), ("p", 4), ("q", 6) })
            engine.Handle(Command(new { type = "live-page-chunk", sessionId, seq, pcm }));
        Assert.False(Heard());
        Assert.Equal("live-page", engine.PlayerState);
    }
}
