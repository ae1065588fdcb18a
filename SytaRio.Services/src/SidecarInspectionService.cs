using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.Services
{
    /// <summary>
    /// Reads a file's sidecars and says how the catalog relates to them: whether the file is
    /// indexed, whether the catalog's stored metadata still matches the file, whether there are
    /// unsaved edits (<see cref="CatalogFile.MetadataDraft"/>), and whether those edits were made
    /// against metadata the file no longer holds. Comparisons use the catalog's storage hash
    /// (<see cref="CatalogFile.MetadataHash"/>) rather than the file's bytes.
    /// </summary>
    public sealed class SidecarInspectionService : ISidecarInspectionService
    {
        private ICatalogService catalogService;
        private IFileMetadataService metadataService;

        public SidecarInspectionService(ICatalogService catalogService, IFileMetadataService metadataService)
        {
            this.catalogService = catalogService;
            this.metadataService = metadataService;
        }

        public async Task<SidecarState> InspectAsync(string masterPath, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(masterPath);

            SidecarInventory inventory = SidecarLocator.Describe(masterPath);
            // A missing row, a file outside the catalog and an unreadable catalog all read as not
            // indexed.
            CatalogFile? row = await TryFindRowAsync(masterPath, ct).ConfigureAwait(false);

            return new SidecarState
            {
                Inventory = inventory,
                IsIndexed = row != null,
                CatalogMatchesFile = await MatchesAsync(masterPath, row, ct).ConfigureAwait(false),
                CatalogHasDraft = row?.MetadataDraft ?? false,
                DraftIsStale = await DraftIsStaleAsync(masterPath, row, ct).ConfigureAwait(false),
            };
        }

        /// <summary>
        /// Whether the edits waiting as drafts were made against something the catalog's head no
        /// longer holds. A draft carries the hash of the metadata it was based on
        /// (<see cref="StoredMetadataEditDraft.BaseMetadataHash"/>); while that equals the row's hash the
        /// draft is current. Otherwise, when the row holds a colour profile, the hash is computed
        /// again without that field, and a match there still counts as current. Unknown when there
        /// is no draft, no base or no stored hash.
        /// </summary>
        private async Task<bool?> DraftIsStaleAsync(string masterPath, CatalogFile? row, CancellationToken ct)
        {
            if (row is not { MetadataDraft: true })
            {
                return null;
            }

            try
            {
                StoredMetadataEditDraft? draft = (await catalogService.GetMetadataEditDraftAsync(masterPath, ct).ConfigureAwait(false));
                string? basedOn = draft?.BaseMetadataHash;
                // An absent or empty base hash leaves staleness unknown rather than stale.
                if (basedOn is not (not null and { Length: > 0 })
                    || string.IsNullOrWhiteSpace(row.MetadataHash))
                {
                    return null;
                }
                if (string.Equals(basedOn, row.MetadataHash, StringComparison.Ordinal))
                {
                    return false;
                }
                // A head that only gained a colour profile since the draft began still counts as
                // the draft's base. For example, with fields A, B and ColorProfile, the hash over
                // A and B is compared to the base.
                if (TryReadAppFields(row.AppMetadataJson, out JsonElement[] headFields)
                    && headFields.Any(field => IsTag(field, "ColorProfile")))
                {
                    // Null rather than "[]" when nothing is left, so the hash is computed the same
                    // way as for a row with no app fields.
                    string? basedOnFields = SerializeAppFields(headFields.Where(field => !IsTag(field, "ColorProfile")));
                    if (string.Equals(metadataService.ComputeStorageHash(row.ExifJson, row.IptcJson, basedOnFields),
                                      basedOn, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the unsaved edits for '{MasterPath}'.", masterPath);
                return null;
            }
        }

        /// <summary>
        /// Reads the file's own metadata and compares it against what the catalog row holds, by
        /// storage hash. A hash that nothing computed reads as unknown. When the hashes differ but
        /// the EXIF and IPTC parts agree, the app fields are compared directly: review badges held
        /// by the catalog row are left out, and the file's colour profile is left out unless the
        /// catalog row had indexed one. A file that cannot be read reads as unknown.
        /// </summary>
        private async Task<bool?> MatchesAsync(string masterPath, CatalogFile? row, CancellationToken ct)
        {
            // With no stored hash there is nothing to compare against, so a missing row also reads
            // as unknown.
            if (string.IsNullOrWhiteSpace(row?.MetadataHash))
            {
                return null;
            }

            try
            {
                FileMetadataStorageSnapshot snapshot = await metadataService
                    .GetStorageSnapshotAsync(masterPath, ct)
                    .ConfigureAwait(false);

                if (string.Equals(metadataService.ComputeStorageHash(snapshot.ExifJson, snapshot.IptcJson, snapshot.AppMetadataJson),
                                  row.MetadataHash, StringComparison.Ordinal))
                {
                    return true;
                }

                // EXIF and IPTC must agree exactly, with null treated as empty; app fields that
                // cannot be parsed count as a mismatch, not unknown.
                if (!string.Equals(row.ExifJson ?? "", snapshot.ExifJson ?? "", StringComparison.Ordinal)
                    || !string.Equals(row.IptcJson ?? "", snapshot.IptcJson ?? "", StringComparison.Ordinal)
                    || !TryReadAppFields(row.AppMetadataJson, out JsonElement[] catalogFields)
                    || !TryReadAppFields(snapshot.AppMetadataJson, out JsonElement[] fileFields))
                {
                    return false;
                }

                // The file's colour profile is only compared when the catalog indexed one, so a
                // profile the catalog never took in is not read as drift.
                bool profileWasIndexed = catalogFields.Any(field => IsTag(field, "ColorProfile"));
                IEnumerable<JsonElement> catalogComparable = catalogFields
                    .Where(field => !IsTag(field, "ReviewBadges"));
                IEnumerable<JsonElement> fileComparable = fileFields
                    .Where(field => profileWasIndexed || !IsTag(field, "ColorProfile"));

                // Order matters, because the filtered field arrays are compared element by
                // element.
                return JsonElement.DeepEquals(
                    JsonSerializer.SerializeToElement(catalogComparable),
                    JsonSerializer.SerializeToElement(fileComparable));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read '{MasterPath}' to compare it against its catalog row.", masterPath);
                return null;
            }
        }

        /// <summary>Parses app_metadata_json into its field objects; false when it is not an array of objects.</summary>
        private static bool TryReadAppFields(string? json, out JsonElement[] fields)
        {
            // Empty or whitespace JSON reads as no fields, which is a successful parse.
            fields = Array.Empty<JsonElement>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            try
            {
                fields = JsonSerializer.Deserialize<JsonElement[]>(json) ?? Array.Empty<JsonElement>();
                // A parse that yields a non-object element returns false, although the parsed
                // fields are still handed out.
                return fields.All(field => field.ValueKind == JsonValueKind.Object);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static bool IsTag(JsonElement field, string key)
            => field.TryGetProperty(nameof(FileMetadataField.TagKey), out JsonElement tag)
               && tag.ValueKind == JsonValueKind.String
               && tag.ValueEquals(key);

        /// <summary>The fields as a JSON array, or null for no fields.</summary>
        private static string? SerializeAppFields(IEnumerable<JsonElement> fields)
        {
            string inner = string.Join(",", fields.Select(field => field.GetRawText()));
            return inner.Length == 0 ? null : "[" + inner + "]";
        }

        /// <summary>
        /// The catalog row for the file, or null when the file is outside the current catalog.
        /// A catalog that cannot be read is the same as one with no row: the caller gets a state
        /// with nothing recorded.
        /// </summary>
        private async Task<CatalogFile?> TryFindRowAsync(string masterPath, CancellationToken ct)
        {
            CatalogState? catalog = catalogService.Current;
            // Without a catalog folder no relative key can be formed.
            if (catalog == null || string.IsNullOrWhiteSpace(catalog.FolderPath))
            {
                return null;
            }

            string full = Path.GetFullPath(masterPath);
            string folder = Path.GetFullPath(catalog.FolderPath);
            // The separator is appended so that a sibling folder sharing a prefix, such as
            // "Photos2" beside "Photos", is not taken to be inside the catalog.
            if (!full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Relative paths are the catalog's key, stored with forward slashes.
            string relativePath = Path.GetRelativePath(catalog.FolderPath, full).Replace(
                '\\', '/');

            try
            {
                IReadOnlyList<CatalogFile> rows = await catalogService
                    .GetFilesByRelativePathsAsync(new[] { relativePath }, ct)
                    .ConfigureAwait(false);

                // Only the first row is used if the lookup returns more than one.
                return rows.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the catalog row for '{MasterPath}'.", masterPath);
                return null;
            }
        }
    }
}
