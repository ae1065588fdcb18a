/*
 * Turns UTF-8 JSON into a canonical byte form by parsing it into a JsonDocument and having
 * WriteElement walk the tree recursively, appending bytes to an ArrayBufferWriter through the
 * WriteByte, WriteRaw and WriteUtf8 helpers. Objects are written with keys in ordinal order and no
 * whitespace, strings with a fixed escape set, and numbers only as normalized integers.
 * CanonicalizeValue first serializes an object with the shared licensing options, and IsCanonical
 * checks whether given bytes already equal their canonical form.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace LicSrv.Licensing.Core.Canonical;

/// <summary>
/// RFC 8785 JSON Canonicalization Scheme (JCS). License payloads use JSON
/// numbers as integers only.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// Invalid JSON makes JsonDocument.Parse throw, and a non-integer number makes WriteNumber
    /// throw, so callers get an exception instead of output; the document is disposed once the
    /// bytes are copied out.
    /// </summary>
    public static byte[] Canonicalize(ReadOnlySpan<byte> utf8Json)
    {
        using var document = JsonDocument.Parse(utf8Json.ToArray());
        var output = new ArrayBufferWriter<byte>();
        WriteElement(document.RootElement, output);
        return output.WrittenSpan.ToArray();
    }

    public static byte[] CanonicalizeValue<T>(T value) =>
        Canonicalize(JsonSerializer.SerializeToUtf8Bytes(value, LicensingJson.Options));

    public static bool IsCanonical(ReadOnlySpan<byte> utf8Json)
    {
        var canonical = Canonicalize(utf8Json);
        return utf8Json.SequenceEqual(canonical);
    }

    private static void WriteElement(JsonElement element, IBufferWriter<byte> output)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteObject(element, output);
                break;
            case JsonValueKind.Array:
                WriteArray(element, output);
                break;
            case JsonValueKind.String:
                WriteString(element.GetString()!, output);
                break;
            case JsonValueKind.Number:
                WriteNumber(element, output);
                break;
            case JsonValueKind.True:
                WriteRaw("true"u8, output);
                break;
            case JsonValueKind.False:
                WriteRaw("false"u8, output);
                break;
            case JsonValueKind.Null:
                WriteRaw("null"u8, output);
                break;
            default:
                throw new NotSupportedException($"Unsupported JSON value kind: {element.ValueKind}.");
        }
    }

    private static void WriteObject(JsonElement obj, IBufferWriter<byte> output)
    {
        var properties = new List<JsonProperty>();
        foreach (var property in obj.EnumerateObject())
        {
            properties.Add(property);
        }

        // Ordinal comparison orders keys by UTF-16 code unit, so "Z" (0x5A) sorts before "a"
        // (0x61).
        properties.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        WriteByte((byte)'{', output);
        for (var i = 0; i < properties.Count; i++)
        {
            if (i > 0)
            {
                WriteByte((byte)',', output);
            }

            WriteString(properties[i].Name, output);
            WriteByte((byte)':', output);
            WriteElement(properties[i].Value, output);
        }
        WriteByte((byte)'}', output);
    }

    private static void WriteArray(JsonElement array, IBufferWriter<byte> output)
    {
        WriteByte((byte)'[', output);
        var first = true;
        foreach (var element in array.EnumerateArray())
        {
            if (!first)
            {
                WriteByte((byte)',', output);
            }
            first = false;
            WriteElement(element, output);
        }
        WriteByte((byte)']', output);
    }

    private static void WriteNumber(JsonElement number, IBufferWriter<byte> output)
    {
        var raw = number.GetRawText();
        // Any fraction or exponent is rejected, even an integral value written as 1.0 or 1e2.
        if (raw.AsSpan().IndexOfAny('.', 'e', 'E') >= 0)
        {
            throw new NotSupportedException(
                "Non-integer JSON numbers are not supported in canonical license payloads.");
        }

        // BigInteger keeps integers of any size exact and normalizes the text, so "-0" is written
        // as "0".
        var value = BigInteger.Parse(raw, CultureInfo.InvariantCulture);
        WriteRaw(Encoding.ASCII.GetBytes(value.ToString(CultureInfo.InvariantCulture)), output);
    }

    private static void WriteString(string value, IBufferWriter<byte> output)
    {
        WriteByte((byte)'"', output);
        // Unescaped runs are tracked from segmentStart and flushed in one UTF-8 write when an
        // escape or the end is reached, so non-ASCII text passes through as raw UTF-8 bytes.
        var segmentStart = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            ReadOnlySpan<byte> escape = ch switch
            {
                '"' => "\\\""u8,
                '\\' => "\\\\"u8,
                '\b' => "\\b"u8,
                '\t' => "\\t"u8,
                '\n' => "\\n"u8,
                '\f' => "\\f"u8,
                '\r' => "\\r"u8,
                _ => default
            };

            var needsEscape = !escape.IsEmpty || ch < 0x20;
            if (escape.IsEmpty && !needsEscape)
            {
                continue;
            }

            if (i > segmentStart)
            {
                WriteUtf8(value.AsSpan(segmentStart, i - segmentStart), output);
            }

            if (needsEscape && escape.IsEmpty)
            {
                WriteRaw(Encoding.ASCII.GetBytes($"\\u{(int)ch:x4}"), output);
            }
            else
            {
                WriteRaw(escape, output);
            }

            segmentStart = i + 1;
        }

        if (value.Length > segmentStart)
        {
            WriteUtf8(value.AsSpan(segmentStart), output);
        }

        WriteByte((byte)'"', output);
    }

    private static void WriteUtf8(ReadOnlySpan<char> chars, IBufferWriter<byte> output)
    {
        // Reserves the worst-case size and then advances only by the bytes actually encoded; for 3
        // chars the reservation is 12 bytes.
        var maxBytes = Encoding.UTF8.GetMaxByteCount(chars.Length);
        var span = output.GetSpan(maxBytes);
        var written = Encoding.UTF8.GetBytes(chars, span);
        output.Advance(written);
    }

    private static void WriteRaw(ReadOnlySpan<byte> bytes, IBufferWriter<byte> output)
    {
        // GetSpan may return more than requested, so only the copied length is committed by
        // Advance.
        var span = output.GetSpan(bytes.Length);
        bytes.CopyTo(span);
        output.Advance(bytes.Length);
    }

    private static void WriteByte(byte b, IBufferWriter<byte> output)
    {
        var span = output.GetSpan(1);
        span[0] = b;
        output.Advance(1);
    }
}
