/*
 * Builds an isolated design preview, reports emergency readiness from the service, holds the
 * window's bound collections and fields, and manages the dashboard card layout.
 * RenderDesignPreview runs only in preview mode. It fills the same collections the live UI binds
 * to with sample data, steps through pages and writes each rendered page to a PNG. The emergency
 * methods call the service API through _api and turn its JSON into status text. The constructor
 * ties everything together: a one-second timer repaints the clock and polls the visible page every
 * fifth second, and closing is delayed until any live page session has stopped. The dashboard
 * layout is keyed by each card's Tag and saved as JSON by writing a temporary file and then moving
 * it over the real one.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using Path = System.IO.Path;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Throws unless App.DesignPreview is set, so sample data can never reach a live session.
    /// _loadingEditors stays true while the sample collections are filled and is cleared just
    /// before PaintSelectedSchedule and PaintCalendarMonth run.
    /// </summary>
    internal async Task RenderDesignPreview(string directory)
    {
        if (!App.DesignPreview) throw new InvalidOperationException("Preview mode is required");
        Directory.CreateDirectory(directory);
        Title = "PrineRo — isolated design preview";
        LoadingView.Visibility = LoginView.Visibility = Visibility.Collapsed;
        AppView.Visibility = Visibility.Visible;
        _loadingEditors = true;
        _licenseConfigurationAllowed = true;
        ZoneChoices.Add(new ZoneChoice("all", "All campus"));
        ZoneChoices.Add(new ZoneChoice("gym", "Gym & athletics"));
        ZoneChoices.Add(new ZoneChoice("north", "North building"));
        BellMedia.Add(new MediaChoice("bell", "Classic school bell"));
        var schedule = new ScheduleEditor { Id = "regular", Name = "Regular school day" };
        schedule.Events.Add(new ScheduleEventEditor { Id = "first", Time = "08:00", Label = "Welcome to school", MediaId = "bell", ComputerOutput = true });
        schedule.Events.Add(new ScheduleEventEditor { Id = "second", Time = "10:30", Label = "Morning break", MediaId = "bell", ComputerOutput = true, EndpointOutput = true });
        _schedules.Add(schedule);
        ScheduleChoices.Add(new ScheduleChoice(schedule.Id, schedule.Name));
        ScheduleChoices.Add(new ScheduleChoice("minimum", "Minimum day"));
        ScheduleBox.ItemsSource = ScheduleChoices;
        ScheduleBox.SelectedIndex = 0;
        ConfigureWeekSelectors();
        foreach (var weekBoxes in WeekBoxes())
            for (var weekday = 0; weekday < 7; weekday++)
            {
                var choices = weekBoxes[weekday];
                // Maps the weekday index to a schedule id that must match a ScheduleChoice added
                // above. Indexes 0 and 6 get "" (no schedule), index 3 gets "minimum", and every
                // other day gets "regular".
                choices.SelectedValue = weekday is 0 or 6 ? "" : weekday == 3 ? "minimum" : "regular";
                PaintWeekScheduleColor(weekBoxes[weekday]);
            }
        // The cycle selector and ShowCalendarWeeks(2) are set together so the calendar shows two
        // week rows of the sample cycle.
        CycleWeeksBox.SelectedIndex = 1;
        ShowCalendarWeeks(2);
        CalendarStartPicker.SelectedDate = DateTime.Today;
        Roles.Add(new RoleChoice("admin", "Administrator", "School-wide setup, accounts and audio routing."));
        Roles.Add(new RoleChoice("operator", "Operator", "Daily bells, music and paging."));
        Roles.Add(new RoleChoice("view_only", "View only", "View information without changing school settings."));
        Users.Add(new UserEditor { DisplayName = "School office", Username = "office", Role = "operator" });
        Users.Add(new UserEditor { DisplayName = "Campus administrator", Username = "admin", Role = "admin" });
        DrawUserCards();
        Zones.Add(new ZoneEditor("gym", "Gym & athletics", "All campus"));
        Zones.Add(new ZoneEditor("north", "North building", "All campus"));
        MediaLibrary.Add(new MediaLibraryItem("song", "Arrival music", "music", 2_432_432));
        MediaLibrary.Add(new MediaLibraryItem("bell", "Classic school bell", "bell", 23_044));
        _loadingEditors = false;
        PaintSelectedSchedule();
        PaintCalendarMonth();

        string[] pages = ["schedule", "zones", "users", "media", "calendar"];
        foreach (var page in pages)
        {
            // Navigates by handing Nav_Click a throwaway Button whose Tag is the page name, the
            // same input a real nav button supplies.
            Nav_Click(new Button { Tag = page }, new RoutedEventArgs());
            // Awaiting an empty ApplicationIdle dispatch lets the page switch finish layout and
            // rendering before the capture. The second wait does the same after the calendar
            // scroll.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (page == "calendar") Week1Panel.BringIntoView();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            UpdateLayout();
            await Task.Delay(80);
            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // window's actual size. The int cast drops any fractional part.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The using var disposes each PNG stream at the end of its loop pass, so every file is
            // closed before the next page is captured.
            using var output = File.Create(Path.Combine(directory, page + ".png"));
            encoder.Save(output);
        }

        // The import window is shown modelessly so it can be laid out and captured. Its stream is
        // closed inside the using block before the window is closed.
        var importer = new BellImportWindow("Regular school day", schedule.Events, BellMedia, false) { Owner = this };
        importer.LoadPreviewFixture();
        importer.Show();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        importer.UpdateLayout();
        var importBitmap = new RenderTargetBitmap((int)importer.ActualWidth, (int)importer.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        importBitmap.Render(importer);
        var importEncoder = new PngBitmapEncoder();
        importEncoder.Frames.Add(BitmapFrame.Create(importBitmap));
        using (var output = File.Create(Path.Combine(directory, "bell-import.png"))) importEncoder.Save(output);
        importer.Close();
    }

    /// <summary>
    /// Returns without doing anything in preview mode, when no scenario is selected, or when the
    /// text control is not yet available. The timer calls this every fifth second while the
    /// emergency page is visible, so it must stay cheap and side-effect free apart from the text.
    /// </summary>
    async Task RefreshEmergencyReadinessAsync()
    {
        if (App.DesignPreview || _selectedScenario is null || EmergencyReadinessText == null) return;
        try
        {
            using var readiness = await _api.GetAsync("api/scenarios/readiness?id=" + Uri.EscapeDataString(_selectedScenario.Id));
            var root = readiness.RootElement;
            // The policy volumes are copied into the edit boxes only once per window. Later
            // refreshes therefore never overwrite values the user is typing.
            if (!_emergencyPolicyLoaded && root.TryGetProperty("policy", out var policy))
            {
                EmergencyMainVolumeBox.Text = policy.GetProperty("mainPercent").ToString();
                EmergencyEndpointVolumeBox.Text = policy.GetProperty("endpointPercent").ToString();
                _emergencyPolicyLoaded = true;
            }
            var lines = new List<string>();
            if (root.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.Object)
            {
                // A reported source error replaces the recording line rather than adding to it.
                lines.Add(source.TryGetProperty("error", out var problem) ? "SOURCE ERROR: " + problem.GetString() : "Recording: " + Text(source, "file"));
                if (source.TryGetProperty("peakDbFS", out var peak)) lines.Add("Measured recording peak: " + peak + " dBFS");
                if (source.TryGetProperty("warnings", out var warnings)) foreach (var warning in warnings.EnumerateArray()) lines.Add("Check: " + warning.GetString());
            }
            // mainPA and endpoints are read with GetProperty, so if either is missing an exception
            // is thrown. That exception is caught below, and the whole text becomes "Readiness
            // unavailable".
            var main = root.GetProperty("mainPA");
            if (main.TryGetProperty("emergencyDelivery", out var render) && render.ValueKind == JsonValueKind.Object)
                lines.Add("Main PA render: " + Text(render, "state") + " " + Text(render, "detail"));
            lines.Add("Main PA: " + (main.GetProperty("online").GetBoolean() ? "Host connected (not proof of sound)" : "OFFLINE / OUTPUT NOT READY"));
            if (main.TryGetProperty("lastHost", out var host) && host.ValueKind == JsonValueKind.Object)
            {
                var hostError = Text(host, "lastError");
                if (hostError is { Length: > 0 }) lines.Add("Main PA error: " + hostError);
            }
            foreach (var endpoint in root.GetProperty("endpoints").EnumerateArray())
            {
                // Revoked endpoints are left out entirely. An endpoint counts as Connected only
                // when networkConnected is literally JSON true. A missing flag or any other value
                // gives OFFLINE.
                if (Text(endpoint, "state") == "revoked") continue;
                var status = endpoint.TryGetProperty("networkConnected", out var connected) && connected.ValueKind == JsonValueKind.True ? "Connected" : "OFFLINE";
                if (endpoint.TryGetProperty("delivery", out var delivery) && delivery.ValueKind == JsonValueKind.Object)
                    status += " · " + Text(delivery, "state") + " " + Text(delivery, "error");
                // Only an explicit false raises the output warning; a missing flag adds nothing.
                if (endpoint.TryGetProperty("audioDeviceAvailable", out var audio) && audio.ValueKind == JsonValueKind.False)
                    status += " · OUTPUT NEEDS ATTENTION";
                // A missing or non-object emergencyDisplay is still reported, as a note that
                // screen support is unknown, instead of being silently skipped.
                if (endpoint.TryGetProperty("emergencyDisplay", out var display) && display.ValueKind == JsonValueKind.Object)
                    status += " · Screen: " + Text(display, "status");
                else status += " · Emergency screen support not reported (update Android)";
                if (endpoint.TryGetProperty("audio", out var audioState) && audioState.ValueKind == JsonValueKind.Object && Text(audioState, "volumeWarning").Length > 0)
                    status += " · " + Text(audioState, "volumeWarning");
                lines.Add(Text(endpoint, "name") + ": " + status);
            }
            // This disclaimer is always the last line, whatever the service returned.
            lines.Add("Physical listening test still required. Do not rely on PrineRo as a replacement for mandated life-safety systems.");
            EmergencyReadinessText.Text = string.Join(Environment.NewLine, lines);
        }
        catch (Exception error) { EmergencyReadinessText.Text = "Readiness unavailable: " + error.Message; }
    }

    async void EmergencyReadiness_Click(object sender, RoutedEventArgs e) => await RefreshEmergencyReadinessAsync();

    /// <summary>
    /// Checks the inputs in order and stops at the first failure. For example, main "150" with
    /// endpoints "120" is rejected because endpoint volume is capped at 100 while main PA may go up
    /// to 200.
    /// </summary>
    async void SaveEmergencyVolume_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(EmergencyMainVolumeBox.Text, out var main) || main is < 10 or > 200 || !int.TryParse(EmergencyEndpointVolumeBox.Text, out var endpoints) || endpoints is < 10 or > 100)
        {
            MessageBox.Show("Main PA must be 10–200%. Endpoint media volume must be 10–100%."); return;
        }
        if (MessageBox.Show("Emergency audio temporarily overrides routine mute/volume. Test the physical PA at a controlled time. Main PA boost above 100% can distort. Save this emergency preset?", "Emergency volume", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // includeMuted is always sent as true. After a successful save the readiness text is
        // refreshed, but the edit boxes keep their values because the policy has already been
        // loaded once.
        try { using var _ = await _api.PostAsync("api/scenarios/volume", new { mainPercent = main, endpointPercent = endpoints, includeMuted = true }); await RefreshEmergencyReadinessAsync(); }
        catch (Exception error) { ShowError("Emergency volume", error); }
    }

    async void PreviewEmergency_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selected scenario. The status text changes only after the POST
        // returns without throwing.
        var scenario = SelectedScenario(); if (scenario == null) return;
        if (MessageBox.Show("Play the SAVED recording once through the Main PA at the emergency preset? This will be audible, interrupts routine playback, and does not test classroom endpoints.", "Audible preview", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { using var _ = await _api.PostAsync("api/scenarios/" + Uri.EscapeDataString(scenario.Id) + "/preview", new { confirmation = "PREVIEW MAIN PA" }); EmergencyStatusText.Text = "Preview requested · listen at the physical PA"; }
        catch (Exception error) { ShowError("Preview emergency recording", error); }
    }

    /// <summary>
    /// Assigned in the constructor as the default view of MediaLibrary, filtered by
    /// FilterMediaLibrary.
    /// </summary>
    public ICollectionView MediaLibraryView { get; }
    readonly PrineRoApi _api = new PrineRoApi(ServiceOrigin);
    readonly ObservableCollection<AudioDevice> _audioDevices = new();
    public ObservableCollection<ScheduleChoice> ScheduleChoices { get; } = new();
    public ObservableCollection<MediaChoice> BellMedia { get; } = new();
    public ObservableCollection<ZoneChoice> ZoneChoices { get; } = new();
    public ObservableCollection<ScheduleEventEditor> ScheduleEvents { get; } = new();
    public ObservableCollection<CalendarExceptionEditor> CalendarExceptions { get; } = new();
    public ObservableCollection<CalendarDayView> CalendarDays { get; } = new();
    public ObservableCollection<CalendarLegendItem> CalendarLegend { get; } = new();
    public ObservableCollection<MediaLibraryItem> MediaLibrary { get; } = new();
    public ObservableCollection<PlaylistTrackEditor> PlaylistTracks { get; } = new();
    public ObservableCollection<MediaChoice> AnnouncementMedia { get; } = new();
    public ObservableCollection<PlaylistChoice> PlaylistChoices { get; } = new();
    public ObservableCollection<MusicScheduleEditor> MusicSchedules { get; } = new();
    public ObservableCollection<ZoneEditor> Zones { get; } = new();
    public ObservableCollection<EndpointEditor> Endpoints { get; } = new();
    public ObservableCollection<DiscoveredEndpoint> DiscoveredEndpoints { get; } = new();
    public ObservableCollection<ScenarioEditor> Scenarios { get; } = new();
    public ObservableCollection<MediaChoice> EmergencyMedia { get; } = new();
    public ObservableCollection<AuditEntry> AuditEntries { get; } = new();
    public ObservableCollection<RoleChoice> Roles { get; } = new();
    public ObservableCollection<UserEditor> Users { get; } = new();
    public ObservableCollection<BackupEntry> Backups { get; } = new();
    public ObservableCollection<LicensePlanChoice> LicensePlans { get; } = new();
    readonly List<ScheduleEditor> _schedules = new();
    string _schoolName = "PrineRo School";
    string _version = "";
    string _selectedMediaFile = "";
    Task _livePageQueue = Task.CompletedTask;
    readonly object _livePageQueueLock = new();
    string _pendingPairRequest = "";
    string _currentUserId = "";
    string _checkoutSessionId = "";
    string _checkoutAttemptId = "";
    string _checkoutPlanCode = "";
    string _checkoutBillingInterval = "";
    string _mediaLibraryCategory = "music";
    string _mediaLibrarySearch = "";
    string _pendingScenarioMode = "";
    /// <summary>
    /// Ticks every second. Each tick repaints the clock and, on every fifth second, drives the page
    /// polling wired in the constructor.
    /// </summary>
    readonly DispatcherTimer _dashboardClockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Always the first day of the month being shown, starting from the current month.
    /// </summary>
    DateTime _calendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    int _calendarCycleWeeks = 1;
    readonly List<Dictionary<int, string>> _calendarWeekMaps = new();
    readonly DispatcherTimer _outputVolumeDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public MainWindow()
    {
        // InitializeComponent must run first, because everything after it touches named controls.
        InitializeComponent();
        InitializeSchedulerControls();
        InitializeOutputVolume();
        // Tags each dashboard card by its position, so DefaultDashboardCards must list at least as
        // many ids as there are cards, in the XAML order. The tags must exist before
        // LoadDashboardLayout, because layouts are matched by Tag.
        for (var index = 0; index < DashboardWidgets.Children.Count; index++)
            if (DashboardWidgets.Children[index] is Border card) card.Tag = DefaultDashboardCards[index];
        if (!App.DesignPreview) LoadDashboardLayout();
        MediaLibraryView = CollectionViewSource.GetDefaultView(MediaLibrary);
        MediaLibraryView.Filter = FilterMediaLibrary;
        DataContext = this;
        AudioDeviceBox.ItemsSource = _audioDevices;
        PreviewDatePicker.SelectedDate = DateTime.Today;
        _dashboardClockTimer.Tick += async (_, _) =>
        {
            PaintDashboardClock();
            // Polls only on seconds divisible by 5, and never while a poll or backup is already
            // running. _musicPolling guards every refresh below and is reset in finally, even
            // after a failure.
            if (DateTime.Now.Second % 5 != 0 || _musicPolling || _backupBusy) return;
            _musicPolling = true;
            try
            {
                if (DashboardPage.Visibility == Visibility.Visible && AppView.Visibility == Visibility.Visible) await RefreshSchedulerControlsAsync();
                await RefreshOutputVolumeAsync();
                if (MusicPage.Visibility == Visibility.Visible) await RefreshMusicPlayerAsync();
                if (MediaPage.Visibility == Visibility.Visible) await RefreshLivePageStatusAsync();
                if (NetworkAudioPage.Visibility == Visibility.Visible || ZonesPage.Visibility == Visibility.Visible) await RefreshNetworkAudioAsync();
                if (EmergencyPage.Visibility == Visibility.Visible) await RefreshEmergencyReadinessAsync();
            }
            catch (Exception) { MusicStatusText.Text = "Service connection unavailable"; }
            finally { _musicPolling = false; }
        };
        if (!App.DesignPreview) _dashboardClockTimer.Start();
        PaintDashboardClock();
        if (!App.DesignPreview) Loaded += async (_, _) => await ConnectAsync();
        // While a live page session is open, the first close is cancelled so the session can be
        // stopped, and Close is then called again. On that second pass _closingAfterPage lets the
        // close go ahead.
        Closing += async (_, e) =>
        {
            if (_livePageSessionId == null || _closingAfterPage) return;
            e.Cancel = true;
            _closingAfterPage = true;
            await StopLivePageAsync("desktop-window-closed", null);
            Close();
        };
        // Stops the timer, stops and disposes the microphone if one exists, and disposes the API
        // client once the window is gone.
        Closed += (_, _) =>
        {
            _dashboardClockTimer.Stop();
            _livePageMic?.StopRecording();
            _livePageMic?.Dispose();
            _api.Dispose();
        };
    }

    void PaintDashboardClock()
    {
        if (DashboardClockText == null || DashboardDateText == null) return;
        // "h:mm:ss tt" gives 12-hour time without a leading zero on the hour, plus the AM/PM
        // designator.
        DashboardClockText.Text = DateTime.Now.ToString("h:mm:ss tt");
        DashboardDateText.Text = DateTime.Now.ToString("dddd, MMMM d, yyyy");
    }

    void ApplyDashboardLayout(IEnumerable<string> order, bool showEndpoints, bool compact)
    {
        // Keys the current cards by Tag. Two cards with the same Tag would make ToDictionary
        // throw.
        var current = DashboardWidgets.Children.OfType<Border>().ToDictionary(x => (string)x.Tag);
        // Unknown ids are dropped and any cards missing from the order are appended in default
        // order. For example, an order of ["x","b"] with defaults ["a","b","c"] gives b, a, c,
        // because "x" has no card.
        var cards = order.Concat(DefaultDashboardCards).Distinct().Where(current.ContainsKey).Select(x => current[x]).ToArray();
        DashboardWidgets.Children.Clear();
        foreach (var card in cards) DashboardWidgets.Children.Add(card);
        ShowEndpointsWidgetCheck.IsChecked = showEndpoints;
        CompactDashboardCheck.IsChecked = compact;
        foreach (var card in cards)
        {
            // The endpoints card is collapsed rather than removed, so it keeps its place in the
            // saved order.
            card.Visibility = (string)card.Tag == "endpoints" && !showEndpoints ? Visibility.Collapsed : Visibility.Visible;
            card.Padding = new Thickness(compact ? 12 : 20);
        }
        // One extra column is used only while the endpoints card is visible.
        DashboardWidgets.Columns = showEndpoints ? 4 : 3;
    }

    /// <summary>
    /// With no saved file the XAML order is kept. A missing or non-array "order" falls back to
    /// defaults, and non-string entries are skipped. showEndpoints is on unless explicitly false;
    /// compact is on only if explicitly true.
    /// </summary>
    void LoadDashboardLayout()
    {
        try
        {
            if (!File.Exists(DashboardLayoutFile)) return;
            using var layout = JsonDocument.Parse(File.ReadAllText(DashboardLayoutFile));
            var root = layout.RootElement;
            var order = root.TryGetProperty("order", out var saved) && saved.ValueKind == JsonValueKind.Array
                ? saved.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray()
                : DefaultDashboardCards;
            ApplyDashboardLayout(order,
                !root.TryGetProperty("showEndpoints", out var showEndpoints) || showEndpoints.ValueKind != JsonValueKind.False,
                root.TryGetProperty("compact", out var compact) && compact.ValueKind == JsonValueKind.True);
        }
        catch (Exception) { ApplyDashboardLayout(DefaultDashboardCards, true, false); }
    }

    void SaveDashboardLayout()
    {
        // Preview mode never writes the layout file.
        if (App.DesignPreview) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DashboardLayoutFile)!);
            var json = JsonSerializer.Serialize(new
            {
                order = DashboardWidgets.Children.OfType<Border>().Select(x => (string)x.Tag).ToArray(),
                showEndpoints = ShowEndpointsWidgetCheck.IsChecked == true,
                compact = CompactDashboardCheck.IsChecked == true
            });
            // Writes to a temporary file and then moves it over the real file with overwrite. A
            // failed write therefore leaves the previous layout intact.
            var temporary = DashboardLayoutFile + ".tmp";
            File.WriteAllText(temporary, json);
            File.Move(temporary, DashboardLayoutFile, true);
        }
        catch (Exception error) { MessageBox.Show(error.Message, "Dashboard layout could not be saved", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    void DashboardLayoutChanged(object sender, RoutedEventArgs e)
    {
        // Rebuilds the layout from the current on-screen order and both checkboxes, then saves it.
        ApplyDashboardLayout(DashboardWidgets.Children.OfType<Border>().Select(x => (string)x.Tag).ToArray(),
            ShowEndpointsWidgetCheck.IsChecked == true, CompactDashboardCheck.IsChecked == true);
        SaveDashboardLayout();
    }

    void ResetDashboardLayout_Click(object sender, RoutedEventArgs e)
    {
        ApplyDashboardLayout(DefaultDashboardCards, true, false);
        SaveDashboardLayout();
    }

    Border DashboardCardAt(DependencyObject target)
    {
        // Walks up the visual tree from the clicked element and returns the first Border that is a
        // direct dashboard child. It stops at the panel itself and returns null for clicks on the
        // panel background.
        for (; target != null && target != DashboardWidgets; target = VisualTreeHelper.GetParent(target))
            if (target is Border card && DashboardWidgets.Children.Contains(card)) return card;
        return null;
    }

    void DashboardWidget_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Records which card the press landed on, which may be null, and where the press was,
        // measured relative to the dashboard panel.
        _dashboardDragCard = DashboardCardAt(e.OriginalSource as DependencyObject);
        _dashboardDragStart = e.GetPosition(DashboardWidgets);
    }
}
