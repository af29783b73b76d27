using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Cyvofen.Windows.Licensing;

/// <summary>A stable per-install device identity plus a host fingerprint hash.</summary>
public sealed class DeviceIdentity
{
    public string DeviceId { get; }

    /// <summary>A one-way SHA-256 hash of the host's hardware identifier.</summary>
    public string HardwareHash { get; }

    /// <summary>
    /// The device's label. Defaults to the host machine name, which gives the web UI a readable row;
    /// people rename it there.
    /// </summary>
    public string DeviceName { get; }

    /// <summary>The platform key the API expects.</summary>
    public string Platform => LicenceConfig.Platform;

    public string AppVersion { get; }

    /// <summary>OS version string, reported for support diagnostics.</summary>
    public string OsVersion { get; }

    public DeviceIdentity(string directory, string? hardwareId = null, string? appVersion = null)
    {
        // The id persists in device.json across restarts. A missing, unreadable or non-GUID value
        // is replaced with a fresh one.
        DeviceId = LoadOrCreateId(Path.Combine(directory, "device.json"));
        HardwareHash = Hash(hardwareId ?? PlatformIdentity.HardwareId());
        // SHA-256, not SHA-1: fine as a per-install fingerprint either way, but there is no reason to ship
        // a weak hash in security code.
        DeviceName = SafeHostName();
        AppVersion = appVersion ?? LicenceConfig.AppVersion;
        OsVersion = RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// The "cyvofen:" prefix makes the hash specific to this app, so the same machine id hashes
    /// differently elsewhere. The output is 64 lowercase hex characters.
    /// </summary>
    public static string Hash(string hardwareId)
    {
        // One-way: we can check a machine matches a binding, never recover its hardware id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("cyvofen:" + hardwareId)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// These keys are the wire field names, so renaming one changes the request.
    /// </summary>
    public Dictionary<string, object?> Fields() => new()
    {
        ["device_id"] = DeviceId,
        ["hw_hash"] = HardwareHash,
        ["device_name"] = DeviceName,
        ["platform"] = Platform,
        ["app_version"] = AppVersion,
        ["os_version"] = OsVersion,
    };

    private static string SafeHostName()
    {
        string name = Environment.MachineName;
        // A blank name becomes "Computer", and longer names are cut to 60 characters.
        return string.IsNullOrWhiteSpace(name) ? "Computer" : name[..Math.Min(name.Length, 60)];
    }

    private static string LoadOrCreateId(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                JsonElement data = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
                // A missing property throws KeyNotFoundException and a non-string throws
                // InvalidOperationException, both caught below. A null id fails TryParse.
                string id = data.GetProperty("device_id").GetString()!;
                if (Guid.TryParse(id, out _)) return id;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
        string fresh = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This write is outside the try, so a failure here reaches the DeviceIdentity constructor.
        File.WriteAllText(path, JsonSerializer.Serialize(new { device_id = fresh }));
        return fresh;
    }
}

/// <summary>Raised for a defined API error.</summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode status, string? error, string message, JsonObject? body = null) : base(message)
    {
        Status = status;
        Error = error;
        Body = body;
    }

    public HttpStatusCode Status { get; }
    public string? Error { get; }
    public JsonObject? Body { get; }
}

/// <summary>Raised when the API can't be reached at all.</summary>
public sealed class ApiOfflineException : Exception
{
    public ApiOfflineException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The start of the browser-link flow.</summary>
public sealed record LinkStart(
    string LinkId, string Code, string VerificationUrl, string QrUrl, DateTimeOffset? ExpiresAt, int Interval)
{
    public string Url => VerificationUrl;
    public int PollInterval => Interval;
}

/// <summary>One poll of the link.</summary>
public sealed record LinkPoll(string Status, string? Message, string? DeviceToken, string? Certificate)
{
    /// <summary>
    /// Unknown or missing statuses count as Pending.
    /// </summary>
    public LinkState State => Status switch
    {
        "approved" => LinkState.Approved,
        "rejected" or "declined" => LinkState.Rejected,
        _ => LinkState.Pending,
    };
}

/// <summary>One activated device under a licence.</summary>
public sealed record DeviceSummary(string Id, string Name, string Platform, string LastSeenAt);

/// <summary>The outcome of an enrolment.</summary>
public sealed record EnrolResult(
    EnrolKind Kind,
    string? DeviceToken = null,
    string? Certificate = null,
    bool NewAccount = false,
    IReadOnlyList<DeviceSummary>? Devices = null,
    string? LinkTicket = null);

/// <summary>A client-updater response.</summary>
public sealed record UpdateInfo(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    bool Mandatory);
