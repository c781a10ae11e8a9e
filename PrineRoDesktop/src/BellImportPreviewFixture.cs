/*
 * Adds schedule groups, parsed from a fixed set of sample bell lines labelled as one PDF page, to
 * a group collection without reading any file.
 */
using System.Collections.ObjectModel;

namespace PrineRo.Desktop;

internal static class BellImportPreviewFixture
{
    internal static void AddRangeForPreview(this ObservableCollection<BellImportGroup> groups)
    {
        foreach (var group in BellImport.ParseLines(new[] { "High School — regular day", "Period Start End", "Arrival 8:30 9:20", "Period 2 9:21 10:10", "Lunch 12:15 12:45", "Dismissal 2:20 3:45" }, "Example.pdf • page 1"))
            groups.Add(group);
    }
}
