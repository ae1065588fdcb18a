using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SytaRio.Core.Models;

namespace SytaRio.Services
{
    /// <summary>
    /// Finds the sidecar files that hold a file's metadata — the canonical name and its
    /// image-named sibling — and describes them. The filesystem is asked afresh on every call, so
    /// a sidecar another program has just written is seen at once.
    /// </summary>
    public static class SidecarLocator
    {
        /// <summary>
        /// Every sidecar the file has, the canonical name first, or nothing. Each
        /// <see cref="SidecarPath"/> carries the naming its discovery found.
        /// </summary>
        public static IReadOnlyList<SidecarPath> FindAll(string masterPath)
        {
            // A blank path yields no sidecars rather than throwing, so Describe and
            // ResolveWritable see an empty list.
            if (string.IsNullOrWhiteSpace(masterPath))
            {
                return Array.Empty<SidecarPath>();
            }

            List<SidecarPath> found = new List<SidecarPath>(capacity: 2);
            // The order of AllFor decides which sidecar is primary, since FindPrimary takes the
            // first one found.
            foreach (SidecarPath candidate in SidecarPaths.AllFor(masterPath))
            {
                // A candidate that is the master itself is not its own sidecar.
                if (!string.Equals(candidate.Path, masterPath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(candidate.Path))
                {
                    found.Add(candidate);
                }
            }
            return found;
        }

        /// <summary>The one sidecar to use — the canonical name's, else the image-named one's — or null when there is none.</summary>
        public static SidecarPath? FindPrimary(string masterPath) => FindAll(masterPath).FirstOrDefault();

        /// <summary>Where a sidecar should be written: the existing primary one, else the canonical name.</summary>
        public static string ResolveWritable(string masterPath)
            => FindPrimary(masterPath)?.Path ?? SidecarPaths.CanonicalFor(masterPath);

        /// <summary>
        /// The full account of the file's sidecars that inspection works from, including — for a
        /// pair — whether the two copies are byte-identical.
        /// </summary>
        public static SidecarInventory Describe(string masterPath)
        {
            IReadOnlyList<SidecarPath> found = FindAll(masterPath);
            List<SidecarFile> files = new List<SidecarFile>(found.Count);

            for (int i = 0; i < found.Count; i++)
            {
                // Size and time are read when the file is described; a sidecar removed between the
                // existence check and here makes FileInfo.Length throw.
                FileInfo info = new FileInfo(found[i].Path);
                files.Add(new SidecarFile
                {
                    Path = found[i].Path,
                    Naming = found[i].Naming,
                    Size = info.Length,
                    ModifiedUtc = info.LastWriteTimeUtc,
                    IsPrimary = i == 0,
                });
            }

            // Only the first two sidecars are compared; with fewer than two, agreement does not
            // apply.
            SidecarAgreement agreement = files.Count switch
            {
                < 2 => SidecarAgreement.NotApplicable,
                _ => AreIdentical(files[0], files[1]) ? SidecarAgreement.Identical : SidecarAgreement.Different,
            };

            return new SidecarInventory { MasterPath = masterPath, Sidecars = files, Agreement = agreement };
        }

        /// <summary>
        /// Byte-for-byte, after the one cheap question: a differing size ends it without reading.
        /// Compared in blocks rather than loaded whole.
        /// </summary>
        private static bool AreIdentical(SidecarFile first, SidecarFile second)
        {
            if (first.Size != second.Size)
            {
                return false;
            }

            try
            {
                using FileStream left = new FileStream(first.Path, FileMode.Open, FileAccess.Read,
                                                       FileShare.ReadWrite | FileShare.Delete);
                using FileStream right = new FileStream(second.Path, FileMode.Open, FileAccess.Read,
                                                        FileShare.ReadWrite | FileShare.Delete);

                Span<byte> leftBuffer = stackalloc byte[8192];
                Span<byte> rightBuffer = stackalloc byte[8192];

                while (true)
                {
                    // ReadAtLeast fills the whole buffer except at the end of the file, so equal
                    // files give equal counts block by block.
                    int leftRead = left.ReadAtLeast(leftBuffer, leftBuffer.Length, throwOnEndOfStream: false);
                    int rightRead = right.ReadAtLeast(rightBuffer, rightBuffer.Length, throwOnEndOfStream: false);
                    // Counts that differ mean one file ended early, for instance because it
                    // changed after its size was read.
                    if (leftRead != rightRead)
                    {
                        return false;
                    }
                    if (leftRead == 0)
                    {
                        return true;
                    }
                    if (!leftBuffer[..leftRead].SequenceEqual(rightBuffer[..rightRead]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Two sidecars that will not both read are not known to be the same.
                return false;
            }
        }
    }
}
