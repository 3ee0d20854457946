using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Checks license tokens. A token is base64url(payload JSON) "." base64url(signature): an
/// ECDSA P-256 signature over the payload's bytes, with SHA-256, made by the license
/// server. The app only holds the public key, so it checks tokens and never makes one.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>How long profiles stay open after the preview ends.</summary>
    public static readonly TimeSpan CloseCountdownLength = TimeSpan.FromMinutes(15);

    /// <summary>How long before its expiry a token is renewed.</summary>
    private static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(7);

    /// <summary>The product's public key (SubjectPublicKeyInfo).</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgPkGJEsgot6cG+0QFzSLpqybHhUEYn8xDoZHNqoAzYhEOAkv1/YYocwBUNm7kCXvhJ7f2rwiYROaX77iAlEsTA==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>What a token says: the end of its license key, the device it is for, and when it expires.</summary>
    public sealed record Payload(string Hint, string Device, DateTimeOffset Expires);

    /// <summary>A stable id for this machine that doesn't reveal its GUID.</summary>
    public static string DeviceId(string machineGuid)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("SessionsProForCursor device:" + machineGuid.Trim().ToLowerInvariant()));
        return Convert.ToHexStringLower(hash)[..32];
    }

    /// <summary>The payload of a genuine, unexpired token for this device; else null.</summary>
    public static Payload? Verify(string token, string deviceId) =>
        VerifyIgnoringExpiry(token, deviceId) is { } payload && DateTimeOffset.UtcNow < payload.Expires ? payload : null;

    /// <summary>The payload of a genuine token for this device, expired or not; else null.</summary>
    public static Payload? VerifyIgnoringExpiry(string token, string deviceId)
    {
        var parts = token.Split('.');
        if (parts.Length != 2)
            return null;
        try
        {
            var body = Base64Url.DecodeFromChars(parts[0]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!key.VerifyData(body, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                return null;
            var payload = JsonSerializer.Deserialize<Payload>(body, Json);
            return payload is { Hint: not null } && payload.Device == deviceId ? payload : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>True once the token is in its renewal window before expiry.</summary>
    public static bool NeedsRefresh(Payload payload, DateTimeOffset now) => now >= payload.Expires - RenewalWindow;
}
