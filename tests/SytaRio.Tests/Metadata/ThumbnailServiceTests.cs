/*
 * Runs ThumbnailService with a dictionary-backed cache and a video service that never yields a
 * frame, so only image decoding is exercised. The theory checks that the long side is scaled to
 * 320 pixels with the aspect ratio kept, and that smaller images are not enlarged. A text file
 * named .jpg must get no thumbnail.
 */
using Xunit;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SytaRio.Core.Interfaces;
using SytaRio.Services;

namespace SytaRio.Tests.Metadata;

public sealed class ThumbnailServiceTests
{
    private sealed class MemoryCache : IMemoryCacheService
    {
        private readonly Dictionary<string, byte[]> _entries = new();
        /// <summary>
        /// A missing key gives null, which the service sees as a cache miss.
        /// </summary>
        public byte[]? Get(string key) => _entries.GetValueOrDefault(key);
        public void Set(string key, byte[] value) => _entries[key] = value;
        public bool Contains(string key) => _entries.ContainsKey(key);
        public void Clear() => _entries.Clear();
    }

    private sealed class NoVideo : IVideoThumbnailService
    {
        /// <summary>
        /// Always returns null, so no video frame is ever offered.
        /// </summary>
        public Task<byte[]?> TryExtractMiddleFrameAsync(string filePath, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);
    }

    [Theory]
    [InlineData("landscape.jpg", 800, 600, 320, 240)]
    [InlineData("portrait.png", 300, 900, 107, 320)]
    [InlineData("small.png", 200, 100, 200, 100)]
    public async Task A_thumbnail_fits_the_long_side_into_320_pixels(string name, int width, int height, int expectedWidth, int expectedHeight)
    {
        using var folder = new TestFolder();
        var source = folder.Image(name, width, height);
        var service = new ThumbnailService(new MemoryCache(), new NoVideo(), NullLogger<ThumbnailService>.Instance);

        var result = await service.EnsureThumbnailAsync(source);
        // Waits for the service's pending writes so the file at ThumbnailPath is complete before
        // Identify reads its size.
        await service.WaitForPendingWritesAsync();

        Assert.NotNull(result);
        var info = Image.Identify(result!.ThumbnailPath);
        Assert.Equal((expectedWidth, expectedHeight), (info.Width, info.Height));
    }

    [Fact]
    public async Task A_file_that_is_not_an_image_gets_no_thumbnail()
    {
        using var folder = new TestFolder();
        var fake = folder.File("fake.jpg");
        // The extension says JPEG but the content is text, so decoding fails and the service must
        // return null.
        File.WriteAllText(fake, "not a jpeg");
        var service = new ThumbnailService(new MemoryCache(), new NoVideo(), NullLogger<ThumbnailService>.Instance);

        Assert.Null(await service.EnsureThumbnailAsync(fake));
    }
}
