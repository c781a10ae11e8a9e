// A plain stand-in for the PrineRo Windows service, the local service the desktop talks to
// through PrineRoApi and which, in the real product, drives the audio host and the school's
// endpoints. It binds to 127.0.0.1:8878 only and keeps its state in memory: what the desktop sends
// is what it reads back. It plays no audio, reaches no endpoint and runs no scheduler, so its lists
// start empty but for two safety scenarios, its dashboard reports no audio host online, and play,
// preview, paging and pairing requests are acknowledged without doing anything (music stays
// stopped). Each change it carries out goes into its audit list. Its license never allows
// configuration and refuses every checkout: billing stays unpaid.
//   dotnet run --project stubs/PrineRoService -- <user> <password>
// Sign-in checks that one user; every api/ route but api/login needs the sign-in cookie.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 2) { Console.Error.WriteLine("Usage: PrineRoService <user> <password>"); return 1; }
string user = args[0], password = args[1], school = "PrineRo stand-in", version = "stand-in";
string? session = null, lastLoginAt = null, deviceId = "";
bool paused = false;
JsonArray schedules = [], media = [], playlists = [];
JsonNode musicSchedules = new JsonObject { ["schedules"] = new JsonArray() };
JsonNode calendar = new JsonObject { ["cycleWeeks"] = 1, ["startDate"] = DateTime.Today.ToString("yyyy-MM-dd"),
    ["weeks"] = new JsonArray(new JsonObject(Enumerable.Range(0, 7).Select(d => KeyValuePair.Create(d.ToString(), (JsonNode?)"")))),
    ["exceptions"] = new JsonArray() };
JsonNode volume = new JsonObject { ["percent"] = 100, ["muted"] = false };
JsonNode policy = new JsonObject { ["mainPercent"] = 100, ["endpointPercent"] = 100 };
JsonNode? active = null;
var hashes = new Dictionary<string, string>();
var scenarioAudio = new Dictionary<string, JsonNode>();
var backups = new List<JsonObject>();
var audit = new JsonArray();
JsonArray scenarios =
[
    new JsonObject { ["id"] = "fire", ["name"] = "Fire evacuation", ["severity"] = "high",
        ["instructions"] = "Leave by the nearest exit, close doors behind you and gather at the assembly point." },
    new JsonObject { ["id"] = "lockdown", ["name"] = "Lockdown", ["severity"] = "high",
        ["instructions"] = "Lock the doors, turn off the lights and stay out of sight until the all-clear." }
];
var gate = new SemaphoreSlim(1);

// The command line is the sign-in pair, so it is not handed to the host as settings.
var app = WebApplication.CreateBuilder().Build();
// Sign-in is checked first; then requests run one at a time, so two handlers never change the
// in-memory state at once.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Path != "/api/login" &&
        (session is null || ctx.Request.Cookies["prinero_session"] != session))
    { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsJsonAsync(new { error = "Sign in required." }); return; }
    await gate.WaitAsync();
    ctx.Request.EnableBuffering();
    try
    {
        await next();
        // Each change that succeeded (a POST under api/, sign-in included) goes into the audit list,
        // newest first; the detail is what the JSON body names (its name, else its id), if anything.
        if (HttpMethods.IsPost(ctx.Request.Method) && ctx.Request.Path.StartsWithSegments("/api", out var action) && ctx.Response.StatusCode < 300)
        {
            JsonNode? body = null;
            ctx.Request.Body.Position = 0;
            if (ctx.Request.HasJsonContentType()) try { body = await JsonNode.ParseAsync(ctx.Request.Body); } catch (JsonException) { }
            audit.Insert(0, new JsonObject { ["at"] = DateTimeOffset.Now.ToString("o"), ["actor"] = user, ["action"] = action.Value!.TrimStart('/'),
                ["detail"] = (body as JsonObject)?["name"]?.ToString() ?? (body as JsonObject)?["id"]?.ToString() ?? "" });
        }
    }
    finally { gate.Release(); }
});

IResult J(object? o) => Results.Json(o);
IResult Ok() => J(new { ok = true });
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string NewId() => Guid.NewGuid().ToString("N")[..12];
static JsonObject? Find(JsonArray list, string? id) => list.FirstOrDefault(x => (string?)x?["id"] == id) as JsonObject;
// Saves by id: a blank id gets a new one, a known id is replaced, anything else is added.
static JsonObject Put(JsonArray list, JsonObject item)
{
    if ((string?)item["id"] is not { Length: > 0 } id) item["id"] = id = NewId();
    if (Find(list, id) is { } old) list[list.IndexOf(old)] = item; else list.Add(item);
    return item;
}
object Music() => new { active = false, paused = false, playlistName = "", trackName = "", positionSeconds = 0, durationSeconds = 0 };
object License() => new { status = "unpaid", plan = "", configurationAllowed = false, checkout = (object?)null,
    message = "Stand-in: billing stays unpaid and configuration is not allowed." };
