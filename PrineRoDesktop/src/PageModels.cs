/*
 * Converts JSON elements into display-ready models and editable holders for a WPF desktop UI. Each
 * model with a FromJson method reads fields through its own copy of the same Text helper, which
 * substitutes a fallback whenever a property is absent or is not a JSON string. Derived values
 * such as labels, local times, icons and brushes are computed once at construction or exposed as
 * read-only properties. The remaining types are plain mutable editors and immutable records that
 * carry schedule, calendar, media and playlist data between views.
 */
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace PrineRo.Desktop;

public sealed class DiscoveredEndpoint
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Paired { get; set; }
    /// <summary>
    /// Computed on every read, so changing Paired later also changes the text shown.
    /// </summary>
    public string Status => Paired ? "Paired" : "Ready to pair";
    /// <summary>
    /// Id prefers "deviceId" and uses "id" only when deviceId is missing or not a string. Paired is
    /// set only by the JSON literal true, so a string "true" or a 1 leaves it false.
    /// </summary>
    public static DiscoveredEndpoint FromJson(JsonElement item) => new() {
        Id = Text(item, "deviceId", Text(item, "id", "")), Name = Text(item, "name", "PrineRo Endpoint"),
        Address = Text(item, "address", ""), Version = Text(item, "appVersion", ""),
        Paired = item.TryGetProperty("paired", out var paired) && paired.ValueKind == JsonValueKind.True
    };
    /// <summary>
    /// Any non-string value, such as a number or null, yields the fallback. An empty JSON string is
    /// returned as "" and does not fall back. TryGetProperty requires x to be a JSON object.
    /// </summary>
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
}


public sealed class ScenarioEditor
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Basis { get; set; } = "";
    public string AudioOverrideMediaId { get; set; } = "";
    public bool AudioRepeat { get; set; } = true;
    /// <summary>
    /// For example, "high" becomes "HIGH PRIORITY", and a blank Severity becomes "SAFETY SCENARIO".
    /// </summary>
    public string SeverityLabel => string.IsNullOrWhiteSpace(Severity) ? "SAFETY SCENARIO" : Severity.ToUpperInvariant() + " PRIORITY";
    public string Icon { get; set; } = "⚠";
    /// <summary>
    /// These defaults are the same colours as the fire palette in FromJson (#B42318, #FEF2F2,
    /// #FECACA), so a scenario built directly renders like a fire card.
    /// </summary>
    public System.Windows.Media.Brush Accent { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 35, 24));
    public System.Windows.Media.Brush Background { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
    public System.Windows.Media.Brush BorderBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 202, 202));

    public static ScenarioEditor FromJson(JsonElement item)
    {
        // Precedence is instructions, then summary, then description. A present but empty
        // "instructions" string stops the chain and yields "".
        var rawSummary = Text(item, "instructions", Text(item, "summary", Text(item, "description", "")));
        // Only the first three steps are taken, and blanks are removed afterwards, so fewer than
        // three may appear. Each step is a plain string or an object's "text" or "instruction".
        // For example, ["Exit", "", {"text":"Assemble"}, "Call"] gives "Exit • Assemble".
        if (rawSummary.Length == 0 && item.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
            rawSummary = string.Join(" • ", steps.EnumerateArray().Take(3).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : Text(x, "text", Text(x, "instruction", ""))).Where(x => !string.IsNullOrWhiteSpace(x)));
        // The name is lowercased so the keyword checks below ignore case. A missing name becomes
        // "Emergency", which matches no keyword and gets the orange default styling.
        var name = Text(item, "name", "Emergency"); var n = name.ToLowerInvariant();
        // The first matching keyword wins, so "Fire Lockdown" gets the fire icon and colours.
        // Earthquake and evac have icons but no colour entries below, so they keep the orange
        // default colours.
        var icon = n.Contains("fire") ? "🔥" : n.Contains("earthquake") ? "⌁" : n.Contains("lock") ? "🔒" : n.Contains("evac") ? "↗" : n.Contains("weather") || n.Contains("tornado") ? "☁" : n.Contains("medical") ? "+" : "⚠";
        var accent = n.Contains("fire") ? "#B42318" : n.Contains("lock") ? "#6D28D9" : n.Contains("weather") || n.Contains("tornado") ? "#0369A1" : n.Contains("medical") ? "#047857" : "#C2410C";
        var bg = n.Contains("fire") ? "#FEF2F2" : n.Contains("lock") ? "#F5F3FF" : n.Contains("weather") || n.Contains("tornado") ? "#F0F9FF" : n.Contains("medical") ? "#ECFDF3" : "#FFF7ED";
        var border = n.Contains("fire") ? "#FECACA" : n.Contains("lock") ? "#C4B5FD" : n.Contains("weather") || n.Contains("tornado") ? "#BAE6FD" : n.Contains("medical") ? "#A7F3D0" : "#FED7AA";
        // AudioRepeat stays true unless the JSON holds the literal false. Severity falls back to
        // "high" when missing.
        return new() { Id = Text(item, "id", ""), Name = name, Severity = Text(item, "severity", "high"), Summary = rawSummary,
            Basis = Text(item, "basis", ""), AudioOverrideMediaId = Text(item, "audioOverrideMediaId", ""),
            AudioRepeat = !item.TryGetProperty("audioRepeat", out var repeat) || repeat.ValueKind != JsonValueKind.False,
            Icon = icon, Accent = Brush(accent), Background = Brush(bg), BorderBrush = Brush(border) };
    }
    /// <summary>
    /// Fed only the fixed hex literals from FromJson. ColorConverter parses "#RRGGBB" text into a
    /// Color.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
}


