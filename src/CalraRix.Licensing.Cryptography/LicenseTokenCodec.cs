/*
 * Converts license payloads to and from the dot-joined token string. Encode turns the payload into
 * canonical JSON bytes and joins the base64url forms of those bytes and the signature. TryDecode
 * reverses this: it splits on the single dot, decodes both halves, parses the JSON, and also
 * returns the raw payload bytes so the caller can verify the exact bytes that were signed.
 * SerializeCanonical is the byte source for both signing and encoding, so its property order and
 * date format must not change or tokens already issued will stop verifying. Parse and format
 * errors become a false return with a message.
 */
using System.Globalization;
using System.Text.Json;
using CalraRix.Licensing.Core;

namespace CalraRix.Licensing.Cryptography;

/// <summary>
/// Wire format for CalraRix product license tokens.
/// <para>
/// Shape: <c>{base64url(utf8(canonicalJson(payload)))}.{base64url(signature)}</c>
/// <br/>
/// The payload is canonicalized as JSON with a stable key order; the signature is over those
/// exact UTF-8 bytes so any other serializer must reproduce the same bytes to verify.
/// </para>
/// </summary>
public static class LicenseTokenCodec
{
    public static string Encode(LicensePayload payload, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signature);

        // These are the same bytes the signer signs, so a token built by Issue decodes and
        // verifies.
        var payloadBytes = SerializeCanonical(payload);
        return Base64UrlEncode(payloadBytes) + "." + Base64UrlEncode(signature);
    }

    /// <param name="payload">Parsed payload, or null if decode failed.</param>
    /// <param name="payloadBytes">The exact UTF-8 bytes that were signed (use these when verifying).</param>
    /// <param name="signature">Decoded signature bytes.</param>
    /// <param name="error">Human-readable failure reason when this method returns false.</param>
    public static bool TryDecode(
        string token,
        out LicensePayload? payload,
        out byte[]? payloadBytes,
        out byte[]? signature,
        out string? error)
    {
        // All outputs start as null. On a JSON failure, payloadBytes and signature are already
        // filled while payload stays null.
        payload = null;
        payloadBytes = null;
        signature = null;
        error = null;

        if (string.IsNullOrWhiteSpace(token))
        {
            error = "Empty token.";
            return false;
        }

        // Trimming accepts tokens that arrive with surrounding whitespace or a trailing newline.
        var t = token.Trim();
        var dotIndex = t.IndexOf('.');
        // The rejected cases are -1 (no dot), 0 (empty payload part) and the last index (empty
        // signature part). For example, "abc." has its dot at index 3, which equals Length-1, so
        // it is rejected.
        if (dotIndex <= 0 || dotIndex == t.Length - 1)
        {
            error = "Token must contain a single '.' separator.";
            return false;
        }

        var payloadSegment = t[..dotIndex];
        var signatureSegment = t[(dotIndex + 1)..];

        // IndexOf finds the first dot, so any further dots end up here: "a.b.c" gives the
        // signature part "b.c", which is rejected.
        if (signatureSegment.Contains('.'))
        {
            error = "Token must contain exactly one '.' separator.";
            return false;
        }

        try
        {
            payloadBytes = Base64UrlDecode(payloadSegment);
            signature = Base64UrlDecode(signatureSegment);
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
        catch (JsonException ex)
        {
            error = "Payload JSON parse failed: " + ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            error = "Payload JSON parse failed: " + ex.Message;
            return false;
        }

        // This happens when the JSON root is not an object, such as an array or a bare number.
        if (payload is null)
        {
            error = "Payload JSON parsed to null.";
            return false;
        }

        return true;
    }

    // -------------------------------------------------------------------------
    // Canonical JSON: fixed property order, UTC ISO-8601 with explicit Z, 
    //                 no whitespace, optional fields only when present.
    // -------------------------------------------------------------------------
    public static byte[] SerializeCanonical(LicensePayload p)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms,
                   new JsonWriterOptions { Indented = false, SkipValidation = false }))
        {
            // The properties are written in this fixed order with no whitespace. Reordering or
            // renaming them changes the bytes and breaks verification of existing signatures.
            writer.WriteStartObject();
            writer.WriteNumber("licenseSchemaVersion", p.LicenseSchemaVersion);
            writer.WriteString("product", p.Product);
            writer.WriteString("edition", p.Edition);
            writer.WriteNumber("majorVersion", p.MajorVersion);
            writer.WriteString("licenseKind", p.LicenseKind);
            writer.WriteString("licenseId", p.LicenseId);
            // The time is written in UTC to whole seconds, so any fractional seconds are dropped
            // before signing.
            writer.WriteString("issuedUtc", FormatUtcZ(p.IssuedUtc));
            // A null optional field is left out entirely rather than written as JSON null, while
            // an empty string is still written.
            if (p.LicensedTo != null)
            {
                writer.WriteString("licensedTo", p.LicensedTo);
            }

            if (p.Email != null)
            {
                writer.WriteString("email", p.Email);
            }

            writer.WriteEndObject();
        }

        // The using block has already disposed the writer, which flushes it, so the stream now
        // holds the complete JSON.
        return ms.ToArray();
    }

    private static LicensePayload? DeserializeCanonical(byte[] payloadBytes)
    {
        // Invalid JSON throws JsonException here, and TryDecode reports it as a parse failure.
        using var doc = JsonDocument.Parse(payloadBytes);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Properties are looked up by name, so parsing accepts any property order and ignores
        // unknown properties, although verification still depends on the raw bytes.
        var licenseSchemaVersion = root.GetProperty("licenseSchemaVersion").GetInt32();
        var product = root.GetProperty("product").GetString()
                      ?? throw new JsonException("product");
        var edition = root.GetProperty("edition").GetString()
                       ?? throw new JsonException("edition");
        var majorVersion = root.GetProperty("majorVersion").GetInt32();
        var licenseKind = root.GetProperty("licenseKind").GetString()
                          ?? throw new JsonException("licenseKind");
        var licenseId = root.GetProperty("licenseId").GetString()
                         ?? throw new JsonException("licenseId");
        var issuedRaw = root.GetProperty("issuedUtc").GetString()
                       ?? throw new JsonException("issuedUtc");
        // An offset in the string is converted to UTC, so "T10:00:00+02:00" becomes 08:00 UTC. A
        // string with no offset is taken as UTC.
        var issuedUtc = DateTimeOffset.Parse(issuedRaw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        string? licensedTo = null;
        if (root.TryGetProperty("licensedTo", out var toElement))
        {
            // An explicit JSON null gives null here, while a non-string value throws
            // InvalidOperationException.
            licensedTo = toElement.GetString();
        }

        string? email = null;
        if (root.TryGetProperty("email", out var emailElement))
        {
            email = emailElement.GetString();
        }

        return new LicensePayload(
            licenseSchemaVersion,
            product,
            edition,
            majorVersion,
            licenseKind,
            licenseId,
            issuedUtc,
            licensedTo,
            email);
    }

    private static string FormatUtcZ(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    // -------------------------------------------------------------------------
    // base64url (RFC 4648 §5): replace +/ with -_, no padding.
    // -------------------------------------------------------------------------
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Unpadded base64url leaves 0, 2 or 3 characters over a multiple of 4: 1 byte encodes to 2
        // characters and gets "==", and 2 bytes encode to 3 characters and get "=". A remainder of
        // 1 cannot come from any byte count.
        switch (padded.Length % 4)
        {
            case 0:
                break;
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
            default:
                throw new FormatException("Invalid base64url length.");
        }

        // Characters outside the base64 alphabet throw FormatException, which TryDecode turns into
        // a decode error.
        return Convert.FromBase64String(padded);
    }
}