object Update() => new { currentVersion = version, latestVersion = version, status = "current", message = "Stand-in: no update check." };
// A backup holds the settings as JSON and no audio, so every library item counts as skipped.
JsonObject Snapshot() => new()
{
    ["manifest"] = new JsonObject { ["id"] = NewId(), ["createdAt"] = DateTimeOffset.Now.ToString("o"), ["type"] = "configuration",
        ["audioFiles"] = 0, ["skippedAudioFiles"] = media.Count },
    ["schoolName"] = school, ["timezone"] = TimeZoneInfo.Local.Id, ["media"] = media.Count, ["schedules"] = schedules.DeepClone(),
    ["calendar"] = calendar.DeepClone(), ["playlists"] = playlists.DeepClone(), ["musicSchedules"] = musicSchedules.DeepClone()
};
JsonObject? Backup(string? id) => backups.FirstOrDefault(b => (string?)b["manifest"]!["id"] == id);

app.MapPost("/api/login", (JsonObject b, HttpContext ctx) =>
{
    if ((string?)b["username"] != user || (string?)b["password"] != password) return Error(401, "Wrong user name or password.");
    session ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lastLoginAt = DateTimeOffset.Now.ToString("o");
    ctx.Response.Cookies.Append("prinero_session", session, new() { HttpOnly = true, SameSite = SameSiteMode.Strict });
    return Ok();
});
app.MapGet("/api/me", () => J(new { id = "1", username = user, displayName = user, role = "admin" }));
app.MapGet("/api/dashboard", () => J(new
{
    schoolName = school, version, currentSchedule = "No schedule", paused,
    receiverSummary = new { online = 0, total = 0, items = Array.Empty<object>() }, activeScenario = active,
    audioHost = new { online = false, outputDevice = deviceId }, music = Music(), upcoming = Array.Empty<object>(),
    update = Update(), license = License()
}));
app.MapPost("/api/pause", (JsonObject b) => { paused = (bool?)b["paused"] ?? paused; return J(new { paused }); });

app.MapGet("/api/schedules", () => J(new { schedules }));
app.MapPost("/api/schedules/save", (JsonObject b) => J(new { schedule = Put(schedules, b) }));
app.MapGet("/api/calendar", () => J(calendar));
app.MapPost("/api/calendar/save", (JsonObject b) => J(calendar = b));

app.MapGet("/api/media", () => J(new { items = media }));
app.MapPost("/api/media/upload", async (HttpRequest req) =>
{
    var body = new MemoryStream();
    await req.Body.CopyToAsync(body);
    var hash = Convert.ToHexString(SHA256.HashData(body.ToArray()));
    if (hashes.TryGetValue(hash, out var same)) return J(new { id = same, duplicate = true });
    string H(string name) => Uri.UnescapeDataString(req.Headers[name].ToString());
    var id = hashes[hash] = NewId();
    media.Add(new JsonObject { ["id"] = id, ["name"] = H("X-PrineRo-Name") is { Length: > 0 } n ? n : H("X-PrineRo-Filename"),
        ["category"] = H("X-PrineRo-Category") is { Length: > 0 } c ? c : "announcement", ["size"] = body.Length });
    return J(new { id, duplicate = false });
});
app.MapPost("/api/media/play", Ok);
app.MapGet("/api/zones", () => J(new { zones = Array.Empty<object>() }));

app.MapGet("/api/playlists", () => J(new { playlists }));
app.MapPost("/api/playlists/save", (JsonObject b) =>
{
    b["name"] ??= Find(playlists, (string?)b["id"])?["name"]?.DeepClone() ?? b["id"]?.DeepClone();
    Put(playlists, b);
    return Ok();
});
app.MapGet("/api/music", () => J(Music()));
foreach (var action in new[] { "seek", "play", "pause", "resume", "next", "stop" }) app.MapPost("/api/music/" + action, () => J(Music()));
app.MapGet("/api/music/schedules", () => J(musicSchedules));
app.MapPost("/api/music/schedules/save", (JsonObject b) => J(musicSchedules = b));

app.MapGet("/api/audio/devices", () => J(new { devices = Array.Empty<object>(), currentId = deviceId }));
app.MapPost("/api/audio/device", (JsonObject b) => { deviceId = (string?)b["id"] ?? ""; return Ok(); });
app.MapGet("/api/audio/volume", () => J(volume));
app.MapPost("/api/audio/volume", (JsonObject b) => J(volume = b));

app.MapGet("/api/paging/status", () => J(new { available = false, detail = "Stand-in: no audio host, so nothing is paged." }));
app.MapPost("/api/paging/start", () => J(new { sessionId = NewId() }));
app.MapPost("/api/paging/chunk", Ok);
app.MapPost("/api/paging/stop", Ok);

