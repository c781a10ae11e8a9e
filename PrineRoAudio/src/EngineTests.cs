/*
 * Runs a console self-test of the playback engine and its parts, and stops at the first failed
 * check by throwing. Run first hands Check to the gain tests. It then drives PlaybackEngine
 * instances with JSON commands through Handle and pulls audio with Read, as the audio thread
 * would. It asserts on samples, PlayerState, LastError and the reports given to the report
 * callback. FakeVoice stands in for decoders, so opened files, failures and disposal can be
 * counted. The checks on one engine run in order and share its state, so each relies on what the
 * earlier ones left.
 */
using System.Text.Json;
using NAudio.Utils;
using NAudio.Wave;

namespace PrineRo.Audio;

internal static class EngineTests
{
    static int assertions;

    /// <summary>
    /// Throwing stops the run at the first failure, so no later check runs against an engine left
    /// in an unexpected state.
    /// </summary>
    static void Check(bool ok, string label)
    {
        if (!ok) throw new Exception("FAIL: " + label);
        assertions++;
        Console.WriteLine("PASS: " + label);
    }

    /// <summary>
    /// Clone detaches the element from the parsed document, so it stands on its own and can be
    /// handled more than once, as the bell below is.
    /// </summary>
    static JsonElement Event(string json) => JsonDocument.Parse(json).RootElement.Clone();

