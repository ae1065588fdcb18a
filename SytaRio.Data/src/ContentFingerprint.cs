using System.Security.Cryptography;

namespace SytaRio.Data;

/// <summary>
/// Bounded-cost fingerprint of a file: SHA-256 of the length plus up to three 4 KiB chunks
/// (head / middle / tail). Files up to three chunks long are hashed whole.
/// </summary>
public static class ContentFingerprint
{
   /// <summary>Bytes read per chunk.</summary>
   public const int ChunkSize = 4096;

   /// <summary>Computes the fingerprint of the file at <paramref name="path"/>.</summary>
   public static string Compute(string path) => Compute(path, new FileInfo(path).Length);

   /// <summary>Computes the fingerprint of the file at <paramref name="path"/> with a known length.</summary>
   public static string Compute(string path, long fileLength)
   {
      using var stream = new FileStream(
         path,
         FileMode.Open,
         FileAccess.Read,
         FileShare.ReadWrite | FileShare.Delete);
      using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      // The length is hashed first, so files with the same sampled bytes but different sizes still
      // differ. BitConverter uses machine byte order, so fingerprints are compared only on the
      // same byte order.
      hash.AppendData(BitConverter.GetBytes(fileLength));

      // Up to 12,288 bytes the whole file is read in one chunk, so no byte is skipped; the int
      // cast is in range here.
      if (fileLength <= 3 * ChunkSize)
      {
         AppendChunk(hash, stream, offset: 0, length: (int)fileLength);
         return Convert.ToHexString(hash.GetHashAndReset());
      }

      AppendChunk(hash, stream, offset: 0, length: ChunkSize);

      // Chunk centred on the middle of the file.
      var middleOffset = Math.Max(0, fileLength / 2 - (ChunkSize / 2));
      AppendChunk(hash, stream, offset: middleOffset, length: ChunkSize);

      // Final chunk of the file.
      var tailOffset = Math.Max(0, fileLength - ChunkSize);
      AppendChunk(hash, stream, offset: tailOffset, length: ChunkSize);

      return Convert.ToHexString(hash.GetHashAndReset());
   }

   /// <summary>
   /// Computes the fingerprint, or returns null if the file cannot be read.
   /// </summary>
   public static string? TryCompute(string path, long fileLength)
   {
      try
      {
         return Compute(path, fileLength);
      }
      catch
      {
         // Any failure, such as a missing, locked or shortened file, gives null.
         return null;
      }
   }

   private static void AppendChunk(
      IncrementalHash hash,
      FileStream stream,
      long offset,
      int length)
   {
      if (length <= 0)
      {
         return;
      }

      var buffer = new byte[length];
      // Each chunk seeks on its own, so chunks may be read in any order.
      stream.Seek(offset, SeekOrigin.Begin);
      var total = 0;
      while (total < length)
      {
         var read = stream.Read(buffer, total, length - total);
         // A file that shrinks after its length was taken ends the read early, and only the bytes
         // actually read are hashed.
         if (read <= 0)
         {
            break;
         }

         total += read;
      }

      if (total > 0)
      {
         hash.AppendData(buffer, 0, total);
      }
   }
}
