using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cyvofen.Windows.Licensing;

/// <summary>What a signed certificate says about one device's licence.</summary>
public sealed record LicencePayload(
    string DeviceId,
    string Status,
    string Plan,
    string? Email,
    DateTimeOffset IssuedAt,
    DateTimeOffset CheckAfter,
    DateTimeOffset OfflineUntil,
    DateTimeOffset? AccessUntil)
{
    /// <summary>Statuses that let the app open while the dates allow it.</summary>
    public bool IsUsableStatus => Status is "trial" or "active" or "past_due" or "lifetime" or "comp";
}

/// <summary>
/// A certificate is <c>base64url(payload JSON) "." base64url(signature)</c>, the signature being
/// ECDSA P-256 with SHA-256 (r||s) over the payload part as sent.
/// </summary>
public static class LicenceCertificate
{
    /// <summary>The payload of a certificate signed by <paramref name="publicKey"/>, or null when
    /// anything about it is wrong: no key, a bad key, a bad signature or a malformed payload.</summary>
    public static LicencePayload? Verify(string certificate, byte[] publicKey)
    {
        try
        {
            var parts = certificate.Split('.');
            if (parts.Length != 2 || publicKey.Length == 0)
            {
                return null;
            }
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            if (read != publicKey.Length || ecdsa.KeySize != 256 ||
                !ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url(parts[1]), HashAlgorithmName.SHA256))
            {
                return null;
            }
            var o = JsonDocument.Parse(Base64Url(parts[0])).RootElement;
            string Text(string name) => o.GetProperty(name).GetString() ?? throw new FormatException(name);
            DateTimeOffset Date(string name) =>
                DateTimeOffset.Parse(Text(name), System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
            return new LicencePayload(
                Text("device_id"),
                Text("status"),
                Text("plan"),
                o.TryGetProperty("email", out var email) && email.ValueKind == JsonValueKind.String ? email.GetString() : null,
                Date("issued_at"),
                Date("check_after"),
                Date("offline_until"),
                o.TryGetProperty("access_until", out var access) && access.ValueKind == JsonValueKind.String
                    ? Date("access_until")
                    : null);
        }
        catch (Exception)
        {
            // Fail closed: whatever went wrong, nothing verifies.
            return null;
        }
    }

    private static byte[] Base64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
