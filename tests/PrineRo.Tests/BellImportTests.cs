using PrineRo.Desktop;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PrineRo.Tests;

// The bell importer's rules and the calendar's day rule, none of which touch WPF.
public class BellImportTests
{
    [Fact]
    public void ReadPdfFindsTheHeadingsGroupAndItsTimes()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        string[] lines = ["Regular schedule", "Period 1 8:30 - 9:20", "Lunch 12:15", "Dismissal 2:20"];
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 12, new PdfPoint(50, 700 - 30 * i), font);
        var path = Path.Combine(Path.GetTempPath(), $"bells-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, builder.Build());
        try
        {
            var document = BellImport.ReadPdf(path);
            var group = Assert.Single(document.Groups);
            Assert.Empty(document.Warnings);
            Assert.Equal("Regular schedule", group.Name);
            Assert.Equal(["8:30 Start", "9:20 End", "12:15 Time", "2:20 Time"], group.Times.Select(t => t.Raw + " " + t.Edge));
            Assert.Equal(["Period 1", "Period 1", "Lunch", "Dismissal"], group.Times.Select(t => t.Label));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PasteIntervalMergeAndValidationRules()
    {
        // A school day reads bare 1-5 o'clock as afternoon and flags every bare hour; "Start only"
        // drops the end of a range.
        var groups = BellImport.ParseLines(["Minimum day schedule", "Arrival 8:30", "Lunch 12:15 pm", "Dismissal 1:05", "Period 1 9:00 - 9:50"], "Pasted text");
        var rows = BellImport.Preview(groups, true, "Start");
        Assert.Equal(["08:30", "12:15", "13:05", "09:00"], rows.Select(r => r.Time));
        Assert.Equal("AM/PM assumed: 1:05 → 13:05; confirm", rows[2].Note);
        Assert.Equal("Confirm against source", rows[1].Note);
        Assert.Equal("00:05", BellImport.Normalize("12:05 am", true, out _));
        Assert.Throws<FormatException>(() => BellImport.Normalize("13:00 pm", false, out _));

        // An interval may end at 23:59 but not reach midnight.
        Assert.Equal(["23:00", "23:30"], BellImport.Interval("23:00", 2, 30, "Bell").Select(r => r.Time));
        Assert.Throws<ArgumentException>(() => BellImport.Interval("23:00", 3, 30, "Bell"));

        // Shared times merge into one bell, and unchecked rows are dropped.
        var merged = BellImport.MergeSharedTimes([new() { Time = "9:00", Label = "B" }, new() { Time = "08:00", Label = "A" },
            new() { Time = "09:00", Label = "C" }, new() { Time = "10:00", Label = "D", Include = false }]);
        Assert.Equal(["08:00", "09:00"], merged.Select(r => r.Time));
        Assert.Equal("B / C", merged[1].Label);
        Assert.StartsWith("Merged 2 entries", merged[1].Note);

        // Validation reports a time shared with an existing bell or an earlier row, a missing
        // name and an unreadable time, and rewrites readable times in place.
        BellImportRow[] checkedRows = [new() { Time = "7:00", Label = "A" }, new() { Time = "8:00", Label = "B" },
            new() { Time = "08:00", Label = "" }, new() { Time = "25:00", Label = "X" }, new() { Time = "07:00", Label = "Off", Include = false }];
        Assert.Equal(["07:00: shared time. Merge preview rows, uncheck one, or skip an existing time.",
            "08:00: shared time. Merge preview rows, uncheck one, or skip an existing time.", "08:00: add a bell name.",
            "Invalid time ‘25:00’. Use HH:mm or h:mm AM/PM."], BellImport.Validate(checkedRows, ["07:00"]));
        Assert.Equal("08:00", checkedRows[1].Time);
    }

    [Fact]
    public void ADayTakesItsRotationWeekUnlessAnExceptionCoversIt()
    {
        // Two weeks from Wednesday 2025-09-03: week 1 rings "a" on Mondays, week 2 "b".
        List<Dictionary<int, string>> weeks = [new() { [1] = "a" }, new() { [1] = "b" }];
        CalendarExceptionEditor[] exceptions = [new() { StartDate = "2025-09-22", EndDate = "2025-09-26", ScheduleId = "short" },
            new() { StartDate = "2025-09-22", EndDate = "2025-09-22", Disabled = true, ScheduleId = "short" }];
        string Day(string date) => CalendarRotation.ScheduleId(DateTime.Parse(date), new DateTime(2025, 9, 3), 2, weeks, exceptions);
        Assert.Equal("a", Day("2025-09-01"));
        Assert.Equal("b", Day("2025-09-08"));
        Assert.Equal("a", Day("2025-09-15"));
        Assert.Equal("b", Day("2025-08-25"));
        Assert.Equal("", Day("2025-09-16"));
        Assert.Equal("", Day("2025-09-22"));
        Assert.Equal("short", Day("2025-09-23"));
    }
}
