using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    void ImportBellsFromPdf_Click(object sender, RoutedEventArgs e) => ImportBells(false);

    void ImportBellsByHand_Click(object sender, RoutedEventArgs e) => ImportBells(true);

    void ImportBells(bool manual)
    {
        var schedule = SelectedSchedule();
        if (schedule == null) return;
        // The importer checks its times against the rows on screen, which may hold unsaved edits,
        // and its bells join them there; nothing reaches the service until Save.
        var importer = new BellImportWindow(schedule.Name, ScheduleEvents, BellMedia, manual) { Owner = this };
        if (importer.ShowDialog() != true) return;
        foreach (var item in importer.Result) ScheduleEvents.Add(item);
        ScheduleStatusText.Text = $"{importer.Result.Count} bell(s) added. Save to keep them.";
    }

    ScheduleEditor? SelectedSchedule()
    {
        var schedule = _schedules.FirstOrDefault(x => x.Id == ScheduleBox.SelectedValue as string);
        if (schedule == null) MessageBox.Show(this, "Choose a schedule first.", "PrineRo");
        return schedule;
    }

    async void SaveSchedule_Click(object sender, RoutedEventArgs e)
    {
        var schedule = SelectedSchedule();
        if (schedule == null) return;
        try
        {
            using var _ = await _api.PostAsync("api/schedules/save", new { id = schedule.Id, name = schedule.Name, events = ScheduleEvents });
            // Only a save the service accepted reaches _schedules, and it takes clones so later
            // edits on screen stay unsaved again.
            schedule.Events.Clear();
            schedule.Events.AddRange(ScheduleEvents.Select(x => x.Clone()));
            ScheduleStatusText.Text = $"{schedule.Name} saved with {schedule.Events.Count} bell(s).";
            // The month view counts this schedule's bells.
            PaintCalendarMonth();
        }
        catch (Exception error) { ShowError("Save schedule", error); }
    }

    // Called at the end of LoadEditorsAsync, after the schedules, so the week boxes can show them.
    async Task LoadCalendarAsync()
    {
        using var doc = await _api.GetAsync("api/calendar");
        var root = doc.RootElement;
        _calendarWeekMaps.Clear();
        foreach (var week in Items(root, "weeks"))
            _calendarWeekMaps.Add(Enumerable.Range(0, 7).ToDictionary(day => day, day => Text(week, day.ToString())));
        // This pads the maps to the four week rows and selects each box's schedule.
        ConfigureWeekSelectors();
        CycleWeeksBox.SelectedIndex = Math.Clamp(Number(root, "cycleWeeks", 1), 1, 4) - 1;
        CalendarStartPicker.SelectedDate = CalendarRotation.Date(Text(root, "startDate")) ?? DateTime.Today;
        CalendarExceptions.Clear();
        foreach (var item in Items(root, "exceptions"))
            CalendarExceptions.Add(new CalendarExceptionEditor { StartDate = Text(item, "startDate"), EndDate = Text(item, "endDate"),
                ScheduleId = Text(item, "scheduleId"), Disabled = Bool(item, "disabled") });
        PaintCalendarMonth();
    }

    async void SaveCalendar_Click(object sender, RoutedEventArgs e)
    {
        // Exception dates are typed into the grid; the service reads them as yyyy-MM-dd only.
        if (CalendarExceptions.Any(x => CalendarRotation.Date(x.StartDate) == null || CalendarRotation.Date(x.EndDate) == null))
        {
            MessageBox.Show(this, "Write each exception's dates as yyyy-MM-dd, for example 2025-12-22.", "PrineRo"); return;
        }
        try
        {
            // Only the weeks the rotation uses are sent, each with all seven days ("" is no bells).
            using var _ = await _api.PostAsync("api/calendar/save", new
            {
                cycleWeeks = _calendarCycleWeeks,
                startDate = (CalendarStartPicker.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                weeks = _calendarWeekMaps.Take(_calendarCycleWeeks).Select(map => Enumerable.Range(0, 7).ToDictionary(day => day.ToString(), day => map.GetValueOrDefault(day, ""))),
                exceptions = CalendarExceptions
            });
            CalendarStatusText.Text = "Calendar saved.";
        }
        catch (Exception error) { ShowError("Save calendar", error); }
    }

    // The page's panel hears every schedule box's SelectionChanged as it bubbles up, and the start
    // picker's change, so the month view follows the rotation as it is edited.
    void CalendarInput_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingEditors) PaintCalendarMonth();
    }

    // A cell's new text is committed only after CellEditEnding, so the repaint waits for it.
    void CalendarExceptions_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.InvokeAsync(PaintCalendarMonth, DispatcherPriority.Background);

    // The button's Tag holds the months to move, "-1" or "1".
    void CalendarMonth_Click(object sender, RoutedEventArgs e)
    {
        _calendarMonth = _calendarMonth.AddMonths(int.Parse((string)((Button)sender).Tag));
        PaintCalendarMonth();
    }

    void PreviewDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (PreviewDatePicker.SelectedDate is { } date) _calendarMonth = new DateTime(date.Year, date.Month, 1);
        PaintCalendarMonth();
    }

    // The schedule a date gets, or null for no bells (a schedule the list no longer has rings
    // nothing either).
    ScheduleEditor? DaySchedule(DateTime date)
    {
        var id = CalendarRotation.ScheduleId(date, CalendarStartPicker.SelectedDate ?? DateTime.Today, _calendarCycleWeeks, _calendarWeekMaps, CalendarExceptions);
        return _schedules.FirstOrDefault(x => x.Id == id);
    }

    // The same index PaintWeekScheduleColor paints the week boxes with, so a schedule has one
    // colour on the week rows, in the month and in the legend; -1 is no schedule.
    int ScheduleColorIndex(string? scheduleId) => ScheduleChoices.Select(x => x.Id).ToList().IndexOf(scheduleId ?? "");

    static Brush CalendarBrush(string[] colours, int index) => (Brush)new BrushConverter().ConvertFromString(colours[index % colours.Length])!;

    void PaintCalendarMonth()
    {
        // XAML raises the page's events while it loads, before the month's controls exist.
        if (CalendarPreviewText == null) return;
        CalendarMonthText.Text = _calendarMonth.ToString("MMMM yyyy");
        var chosen = PreviewDatePicker.SelectedDate?.Date;
        CalendarDays.Clear();
        // Six whole weeks from the Sunday on or before the 1st hold any month.
        var first = _calendarMonth.AddDays(-(int)_calendarMonth.DayOfWeek);
        for (var date = first; date < first.AddDays(42); date = date.AddDays(1))
        {
            var schedule = DaySchedule(date);
            var index = ScheduleColorIndex(schedule?.Id);
            // Days of the neighbouring months are faded, the chosen date has a heavy border and
            // today's number sits on the schedule's accent (dark grey on a day without bells).
            var today = date == DateTime.Today;
            CalendarDays.Add(new CalendarDayView(date, date.Day.ToString(), schedule?.Name ?? "No bells",
                schedule == null ? "" : $"{schedule.Events.Count(x => x.Active)} bell(s)",
                index < 0 ? Brushes.White : CalendarBrush(CalendarBackgrounds, index),
                index < 0 ? Brushes.LightGray : CalendarBrush(CalendarBorders, index),
                new Thickness(date == chosen ? 3 : 1), date.Month == _calendarMonth.Month ? 1 : 0.45,
                !today ? Brushes.Transparent : index < 0 ? Brushes.DimGray : CalendarBrush(CalendarAccents, index),
                today ? Brushes.White : Brushes.Black));
        }
        CalendarLegend.Clear();
        for (var index = 0; index < ScheduleChoices.Count; index++)
            CalendarLegend.Add(new CalendarLegendItem(ScheduleChoices[index].Name, CalendarBrush(CalendarAccents, index)));
        if (chosen is not { } day) { CalendarPreviewText.Text = ""; return; }
        var daySchedule = DaySchedule(day);
        var bells = daySchedule?.Events.Where(x => x.Active).OrderBy(x => x.Time).Select(x => x.Time + " " + x.Label).ToList() ?? [];
        CalendarPreviewText.Text = $"{day:dddd, MMMM d, yyyy}: " + (daySchedule == null ? "no bells."
            : $"{daySchedule.Name}, {bells.Count} bell(s)" + (bells.Count == 0 ? "." : ": " + string.Join(", ", bells)));
    }
}