public sealed class AuditEntry
{
    public string At { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";

    public static AuditEntry FromJson(JsonElement item)
    {
        // A parseable timestamp is shown in local time using the current culture's short date and
        // time ("g") format. Unparseable text is kept exactly as received.
        var at = Text(item, "at", ""); if (DateTimeOffset.TryParse(at, out var d)) at = d.ToLocalTime().ToString("g");
        return new() { At = at, Actor = Text(item, "actor", "system"), Action = Text(item, "action", ""), Detail = Text(item, "detail", "") };
    }
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
}

public sealed record RoleChoice(string Id, string Label, string Description);

public sealed class UserEditor
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Role { get; set; } = "view_only";
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public int ActiveSessions { get; set; }
    public string LastLogin { get; set; } = "Never";
    public string PasswordState => MustChangePassword ? "Change required" : "Current";

    public static UserEditor FromJson(JsonElement item)
    {
        // True only for the JSON literal true; a missing value or any other kind is false.
        bool B(JsonElement x, string name) => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        // Unlike audit and backup times, a missing or unparseable last login is replaced by
        // "Never" rather than kept.
        var last = Text(item, "lastLoginAt", ""); if (DateTimeOffset.TryParse(last, out var d)) last = d.ToLocalTime().ToString("g"); else last = "Never";
        // Only a JSON number that fits in an Int32 counts. A value such as 3.5 or one beyond Int32
        // range gives 0.
        int sessions = item.TryGetProperty("activeSessions", out var session) && session.TryGetInt32(out var count) ? count : 0;
        // DisplayName falls back to the username when "displayName" is absent or not a string.
        return new() { Id = Text(item, "id", ""), DisplayName = Text(item, "displayName", Text(item, "username", "")),
            Username = Text(item, "username", ""), Role = Text(item, "role", "view_only"), Disabled = B(item, "disabled"),
            MustChangePassword = B(item, "mustChangePassword"), ActiveSessions = sessions, LastLogin = last };
    }
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
}


public sealed class BackupEntry
{
    public string Id { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Kind { get; set; } = "";
    public string SizeLabel { get; set; } = "";

    public static BackupEntry FromJson(JsonElement item)
    {
        var at = Text(item, "createdAt", ""); if (DateTimeOffset.TryParse(at, out var d)) at = d.ToLocalTime().ToString("g");
        // For example, 12 audio files with 2 skipped gives "12 files (+2 skipped)". With none
        // skipped it gives "12 audio".
        int count = item.TryGetProperty("audioFiles", out var a) && a.TryGetInt32(out var c) ? c : 0;
        int skipped = item.TryGetProperty("skippedAudioFiles", out var s) && s.TryGetInt32(out var k) ? k : 0;
        return new() { Id = Text(item, "id", ""), CreatedAt = at, Kind = Text(item, "type", "unknown"), SizeLabel = skipped > 0 ? $"{count} files (+{skipped} skipped)" : $"{count} audio" };
    }
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
}


public sealed class LicensePlanChoice
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Interval { get; set; } = "month";
    /// <summary>
    /// Only the exact lowercase "year" shows Annual; any other interval text shows Monthly.
    /// </summary>
    public string Billing => Interval == "year" ? "Annual" : "Monthly";
    public string Price { get; set; } = "";
    public string Trial { get; set; } = "";
    public string Capacity { get; set; } = "";

