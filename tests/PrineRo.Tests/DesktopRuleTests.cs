/*
 * Checks the desktop's WPF-free rules against fake service delegates and literal JSON. A
 * SchedulerSwitch is built from a read delegate and a write delegate; ChangeAsync answers
 * "already", "canceled" or "changed", and leaves Paused null when a write is not confirmed.
 * Observe accepts a poll only when no change is running and the poll carries the current
 * Generation. The model readers are checked for their defaults and text formats.
 */
using System.Text.Json;
using PrineRo.Desktop;

namespace PrineRo.Tests;

// The desktop's rules that run without WPF: the scheduler switch and the model classes' JSON readers.
public class DesktopRuleTests
{
    // A switch over a service whose state is the list's next read, counting writes.
    static (SchedulerSwitch Switch, List<bool> Writes) Over(Queue<bool> reads, Func<bool, bool>? answer = null)
    {
        var writes = new List<bool>();
        // Each read dequeues the next value, so a switch that reads more often than the queue
        // allows fails with InvalidOperationException.
        return (new SchedulerSwitch(() => Task.FromResult(reads.Dequeue()), paused =>
        {
            writes.Add(paused);
            // With no answer given, the write echoes the requested state, which confirms it.
            return Task.FromResult(answer?.Invoke(paused) ?? paused);
        }), writes);
    }

    [Fact]
    public async Task SchedulerSwitchAnswersAlreadyCanceledAndChanged()
    {
        // The first read already reports paused, so the confirm callback, which throws, must never
        // run and nothing is written.
        var (already, alreadyWrites) = Over(new([true]));
        Assert.Equal("already", await already.ChangeAsync(true, _ => throw new InvalidOperationException("asked")));
        Assert.True(already.Paused);
        Assert.Empty(alreadyWrites);

        // The confirm callback declines, so Paused keeps the value read and nothing is written.
        var (canceled, canceledWrites) = Over(new([false]));
        Assert.Equal("canceled", await canceled.ChangeAsync(true, _ => Task.FromResult(false)));
        Assert.False(canceled.Paused);
        Assert.Empty(canceledWrites);

        // The first read gives false before the write and the second gives true after it, which
        // confirms the change.
        var (changed, changedWrites) = Over(new([false, true]));
        Assert.Equal("changed", await changed.ChangeAsync(true, paused => Task.FromResult(paused)));
        Assert.True(changed.Paused);
        Assert.False(changed.Busy);
        Assert.Equal([true], changedWrites);
    }

    [Fact]
    public async Task SchedulerSwitchForgetsThePauseStateWhenAWriteIsNotConfirmed()
    {
        // The service answers the other state, the write fails, or the state read back differs.
        var (unacknowledged, _) = Over(new([false]), paused => !paused);
        var (failed, _) = Over(new([false]), _ => throw new HttpRequestException("service stopped"));
        // The state read back after writing true is still false.
        var (moved, _) = Over(new([false, false]));
        foreach (var change in new[] { unacknowledged, failed, moved })
        {
            // ThrowsAnyAsync is used because each case fails with a different exception type.
            await Assert.ThrowsAnyAsync<Exception>(() => change.ChangeAsync(true, _ => Task.FromResult(true)));
            Assert.Null(change.Paused);
            Assert.False(change.Busy);
        }
    }

    [Fact]
    public async Task SchedulerSwitchIgnoresPollsTakenBeforeOrDuringAChange()
    {
        // The read stays pending until SetResult, so the change is still running when the poll
        // arrives.
        var read = new TaskCompletionSource<bool>();
        var change = new SchedulerSwitch(() => read.Task, paused => Task.FromResult(paused));
        var before = change.Generation;
        var running = change.ChangeAsync(false, _ => Task.FromResult(true));
        // A poll that arrives during a change is refused, even when it carries the current
        // generation.
        Assert.False(change.Observe(true, change.Generation));
        read.SetResult(false);
        Assert.Equal("already", await running);
        // A generation taken before the change is stale once the change ends.
        Assert.False(change.Observe(true, before));
        Assert.False(change.Paused);
        Assert.True(change.Observe(true, change.Generation));
        Assert.True(change.Paused);
    }

    [Fact]
    public void ModelClassesReadServiceJsonByTheirRules()
    {
        static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        // The number 3 is dropped from the zone list, and the other ids are joined with ", ".
        var endpoint = EndpointEditor.FromJson(Json("""{"zoneIds":["gym",3,"north"],"online":true}"""));
        Assert.Equal(("gym, north", "Online"), (endpoint.ZonesText, endpoint.Status));
        // A quoted "true" does not count as online, so the label is shown, and missing zone ids
        // read as "all".
        var quoted = EndpointEditor.FromJson(Json("""{"online":"true","connectionLabel":"Asleep"}"""));
        Assert.Equal(("all", "Asleep"), (quoted.ZonesText, quoted.Status));

        // Duplicates, non-numbers, blanks and 9 are dropped, and first-seen order is kept.
        Assert.Equal([1, 5], new MusicScheduleEditor { DaysText = "1, 1,x,9,5," }.Days());
        var music = MusicScheduleEditor.FromJson(Json("""{"days":[0,6],"enabled":null,"volume":1.5}"""));
        // A null enabled reads as false, a volume of 1.5 falls back to 80, and ComputerOutput
        // defaults to true.
        Assert.Equal(("0,6", false, 80, true), (music.DaysText, music.Enabled, music.Volume, music.ComputerOutput));
        // Missing days default to 1 through 5.
        Assert.Equal("1,2,3,4,5", MusicScheduleEditor.FromJson(Json("{}")).DaysText);

        var plan = Json("""{"code":"school","trialDays":30,"maxEndpoints":25}""");
        // A unitAmount of 1999 becomes 19.99, the currency is shown in upper case, and "year"
        // reads as Annual.
        var yearly = LicensePlanChoice.FromJson(plan, Json("""{"interval":"year","unitAmount":1999,"currency":"eur"}"""));
        Assert.Equal(("EUR 19.99", "Annual", "30 days", "school", "25 endpoints / 1 site(s)"), (yearly.Price, yearly.Billing, yearly.Trial, yearly.Name, yearly.Capacity));
        // A fractional unitAmount prices as 0.00, and the defaults are USD, Monthly and 14 days.
        // endpointsIncluded replaces the capacity text.
        var unpriced = LicensePlanChoice.FromJson(Json("""{"endpointsIncluded":true}"""), Json("""{"unitAmount":12.5}"""));
        Assert.Equal(("USD 0.00", "Monthly", "14 days", "All endpoint features included"), (unpriced.Price, unpriced.Billing, unpriced.Trial, unpriced.Capacity));

        // The skipped count is appended only when it is nonzero, and the label otherwise reads
        // "audio".
        Assert.Equal("12 files (+3 skipped)", BackupEntry.FromJson(Json("""{"audioFiles":12,"skippedAudioFiles":3}""")).SizeLabel);
        Assert.Equal("7 audio", BackupEntry.FromJson(Json("""{"audioFiles":7,"skippedAudioFiles":0}""")).SizeLabel);
    }
}
