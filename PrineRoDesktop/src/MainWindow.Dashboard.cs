/*
 * Loads the dashboard state from the service and paints it, and handles the dashboard's scheduler
 * toggle, music seek and audio upload actions. RefreshAllAsync reads one "api/dashboard" JSON
 * document and fills the window's texts and lists from it, then refreshes audio and output volume.
 * Refresh_Click wraps that refresh and turns success or any exception into the service indicator
 * and tray status. MakeSchedulerRequestAsync flips bell pausing through _schedulerSwitch after a
 * Yes/No confirmation. The upload handler sends the chosen file and then reloads the media list.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace PrineRo.Desktop;

/// <summary>Permanent automatic-bell control. Only shows active scenarios and day automation.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// True only when "paused" exists and is a JSON boolean set to true; a missing, null, string or
    /// numeric value reads as false.
    /// </summary>
    private static bool ReadPaused(JsonElement root)
        => root.TryGetProperty("paused", out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
            && p.GetBoolean();

    private async Task RefreshAllAsync()
    {
        // The generation is read before the request is awaited and handed to Observe with the
        // fetched paused flag, so the reading is paired with the switch state it began under;
        // controls are repainted only when Observe returns true.
        var scheduleSwitchGeneration = _schedulerSwitch.Generation;
        using var doc = await _api.GetAsync("api/dashboard");
        var root = doc.RootElement;
        // The current name and version are passed as the fallback argument, so a response without
        // them leaves the shown values as they were.
        _schoolName = Text(root, "schoolName", _schoolName);
        _version = Text(root, "version", _version);
        VersionText.Text = $"{_schoolName}  •  {_version}";
        ScheduleValue.Text = Text(root, "currentSchedule", "No schedule");
        if (_schedulerSwitch.Observe(ReadPaused(root), scheduleSwitchGeneration))
            PaintSchedulerControls(null);

        if (root.TryGetProperty("receiverSummary", out var summary))
        {
            EndpointsValue.Text = $"{Number(summary, "online")}/{Number(summary, "total")} online";
            // The list is cleared only when "receiverSummary" is present; if "items" is missing or
            // not an array, the list stays empty while the online/total count still updates.
            Endpoints.Clear();
            if (summary.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                    Endpoints.Add(EndpointEditor.FromJson(item));
        }
        // The scenario must be a JSON object; an absent or null value shows the no-alert texts.
        // Example: name "Fire", mode "drill" gives "DRILL: Fire".
        if (root.TryGetProperty("activeScenario", out var active) && active.ValueKind == JsonValueKind.Object)
        {
            ActiveScenarioText.Text = $"ACTIVE: {Text(active, "name", "Emergency")} — {Text(active, "mode", "live").ToUpperInvariant()} — started {Text(active, "startedAt", "now")}";
            DashboardEmergencyValue.Text = Text(active, "mode", "live").ToUpperInvariant() + ": " + Text(active, "name", "Emergency");
        }
        else { ActiveScenarioText.Text = "No active emergency or drill."; DashboardEmergencyValue.Text = "No active alert"; }
        if (root.TryGetProperty("audioHost", out var audio))
        {
            // When "online" is false or missing, the output device is ignored and the texts show
            // offline.
            AudioValue.Text = Bool(audio, "online") ? Text(audio, "outputDevice", "Connected") : "Offline";
            LivePageOutputText.Text = Bool(audio, "online") ? $"PA READY · {Text(audio, "outputDevice", "Main PA")}" : "PA unavailable · check output";
        }
        if (root.TryGetProperty("music", out var music))
        {
            // _musicPaused is set before PaintMusicPlayer runs; when "active" is false the summary
            // reads "Stopped" whatever "paused" says.
            _musicPaused = Bool(music, "paused");
            PaintMusicPlayer(music);
            DashboardMusicValue.Text = Bool(music, "active") ? (_musicPaused ? "Paused" : "Playing · " + Text(music, "playlistName", "Campus Music")) : "Stopped";
        }
        var upcoming = new List<UpcomingBell>();
        // At most 8 bells are taken, and the first one fills the next-bell panel.
        if (root.TryGetProperty("upcoming", out var next) && next.ValueKind == JsonValueKind.Array)
            foreach (var item in next.EnumerateArray().Take(8))
                upcoming.Add(new UpcomingBell(Text(item, "time", "—"), Text(item, "label", "Bell")));
        UpcomingList.ItemsSource = upcoming;
        if (upcoming.Count > 0)
        {
            NextBellValue.Text = upcoming[0].Time;
            NextBellDetail.Text = upcoming[0].Label;
        }
        else
        {
            NextBellValue.Text = "No remaining bells";
            NextBellDetail.Text = "Today's schedule is complete.";
        }
        NoUpcomingText.Visibility = upcoming.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (root.TryGetProperty("update", out var updateStatus)) ApplyUpdateStatus(updateStatus);
        if (root.TryGetProperty("license", out var license)) ApplyLicenseUi(license);
        // These run after the dashboard is painted; if either throws, the exception reaches
        // Refresh_Click, which marks the service check as failed.
        await RefreshAudioAsync();
        await RefreshOutputVolumeAsync();
        (Application.Current as App)?.UpdateTrayStatus(true, Bool(root, "paused") ? "bells paused" : "scheduler running");
    }
    /// <summary>
    /// Any exception from the refresh is caught here, so the green indicator is set only after
    /// every step in RefreshAllAsync has completed.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshAllAsync();
            ServiceIndicator.Fill = new SolidColorBrush(Color.FromRgb(18, 183, 106));
            ServiceStatusText.Text = "SERVICE ONLINE";
        }
        catch (Exception ex)
        {
            ServiceIndicator.Fill = Brushes.Firebrick;
            ServiceStatusText.Text = "CHECK SERVICE";
            DashboardNotice.Text = ex.Message;
            (Application.Current as App)?.UpdateTrayStatus(false, "service check failed");
        }
    }

    private async void MakeSchedulerRequestAsync()
    {
        // Does nothing while a switch change or backup is running, before any paused state is
        // known, or in design preview.
        if (_schedulerSwitch.Busy || _backupBusy || _schedulerSwitch.Paused is null || App.DesignPreview) return;
        // The requested state is the inverse of the last known state.
        var paused = !_schedulerSwitch.Paused.Value;
        try
        {
            // The confirmation callback shows a dialog whose default button is No and yields true
            // only for Yes; the returned task is kept unawaited so the in-progress message can be
            // painted first.
            var result = _schedulerSwitch.ChangeAsync(paused, desired => Task.FromResult(MessageBox.Show(
                this,
                desired
                    ? "Pause all scheduled bells?\n\nAutomatic bells will NOT ring until you resume them. This does not stop music, a bell already playing, paging or an emergency/drill."
                    : "Resume scheduled bells?\n\nConfirm bell times, calendar, timezone, sounds and zones are correct. Bells that are due may sound immediately.\n\nThis does not re-enable automatic music or end an active emergency/drill. Licensing and audio readiness still apply.",
                $"PrineRo — {(desired ? "Pause scheduled bells" : "Resume scheduled bells")}",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes));
            PaintSchedulerControls("Checking and applying your requested scheduler state…");
            var outcome = await result;
            // An outcome of "canceled" gets its own message; otherwise the message follows the
            // requested state.
            PaintSchedulerControls(outcome == "canceled" ? "Canceled. No scheduler change was sent."
                : paused ? "Confirmed: scheduled bells are paused. Music and emergency controls are unchanged."
                : "Confirmed: scheduled bells are enabled. If you restored a backup, re-enable desired automatic music separately under Campus Music.");
            (Application.Current as App)?.UpdateTrayStatus(true, _schedulerSwitch.Paused == true ? "bells paused" : "scheduler running");
        }
        catch (Exception ex)
        {
            // On failure the request may already have reached the service, so the user is told to
            // refresh status before retrying.
            PaintSchedulerControls("Unable to confirm the change. Refresh status before retrying. " + ex.Message);
            MessageBox.Show(this, "The scheduler change could not be verified. It may have reached the service. Use Refresh status before retrying.\n\n" + ex.Message,
                "PrineRo — Scheduler status", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private async void SeekMusicBy_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds a signed offset added to the slider position; e.g. Tag "-10" at
        // position 95 seeks to 85, and no Tag seeks to the current position.
        var delta = long.Parse((sender as Button)?.Tag?.ToString() ?? "0");
        await SeekMusicAsync((long)MusicProgressSlider.Value + delta);
    }
    private async void UploadMedia_Click(object sender, RoutedEventArgs e)
    {
        // An empty or cleared selection also fails File.Exists, so the user is asked to choose a
        // file.
        if (!File.Exists(_selectedMediaFile)) { MessageBox.Show("Choose an audio file first.", "PrineRo"); return; }
        // Category comes from the selected item's Tag, defaulting to "announcement".
        var category = (MediaCategoryBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "announcement";
        // The button stays disabled for the whole upload and is re-enabled in the finally block on
        // any outcome.
        UploadMediaButton.IsEnabled = false;
        MediaUploadStatus.Text = "Uploading audio…";
        try
        {
            // The title is the file name without its extension, e.g. "lunch.wav" becomes "lunch".
            using var result = await _api.UploadFileAsync("api/media/upload", _selectedMediaFile, Path.GetFileNameWithoutExtension(_selectedMediaFile), category);
            MediaUploadStatus.Text = Bool(result.RootElement, "duplicate") ? "Duplicate audio already exists; no second copy was created." : "Audio uploaded.";
            // The selection is cleared only after a successful upload, so a failed upload can be
            // retried with the same file.
            _selectedMediaFile = ""; MediaFileBox.Text = "";
            // The audio is stored by now, so a failed list refresh is shown on its own and the
            // upload's message stays.
            try { await LoadMediaAsync(); } catch (Exception ex) { ShowError("Refresh media", ex); }
        }
        catch (Exception ex) { MediaUploadStatus.Text = "Upload failed"; ShowError("Upload audio", ex); }
        finally { UploadMediaButton.IsEnabled = true; }
    }
}
