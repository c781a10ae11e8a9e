/*
 * Applies the master level and mute to interleaved stereo blocks, ramping the gain and limiting
 * peaks so output stays within ±1. Set stores the target level. Apply runs once per rendered
 * block: it moves the gain toward the target by a fixed step per frame, cleans and scales each
 * sample pair, then scales the pair down together when either sample exceeds full scale.
 * OutputGainTests checks these rules directly, then through a PlaybackEngine fed by a voice that
 * never ends.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PrineRo.Audio;

internal sealed class OutputGain
{
    /// <summary>
    /// This is the gain change per stereo frame: a full swing from 0 to 1 takes 240 frames, 5 ms at
    /// 48 kHz.
    /// </summary>
    const float Step = 1f / 240f;
    public int Percent { get; private set; } = 100;
    public bool Muted { get; private set; }
    public bool Limiting => Stopwatch.GetElapsedTime(lastLimited).TotalSeconds < 1;

    float gain = 1f;
    long lastLimited;
    bool rendered;

    public void Set(int percent, bool muted)
    {
        // Muting leaves Percent as it is, so unmuting returns to the saved level.
        Percent = Math.Clamp(percent, 0, 200);
        Muted = muted;
        // Before the first Apply the gain jumps straight to the target, so a persisted mute is
        // silent from the first sample; later changes ramp.
        if (!rendered) gain = Target;
    }

    float Target => Muted ? 0f : Percent / 100f;

    public void Apply(float[] samples, int offset, int count)
    {
        rendered = true;
        // The loop steps through frames in pairs from offset. With an odd count, the last lone
        // sample is treated as a left channel and nothing past the count is written.
        for (var index = offset; index < offset + count; index += 2)
        {
            gain += Math.Clamp(Target - gain, -Step, Step);
            // Non-finite samples become 0 and the rest are held to ±16 first, so the gain multiply
            // and 1/abs stay finite.
            var left = float.IsFinite(samples[index])
                ? Math.Clamp(samples[index], -16f, 16f) * gain : 0f;
            var pairAvailable = index + 1 < offset + count;
            var right = pairAvailable && float.IsFinite(samples[index + 1])
                ? Math.Clamp(samples[index + 1], -16f, 16f) * gain : 0f;
            var abs = Math.Max(Math.Abs(left), Math.Abs(right));
            // One factor for both channels keeps their ratio: left 2 and right 1 give a limit of
            // .5 and write 1 and .5.
            var limit = abs <= 1f ? 1f : 1f / abs;
            if (limit < 1f) lastLimited = Stopwatch.GetTimestamp();
            samples[index] = Math.Clamp(left * limit, -1f, 1f);
            if (pairAvailable)
                samples[index + 1] = Math.Clamp(right * limit, -1f, 1f);
        }
    }
}

internal static class OutputGainTests
{
    public static void Run(Action<bool, string> check)
    {
        var gain = new OutputGain();
        var defaultSignal = new[] { .25f, -.25f };
        gain.Apply(defaultSignal, 0, defaultSignal.Length);
        check(defaultSignal[0] == .25f && defaultSignal[1] == -.25f,
            "default master gain leaves normal recordings unchanged");

        // The ramp from 1 to 2 takes 240 of the 480 frames, so the last sample is .25 x 2 while
        // the first is only .25 x (1 + 1/240).
        gain.Set(200, false);
        var quiet = Enumerable.Repeat(.25f, 960).ToArray();
        gain.Apply(quiet, 0, quiet.Length);
        check(Math.Abs(quiet[^1] - .5f) < .00001f,
            "200 percent boosts quiet audio by two times the signal amplitude");
        check(quiet[0] < .26f && quiet[2] > quiet[0],
            "gain changes ramp without sudden level jumps");

        var loud = new[] { 1f, .5f, -1f, -.5f };
        // The gain is now 2, so the pair 1, .5 becomes 2, 1 and is limited back to 1, .5; the
        // second pair likewise comes back to -1, -.5.
        gain.Apply(loud, 0, loud.Length);
        check(loud.All(x => float.IsFinite(x) && Math.Abs(x) <= 1f) &&
              loud[0] == 1f && loud[1] == .5f,
            "linked limiter bounds peaks and preserves stereo balance");
        check(gain.Limiting, "limiter activity is observable by the control UI");

        var malformed = new[] { 9f, float.NaN, float.PositiveInfinity,
            float.MaxValue, float.MinValue, 9f };
        // Only indices 1 to 4 are touched. NaN and infinity become 0; MaxValue and MinValue clamp
        // to ±16, double to ±32, then limit to ±1.
        gain.Apply(malformed, 1, 4);
        check(malformed[0] == 9f && malformed[5] == 9f &&
              malformed.Skip(1).Take(4).All(x => float.IsFinite(x) && Math.Abs(x) <= 1f),
            "malformed samples are contained and read offsets are respected");

        gain.Set(200, true);
        var muted = Enumerable.Repeat(.25f, 1920).ToArray();
        // 960 frames cover the 480-frame ramp from 2 down to 0.
        gain.Apply(muted, 0, muted.Length);
        check(muted[^1] == 0f && gain.Percent == 200 && gain.Muted,
            "mute ramps to silence and retains the previous volume");

        var immediateMute = new OutputGain();
        immediateMute.Set(175, true);
        var firstMuted = new[] { .8f, .8f };
        immediateMute.Apply(firstMuted, 0, firstMuted.Length);
        check(firstMuted.All(x => x == 0f),
            "persisted mute is respected on the very first sample");

        int opened = 0;
        // One shared voice that never ends and counts its seeks, so a reopened or restarted track
        // would show in opened or Seeks.
        var voice = new ContinuousVoice();
        using (var routed = new PlaybackEngine(Path.GetTempPath(),
            _ => { opened++; return voice; }, null))
        {
            using var music = JsonDocument.Parse("""
                {"type":"music-start","sessionId":"continuity","volume":100,
                 "tracks":[{"file":"test.wav"}]}
            """);
            routed.Handle(music.RootElement);
            var rendered = new float[1920];
            routed.Read(rendered, 0, rendered.Length);
            var position = voice.PositionMs;
            // The master ramps from 1 to 2 within the next read's 960 frames, so .25 ends as .5.
            routed.SetOutputVolume(200, false);
            routed.Read(rendered, 0, rendered.Length);
            check(opened == 1 && voice.PositionMs > position && voice.Seeks == 0 &&
                  routed.PlayerState == "playing-music",
                "volume change keeps the same music decoder and playback position");
            check(Math.Abs(rendered[^1] - .5f) < .00001f,
                "master boost reaches the native music rendering path");

            routed.SetOutputVolume(200, true);
            routed.Read(rendered, 0, rendered.Length);
            position = voice.PositionMs;
            routed.Read(rendered, 0, rendered.Length);
            check(rendered.All(x => x == 0f) && voice.PositionMs > position &&
                  routed.PlayerState == "playing-music",
                "muting does not pause or stop the current playlist");
            routed.SetOutputVolume(100, false);
            routed.Read(rendered, 0, rendered.Length);
            check(rendered[^1] == .25f && opened == 1 && voice.Seeks == 0,
                "unmute resumes audibility without replaying or restarting the song");

            routed.StopAll();
            // The master at 0 ramps down from 1 during the first read, so the second read is fully
            // silent while the page stays on.
            routed.SetOutputVolume(0, false);
            using var pageStart = JsonDocument.Parse("""{"type":"live-page-start","sessionId":"page"}""");
            routed.Handle(pageStart.RootElement);
            var pcm = Convert.ToBase64String(
                Enumerable.Repeat((byte)32, 6400).ToArray());
            using var pageChunk = JsonDocument.Parse(JsonSerializer.Serialize(new {
                type = "live-page-chunk", sessionId = "page", seq = 1, pcm
            }));
            routed.Handle(pageChunk.RootElement);
            routed.Read(rendered, 0, rendered.Length);
            routed.Read(rendered, 0, rendered.Length);
            check(rendered.All(x => x == 0f) && routed.PlayerState == "live-page",
                "live paging follows the same Main PA gain without ending its session");
            routed.StopAll();

            // Track .25 x volume .8 x master 1.5 = .3; the ramp from 0 reaches 1.5 after 360
            // frames, well inside the read.
            routed.SetOutputVolume(150, false);
            using var sample = JsonDocument.Parse("""{"type":"play","mediaFile":"test.wav","volume":80}""");
            routed.Handle(sample.RootElement);
            routed.Read(rendered, 0, rendered.Length);
            check(Math.Abs(rendered[^1] - .3f) < .0001f,
                "bell-level volume multiplies the master gain; scheduled media values need not change");
        }
    }

    sealed class ContinuousVoice : IVoice
    {
        int position;
        public int Seeks;
        public WaveFormat WaveFormat => PlaybackEngine.Format;
        public double PositionMs => position / 96.0;
        public void Seek(double ms)
        {
            Seeks++;
            position = (int)(ms * 96.0);
        }
        public int Read(float[] samples, int offset, int count)
        {
            Array.Fill(samples, .25f, offset, count);
            position += count;
            return count;
        }
        public void Dispose() { }
    }
}
