/*
 * Handles part of the main window's operator actions: a Yes/No confirmation before pausing or
 * resuming scheduled bells, loading license billing options from the service API, and switching
 * between pages. Navigation shows one page, sets the title and then loads fresh data for pages
 * that need it. While license configuration is not allowed, navigation is limited to a fixed set
 * of pages. An active live paging session is ended whenever the operator moves to any page other
 * than media.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;

namespace PrineRo.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Loopback address and port; internal, so other types in the assembly can read it.
    /// </summary>
    internal static readonly Uri ServiceOrigin = new("http://127.0.0.1:8878/");
    private static readonly string[] DefaultDashboardCards = { "scheduler", "schedule", "endpoints", "audio" };
    /// <summary>
    /// LocalApplicationData resolves per Windows user, so each user account gets its own layout
    /// file under the PrineRo folder.
    /// </summary>
    private static readonly string DashboardLayoutFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrineRo",
        "dashboard-layout.json");
    /// <summary>
    /// The three calendar palettes each hold eight entries.
    /// </summary>
    private static readonly string[] CalendarAccents = { "#2563EB", "#7C3AED", "#16A34A", "#D97706", "#DB2777", "#0F766E", "#EA580C", "#4F46E5" };
    private static readonly string[] CalendarBackgrounds = { "#EFF6FF", "#F5F3FF", "#F0FDF4", "#FFFBEB", "#FDF2F8", "#F0FDFA", "#FFF7ED", "#EEF2FF" };
    private static readonly string[] CalendarBorders = { "#93C5FD", "#C4B5FD", "#86EFAC", "#FCD34D", "#F9A8D4", "#5EEAD4", "#FDBA74", "#A5B4FC" };
    private ScenarioEditor? _selectedScenario;
    /// <summary>
    /// Matches by Id rather than by reference, so a different editor instance with the same Id
    /// still counts as selected.
    /// </summary>
    private bool Selected(ScenarioEditor x) => x.Id == _selectedScenario?.Id;

    /// <summary>
    /// The modal dialog blocks on the UI thread, and the result is wrapped in a completed Task. The
    /// default button is No, so pressing Enter declines.
    /// </summary>
    private Task<bool> ConfirmBellPauseAsync(bool paused)
    {
        var message = paused
            ? "Pause all scheduled bells?\n\nAutomatic bells will NOT ring until you resume them. This does not stop music, a bell already playing, paging or an emergency/drill."
            : "Resume scheduled bells?\n\nConfirm bell times, calendar, timezone, sounds and zones are correct. Bells that are due may sound immediately.\n\nThis does not re-enable automatic music or end an active emergency/drill. Licensing and audio readiness still apply.";
        var result = MessageBox.Show(
            this,
            message,
            "PrineRo — " + (paused ? "Pause scheduled bells" : "Resume scheduled bells"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return Task.FromResult(result == MessageBoxResult.Yes);
    }

    /// <summary>
    /// As an async void event handler, it catches every exception itself, so a failed request shows
    /// an error instead of escaping the handler.
    /// </summary>
    private async void LoadLicensePlans_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var doc = await _api.GetAsync("api/license/plans");
            // The list is cleared only after the request succeeds, so a failed call leaves the
            // previous options visible.
            LicensePlans.Clear();
            if (doc.RootElement.TryGetProperty("plans", out var plans) && plans.ValueKind == JsonValueKind.Array)
            {
                foreach (var plan in plans.EnumerateArray())
                {
                    // Each plan contributes one choice per price: a plan with monthly and yearly
                    // prices adds two entries. Plans without a prices array add nothing.
                    if (plan.TryGetProperty("prices", out var prices) && prices.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var price in prices.EnumerateArray())
                            LicensePlans.Add(LicensePlanChoice.FromJson(plan, price));
                    }
                }
            }
            // The count reports billing options, not plans.
            LicenseActionStatusText.Text = LicensePlans.Count == 0
                ? "No public plans are currently available."
                : $"{LicensePlans.Count} billing option(s) loaded";
        }
        catch (Exception ex)
        {
            ShowError("Load license plans", ex);
        }
    }

    private async void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Without a Button sender or Tag, page is null: every page collapses and the title falls
        // back to "Dashboard".
        var page = (sender as Button)?.Tag?.ToString();
        // Requests for any other page are silently ignored while configuration is disallowed,
        // including a null page.
        if (!_licenseConfigurationAllowed
            && page is not ("dashboard" or "audio" or "emergency" or "logs" or "settings" or "license"))
            return;

        // Leaving for any page except media stops live paging first, so audio is not left running
        // unattended.
        if (page != "media" && _livePageSessionId != null)
            await StopLivePageAsync("operator-left-paging", null);

        // Exactly one page is visible when the tag matches a known page name.
        DashboardPage.Visibility = page == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
        AudioPage.Visibility = page == "audio" ? Visibility.Visible : Visibility.Collapsed;
        SchedulePage.Visibility = page == "schedule" ? Visibility.Visible : Visibility.Collapsed;
        CalendarPage.Visibility = page == "calendar" ? Visibility.Visible : Visibility.Collapsed;
        MediaPage.Visibility = page == "media" ? Visibility.Visible : Visibility.Collapsed;
        MusicPage.Visibility = page == "music" ? Visibility.Visible : Visibility.Collapsed;
        ZonesPage.Visibility = page == "zones" ? Visibility.Visible : Visibility.Collapsed;
        NetworkAudioPage.Visibility = page == "network" ? Visibility.Visible : Visibility.Collapsed;
        EmergencyPage.Visibility = page == "emergency" ? Visibility.Visible : Visibility.Collapsed;
        LogsPage.Visibility = page == "logs" ? Visibility.Visible : Visibility.Collapsed;
        UsersPage.Visibility = page == "users" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        LicensePage.Visibility = page == "license" ? Visibility.Visible : Visibility.Collapsed;

        PageTitle.Text = page switch
        {
            "audio" => "Dedicated PA Output",
            "schedule" => "Bell Schedule Editor",
            "calendar" => "Calendar",
            "media" => "Media & Paging",
            "music" => "Campus Music",
            "zones" => "Zones & Endpoints",
            "network" => "Network Audio",
            "emergency" => "Emergency Controls",
            "logs" => "Audit Logs",
            "users" => "Users & Access",
            "settings" => "Settings",
            "license" => "License & Subscription",
            _ => "Dashboard"
        };

        // Design preview stops here, before any service call is made.
        if (App.DesignPreview)
            return;

        // Network and zones both use the same network audio refresh. Each refresh below is awaited
        // in turn, so only the matching page's data loads.
        if (page == "network")
            await RefreshNetworkAudioAsync(true);
        if (page == "zones")
            await RefreshNetworkAudioAsync(true);
        if (page == "media")
            await RefreshLivePageStatusAsync();
        if (page == "logs")
            await RefreshAuditAsync();
        if (page == "users")
            await RefreshUsersAsync();
        if (page == "settings")
            await RefreshSettingsOperationsAsync();
        if (page == "license")
            await RefreshLicenseAsync();
    }
}
