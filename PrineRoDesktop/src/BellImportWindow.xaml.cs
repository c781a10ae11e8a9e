/*
 * Gathers bell times from PDFs, pasted text or a generated interval into an editable preview grid,
 * then checks them and turns the checked rows into schedule events. PDF loading fills the group
 * list. Adding groups, pasting and generating intervals each pass rows through AddRows into the
 * preview. Merging and clearing replace the preview. Validate and Apply both read the preview
 * through SelectedRows, and Apply sets Result and closes the dialog. Adding rows, merging,
 * clearing and editing a cell all untick the review confirmation, so Apply needs a fresh
 * confirmation after any change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PrineRo.Desktop;

public partial class BellImportWindow : Window
{
    /// <summary>
    /// Times of the bells already saved, compared as plain strings; SelectedRows normalizes preview
    /// times first so the two formats can match.
    /// </summary>
    private readonly HashSet<string> _existing;
    private readonly ObservableCollection<BellImportGroup> _groups = [];
    private readonly ObservableCollection<BellImportRow> _rows = [];
    /// <summary>
    /// Set by the Closed handler; the PDF loop checks it before and after each background read so
    /// that it stops adding groups once the window is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Stays empty until Apply passes every check; the caller should read it only after the dialog
    /// returns true.
    /// </summary>
    public List<ScheduleEventEditor> Result { get; private set; } = [];

    public BellImportWindow(string target, IEnumerable<ScheduleEventEditor> existing, IEnumerable<MediaChoice> sounds, bool manual = false)
    {
        InitializeComponent();
        Target.Text = $"Adding to: {target}. Edit times/names below; uncheck any time that should not ring. Select a row to see its source.";
        _existing = [.. existing.Select(e => e.Time)];
        Groups.ItemsSource = _groups;
        PreviewGrid.ItemsSource = _rows;
        // The first choice has an empty value, which Apply treats as no sound: bells are saved
        // inactive with a placeholder media id.
        Sound.ItemsSource = new[] { new MediaChoice("", "Choose sounds later — save bells OFF") }.Concat(sounds).ToArray();
        Sound.SelectedIndex = 0;
        // Opens on the second tab when manual entry is requested.
        InputTabs.SelectedIndex = manual ? 1 : 0;
        Closed += (_, _) => _closed = true;
        PreviewGrid.CellEditEnding += (_, _) => Confirmed.IsChecked = false;
    }

    private async void LoadPdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "PDF bell schedules (*.pdf)|*.pdf", Multiselect = true, Title = "Choose bell schedule PDFs" };
        if (dialog.ShowDialog(this) != true) return;
        if (dialog.FileNames.Length > 20) { Status.Text = "Choose at most 20 PDFs per batch."; return; }
        // Both buttons stay disabled while files are read so that a second batch cannot start; the
        // finally block re-enables them even if the loop throws.
        LoadPdf.IsEnabled = Apply.IsEnabled = false; Reading.Visibility = Visibility.Visible;
        var messages = new List<string>();
        try
        {
            foreach (var path in dialog.FileNames)
            {
                if (_closed) break;
                Status.Text = $"Reading {Path.GetFileName(path)} on this computer…";
                try
                {
                    // The read runs on a thread-pool thread, and the code after the await resumes
                    // on the UI thread, where the collections are changed.
                    var document = await Task.Run(() => BellImport.ReadPdf(path));
                    if (_closed) break;
                    foreach (var group in document.Groups) _groups.Add(group);
                    messages.AddRange(document.Warnings);
                }
                catch (Exception ex) { messages.Add($"{Path.GetFileName(path)}: could not read PDF. {ex.Message}"); }
            }
            Status.Text = $"{_groups.Count} schedule group(s) available. Select the desired day variants, then Add selected to review. {string.Join("\n", messages)}";
        }
        finally { LoadPdf.IsEnabled = Apply.IsEnabled = true; Reading.Visibility = Visibility.Hidden; }
    }

    /// <summary>
    /// Index 1 gives "Start" and 2 gives "End"; any other index, including none selected (-1),
    /// gives "Both".
    /// </summary>
    private string BoundaryMode => Boundaries.SelectedIndex switch { 1 => "Start", 2 => "End", _ => "Both" };

    private void AddRows(IEnumerable<BellImportRow> rows)
    {
        // The rows are materialized once so that the limit is checked before anything is added.
        // For example, 1,990 rows in the preview plus 20 new ones throws, and none of the 20 are
        // added.
        var added = rows.ToArray(); if (_rows.Count + added.Length > 2000) throw new InvalidOperationException("Review at most 2,000 times in one draft. Import smaller batches.");
        foreach (var row in added) _rows.Add(row);
        Confirmed.IsChecked = false;
        Status.Text = $"{added.Length} time(s) added; {_rows.Count} in preview. Check shared times before continuing. Nothing has been saved.";
    }
    /// <summary>
    /// Pending cell and row edits are committed first so that typed values count. Any exception
    /// message, including each check's message, becomes the status text instead of propagating.
    /// </summary>
    private void TryEdit(Action action) { try { Commit(); action(); } catch (Exception ex) { Status.Text = ex.Message; } }
    private void Commit() { PreviewGrid.CommitEdit(DataGridEditingUnit.Cell, true); PreviewGrid.CommitEdit(DataGridEditingUnit.Row, true); }

    private void AddGroups_Click(object sender, RoutedEventArgs e) => TryEdit(() =>
    {
        var selected = Groups.SelectedItems.Cast<BellImportGroup>().ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Select one or more compatible day variants first.");
        AddRows(BellImport.Preview(selected, ClockMode.SelectedIndex == 0, BoundaryMode));
    });
    private void Paste_Click(object sender, RoutedEventArgs e) => TryEdit(() =>
    {
        if (Pasted.Text.Length > 100_000) throw new InvalidOperationException("Paste a smaller batch of times.");
        var groups = BellImport.ParseLines(Pasted.Text.Split('\n'), "Pasted text");
        if (groups.Count == 0) throw new InvalidOperationException("No times detected. Use 08:30 or 1:15 PM; each bell on its own line.");
        AddRows(BellImport.Preview(groups, ClockMode.SelectedIndex == 0, BoundaryMode));
        Status.Text += " Text without a readable time was not imported; compare the preview to your paste.";
    });
    /// <summary>
    /// A non-numeric count or interval makes int.Parse throw, and TryEdit reports that message.
    /// </summary>
    private void Interval_Click(object sender, RoutedEventArgs e) => TryEdit(() => AddRows(BellImport.Interval(FirstTime.Text, int.Parse(Count.Text), int.Parse(Interval.Text), "Bell")));

    private void Merge_Click(object sender, RoutedEventArgs e) => TryEdit(() =>
    {
        if (MessageBox.Show(this, "Combine checked preview rows with the same time into ONE bell? Their labels and sources will be kept together. Existing saved bells are not changed. Unchecked preview rows will be removed.", "Merge shared bells", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The merged rows are built before the preview is cleared, so the 2,000-row limit then
        // counts only the merged rows.
        var merged = BellImport.MergeSharedTimes(_rows);
        _rows.Clear(); AddRows(merged);
    });
    /// <summary>
    /// The confirmation prompt appears only when there is something to clear.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e) { if (_rows.Count > 0 && MessageBox.Show(this, "Clear this preview? No saved bells will be changed.", "Clear preview", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return; _rows.Clear(); Confirmed.IsChecked = false; Status.Text = "Preview cleared. Existing bells are unchanged."; }
    /// <summary>
    /// Checked rows are normalized in place before filtering, so the existing-time comparison uses
    /// the same format as the saved bells; a time that cannot be read keeps its text for Validate
    /// to report.
    /// </summary>
    private List<BellImportRow> SelectedRows() { foreach (var row in _rows.Where(r => r.Include)) try { row.Time = BellImport.Normalize(row.Time, false, out _); } catch (FormatException) { } return _rows.Where(r => r.Include && (SkipExisting.IsChecked != true || !_existing.Contains(r.Time))).ToList(); }
    private void Validate_Click(object sender, RoutedEventArgs e) => TryEdit(() =>
    {
        // The grid is refreshed so that it shows the times SelectedRows normalized in place.
        var rows = SelectedRows(); var problems = BellImport.Validate(rows, _existing); PreviewGrid.Items.Refresh();
        // Counts adjacent readable times exactly one minute apart, e.g. 09:20 and 09:21 give one;
        // these are reported, not rejected.
        var times = rows.Where(r => TimeOnly.TryParse(r.Time, out _)).Select(r => TimeOnly.Parse(r.Time)).Order().ToArray(); var overlaps = times.Zip(times.Skip(1)).Count(pair => (pair.Item2 - pair.Item1).TotalMinutes == 1);
        // At most eight problems are listed.
        Status.Text = problems.Count > 0 ? string.Join("\n", problems.Take(8)) : $"{rows.Count} time(s) ready for review. {overlaps} one-minute gap(s) allowed; check sound duration. Times alone cannot prove physical audio will not overlap.";
    });
    private void Apply_Click(object sender, RoutedEventArgs e) => TryEdit(() =>
    {
        // Apply validates again rather than relying on an earlier Validate click, since rows may
        // have been edited since then.
        var rows = SelectedRows(); var problems = BellImport.Validate(rows, _existing);
        if (problems.Count > 0) throw new InvalidOperationException(string.Join("\n", problems.Take(8)));
        // The list is also empty when every checked time already exists and skipping existing
        // times is on.
        if (rows.Count == 0) throw new InvalidOperationException("No new checked times remain. Existing bells are kept unchanged.");
        if (Confirmed.IsChecked != true) throw new InvalidOperationException("Confirm that you reviewed the source, times and day variants first.");
        var sound = Sound.SelectedValue?.ToString() ?? "";
        // Rows are ordered by their time text. Without a sound, each bell gets the
        // "__unassigned__" media id and is saved inactive.
        Result = rows.OrderBy(r => r.Time).Select(r => new ScheduleEventEditor { Time = r.Time, Label = r.Label, MediaId = sound.Length == 0 ? "__unassigned__" : sound, Active = sound.Length > 0, ComputerOutput = true, EndpointOutput = false }).ToList();
        // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog return
        // true.
        DialogResult = true;
    });

    internal void LoadPreviewFixture()
    {
        _groups.AddRangeForPreview();
        // Fills the groups from the sample lines and previews all of them with the first clock
        // mode and both boundaries.
        AddRows(BellImport.Preview(_groups, true, "Both"));
    }
}
