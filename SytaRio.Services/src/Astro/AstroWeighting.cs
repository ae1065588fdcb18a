/*
 * Writes and reads two-dimensional float32 planes in the NumPy .npy version 1 format, and declares
 * records that hold per-frame weighting results. WriteFloat32 writes the magic bytes, a padded
 * text header giving the shape, then the raw sample bytes. ReadFloat32 checks that layout and
 * returns the samples with their row and column counts. The reader rejects any file that is not
 * version 1, '<f4' and row-major, so a file from the writer can be read back.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SytaRio.Astro.Weights;
using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

internal static class NumpyWriter
{
    public static void WriteFloat32(string path, ReadOnlySpan<float> samples, int rows, int columns)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The product is taken as long so that a large shape cannot overflow int and falsely match
        // the sample count.
        if (samples.Length != (long)rows * columns) throw new ArgumentException("The sample count does not match the shape.", nameof(samples));

        var dictionary = $"{{'descr': '<f4', 'fortran_order': False, 'shape': ({rows}, {columns}), }}";
        // Rounds the preamble up to a multiple of 64: 10 fixed bytes (magic, version, header
        // length), then the dictionary, then a newline. A 70-character dictionary gives
        // 10+70+1=81, which rounds up to 128.
        var padded = 64 * ((10 + dictionary.Length + 1 + 63) / 64);
        // Spaces fill the gap and the newline ends the header, so that example yields a 118-byte
        // header with data starting at offset 128.
        var header = dictionary.PadRight(padded - 10 - 1) + "\n";
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan);
        file.Write([0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0]);
        // The header length is stored as two little-endian bytes.
        file.WriteByte((byte)(header.Length & 0xFF));
        file.WriteByte((byte)(header.Length >> 8));
        file.Write(Encoding.ASCII.GetBytes(header));
        var payload = new byte[samples.Length * sizeof(float)];
        MemoryMarshal.AsBytes(samples).CopyTo(payload);
        file.Write(payload);
    }

    public static (float[] Samples, int Rows, int Columns) ReadFloat32(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        Span<byte> prefix = stackalloc byte[10];
        file.ReadExactly(prefix);
        if (prefix[0] != 0x93 || prefix[1] != (byte)'N' || prefix[2] != (byte)'U' || prefix[3] != (byte)'M' || prefix[4] != (byte)'P' || prefix[5] != (byte)'Y')
            throw new InvalidDataException(path + " is not a .npy file.");
        if (prefix[6] != 1) throw new InvalidDataException($"{path} is .npy version {prefix[6]}, which this reader does not know.");

        // Bytes 8 and 9 hold the header length, and the sample data begins right after the header.
        var header = new byte[BinaryPrimitives.ReadUInt16LittleEndian(prefix[8..])];
        file.ReadExactly(header);
        var description = Encoding.ASCII.GetString(header);
        if (!description.Contains("'<f4'", StringComparison.Ordinal)) throw new InvalidDataException(path + " is not little-endian float32.");
        if (description.Contains("'fortran_order': True", StringComparison.Ordinal)) throw new InvalidDataException(path + " is column-major.");

        var shapeAt = description.IndexOf("'shape': (", StringComparison.Ordinal);
        if (shapeAt < 0) throw new InvalidDataException(path + " has no shape.");
        shapeAt += "'shape': (".Length;
        var closeAt = description.IndexOf(')', shapeAt);
        // Dropping empty entries lets a trailing comma such as "(3, 4,)" still parse as two
        // dimensions.
        var dimensions = description[shapeAt..closeAt].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (dimensions.Length != 2 || !int.TryParse(dimensions[0], CultureInfo.InvariantCulture, out var rows)
            || !int.TryParse(dimensions[1], CultureInfo.InvariantCulture, out var columns))
            throw new InvalidDataException(path + " is not a 2-D plane.");
        var count = (long)rows * columns;
        // Caps the plane at 2^28 elements, or 1 GiB of float32, before allocating.
        if (count is < 0 or > 1L << 28) throw new InvalidDataException(path + " claims an implausible shape.");

        var samples = new float[count];
        // A file shorter than the shape implies makes ReadExactly throw.
        file.ReadExactly(MemoryMarshal.AsBytes(samples.AsSpan()));
        return (samples, rows, columns);
    }
}

/// <summary>
/// A frame's relative path, paired with its scalar weight and its LocalWeights map.
/// </summary>
public sealed record AstroFrameWeighting(string RelativePath, double Weight, WeightMap LocalWeights);

public sealed record AstroWeighting(IReadOnlyList<AstroFrameWeighting> Frames, AstroAiStatus Ai);
