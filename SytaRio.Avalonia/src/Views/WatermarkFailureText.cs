/*
 * Turns a watermark failure kind and its positional string arguments into one localised sentence.
 * Per-file results and run-ending exceptions each pass through a thin overload into the shared
 * switch. Kinds without their own text return the fallback message, or an empty string when there
 * is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

/// <summary>The localised sentence for a batch failure or the exception that ended the run</summary>
internal static class WatermarkFailureText
{
    /// <summary>The failure's sentence, its arguments carried by position; the fallback text
    /// for any other kind</summary>
    public static string Describe(WatermarkFileResult file) =>
        Describe(file.Failure, file.FailureArguments, file.Error, file.SourcePath);

    /// <summary>
    /// An exception carries no source path, so a FormatUnsupported exception is described with an
    /// empty extension.
    /// </summary>
    public static string Describe(WatermarkException exception) =>
        Describe(exception.Kind, exception.Arguments, exception.Message, null);

    public static string Describe(WatermarkFailureKind kind, IReadOnlyList<string> arguments, string? fallback, string? sourcePath)
    {
        // A null list or a missing position yields an empty string instead of throwing, so a short
        // argument list still formats.
        string Arg(int index) => arguments is not null && index < arguments.Count ? arguments[index] : String.Empty;

        return kind switch
        {
            WatermarkFailureKind.TiffIndexedDistorted => Localizer.Tr("MainWindow_Watermark_Refusal_Tiff"),
            WatermarkFailureKind.FormatUnsupported => Localizer.TrFormat("MainWindow_Watermark_Refusal_FormatFormat", Path.GetExtension(sourcePath ?? String.Empty).TrimStart('.').ToUpperInvariant()),
            WatermarkFailureKind.SourceMissing => Localizer.Tr("MainWindow_Watermark_Failure_SourceMissing"),
            WatermarkFailureKind.StampTooLarge => Localizer.TrFormat("MainWindow_Watermark_Failure_StampTooLargeFormat", Arg(0), Arg(1), Arg(2)),
            WatermarkFailureKind.ImageUnreadable => Localizer.TrFormat("MainWindow_Watermark_Failure_ImageUnreadableFormat", Arg(0)),
            WatermarkFailureKind.ImageTooLarge => Localizer.TrFormat("MainWindow_Watermark_Failure_ImageTooLargeFormat", Arg(0), Arg(1), Arg(2), Arg(3)),
            WatermarkFailureKind.NoText => Localizer.Tr("MainWindow_Watermark_Failure_NoText"),
            WatermarkFailureKind.ImageMissing => Localizer.TrFormat("MainWindow_Watermark_Failure_ImageMissingFormat", Arg(0)),
            _ => fallback ?? String.Empty,
        };
    }
}
