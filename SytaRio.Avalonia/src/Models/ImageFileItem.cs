/*
 * Observable grid item for one image file, with the display text, sort keys, review flags and
 * release badge that the UI binds to. Items come from disk through the path constructor or
 * TryCreateFromDisk, or from a catalog row, which builds an empty stub and then calls Hydrate. The
 * release badge properties have no backing fields. They are recomputed from the status and
 * readiness codes, so the code setters raise change events for them. The item owns up to three
 * bitmaps: grid thumbnail, filmstrip thumbnail and preview. Each is registered with
 * UiBitmapMemoryDiagnosticsSource, a replaced bitmap is disposed after the swap, and once the item
 * is disposed any bitmap handed to it is disposed right away.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Services;
using System;

namespace SytaRio.App.Avalonia.Models
{
    public sealed class ImageFileItem : ObservableObject, IDisposable
    {
        /// <summary>
        /// Paired with thumbnailSourcePath, which records the path the bitmap was decoded from so
        /// IsThumbnailFromPath can skip a repeat decode.
        /// </summary>
        private Bitmap? thumbnail;
        private string? thumbnailSourcePath;
        private Bitmap? preview;
        /// <summary>
        /// Once true, SetDecodedThumbnail and SetFilmstripThumbnail dispose what they are given,
        /// and LoadPreview does nothing.
        /// </summary>
        private bool disposed;
        private string? previewSourcePath;
        private bool isSelected;
        private bool isInsertBeforeTarget;
        private bool isInsertAfterTarget;
        /// <summary>
        /// A counter rather than a flag, so that nested materializations are tracked until the last
        /// one ends.
        /// </summary>
        private int realizeCount;
        private string? customOrder;
        private bool isHydrated;
        private bool hasStoredAiDraft;
        private bool hasStoredAiError;
        private bool hasStoredMetadataDraft;
        private bool hasStoredVersions;
        private bool hasPossibleOutOfFocusIssue;
        private bool hasPossibleCorrectableCompositionIssue;
        private bool hasPossibleInvalidCompositionIssue;
        private bool hasRetouchSuggested;
        private int releaseBlockerCount;
        private int releaseWarningCount;
        private Bitmap? filmstripThumbnail;
        private string? filmstripThumbnailSourcePath;
        /// <summary>
        /// Default card size until SetCardSize is called.
        /// </summary>
        private double cardWidth = 144;
        private double cardHeight = 190;
        private string filePath = string.Empty;

        private string fileName = string.Empty;

        private string fileType = string.Empty;

        public string Extension { get; private set; } = string.Empty;

        public string FileSizeText { get; private set; } = string.Empty;

        public string ModifiedText { get; private set; } = string.Empty;

        public int DiskOrder { get; set; } = int.MaxValue;

        private string releaseStatusCode = string.Empty;
        private string releaseStatusText = string.Empty;
        private string releaseCommercialReadinessCode = string.Empty;
        private string releaseCommercialReadinessText = string.Empty;
        private string releasePrimaryIssueText = string.Empty;

        /// <summary>
        /// Reads length and write time from the file system, and FileInfo.Length throws if the file
        /// is missing. This path leaves IsHydrated false, FileId empty and CustomOrder null,
        /// because only Hydrate sets them.
        /// </summary>
        public ImageFileItem(string filePath)
        {
            var file = new System.IO.FileInfo(filePath);
            HydrateCore(filePath, file.Length, file.LastWriteTime);
        }

        /// <summary>Creates a grid list item from disk metadata only; returns null if the file cannot be read.</summary>
        public static ImageFileItem? TryCreateFromDisk(string filePath)
        {
            try
            {
                // A missing file raises FileNotFoundException, which derives from IOException and
                // is caught below.
                return new ImageFileItem(filePath);
            }
            catch (System.IO.IOException)
            {
                // File missing or locked.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                // The file exists but the process may not read its attributes.
                return null;
            }
        }

        /// <summary>Grid item for a catalog row of the folder at <paramref name="folderPath"/>.</summary>
        public static ImageFileItem FromCatalogRow(SytaRio.Core.Interfaces.CatalogFile row, string folderPath)
        {
            var item = new ImageFileItem();
            // The catalog stores paths relative to the folder. If RelativePath is rooted,
            // Path.Combine returns it unchanged.
            item.Hydrate(System.IO.Path.Combine(folderPath, row.RelativePath), row.Size, row.Modified, row.FileId, row.CustomOrder);
            // Set after Hydrate. Hydrate does not touch this flag, so the catalog value is the one
            // that stays.
            item.HasStoredMetadataDraft = row.MetadataDraft;
            return item;
        }

        /// <summary>Unhydrated stub loaded from the library; call <see cref="Hydrate"/> before use.</summary>
        public ImageFileItem()
        {
        }

        /// <summary>
        /// Fills the display fields first, then the catalog identity and order. IsHydrated is set
        /// last, so its change event fires only after the other values are in place.
        /// </summary>
        public void Hydrate(string fullPath, long sizeBytes, DateTime modified, Guid fileId = default, string? customOrderValue = null)
        {
            HydrateCore(fullPath, sizeBytes, modified);
            FileId = fileId;
            CustomOrder = customOrderValue;
            IsHydrated = true;
        }

        /// <summary>
        /// For example, "D:\pics\img.jpeg" gives FileName "img.jpeg", Extension ".jpeg" and
        /// FileType "JPEG". A path without an extension gives FileType "Unknown". ModifiedText uses
        /// the current culture's short date and time pattern.
        /// </summary>
        private void HydrateCore(string fullPath, long sizeBytes, DateTime modified)
        {
            FilePath = fullPath;
            FileName = System.IO.Path.GetFileName(fullPath);
            Extension = System.IO.Path.GetExtension(fullPath);
            FileType = string.IsNullOrWhiteSpace(Extension)
                ? "Unknown"
                : Extension.TrimStart('.').ToUpperInvariant();
            FileSizeBytes = sizeBytes;
            Modified = modified;
            FileSizeText = FormatFileSize(sizeBytes);
            ModifiedText = modified.ToString("g");
        }

        /// <summary>Updates path/name/type after a grid rename finishes (same for stubs and hydrated items).</summary>
        public void ApplyRename(string newFullPath)
        {
            FilePath = newFullPath;
            FileName = System.IO.Path.GetFileName(newFullPath);
            Extension = System.IO.Path.GetExtension(newFullPath);
            FileType = string.IsNullOrWhiteSpace(Extension)
                ? "Unknown"
                : Extension.TrimStart('.').ToUpperInvariant();
        }

        public bool IsHydrated
        {
            get => isHydrated;
            private set => SetProperty(ref isHydrated, value);
        }

        public string FilePath
        {
            get => filePath;
            private set => SetProperty(ref filePath, value);
        }

        public string FileName
        {
            get => fileName;
            private set => SetProperty(ref fileName, value);
        }

        public string FileType
        {
            get => fileType;
            private set => SetProperty(ref fileType, value);
        }

        public long FileSizeBytes { get; private set; }

        public DateTime Modified { get; private set; }

        /// <summary>Empty until the item is hydrated.</summary>
        public Guid FileId { get; private set; }

        /// <summary>Optional sort key.</summary>
        public string? CustomOrder
        {
            get => customOrder;
            private set => SetProperty(ref customOrder, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        public bool IsInsertBeforeTarget
        {
            get => isInsertBeforeTarget;
            set => SetProperty(ref isInsertBeforeTarget, value);
        }

        public bool IsInsertAfterTarget
        {
            get => isInsertAfterTarget;
            set => SetProperty(ref isInsertAfterTarget, value);
        }

        public bool HasStoredAiDraft
        {
            get => hasStoredAiDraft;
            set => SetProperty(ref hasStoredAiDraft, value);
        }

        public bool HasStoredAiError
        {
            get => hasStoredAiError;
            set => SetProperty(ref hasStoredAiError, value);
        }

        public bool HasStoredMetadataDraft
        {
            get => hasStoredMetadataDraft;
            set => SetProperty(ref hasStoredMetadataDraft, value);
        }

        public bool HasStoredVersions
        {
            get => hasStoredVersions;
            set => SetProperty(ref hasStoredVersions, value);
        }

        public bool HasPossibleOutOfFocusIssue
        {
            get => hasPossibleOutOfFocusIssue;
            set => SetProperty(ref hasPossibleOutOfFocusIssue, value);
        }

        public bool HasPossibleCorrectableCompositionIssue
        {
            get => hasPossibleCorrectableCompositionIssue;
            set => SetProperty(ref hasPossibleCorrectableCompositionIssue, value);
        }

        public bool HasPossibleInvalidCompositionIssue
        {
            get => hasPossibleInvalidCompositionIssue;
            set => SetProperty(ref hasPossibleInvalidCompositionIssue, value);
        }

        public bool HasRetouchSuggested
        {
            get => hasRetouchSuggested;
            set => SetProperty(ref hasRetouchSuggested, value);
        }

        /// <summary>Release status code (empty until set).</summary>
        public string ReleaseStatusCode
        {
            get => releaseStatusCode;
            set
            {
                // A null value is stored as empty. The badge events are raised only when the
                // stored code actually changes.
                if (SetProperty(ref releaseStatusCode, value ?? string.Empty))
                {
                    RaiseReleaseBadgeChanged();
                }
            }
        }

        /// <summary>Release status label.</summary>
        public string ReleaseStatusText
        {
            get => releaseStatusText;
            set
            {
                // Label changes affect the tooltip but not the badge code, so only the tooltip is
                // re-raised.
                if (SetProperty(ref releaseStatusText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(ReleaseBadgeTooltip));
                }
            }
        }

        /// <summary>Detailed commercial readiness code (empty until set).</summary>
        public string ReleaseCommercialReadinessCode
        {
            get => releaseCommercialReadinessCode;
            set
            {
                if (SetProperty(ref releaseCommercialReadinessCode, value ?? string.Empty))
                {
                    RaiseReleaseBadgeChanged();
                }
            }
        }

        /// <summary>Short commercial readiness label.</summary>
        public string ReleaseCommercialReadinessText
        {
            get => releaseCommercialReadinessText;
            set
            {
                if (SetProperty(ref releaseCommercialReadinessText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(ReleaseBadgeTooltip));
                }
            }
        }

        public int ReleaseBlockerCount
        {
            get => releaseBlockerCount;
            set => SetProperty(ref releaseBlockerCount, value);
        }

        public int ReleaseWarningCount
        {
            get => releaseWarningCount;
            set => SetProperty(ref releaseWarningCount, value);
        }

        /// <summary>Short primary release issue for tooltips.</summary>
        public string ReleasePrimaryIssueText
        {
            get => releasePrimaryIssueText;
            set
            {
                if (SetProperty(ref releasePrimaryIssueText, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(ReleaseBadgeTooltip));
                }
            }
        }

        /// <summary>Resolved commercial readiness (falls back to release status when the readiness code is empty).</summary>
        public string ReleaseCommercialReadinessResolved
        {
            // When the readiness code is blank, it is derived from the status. For example, status
            // "attached" gives "commercial_ready", an empty status gives "pending" and "expired"
            // gives "not_ready".
            get
            {
                if (!string.IsNullOrWhiteSpace(ReleaseCommercialReadinessCode))
                {
                    return ReleaseCommercialReadinessCode;
                }

                // An empty status code matches the "" pattern, so an item with no release data
                // reads as pending rather than not ready.
                return ReleaseStatusCode switch
                {
                    "attached" or "no_release_needed" => "commercial_ready",
                    "editorial_only" => "editorial_only",
                    "pending_index" or "" => "pending",
                    _ => "not_ready",
                };
            }
        }

        /// <summary>Stable preview badge code.</summary>
        public string? ReleasePreviewBadgeCode =>
            ReleaseCommercialReadinessResolved switch
            {
                "commercial_ready" => "release_ok",
                "editorial_only" => "release_editorial",
                _ => ReleaseStatusCode switch
                {
                    "attached" or "no_release_needed" => "release_ok",
                    "required_missing" or "incomplete" or "invalid" or "expired" => "release_warning",
                    "editorial_only" => "release_editorial",
                    "review_needed" => "release_review",
                    "pending_index" => "release_pending",
                    _ => null,
                },
            };

        /// <summary>
        /// Every badge property below keys off this code, and a null code gives empty text and a
        /// transparent background.
        /// </summary>
        public bool HasReleaseBadge => ReleasePreviewBadgeCode != null;

        public string ReleaseBadgeText => ReleasePreviewBadgeCode switch
        {
            "release_ok" => "OK",
            "release_editorial" => "ED",
            "release_warning" => "!",
            "release_review" => "?",
            "release_pending" => "…",
            _ => string.Empty,
        };

        /// <summary>
        /// A new brush is built on every read of the badge brush properties, and codes that do not
        /// match fall back to the shared brushes.
        /// </summary>
        public IBrush ReleaseBadgeBackground => ReleasePreviewBadgeCode switch
        {
            "release_ok" => ReleaseBadgeBrush(0xFF2F6A51),
            "release_editorial" => ReleaseBadgeBrush(0xFF355D9D),
            "release_warning" => ReleaseBadgeBrush(0xFF8A3030),
            "release_review" => ReleaseBadgeBrush(0xFF8A6C1D),
            "release_pending" => ReleaseBadgeBrush(0xFF666666),
            _ => Brushes.Transparent,
        };

        public IBrush ReleaseBadgeForeground => ReleasePreviewBadgeCode switch
        {
            "release_ok" => ReleaseBadgeBrush(0xFFE7FFF3),
            "release_editorial" => ReleaseBadgeBrush(0xFFEEF4FF),
            "release_warning" => ReleaseBadgeBrush(0xFFFFECEC),
            "release_review" => ReleaseBadgeBrush(0xFFFFF4D9),
            "release_pending" => Brushes.WhiteSmoke,
            _ => Brushes.White,
        };

        /// <summary>
        /// Prefers the readiness label, then the status label, then a fixed fallback. For example,
        /// an empty readiness label, status label "Missing" and issue "No model release" give
        /// "Release: Missing — No model release".
        /// </summary>
        public string ReleaseBadgeTooltip
        {
            get
            {
                var readiness = !string.IsNullOrWhiteSpace(ReleaseCommercialReadinessText)
                    ? ReleaseCommercialReadinessText
                    : !string.IsNullOrWhiteSpace(ReleaseStatusText)
                        ? ReleaseStatusText
                        : "Release status unknown";
                if (!string.IsNullOrWhiteSpace(ReleasePrimaryIssueText))
                {
                    return $"Release: {readiness} — {ReleasePrimaryIssueText}";
                }

                return $"Release: {readiness}";
            }
        }

        private static SolidColorBrush ReleaseBadgeBrush(uint argb)
            => new(Color.FromUInt32(argb));

        /// <summary>
        /// These are computed properties with no setters of their own, so they are refreshed here
        /// whenever a code that feeds them changes. The blocker and warning counts do not feed
        /// them.
        /// </summary>
        private void RaiseReleaseBadgeChanged()
        {
            OnPropertyChanged(nameof(ReleasePreviewBadgeCode));
            OnPropertyChanged(nameof(ReleaseCommercialReadinessResolved));
            OnPropertyChanged(nameof(HasReleaseBadge));
            OnPropertyChanged(nameof(ReleaseBadgeText));
            OnPropertyChanged(nameof(ReleaseBadgeBackground));
            OnPropertyChanged(nameof(ReleaseBadgeForeground));
            OnPropertyChanged(nameof(ReleaseBadgeTooltip));
        }

        public double CardWidth
        {
            get => cardWidth;
            private set => SetProperty(ref cardWidth, value);
        }

        public double CardHeight
        {
            get => cardHeight;
            private set => SetProperty(ref cardHeight, value);
        }

        /// <summary>
        /// CardWidth and CardHeight have private setters, so this is the only way to resize the
        /// card, and each dimension raises its own change event.
        /// </summary>
        public void SetCardSize(double width, double height)
        {
            CardWidth = width;
            CardHeight = height;
        }

        public void SetCustomOrder(string? value)
        {
            CustomOrder = value;
        }

        public Bitmap? Preview
        {
            get => preview;
            private set
            {
                // Returning early for the same instance avoids re-registering it with the
                // diagnostics source and raising a change event with no effect.
                if (ReferenceEquals(preview, value))
                {
                    return;
                }

                // Registration happens before the field changes, and a null value is passed
                // through the same way when the slot is being cleared.
                UiBitmapMemoryDiagnosticsSource.Track(
                    this,
                    UiBitmapComponent.GridPreviews,
                    UiBitmapSlot.Preview,
                    value);
                SetProperty(ref preview, value);
            }
        }

        public Bitmap? Thumbnail
        {
            get => thumbnail;
            private set
            {
                if (ReferenceEquals(thumbnail, value))
                {
                    return;
                }

                UiBitmapMemoryDiagnosticsSource.Track(
                    this,
                    UiBitmapComponent.GridThumbnails,
                    UiBitmapSlot.Thumbnail,
                    value);
                // HasThumbnail is computed from the field, so its change event is raised by hand
                // when the bitmap changes.
                if (SetProperty(ref thumbnail, value))
                {
                    OnPropertyChanged(nameof(HasThumbnail));
                }
            }
        }

        public bool HasThumbnail => thumbnail is not null;

        /// <summary>True while at least one grid view is currently materializing this item.</summary>
        public bool IsRealized => realizeCount > 0;

        /// <summary>
        /// Calls nest. Two Realize calls need two Unrealize calls before Unrealize returns true.
        /// </summary>
        public void Realize()
        {
            realizeCount++;
        }

        public bool Unrealize()
        {
            // The counter stops at zero, so an extra Unrealize call still returns true instead of
            // going negative.
            if (realizeCount > 0) realizeCount--;
            return realizeCount == 0;
        }

        public void ReleaseThumbnail()
        {
            var bitmap = thumbnail;
            if (bitmap is null) return;

            // Clear the logical owner first so a late decode cannot resurrect a released bitmap.
            thumbnailSourcePath = null;
            Thumbnail = null;
            // The bitmap is disposed only after the property is cleared and its change is raised,
            // so listeners drop their reference before it is freed.
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(bitmap);
        }

        /// <summary>
        /// The comparison ignores case. The method returns false when no thumbnail is held even if
        /// the path matches, so a released thumbnail gets decoded again.
        /// </summary>
        public bool IsThumbnailFromPath(string? thumbnailPath)
            => thumbnail is not null && string.Equals(thumbnailSourcePath, thumbnailPath, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Takes ownership of bitmap. It is disposed at once if the item is already disposed, and
        /// otherwise the previous thumbnail is disposed once the new one is in place.
        /// </summary>
        public void SetDecodedThumbnail(Bitmap bitmap, string thumbnailPath)
        {
            if (disposed)
            {
                UiBitmapMemoryDiagnosticsSource.DisposeBitmap(bitmap);
                return;
            }

            var previous = thumbnail;
            // Passing the bitmap that is already held would otherwise dispose the one just stored.
            if (ReferenceEquals(previous, bitmap)) return;

            thumbnailSourcePath = thumbnailPath;
            Thumbnail = bitmap;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(previous);
        }

        public Bitmap? FilmstripThumbnail
        {
            get => filmstripThumbnail;
            private set
            {
                if (ReferenceEquals(filmstripThumbnail, value))
                {
                    return;
                }

                UiBitmapMemoryDiagnosticsSource.Track(
                    this,
                    UiBitmapComponent.Viewer,
                    UiBitmapSlot.FilmstripThumbnail,
                    value);
                if (SetProperty(ref filmstripThumbnail, value))
                {
                    OnPropertyChanged(nameof(HasFilmstripThumbnail));
                }
            }
        }

        public bool HasFilmstripThumbnail => filmstripThumbnail is not null;

        public bool IsFilmstripThumbnailFromPath(string? thumbnailPath)
            => filmstripThumbnail is not null && string.Equals(filmstripThumbnailSourcePath, thumbnailPath, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Same ownership rules as SetDecodedThumbnail, but registered under the viewer component
        /// and filmstrip slot.
        /// </summary>
        public void SetFilmstripThumbnail(Bitmap bitmap, string thumbnailPath)
        {
            if (disposed)
            {
                UiBitmapMemoryDiagnosticsSource.DisposeBitmap(bitmap);
                return;
            }

            var previous = filmstripThumbnail;
            if (ReferenceEquals(previous, bitmap)) return;

            filmstripThumbnailSourcePath = thumbnailPath;
            FilmstripThumbnail = bitmap;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(previous);
        }

        public void ReleaseFilmstripThumbnail()
        {
            var bitmap = filmstripThumbnail;
            if (bitmap is null) return;

            // The source path is cleared before the property, matching the order in
            // ReleaseThumbnail.
            filmstripThumbnailSourcePath = null;
            FilmstripThumbnail = null;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(bitmap);
        }
        /// <summary>
        /// Decodes from the file synchronously and skips the work when the same path, compared
        /// without case, is already loaded. If the Bitmap constructor throws, the current preview
        /// and its path stay as they were, because both are assigned only after decoding succeeds.
        /// </summary>
        public void LoadPreview(string previewPath)
        {
            if (disposed)
            {
                return;
            }
            if (Preview is not null && string.Equals(previewSourcePath, previewPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var next = new Bitmap(previewPath);
            var old = preview;
            previewSourcePath = previewPath;
            Preview = next;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(old);
        }

        /// <summary>
        /// Safe to call more than once. The owner is released from the diagnostics source first,
        /// then each bitmap is disposed and its field cleared directly, bypassing the setters, so
        /// no change events fire and nothing is registered again.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            UiBitmapMemoryDiagnosticsSource.ReleaseOwner(this);
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(thumbnail);
            thumbnail = null;
            thumbnailSourcePath = null;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(filmstripThumbnail);
            filmstripThumbnail = null;
            filmstripThumbnailSourcePath = null;
            UiBitmapMemoryDiagnosticsSource.DisposeBitmap(preview);
            preview = null;
            previewSourcePath = null;
        }

        /// <summary>
        /// The value is divided by 1024 until it drops below 1024 or the unit reaches GB. For
        /// example, 1536 gives "1.5 KB" and 1048576 gives "1.0 MB", while 5 × 1024⁴ stays in GB as
        /// "5120.0 GB". The decimal separator follows the current culture.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB"];
            var value = (double)bytes;
            var unitIndex = 0;
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            // Sizes under 1024 print the raw byte count without decimals, such as "500 B", and
            // negative values stay in bytes as well.
            return unitIndex == 0
                ? $"{bytes} {units[unitIndex]}"
                : $"{value:0.0} {units[unitIndex]}";
        }
    }
}
