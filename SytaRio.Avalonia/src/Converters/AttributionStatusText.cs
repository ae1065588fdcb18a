/*
 * Turns attribution status enums and a fixed set of English attribution messages into display text
 * through Localizer lookups, and wraps both in one-way binding converters. Enum values without a
 * case fall back to their enum name, and unrecognized messages pass through unchanged.
 */
using System;
using System.Globalization;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Converters;

/// <summary>
/// User-visible wording for AI-attribution enum values. The Core and data enums stay english so technical
/// logs and databases remain language-neutral; the application converts them only at the presentation edge.
/// </summary>
public static class AttributionStatusText
{
    /// <summary>
    /// Item statuses map to shared status keys; a value added to the enum without a case here shows
    /// its enum name.
    /// </summary>
    public static string ForItem(AttributionItemStatus status) => status switch
    {
        AttributionItemStatus.Pending => Localizer.Tr("AiAttribution_Status_Pending"),
        AttributionItemStatus.Processing => Localizer.Tr("AiAttribution_Status_Processing"),
        AttributionItemStatus.NeedsReview => Localizer.Tr("AiAttribution_Status_NeedsReview"),
        AttributionItemStatus.Approved => Localizer.Tr("AiAttribution_Status_Approved"),
        AttributionItemStatus.Applied => Localizer.Tr("AiAttribution_Status_Applied"),
        AttributionItemStatus.Completed => Localizer.Tr("AiAttribution_Status_Completed"),
        AttributionItemStatus.Failed => Localizer.Tr("AiAttribution_Status_Failed"),
        AttributionItemStatus.Cancelled => Localizer.Tr("AiAttribution_Status_Cancelled"),
        AttributionItemStatus.PausedDueToBalance => Localizer.Tr("AiAttribution_Status_PausedDueToBalance"),
        _ => status.ToString()
    };

    /// <summary>
    /// Job statuses reuse the item keys where the names match; AwaitingModeration has its own key.
    /// </summary>
    public static string ForJob(AttributionJobStatus status) => status switch
    {
        AttributionJobStatus.Pending => Localizer.Tr("AiAttribution_Status_Pending"),
        AttributionJobStatus.Processing => Localizer.Tr("AiAttribution_Status_Processing"),
        AttributionJobStatus.AwaitingModeration => Localizer.Tr("AiAttribution_Status_AwaitingModeration"),
        AttributionJobStatus.Completed => Localizer.Tr("AiAttribution_Status_Completed"),
        AttributionJobStatus.Failed => Localizer.Tr("AiAttribution_Status_Failed"),
        AttributionJobStatus.Cancelled => Localizer.Tr("AiAttribution_Status_Cancelled"),
        AttributionJobStatus.PausedDueToBalance => Localizer.Tr("AiAttribution_Status_PausedDueToBalance"),
        _ => status.ToString()
    };
}

public sealed class AttributionStatusConverter : global::Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// Stateless, so one shared instance can serve every binding.
    /// </summary>
    public static readonly AttributionStatusConverter Instance = new();

    /// <summary>
    /// Dispatches on the runtime type, so one converter serves both enums; any other value shows
    /// its string form, and null shows an empty string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AttributionItemStatus item => AttributionStatusText.ForItem(item),
        AttributionJobStatus job => AttributionStatusText.ForJob(job),
        _ => value?.ToString() ?? string.Empty
    };

    /// <summary>
    /// Returns null for every input, so bindings that use this converter are one-way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => null;
}

/// <summary>
/// Translates known structured AI-attribution messages at the display edge. Live VM warnings usually already use
/// Localizer, but workflow results and provider exceptions are composed deeper and surface in English.
/// Recognize only messages this product emits so legitimate provider/user text remains visible unchanged.
/// </summary>
public static class AiAttributionMessageText
{
    /// <summary>
    /// Matches whole messages by exact, case-sensitive comparison; any change in wording or
    /// punctuation falls through to the original text.
    /// </summary>
    public static string For(string? message)
    {
        // Null, empty and whitespace-only messages all display as empty.
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        // The last three matched messages return the same text they received, which is also what
        // the default arm does.
        return message switch
        {
            "Held for review: SytaRio has not yet shown you the notice about changing originals. Apply from the moderation window to continue." =>
                Localizer.Tr("AiAttribution_HeldUntilOriginalsNotice"),
            "The selected OpenAI model is not supported for photo attribution. Select a compatible model and retry the job." =>
                Localizer.Tr("AI_ProviderUsage_OpenAiUnsupportedModel"),
            "OpenAI billing limit reached or insufficient funds. Check your API credits and spending limits, then retry." =>
                Localizer.Tr("AI_ProviderUsage_OpenAiBillingError"),
            "AI draft stored in catalog." => "AI draft stored in catalog.",
            "Metadata was written to the file and catalog." => "Metadata was written to the file and catalog.",
            "Metadata was applied to the catalog." => "Metadata was applied to the catalog.",
            _ => message
        };
    }
}

public sealed class AiAttributionMessageConverter : global::Avalonia.Data.Converters.IValueConverter
{
    public static readonly AiAttributionMessageConverter Instance = new();

    /// <summary>
    /// Non-string values become null through the cast and so display as empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AiAttributionMessageText.For(value as string);

    /// <summary>
    /// Always null; display text is not mapped back to a message.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => null;
}
