/*
 * Converts between a token string and its two byte parts, a payload and a signature, each
 * base64url-encoded and joined by a single dot. Encode builds the string, and TryDecode splits it
 * and decodes both halves. LicenseVerifier calls TryDecode first and reports a false result as a
 * malformed token.
 */
using System.Buffers.Text;
using System.Text;

namespace LicSrv.Licensing.Core.Tokens;

/// <summary>Codec for <c>&lt;base64url(payload)&gt;.&lt;base64url(signature)&gt;</c>.</summary>
public static class LicenseTokenCodec
{
    public static string Encode(ReadOnlySpan<byte> canonicalPayload, ReadOnlySpan<byte> signature)
        => Base64Url.EncodeToString(canonicalPayload) + "." + Base64Url.EncodeToString(signature);

    /// <summary>Splits the token at the single separator dot and base64url-decodes both halves.
    /// Returns <c>false</c> on any structural or encoding defect.</summary>
    public static bool TryDecode(string token, out byte[] payload, out byte[] signature)
    {
        // Both outputs start as empty arrays, so a failed decode never hands back null.
        payload = [];
        signature = [];

        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        int dot = token.IndexOf('.');
        // Rejects a leading dot (empty payload), a trailing dot (empty signature) or more than one
        // dot; for "a.b.c", IndexOf gives 1 but LastIndexOf gives 3.
        if (dot <= 0 || dot != token.LastIndexOf('.') || dot == token.Length - 1)
        {
            return false;
        }

        ReadOnlySpan<char> payloadB64 = token.AsSpan(0, dot);
        ReadOnlySpan<char> signatureB64 = token.AsSpan(dot + 1);

        return TryDecodeBase64Url(payloadB64, out payload)
            && TryDecodeBase64Url(signatureB64, out signature);
    }

    /// <summary>Reconstructs the payload JSON text from the canonical bytes.</summary>
    public static string DecodePayloadJson(ReadOnlySpan<byte> payload)
        => Encoding.UTF8.GetString(payload);

    private static bool TryDecodeBase64Url(ReadOnlySpan<char> chars, out byte[] bytes)
    {
        bytes = [];
        try
        {
            // GetMaxDecodedLength is only an upper bound, so the result is cut down to the bytes
            // actually written.
            byte[] buffer = new byte[Base64Url.GetMaxDecodedLength(chars.Length)];
            if (Base64Url.TryDecodeFromChars(chars, buffer, out int written))
            {
                bytes = buffer.AsSpan(0, written).ToArray();
                return true;
            }
        }
        catch (FormatException)
        {
            // Returns false below.
        }

        return false;
    }
}
