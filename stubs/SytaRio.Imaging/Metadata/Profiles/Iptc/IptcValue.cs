// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Text;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Iptc;

/// <summary>One dataset of an IPTC profile (a view onto ImageSharp's).</summary>
public sealed class IptcValue
{
    internal IptcValue(SixLabors.ImageSharp.Metadata.Profiles.Iptc.IptcValue sharp) => Sharp = sharp;

    internal SixLabors.ImageSharp.Metadata.Profiles.Iptc.IptcValue Sharp { get; }

    public IptcTag Tag => (IptcTag)(int)Sharp.Tag;

    public string Value
    {
        get => Sharp.Value;
        set => Sharp.Value = value;
    }

    public Encoding Encoding
    {
        get => Sharp.Encoding;
        set => Sharp.Encoding = value;
    }

    public bool Strict
    {
        get => Sharp.Strict;
        set => Sharp.Strict = value;
    }

    public byte[] ToByteArray() => Sharp.ToByteArray();

    public override string ToString() => Sharp.ToString();
}
