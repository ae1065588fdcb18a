/*
 * Bundles watermark settings and output options into one record with value-based equality.
 */
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public sealed record WatermarkDialogResult(WatermarkSettings Settings, WatermarkOutputOptions Output);
