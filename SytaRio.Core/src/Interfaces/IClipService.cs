/*
 * Encodes images and text into float vectors and compares two vectors by cosine similarity. It
 * also scores keywords against an image and is disposable.
 */
namespace SytaRio.Core.Interfaces;

public interface IClipService : IDisposable
{
    Task<float[]> EncodeImageAsync(string imagePath, CancellationToken ct = default);
    Task<float[]> EncodeTextAsync(string text, CancellationToken ct = default);
    float ComputeCosineSimilarity(float[] left, float[] right);
    /// <summary>
    /// Returns each keyword paired with its similarity score.
    /// </summary>
    Task<List<(string Keyword, float Similarity)>> ScoreKeywordsAsync(string imagePath, List<string> keywords, CancellationToken ct = default);
}