    public static void Run()
    {
        OutputGainTests.Run(Check);

        var root = Path.GetTempPath();
        // The factory ignores the file name, so any media file opens as a FakeVoice of constant
        // .25 samples.
        using (var emergencyLevel = new PlaybackEngine(root, file => new FakeVoice(), null))
        {
            var emergencyBuffer = new float[960];
            emergencyLevel.SetOutputVolume(25, true);
            // emergencyMainPercent gives the loop its own unmuted OutputGain at 150%, so one read
            // gives .25 x 1.5 = .375: audible and within ±1 despite the saved 25% mute.
            emergencyLevel.Handle(Event("""{"type":"scenario-loop-start","mediaFile":"drill.wav","priority":90,"emergencyMainPercent":150}"""));
            emergencyLevel.Read(emergencyBuffer, 0, emergencyBuffer.Length);
            Check(emergencyBuffer.Any(x => x != 0f) &&
                  emergencyBuffer.All(x => Math.Abs(x) <= 1f),
                "emergency bypasses routine mute with bounded gain");
            Check(emergencyLevel.OutputVolume.Percent == 25 && emergencyLevel.OutputVolume.Muted,
                "emergency never overwrites saved routine volume");
            emergencyLevel.StopAll();

            // Once the emergency loop has stopped, the normal muted signal chain resumes.
            emergencyLevel.Handle(Event("""{"type":"speaker-test","priority":60}"""));
            emergencyLevel.Read(emergencyBuffer, 0, emergencyBuffer.Length);
            // All zero because the master gain never rendered during the emergency, so Set put it
            // straight at 0 instead of ramping.
            Check(emergencyBuffer.All(x => x == 0f),
                "routine mute is restored after emergency stop");
        }

        var opened = new List<FakeVoice>();
        // bad.wav fails when opened, before anything is added to opened; decode-error.wav opens
        // but throws on its first Read.
        using var e = new PlaybackEngine(root, file => {
            if (Path.GetFileName(file) == "bad.wav") throw new IOException("Invalid audio file");
            var v = new FakeVoice(Path.GetFileName(file) == "decode-error.wav");
            opened.Add(v);
            return v;
        }, null);

        var buffer = new float[960];
        Check(e.Read(buffer, 0, buffer.Length) == buffer.Length && buffer.All(x => x == 0f),
            "idle renders continuous silence");

        // Open throws inside Dispatch before Start, so Handle reports render-failed, rethrows, and
        // no sound is started.
        try { e.Handle(Event("""{"type":"play","mediaFile":"bad.wav"}""")); }
        catch (IOException) { }
        Check(e.Read(buffer, 0, buffer.Length) == buffer.Length,
            "invalid file cannot terminate rendering");

        e.Handle(Event("""{"type":"play","mediaFile":"decode-error.wav"}"""));
        e.Read(buffer, 0, buffer.Length);
        // Pull catches the decode exception, records LastError and stops only that sound; with no
        // music the state reads reserved.
        Check(e.LastError != "" && e.PlayerState == "reserved",
            "decoder error is isolated to the failed voice");

        // A JSON null is not a number, so the volume falls back to 100.
        e.Handle(Event("""{"type":"speaker-test","volume":null}"""));
        e.Read(buffer, 0, buffer.Length);
        Check(buffer.Any(x => x != 0f), "good audio plays after failed decoding");
        e.StopAll();

        e.Handle(Event("""{"type":"music-start","sessionId":"m","tracks":[{"file":"one.wav"},{"file":"two.wav"}],"repeatMode":"off"}"""));
        Check(e.PlayerState == "playing-music", "playlist starts");
        e.Handle(Event("""{"type":"music-pause"}"""));
        e.Read(buffer, 0, buffer.Length);
        Check(buffer.All(x => x == 0f) && e.PlayerState == "paused",
            "music pause retains reservation");
        e.Handle(Event("""{"type":"music-next"}"""));
        // The count is three: decode-error.wav, one.wav, and two.wav opened by music-next; bad.wav
        // threw before it could be added.
        Check(opened.Count == 3, "next selects second track without releasing output");
        e.Handle(Event("""{"type":"music-resume"}"""));
        e.Read(buffer, 0, buffer.Length);
        Check(buffer.Any(x => x != 0f), "music resumes");

        // resumeMusicAfter keeps the playlist behind the test, so stop-audio has both a foreground
        // sound and music to clear.
        e.Handle(Event("""{"type":"speaker-test","resumeMusicAfter":true}"""));
        e.Handle(Event("""{"type":"stop-audio"}"""));
        Check(e.PlayerState == "reserved", "stop clears music and foreground, keeps silence");

        var before = opened.Count;
        // Each name holds a slash, backslash or colon, so CheckName throws
        // InvalidOperationException before the factory is called. If Handle accepted one, the
        // plain Exception thrown next would escape the catch and end the run.
        foreach (var bad in new[] { "../escape.wav", "C:\\escape.wav", "dir/file.wav" })
            try { e.Handle(Event(JsonSerializer.Serialize(new { type = "play", mediaFile = bad }))); throw new Exception("Path escape accepted"); }
            catch (InvalidOperationException) { }
        Check(opened.Count == before, "only files inside local media library are opened");

        e.SetScenarioPriority(100);
        e.Handle(Event("""{"type":"speaker-test","priority":50}"""));
        Check(e.PlayerState == "reserved", "lower-priority test cannot interrupt emergency");

        // StopAll also resets the scenario priority to 0, which lets the page at priority 75
        // start.
        e.StopAll();
        e.Handle(Event("""{"type":"live-page-start","sessionId":"p","priority":75}"""));
        // 640 bytes are 320 16-bit samples, 20 ms at 16 kHz; every byte pair gives the same
        // nonzero value.
        var pcm = Enumerable.Repeat((byte)32, 640).ToArray();
        e.Handle(Event(JsonSerializer.Serialize(new { type = "live-page-chunk", sessionId = "p", seq = 1, pcm = Convert.ToBase64String(pcm) })));
        e.Read(buffer, 0, buffer.Length);
        Check(e.PlayerState == "live-page" && buffer.Any(x => x != 0f), "live paging PCM reaches native render stream");
        e.Handle(Event("""{"type":"live-page-stop","sessionId":"wrong"}"""));
        Check(e.PlayerState == "live-page", "stale live stop ignored");
        e.Handle(Event("""{"type":"live-page-stop","sessionId":"p"}"""));
        Check(e.PlayerState == "reserved", "live stop leaves output reserved");

        // The command is 60 s old, past the 30 s limit, so Dispatch reports it expired and starts
        // nothing.
        var stale = JsonSerializer.Serialize(new {
            type = "speaker-test",
            time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000
        });
        e.Handle(Event(stale));
        Check(e.PlayerState == "reserved", "expired bell commands never replay");

        e.Handle(Event("""{"type":"scenario-loop-start","mediaFile":"loop.wav","priority":100}"""));
        // FakeVoice returns 0 once its position has moved, so the second read reaches end of
        // source; the loop seeks to 0 and reads again in the same call.
        e.Read(buffer, 0, buffer.Length);
        e.Read(buffer, 0, buffer.Length);
        Check(e.PlayerState == "playing", "scenario loop survives end of source");
        e.Handle(Event("""{"type":"scenario-loop-stop"}"""));
        Check(e.PlayerState == "reserved", "scenario loop stop takes effect immediately");
        e.Handle(Event("""{"type":"speaker-test","computerOutput":false}"""));
        Check(e.PlayerState == "reserved", "endpoint-only command cannot play on main PA");

        // Each FakeVoice was disposed when its sound failed, was replaced or was stopped, so this
        // checks that no path skipped it.
        e.Dispose();
        Check(opened.All(v => v.Disposed), "all decoder resources are disposed");

        using (var deferred = new DeferredVoice())
        {
            Check(deferred.Read(buffer, 0, buffer.Length) == buffer.Length &&
                  buffer.All(x => x == 0f), "speech pending slot renders silence");
            // Complete after Dispose must dispose the late voice itself, since the slot no longer
            // holds anything.
            deferred.Dispose();
            var cancelled = new FakeVoice();
            deferred.Complete(cancelled);
            Check(cancelled.Disposed, "cancelled speech disposes late synthesis result");
        }

        using (var stream = new MemoryStream()) {
            // IgnoreDisposeStream lets the writer finish the WAV header on dispose without closing
            // the MemoryStream. 8820 bytes are 4410 samples: 0.1 s of 16-bit mono silence.
            using (var writer = new WaveFileWriter(new IgnoreDisposeStream(stream),
                          new WaveFormat(44100, 16, 1)))
                writer.Write(new byte[8820], 0, 8820);
            stream.Position = 0;
            using var media = new MediaVoice(new WaveFileReader(stream));
            Check(media.Read(buffer, 0, buffer.Length) > 0,
                "Windows decoder resamples real 44.1kHz mono WAV into the fixed render format");
            media.Seek(0);
            Check(media.Read(buffer, 0, buffer.Length) > 0,
                "Windows decoder can seek without replacing the output device");
        }

        var renderEvents = new List<RenderResult>();
        // The bells carry a commandId, so the engine reports each of their state changes to
        // renderEvents.
        using (var report = new PlaybackEngine(root, _ => new FakeVoice(), renderEvents.Add))
        {
            var bell = Event("""{"type":"play","mediaFile":"bell.wav","occurrenceKey":"today|bell|10:45","commandId":"test"}""");
            report.Handle(bell);
            Check(renderEvents.Count == 0, "dispatch is not reported as playback");
            report.Read(buffer, 0, buffer.Length);
            Check(renderEvents.Last().state == "render-started", "first decoded samples report render start");
            // The second read gets 0 from FakeVoice, so StopCurrent reports completed and the
            // render loop then finds nothing active.
            report.Read(buffer, 0, buffer.Length);
            Check(renderEvents.Last().state == "render-completed" && renderEvents.Count == 2, "EOF reports render complete exactly once");

            // Each Handle call makes a new Job, so the same command reports afresh.
            report.Handle(bell);
            report.StopAll();
            Check(renderEvents.Last().state == "render-interrupted", "stop before EOF reports interruption");
            report.SetScenarioPriority(100);
            // A missing priority counts as 0, which is below 100, so the bell fails with a report
            // instead of vanishing.
            report.Handle(bell);
            Check(renderEvents.Last().state == "render-failed", "suppressed bell is not a silent success");
        }
        Console.WriteLine($"Native audio self-test: {assertions} assertions passed.");
    }

    sealed class FakeVoice : IVoice
    {
        bool fail;
        int position;
        public bool Disposed;
        public FakeVoice(bool fail = false) => this.fail = fail;
        public WaveFormat WaveFormat => PlaybackEngine.Format;
        public double PositionMs => position / 96.0;
        public void Seek(double ms) => position = (int)(ms * 96.0);
        public int Read(float[] buffer, int offset, int count)
        {
            if (fail) throw new IOException("decode failed");
            if (position > 0) return 0;
            Array.Fill(buffer, .25f, offset, count);
            position += count;
            return count;
        }
        public void Dispose() => Disposed = true;
    }
}
