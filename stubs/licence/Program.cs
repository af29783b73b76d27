// Stand-in for the licence server: always refuses.
// It answers every route of src/Licensing/LicenceApi.cs on 127.0.0.1 and never issues a certificate, a
// device token or a trial: an email start is accepted (no mail is sent), every verification is refused,
// a link code ends rejected (after --reject-after polls, or when its page is opened) or expired (after
// --link-ttl seconds), refresh/unlink/portal are unauthorised, and an update is reported only when
// updates.json names a version.
//   dotnet run --project stubs/licence -- --port 8787 [--link-ttl 300] [--reject-after 3] [--updates FILE]
// The app is pointed at it with CYVOFEN_LICENCE_API=http://127.0.0.1:8787 (its default).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 8787);
var linkTtl = TimeSpan.FromSeconds(builder.Configuration.GetValue("link-ttl", 300));
var rejectAfter = builder.Configuration.GetValue("reject-after", 3);
var updatesPath = Path.GetFullPath(builder.Configuration["updates"] ?? "updates.json");
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

var codesAsked = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
var links = new ConcurrentDictionary<string, Link>();

IResult Refuse(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);

IResult Page(string title, string text) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
    $"<body><h1>{title}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>", "text/html");

async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
    catch (System.Text.Json.JsonException) { return new JsonObject(); }
}

string? Text(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

string Key(string? code) => (code ?? "").Replace("-", "").Trim().ToUpperInvariant();

IResult Unauthorised(HttpRequest request) => Refuse(401, "unauthorized",
    request.Headers.Authorization.ToString().StartsWith("Bearer ") ? "This device is not known to the licence server."
                                                                   : "No device token was sent.");

app.MapPost("/v1/auth/email/start", async (HttpRequest request) =>
{
    var email = Text(await Body(request), "email")?.Trim() ?? "";
    if (email.IndexOf('@') < 1) return Refuse(400, "invalid_email", "Enter a valid email address.");
    codesAsked[email] = DateTimeOffset.UtcNow; // accepted; no mail is sent, so no code can match
    return Results.Json(new { });
});

app.MapPost("/v1/auth/email/verify", async (HttpRequest request) =>
{
    var body = await Body(request);
    var code = Text(body, "code") ?? "";
    if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return Refuse(400, "invalid_code", "Enter the 6-digit code from the email.");
    if (!codesAsked.TryGetValue(Text(body, "email")?.Trim() ?? "", out var asked) || DateTimeOffset.UtcNow - asked > TimeSpan.FromMinutes(15))
        return Refuse(400, "invalid_code", "That code has expired or was never sent. Request a new one.");
    return Results.Json(new { kind = "trial_used_on_device" }); // never "linked": no trial, no certificate
});

app.MapPost("/v1/devices/replace", () =>
    Refuse(404, "invalid_ticket", "This device list is no longer valid. Sign in again."));

app.MapPost("/v1/link/start", (HttpRequest request) =>
{
    var code = new string(Enumerable.Range(0, 4).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ"[RandomNumberGenerator.GetInt32(24)]).ToArray())
               + "-" + RandomNumberGenerator.GetInt32(10000).ToString("D4");
    var link = links[Key(code)] = new Link(DateTimeOffset.UtcNow + linkTtl);
    return Results.Json(new
    {
        link_id = Guid.NewGuid().ToString("N"),
        code,
        verification_url = $"{request.Host}/link",
        qr_url = $"http://{request.Host}/link?c={Key(code)}",
        expires_at = link.ExpiresAt.ToString("o"),
        interval = 2,
    });
});

app.MapPost("/v1/link/poll", async (HttpRequest request) =>
{
    if (!links.TryGetValue(Key(Text(await Body(request), "code")), out var link))
        return Refuse(404, "not_found", "This code is not known. Request a new one.");
    if (DateTimeOffset.UtcNow >= link.ExpiresAt) return Refuse(410, "expired", "This code has expired. Request a new one.");
    if (Interlocked.Increment(ref link.Polls) >= rejectAfter) link.Rejected = true;
    return link.Rejected
        ? Results.Json(new { status = "rejected", message = "This device was not approved: the licence server approves no devices." })
        : Results.Json(new { status = "pending" });
});

app.MapPost("/v1/licence/refresh", Unauthorised);
app.MapPost("/v1/devices/unlink", Unauthorised);
app.MapPost("/v1/portal", Unauthorised);

app.MapGet("/v1/updates/latest", (HttpRequest request) =>
{
    JsonObject? data;
    try { data = File.Exists(updatesPath) ? JsonNode.Parse(File.ReadAllText(updatesPath)) as JsonObject : null; }
    catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
    {
        return Refuse(500, "bad_update_data", "The update data file cannot be read.");
    }
    if (data is null || Text(data, "version") is not { Length: > 0 } version) return Results.NoContent();
    return Results.Json(new
    {
        version,
        url = Text(data, "url") ?? $"http://{request.Host}/download?v={Uri.EscapeDataString(version)}",
        mandatory = data["mandatory"] is JsonValue m && m.TryGetValue<bool>(out var mandatory) && mandatory,
        notes = Text(data, "notes") ?? "",
    });
});

app.MapGet("/link", (string? c) =>
{
    if (!links.TryGetValue(Key(c), out var link)) return Page("Link a device", "This code is not known.");
    if (DateTimeOffset.UtcNow >= link.ExpiresAt) return Page("Link a device", "This code has expired.");
    link.Rejected = true;
    return Page("Link a device", $"The device showing {c} was not approved: this licence server approves no devices.");
});

app.MapGet("/pricing", () => Page("Cyvofen plans", "This licence server stand-in sells no plans and starts no trials."));
app.MapGet("/download", (string? v) => Page("Download Cyvofen", $"Cyvofen {v} is named in updates.json; this stand-in has no download."));
app.MapFallback(() => Refuse(404, "not_found", "The licence server has no such route."));

app.Run();

sealed class Link(DateTimeOffset expiresAt)
{
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public int Polls;
    public volatile bool Rejected;
}
