using System.Buffers.Binary;
using System.Text;

namespace SytaRio.Services.Astro;

/// <summary>Writes the ONNX model that pads a plane by its edges and convolves it with a kernel supplied at run time.</summary>
/// <remarks>
/// The graph is two nodes and is easy to audit by eye:
///
/// <c>Pad</c> duplicates the border of the plane on each side, because a convolution with zero padding would dim every
/// star that touches the edge of the subframe.
/// <c>Conv</c> then applies the kernel with <c>VALID</c> padding, so the output has exactly the input's size.
///
/// The message is small enough to encode directly, without a protobuf package.
/// </remarks>
internal static class OnnxConvolutionModel
{
    /// <summary>The graph's plane input.</summary>
    public const string Input = "plane";

    /// <summary>The graph's single output.</summary>
    public const string Output = "sharpened";

    /// <summary>The kernel's graph input name.</summary>
    public const string Weights = "kernel";

    /// <summary>The one-image, one-plane model.</summary>
    public static byte[] Build(int radius)
    {
        // A radius below 1 would give a one-tap kernel and no padding, which the convolver never
        // asks for.
        ArgumentOutOfRangeException.ThrowIfLessThan(radius, 1);
        var edge = 2 * radius + 1;
        // Pads run begin N, C, H, W and then end N, C, H, W, so only the two spatial axes grow, by
        // radius on each side; with radius 3 a 100 by 80 plane becomes 106 by 86 and a 7 by 7
        // kernel brings it back.
        long[] pads = [0, 0, radius, radius, 0, 0, radius, radius];

        var graph = new Protobuf();
        // Pad before convolving, so the first and last sample of every row are convolved against copies of the edge.
        graph.Message(1, PadNode());
        graph.Message(1, ConvNode(edge));
        graph.String(2, "deconvolve");
        // Pad takes its amounts as a second input tensor, so they are stored as an INT64
        // initializer whose name must equal the Pad node's second input.
        graph.Message(5, PadsInitializer(pads));
        graph.Message(11, ValueInfo(Input, new int[4]));
        // The kernel is a graph input rather than an initializer, so the caller supplies it at each run without rebuilding
        // the model.
        graph.Message(11, ValueInfo(Weights, new[] { 1, 1, edge, edge }));
        graph.Message(12, ValueInfo(Output, new int[4]));

        return ModelHeader(graph.ToArray());
    }

    static byte[] PadNode()
    {
        var node = new Protobuf();
        node.String(1, Input);
        node.String(1, "pads");
        node.String(2, "padded");
        node.String(3, "pad");
        node.String(4, "Pad");
        node.Message(5, StringAttribute("mode", "edge"));
        return node.ToArray();
    }

    static byte[] ConvNode(int size)
    {
        var node = new Protobuf();
        node.String(1, "padded");
        node.String(1, Weights);
        node.String(2, Output);
        node.String(3, "conv");
        node.String(4, "Conv");
        node.Message(5, StringAttribute("auto_pad", "VALID"));
        node.Message(5, IntsAttribute("kernel_shape", [size, size]));
        node.Message(5, IntsAttribute("strides", [1, 1]));
        node.Message(5, IntsAttribute("dilations", [1, 1]));
        node.Message(5, IntAttribute("group", 1));
        return node.ToArray();
    }

    static byte[] ModelHeader(byte[] graph)
    {
        var model = new Protobuf();
        // This varint is field 1 of the model, its IR version, and has to be one the runtime
        // reads.
        model.VarInt(1, 8);
        // The default domain's version is what tells a runtime which operator definitions apply to this graph.
        model.Message(8, OperatorSet());
        model.String(2, "SytaRio.Astro");
        model.Message(7, graph);
        return model.ToArray();
    }

    static byte[] OperatorSet()
    {
        var set = new Protobuf();
        // Opset 13 is the version whose Pad reads pads from an input rather than an attribute,
        // which the Pad node here depends on.
        set.VarInt(2, 13);
        return set.ToArray();
    }

    static byte[] PadsInitializer(long[] pads)
    {
        // Raw tensor data is little-endian, eight bytes per INT64 value.
        var raw = new byte[pads.Length * 8];
        for (var i = 0; i < pads.Length; i++)
            BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(i * 8), pads[i]);

        var tensor = new Protobuf();
        tensor.VarInt(1, (ulong)pads.Length);
        tensor.VarInt(2, 7); // INT64
        tensor.String(8, "pads");
        tensor.Bytes(9, raw);
        return tensor.ToArray();
    }

    static byte[] ValueInfo(string name, int[] shape)
    {
        var section = new Protobuf();
        foreach (var dimension in shape)
        {
            var part = new Protobuf();
            // Any nonpositive entry becomes the symbolic axis "n", so the all-zero shapes for the
            // plane and the output accept any image size.
            if (dimension > 0)
                part.VarInt(1, (ulong)dimension);
            else
                part.String(2, "n");
            section.Message(1, part.ToArray());
            // A zero marks an axis that is left symbolic.
        }
        var tensor = new Protobuf();
        tensor.VarInt(1, 1);
        tensor.Message(2, section.ToArray());
        var type = new Protobuf();
        type.Message(1, tensor.ToArray());
        var value = new Protobuf();
        value.String(1, name);
        value.Message(2, type.ToArray());
        return value.ToArray();
    }

    static byte[] StringAttribute(string name, string value)
    {
        var attribute = new Protobuf();
        attribute.String(1, name);
        // Attribute strings go in the bytes field, tagged with type STRING so the runtime reads
        // that field.
        attribute.Bytes(4, Encoding.ASCII.GetBytes(value));
        attribute.VarInt(20, 3); // STRING
        return attribute.ToArray();
    }

    static byte[] IntAttribute(string name, long value)
    {
        var attribute = new Protobuf();
        attribute.String(1, name);
        attribute.VarInt(3, (ulong)value);
        attribute.VarInt(20, 2); // INT
        return attribute.ToArray();
    }

    static byte[] IntsAttribute(string name, long[] values)
    {
        var attribute = new Protobuf();
        attribute.String(1, name);
        foreach (var value in values)
            attribute.VarInt(8, (ulong)value);
        attribute.VarInt(20, 7); // INTS
        return attribute.ToArray();
    }

    sealed class Protobuf
    {
        readonly List<byte> _bytes = [];

        public void VarInt(int field, ulong value)
        {
            Tag(field, 0);
            Write(value);
        }

        public void String(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        public void Message(int field, byte[] value) => Bytes(field, value);

        public void Bytes(int field, byte[] value)
        {
            Tag(field, 2);
            Write((ulong)value.Length);
            _bytes.AddRange(value);
        }

        public byte[] ToArray() => _bytes.ToArray();

        void Tag(int field, int type) => Write(((ulong)field << 3) | (ulong)type);

        void Write(ulong value)
        {
            // Standard protobuf varint: seven bits per byte, low bits first, with the high bit set
            // on every byte except the last.
            for (; value >= 0x80; value >>= 7)
                _bytes.Add((byte)(value | 0x80));
            _bytes.Add((byte)value);
        }
    }
}
