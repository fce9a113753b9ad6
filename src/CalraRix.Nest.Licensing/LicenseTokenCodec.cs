using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalraRix.Nest.Application.Licensing;

namespace CalraRix.Nest.Licensing;

/// <summary>
/// Encodes / decodes the <c>base64url(canonicalJson) + "." + base64url(sig)</c>
/// wire format. Pure string transforms — no signing or crypto here.
///
/// Canonical-JSON rule (v1):
///   • Insertion-order: licenseSchemaVersion, product, edition, majorVersion,
///     licenseKind, licenseId, issuedUtc, licensedTo?, email?
///   • No whitespace, no trailing commas
///   • Optional claims (licensedTo, email) are OMITTED if null (NOT emitted
///     as null).
///   • Field NAMES use camelCase as documented above.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>
    /// Combines canonical payload bytes and the raw-form signature into the
    /// final wire-format token string.
    /// </summary>
    public static string Encode(LicensePayload payload, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signature);

        var canonical = SerializeCanonical(payload);
        var bodyB64 = Base64UrlEncode(canonical);
        var sigB64 = Base64UrlEncode(signature);
        return bodyB64 + "." + sigB64;
    }

    /// <summary>
    /// Parses a token string into its three constituent pieces (payload,
    /// canonical-bytes-as-signed, signature) without verifying anything.
    /// Returns false on malformed input.
    /// </summary>
    public static bool TryDecode(
        string? token,
        out LicensePayload? payload,
        out byte[]? payloadBytes,
        out byte[]? signature,
        out string? error)
    {
        payload = null;
        payloadBytes = null;
        signature = null;
        error = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            error = "Empty token.";
            return false;
        }

        var trimmed = token.Trim();
        var dot = trimmed.IndexOf('.');
        // Rejects a leading dot (empty body), a trailing dot (empty signature) and a missing dot
        // (-1).
        if (dot <= 0 || dot == trimmed.Length - 1)
        {
            error = "Token must contain a single '.' separator.";
            return false;
        }

        var bodyStr = trimmed.AsSpan(0, dot).ToString();
        var sigStr = trimmed.AsSpan(dot + 1).ToString();
        // Only the part after the first dot is checked; a body containing '.' is not possible
        // because IndexOf finds the first one.
        if (sigStr.Contains('.'))
        {
            error = "Token must contain exactly one '.' separator.";
            return false;
        }

        try
        {
            // Keep payloadBytes exactly as decoded; verification runs over these bytes, not over a
            // re-serialization of the parsed payload.
            payloadBytes = Base64UrlDecode(bodyStr);
            signature = Base64UrlDecode(sigStr);
        }
        catch (FormatException ex)
        {
            error = "Base64url decode failed: " + ex.Message;
            return false;
        }

        try
        {
            payload = DeserializeCanonical(payloadBytes);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            error = "Payload JSON parse failed: " + ex.Message;
            return false;
        }

        if (payload is null)
        {
            error = "Payload JSON parsed to null.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Canonicalizes a payload to UTF-8 bytes (insertion-order, no extra
    /// whitespace, explicit optional-claim omission). Used by the issuer
    /// (sign) and the runtime decoder (verify).
    /// </summary>
    public static byte[] SerializeCanonical(LicensePayload p)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false, SkipValidation = false }))
        {
            w.WriteStartObject();
            // Writing order is the canonical order; reordering these calls changes the signed
            // bytes.
            w.WriteNumber("licenseSchemaVersion", p.LicenseSchemaVersion);
            w.WriteString("product", p.Product);
            w.WriteString("edition", p.Edition);
            w.WriteNumber("majorVersion", p.MajorVersion);
            w.WriteString("licenseKind", p.LicenseKind);
            w.WriteString("licenseId", p.LicenseId);
            w.WriteString("issuedUtc", FormatUtcZ(p.IssuedUtc));
            // Omitted when null rather than written as null, so a payload with and without these
            // claims signs differently.
            if (p.LicensedTo is not null)
            {
                w.WriteString("licensedTo", p.LicensedTo);
            }
            if (p.Email is not null)
            {
                w.WriteString("email", p.Email);
            }
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static LicensePayload? DeserializeCanonical(byte[] payloadBytes)
    {
        // The parser accepts any property order and extra properties; only the signature over the
        // original bytes binds the content.
        using var doc = JsonDocument.Parse(payloadBytes);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var schemaVer = root.GetProperty("licenseSchemaVersion").GetInt32();
        var product = root.GetProperty("product").GetString() ?? throw new JsonException("product");
        var edition = root.GetProperty("edition").GetString() ?? throw new JsonException("edition");
        var major = root.GetProperty("majorVersion").GetInt32();
        var kind = root.GetProperty("licenseKind").GetString() ?? throw new JsonException("licenseKind");
        var id = root.GetProperty("licenseId").GetString() ?? throw new JsonException("licenseId");
        // With AssumeUniversal, a string with no offset is read as UTC; the "Z" written by
        // FormatUtcZ parses the same way.
        var issued = DateTimeOffset.Parse(
            root.GetProperty("issuedUtc").GetString() ?? throw new JsonException("issuedUtc"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        string? licensedTo = null;
        if (root.TryGetProperty("licensedTo", out var ltEl))
        {
            // GetString returns null for a JSON null, so an explicit null here matches an omitted
            // claim.
            licensedTo = ltEl.GetString();
        }

        string? email = null;
        if (root.TryGetProperty("email", out var emEl))
        {
            email = emEl.GetString();
        }

        return new LicensePayload(
            licenseSchemaVersion: schemaVer,
            product: product,
            edition: edition,
            majorVersion: major,
            licenseKind: kind,
            licenseId: id,
            issuedUtc: issued,
            licensedTo: licensedTo,
            email: email);
    }

    /// <summary>
    /// ISO-8601 with explicit Z suffix (UTC, no sub-second precision).
    /// </summary>
    private static string FormatUtcZ(DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        // Sub-second precision is dropped, so 12:00:00.900Z signs and round-trips as 12:00:00Z.
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Base64url encode without padding.
    /// </summary>
    public static string Base64UrlEncode(byte[] data)
    {
        var b64 = Convert.ToBase64String(data);
        return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Base64url decode with optional padding tolerance. Handles both
    /// padded and unpadded inputs (some clients copy-paste with padding,
    /// some without).
    /// </summary>
    public static byte[] Base64UrlDecode(string s)
    {
        var standard = s.Replace('-', '+').Replace('_', '/');
        // Unpadded base64url leaves length mod 4 as 0, 2 or 3; a remainder of 1 is never valid.
        // Example: 22 chars gets "==" (16 bytes), 43 chars gets "=" (32 bytes).
        switch (standard.Length % 4)
        {
            case 2: standard += "=="; break;
            case 3: standard += "="; break;
            default:
                // Reached for remainders 0 and 1; only 1 throws. Already-padded input falls here
                // with remainder 0 and decodes unchanged.
                if (standard.Length % 4 != 0)
                {
                    throw new FormatException("Invalid base64url length.");
                }
                break;
        }
        return Convert.FromBase64String(standard);
    }
}
