/*
 * Builds the plain-text prompts for a stock photo and footage metadata pipeline, one public method
 * per stage. The stages are single-image facts, per-frame video facts, merging frame facts,
 * title/category/keyword generation, repair of missing fields, and adding more keywords. Every
 * method writes, in order, the trimmed global context, any user hints, the role and JSON-only
 * instructions, the required schema and rules, and then retry text chosen from the attempt number.
 * The fact prompts share one six-key schema, and the later prompts take an AttributionVisionFacts
 * value and embed it as indented JSON. The only shared state is a read-only serializer options
 * object, so concurrent calls do not interfere.
 */
using SytaRio.Core.Models;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services;

/// <summary>
/// Holds no instance fields, so one instance can build any number of prompts, and each method's
/// result depends only on its arguments.
/// </summary>
public sealed class SeoFormatterEngine
{
    /// <summary>
    /// Indented output makes the facts and draft JSON inside prompts multi-line and readable. This
    /// one instance is reused by every Serialize call in the class.
    /// </summary>
    private static readonly JsonSerializerOptions PromptJsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// The caller loops over attempts. This method only changes its trailing text: attempt 1 gets
    /// none, and any later attempt gets a retry notice. maxAttempts appears only in that notice and
    /// changes nothing else here.
    /// </summary>
    public string BuildVisionFactsPrompt(AttributionPromptSettings settings, string globalContext, int attempt, int maxAttempts)
    {
        var builder = new StringBuilder();
        // Context comes first so that the global instructions and user hints come before the task
        // rules. Either block writes nothing when its input is blank.
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);

        builder.AppendLine("You are analyzing one attached image for a stock photography workflow.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine();
        // These six keys are repeated verbatim in the frame and consolidation prompts. Any change
        // to one schema must be made in all three to keep the facts shape the same.
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Subject\": \"\",");
        builder.AppendLine("  \"Location\": \"\",");
        builder.AppendLine("  \"Scene\": \"\",");
        builder.AppendLine("  \"Objects\": [],");
        builder.AppendLine("  \"Style\": \"\",");
        builder.AppendLine("  \"DescriptionNotes\": \"\"");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Use the attached image as the primary source of truth.");
        builder.AppendLine("- Stay conservative. Do not invent uncertain facts.");
        builder.AppendLine("- Subject should identify the main commercial subject of the image.");
        builder.AppendLine("- Location should be empty if the place is not reasonably inferable.");
        builder.AppendLine("- Objects should list visible objects only.");
        builder.AppendLine("- DescriptionNotes should be factual visual notes, not SEO prose.");

