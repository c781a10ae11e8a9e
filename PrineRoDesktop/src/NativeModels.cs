/*
 * Immutable records and two editor classes hold values for the desktop screens.
 * EndpointEditor.FromJson turns one endpoint JSON object into display-ready strings, and Text
 * supplies a fallback whenever a property is missing or is not a JSON string.
 */
namespace PrineRo.Desktop;

using System.Text.Json;
public sealed record AudioDevice(string Id, string Name, bool Available);
public sealed record UpcomingBell(string Time, string Label);
public sealed record ScheduleChoice(string Id, string Name);
public sealed record MediaChoice(string Id, string Name);
public sealed record ZoneChoice(string Id, string Name);
public sealed class ZoneEditor(string id, string name, string parentId)
{ public string Id { get; } = id; public string Name { get; } = name;
  public string ParentId { get; } = parentId; public string ParentName { get; set; } = ""; }
public sealed class EndpointEditor
{
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public string Location { get; set; } = "";
  public string Notes { get; set; } = "";
  public string ZonesText { get; set; } = "all";
  public string Status { get; set; } = "Offline";
  public string LastSeen { get; set; } = "—";
  public static EndpointEditor FromJson(JsonElement item)
  {
    // A missing or non-array zoneIds gives "all", but an empty array joins to an empty string.
    // Non-string entries are dropped, so ["a", 3, "b"] becomes "a, b".
    string zones = item.TryGetProperty("zoneIds", out var z) && z.ValueKind == JsonValueKind.Array
      ? string.Join(", ", z.EnumerateArray().Where(x=>x.ValueKind==JsonValueKind.String)
        .Select(x=>x.GetString())) : "all";
    bool online = item.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True;
    string seen = Text(item,"lastSeen","—");
    // An unparsable timestamp is shown as received, while a parsed one is converted to local time
    // in the short general format.
    if(DateTimeOffset.TryParse(seen,out var parsed)) seen=parsed.ToLocalTime().ToString("g");
    return new EndpointEditor { Id=Text(item,"id"), Name=Text(item,"name","Endpoint"),
      Location=Text(item,"location"), Notes=Text(item,"notes"), ZonesText=zones,
      Status=online?"Online":Text(item,"connectionLabel","Offline"), LastSeen=seen };
  }
  internal static string Text(JsonElement x,string name,string fallback="") =>
    x.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??fallback:fallback;
}
