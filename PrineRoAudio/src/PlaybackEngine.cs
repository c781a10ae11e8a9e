#nullable enable
using System.Diagnostics;
using System.Text.Json;
using NAudio.Wave.SampleProviders;

namespace PrineRo.Audio;

/// <summary>
/// A decoded source in the engine's render format that can report and move its position.
/// </summary>
internal interface IVoice : ISampleProvider, IDisposable
{
    double PositionMs { get; }
    void Seek(double ms);
}

/// <summary>
/// One render report for the service. The members keep the lowercase JSON names the service reads,
/// so the record serialises as is.
/// </summary>
internal sealed record RenderResult(string? commandId, string? occurrenceKey, string state, string detail);

/// <summary>
/// A place in the mix for a voice that is still being made (e.g. synthesised speech): silence until
/// Complete hands the real voice over, then that voice.
/// </summary>
internal sealed class DeferredVoice : IVoice
{
    // Complete arrives on the producer's thread while Read runs on the audio thread.
    readonly object gate = new();
    IVoice? voice;
    bool disposed;
    public WaveFormat WaveFormat => PlaybackEngine.Format;
    public double PositionMs { get { lock (gate) return voice?.PositionMs ?? 0; } }
    public void Seek(double ms) { lock (gate) voice?.Seek(ms); }

    public void Complete(IVoice result)
    {
        lock (gate) if (!disposed) { voice = result; return; }
        // The slot was cancelled before the result came, so nobody else will ever dispose it.
        result.Dispose();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (gate)
        {
            if (voice != null) return voice.Read(buffer, offset, count);
            // The full count keeps the slot alive in the mix while it waits.
            Array.Clear(buffer, offset, count);
            return count;
        }
    }

    public void Dispose() { lock (gate) { disposed = true; voice?.Dispose(); voice = null; } }
}

/// <summary>
/// The Main PA mix: one foreground sound (bell, speaker test, scenario loop or live page) in front
/// of an optional music playlist, rendered in Format through the master OutputGain.
/// </summary>
internal sealed class PlaybackEngine : ISampleProvider, IDisposable
{
    public static WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public WaveFormat WaveFormat => Format;
    public OutputGain OutputVolume { get; } = new();
    public string LastError { get; private set; } = "";
    // A Stopwatch timestamp of the last Read: NativeOutput reads it to tell the device still pulls.
    public long LastRead { get; private set; }
    public string PlayerState
    {
        get
        {
            lock (gate)
                return current?.Page != null ? "live-page" : current != null ? "playing"
                    : music == null ? "reserved" : music.Paused ? "paused" : "playing-music";
        }
    }

    // Read runs on the audio thread and Handle on the command thread; both take this lock.
    readonly object gate = new();
    readonly string root;
    readonly Func<string, IVoice> open;
    readonly Action<RenderResult>? report;
    Sound? current;
    Playlist? music;
    int scenarioPriority;

    public PlaybackEngine(string root, Func<string, IVoice> open, Action<RenderResult>? report)
    {
        this.root = root;
        this.open = open;
        this.report = report;
    }

    public void SetOutputVolume(int percent, bool muted) { lock (gate) OutputVolume.Set(percent, muted); }
    public void SetScenarioPriority(int priority) { lock (gate) scenarioPriority = priority; }

    public void StopAll()
    {
        lock (gate)
        {
            StopCurrent("render-interrupted");
            StopMusic("render-interrupted");
            scenarioPriority = 0;
        }
    }

    public void Dispose() => StopAll();

    public int Read(float[] buffer, int offset, int count)
    {
        lock (gate)
        {
            LastRead = Stopwatch.GetTimestamp();
            // The output stays open while idle, so the buffer is always filled, with silence first.
            Array.Clear(buffer, offset, count);
            // An ended sound hands the rest of the buffer to what plays next (the next track, music
            // after a bell, a loop from its start). Two empty pulls in a row mean nothing more is
            // coming now, e.g. an empty loop file, and the rest stays silent.
            for (int filled = 0, empty = 0; filled < count && Active is { } sound;)
            {
                var read = Pull(sound, buffer, offset + filled, count - filled);
                if (read > 0) (filled, empty) = (filled + read, 0);
                else if (++empty == 2) break;
            }
            // An emergency loop has its own level, so the routine volume and mute stay as saved.
            (current?.Gain ?? OutputVolume).Apply(buffer, offset, count);
            return count;
        }
    }

