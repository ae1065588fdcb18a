/*
 * Checks how GpuOnnxSessionFactory picks an execution provider, using a tiny identity model built
 * by hand in protobuf wire format. Each test instance writes its own model file and deletes it
 * afterwards. The theory checks the order of attempted providers and the fallback to CPU. The last
 * test checks that a GPU-only preference throws instead of falling back.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ML.OnnxRuntime;
using SytaRio.AI.Abstractions;
using SytaRio.AI.OnnxGpu;
using Xunit;

namespace SytaRio.Tests.Onnx;

/// <summary>
/// Runs on a machine without a GPU and with the CPU build of ONNX Runtime: the CUDA step fails.
/// </summary>
public sealed class GpuOnnxSessionFactoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the GUID gives every test its own model file.
    /// </summary>
    private readonly string _modelPath = Path.Combine(Path.GetTempPath(), $"sytario-identity-{Guid.NewGuid():N}.onnx");

    public GpuOnnxSessionFactoryTests() => File.WriteAllBytes(_modelPath, IdentityModel());

    public void Dispose() => File.Delete(_modelPath);

    /// <summary>A null preference is the default request, the one ClipService and the deconvolution use.</summary>
    [Theory]
    [InlineData(null, new[] { OnnxExecutionProviderKind.Cuda, OnnxExecutionProviderKind.Cpu })]
    [InlineData(OnnxAccelerationPreference.Cpu, new[] { OnnxExecutionProviderKind.Cpu })]
    public void WithoutGpuTheSessionFallsBackToCpu(OnnxAccelerationPreference? preference, OnnxExecutionProviderKind[] tried)
    {
        IOnnxSessionFactory factory = new GpuOnnxSessionFactory(NullLogger<GpuOnnxSessionFactory>.Instance);

        // The property pattern unwraps the nullable preference; null takes the overload with no
        // request.
        var result = preference is { } chosen
            ? factory.CreateSession(_modelPath, new OnnxDeviceRequest { Preference = chosen })
            : factory.CreateSession(_modelPath);
        using var session = result.Session;

        Assert.Equal("CPU", result.ExecutionProvider);
        Assert.False(result.UsedGpu);
        // The attempts list must name the providers in the order tried: Cuda then Cpu for the
        // default, only Cpu for the explicit CPU preference.
        Assert.Equal(tried, result.Attempts.Select(a => a.Provider));
        // Every attempt but the last failed; with a single attempt, SkipLast leaves nothing and
        // this check passes trivially.
        Assert.All(result.Attempts.SkipLast(1), a => Assert.False(a.Succeeded));
        Assert.True(result.Attempts[^1].Succeeded);
        // The session really loaded the hand-built model, since its input "x" is listed.
        Assert.Contains("x", session.InputMetadata.Keys);
    }

    [Fact]
    public void GpuOnlyRequestWithoutGpuFailsInsteadOfFallingBack()
    {
        var factory = new GpuOnnxSessionFactory(NullLogger<GpuOnnxSessionFactory>.Instance);

        // A GPU-only request must fail with the runtime's own exception rather than quietly run on
        // the CPU.
        Assert.Throws<OnnxRuntimeException>(() =>
            factory.CreateSession(_modelPath, new OnnxDeviceRequest { Preference = OnnxAccelerationPreference.Gpu }));
    }

    /// <summary>A one-node ONNX model (y = Identity(x), float[1]) written as protobuf.</summary>
    private static byte[] IdentityModel()
    {
        byte[] ValueInfo(string name) => Concat(
            Text(1, name),
            Field(2, Field(1, Concat(Varint(1, 1), Field(2, Field(1, Varint(1, 1))))))); // float tensor of shape [1]

        byte[] graph = Concat(
            Field(1, Concat(Text(1, "x"), Text(2, "y"), Text(4, "Identity"))),
            Text(2, "identity"),
            Field(11, ValueInfo("x")),
            Field(12, ValueInfo("y")));

        return Concat(Varint(1, 7), Field(7, graph), Field(8, Varint(2, 13)));
    }

    /// <summary>
    /// Joins the byte arrays in argument order.
    /// </summary>
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Encodes a string as a length-delimited field of UTF-8 bytes; for example Text(1, "x") gives
    /// 0x0A 0x01 0x78.
    /// </summary>
    private static byte[] Text(int field, string value) => Field(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The key is field &lt;&lt; 3 | 2 (wire type 2, length-delimited), followed by the body length
    /// as a varint and then the body; field 1 gives key 0x0A.
    /// </summary>
    private static byte[] Field(int field, byte[] body) => Concat(Raw((ulong)(field << 3 | 2)), Raw((ulong)body.Length), body);

    /// <summary>
    /// The key is field &lt;&lt; 3 with wire type 0, followed by the value as a varint.
    /// </summary>
    private static byte[] Varint(int field, ulong value) => Concat(Raw((ulong)(field << 3)), Raw(value));

    /// <summary>
    /// Base-128 varint: 7 bits per byte, lowest first, with 0x80 set on every byte except the last.
    /// </summary>
    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        // The do-while makes zero encode as a single 0x00 byte rather than nothing. For example,
        // 300 gives 0xAC: its low bits 0x2C plus the continuation flag, then 0x02 for 300 >> 7 =
        // 2.
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        }
        while (value != 0);
        return [.. bytes];
    }
}
