/*
 * Calls the licence server's JSON endpoints over one shared `HttpClient` with a 20-second timeout.
 * Each public call builds a body, mostly via `WithDevice`, which adds this device's fields. It
 * sends the body through `SendAsync`, optionally with a bearer device token, and builds its result
 * record from the parsed object inside `Read`. `SendAsync` sorts transport problems, non-2xx
 * statuses and unparsable 2xx bodies into the two exception kinds. `Read` catches missing or
 * mistyped fields in a good answer and reports them as the same `bad_response` error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvofen.Windows.Licensing;

/// <summary>
/// The licence server's HTTP API. Every failure comes out as <see cref="ApiException"/> (the server
/// answered with an error or with something unreadable) or <see cref="ApiOfflineException"/> (it
/// could not be reached in time); a cancelled call throws <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class LicenceApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;

    public LicenceApi(string baseUrl, DeviceIdentity device)
    {
        // Paths all begin with '/', so a base ending in '/' would otherwise produce a double
        // slash.
        BaseUrl = baseUrl.TrimEnd('/');
        _device = device;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Every request carries the app version in its user agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvofen/" + device.AppVersion);
    }

    /// <summary>The server root, which is also the website (pricing, device link).</summary>
    public string BaseUrl { get; }

    public string CurrentVersion => _device.AppVersion;

    /// <summary>
    /// Returns no data; only a failure status matters to the caller.
    /// </summary>
    public Task EmailStartAsync(string email, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/auth/email/start", WithDevice(("email", email)), null, ct);

    public async Task<EnrolResult> EmailVerifyAsync(string email, string code, CancellationToken ct = default) =>
        Enrol(await SendAsync(HttpMethod.Post, "/v1/auth/email/verify",
            WithDevice(("email", email), ("code", code)), null, ct));

    public async Task<EnrolResult> ReplaceDeviceAsync(string linkTicket, string deviceId, CancellationToken ct = default) =>
        Enrol(await SendAsync(HttpMethod.Post, "/v1/devices/replace",
            WithDevice(("link_ticket", linkTicket), ("replace_device_id", deviceId)), null, ct));

    public async Task<LinkStart> LinkStartAsync(CancellationToken ct = default)
    {
        var o = await SendAsync(HttpMethod.Post, "/v1/link/start", WithDevice(), null, ct);
        // Only `code` and `verification_url` are required. A missing `link_id` or `qr_url` becomes
        // empty, `expires_at` becomes null, and the poll interval becomes 5. A blank 2xx body or
        // an unparsable date ends up as `bad_response` via `Read`.
        return Read(() => new LinkStart(
            Opt(o, "link_id") ?? "",
            Req(o, "code"),
            Req(o, "verification_url"),
            Opt(o, "qr_url") ?? "",
            Opt(o, "expires_at") is { } at ? DateTimeOffset.Parse(at, System.Globalization.CultureInfo.InvariantCulture) : null,
            o?["interval"]?.GetValue<int>() ?? 5));
    }

    public async Task<LinkPoll> LinkPollAsync(string code, CancellationToken ct = default)
    {
        // Polling sends only the code: no device fields and no token.
        var o = await SendAsync(HttpMethod.Post, "/v1/link/poll", new JsonObject { ["code"] = code }, null, ct);
        return Read(() => new LinkPoll(Req(o, "status"), Opt(o, "message"), Opt(o, "device_token"), Opt(o, "certificate")));
    }

    /// <summary>A fresh certificate for this device.</summary>
    public async Task<string> RefreshAsync(string deviceToken, CancellationToken ct = default)
    {
        // Sent with both the device fields and the device token as a bearer header.
        var o = await SendAsync(HttpMethod.Post, "/v1/licence/refresh", WithDevice(), deviceToken, ct);
        return Read(() => Req(o, "certificate"));
    }

    public Task UnlinkAsync(string deviceToken, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/devices/unlink", WithDevice(), deviceToken, ct);

    /// <summary>A short-lived link into the account portal.</summary>
    public async Task<string> PortalLinkAsync(string deviceToken, CancellationToken ct = default)
    {
        var o = await SendAsync(HttpMethod.Post, "/v1/portal", WithDevice(), deviceToken, ct);
        return Read(() => Req(o, "url"));
    }

    /// <summary>The latest release for this platform, or null when the server names none.</summary>
    public async Task<UpdateInfo?> LatestUpdateAsync(CancellationToken ct = default)
    {
        // A GET with no body; platform and version travel escaped in the query string.
        var o = await SendAsync(HttpMethod.Get,
            "/v1/updates/latest?platform=" + Uri.EscapeDataString(_device.Platform) +
            "&version=" + Uri.EscapeDataString(CurrentVersion), null, null, ct);
        // A blank 2xx body means no update. Otherwise `version` and `url` are required, while
        // `sha256` and `notes` default to empty, `size` to 0 and `mandatory` to false.
        return o is null ? null : Read(() => new UpdateInfo(
            Req(o, "version"),
            Req(o, "url"),
            Opt(o, "sha256") ?? "",
            o["size"]?.GetValue<long>() ?? 0,
            Opt(o, "notes") ?? "",
            o["mandatory"]?.GetValue<bool>() ?? false));
    }

    public void Dispose() => _http.Dispose();

    // ---- Internals ----

    private JsonObject WithDevice(params (string Key, string Value)[] fields)
    {
        // Device fields are written first and the call's own fields after, so a call field with
        // the same key overwrites the device value. A null device value is kept as JSON null.
        var body = new JsonObject();
        foreach (var (key, value) in _device.Fields())
        {
            body[key] = value?.ToString();
        }
        foreach (var (key, value) in fields)
        {
            body[key] = value;
        }
        return body;
    }

    private async Task<JsonObject?> SendAsync(
        HttpMethod method, string path, JsonObject? body, string? deviceToken, CancellationToken ct)
    {
        HttpStatusCode status;
        string text;
        // Only the status and body text leave this block; the request and response are disposed
        // before any parsing.
        try
        {
            using var request = new HttpRequestMessage(method, BaseUrl + path);
            if (body is not null)
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }
            if (deviceToken is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
            }
            using var response = await _http.SendAsync(request, ct);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller cancelled, so the cancellation propagates unchanged.
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // Any other cancellation comes from `HttpClient`'s own timeout.
            throw new ApiOfflineException("The licence server took too long to answer.", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.IO.IOException or InvalidOperationException
                                       or UriFormatException)
        {
            // A request that cannot be built or sent, such as one from a malformed base URL, is
            // also reported as offline.
            throw new ApiOfflineException("Couldn't reach the licence server. Check your connection and try again.", ex);
        }

        JsonObject? o = null;
        var readable = true;
        try
        {
            // A blank body is readable and gives null. Valid JSON that is not an object, such as
            // an array or a number, counts as unreadable.
            o = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            readable = o is not null || string.IsNullOrWhiteSpace(text);
        }
        catch (JsonException)
        {
            readable = false;
        }

        // On 2xx the parsed object, or null for a blank body, goes back to the caller.
        if ((int)status is >= 200 and < 300)
        {
            if (!readable)
            {
                throw new ApiException(status, "bad_response", "The licence server sent an answer Cyvofen can't read.");
            }
            return o;
        }

        // The error body is read leniently: a missing or non-string field, or a body that is not
        // an object, just gives null.
        var error = Try(() => Opt(o, "error"));
        var message = Try(() => Opt(o, "message"));
        // For example, a 503 whose body is {"error":"x"} gives error x with the server-trouble
        // text from `DefaultMessage`.
        throw new ApiException(status, error, string.IsNullOrWhiteSpace(message) ? DefaultMessage(status) : message, o);
    }

    /// <summary>
    /// Arms are checked in order: 401/403, 404/410 and 429 get their own text, and anything from
    /// 500 up gets the server-trouble text. The rest get the generic text with their number, e.g.
    /// "The licence server refused the request (400)."
    /// </summary>
    private static string DefaultMessage(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "The licence server refused this device.",
        HttpStatusCode.NotFound or HttpStatusCode.Gone => "The licence server doesn't know this request.",
        HttpStatusCode.TooManyRequests => "Too many attempts. Wait a minute and try again.",
        >= HttpStatusCode.InternalServerError => "The licence server is having trouble. Try again in a few minutes.",
        _ => "The licence server refused the request (" + (int)status + ").",
    };

    /// <summary>
    /// A null answer or an unknown `kind` becomes `bad_response`. `devices` stays null when the
    /// array is absent, and each listed device must have an id.
    /// </summary>
    private static EnrolResult Enrol(JsonObject? answer) => Read(() =>
    {
        var o = answer ?? throw new FormatException("Empty answer.");
        var kind = Req(o, "kind") switch
        {
            "linked" => EnrolKind.Linked,
            "device_limit" => EnrolKind.DeviceLimit,
            "trial_used_on_device" => EnrolKind.TrialUsedOnDevice,
            var other => throw new FormatException(other),
        };
        var devices = (o["devices"] as JsonArray)?
            .Select(d => new DeviceSummary(Req(d, "id"), Opt(d, "name") ?? "", Opt(d, "platform") ?? "", Opt(d, "last_seen_at") ?? ""))
            .ToList();
        return new EnrolResult(kind, Opt(o, "device_token"), Opt(o, "certificate"),
            o["new_account"]?.GetValue<bool>() ?? false, devices, Opt(o, "link_ticket"));
    });

    /// <summary>
    /// A missing field throws `FormatException`, which `Read` turns into `bad_response`.
    /// </summary>
    private static string Req(JsonNode? o, string name) =>
        Opt(o, name) ?? throw new FormatException("Missing " + name + ".");

    /// <summary>
    /// A missing field or JSON null gives null, and so does a null node. A non-string value throws
    /// `InvalidOperationException`.
    /// </summary>
    private static string? Opt(JsonNode? o, string name) => o?[name]?.GetValue<string>();

    private static string? Try(Func<string?> read)
    {
        // Reading failures become null so the HTTP status still decides the exception.
        try { return read(); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Turns a well-formed answer that lacks what the caller needs into an <see cref="ApiException"/>.</summary>
    private static T Read<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException)
        {
            // The status is reported as OK because the exchange itself succeeded; only the content
            // is wrong.
            throw new ApiException(HttpStatusCode.OK, "bad_response", "The licence server sent an answer Cyvofen can't read.");
        }
    }
}
