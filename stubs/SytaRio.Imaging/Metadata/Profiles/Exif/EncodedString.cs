// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>An EXIF text with its character code (UserComment and the GPS texts).</summary>
public readonly struct EncodedString : IEquatable<EncodedString>
{
    private readonly SixLabors.ImageSharp.Metadata.Profiles.Exif.EncodedString sharp;

    public EncodedString(string text) => sharp = new(text);

    internal EncodedString(SixLabors.ImageSharp.Metadata.Profiles.Exif.EncodedString sharp) => this.sharp = sharp;

    public string Text => sharp.Text;

    public static implicit operator EncodedString(string text) => new(text);

    public static explicit operator string(EncodedString encodedString) => encodedString.Text;

    public bool Equals(EncodedString other) => sharp.Equals(other.sharp);

    public override bool Equals(object? obj) => obj is EncodedString other && Equals(other);

    public override int GetHashCode() => sharp.GetHashCode();

    public override string ToString() => Text;

    internal SixLabors.ImageSharp.Metadata.Profiles.Exif.EncodedString ToSharp() => sharp;
}
