using System.Windows;
using System.Windows.Controls;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    async void PairEndpoint_Click(object sender, RoutedEventArgs e)
    {
        // The Pair button sits in a row of the discovered list; a row that is already paired has
        // nothing to pair. A new request replaces a pending one, so an endpoint that never
        // answers cannot hold the button.
        if ((sender as FrameworkElement)?.DataContext is not DiscoveredEndpoint { Paired: false } endpoint) return;
        _pendingPairRequest = endpoint.Id;
        PairStatusText.Text = "Asking the service to pair " + endpoint.Name + "…";
        try
        {
            using var doc = await _api.PostAsync("api/network/pair", new { deviceId = endpoint.Id });
            // "pending" means pairing is not finished yet; the request stays recorded until a
            // refresh lists the device as paired.
            if (Text(doc.RootElement, "status") == "pending")
                PairStatusText.Text = "Pairing " + endpoint.Name + " is pending; the list shows it as paired once done.";
            else { _pendingPairRequest = ""; PairStatusText.Text = endpoint.Name + " is paired."; }
        }
        catch (Exception error) { _pendingPairRequest = ""; PairStatusText.Text = "Pairing " + endpoint.Name + " failed: " + error.Message; }
        await RefreshNetworkAudioAsync(true);
    }

    /// <summary>
    /// Called by RefreshNetworkAudioAsync once the discovered list is filled, so a pending request
    /// turns to done on whichever refresh (the Pair click's or the poll's) first shows it paired.
    /// </summary>
    void PaintPairRequest()
    {
        if (_pendingPairRequest.Length == 0) return;
        var endpoint = DiscoveredEndpoints.FirstOrDefault(x => x.Id == _pendingPairRequest);
        if (endpoint is not { Paired: true }) return;
        _pendingPairRequest = "";
        PairStatusText.Text = endpoint.Name + " is paired.";
    }

    async void ScenarioList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reloading Scenarios clears the list's selection; the chosen scenario is kept, because
        // Selected() matches it by id in the new list.
        if (ScenarioList.SelectedItem is not ScenarioEditor scenario) return;
        _selectedScenario = scenario;
        EmergencyAudioBox.SelectedValue = scenario.AudioOverrideMediaId;
        EmergencyRepeatBox.IsChecked = scenario.AudioRepeat;
        await RefreshEmergencyReadinessAsync();
    }

    async void StartScenario_Click(object sender, RoutedEventArgs e)
    {
        // A start already being confirmed or sent blocks a second one.
        if (_pendingScenarioMode.Length > 0) return;
        var scenario = SelectedScenario(); if (scenario == null) return;
        // The button's Tag is the mode the service takes: "drill" or "live".
        _pendingScenarioMode = (sender as Button)?.Tag as string ?? "drill";
        var mode = _pendingScenarioMode == "live" ? "a LIVE EMERGENCY" : "a DRILL";
        try
        {
            // The question names both the scenario and the mode, and defaults to No, so Enter or
            // closing the box starts nothing.
            if (MessageBox.Show(this, $"Start {mode} for \"{scenario.Name}\" now?", "PrineRo — Start " + (_pendingScenarioMode == "live" ? "emergency" : "drill"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            { EmergencyStatusText.Text = "Canceled. Nothing was started."; return; }
            using var _ = await _api.PostAsync("api/scenarios/start", new { id = scenario.Id, mode = _pendingScenarioMode });
            EmergencyStatusText.Text = $"Requested {mode} for {scenario.Name}.";
        }
        catch (Exception error) { ShowError("Start scenario", error); return; }
        finally { _pendingScenarioMode = ""; }
        // The dashboard's refresh reads the active scenario back from the service; the page
        // shows that line too.
        Refresh_Click(this, e);
    }

    async void EndScenario_Click(object sender, RoutedEventArgs e)
    {
        try { using var _ = await _api.PostAsync("api/scenarios/end", new { }); EmergencyStatusText.Text = "End requested."; }
        catch (Exception error) { ShowError("End scenario", error); return; }
        Refresh_Click(this, e);
    }

    async void SaveScenarioAudio_Click(object sender, RoutedEventArgs e)
    {
        var scenario = SelectedScenario(); if (scenario == null) return;
        var mediaId = EmergencyAudioBox.SelectedValue as string ?? "";
        var repeat = EmergencyRepeatBox.IsChecked == true;
        try
        {
            using var _ = await _api.PostAsync("api/scenarios/" + Uri.EscapeDataString(scenario.Id) + "/audio", new { audioOverrideMediaId = mediaId, audioRepeat = repeat });
            // The editor keeps what was saved, so choosing the scenario again shows it.
            scenario.AudioOverrideMediaId = mediaId; scenario.AudioRepeat = repeat;
            EmergencyStatusText.Text = "Recording saved for " + scenario.Name + ".";
        }
        catch (Exception error) { ShowError("Save scenario recording", error); return; }
        // Readiness names the recording the service will now use.
        await RefreshEmergencyReadinessAsync();
    }
}