    Sound? Active => current ?? (music is { Paused: false } ? music.Track : null);

    /// <summary>
    /// Reads one stretch of the sound at its own volume. At its end (0) or failure it loops, moves
    /// to the next track or finishes, and returns 0.
    /// </summary>
    int Pull(Sound sound, float[] buffer, int offset, int count)
    {
        try
        {
            var read = sound.Source.Read(buffer, offset, count);
            if (read > 0)
            {
                if (sound.Volume != 1f)
                    for (var i = offset; i < offset + read; i++) buffer[i] *= sound.Volume;
                if (!sound.Job.Started) { sound.Job.Started = true; Report(sound.Job, "render-started", ""); }
                return read;
            }
            if (sound.Loop) ((IVoice)sound.Source).Seek(0);
            else if (sound == current) StopCurrent("render-completed");
            else NextTrack(true);
        }
        catch (Exception ex)
        {
            // A failing decoder takes down only its own sound (or playlist); rendering goes on.
            Array.Clear(buffer, offset, count);
            LastError = ex.Message;
            if (sound == current) StopCurrent("render-failed", ex.Message);
            else StopMusic("render-failed", ex.Message);
        }
        return 0;
    }

    public void Handle(JsonElement command)
    {
        lock (gate)
        {
            var job = new Job(Text(command, "commandId"), Text(command, "occurrenceKey"));
            try { Dispatch(command, Text(command, "type"), job); }
            catch (Exception ex) { Finish(job, "render-failed", ex.Message); throw; }
        }
    }