        // The notice prints the raw numbers; for example, attempt 2 of 3 yields "Retry attempt:
        // 2/3."
        if (attempt > 1)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous response was invalid. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// The image metadata stage turns already extracted facts into title, headline, categories,
    /// description and keywords. The image itself is not described here; the serialized facts are
    /// the only subject matter given.
    /// </summary>
    public string BuildMetadataPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        AttributionVisionFacts facts,
        int attempt,
        int maxAttempts)
    {
        // The final attempt lowers the keyword target to at most 20. For example,
        // EffectiveKeywordsCount 35 with maxAttempts 3 gives 35 on attempts 1 and 2, then 20 on
        // attempt 3. A count of 12 stays 12 on every attempt. Any attempt above maxAttempts is
        // also capped.
        var desiredKeywordCount = attempt >= maxAttempts
            ? Math.Min(20, settings.EffectiveKeywordsCount)
            : settings.EffectiveKeywordsCount;

        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are a stock photography metadata generator.");
        builder.AppendLine("Use ONLY the provided structured facts as the source of truth.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine("No duplicate keywords.");
        builder.AppendLine();
        // A null or whitespace language falls back to "English"; otherwise it is trimmed.
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        // This same number is repeated in the keyword rule and in the minimal-mode text below, so
        // all three always agree within one prompt.
        builder.AppendLine($"Minimum requested keywords: {desiredKeywordCount}");

        // Required and excluded lists are added only when non-blank. Each is trimmed and passed on
        // as one string, without splitting or checking.
        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
        {
            builder.AppendLine($"Required keywords: {settings.RequiredKeywords.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
        {
            builder.AppendLine($"Excluded keywords: {settings.ExcludedKeywords.Trim()}");
        }

        builder.AppendLine();
        builder.AppendLine("Facts JSON:");
        // Facts are embedded as indented JSON using the shared options.
        builder.AppendLine(JsonSerializer.Serialize(facts, PromptJsonOptions));
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Title\": \"\",");
        builder.AppendLine("  \"Headline\": \"\",");
        builder.AppendLine("  \"PrimaryCategoryCode\": \"\",");
        builder.AppendLine("  \"SupplementalCategories\": [\"\", \"\", \"\"],");
        builder.AppendLine("  \"Description\": \"\",");
        builder.AppendLine("  \"Keywords\": []");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Title: concise Adobe Stock style.");
        builder.AppendLine("- Headline: SEO-friendly expanded title.");
        builder.AppendLine("- PrimaryCategoryCode: choose exactly one code from this list only:");
        // This category code list is repeated word for word in the video metadata and repair
        // prompts. Edits must be copied to all three.
        builder.AppendLine("  ACE=Arts, Culture and Entertainment; CLJ=Crime, Law and Justice; DIS=Disaster and Accident; FIN=Economy, Business and Finance; EDU=Education; EVN=Environmental Issue; HTH=Health; HUM=Human Interest; LAB=Labour; LIF=Lifestyle and Leisure; POL=Politics; REL=Religion and Belief; SCI=Science and Technology; SOI=Social Issue; SPO=Sport.");
        builder.AppendLine("- SupplementalCategories: exactly 3 additional free-text category labels.");
        builder.AppendLine("- Return 1 primary category code plus 3 supplemental category labels, for a total of 4 category outputs.");
        builder.AppendLine("- Description: factual image description only.");
        builder.AppendLine("- Keywords: unique and commercially relevant.");
        builder.AppendLine($"- Return at least {desiredKeywordCount} keywords when they are supported by the image and facts.");
        builder.AppendLine("- Avoid repetition, keyword stuffing, hashtags, and promotional language.");
        builder.AppendLine("- Never leave Title, Headline, Description, PrimaryCategoryCode, or SupplementalCategories empty.");
        // The 49 ceiling is fixed text here and matches the upper bound that
        // BuildKeywordTopUpPrompt clamps to.
        builder.AppendLine("- Maximum 49 unique keywords.");

        // Only one of the two keyword-shape rules is ever written, chosen by
        // SingleWordKeywordsOnly.
        if (settings.SingleWordKeywordsOnly)
        {
            builder.AppendLine("- Every keyword must be exactly one unique word.");
        }
        else
        {
            builder.AppendLine("- Keywords may be single words or short phrases.");
        }

        // Retry text depends on the exact attempt. With maxAttempts 4, attempt 1 adds nothing, 2
        // adds the strict-JSON notice, 3 adds nothing, and 4 adds minimal mode. With maxAttempts
        // 2, attempt 2 takes this first branch, so minimal mode is not written even though the
        // keyword target was already capped above.
        if (attempt == 2)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous response was invalid. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
        }
        else if (attempt >= maxAttempts)
        {
            builder.AppendLine();
            builder.AppendLine($"Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Minimal extraction mode:");
            builder.AppendLine($"- Return only Title, Headline, PrimaryCategoryCode, SupplementalCategories, Description, and at least {desiredKeywordCount} keywords when they are clearly supported.");
            builder.AppendLine("- Do not elaborate or repeat keywords.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// The per-frame stage for video works like BuildVisionFactsPrompt with the same schema. It
    /// also adds the clip summary and the frame's position, plus stricter rules for Objects and
    /// empty fields. retryGuidance is used only on retries.
    /// </summary>
    public string BuildVideoFrameVisionFactsPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        string videoSummary,
        TimeSpan timestamp,
        int frameNumber,
        int totalFrames,
        int attempt,
        int maxAttempts,
        string? retryGuidance = null)
    {
        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are analyzing one attached frame from a longer video clip for a stock footage workflow.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine();
        builder.AppendLine($"Video summary: {videoSummary}");
        // The custom TimeSpan format escapes the colon and dot, so 83.5 seconds prints as
        // "01:23.500". mm is the minutes component (0–59), so hours are not shown: 1h 2m 3s prints
        // as "02:03.000".
        builder.AppendLine($"Frame position: {frameNumber}/{totalFrames} at {timestamp:mm\\:ss\\.fff}.");
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Subject\": \"\",");
        builder.AppendLine("  \"Location\": \"\",");
        builder.AppendLine("  \"Scene\": \"\",");
        builder.AppendLine("  \"Objects\": [],");
        builder.AppendLine("  \"Style\": \"\",");
        builder.AppendLine("  \"DescriptionNotes\": \"\"");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Use ONLY the attached frame as visual evidence.");
        builder.AppendLine("- Stay conservative. Do not invent uncertain facts.");
        builder.AppendLine("- Subject should identify the main commercial subject visible in this frame.");
        builder.AppendLine("- Location should be empty if the place is not reasonably inferable.");
        builder.AppendLine("- Scene should summarize what is happening or what setting is visible in this frame.");
        builder.AppendLine("- Objects should list visible objects only.");
        // These flat-array rules spell out the shape the Objects key must take, since the facts
        // must fit a list of short strings.
        builder.AppendLine("- Objects must be a plain JSON array of short strings only, for example [\"cat\", \"pet carrier\", \"blanket\"].");
        builder.AppendLine("- Do NOT return Objects as nested JSON objects, coordinates, boxes, or dictionaries.");
        builder.AppendLine("- DescriptionNotes should capture factual action or visual notes from this frame, not SEO prose.");
        builder.AppendLine("- If a clear subject, animal, person, room, tool, or object is visible, do not leave Subject, Scene, and Objects all empty.");
        builder.AppendLine("- When uncertain, choose the most obvious visible subject or object rather than inventing hidden details.");

        // Guidance text appears only when attempt > 1 and the guidance is non-blank, so guidance
        // passed on attempt 1 is ignored.
        if (attempt > 1)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous response was incomplete or invalid. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
            if (!string.IsNullOrWhiteSpace(retryGuidance))
            {
                builder.AppendLine($"Retry guidance: {retryGuidance.Trim()}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Merges the separate frame analyses into one set of facts for the whole clip, using the same
    /// six-key schema as the per-frame prompt. The result is what BuildVideoMetadataPrompt and the
    /// repair prompt take as facts.
    /// </summary>
    public string BuildVideoFactsConsolidationPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        string videoSummary,
        string frameFactsSummary,
        int attempt,
        int maxAttempts)
    {
        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are consolidating multiple frame analyses into one understanding of a stock footage clip.");
        builder.AppendLine("Use ONLY the provided frame facts as the source of truth.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine();
        builder.AppendLine($"Video summary: {videoSummary}");
        builder.AppendLine();
        builder.AppendLine("Frame facts JSON:");
        // Unlike the facts objects elsewhere, frameFactsSummary is a caller-built string inserted
        // as-is. This method does not serialize, escape or check it, so it must already be the
        // JSON text the heading promises.
        builder.AppendLine(frameFactsSummary);
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Subject\": \"\",");
        builder.AppendLine("  \"Location\": \"\",");
        builder.AppendLine("  \"Scene\": \"\",");
        builder.AppendLine("  \"Objects\": [],");
        builder.AppendLine("  \"Style\": \"\",");
        builder.AppendLine("  \"DescriptionNotes\": \"\"");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Subject should identify the main commercial subject across the clip.");
        builder.AppendLine("- Scene should summarize the overall action or setting of the clip, not just one frame.");
        builder.AppendLine("- Objects should contain important recurring visible objects across the sampled frames.");
        builder.AppendLine("- Objects must be a plain JSON array of short strings only.");
        builder.AppendLine("- DescriptionNotes should summarize the footage action or progression in factual terms.");
        builder.AppendLine("- Stay conservative. Do not infer events that are not supported by the sampled frame facts.");
        builder.AppendLine("- Do not return a style-only summary when the frame facts contain a recurring subject, scene, or visible objects.");
        builder.AppendLine("- When multiple frames agree, preserve the dominant recurring subject, scene, and objects instead of leaving them empty.");

        // Retry handling here is the same simple rule as the image facts prompt: any attempt after
        // the first gets the strict-JSON notice.
        if (attempt > 1)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous response was invalid. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Mirrors BuildMetadataPrompt with footage wording and an added video summary. It uses the
    /// same keyword cap, category list, 49 limit and retry branches, so changes to one usually
    /// belong in both.
    /// </summary>
    public string BuildVideoMetadataPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        string videoSummary,
        AttributionVisionFacts facts,
        int attempt,
        int maxAttempts)
    {
        // The same last-attempt cap applies as in BuildMetadataPrompt. For example, 30 requested
        // keywords become 20 once attempt reaches maxAttempts.
        var desiredKeywordCount = attempt >= maxAttempts
            ? Math.Min(20, settings.EffectiveKeywordsCount)
            : settings.EffectiveKeywordsCount;

        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are a stock footage metadata generator.");
        builder.AppendLine("Use ONLY the provided structured facts as the source of truth.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine("No duplicate keywords.");
        builder.AppendLine();
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        builder.AppendLine($"Minimum requested keywords: {desiredKeywordCount}");

        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
        {
            builder.AppendLine($"Required keywords: {settings.RequiredKeywords.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
        {
            builder.AppendLine($"Excluded keywords: {settings.ExcludedKeywords.Trim()}");
        }

        builder.AppendLine();
        // The summary comes before the facts JSON so the model reads the clip overview first.
        builder.AppendLine($"Video summary: {videoSummary}");
        builder.AppendLine();
        builder.AppendLine("Facts JSON:");
        builder.AppendLine(JsonSerializer.Serialize(facts, PromptJsonOptions));
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Title\": \"\",");
        builder.AppendLine("  \"Headline\": \"\",");
        builder.AppendLine("  \"PrimaryCategoryCode\": \"\",");
        builder.AppendLine("  \"SupplementalCategories\": [\"\", \"\", \"\"],");
        builder.AppendLine("  \"Description\": \"\",");
        builder.AppendLine("  \"Keywords\": []");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Title: concise Adobe Stock style for footage.");
        builder.AppendLine("- Headline: SEO-friendly expanded footage title.");
        builder.AppendLine("- PrimaryCategoryCode: choose exactly one code from this list only:");
        builder.AppendLine("  ACE=Arts, Culture and Entertainment; CLJ=Crime, Law and Justice; DIS=Disaster and Accident; FIN=Economy, Business and Finance; EDU=Education; EVN=Environmental Issue; HTH=Health; HUM=Human Interest; LAB=Labour; LIF=Lifestyle and Leisure; POL=Politics; REL=Religion and Belief; SCI=Science and Technology; SOI=Social Issue; SPO=Sport.");
        builder.AppendLine("- SupplementalCategories: exactly 3 additional free-text category labels.");
        builder.AppendLine("- Return 1 primary category code plus 3 supplemental category labels, for a total of 4 category outputs.");
        builder.AppendLine("- Description: summarize the footage action or content of the clip in factual stock-footage language.");
        builder.AppendLine("- Keywords: unique and commercially relevant for the whole clip, not just one frame.");
        builder.AppendLine($"- Return at least {desiredKeywordCount} keywords when they are supported by the clip and extracted facts.");
        builder.AppendLine("- Avoid repetition, keyword stuffing, hashtags, and promotional language.");
        builder.AppendLine("- Never leave Title, Headline, Description, PrimaryCategoryCode, or SupplementalCategories empty.");
        builder.AppendLine("- Maximum 49 unique keywords.");

        if (settings.SingleWordKeywordsOnly)
        {
            builder.AppendLine("- Every keyword must be exactly one unique word.");
        }
        else
        {
            builder.AppendLine("- Keywords may be single words or short phrases.");
        }

        // The same branching applies as in the image version. Attempt 2 always wins over minimal
        // mode, even when maxAttempts is 2.
        if (attempt == 2)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous response was invalid. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
        }
        else if (attempt >= maxAttempts)
        {
            builder.AppendLine();
            builder.AppendLine($"Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Minimal extraction mode:");
            builder.AppendLine($"- Return only Title, Headline, PrimaryCategoryCode, SupplementalCategories, Description, and at least {desiredKeywordCount} keywords when they are clearly supported.");
            builder.AppendLine("- Do not elaborate or repeat keywords.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Asks only for fields still missing from a partly accepted draft. The schema, field
    /// instructions and category rules are built from requestedFieldKeys, and both facts and draft
    /// are shown as JSON. Keywords are never requested here; BuildKeywordTopUpPrompt handles them.
    /// </summary>
    public string BuildMetadataRepairPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        AttributionVisionFacts facts,
        AttributionMetadataDraft acceptedDraft,
        IReadOnlyList<string> requestedFieldKeys,
        int attempt,
        int maxAttempts,
        string? videoSummary = null)
    {
        // A null key list counts as empty. Matching ignores case, so "title" selects Title,
        // duplicates collapse, and keys other than the five below add nothing.
        var requestedFields = new HashSet<string>(requestedFieldKeys ?? [], StringComparer.OrdinalIgnoreCase);
        // Schema lines follow this fixed order no matter how the keys were ordered. If no known
        // key is requested, the schema is just an empty pair of braces.
        var schemaFields = new List<string>();
        if (requestedFields.Contains("Title"))
        {
            schemaFields.Add("  \"Title\": \"\"");
        }
        if (requestedFields.Contains("Headline"))
        {
            schemaFields.Add("  \"Headline\": \"\"");
        }
        if (requestedFields.Contains("PrimaryCategoryCode"))
        {
            schemaFields.Add("  \"PrimaryCategoryCode\": \"\"");
        }
        if (requestedFields.Contains("SupplementalCategories"))
        {
            schemaFields.Add("  \"SupplementalCategories\": [\"\", \"\", \"\"]");
        }
        if (requestedFields.Contains("Description"))
        {
            schemaFields.Add("  \"Description\": \"\"");
        }

        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        // The photo or footage wording tests for null only, while the summary line below tests for
        // blank. An empty string therefore gives footage wording with no "Video summary" line.
        builder.AppendLine(videoSummary == null
            ? "You are repairing incomplete stock photography metadata."
            : "You are repairing incomplete stock footage metadata.");
        builder.AppendLine("Use ONLY the provided structured facts and the accepted partial metadata as the source of truth.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine("Return ONLY the requested missing or incomplete fields.");
        builder.AppendLine();
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        // These lists are labelled as context because no keywords are requested in a repair, and
        // no minimum count is given.
        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
        {
            builder.AppendLine($"Required keywords context: {settings.RequiredKeywords.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
        {
            builder.AppendLine($"Excluded keywords context: {settings.ExcludedKeywords.Trim()}");
        }

        builder.AppendLine();
        if (!string.IsNullOrWhiteSpace(videoSummary))
        {
            builder.AppendLine($"Video summary: {videoSummary}");
            builder.AppendLine();
        }
        builder.AppendLine("Facts JSON:");
        builder.AppendLine(JsonSerializer.Serialize(facts, PromptJsonOptions));
        builder.AppendLine();
        builder.AppendLine("Accepted partial metadata JSON:");
        // The accepted draft is shown so the model can keep its wording and proper nouns. Its
        // SupplementalCategories must be non-null, because its Count is read below.
        builder.AppendLine(JsonSerializer.Serialize(acceptedDraft, PromptJsonOptions));
        builder.AppendLine();
        builder.AppendLine("Fields that still need repair:");
        AppendRequestedRepairField(builder, requestedFields, "Title", "Title: return a concise Adobe Stock style title.");
        AppendRequestedRepairField(builder, requestedFields, "Headline", "Headline: return an SEO-friendly expanded title.");
        AppendRequestedRepairField(builder, requestedFields, "PrimaryCategoryCode", "PrimaryCategoryCode: return exactly one allowed IPTC category code.");
        // Supplemental categories get an inline instruction with the current state instead of the
        // helper. For example, one accepted label "travel" gives "currently 1/3 … travel.", and an
        // empty list gives "(none yet)". The model is asked for the full three-label array, not
        // just the missing ones.
        if (requestedFields.Contains("SupplementalCategories"))
        {
            var existingSupplemental = acceptedDraft.SupplementalCategories.Count == 0
                ? "(none yet)"
                : string.Join(", ", acceptedDraft.SupplementalCategories);
            builder.AppendLine($"- SupplementalCategories: currently {acceptedDraft.SupplementalCategories.Count}/3. Return the FULL final array of exactly 3 labels. Existing accepted labels to preserve when appropriate: {existingSupplemental}.");
        }
        AppendRequestedRepairField(builder, requestedFields, "Description", "Description: return a factual stock-media description only.");
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        // A comma goes after every field except the last, so the schema shown is valid JSON. For
        // example, two fields give one line ending in a comma and a final line without one.
        for (var index = 0; index < schemaFields.Count; index++)
        {
            var suffix = index < schemaFields.Count - 1 ? "," : string.Empty;
            builder.AppendLine($"{schemaFields[index]}{suffix}");
        }
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Return ONLY the requested fields in JSON. Omit already accepted fields.");
        builder.AppendLine("- Preserve already accepted facts and user-provided proper nouns.");
        builder.AppendLine("- Do not include Keywords in this repair response.");
        builder.AppendLine("- Do not contradict the provided facts JSON.");
        // The category list and the three-label rule are added only when those fields are
        // requested, which keeps the prompt short for single-field repairs.
        if (requestedFields.Contains("PrimaryCategoryCode"))
        {
            builder.AppendLine("- PrimaryCategoryCode: choose exactly one code from this list only:");
            builder.AppendLine("  ACE=Arts, Culture and Entertainment; CLJ=Crime, Law and Justice; DIS=Disaster and Accident; FIN=Economy, Business and Finance; EDU=Education; EVN=Environmental Issue; HTH=Health; HUM=Human Interest; LAB=Labour; LIF=Lifestyle and Leisure; POL=Politics; REL=Religion and Belief; SCI=Science and Technology; SOI=Social Issue; SPO=Sport.");
        }
        if (requestedFields.Contains("SupplementalCategories"))
        {
            builder.AppendLine("- SupplementalCategories: return the FULL final array of exactly 3 free-text labels.");
        }

        // Any attempt after the first gets this notice. maxAttempts is used only in the notice
        // text.
        if (attempt > 1)
        {
            builder.AppendLine();
            builder.AppendLine($"Previous repair response was still incomplete. Retry attempt: {attempt}/{maxAttempts}.");
            builder.AppendLine("Return STRICT JSON ONLY.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Asks for keywords beyond the existing list, using the facts as the source. It has no attempt
    /// parameters and no retry text, and it returns a schema with only Keywords.
    /// </summary>
    public string BuildKeywordTopUpPrompt(
        AttributionPromptSettings settings,
        string globalContext,
        AttributionVisionFacts facts,
        IReadOnlyList<string> existingKeywords,
        int missingCount)
    {
        // The requested count is clamped to 1..49. Zero or a negative number becomes 1, 60 becomes
        // 49, and 7 stays 7.
        var desiredMissingCount = Math.Clamp(missingCount, 1, 49);
        var builder = new StringBuilder();
        AppendGlobalContext(builder, globalContext);
        AppendUserContext(builder, settings);
        builder.AppendLine("You are continuing stock media metadata generation.");
        builder.AppendLine("Use ONLY the provided structured facts as the source of truth.");
        builder.AppendLine("Generate only ADDITIONAL keywords that are not already present in the existing list.");
        builder.AppendLine("Return VALID JSON ONLY.");
        builder.AppendLine("No markdown.");
        builder.AppendLine("No commentary.");
        builder.AppendLine("No explanation.");
        builder.AppendLine();
        builder.AppendLine($"Language: {NormalizeFreeText(settings.Language, "English")}");
        builder.AppendLine($"Style: {MapStyle(settings.Style)}");
        builder.AppendLine($"Tone: {MapTone(settings.Tone)}");
        builder.AppendLine($"Minimum requested additional keywords: {desiredMissingCount}");

        if (!string.IsNullOrWhiteSpace(settings.RequiredKeywords))
        {
            builder.AppendLine($"Required keywords: {settings.RequiredKeywords.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(settings.ExcludedKeywords))
        {
            builder.AppendLine($"Excluded keywords: {settings.ExcludedKeywords.Trim()}");
        }

        builder.AppendLine();
        builder.AppendLine("Facts JSON:");
        builder.AppendLine(JsonSerializer.Serialize(facts, PromptJsonOptions));
        builder.AppendLine();
        builder.AppendLine("Existing keywords to avoid duplicating:");
        // existingKeywords must be non-null. An empty list prints "(none)", and otherwise keywords
        // are joined with ", " exactly as given.
        builder.AppendLine(existingKeywords.Count == 0
            ? "(none)"
            : string.Join(", ", existingKeywords));
        builder.AppendLine();
        builder.AppendLine("Required schema:");
        builder.AppendLine("{");
        builder.AppendLine("  \"Keywords\": []");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Return ONLY additional keywords not already present in the existing list.");
        builder.AppendLine($"- Return at least {desiredMissingCount} additional keywords when they are supported by the image and facts.");
        builder.AppendLine("- Avoid duplicates, near-duplicates, keyword stuffing, hashtags, and promotional language.");
        builder.AppendLine("- Maximum 49 unique keywords overall.");

        if (settings.SingleWordKeywordsOnly)
        {
            builder.AppendLine("- Every returned keyword must be exactly one unique word.");
        }
        else
        {
            builder.AppendLine("- Keywords may be single words or short phrases.");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes the trimmed global context followed by a blank separator line. It writes nothing for
    /// null, empty or whitespace input, so prompts then start with the user context or the role
    /// line.
    /// </summary>
    private static void AppendGlobalContext(StringBuilder builder, string globalContext)
    {
        if (string.IsNullOrWhiteSpace(globalContext))
        {
            return;
        }

        builder.AppendLine(globalContext.Trim());
        builder.AppendLine();
    }

    /// <summary>
    /// Writes a "User-provided context" block only when at least one hint is non-blank. The
    /// capitalization and relevance instructions appear only with that block. PromptHint takes
    /// priority, and ContextHint is used only when PromptHint is blank, so at most one Prompt line
    /// is written.
    /// </summary>
    private static void AppendUserContext(StringBuilder builder, AttributionPromptSettings settings)
    {
        var placeHint = NormalizeOptionalContext(settings.PlaceHint);
        var objectHint = NormalizeOptionalContext(settings.ObjectHint);
        var promptHint = NormalizeOptionalContext(settings.PromptHint) ?? NormalizeOptionalContext(settings.ContextHint);

        if (placeHint == null && objectHint == null && promptHint == null)
        {
            return;
        }

        builder.AppendLine("User-provided context:");
        if (placeHint != null)
        {
            builder.AppendLine($"Place: {placeHint}");
        }

        if (objectHint != null)
        {
            builder.AppendLine($"Object: {objectHint}");
        }

        if (promptHint != null)
        {
            builder.AppendLine($"Prompt: {promptHint}");
        }

        builder.AppendLine();
        builder.AppendLine("Preserve exact capitalization of user-provided proper nouns.");
        builder.AppendLine("Use the supplied Place/Object hints when they are clearly relevant.");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes a field's instruction as a "- " bullet only when that key was requested. The set
    /// passed in already ignores case.
    /// </summary>
    private static void AppendRequestedRepairField(StringBuilder builder, HashSet<string> requestedFields, string fieldKey, string description)
    {
        if (!requestedFields.Contains(fieldKey))
        {
            return;
        }

        builder.AppendLine($"- {description}");
    }

    /// <summary>
    /// Turns blank hints into null so callers can test presence with a null check. Any other value
    /// comes back trimmed.
    /// </summary>
    private static string? NormalizeOptionalContext(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Used for Language: blank input becomes the fallback, and anything else is trimmed.
    /// </summary>
    private static string NormalizeFreeText(string? value, string fallback)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
    }

    /// <summary>
    /// Seo, Minimal and Creative map to their labels. Every other value, including any added later,
    /// prints as "Neutral".
    /// </summary>
    private static string MapStyle(AttributionPromptStyle style)
    {
        return style switch
        {
            AttributionPromptStyle.Seo => "SEO",
            AttributionPromptStyle.Minimal => "Minimal",
            AttributionPromptStyle.Creative => "Creative",
            _ => "Neutral",
        };
    }

    /// <summary>
    /// Commercial and Emotional map to their labels. Every other value prints as "Factual".
    /// </summary>
    private static string MapTone(AttributionPromptTone tone)
    {
        return tone switch
        {
            AttributionPromptTone.Commercial => "Commercial",
            AttributionPromptTone.Emotional => "Emotional",
            _ => "Factual",
        };
    }
}
