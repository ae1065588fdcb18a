/*
 * Supplies a fixed table of English interface text for the AI attribution window: labels,
 * tooltips, hints, confirmation prompts, status messages and quota lines, each under a string key.
 * This part of the partial window class adds only one static field, so every window instance reads
 * the same table. Many values are composite format strings with numbered placeholders, and some
 * are short fragments that begin with a separator such as "; " or "/".
 */
using System.ComponentModel;
using Avalonia.Controls;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The table is built once per process when the type is first initialized, and the readonly
    /// field is never reassigned. Its declared type has no methods to add or change entries. The
    /// ordinal comparer matches keys by exact characters, independent of culture, so
    /// "AiAttributionWindow_Title" does not match a key that differs only in letter case. The
    /// initializer assigns through the indexer, so a repeated key would overwrite the earlier value
    /// instead of throwing. A missing key makes the indexer throw KeyNotFoundException, while
    /// TryGetValue returns false. In format values, "{0:F2}" shows two decimal places, so 0.856
    /// becomes "0.86". The requeue-weak and reset confirmations use "{1}" twice, so the second
    /// argument appears twice.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Strings =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AiAttributionWindow_Title"] = "AI Attribution",
            ["AiAttributionWindow_TitleBar_Minimize_ToolTip"] = "Minimize",
            ["AiAttributionWindow_TitleBar_Maximize_ToolTip"] = "Maximize",
            ["AiAttributionWindow_TitleBar_Close_ToolTip"] = "Close",
            ["AiAttributionWindow_Mode_Group"] = "Mode",
            ["AiAttributionWindow_Mode_PerImage"] = "Attribute each image individually",
            ["AiAttributionWindow_Mode_Shared"] = "Generate once and apply to all",
            ["AiAttributionWindow_Prompt_Group"] = "Prompt settings",
            ["AiAttributionWindow_Prompt_KeywordsCount_Label"] = "Keywords count",
            ["AiAttributionWindow_Prompt_Language_Label"] = "Language",
            ["AiAttributionWindow_Prompt_MaxTokens_Label"] = "Max tokens",
            ["AiAttributionWindow_Prompt_MaxTokens_Hint"] = "Upper bound for the model response length.",
            ["AiAttributionWindow_Prompt_SingleWordKeywords"] = "Single-word keywords only",
            ["AiAttributionWindow_Prompt_RequiredKeywords_Label"] = "Required keywords",
            ["AiAttributionWindow_Prompt_Style_Label"] = "Style",
            ["AiAttributionWindow_Prompt_Tone_Label"] = "Tone",
            ["AiAttributionWindow_Prompt_ExcludedKeywords_Label"] = "Excluded keywords",
            ["AiAttributionWindow_Prompt_Place_Label"] = "Place",
            ["AiAttributionWindow_Prompt_Locate_Button"] = "Locate",
            ["AiAttributionWindow_Prompt_Object_Label"] = "Object",
            ["AiAttributionWindow_Prompt_Prompt_Label"] = "Prompt",
            ["AiAttributionWindow_Prompt_RetryRequests_Label"] = "AI retry requests",
            ["AiAttributionWindow_Prompt_RetryRequests_Hint"] =
                "0 disables retries after the first failed or incomplete model response.",
            ["AiAttributionWindow_Prompt_KeywordTopUp_Label"] = "Keyword top-up requests",
            ["AiAttributionWindow_Prompt_KeywordTopUp_Hint"] =
                "0 disables extra model requests when keywords are still missing.",
            ["AiAttributionWindow_Prompt_DefaultLanguage"] = "English",
            ["AiAttributionWindow_Behavior_Group"] = "Behavior",
            ["AiAttributionWindow_Behavior_ModerateBeforeApplying"] = "Moderate before applying",
            ["AiAttributionWindow_Behavior_AutoRequeueFailed"] = "Auto-requeue failed items to queue tail",
            ["AiAttributionWindow_Behavior_OverwriteExisting"] = "Overwrite existing metadata",
            ["AiAttributionWindow_Behavior_SkipFilled"] = "Skip already filled files",
            ["AiAttributionWindow_Behavior_WriteToFile"] = "Write to file",
            ["AiAttributionWindow_Action_EnqueueSelection"] = "Enqueue selection",
            ["AiAttributionWindow_Action_ResetAiResults"] = "Reset AI results",
            ["AiAttributionWindow_Action_RefreshQueue"] = "Refresh queue",
            ["AiAttributionWindow_Action_Close"] = "Close",
            ["AiAttributionWindow_Jobs_Group"] = "Jobs",
            ["AiAttributionWindow_Jobs_Created_Label"] = "Created: ",
            ["AiAttributionWindow_Jobs_Items_Label"] = "Items: ",
            ["AiAttributionWindow_Jobs_NeedsReview_Label"] = "Needs review: ",
            ["AiAttributionWindow_Jobs_Applied_Label"] = "Applied: ",
            ["AiAttributionWindow_Items_Group"] = "Items",
            ["AiAttributionWindow_Items_CancelSelectedJob"] = "Cancel selected job",
            ["AiAttributionWindow_Moderation_Group"] = "Moderation",
            ["AiAttributionWindow_Moderation_Previous"] = "Previous",
            ["AiAttributionWindow_Moderation_Next"] = "Next",
            ["AiAttributionWindow_Moderation_ApproveAllReview"] = "Approve all review",
            ["AiAttributionWindow_Moderation_RequeueWeakReview"] = "Requeue weak review",
            ["AiAttributionWindow_Moderation_ApplyApproved"] = "Apply approved",
            ["AiAttributionWindow_Moderation_RejectAllReview"] = "Reject all review",
            ["AiAttributionWindow_Moderation_RetrySameModel"] = "Retry same model",
            ["AiAttributionWindow_Moderation_ApplyAnyway"] = "Apply anyway",
            ["AiAttributionWindow_Moderation_RetryHint"] =
                "Retry keeps the same provider and model unless you change settings manually.",
            ["AiAttributionWindow_Validation_Header"] = "Stock validation",
            ["AiAttributionWindow_Validation_Details"] = "Validation details",
            ["AiAttributionWindow_Editor_PreviewUnavailable"] = "Preview unavailable",
            ["AiAttributionWindow_Editor_Title_Label"] = "Title",
            ["AiAttributionWindow_Editor_Headline_Label"] = "Headline",
            ["AiAttributionWindow_Editor_Description_Label"] = "Description",
            ["AiAttributionWindow_Editor_PrimaryCategory_Label"] = "Primary category code",
            ["AiAttributionWindow_Editor_SupplementalCategories_Label"] = "Supplemental categories (up to 3)",
            ["AiAttributionWindow_Editor_Keywords_Label"] = "Keywords",
            ["AiAttributionWindow_Editor_StatusError_Label"] = "Status / error",
            ["AiAttributionWindow_Editor_EditApprove"] = "Edit + approve",
            ["AiAttributionWindow_Editor_Apply"] = "Apply",
            ["AiAttributionWindow_Editor_Regenerate"] = "Regenerate",
            ["AiAttributionWindow_Editor_Reject"] = "Reject",
            ["AiAttributionWindow_Configuration_ProviderRequired"] =
                "Open Settings > AI Provider and configure an active provider.",
            ["AiAttributionWindow_Queue_NoJobs"] = "No attribution jobs yet.",
            ["AiAttributionWindow_Queue_Status_Format"] = "{0} job(s) in queue. Latest status: {1}.",
            ["AiAttributionWindow_Selection_NoFiles"] = "No files selected.",
            ["AiAttributionWindow_Selection_OneFile_Format"] = "Selected 1 file: {0}",
            ["AiAttributionWindow_Selection_ManyFiles_Format"] = "Selected {0} files for attribution.",
            ["AiAttributionWindow_Batch_Mode_PerImage_Summary"] =
                "Per-image mode: each image gets its own AI generation and keyword pipeline pass.",
            ["AiAttributionWindow_Batch_Mode_Shared_Summary"] =
                "Shared mode: one AI generation is reused for the whole selected batch.",
            ["AiAttributionWindow_Batch_Mode_PerImage_Description"] =
                "Best when the images differ and need separate metadata.",
            ["AiAttributionWindow_Batch_Mode_Shared_Description"] =
                "Best when the selection is one coherent set and should share the same metadata.",
            ["AiAttributionWindow_Batch_Workload_Empty"] = "Workload: no files selected yet.",
            ["AiAttributionWindow_Batch_Workload_Format"] =
                "Workload: {0} image(s) | {1} base AI generation(s) | up to {2} total model requests with retries and keyword top-ups.",
            ["AiAttributionWindow_Batch_Moderation_Enabled"] =
                "Moderation: generated items will stop in review before anything is applied.",
            ["AiAttributionWindow_Batch_Moderation_Disabled"] =
                "Moderation: generation can continue directly to apply or completion without a review stop.",
            ["AiAttributionWindow_Batch_QueueImpact_Empty"] =
                "Queue impact: no job will be created until files are selected.",
            ["AiAttributionWindow_Batch_QueueImpact_PerImage"] =
                "Queue impact: one queue job will track {0} independently generated image items.",
            ["AiAttributionWindow_Batch_QueueImpact_Shared"] =
                "Queue impact: one shared queue job will track {0} images backed by a single generated result.",
            ["AiAttributionWindow_Moderation_SelectItem"] = "Select an item to review.",
            ["AiAttributionWindow_Moderation_QueueHint"] = "Queued items that require moderation will appear here.",
            ["AiAttributionWindow_Moderation_Status_Format"] = "Status: {0}",
            ["AiAttributionWindow_Moderation_CancelledHint"] =
                "This item was cancelled. Use Retry same model to return it to pending and continue processing with the same provider and model.",
            ["AiAttributionWindow_Moderation_FailedHint"] =
                "This item failed. Retry same model will return it to pending and run it again with the same provider and model.",
            ["AiAttributionWindow_Moderation_NoItems"] = "No moderation items yet.",
            ["AiAttributionWindow_Moderation_QueueSummary_Format"] =
                "{0} item(s) in current job | {1} awaiting review | {2} approved | {3} weak result(s).",
            ["AiAttributionWindow_Moderation_KeyboardHintShort"] =
                "Ctrl+Enter approves, Ctrl+Shift+Enter applies, Ctrl+R regenerates, Ctrl+Up/Down navigates.",
            ["AiAttributionWindow_Moderation_KeyboardHintLong"] =
                "Ctrl+Enter approves, Ctrl+Shift+Enter applies, Ctrl+R regenerates, Ctrl+F focuses the title editor, F5 refreshes, Ctrl+Up/Down navigates, Ctrl+Delete rejects, Esc closes.",
            ["AiAttributionWindow_Quality_Unavailable"] = "Quality unavailable",
            ["AiAttributionWindow_Quality_SelectItemSummary"] =
                "Select a generated item to inspect quality and confidence details.",
            ["AiAttributionWindow_Quality_MissingPayload"] =
                "This result does not have a stored quality-analysis payload yet.",
            ["AiAttributionWindow_Quality_Level_Format"] = "{0} quality",
            ["AiAttributionWindow_Quality_ConfidenceBreakdown_Format"] =
                "Confidence {0:F2} | keywords {1:F2} | title {2:F2} | description {3:F2}",
            ["AiAttributionWindow_Quality_NoIssues"] = "No major quality issues detected.",
            ["AiAttributionWindow_Quality_NoSuggestions"] = "No additional fixes suggested for this result.",
            ["AiAttributionWindow_Quality_WeakWarning_Default"] =
                "Result quality appears weak and should be reviewed before applying.",
            ["AiAttributionWindow_ItemMessage_StoredDraftInCatalog"] = "AI draft stored in catalog.",
            ["AiAttributionWindow_ItemMessage_MetadataWrittenToFileAndCatalog"] =
                "Metadata was written to the file and catalog.",
            ["AiAttributionWindow_ItemMessage_MetadataAppliedToCatalog"] = "Metadata was applied to the catalog.",
            ["AiAttributionWindow_Quality_Issues_Header"] = "Top concerns",
            ["AiAttributionWindow_Quality_Issues_Header_WithCount"] = "Top concerns ({0})",
            ["AiAttributionWindow_Quality_Suggestions_Header"] = "How to improve",
            ["AiAttributionWindow_Quality_Suggestions_Header_WithCount"] = "How to improve ({0})",
            ["AiAttributionWindow_Explainability_Header_WithCount"] = "Advanced diagnostics ({0})",
            ["AiAttributionWindow_Explainability_Unavailable"] =
                "Advanced diagnostics will appear here when stored quality analysis is available.",
            ["AiAttributionWindow_Explainability_SummaryAvailable"] = "Quality analysis summary available.",
            ["AiAttributionWindow_Explainability_ExpandHint"] =
                "Expand diagnostics to see the strongest confidence and issue signals behind this rating.",
            ["AiAttributionWindow_Validation_Unavailable"] = "Validation unavailable",
            ["AiAttributionWindow_Validation_SelectItemSummary"] =
                "Select a generated item to inspect stock validation.",
            ["AiAttributionWindow_Validation_Failed"] = "Validation failed",
            ["AiAttributionWindow_Validation_ErrorCount_Format"] = "{0} error(s)",
            ["AiAttributionWindow_Validation_WarningCount_Format"] = "{0} warning(s)",
            ["AiAttributionWindow_Validation_Ready"] = "Ready for export",
            ["AiAttributionWindow_Validation_BlockingSummary_Format"] =
                "Validation against {0} found blocking export issues.",
            ["AiAttributionWindow_Validation_WarningSummary_Format"] =
                "Validation against {0} found non-blocking warnings.",
            ["AiAttributionWindow_Validation_PassedSummary_Format"] =
                "Validation against {0} passed without issues.",
            ["AiAttributionWindow_Validation_NoIssues"] = "No provider-specific issues detected.",
            ["AiAttributionWindow_Quota_ApiKeyHint"] =
                "OpenRouter quota information will appear here when an API key is configured.",
            ["AiAttributionWindow_Quota_ApiKeyMissing"] = "OpenRouter quota: API key is not configured.",
            ["AiAttributionWindow_Quota_Unavailable"] = "OpenRouter quota: unavailable.",
            ["AiAttributionWindow_Quota_Error_Format"] = "OpenRouter quota: {0}",
            ["AiAttributionWindow_Quota_Tier_Free"] = "free-tier",
            ["AiAttributionWindow_Quota_Tier_PaidHistory"] = "paid-history",
            ["AiAttributionWindow_Quota_Tier_Unknown"] = "unknown-tier",
            ["AiAttributionWindow_Quota_Base_Format"] = "OpenRouter quota: {0}/{1} this minute; {2}",
            ["AiAttributionWindow_Quota_DailyLimit_Suffix"] = "/{0}",
            ["AiAttributionWindow_Quota_Tier_Suffix"] = " today; tier={0}",
            ["AiAttributionWindow_Quota_RemainingToday_Suffix"] = "; remaining today={0}",
            ["AiAttributionWindow_Quota_Source_Suffix"] = "; source={0}",
            ["AiAttributionWindow_Quota_ActiveProvider_Suffix"] = "; active provider={0}",
            ["AiAttributionWindow_Quota_KeyLimitRemaining_Suffix"] = "; key limit_remaining={0}",
            ["AiAttributionWindow_Quota_Paid_Format"] = "OpenRouter balance: ${0}; threshold=${1}",
            ["AiAttributionWindow_Quota_Paid_Rate_Suffix"] = "; local rate={0}/{1} this minute",
            ["AiAttributionWindow_Message_SelectFilesFirst"] = "Select one or more files first.",
            ["AiAttributionWindow_Message_ConfigureProviderFirst"] =
                "Open Settings > AI Provider and configure an active provider first.",
            ["AiAttributionWindow_Moderation_RejectAll_Confirm_Format"] =
                "Reject {0} moderation item(s) in the current job?",
            ["AiAttributionWindow_Moderation_RejectAll_Title"] = "Reject Moderation Items",
            ["AiAttributionWindow_Moderation_RejectAll_Reason"] = "Rejected in batch moderation.",
            ["AiAttributionWindow_Moderation_RejectSingle_Reason"] = "Rejected by user.",
            ["AiAttributionWindow_Batch_Confirm_ActiveProvider"] = "Active provider",
            ["AiAttributionWindow_Batch_Confirm_DefaultModel"] = "Default model",
            ["AiAttributionWindow_Batch_Confirm_Mode_Shared"] = "Shared batch",
            ["AiAttributionWindow_Batch_Confirm_Mode_PerImage"] = "Per-image batch",
            ["AiAttributionWindow_Batch_Confirm_Intro"] = "You are about to enqueue a batch AI attribution job.",
            ["AiAttributionWindow_Batch_Confirm_Images_Format"] = "Images: {0}",
            ["AiAttributionWindow_Batch_Confirm_Mode_Format"] = "Mode: {0}",
            ["AiAttributionWindow_Batch_Confirm_Moderation_Review"] = "Review before apply",
            ["AiAttributionWindow_Batch_Confirm_Moderation_Direct"] = "Direct apply/completion flow",
            ["AiAttributionWindow_Batch_Confirm_Moderation_Format"] = "Moderation: {0}",
            ["AiAttributionWindow_Batch_Confirm_FailedHandling_Requeue"] =
                "Requeue failed items to the end automatically",
            ["AiAttributionWindow_Batch_Confirm_FailedHandling_LeaveFailed"] = "Leave failed items in failed state",
            ["AiAttributionWindow_Batch_Confirm_FailedHandling_Format"] = "Failed-item handling: {0}",
            ["AiAttributionWindow_Batch_Confirm_Provider_Format"] = "Provider: {0}",
            ["AiAttributionWindow_Batch_Confirm_Model_Format"] = "Model: {0}",
            ["AiAttributionWindow_Batch_Confirm_BaseGenerations_Format"] = "Base AI generations: {0}",
            ["AiAttributionWindow_Batch_Confirm_MaxRequests_Format"] = "Maximum model requests: {0}",
            ["AiAttributionWindow_Batch_Confirm_Continue"] = "Continue?",
            ["AiAttributionWindow_Batch_Confirm_Title"] = "Confirm Batch Attribution",
            ["AiAttributionWindow_Moderation_RequeueWeak_Title"] = "Requeue Weak Review Items",
            ["AiAttributionWindow_Moderation_RequeueWeak_Confirm_Format"] =
                "Analyze {0} NeedReview item(s) and return weak results to Pending using the currently active AI provider/model?{1}{1}Stored AI metadata for weak items will be cleared before requeue.",
            ["AiAttributionWindow_Moderation_RequeueWeak_Result_Analyzed"] = "Analyzed: {0}",
            ["AiAttributionWindow_Moderation_RequeueWeak_Result_Requeued"] = "Requeued as weak: {0}",
            ["AiAttributionWindow_Moderation_RequeueWeak_Result_Kept"] = "Kept: {0}",
            ["AiAttributionWindow_Moderation_RequeueWeak_Result_Failed"] = "Failed to analyze: {0}",
            ["AiAttributionWindow_Action_ResetAiResults_Title"] = "Reset AI Results",
            ["AiAttributionWindow_Action_ResetAiResults_Confirm_Format"] =
                "Reset stored AI generation results for {0} selected file(s)?{1}{1}Prompt hints (Place/Object/Prompt) will be preserved.",
            ["AiAttributionWindow_PlaceResolution_Iptc"] =
                "Place filled from IPTC location fields for the selected file.",
            ["AiAttributionWindow_PlaceResolution_Geo"] = "Place resolved from GPS coordinates using Geo Context.",
            ["AiAttributionWindow_PlaceResolution_RestartRequired"] =
                "Geo Context database is damaged or unavailable. Application restart is required.",
            ["AiAttributionWindow_PlaceResolution_InstallGeo"] =
                "Install a Geo Context package to resolve GPS coordinates into a place.",
            ["AiAttributionWindow_PlaceResolution_NoPlace"] =
                "Location data was found, but no place could be resolved from it.",
            ["AiAttributionWindow_PlaceResolution_NoLocation"] =
                "No IPTC place fields or GPS coordinates were found for the selected file.",
            ["AiAttributionWindow_QualityLevel_VeryLow"] = "Very low",
            ["AiAttributionWindow_QualityLevel_Low"] = "Low",
            ["AiAttributionWindow_QualityLevel_Medium"] = "Medium",
            ["AiAttributionWindow_QualityLevel_High"] = "High",
            ["AiAttributionWindow_QualityLevel_Excellent"] = "Excellent",
            ["AiAttributionWindow_StockProvider_Generic"] = "Generic",
            ["AiAttributionWindow_Common_MultipleValues"] = "multiple values",
            ["AiAttributionWindow_Common_Period"] = "."
        };
}