app.MapGet("/api/network", () => J(new { endpoints = Array.Empty<object>(), discovered = Array.Empty<object>(), zones = Array.Empty<object>() }));
app.MapPost("/api/network/discover", Ok);
app.MapPost("/api/network/pair", () => J(new { status = "pending" }));

app.MapGet("/api/scenarios", () => J(new { scenarios }));
app.MapGet("/api/scenarios/readiness", (string? id) => J(new
{
    policy,
    source = id != null && scenarioAudio.TryGetValue(id, out var a) && (string?)a["audioOverrideMediaId"] is { Length: > 0 } m
        ? new { file = (string?)Find(media, m)?["name"] ?? m } : null,
    mainPA = new { online = false, emergencyDelivery = (object?)null, lastHost = (object?)null },
    endpoints = Array.Empty<object>()
}));
app.MapPost("/api/scenarios/volume", (JsonObject b) => { policy = b; return Ok(); });
app.MapPost("/api/scenarios/{id}/preview", Ok);
app.MapPost("/api/scenarios/{id}/audio", (string id, JsonObject b) => { scenarioAudio[id] = b; return Ok(); });
app.MapPost("/api/scenarios/start", (JsonObject b) =>
{
    active = new JsonObject { ["id"] = b["id"]?.DeepClone(), ["name"] = Find(scenarios, (string?)b["id"])?["name"]?.DeepClone() ?? b["id"]?.DeepClone(),
        ["mode"] = b["mode"]?.DeepClone(), ["startedAt"] = DateTime.Now.ToString("HH:mm") };
    return Ok();
});
app.MapPost("/api/scenarios/end", () => { active = null; return Ok(); });

app.MapGet("/api/audit", () => J(new { entries = audit }));
app.MapGet("/api/users", () => J(new
{
    users = new[] { new { id = "1", username = user, displayName = user, role = "admin", disabled = false, mustChangePassword = false,
        activeSessions = 1, lastLoginAt } },
    roles = new[] { new { id = "admin", label = "Administrator", description = "The one user this stand-in signs in." } }
}));
app.MapGet("/api/update", () => J(Update()));

app.MapGet("/api/license", () => J(License()));
app.MapGet("/api/license/plans", () => J(new
{
    plans = new[] { new { code = "example", name = "Example plan (stand-in)", trialDays = 14, maxEndpoints = 25, maxSites = 1,
        endpointsIncluded = false, prices = new[] { new { interval = "month", unitAmount = 4900, currency = "usd" } } } }
}));
app.MapPost("/api/license/checkout", () => Error(402, "Stand-in: checkout is refused; billing stays unpaid."));
app.MapPost("/api/license/checkout/verify", () => J(License()));
app.MapPost("/api/license/checkout/cancel", () => J(License()));

app.MapGet("/api/backups", () => J(new { backups = backups.Select(b => b["manifest"]) }));
app.MapPost("/api/backups/create", () => { var s = Snapshot(); backups.Add(s); return J(new { backup = s["manifest"] }); });
// Restoring makes a safety backup first and leaves the bells paused, as the restore dialog says.
app.MapPost("/api/backups/restore", (JsonObject b) =>
{
    if (Backup((string?)b["id"]) is not { } s) return Error(404, "No such backup.");
    backups.Add(Snapshot());
    schedules = s["schedules"]!.DeepClone().AsArray();
    calendar = s["calendar"]!.DeepClone();
    if ((string?)b["mode"] == "configuration")
    { playlists = s["playlists"]!.DeepClone().AsArray(); musicSchedules = s["musicSchedules"]!.DeepClone(); }
    paused = true;
    return Ok();
});
app.MapGet("/api/backups/{id}/export", (string id) => Backup(id) is { } s
    ? Results.Bytes(Encoding.UTF8.GetBytes(s.ToJsonString()), "application/vnd.prinero.backup") : Error(404, "No such backup."));
app.MapPost("/api/backups/import", async (HttpRequest req) =>
{
    JsonObject s;
    try { s = (await JsonNode.ParseAsync(req.Body))!.AsObject(); s["manifest"]!["id"] = NewId(); }
    catch (Exception) { return Error(400, "This file is not a backup saved from the PrineRo stand-in."); }
    backups.Add(s);
    var list = s["schedules"]?.AsArray() ?? [];
    return J(new
    {
        id = s["manifest"]!["id"],
        summary = new { schoolName = s["schoolName"], schedules = list.Count, bells = list.Sum(x => x?["events"]?.AsArray().Count ?? 0),
            timezone = s["timezone"], media = s["media"] },
        manifest = s["manifest"], recoverableBuiltInAudio = Array.Empty<string>()
    });
});

app.Run("http://127.0.0.1:8878");
return 0;
