/*
 * Round-trips one XMP packet holding a dc:title through the project's chunk-level readers and
 * writers. For PNG and WebP, ImageSharp creates the image, the file's structure is read, and Apply
 * writes the packet on the same read-write stream. The file is then reopened to read the packet
 * back and to compare its decoded pixels with those taken before the write. TIFF is only read
 * back, after ImageSharp writes the packet. The last test adds a WebP packet and then removes it,
 * checking that the header flag and recorded length match the file.
 */
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.PixelFormats;
using SytaRio.Services.Metadata.Png;
using SytaRio.Services.Metadata.Tiff;
using SytaRio.Services.Metadata.Webp;
using Xunit;

namespace SytaRio.Tests.Metadata;

/// <summary>XMP written into a PNG or WebP container by the metadata writers, read back by their readers; a TIFF's XMP read by its reader.</summary>
public sealed class ContainerXmpTests
{
    /// <summary>
    /// Minimal packet with a single title; each test finds it only by the text "Harbour at dusk".
    /// </summary>
    private const string Packet =
        "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
        "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title><rdf:Alt>" +
        "<rdf:li xml:lang=\"x-default\">Harbour at dusk</rdf:li></rdf:Alt></dc:title></rdf:Description></rdf:RDF></x:xmpmeta>";

    [Theory]
    [InlineData("png")]
    [InlineData("webp")]
    public void An_xmp_title_written_into_the_container_reads_back_and_leaves_the_pixels(string format)
    {
        using var folder = new TestFolder();
        var path = folder.File("image." + format);
        using (var image = new Image<Rgb24>(48, 32))
        {
            // A diagonal with a changing red value gives uneven pixels that a damaging write would
            // show up in; x % 32 keeps y within the 32-row height, and x * 5 peaks at 235, which
            // fits a byte.
            for (var x = 0; x < 48; x++)
                image[x, x % 32] = new Rgb24((byte)(x * 5), 200, 30);
            if (format == "webp")
                image.Save(path, new WebpEncoder { FileFormat = WebpFileFormatType.Lossless });
            else
                image.Save(path);
        }

        var pixelsBefore = Pixels(path);
        var packet = Encoding.UTF8.GetBytes(Packet);
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
        {
            if (format == "png")
            {
                // The structure from Read goes straight to Apply on the same open stream, so the
                // writer works from the layout it just read.
                PngMetadataReader.Read(stream, true, out var structure);
                // Only the middle change is set: an international text chunk with the keyword
                // "XML:com.adobe.xmp", the keyword XMP uses in PNG. The other two stores are kept
                // as they are.
                PngMetadataWriter.Apply(stream, structure, PngStoreChange.Keep,
                    PngStoreChange.Set(PngTextChunk.BuildInternationalText("XML:com.adobe.xmp", packet)), PngStoreChange.Keep);
            }
            else
            {
                WebpMetadataReader.Read(stream, true, out var structure);
                var result = WebpMetadataWriter.Apply(stream, structure, WebpChunkChange.Keep, WebpChunkChange.Set(packet));
                // The saved file had no VP8X header and the writer added one; the WebP container
                // needs it before an XMP chunk can be carried.
                Assert.True(result.CreatedVp8x);
            }
        }

        byte[]? xmp;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            xmp = format == "png"
                ? PngMetadataReader.Read(stream, true, out _).Xmp
                : WebpMetadataReader.Read(stream, true, out _).Xmp;

        // If no XMP was found, GetString throws on the null, so the test fails either way.
        Assert.Contains("Harbour at dusk", Encoding.UTF8.GetString(xmp!));
        // The decoded pixels must match byte for byte, so writing metadata left the image data
        // untouched.
        Assert.Equal(pixelsBefore, Pixels(path));
    }

    [Fact]
    public void The_xmp_of_a_classic_tiff_reads_back()
    {
        using var folder = new TestFolder();
        var path = folder.File("image.tif");
        using (var image = new Image<Rgb24>(8, 8))
        {
            // ImageSharp writes the packet from the root frame's XMP profile into the TIFF; only
            // the reader is under test.
            image.Frames.RootFrame.Metadata.XmpProfile = new XmpProfile(Encoding.UTF8.GetBytes(Packet));
            image.Save(path);
        }

        var xmp = TiffMetadataReader.Read(path).Xmp;

        Assert.Contains("Harbour at dusk", Encoding.UTF8.GetString(xmp!));
    }

    [Fact]
    public void Removing_the_webp_xmp_clears_its_chunk_and_flag()
    {
        using var folder = new TestFolder();
        var path = folder.File("image.webp");
        using (var image = new Image<Rgb24>(16, 16))
            image.Save(path, new WebpEncoder { FileFormat = WebpFileFormatType.Lossless });
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
        {
            WebpMetadataReader.Read(stream, true, out var structure);
            WebpMetadataWriter.Apply(stream, structure, WebpChunkChange.Keep, WebpChunkChange.Set(Encoding.UTF8.GetBytes(Packet)));
        }

        // The structure is read again here because the first write changed the file's layout.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
        {
            WebpMetadataReader.Read(stream, true, out var structure);
            WebpMetadataWriter.Apply(stream, structure, WebpChunkChange.Keep, WebpChunkChange.Remove);
        }

        using var reread = new FileStream(path, FileMode.Open, FileAccess.Read);
        var metadata = WebpMetadataReader.Read(reread, true, out var after);
        Assert.Null(metadata.Xmp);
        // The XMP bit in the VP8X flags must be cleared along with the chunk.
        Assert.Equal(0, after.ReadFlags(reread) & WebpStructure.XmpFlag);
        // The length the structure records must equal the real file length after the chunk is
        // removed.
        Assert.Equal(reread.Length, after.FileLength);
    }

    /// <summary>
    /// Decodes to RGB24 at three bytes per pixel; the 48×32 test image gives 4608 bytes.
    /// </summary>
    private static byte[] Pixels(string path)
    {
        using var image = Image.Load<Rgb24>(path);
        var bytes = new byte[image.Width * image.Height * 3];
        image.CopyPixelDataTo(bytes);
        return bytes;
    }
}
