using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

public sealed partial class OnnxAstroAiAssessmentService
{
    /// <summary>
    /// The lower-case hex SHA-256 of the installed model file, which identifies the model in every
    /// recorded status. The file is hashed again only when its path, size or write time changed.
    /// Null when the file can't be read.
    /// </summary>
    string? HashOfModel()
    {
        try
        {
            var path = _registry.GetModelPath(ModelKey);
            var info = new FileInfo(path);
            if (!info.Exists)
                return null;

            lock (_gate)
            {
                if (_hash is { } known && known.Path == path && known.Bytes == info.Length && known.Modified == info.LastWriteTimeUtc)
                    return known.Sha256;
            }

            string sha256;
            using (var stream = File.OpenRead(path))
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));

            lock (_gate)
                _hash = (path, info.Length, info.LastWriteTimeUtc, sha256);
            return sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "[ASTRO] The astro frame-quality model could not be hashed.");
            return null;
        }
    }
}