    public static LicensePlanChoice FromJson(JsonElement plan, JsonElement price)
    {
        // unitAmount is treated as minor units and divided by 100. For example, 4999 with "usd"
        // renders "USD 49.99", with the decimal separator taken from the current culture.
        var amount = Number(price, "unitAmount");
        var currency = Text(price, "currency", "USD").ToUpperInvariant();
        // Trial defaults to 14 days. Capacity reads maxEndpoints (default 0) and maxSites (default
        // 1), for example "25 endpoints / 1 site(s)", unless endpointsIncluded is literally true.
        return new() { Code = Text(plan, "code", ""), Name = Text(plan, "name", Text(plan, "code", "PrineRo")),
            Interval = Text(price, "interval", "month"), Price = $"{currency} {amount / 100d:0.00}", Trial = $"{Number(plan, "trialDays", 14)} days",
            Capacity = plan.TryGetProperty("endpointsIncluded", out var unlimited) && unlimited.ValueKind == JsonValueKind.True
                ? "All endpoint features included" : $"{Number(plan, "maxEndpoints")} endpoints / {Number(plan, "maxSites", 1)} site(s)" };
    }
    internal static string Text(JsonElement x, string name, string fallback = "") => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
    /// <summary>
    /// Accepts only numbers representable as Int32; fractional or oversized values return the
    /// fallback.
    /// </summary>
    internal static int Number(JsonElement x, string name, int fallback = 0) => x.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;
}


public sealed class ScheduleEditor
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Get-only, so callers add, remove or replace events in this same list instead of assigning a
    /// new one.
    /// </summary>
    public List<ScheduleEventEditor> Events { get; } = new();
}

public sealed class ScheduleEventEditor
{
    public string Id { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Time { get; set; } = "08:00";
    public string Label { get; set; } = "Bell";
    public string MediaId { get; set; } = "bell";
    public bool ComputerOutput { get; set; } = true;
    public bool EndpointOutput { get; set; }
    public string ZoneId { get; set; } = "all";
    /// <summary>
    /// For example, MediaId "__unassigned__" with both outputs on gives "SOUND NEEDED • keep OFF
    /// until configured • Main PA + Network Audio". With both outputs off it ends in "No output
    /// selected".
    /// </summary>
    public string DestinationSummary => (MediaId == "__unassigned__" ? "SOUND NEEDED • keep OFF until configured • " : "") + (ComputerOutput && EndpointOutput ? "Main PA + Network Audio" : ComputerOutput ? "Main PA" : EndpointOutput ? "Network Audio" : "No output selected");
    /// <summary>
    /// Copies all eight settable properties. A property added to this class must also be added
    /// here, or copies will silently reset it to its default.
    /// </summary>
    public ScheduleEventEditor Clone() => new() { Id = Id, Active = Active, Time = Time, Label = Label, MediaId = MediaId, ComputerOutput = ComputerOutput, EndpointOutput = EndpointOutput, ZoneId = ZoneId };
}

public sealed class CalendarExceptionEditor
{
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public string ScheduleId { get; set; } = "";
    public bool Disabled { get; set; }
}

/// <summary>
/// One calendar cell: the date, its display text, and the brushes, border width and opacity used to
/// draw it.
/// </summary>
public sealed record CalendarDayView(DateTime Date, string DayNumber, string ScheduleName, string BellSummary, System.Windows.Media.Brush Background, System.Windows.Media.Brush BorderBrush, System.Windows.Thickness BorderThickness, double Opacity, System.Windows.Media.Brush NumberBackground, System.Windows.Media.Brush NumberForeground);
public sealed record CalendarLegendItem(string Name, System.Windows.Media.Brush Color);

public sealed class MediaLibraryItem
{
    public MediaLibraryItem(string id, string name, string category, long size)
    {
        Id = id; Name = name; Category = category;
        // Any category other than music, bell or emergency is labelled as paging/announcements.
        CategoryLabel = category switch { "music" => "Music Library", "bell" => "Bell & Chime Sounds", "emergency" => "Emergency / Drill Audio", _ => "Paging / Announcements" };
        // The MB threshold is 1048576 bytes (1 MiB). For example, 1572864 gives "1.5 MB" and
        // 512000 gives "500.0 KB". A size of 0 or less means "Built in". 1048575 shows as "1024.0
        // KB" because of rounding.
        SizeLabel = size <= 0 ? "Built in" : size >= 1048576 ? $"{size / 1024d / 1024d:0.0} MB" : $"{size / 1024d:0.0} KB";
    }
    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string CategoryLabel { get; }
    public string SizeLabel { get; }
}
public sealed class PlaylistChoice
{
    public PlaylistChoice(string id, string name, IEnumerable<string>? trackIds = null)
    { Id = id; Name = name; TrackIds = new HashSet<string>(trackIds ?? [], StringComparer.OrdinalIgnoreCase); }
    public string Id { get; }
    public string Name { get; }
    public HashSet<string> TrackIds { get; }
}