/// <summary>
/// The rule that gives a date its schedule, kept free of WPF so it can be tested. Week 1 of the
/// rotation is the Sunday-to-Saturday week holding the start date, and the rotation repeats both
/// ways from it; a matching exception overrides the rotation, the last one listed winning.
/// </summary>
internal static class CalendarRotation
{
    internal static DateTime? Date(string text) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Returns the schedule id, or "" for no bells. Weekday keys run from 0 (Sunday) to 6. With
    /// two weeks starting Wednesday 2025-09-03, Monday 2025-09-08 is in week 2 and 2025-09-15 in
    /// week 1 again.
    /// </summary>
    internal static string ScheduleId(DateTime date, DateTime start, int cycleWeeks, IReadOnlyList<Dictionary<int, string>> weeks, IEnumerable<CalendarExceptionEditor> exceptions)
    {
        date = date.Date;
        var exception = exceptions.LastOrDefault(x => Date(x.StartDate) <= date && date <= Date(x.EndDate));
        if (exception != null) return exception.Disabled ? "" : exception.ScheduleId;
        var sinceStart = (date.AddDays(-(int)date.DayOfWeek) - start.Date.AddDays(-(int)start.DayOfWeek)).Days / 7;
        var week = ((sinceStart % cycleWeeks) + cycleWeeks) % cycleWeeks;
        return week < weeks.Count ? weeks[week].GetValueOrDefault((int)date.DayOfWeek, "") : "";
    }
}
