/*
 * Holds bindable editing models for playlist tracks and music schedules, plus a guard for
 * switching the scheduler between paused and running. Schedules are read from a JSON element, with
 * a default for each missing field. SchedulerSwitch runs one change at a time through injected
 * read and write delegates and verifies each change by reading it back. Its generation counter
 * stops status readings taken around a change from overwriting that change's outcome.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PrineRo.Desktop;

public sealed class PlaylistTrackEditor(string id, string name, bool selected) : INotifyPropertyChanged
{
    private bool _selected = selected;
    public string Id { get; } = id;
    public string Name { get; } = name;
    public bool Selected
    {
        get => _selected;
        // Raises PropertyChanged only when the value actually differs, so setting the same value
        // again does not notify bindings.
        set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class MusicScheduleEditor
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Campus Music";
    public bool Enabled { get; set; } = true;
    public string StartTime { get; set; } = "07:00";
    public string StopTime { get; set; } = "08:00";
    public string DaysText { get; set; } = "1,2,3,4,5";
    public string PlaylistId { get; set; } = "morning";
    public int Volume { get; set; } = 80;
    public bool ComputerOutput { get; set; } = true;
    public string EndpointScope => "All endpoints";
    public bool EndpointOutput { get; set; }

    /// <summary>
    /// Parses DaysText into distinct day numbers from 0 to 6, kept in first-seen order. Entries
    /// that are not integers, or that fall outside the range, are dropped. For example, "1,
    /// 2,x,2,9" yields [1, 2], and empty text yields an empty array.
    /// </summary>
    public int[] Days() => DaysText
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(x => int.TryParse(x, out var day) ? day : -1)
        .Where(x => x is >= 0 and <= 6)
        .Distinct()
        .ToArray();

    public static MusicScheduleEditor FromJson(JsonElement item)
    {
        static string S(JsonElement x, string name, string fallback) => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
        static int N(JsonElement x, string name, int fallback) => x.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;
        var days = item.TryGetProperty("days", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? string.Join(',', arr.EnumerateArray().Select(x => x.GetInt32()))
            : "1,2,3,4,5";
        return new MusicScheduleEditor
        {
            Id = S(item, "id", ""), Name = S(item, "name", "Campus Music"), Enabled = ReadBool(item, "enabled", true),
            StartTime = S(item, "startTime", "07:00"), StopTime = S(item, "stopTime", "08:00"),
            DaysText = days, PlaylistId = S(item, "playlistId", "morning"), Volume = N(item, "volume", 80),
            ComputerOutput = ReadBool(item, "computerOutput", true), EndpointOutput = ReadBool(item, "endpointOutput", false)
        };
    }
    /// <summary>
    /// A missing property returns the fallback. A present property counts as true only when it is
    /// JSON true, so a string or number reads as false even when the fallback is true.
    /// </summary>
    internal static bool ReadBool(JsonElement x, string name, bool fallback = false) => !x.TryGetProperty(name, out var v) ? fallback : v.ValueKind == JsonValueKind.True;
}

internal sealed class SchedulerSwitch(Func<Task<bool>> read, Func<bool, Task<bool>> write)
{
    public bool? Paused { get; private set; }
    public bool Busy { get; private set; }
    public int Generation { get; private set; }
    public bool Observe(bool? paused, int generation)
    {
        if (Busy || generation != Generation) return false;
        Paused = paused;
        return true;
    }
    /// <summary>
    /// Returns "busy", "already", "canceled" or "changed". It throws when the write is not
    /// acknowledged or the read-back differs. Generation rises on entry and again on exit: from 4
    /// it goes to 5, then 6, so Observe rejects readings tagged 4 or 5.
    /// </summary>
    public async Task<string> ChangeAsync(bool targetPaused, Func<bool, Task<bool>> confirm)
    {
        if (Busy) return "busy";
        Busy = true;
        Generation++;
        try
        {
            Paused = await read();
            if (Paused == targetPaused) return "already";
            if (!await confirm(targetPaused)) return "canceled";
            if (await write(targetPaused) != targetPaused) throw new InvalidOperationException("The service did not acknowledge the requested scheduler state.");
            Paused = await read();
            if (Paused != targetPaused) throw new InvalidOperationException("The scheduler state changed before verification. Refresh status and review it before trying again.");
            return "changed";
        }
        catch
        {
            // After any failure the real state is unknown, so Paused is cleared to null rather
            // than left at a stale value.
            Paused = null;
            throw;
        }
        finally
        {
            Busy = false;
            Generation++;
        }
    }
}
