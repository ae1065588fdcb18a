using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SytaRio.Tests.Metadata;

/// <summary>A temporary folder and the images the metadata/media tests write into it.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sytario-meta-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Writes a gradient image of the given size in the format the extension names.</summary>
    public string Image(string name, int width, int height)
    {
        var path = File(name);
        using var image = new Image<Rgb24>(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                image[x, y] = new Rgb24((byte)(x * 255 / width), (byte)(y * 255 / height), 128);
        image.Save(path);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
