/*
 * View models for reviewing one group of duplicate images. A group view model wraps each match in
 * a member view model and flags members whose full path is in the protected set. Members hold the
 * marked state and the preview bitmap, and build localized text from file metadata. RefreshText on
 * the group re-raises its own text properties and then each member's. Dispose on a member clears
 * and disposes its preview and releases the member from bitmap diagnostics; a preview assigned
 * after that is disposed instead of kept.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SytaRio.App.Avalonia.Controls;
using SytaRio.App.Avalonia.Localization;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRio.App.Avalonia.ViewModels;

public sealed class DuplicateImageGroupViewModel : ObservableObject
{
    public DuplicateImageGroupViewModel(
        DuplicateImageGroup group,
        IReadOnlySet<string> protectedPaths)
    {
        Group = group;
        // Members are built once. Protection is fixed at this point by looking up each file's full
        // path in protectedPaths, using that set's own comparer.
        Members = group.Members
            .Select(match => new DuplicateImageMemberViewModel(
                match,
                group.Kind,
                protectedPaths.Contains(match.File.FullPath)))
            .ToList();
    }

    public DuplicateImageGroup Group { get; }

    public IReadOnlyList<DuplicateImageMemberViewModel> Members { get; }

    /// <summary>
    /// The enum name completes the resource key; for example, Kind Exact reads the key
    /// Duplicates_Match_Exact.
    /// </summary>
    public string Title =>
        Localizer.TrFormat(
            "Duplicates_GroupFormat",
            Members.Count,
            Localizer.Tr($"Duplicates_Match_{Group.Kind}"));

    /// <summary>
    /// GetFileName(null) returns null, so a group with no members gets an empty name.
    /// </summary>
    public string RepresentativeName =>
        System.IO.Path.GetFileName(Members.FirstOrDefault()?.File.FullPath)
        ?? string.Empty;

    /// <summary>
    /// Negative sizes count as zero; for example, sizes 100, -1 and 50 total 150 bytes.
    /// </summary>
    public string SizeText =>
        ByteSizeFormatter.Format(Members.Sum(member => Math.Max(0, member.File.Size)));

    public void RefreshText()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SizeText));
        foreach (var member in Members)
        {
            member.RefreshText();
        }
    }
}

public sealed class DuplicateImageMemberViewModel : ObservableObject, IDisposable
{
    private readonly DuplicateImageMatchKind matchKind;
    private bool marked;
    private bool reviewEnabled = true;
    private Bitmap? preview;
    private bool disposed;

    public DuplicateImageMemberViewModel(
        DuplicateImageMatch match,
        DuplicateImageMatchKind kind,
        bool isProtected)
    {
        matchKind = kind;
        Match = match;
        IsProtected = isProtected;
    }

    public DuplicateImageMatch Match { get; }
    public DuplicateImageFile File => Match.File;
    public bool IsProtected { get; }

    public bool IsMarked
    {
        get => marked;
        set
        {
            // Protected members keep their current state. While review is disabled, a member can
            // be unmarked but not marked.
            if (IsProtected || (!IsReviewEnabled && value))
            {
                return;
            }

            SetProperty(ref marked, value);
        }
    }

    public bool IsReviewEnabled
    {
        get => reviewEnabled;
        set
        {
            // CanMark depends on reviewEnabled, so bindings are told it changed too.
            if (SetProperty(ref reviewEnabled, value))
            {
                OnPropertyChanged(nameof(CanMark));
            }
        }
    }

    public bool CanMark => !IsProtected && IsReviewEnabled;

    public Bitmap? Preview
    {
        get => preview;
        set
        {
            // Once disposed, a bitmap that still arrives is disposed at once and never stored, so
            // it cannot outlive its owner.
            if (disposed && value is not null)
            {
                UiBitmapMemoryDiagnosticsSource.DisposeBitmap(value);
                return;
            }
            // Assigning the same instance again is ignored, so it is not tracked twice.
            if (ReferenceEquals(preview, value))
            {
                return;
            }

            // Tracking runs before storing, also with null, so the diagnostics slot matches the
            // new value.
            UiBitmapMemoryDiagnosticsSource.Track(
                this,
                UiBitmapComponent.Duplicates,
                UiBitmapSlot.Preview,
                value);
            if (SetProperty(ref preview, value))
            {
                OnPropertyChanged(nameof(HasPreview));
            }
        }
    }

    public bool HasPreview => Preview is not null;
    public bool PreviewRequested { get; set; }
    /// <summary>
    /// ClearPreview increments this, and only ClearPreview does.
    /// </summary>
    public long PreviewVersion { get; private set; }

    public string Name => System.IO.Path.GetFileName(File.FullPath);
    public string FileType => System.IO.Path.GetExtension(File.FullPath).TrimStart('.').ToUpperInvariant();
    public string SizeText =>
        Localizer.TrFormat(
            "Duplicates_SizeFormat",
            ByteSizeFormatter.Format(File.Size),
            File.Size.ToString("N0", Localizer.Instance.CurrentCulture));

    /// <summary>
    /// Both dimensions must be positive; for example, 0 × 600 shows Unknown.
    /// </summary>
    public string ResolutionText =>
        File.Width is > 0 && File.Height is > 0
            ? $"{File.Width} × {File.Height}"
            : Unknown;

    public string MatchText
    {
        get
        {
            // Exact matches get a fixed reason. Similar matches show similarity as a percent with
            // one decimal, such as 0.9734 shown as 97.3 % in the current culture, and each missing
            // value shows Unknown.
            if (matchKind == DuplicateImageMatchKind.Exact)
            {
                return Localizer.Tr("Duplicates_ExactReason");
            }

            return Localizer.TrFormat(
                "Duplicates_SimilarReasonFormat",
                Match.Similarity?.ToString("P1", Localizer.Instance.CurrentCulture) ?? Unknown,
                Match.PHashDistance?.ToString() ?? Unknown,
                Match.DHashDistance?.ToString() ?? Unknown);
        }
    }

    public bool MetadataMayBeStale => File.MetadataMayBeStale;

    public string TechnicalText => Lines(
        ("Modified", Date(File.ModifiedUtc)),
        ("Created", File.CreatedUtc is { } created ? Date(created) : Unknown),
        ("DateTaken", Value(File.DateTaken)),
        ("Camera", Value(File.Camera)),
        ("Lens", Value(File.Lens)),
        ("BitDepth", File.BitDepth?.ToString() ?? Unknown));

    public string DescriptionText => Lines(
        ("Title", Value(File.Title)),
        ("Description", Value(File.Description)),
        ("Keywords", File.Keywords.Count > 0 ? string.Join(", ", File.Keywords) : Unknown));

    public string CatalogText => Lines(
        ("Rating", Value(File.Rating)),
        ("ColorLabel", Value(File.ColorLabel)),
        ("AiDraft", File.HasAiDraft is { } hasDraft
            ? Localizer.Tr(hasDraft ? "Duplicates_Yes" : "Duplicates_No")
            : Unknown),
        ("Releases", File.ReleaseLinkCount?.ToString() ?? Unknown),
        ("Versions", File.VersionCount?.ToString() ?? Unknown),
        ("Stock", StockText(File.StockStatus)),
        ("Sidecars", File.SidecarPaths.Count > 0
            ? string.Join(Environment.NewLine, File.SidecarPaths)
            : Unknown));

    private static string Unknown => Localizer.Tr("Duplicates_Unknown");

    private static string Value(string? text) =>
        string.IsNullOrWhiteSpace(text) ? Unknown : text;

    /// <summary>
    /// The text is split on commas, and each entry maps to a localized label, with unknown entries
    /// mapped to Unknown. Duplicate labels are dropped; for example, "not_uploaded, x, y" yields
    /// the not-uploaded label followed by a single Unknown.
    /// </summary>
    private static string StockText(string? statuses)
    {
        if (string.IsNullOrWhiteSpace(statuses))
        {
            return Unknown;
        }
        return string.Join(
            "; ",
            statuses
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(status => status switch
                {
                    "not_uploaded" => Localizer.Tr("Duplicates_Stock_NotUploaded"),
                    "uploaded_accepted" => Localizer.Tr("Duplicates_Stock_UploadedAccepted"),
                    "uploaded_not_accepted" => Localizer.Tr("Duplicates_Stock_UploadedNotAccepted"),
                    _ => Unknown
                })
                .Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// A default DateTime counts as missing. Other dates are shown in local time in the culture's
    /// short date-time format.
    /// </summary>
    private static string Date(DateTime date) =>
        date == default
            ? Unknown
            : date.ToLocalTime().ToString("g", Localizer.Instance.CurrentCulture);

    /// <summary>
    /// Each label completes a resource key such as Duplicates_Field_Camera, and the rows are joined
    /// one per line.
    /// </summary>
    private static string Lines(params (string Label, string Value)[] rows) =>
        string.Join(
            Environment.NewLine,
            rows.Select(row => Localizer.TrFormat(
                "Duplicates_MetadataLineFormat",
                Localizer.Tr("Duplicates_Field_" + row.Label),
                row.Value)));

    public void RefreshText()
    {
        // Only the culture-dependent texts are listed. Name, FileType and the flags do not depend
        // on the culture, apart from Unknown inside these texts.
        foreach (var property in new[]
                 {
                     nameof(SizeText), nameof(ResolutionText), nameof(MatchText),
                     nameof(TechnicalText), nameof(DescriptionText), nameof(CatalogText)
                 })
        {
            OnPropertyChanged(property);
        }
    }

    public void ClearPreview()
    {
        // The version is bumped before the old bitmap is read. The reference is dropped through
        // the setter, so diagnostics see null before the old bitmap is disposed.
        PreviewVersion++;
        var oldPreview = Preview;
        Preview = null;
        UiBitmapMemoryDiagnosticsSource.DisposeBitmap(oldPreview);
        PreviewRequested = false;
    }

    public void Dispose()
    {
        // A second call returns here. The flag is set before ClearPreview, so any preview assigned
        // from then on is disposed.
        if (disposed)
        {
            return;
        }

        disposed = true;
        ClearPreview();
        UiBitmapMemoryDiagnosticsSource.ReleaseOwner(this);
    }
}
