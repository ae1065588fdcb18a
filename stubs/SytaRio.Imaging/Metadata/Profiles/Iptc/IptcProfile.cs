// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Text;
using IS = SixLabors.ImageSharp.Metadata.Profiles.Iptc;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Iptc;

/// <summary>The IPTC-IIM profile of an image (wraps ImageSharp's).</summary>
public sealed class IptcProfile
{
    public IptcProfile()
        : this(new IS.IptcProfile())
    {
    }

    public IptcProfile(byte[] data)
        : this(new IS.IptcProfile(data))
    {
    }

    internal IptcProfile(IS.IptcProfile sharp) => Sharp = sharp;

    internal IS.IptcProfile Sharp { get; }

    /// <summary>The datasets as bytes, as read or as last written by <see cref="UpdateData"/>.</summary>
    public byte[]? Data => Sharp.Data;

    public IEnumerable<IptcValue> Values => Sharp.Values.Select(v => new IptcValue(v)).ToList();

    public List<IptcValue> GetValues(IptcTag tag) => Sharp.GetValues((IS.IptcTag)(int)tag).Select(v => new IptcValue(v)).ToList();

    public void SetValue(IptcTag tag, string value, bool strict = true) => Sharp.SetValue((IS.IptcTag)(int)tag, value, strict);

    public void SetValue(IptcTag tag, Encoding encoding, string value, bool strict = true) => Sharp.SetValue((IS.IptcTag)(int)tag, encoding, value, strict);

    public void SetDateTimeValue(IptcTag tag, DateTimeOffset dateTimeOffset) => Sharp.SetDateTimeValue((IS.IptcTag)(int)tag, dateTimeOffset);

    public void SetEncoding(Encoding encoding) => Sharp.SetEncoding(encoding);

    public bool RemoveValue(IptcTag tag) => Sharp.RemoveValue((IS.IptcTag)(int)tag);

    public bool RemoveValue(IptcTag tag, string value) => Sharp.RemoveValue((IS.IptcTag)(int)tag, value);

    public void UpdateData() => Sharp.UpdateData();

    public IptcProfile DeepClone() => new(Sharp.DeepClone());
}
