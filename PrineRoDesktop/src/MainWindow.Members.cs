using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    // Made in InitializeSchedulerControls, which the constructor calls before anything reads it.
    SchedulerSwitch _schedulerSwitch = null!;
    bool _musicPolling;
    // Set while a backup action of the settings page runs; the poll and the scheduler wait.
    bool _backupBusy;
    bool _musicPaused;
    // Null while no live page is running; the window's Closing and Nav_Click test it.
    string? _livePageSessionId;
    bool _closingAfterPage;
    IWaveIn? _livePageMic;
    Border? _dashboardDragCard;
    Point _dashboardDragStart;
    // Set while editors are filled from the service, so their change handlers do not repaint from
    // half-loaded lists.
    bool _loadingEditors;
    bool _licenseConfigurationAllowed;
    bool _emergencyPolicyLoaded;
    // The output device the service last reported; only a different choice is sent back.
    string _audioDeviceId = "";

    // The window reads JSON by the same rules as the model classes, so it uses their helpers.
    static string Text(JsonElement x, string name, string fallback = "") => LicensePlanChoice.Text(x, name, fallback);
    static int Number(JsonElement x, string name, int fallback = 0) => LicensePlanChoice.Number(x, name, fallback);
    static bool Bool(JsonElement x, string name, bool fallback = false) => MusicScheduleEditor.ReadBool(x, name, fallback);

    // A missing or non-array list reads as empty, so a short answer clears a list rather than
    // failing half way through filling it.
    static IEnumerable<JsonElement> Items(JsonElement x, string name) =>
        x.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : [];

    void ShowError(string action, Exception error) =>
        MessageBox.Show(this, error.Message, "PrineRo — " + action, MessageBoxButton.OK, MessageBoxImage.Warning);

    void ShowView(UIElement view)
    {
        LoadingView.Visibility = view == LoadingView ? Visibility.Visible : Visibility.Collapsed;
        LoginView.Visibility = view == LoginView ? Visibility.Visible : Visibility.Collapsed;
        AppView.Visibility = view == AppView ? Visibility.Visible : Visibility.Collapsed;
    }

    async Task ConnectAsync()
    {
        ShowView(LoadingView);
        LoadingText.Text = "Connecting to the PrineRo service…";
        RetryButton.Visibility = Visibility.Collapsed;
        try
        {
            if (!await _api.IsSignedInAsync()) { ShowView(LoginView); LoginUserBox.Focus(); return; }
        }
        catch (Exception error)
        {
            // Anything but a 401 means the service did not answer as it should; the reason stays on
            // screen so staff can start the service and retry.
            LoadingText.Text = "The PrineRo service did not answer. Check that it is running on this computer.\n\n" + error.Message;
            RetryButton.Visibility = Visibility.Visible;
            return;
        }
        ShowView(AppView);
        await LoadSchoolDataAsync();
    }

    // At connect, and again after a restore, whose data would otherwise stay behind the editors
    // and be written back over it by a later Save.
    async Task LoadSchoolDataAsync()
    {
        // Refresh_Click paints the dashboard and the service light and catches its own errors.
        Refresh_Click(this, new RoutedEventArgs());
        _loadingEditors = true;
        try { await LoadEditorsAsync(); }
        catch (Exception error) { ShowError("Load school data", error); }
        finally { _loadingEditors = false; }
        PaintSelectedSchedule();
    }

    async Task LoadEditorsAsync()
    {
        using (var me = await _api.GetAsync("api/me")) _currentUserId = Text(me.RootElement, "id");

        using (var doc = await _api.GetAsync("api/schedules"))
        {
            _schedules.Clear();
            ScheduleChoices.Clear();
            foreach (var item in Items(doc.RootElement, "schedules"))
            {
                var schedule = new ScheduleEditor { Id = Text(item, "id"), Name = Text(item, "name", "Schedule") };
                // Missing event fields take the editor's own defaults.
                foreach (var e in Items(item, "events"))
                    schedule.Events.Add(new ScheduleEventEditor { Id = Text(e, "id"), Active = Bool(e, "active", true), Time = Text(e, "time", "08:00"),
                        Label = Text(e, "label", "Bell"), MediaId = Text(e, "mediaId", "bell"), ComputerOutput = Bool(e, "computerOutput", true),
                        EndpointOutput = Bool(e, "endpointOutput"), ZoneId = Text(e, "zoneId", "all") });
                _schedules.Add(schedule);
                ScheduleChoices.Add(new ScheduleChoice(schedule.Id, schedule.Name));
            }
            ConfigureWeekSelectors();
            if (ScheduleBox.SelectedIndex < 0 && ScheduleChoices.Count > 0) ScheduleBox.SelectedIndex = 0;
        }

        await LoadMediaAsync();

        using (var doc = await _api.GetAsync("api/zones"))
        {
            ZoneChoices.Clear();
            foreach (var item in Items(doc.RootElement, "zones")) ZoneChoices.Add(new ZoneChoice(Text(item, "id"), Text(item, "name", "Zone")));
        }

        using (var doc = await _api.GetAsync("api/scenarios"))
        {
            Scenarios.Clear();
            foreach (var item in Items(doc.RootElement, "scenarios")) Scenarios.Add(ScenarioEditor.FromJson(item));
        }

        await LoadMusicAsync();
        await LoadCalendarAsync();
    }

    // At connect and after an upload. The choice lists keep the choices still served and take the
    // new ones rather than being cleared: clearing would empty the sound each bell's cell shows,
    // and the cell would write that blank into its bell.
    async Task LoadMediaAsync()
    {
        using var doc = await _api.GetAsync("api/media");
        MediaLibrary.Clear();
        foreach (var item in Items(doc.RootElement, "items"))
            MediaLibrary.Add(new MediaLibraryItem(Text(item, "id"), Text(item, "name", "Audio"), Text(item, "category"), Number(item, "size")));
        // Music is chosen through playlists, so it has no choice list of its own.
        foreach (var (choices, category) in new[] { (BellMedia, "bell"), (AnnouncementMedia, "announcement"), (EmergencyMedia, "emergency") })
        {
            var served = MediaLibrary.Where(x => x.Category == category).Select(x => new MediaChoice(x.Id, x.Name)).ToList();
            foreach (var gone in choices.Except(served).ToList()) choices.Remove(gone);
            foreach (var added in served.Except(choices).ToList()) choices.Add(added);
        }
        // A music item new to the library joins the chosen playlist's list unticked, so ticks not
        // yet saved stay as they are.
        if (PlaylistBox.SelectedItem is PlaylistChoice)
            foreach (var media in MediaLibrary.Where(x => x.Category == "music" && PlaylistTracks.All(track => track.Id != x.Id)))
                PlaylistTracks.Add(new PlaylistTrackEditor(media.Id, media.Name, false));
    }

    async void Retry_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        LoginErrorText.Text = "";
        try { using var _ = await _api.PostAsync("api/login", new { username = LoginUserBox.Text, password = LoginPasswordBox.Password }); }
        catch (Exception error) { LoginErrorText.Text = error.Message; return; }
        // The password is not kept in the box once the service has taken it.
        LoginPasswordBox.Clear();
        await ConnectAsync();
    }

    void InitializeSchedulerControls()
    {
        // Both sides read "paused" from the service's answer, so only what the service reports is
        // ever taken as the scheduler's state.
        _schedulerSwitch = new SchedulerSwitch(
            async () => { using var doc = await _api.GetAsync("api/dashboard"); return ReadPaused(doc.RootElement); },
            async paused => { using var doc = await _api.SetSchedulerPausedAsync(paused); return ReadPaused(doc.RootElement); });
        SchedulerButton.Click += (_, _) => MakeSchedulerRequestAsync();
        PaintSchedulerControls(null);
    }

    void PaintSchedulerControls(string? message)
    {
        var paused = _schedulerSwitch.Paused;
        SchedulerButton.Content = paused == true ? "Resume scheduled bells" : "Pause scheduled bells";
        // An unknown state has no opposite to ask for, and a running change must finish first.
        SchedulerButton.IsEnabled = paused != null && !_schedulerSwitch.Busy;
        SchedulerStatusText.Text = message ?? paused switch
        {
            true => "Scheduled bells are PAUSED.",
            false => "Scheduled bells are running.",
            null => "Scheduler state unknown. Refresh status."
        };
    }

    async Task RefreshSchedulerControlsAsync()
    {
        // The generation is taken before the request, so an answer that crosses a change is dropped.
        var generation = _schedulerSwitch.Generation;
        using var doc = await _api.GetAsync("api/dashboard");
        if (_schedulerSwitch.Observe(ReadPaused(doc.RootElement), generation)) PaintSchedulerControls(null);
    }

    void InitializeOutputVolume()
    {
        // Every turn restarts the debounce, so one request goes when the knob rests. The mute box
        // uses Click, which only the user raises, so painting the service's mute sends nothing.
        OutputVolumeKnob.ValueChanged += (_, _) => { _outputVolumeDebounce.Stop(); _outputVolumeDebounce.Start(); };
        OutputMuteBox.Click += (_, _) => { _outputVolumeDebounce.Stop(); _outputVolumeDebounce.Start(); };
        _outputVolumeDebounce.Tick += async (_, _) =>
        {
            _outputVolumeDebounce.Stop();
            try { using var _ = await _api.PostAsync("api/audio/volume", new { percent = (int)OutputVolumeKnob.Value, muted = OutputMuteBox.IsChecked == true }); }
            catch (Exception error) { ShowError("Output volume", error); }
        };
    }

    async Task RefreshOutputVolumeAsync()
    {
        using var doc = await _api.GetAsync("api/audio/volume");
        // A turn still waiting to be sent is newer than what the service holds.
        if (_outputVolumeDebounce.IsEnabled) return;
        OutputVolumeKnob.Value = Number(doc.RootElement, "percent", 100);
        OutputMuteBox.IsChecked = Bool(doc.RootElement, "muted");
        // Setting the knob restarted the debounce; stopping it keeps the service's value from being
        // sent back to it.
        _outputVolumeDebounce.Stop();
    }

    async Task RefreshAudioAsync()
    {
        using var doc = await _api.GetAsync("api/audio/devices");
        _audioDeviceId = Text(doc.RootElement, "currentId");
        _audioDevices.Clear();
        foreach (var item in Items(doc.RootElement, "devices"))
            _audioDevices.Add(new AudioDevice(Text(item, "id"), Text(item, "name", "Audio device"), Bool(item, "available")));
        AudioDeviceBox.SelectedValue = _audioDeviceId;
    }

    async void AudioDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the list and selecting the reported device both land here; neither differs from
        // the service's device, so only the user's choice is sent.
        if (AudioDeviceBox.SelectedValue is not string id || id == _audioDeviceId) return;
        _audioDeviceId = id;
        try { using var _ = await _api.PostAsync("api/audio/device", new { id }); }
        catch (Exception error) { ShowError("Output device", error); }
    }

    void DashboardWidgets_MouseMove(object sender, MouseEventArgs e)
    {
        // A press that ended without a drag forgets its card, so a later press elsewhere (on the
        // pause button, say) cannot drag it.
        if (e.LeftButton != MouseButtonState.Pressed) _dashboardDragCard = null;
        if (_dashboardDragCard == null) return;
        var moved = e.GetPosition(DashboardWidgets) - _dashboardDragStart;
        // A press that stays within the system drag distance is a click, not a drag.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // DoDragDrop returns when the drop is over, and Drop reads the card from the field.
        DragDrop.DoDragDrop(_dashboardDragCard, _dashboardDragCard.Tag, DragDropEffects.Move);
        _dashboardDragCard = null;
    }

    void DashboardWidgets_Drop(object sender, DragEventArgs e)
    {
        var target = DashboardCardAt((DependencyObject)e.OriginalSource);
        if (_dashboardDragCard == null || target == null || target == _dashboardDragCard) return;
        // The card takes the target's index, so the target moves one place towards where the card
        // was.
        var index = DashboardWidgets.Children.IndexOf(target);
        DashboardWidgets.Children.Remove(_dashboardDragCard);
        DashboardWidgets.Children.Insert(index, _dashboardDragCard);
        DashboardLayoutChanged(sender, e);
    }

    bool FilterMediaLibrary(object item) =>
        item is MediaLibraryItem media && media.Category == _mediaLibraryCategory && media.Name.Contains(_mediaLibrarySearch, StringComparison.OrdinalIgnoreCase);

    async Task RefreshMusicPlayerAsync()
    {
        using var doc = await _api.GetAsync("api/music");
        PaintMusicPlayer(doc.RootElement);
    }

    // Every music answer comes through here, so the heading and the pause button's next action
    // (_musicPaused) always follow the service's latest word.
    void PaintMusicPlayer(JsonElement music)
    {
        _musicPaused = Bool(music, "paused");
        MusicStatusText.Text = Bool(music, "active") ? (_musicPaused ? "PAUSED" : "PLAYING — " + Text(music, "playlistName", "Campus Music")) : "STOPPED";
        MusicTrackText.Text = Bool(music, "active")
            ? $"{Text(music, "trackName", "Track")} · {Text(music, "playlistName", "Campus Music")} · {(Bool(music, "paused") ? "Paused" : "Playing")}"
            : "Nothing playing";
        // The slider counts seconds, which is what SeekMusicBy_Click adds its offsets to.
        MusicProgressSlider.Maximum = Math.Max(Number(music, "durationSeconds"), 0);
        MusicProgressSlider.Value = Number(music, "positionSeconds");
    }

    async Task SeekMusicAsync(long seconds)
    {
        try
        {
            using var doc = await _api.PostAsync("api/music/seek", new { seconds });
            PaintMusicPlayer(doc.RootElement);
        }
        catch (Exception error) { ShowError("Seek music", error); }
    }

    async Task RefreshLivePageStatusAsync()
    {
        // Nav_Click awaits this without a catch of its own, so errors are shown here.
        try
        {
            using var doc = await _api.GetAsync("api/paging/status");
            LivePageStatusText.Text = _livePageSessionId != null ? "Live page on the air."
                : Bool(doc.RootElement, "available") ? "Live paging is available." : "Live paging unavailable: " + Text(doc.RootElement, "detail", "no reason given");
        }
        catch (Exception error) { LivePageStatusText.Text = "Paging status unavailable: " + error.Message; }
    }

    async Task StopLivePageAsync(string reason, string? message)
    {
        // The microphone stops first so no more audio is captured while the service is told.
        var mic = _livePageMic;
        _livePageMic = null;
        mic?.StopRecording();
        mic?.Dispose();
        // The session is cleared even when the service cannot be reached, so a window close or a
        // page change is never held by it.
        var session = _livePageSessionId;
        _livePageSessionId = null;
        if (session != null)
            try { using var _ = await _api.PostAsync("api/paging/stop", new { sessionId = session, reason }); }
            catch (Exception error) { message = "The service did not confirm the end of the page: " + error.Message; }
        if (message != null) LivePageStatusText.Text = message;
    }

    async Task RefreshNetworkAudioAsync(bool force = false)
    {
        try
        {
            if (force) { using var _ = await _api.PostAsync("api/network/discover", new { }); }
            using var doc = await _api.GetAsync("api/network");
            var root = doc.RootElement;
            Endpoints.Clear();
            foreach (var item in Items(root, "endpoints")) Endpoints.Add(EndpointEditor.FromJson(item));
            DiscoveredEndpoints.Clear();
            foreach (var item in Items(root, "discovered")) DiscoveredEndpoints.Add(DiscoveredEndpoint.FromJson(item));
            PaintPairRequest();
            var zones = Items(root, "zones").Select(x => new ZoneEditor(Text(x, "id"), Text(x, "name", "Zone"), Text(x, "parentId"))).ToList();
            // A parent that is not in the list (such as a built-in zone) shows its id.
            var names = zones.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First().Name);
            Zones.Clear();
            foreach (var zone in zones) { zone.ParentName = names.GetValueOrDefault(zone.ParentId, zone.ParentId); Zones.Add(zone); }
            NetworkStatusText.Text = "";
        }
        // Nav_Click awaits this without a catch, and the poll repeats it, so errors go to a line on
        // the page rather than a message box.
        catch (Exception error) { NetworkStatusText.Text = "Network audio unavailable: " + error.Message; }
    }

    IEnumerable<ComboBox[]> WeekBoxes() =>
        new[] { Week1Panel, Week2Panel, Week3Panel, Week4Panel }.Select(week => week.Children.OfType<ComboBox>().ToArray());

    void ConfigureWeekSelectors()
    {
        var choices = new[] { new ScheduleChoice("", "No bells") }.Concat(ScheduleChoices).ToList();
        var weeks = WeekBoxes().ToList();
        while (_calendarWeekMaps.Count < weeks.Count) _calendarWeekMaps.Add(new());
        for (var week = 0; week < weeks.Count; week++)
            for (var day = 0; day < 7; day++)
            {
                // The map is read before ItemsSource changes, because the change clears the
                // selection and WeekBox_SelectionChanged would write that blank into the map.
                var scheduleId = _calendarWeekMaps[week].GetValueOrDefault(day, "");
                weeks[week][day].ItemsSource = choices;
                weeks[week][day].SelectedValue = scheduleId;
            }
    }

    void WeekBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var box = (ComboBox)sender;
        var weeks = WeekBoxes().ToList();
        var week = weeks.FindIndex(x => x.Contains(box));
        if (week < 0 || week >= _calendarWeekMaps.Count) return;
        _calendarWeekMaps[week][Array.IndexOf(weeks[week], box)] = box.SelectedValue as string ?? "";
        PaintWeekScheduleColor(box);
    }

    void PaintWeekScheduleColor(ComboBox box)
    {
        // Colours go by the schedule's place in ScheduleChoices, so a schedule keeps its colour on
        // every week; "No bells" is not there and keeps the plain box.
        var index = ScheduleColorIndex(box.SelectedValue as string);
        if (index < 0) { box.ClearValue(BackgroundProperty); box.ClearValue(BorderBrushProperty); return; }
        box.Background = CalendarBrush(CalendarBackgrounds, index);
        box.BorderBrush = CalendarBrush(CalendarBorders, index);
    }

    void ShowCalendarWeeks(int weeks)
    {
        _calendarCycleWeeks = weeks;
        Week2Panel.Visibility = weeks >= 2 ? Visibility.Visible : Visibility.Collapsed;
        Week3Panel.Visibility = weeks >= 3 ? Visibility.Visible : Visibility.Collapsed;
        Week4Panel.Visibility = weeks >= 4 ? Visibility.Visible : Visibility.Collapsed;
    }

    void CycleWeeksBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The box's first selection is made while the XAML loads, before the week panels exist.
        if (Week4Panel != null) ShowCalendarWeeks(CycleWeeksBox.SelectedIndex + 1);
    }

    void PaintSelectedSchedule()
    {
        if (_loadingEditors) return;
        // Clones keep edits away from _schedules until they are saved.
        ScheduleEvents.Clear();
        var schedule = _schedules.FirstOrDefault(x => x.Id == ScheduleBox.SelectedValue as string);
        if (schedule != null) foreach (var item in schedule.Events) ScheduleEvents.Add(item.Clone());
    }

    void ScheduleBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => PaintSelectedSchedule();

    void DrawUserCards()
    {
        UserCardsPanel.Children.Clear();
        foreach (var user in Users)
        {
            var card = new StackPanel();
            void Line(string text, bool bold = false) => card.Children.Add(new TextBlock { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
            var you = user.Id.Length > 0 && user.Id == _currentUserId;
            Line(user.DisplayName + (you ? " (you)" : ""), true);
            Line(user.Username);
            // A role the service did not list shows its id.
            Line(Roles.FirstOrDefault(x => x.Id == user.Role)?.Label ?? user.Role);
            Line("Password: " + user.PasswordState);
            Line("Last sign-in: " + user.LastLogin);
            if (user.Disabled) Line("Disabled", true);
            UserCardsPanel.Children.Add(new Border { Child = card, Width = 240, Padding = new Thickness(14), Margin = new Thickness(0, 0, 10, 10),
                BorderThickness = new Thickness(you ? 2 : 1), BorderBrush = Brushes.LightGray, Background = Brushes.White });
        }
    }

    ScenarioEditor? SelectedScenario()
    {
        var scenario = Scenarios.FirstOrDefault(Selected);
        if (scenario == null) MessageBox.Show(this, "Choose a scenario first.", "PrineRo");
        return scenario;
    }

    // Blank lines are left out, so a field the service leaves empty shows nothing.
    static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines.Where(x => x.Length > 0));

    void ApplyUpdateStatus(JsonElement update) => UpdateStatusText.Text = Lines(
        $"Installed {Text(update, "currentVersion", "unknown")} · latest {Text(update, "latestVersion", "unknown")} · {Text(update, "status", "unknown")}",
        Text(update, "message"));

    void ApplyLicenseUi(JsonElement license)
    {
        // Only the service's answer opens the configuration pages; Nav_Click reads this flag.
        _licenseConfigurationAllowed = Bool(license, "configurationAllowed");
        LicenseStatusText.Text = Lines("License: " + Text(license, "status", "unknown"), Text(license, "plan"), Text(license, "message"),
            _licenseConfigurationAllowed ? "" : "Configuration pages stay locked until the license allows them.");
        ApplySavedCheckout(license);
    }

    async Task RefreshAuditAsync()
    {
        try
        {
            using var doc = await _api.GetAsync("api/audit");
            AuditEntries.Clear();
            foreach (var item in Items(doc.RootElement, "entries")) AuditEntries.Add(AuditEntry.FromJson(item));
        }
        catch (Exception error) { ShowError("Audit log", error); }
    }

    async Task RefreshUsersAsync()
    {
        try
        {
            using var doc = await _api.GetAsync("api/users");
            Users.Clear();
            foreach (var item in Items(doc.RootElement, "users")) Users.Add(UserEditor.FromJson(item));
            Roles.Clear();
            foreach (var item in Items(doc.RootElement, "roles")) Roles.Add(new RoleChoice(Text(item, "id"), Text(item, "label", Text(item, "id")), Text(item, "description")));
            DrawUserCards();
        }
        catch (Exception error) { ShowError("Users", error); }
    }

    async Task RefreshSettingsOperationsAsync()
    {
        try
        {
            using (var doc = await _api.GetAsync("api/backups"))
            {
                Backups.Clear();
                foreach (var item in Items(doc.RootElement, "backups")) Backups.Add(BackupEntry.FromJson(item));
            }
            using (var doc = await _api.GetAsync("api/update")) ApplyUpdateStatus(doc.RootElement);
        }
        catch (Exception error) { ShowError("Settings", error); }
    }

    async Task RefreshLicenseAsync()
    {
        try { using var doc = await _api.GetAsync("api/license"); ApplyLicenseUi(doc.RootElement); }
        catch (Exception error) { ShowError("License", error); }
    }
}