    void Dispatch(JsonElement c, string? type, Job job)
    {
        var volume = (float)((Number(c, "volume") ?? 100) / 100);
        if (type is "play" or "speaker-test" or "music-start" or "scenario-loop-start" or "live-page-start")
        {
            // Not for the Main PA: the endpoints play it.
            if (c.TryGetProperty("computerOutput", out var main) && main.ValueKind == JsonValueKind.False) return;
            // A bell delayed past 30 s (e.g. queued while the host was down) must not ring late;
            // without a time the comparison is false.
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Number(c, "time") > 30000)
            { Finish(job, "render-failed", "expired"); return; }
            if ((Number(c, "priority") ?? 0) < scenarioPriority)
            { Finish(job, "render-failed", "suppressed by a higher-priority scenario"); return; }
        }
        switch (type)
        {
            case "play":
                Start(new Sound(Open(Text(c, "mediaFile")), volume, job), c);
                break;
            case "speaker-test":
                // A 2 s, 1 kHz tone the engine makes itself, so a test needs no media file.
                var tone = new SignalGenerator(Format.SampleRate, Format.Channels) { Frequency = 1000, Gain = .25 };
                Start(new Sound(tone.Take(TimeSpan.FromSeconds(2)), volume, job), c);
                break;
            case "music-start":
                var files = c.GetProperty("tracks").EnumerateArray().Select(t => CheckName(Text(t, "file"))).ToArray();
                if (files.Length == 0) throw new InvalidOperationException("The playlist has no tracks.");
                StopMusic("render-interrupted");
                music = new Playlist(files, Text(c, "repeatMode"), volume, job)
                    { Track = new Sound(Open(files[0]), volume, job) };
                break;
            case "music-pause" or "music-resume":
                if (music != null) music.Paused = type == "music-pause";
                break;
            case "music-next":
                if (music != null) NextTrack(false);
                break;
            case "stop-audio":
                StopAll();
                break;
            case "scenario-loop-start":
                var voice = Open(Text(c, "mediaFile"));
                OutputGain? gain = null;
                // Unmuted at the emergency level: an alarm must be heard even when routine audio is muted.
                if (Number(c, "emergencyMainPercent") is { } percent) (gain = new OutputGain()).Set((int)percent, false);
                Start(new Sound(voice, volume, job) { Loop = true, Gain = gain }, c);
                break;
            case "scenario-loop-stop":
                if (current is { Loop: true }) StopCurrent("render-interrupted");
                break;
            case "live-page-start":
                // The desktop's 16 kHz 16-bit mono PCM is widened and resampled to Format; an
                // empty buffer reads as silence, so the page stays on air between chunks.
                var page = new BufferedWaveProvider(new WaveFormat(16000, 16, 1)) { DiscardOnBufferOverflow = true };
                var pcm = new WdlResamplingSampleProvider(new MonoToStereoSampleProvider(page.ToSampleProvider()), Format.SampleRate);
                Start(new Sound(pcm, volume, job) { Page = page, PageSession = Text(c, "sessionId") }, c);
                break;
            case "live-page-chunk":
                // Chunks of another session, or repeated and late ones, are dropped.
                var seq = (long)(Number(c, "seq") ?? 0);
                if (current?.Page is not { } buffer || current.PageSession != Text(c, "sessionId") ||
                    seq <= current.PageSeq) break;
                current.PageSeq = seq;
                var bytes = Convert.FromBase64String(Text(c, "pcm") ?? "");
                buffer.AddSamples(bytes, 0, bytes.Length);
                break;
            case "live-page-stop":
                if (current?.Page != null && current.PageSession == Text(c, "sessionId")) StopCurrent("render-completed");
                break;
            case "output-volume":
                SetOutputVolume((int)(Number(c, "percent") ?? 100),
                    c.TryGetProperty("muted", out var muted) && muted.ValueKind == JsonValueKind.True);
                break;
            case "scenario-priority":
                SetScenarioPriority((int)(Number(c, "priority") ?? 0));
                break;
            default:
                throw new InvalidOperationException($"Unknown command type '{type}'.");
        }
    }

    void Start(Sound sound, JsonElement command)
    {
        StopCurrent("render-interrupted");
        // A foreground sound interrupts music; with resumeMusicAfter the playlist stays, unread,
        // and carries on from the same place once the sound has ended.
        if (!(command.TryGetProperty("resumeMusicAfter", out var resume) && resume.ValueKind == JsonValueKind.True))
            StopMusic("render-interrupted");
        current = sound;
    }

    void NextTrack(bool ended)
    {
        var list = music!;
        if (ended && list.Repeat == "one") { ((IVoice)list.Track!.Source).Seek(0); return; }
        (list.Track!.Source as IDisposable)?.Dispose();
        list.Track = null;
        if (++list.Index == list.Files.Length)
        {
            if (list.Repeat != "all") { StopMusic("render-completed"); return; }
            list.Index = 0;
        }
        // A track that cannot be opened ends the playlist rather than leaving it without a track.
        try { list.Track = new Sound(Open(list.Files[list.Index]), list.Volume, list.Job); }
        catch (Exception ex) { StopMusic("render-failed", ex.Message); throw; }
    }

    void StopCurrent(string state, string detail = "")
    {
        if (current is not { } sound) return;
        current = null;
        (sound.Source as IDisposable)?.Dispose();
        Finish(sound.Job, state, detail);
    }

    void StopMusic(string state, string detail = "")
    {
        if (music is not { } list) return;
        music = null;
        (list.Track?.Source as IDisposable)?.Dispose();
        Finish(list.Job, state, detail);
    }

    /// <summary>
    /// Only a bare file name inside the media folder is accepted: no parent reference, no rooted or
    /// drive path (checked by hand, so "C:\x" is refused on Linux too) and no sub-folder.
    /// </summary>
    static string CheckName(string? name) =>
        string.IsNullOrEmpty(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0
            ? throw new InvalidOperationException($"'{name}' is not a file in the media folder.")
            : name;

    IVoice Open(string? name) => open(Path.Combine(root, CheckName(name)));

    void Finish(Job job, string state, string detail)
    {
        // The end of a command is reported once, whichever way it ends.
        if (job.Done) return;
        job.Done = true;
        Report(job, state, detail);
    }

    void Report(Job job, string state, string detail)
    {
        if (job.CommandId != null) report?.Invoke(new RenderResult(job.CommandId, job.OccurrenceKey, state, detail));
    }

    static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>A command as the service tracks it; a playlist's tracks share their command's.</summary>
    sealed class Job(string? commandId, string? occurrenceKey)
    {
        public readonly string? CommandId = commandId, OccurrenceKey = occurrenceKey;
        public bool Started, Done;
    }

    sealed class Sound(ISampleProvider source, float volume, Job job)
    {
        public readonly ISampleProvider Source = source;
        public readonly float Volume = volume;
        public readonly Job Job = job;
        public bool Loop;
        public OutputGain? Gain;
        public BufferedWaveProvider? Page;
        public string? PageSession;
        public long PageSeq = long.MinValue;
    }

    sealed class Playlist(string[] files, string? repeat, float volume, Job job)
    {
        public readonly string[] Files = files;
        public readonly string? Repeat = repeat;
        public readonly float Volume = volume;
        public readonly Job Job = job;
        public int Index;
        public bool Paused;
        public Sound? Track;
    }
}
