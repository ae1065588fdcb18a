/*
 * Repairs a metadata draft made of title, headline, description, categories, a primary category
 * code and keywords. It combines an already extracted draft with fields recovered from the raw
 * response text, sanitizes each value and rebuilds any value that comes out weak. Repair computes
 * the labeled fields and a plain-text source once, then runs BuildPass up to three times. The
 * first pass prefers the draft's values, the second rebuilds title and headline from description
 * sources, and the last ignores the draft and can fall back to the settings hints. ScoreConfidence
 * rates each pass, and a pass reaching 0.75 ends the search. The class keeps no state between
 * calls beyond its static read-only patterns and word sets.
 */
using System.Text;
using System.Text.RegularExpressions;
using SytaRio.Core.Models;

namespace SytaRio.Services;

internal static class AiMetadataSelfHealingSanitizer
{
    /// <summary>
    /// Finds a field label anywhere in the text, with optional quote marks around it and a
    /// following colon. The match covers the label, quotes, colon and trailing whitespace, so the
    /// text between two matches is the value of the first. Singleline and ignore-case options are
    /// inline, so both 'Title:' and '"keywords" :' match.
    /// </summary>
    private static readonly Regex LabelBlockRegex = new(
        @"(?is)[""'`]*\s*(?<label>title|headline|description|keywords|categories|primarycategorycode|primarycategory|supplementalcategories)\s*[""'`]*\s*:\s*",
        RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Collapses a run of one repeated punctuation mark to a single mark, so '!!' becomes '!' and
    /// '...' becomes '.'. Mixed runs such as '?!' are left alone.
    /// </summary>
    private static readonly Regex MultiPunctuationRegex = new(@"([,.;:!?])\1+", RegexOptions.Compiled);
    /// <summary>
    /// Removes whitespace before a punctuation mark, so 'apple ,' becomes 'apple,'.
    /// </summary>
    private static readonly Regex SpaceBeforePunctuationRegex = new(@"\s+([,.;:!?])", RegexOptions.Compiled);
    /// <summary>
    /// Matches a stretch between two punctuation marks, or a text edge, that contains a code fence.
    /// The leading mark is captured in group 1, so a replacement can keep it while dropping the
    /// rest of the stretch, closing mark included.
    /// </summary>
    private static readonly Regex FenceContaminatedSegmentRegex = new(
        @"(?is)(^|[,\.;:!?])[^,\.;:!?]*```[^,\.;:!?]*([,\.;:!?]|$)",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a clause of at least eight characters without a sentence-ending mark, repeated right
    /// after itself with only whitespace or one of , ; : - between. The lazy quantifier and the
    /// word boundaries make it find the shortest whole-word repeat first.
    /// </summary>
    private static readonly Regex DuplicateClauseRegex = new(
        @"(?i)\b(?<chunk>[^\.\!\?]{8,}?)\b(?:\s*[,;:-]\s*|\s+)\k<chunk>\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Whole-word phrases stripped from any text; their presence also marks a value as holding meta
    /// artifacts. The list includes ordinary words such as 'unique', 'exactly', 'likely' and
    /// 'formatting', so 'a unique vase' loses 'unique' in every sanitizer. Longer phrases come
    /// before their shorter forms, as 'expanded title' before 'expanded', so the alternation
    /// removes the whole phrase.
    /// </summary>
    private static readonly Regex PromptArtifactRegex = new(
        @"(?ix)
        \b(
            seo[\s-]*friendly|
            expanded\s+title|
            expanded|
            factual\s+description\s+only|
            factual\s+only|
            instruction|
            helper|
            formatting|
            validation|
            maybe|
            perhaps|
            likely|
            as\s+requested|
            return\s+valid\s+json\s+only|
            valid\s+json\s+only|
            no\s+markdown|
            no\s+commentary|
            no\s+explanation|
            no\s+duplicates|
            duplicates?|
            unique|
            exactly|
            should|
            must|
            need(?:ed)?|
            prompt|
            reasoning|
            chain\s+of\s+thought|
            generated\s+metadata|
            generation\s+process|
            stock\s+metadata\s+output
        )\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading 'prefix:' of up to 49 letters, spaces or hyphens after optional quotes.
    /// RemoveHelperPrefixes strips it only when LooksLikeHelperPrefix accepts the captured prefix,
    /// so ordinary text like 'Scene: beach' survives.
    /// </summary>
    private static readonly Regex HelperPrefixBeforeColonRegex = new(
        @"(?ix)^\s*(?:[""'`]+\s*)?(?<prefix>[a-z][a-z\s-]{0,48})\s*:\s*",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading JSON-style field label, optionally preceded by any run of '{', '[' or ','
    /// and wrapped in quotes, such as '[{"title": '. RemoveHelperPrefixes strips it without further
    /// checks.
    /// </summary>
    private static readonly Regex StructuredFieldPrefixRegex = new(
        @"(?ix)^\s*(?:[\{\[,]\s*)*(?:[""'`]+\s*)?(?<prefix>title|headline|description|keywords?|categories|category|primarycategorycode|primarycategory|supplementalcategories|json)\s*(?:[""'`]+\s*)?:\s*",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches either an opening code fence with optional 'json', or a field label plus colon at
    /// the start of the text or after whitespace, a bracket, a brace, a comma or an opening
    /// parenthesis. The preceding character is part of the match, so replacing the match with a
    /// space keeps the neighboring words apart.
    /// </summary>
    private static readonly Regex StructuredArtifactRegex = new(
        @"(?ix)
        (?:```(?:json)?)|
        (?:^|[\s\[{,(])
        [""'`]*\s*
        (title|headline|description|keywords?|categories|category|primarycategorycode|primarycategory|supplementalcategories|json)
        \s*[""'`]*\s*:\s*",
        RegexOptions.Compiled);
    private static readonly Regex QuoteCharRegex = new(@"[""'`]+", RegexOptions.Compiled);
    /// <summary>
    /// Words that mark a candidate as instruction text. A candidate containing any of them
    /// anywhere, such as 'return', 'only', 'json' or 'category', is dropped whole by
    /// NormalizeKeywordCandidate and rejected by IsValidCategoryCandidate.
    /// </summary>
    private static readonly Regex ConstraintKeywordRegex = new(
        @"(?ix)\b(
            need|needs|needed|must|should|exactly|unique|duplicate|duplicates|
            no\s+duplicates|return|only|valid|json|markdown|commentary|explanation|
            keyword|keywords|category|categories|format|formatting|schema|instruction|validation
        )\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Catches counts in instruction text. It matches a number of one to three digits followed
    /// later by a word like 'keywords' or 'exactly', or 'keywords' or 'categories' followed by such
    /// a number, or a lone number like '25'.
    /// </summary>
    private static readonly Regex NumericConstraintRegex = new(
        @"(?ix)
        (?:\b\d{1,3}\b.*\b(keywords?|categories?|unique|need|needs|needed|must|should|exactly)\b)|
        (?:\b(keywords?|categories?)\b.*\b\d{1,3}\b)|
        ^\s*\d{1,3}\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Any period, semicolon or colon disqualifies a category label.
    /// </summary>
    private static readonly Regex InvalidCategoryPunctuationRegex = new(@"[.;:]", RegexOptions.Compiled);
    /// <summary>
    /// Strips an opening narration such as 'This image shows ', 'The photo depicts ' or 'Output
    /// features '; the leading 'this' or 'the' is optional.
    /// </summary>
    private static readonly Regex LeadingGenerationPrefixRegex = new(
        @"(?ix)^\s*(?:this|the)?\s*(?:image|photo|picture|output|result)\s+(?:shows|depicts|contains|features)\s+",
        RegexOptions.Compiled);
    /// <summary>
    /// Braces, square brackets, double quotes and backticks. Apostrophes are not in the set, so
    /// contractions in the plain text survive.
    /// </summary>
    private static readonly Regex JsonNoiseRegex = new(@"[{}\[\]\""`]+", RegexOptions.Compiled);
    /// <summary>
    /// Bare field names matched as whole words, with or without a colon, so
    /// ExtractPlainDescriptionSource removes them even from ordinary prose.
    /// </summary>
    private static readonly Regex FieldNameNoiseRegex = new(
        @"(?ix)\b(title|headline|description|keywords?|categories|primarycategorycode|primarycategory|supplementalcategories)\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Splits after '.', '!' or '?' when whitespace follows. The lookbehind keeps the mark at the
    /// end of each sentence, so 'A dog. A cat.' splits into 'A dog.' and 'A cat.'.
    /// </summary>
    private static readonly Regex SentenceSplitRegex = new(@"(?<=[\.\!\?])\s+", RegexOptions.Compiled);
    /// <summary>
    /// A word starts with a letter or digit and may continue with apostrophes and hyphens, so
    /// "child's" and 'well-lit' are single tokens.
    /// </summary>
    private static readonly Regex WordRegex = new(@"[\p{L}\p{Nd}][\p{L}\p{Nd}'-]*", RegexOptions.Compiled);
    /// <summary>
    /// Anything other than letters, digits, whitespace and hyphens. Keyword normalization and
    /// free-text canonicalizing replace such runs with a space.
    /// </summary>
    private static readonly Regex NonKeywordCharsRegex = new(@"[^\p{L}\p{Nd}\s-]+", RegexOptions.Compiled);
    /// <summary>
    /// Last words that make a text look cut off. LooksTruncated compares the whole last
    /// space-separated token, so 'with.' with a period does not count.
    /// </summary>
    private static readonly HashSet<string> BrokenEndingConnectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "and", "with", "of", "in", "on", "amidst"
    };
    /// <summary>
    /// Rejected as a whole normalized candidate in TryAdd, and as a single token in
    /// IsMeaningfulKeywordToken, which also keeps these words out of two-word phrases. A two-word
    /// extracted keyword like 'stock photo' is checked only as a whole and passes.
    /// </summary>
    private static readonly HashSet<string> WeakKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "image", "photo", "picture", "stock", "metadata", "json", "title", "headline",
        "description", "keyword", "keywords", "category", "categories", "friendly",
        "expanded", "maybe", "result", "output", "content", "visual", "scene", "subject",
        "need", "needs", "must", "should", "unique", "duplicates", "duplicate", "exactly",
        "only", "valid", "format", "schema"
    };
    /// <summary>
    /// Function words dropped from keyword tokens and phrases. The two-letter ones also fail the
    /// three-letter minimum, so the set matters for words like 'from', 'with' and 'these'.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "amidst", "as", "at", "by", "for", "from", "in", "into", "of", "on", "or", "the", "to", "with",
        "this", "that", "these", "those", "is", "are", "was", "were"
    };
    /// <summary>
    /// Field names that mark a keyword as structured leftovers. LooksLikeStructuredKeywordArtifact
    /// flags a candidate whose first token is one of them, or that holds two or more of them.
    /// </summary>
    private static readonly HashSet<string> ArtifactTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "title", "headline", "description", "keyword", "keywords", "category", "categories", "primarycategory", "primarycategorycode", "supplementalcategories", "json"
    };

    /// <summary>
    /// The strategy label records the path taken. With parseStrategy 'Json' and structured output,
    /// the label is 'Json+Sanitized', then 'Json+Sanitized+SecondPass'. If both passes stay under
    /// 0.75, '+DeterministicFallback' is added to the label of whichever of the two scored higher.
    /// The fallback pass is returned whatever its score.
    /// </summary>
    public static AiMetadataRepairPassResult Repair(
        AttributionMetadataDraft? extractedDraft,
        string rawResponse,
        AttributionPromptSettings settings,
        string parseStrategy,
        bool parsedStructuredOutput)
    {
        // A null response becomes an empty string, for which label extraction and plain-text
        // recovery both give empty results.
        var raw = rawResponse?.Trim() ?? string.Empty;
        // Both recoveries run once and every pass shares them, so the passes differ only in which
        // sources they prefer.
        var labeledFields = ExtractLabeledFields(raw);
        var plainSource = ExtractPlainDescriptionSource(raw, labeledFields);

        var primaryPass = BuildPass(
            extractedDraft,
            labeledFields,
            plainSource,
            settings,
            parsedStructuredOutput ? $"{parseStrategy}+Sanitized" : $"{parseStrategy}+Recovered",
            aggressive: false,
            useFallback: false);
        // A primary pass scoring 0.75 or more is returned without running an aggressive pass.
        if (primaryPass.ConfidenceScore >= 0.75)
        {
            return primaryPass;
        }

        var aggressivePass = BuildPass(
            extractedDraft,
            labeledFields,
            plainSource,
            settings,
            $"{primaryPass.ParseStrategy}+SecondPass",
            aggressive: true,
            useFallback: false);
        // A tie goes to the aggressive pass.
        var candidate = aggressivePass.ConfidenceScore >= primaryPass.ConfidenceScore ? aggressivePass : primaryPass;
        if (candidate.ConfidenceScore >= 0.75)
        {
            return candidate;
        }

        // Last resort: the draft is passed as null, so every field comes from labels, the plain
        // source or settings hints. BuildGenericSource supplies a source when none survives
        // sanitizing.
        return BuildPass(
            null,
            labeledFields,
            plainSource,
            settings,
            $"{candidate.ParseStrategy}+DeterministicFallback",
            aggressive: true,
            useFallback: true);
    }

    /// <summary>
    /// In normal mode the current title, headline and description (draft value first, then labeled
    /// field) are kept when they pass the weakness checks. In aggressive mode title and headline
    /// are rebuilt, and the description comes only from the labeled description or the plain
    /// source. Keywords, categories and primary category still come from the draft. Categories are
    /// inferred from the repaired text, then the primary code, then keywords built with the final
    /// categories. Each rebuild or inferred value appends a message to RepairActions.
    /// </summary>
    private static AiMetadataRepairPassResult BuildPass(
        AttributionMetadataDraft? draft,
        IReadOnlyDictionary<string, string> labeledFields,
        string plainSource,
        AttributionPromptSettings settings,
        string parseStrategy,
        bool aggressive,
        bool useFallback)
    {
        var repairActions = new List<string>();
        var currentTitle = PreferField(draft?.Title, labeledFields, "title");
        var currentHeadline = PreferField(draft?.Headline, labeledFields, "headline");
        var currentDescription = PreferField(draft?.Description, labeledFields, "description");
        // A draft with a non-null keyword list is used as is, even when the list is empty. Only a
        // missing draft or list falls back to the labeled keywords field.
        var currentKeywords = draft?.Keywords?.ToList()
            ?? AttributionMetadataDraft.ParseKeywordText(GetFieldValue(labeledFields, "keywords")).ToList();
        // Draft category first, then a labeled code, then a labeled name; FirstNonEmpty trims the
        // winner.
        var currentPrimaryCategory = FirstNonEmpty(
            draft?.PrimaryCategory,
            GetFieldValue(labeledFields, "primarycategorycode"),
            GetFieldValue(labeledFields, "primarycategory"));
        // Draft categories come before labeled ones, and NormalizeCategories caps the merged list
        // at four.
        var currentCategories = MergeCategories(
            draft?.SupplementalCategories,
            AttributionMetadataDraft.ParseCategoryText(GetFieldValue(labeledFields, "categories")),
            AttributionMetadataDraft.ParseCategoryText(GetFieldValue(labeledFields, "supplementalcategories")));

        // Takes the first candidate that survives description sanitizing, in this order: the
        // current description (normal mode only), the labeled description, the plain-text source.
        var descriptionSource = FirstNonEmptySanitizedDescription(
            aggressive ? null : currentDescription,
            GetFieldValue(labeledFields, "description"),
            plainSource);

        // Only the fallback pass substitutes a hint here. Other passes may carry an empty source
        // into the builders, which then fall back to hints themselves.
        if (useFallback && string.IsNullOrWhiteSpace(descriptionSource))
        {
            descriptionSource = BuildGenericSource(settings);
        }

        // Sanitizing returns empty for truncated or artifact-laden text, which then counts as weak
        // and is rebuilt.
        var repairedTitle = SanitizeShortText(aggressive ? null : currentTitle);
        if (IsWeakTitle(repairedTitle))
        {
            repairedTitle = BuildTitle(descriptionSource, currentHeadline, settings);
            repairActions.Add("Rebuilt Title.");
        }
        else
        {
            // A kept title is cut to ten words without recording a repair action.
            repairedTitle = LimitWords(repairedTitle, 10);
        }

        // A kept headline longer than 16 words is trimmed and recorded; one of 16 words or fewer
        // passes through unchanged.
        var repairedHeadline = SanitizeShortText(aggressive ? null : currentHeadline);
        if (IsWeakHeadline(repairedHeadline))
        {
            repairedHeadline = BuildHeadline(repairedTitle, descriptionSource, settings);
            repairActions.Add("Rebuilt Headline.");
        }
        else if (WordCount(repairedHeadline) > 16)
        {
            repairedHeadline = LimitWords(repairedHeadline, 16);
            repairActions.Add("Trimmed Headline.");
        }

        var repairedDescription = SanitizeDescriptionText(aggressive ? descriptionSource : FirstNonEmpty(currentDescription, descriptionSource));
        if (IsWeakDescription(repairedDescription))
        {
            repairedDescription = BuildDescription(repairedTitle, repairedHeadline, descriptionSource, settings);
            repairActions.Add("Rebuilt Description.");
        }

        if (string.IsNullOrWhiteSpace(repairedDescription))
        {
            repairedDescription = BuildDescription(repairedTitle, repairedHeadline, descriptionSource, settings);
        }

        // Categories are inferred from the repaired fields, not the raw ones, so rebuilt text
        // drives them.
        var resolvedCategories = InferCategoryLabels(repairedTitle, repairedHeadline, repairedDescription, currentCategories, settings);
        // A primary code is inferred only when the current one normalizes to empty.
        var normalizedPrimaryCode = AttributionPrimaryCategoryCatalog.NormalizeCode(currentPrimaryCategory);
        if (string.IsNullOrWhiteSpace(normalizedPrimaryCode))
        {
            normalizedPrimaryCode = InferPrimaryCategoryCode(repairedTitle, repairedHeadline, repairedDescription, resolvedCategories);
            if (!string.IsNullOrWhiteSpace(normalizedPrimaryCode))
            {
                repairActions.Add("Inferred Primary Category.");
            }
        }

        // Existing categories go first, then inferred ones. The list is normalized up to six,
        // filtered, and at most three are kept.
        IReadOnlyList<string> supplementalCategories = FilterCategoryCandidates(AttributionMetadataDraft.NormalizeCategories(
                currentCategories.Concat(resolvedCategories),
                maxCount: 6))
            .Take(3)
            .ToArray();
        if (supplementalCategories.Count == 0)
        {
            supplementalCategories = AttributionMetadataDraft.NormalizeCategories(new[] { "lifestyle" }, maxCount: 3);
            repairActions.Add("Added fallback category label.");
        }

        var keywords = BuildKeywords(
            currentKeywords,
            repairedTitle,
            repairedHeadline,
            repairedDescription,
            supplementalCategories,
            settings);
        // The action is recorded whenever the count changes, whether rejected draft keywords were
        // dropped or new ones added. A rebuilt list with the same count is not reported.
        if (keywords.Count > 0 && keywords.Count != currentKeywords.Count)
        {
            repairActions.Add("Rebuilt Keywords.");
        }

        var repairedDraft = new AttributionMetadataDraft
        {
            Title = repairedTitle,
            Headline = repairedHeadline,
            Description = repairedDescription,
            PrimaryCategory = normalizedPrimaryCode,
            SupplementalCategories = supplementalCategories,
            Keywords = keywords
        };

        var confidenceScore = ScoreConfidence(repairedDraft, settings);
        return new AiMetadataRepairPassResult
        {
            Draft = repairedDraft,
            ParseStrategy = parseStrategy,
            ConfidenceScore = confidenceScore,
            UsedFallbackRepair = useFallback,
            RepairActions = repairActions
        };
    }

    /// <summary>
    /// Each value runs from the end of one label match to the start of the next label or to the end
    /// of the text. Values are therefore raw slices that may still carry quotes, commas or braces
    /// for the sanitizers to remove. Keys are the label's letters and digits in lower case, and a
    /// label seen twice keeps its last non-empty value.
    /// </summary>
    private static Dictionary<string, string> ExtractLabeledFields(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        var matches = LabelBlockRegex.Matches(raw);
        for (var i = 0; i < matches.Count; i++)
        {
            var canonicalLabel = CanonicalizeLabel(matches[i].Groups["label"].Value);
            var valueStart = matches[i].Index + matches[i].Length;
            var valueEnd = i < matches.Count - 1 ? matches[i + 1].Index : raw.Length;
            // Two labels with nothing between them give an empty slice, which is skipped.
            if (valueEnd <= valueStart)
            {
                continue;
            }

            var value = raw[valueStart..valueEnd].Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                result[canonicalLabel] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Turns the whole response into prose and sanitizes it as a description. Example: '{"title":
    /// "Red apple on a wooden table"}' loses the label, then braces and quotes become spaces.
    /// Normalizing gives 'Red apple on a wooden table', and sanitizing adds the final period.
    /// </summary>
    private static string ExtractPlainDescriptionSource(string raw, IReadOnlyDictionary<string, string> labeledFields)
    {
        var working = raw ?? string.Empty;
        if (labeledFields.Count > 0)
        {
            working = LabelBlockRegex.Replace(working, " ");
        }

        working = JsonNoiseRegex.Replace(working, " ");
        working = FieldNameNoiseRegex.Replace(working, " ");
        // These are the two-character sequences backslash plus r and backslash plus n, left in
        // text that was never JSON-decoded. Real line breaks are handled in NormalizeBasicText.
        working = working.Replace("\\r", " ", StringComparison.Ordinal).Replace("\\n", " ", StringComparison.Ordinal);
        working = NormalizeBasicText(working);
        return SanitizeDescriptionText(working);
    }

    /// <summary>
    /// The draft value wins over the labeled one whenever it has any non-space text.
    /// </summary>
    private static string PreferField(string? currentValue, IReadOnlyDictionary<string, string> labeledFields, string key)
    {
        return FirstNonEmpty(currentValue, GetFieldValue(labeledFields, key));
    }

    private static string GetFieldValue(IReadOnlyDictionary<string, string> labeledFields, string key)
    {
        return labeledFields.TryGetValue(key, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// Returns the sanitized form of the first value that does not sanitize to empty; values that
    /// do are skipped, not returned raw.
    /// </summary>
    private static string FirstNonEmptySanitizedDescription(params string?[] values)
    {
        foreach (var value in values)
        {
            var sanitized = SanitizeDescriptionText(value);
            if (!string.IsNullOrWhiteSpace(sanitized))
            {
                return sanitized;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Null sources count as empty, and order is kept: draft categories, then labeled categories,
    /// then labeled supplemental categories.
    /// </summary>
    private static IReadOnlyList<string> MergeCategories(
        IEnumerable<string>? first,
        IEnumerable<string>? second,
        IEnumerable<string>? third)
    {
        return AttributionMetadataDraft.NormalizeCategories(
            (first ?? Array.Empty<string>()).Concat(second ?? Array.Empty<string>()).Concat(third ?? Array.Empty<string>()),
            maxCount: 4);
    }

    /// <summary>
    /// Takes the first sentence of the best source, strips narration and artifacts, and switches to
    /// a hint or a fixed phrase when fewer than three words remain. It then limits the result to
    /// ten words with a capital first letter. Example: description 'A girl reads a book. She
    /// smiles.' gives 'A girl reads a book.'.
    /// </summary>
    private static string BuildTitle(string description, string fallbackHeadline, AttributionPromptSettings settings)
    {
        var source = FirstSentence(FirstNonEmpty(description, fallbackHeadline, settings.ObjectHint, settings.PlaceHint, settings.PromptHint));
        source = RemoveLeadingNarration(source);
        source = SanitizeShortText(source);
        if (WordCount(source) < 3)
        {
            // The hint order here (object, prompt, place) differs from the source order above.
            source = SanitizeShortText(FirstNonEmpty(settings.ObjectHint, settings.PromptHint, settings.PlaceHint, "Commercial lifestyle scene"));
        }

        return EnsureSentenceCase(LimitWords(source, 10));
    }

    /// <summary>
    /// Same approach as BuildTitle, with a 16-word limit and the order description, title, hints.
    /// Short results get the place or prompt hint appended to the title, and finally the title
    /// itself is used. Example: title 'Red apple', place hint 'Paris' and no description give 'Red
    /// apple Paris'.
    /// </summary>
    private static string BuildHeadline(string title, string description, AttributionPromptSettings settings)
    {
        var source = FirstSentence(FirstNonEmpty(description, title, settings.PromptHint, settings.ObjectHint));
        source = RemoveLeadingNarration(source);
        source = SanitizeShortText(source);
        if (WordCount(source) < 3)
        {
            // Title and hint are joined before sanitizing, so the pair is checked for truncation
            // and artifacts as one text.
            source = SanitizeShortText(title + " " + FirstNonEmpty(settings.PlaceHint, settings.PromptHint));
        }

        if (WordCount(source) < 3)
        {
            source = title;
        }

        return EnsureSentenceCase(LimitWords(source, 16));
    }

    /// <summary>
    /// Keeps at most the first two sanitized source sentences that differ from the title and
    /// headline, ignoring case and punctuation, each capitalized and closed with a mark. With no
    /// usable sentence it writes one fallback sentence, adding ' in &lt;place&gt;' when the place
    /// hint is not already contained. Example: title 'Red apple on table' and place 'Paris' give
    /// 'Red apple on table in Paris.'.
    /// </summary>
    private static string BuildDescription(string title, string headline, string descriptionSource, AttributionPromptSettings settings)
    {
        var sentences = ExtractSentences(descriptionSource)
            .Select(SanitizeDescriptionText)
            .Where(sentence => !string.IsNullOrWhiteSpace(sentence))
            .Where(sentence => !EqualsCanonical(sentence, title))
            .Where(sentence => !EqualsCanonical(sentence, headline))
            .ToList();

        if (sentences.Count == 0)
        {
            var fallbackSubject = FirstNonEmpty(title, headline, settings.ObjectHint, settings.PromptHint, "Commercial lifestyle scene");
            var place = SanitizeShortText(settings.PlaceHint);
            if (!string.IsNullOrWhiteSpace(place) && !fallbackSubject.Contains(place, StringComparison.OrdinalIgnoreCase))
            {
                return EnsureSentenceCase(fallbackSubject + " in " + place + ".");
            }

            return EnsureSentenceCase(fallbackSubject + ".");
        }

        var assembled = new StringBuilder();
        assembled.Append(EnsureSentenceCase(sentences[0]));
        if (assembled[^1] is not '.' and not '!' and not '?')
        {
            assembled.Append('.');
        }

        if (sentences.Count > 1)
        {
            var secondSentence = EnsureSentenceCase(sentences[1]);
            if (!EqualsCanonical(secondSentence, sentences[0]))
            {
                assembled.Append(' ');
                assembled.Append(secondSentence);
                if (assembled[^1] is not '.' and not '!' and not '?')
                {
                    assembled.Append('.');
                }
            }
        }

        var result = assembled.ToString();
        // The joined text is sanitized again, so the method returns empty if the result looks
        // truncated or carries artifacts.
        return SanitizeDescriptionText(result);
    }

    /// <summary>
    /// Starts from the existing categories, then appends a label for each rule whose signal appears
    /// as a plain substring, in rule order, keeping the first four. Substring matching means 'man'
    /// fires on 'woman' and 'city' on 'electricity'. Example: 'Woman cooking in a kitchen' with
    /// empty hints yields people, home and food.
    /// </summary>
    private static IReadOnlyList<string> InferCategoryLabels(
        string title,
        string headline,
        string description,
        IReadOnlyList<string> existingCategories,
        AttributionPromptSettings settings)
    {
        var categories = new List<string>();
        foreach (var category in existingCategories)
        {
            AppendUnique(categories, SanitizeCategoryLabel(category));
        }

        // The hints join the searched text, so a place hint like 'beach' adds 'travel'.
        var haystack = $"{title} {headline} {description} {settings.ObjectHint} {settings.PlaceHint}".ToLowerInvariant();
        AddCategoryIf(haystack, categories, "children", "child", "children", "kid", "kids", "baby", "toddler", "schoolgirl", "schoolboy");
        AddCategoryIf(haystack, categories, "people", "person", "people", "portrait", "family", "woman", "man", "couple");
        AddCategoryIf(haystack, categories, "home", "home", "interior", "kitchen", "living room", "bedroom", "apartment");
        AddCategoryIf(haystack, categories, "health", "health", "medical", "doctor", "wellness", "fitness", "clinic", "therapy");
        AddCategoryIf(haystack, categories, "nature", "nature", "forest", "flower", "outdoor", "landscape", "animal", "wildlife", "garden");
        AddCategoryIf(haystack, categories, "food", "food", "meal", "bread", "fruit", "vegetable", "dessert", "cooking", "kitchen");
        AddCategoryIf(haystack, categories, "business", "business", "office", "corporate", "startup", "meeting", "finance", "laptop");
        AddCategoryIf(haystack, categories, "education", "education", "student", "school", "classroom", "teacher", "learning");
        AddCategoryIf(haystack, categories, "technology", "technology", "computer", "digital", "device", "robot", "software", "electronics");
        AddCategoryIf(haystack, categories, "travel", "travel", "tourism", "vacation", "city", "beach", "hotel", "destination");
        AddCategoryIf(haystack, categories, "sport", "sport", "athlete", "soccer", "football", "runner", "training");
        AddCategoryIf(haystack, categories, "lifestyle", "lifestyle", "leisure", "daily", "casual", "relaxing", "home", "family");

        // Reached only when no existing category survived sanitizing and no rule fired.
        if (categories.Count == 0)
        {
            AppendUnique(categories, "lifestyle");
        }

        return categories.Take(4).ToArray();
    }

    /// <summary>
    /// Checks the groups in a fixed order and returns the code of the first group with a whole-word
    /// hit, or 'LIF' when none match. Order decides overlaps: 'doctor in an office meeting' gives
    /// 'HTH' although business words are present. Category labels are searched too, so an inferred
    /// 'children' or 'people' label leads to 'HUM' when no earlier group matches.
    /// </summary>
    private static string InferPrimaryCategoryCode(
        string title,
        string headline,
        string description,
        IReadOnlyList<string> categories)
    {
        var haystack = $"{title} {headline} {description} {string.Join(" ", categories)}".ToLowerInvariant();

        if (ContainsAny(haystack, "doctor", "medical", "health", "wellness", "fitness", "therapy", "clinic"))
        {
            return "HTH";
        }

        if (ContainsAny(haystack, "business", "finance", "office", "corporate", "startup", "meeting"))
        {
            return "FIN";
        }

        if (ContainsAny(haystack, "education", "student", "school", "teacher", "classroom"))
        {
            return "EDU";
        }

        if (ContainsAny(haystack, "science", "technology", "digital", "software", "robot", "electronics"))
        {
            return "SCI";
        }

        if (ContainsAny(haystack, "sport", "athlete", "training", "soccer", "football", "runner"))
        {
            return "SPO";
        }

        if (ContainsAny(haystack, "forest", "wildlife", "landscape", "environment", "nature"))
        {
            return "EVN";
        }

        if (ContainsAny(haystack, "music", "art", "festival", "cinema", "concert"))
        {
            return "ACE";
        }

        if (ContainsAny(haystack, "church", "religion", "prayer", "belief"))
        {
            return "REL";
        }

        if (ContainsAny(haystack, "police", "court", "law", "crime", "prison"))
        {
            return "CLJ";
        }

        if (ContainsAny(haystack, "fire", "flood", "earthquake", "disaster", "accident"))
        {
            return "DIS";
        }

        if (ContainsAny(haystack, "election", "government", "politics", "parliament"))
        {
            return "POL";
        }

        if (ContainsAny(haystack, "labour", "worker", "factory", "construction", "employment"))
        {
            return "LAB";
        }

        if (ContainsAny(haystack, "social", "community", "poverty", "charity", "homeless"))
        {
            return "SOI";
        }

        if (ContainsAny(haystack, "children", "family", "portrait", "emotion", "people"))
        {
            return "HUM";
        }

        return "LIF";
    }

    /// <summary>
    /// Collects candidates in priority order. Extracted keywords come first, then category labels,
    /// the place and object hints, two-word phrases, single words, and the fallback expansion only
    /// when still short. Sources before the fallback are not capped, so the final Take trims the
    /// list: 50 accepted extracted keywords with a target of 40 keep the first 40.
    /// </summary>
    private static IReadOnlyList<string> BuildKeywords(
        IReadOnlyList<string> extractedKeywords,
        string title,
        string headline,
        string description,
        IReadOnlyList<string> categories,
        AttributionPromptSettings settings)
    {
        // The target always ends between 25 and 40: a setting of 10 becomes 25, 30 stays 30, and
        // 60 becomes 40.
        var target = Math.Clamp(settings.EffectiveKeywordsCount, 5, 40);
        target = Math.Clamp(Math.Max(target, 25), 25, 40);

        var ordered = new List<string>(target);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Rejections are silent. The seen set holds normalized forms, so 'Beach' and 'beach!' both
        // become 'beach' and count once.
        void TryAdd(string? candidate)
        {
            var normalized = NormalizeKeywordCandidate(candidate);
            if (string.IsNullOrWhiteSpace(normalized) || WeakKeywords.Contains(normalized))
            {
                return;
            }

            if (seen.Add(normalized))
            {
                ordered.Add(normalized);
            }
        }

        foreach (var keyword in extractedKeywords)
        {
            TryAdd(keyword);
        }

        foreach (var category in categories)
        {
            TryAdd(category);
        }

        TryAdd(settings.PlaceHint);
        TryAdd(settings.ObjectHint);

        foreach (var phrase in ExtractKeywordPhrases(title))
        {
            TryAdd(phrase);
        }

        foreach (var phrase in ExtractKeywordPhrases(headline))
        {
            TryAdd(phrase);
        }

        foreach (var phrase in ExtractKeywordPhrases(description))
        {
            TryAdd(phrase);
        }

        foreach (var token in ExtractKeywordTokens(title))
        {
            TryAdd(token);
        }

        foreach (var token in ExtractKeywordTokens(headline))
        {
            TryAdd(token);
        }

        foreach (var token in ExtractKeywordTokens(description))
        {
            TryAdd(token);
        }

        // The expansion is lazy and stops as soon as the target is reached.
        if (ordered.Count < target)
        {
            foreach (var fallback in BuildFallbackKeywordExpansion(categories, title, headline, description))
            {
                TryAdd(fallback);
                if (ordered.Count >= target)
                {
                    break;
                }
            }
        }

        return ordered.Take(target).ToArray();
    }

    /// <summary>
    /// Yields each category and the category plus ' concept', then every space-separated word of
    /// title, headline and description with its punctuation. TryAdd applies only its own checks to
    /// these, not the stop-word and length rules of IsMeaningfulKeywordToken.
    /// </summary>
    private static IEnumerable<string> BuildFallbackKeywordExpansion(
        IReadOnlyList<string> categories,
        string title,
        string headline,
        string description)
    {
        foreach (var category in categories)
        {
            yield return category;
            yield return category + " concept";
        }

        foreach (var sentence in ExtractSentences($"{title}. {headline}. {description}"))
        {
            foreach (var token in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Pairs each meaningful word with the next meaningful word after stop and weak words are
    /// filtered out, so pairs can span dropped words. Example: 'Red apple on the table' gives 'Red
    /// apple' and 'apple table'. Phrases over 40 characters are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractKeywordPhrases(string? text)
    {
        var sanitized = SanitizeDescriptionText(text);
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            yield break;
        }

        var words = WordRegex.Matches(sanitized)
            .Select(match => match.Value)
            .Where(IsMeaningfulKeywordToken)
            .ToArray();

        for (var index = 0; index < words.Length - 1; index++)
        {
            var phrase = $"{words[index]} {words[index + 1]}";
            if (phrase.Length <= 40)
            {
                yield return phrase;
            }
        }
    }

    /// <summary>
    /// Yields the meaningful words of the sanitized text in order, duplicates included; callers
    /// deduplicate them.
    /// </summary>
    private static IEnumerable<string> ExtractKeywordTokens(string? text)
    {
        foreach (Match match in WordRegex.Matches(SanitizeDescriptionText(text)))
        {
            var token = match.Value;
            if (IsMeaningfulKeywordToken(token))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Returns a lower-case keyword of at most four words, or empty when rejected. The raw check is
    /// needed because braces and 'title:' labels vanish once punctuation becomes spaces; the check
    /// after normalizing covers the cleaned form. Example: 'Sunset, beach!' becomes 'sunset beach'.
    /// </summary>
    private static string NormalizeKeywordCandidate(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        if (LooksLikeInstructionKeyword(candidate) || LooksLikeStructuredKeywordArtifact(candidate))
        {
            return string.Empty;
        }

        var normalized = SanitizeShortText(candidate).ToLowerInvariant();
        normalized = NonKeywordCharsRegex.Replace(normalized, " ");
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (LooksLikeInstructionKeyword(normalized) || LooksLikeStructuredKeywordArtifact(normalized))
        {
            return string.Empty;
        }

        // Five or more words are treated as a sentence, not a keyword.
        if (WordCount(normalized) > 4)
        {
            return string.Empty;
        }

        return normalized;
    }

    /// <summary>
    /// Any brace or bracket anywhere is enough to reject a candidate. Example: 'title apple' fails
    /// on its first token, and 'fresh json keywords' fails on holding two artifact tokens.
    /// </summary>
    private static bool LooksLikeStructuredKeywordArtifact(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (StructuredArtifactRegex.IsMatch(value) || value.Contains('{') || value.Contains('}') || value.Contains('[') || value.Contains(']'))
        {
            return true;
        }

        var normalized = NonKeywordCharsRegex.Replace(value.ToLowerInvariant(), " ");
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        if (ArtifactTokens.Contains(tokens[0]))
        {
            return true;
        }

        return tokens.Count(token => ArtifactTokens.Contains(token)) >= 2;
    }

    /// <summary>
    /// Three letters is the minimum, so 'red' counts and 'go' does not.
    /// </summary>
    private static bool IsMeaningfulKeywordToken(string token)
    {
        return token.Length >= 3
            && !StopWords.Contains(token)
            && !WeakKeywords.Contains(token);
    }

    /// <summary>
    /// Weights come from present fields (title 0.18, headline 0.18, description 0.22, any category
    /// 0.10), up to 0.18 for keyword count, and quality and alignment bonuses. Penalties follow,
    /// then the score is clamped to 0..1, and a flawless draft reaches 1.12 before clamping.
    /// Example: all parts present and clean with 10 of 20 keywords and no alignment gives 0.68 +
    /// 0.09 + 0.20 = 0.97.
    /// </summary>
    private static double ScoreConfidence(AttributionMetadataDraft draft, AttributionPromptSettings settings)
    {
        var score = 0d;

        if (!string.IsNullOrWhiteSpace(draft.Title))
        {
            score += 0.18;
        }

        if (!string.IsNullOrWhiteSpace(draft.Headline))
        {
            score += 0.18;
        }

        if (!string.IsNullOrWhiteSpace(draft.Description))
        {
            score += 0.22;
        }

        if (!string.IsNullOrWhiteSpace(draft.PrimaryCategory) || draft.SupplementalCategories.Count > 0)
        {
            score += 0.10;
        }

        // The keyword target lies between 8 and 20, so 20 or more keywords always earn the full
        // 0.18.
        var keywordTarget = Math.Max(8, Math.Min(settings.EffectiveKeywordsCount, 20));
        var keywordRatio = keywordTarget <= 0 ? 0 : Math.Min(1d, (double)draft.Keywords.Count / keywordTarget);
        score += 0.18 * keywordRatio;

        if (WordCount(draft.Title) >= 3 && !LooksTruncated(draft.Title) && !ContainsMetaArtifacts(draft.Title))
        {
            score += 0.06;
        }

        if (WordCount(draft.Headline) >= 3 && !LooksTruncated(draft.Headline) && !ContainsMetaArtifacts(draft.Headline))
        {
            score += 0.06;
        }

        if (WordCount(draft.Description) >= 8 && !LooksTruncated(draft.Description) && !ContainsMetaArtifacts(draft.Description))
        {
            score += 0.08;
        }

        if (HasSemanticAlignment(draft))
        {
            score += 0.06;
        }

        // An artifact in any field costs 0.18 on top of losing that field's quality bonus.
        if (ContainsMetaArtifacts(draft.Title) || ContainsMetaArtifacts(draft.Headline) || ContainsMetaArtifacts(draft.Description))
        {
            score -= 0.18;
        }

        if (LooksTruncated(draft.Title) || LooksTruncated(draft.Headline) || LooksTruncated(draft.Description))
        {
            score -= 0.12;
        }

        if (EqualsCanonical(draft.Title, draft.Headline))
        {
            score -= 0.06;
        }

        return Math.Clamp(score, 0, 1);
    }

    /// <summary>
    /// True when one of the first four title words, or one of the first six headline words, also
    /// appears anywhere in the description, ignoring case. Stop and weak words are removed before
    /// counting.
    /// </summary>
    private static bool HasSemanticAlignment(AttributionMetadataDraft draft)
    {
        var titleTokens = ExtractKeywordTokens(draft.Title).Take(4).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var headlineTokens = ExtractKeywordTokens(draft.Headline).Take(6).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var descriptionTokens = ExtractKeywordTokens(draft.Description).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return titleTokens.Overlaps(descriptionTokens) || headlineTokens.Overlaps(descriptionTokens);
    }

    /// <summary>
    /// An empty value is always weak, since LooksTruncated treats empty text as truncated.
    /// </summary>
    private static bool IsWeakTitle(string value)
    {
        return WordCount(value) < 3 || ContainsMetaArtifacts(value) || LooksTruncated(value);
    }

    private static bool IsWeakHeadline(string value)
    {
        return WordCount(value) < 3 || ContainsMetaArtifacts(value) || LooksTruncated(value);
    }

    private static bool IsWeakDescription(string value)
    {
        return WordCount(value) < 6 || ContainsMetaArtifacts(value) || LooksTruncated(value);
    }

    /// <summary>
    /// Example: 'Girl playing with' and 'Red apple,' both look truncated. 'Girl playing with.' does
    /// not, because its last token includes the period.
    /// </summary>
    private static bool LooksTruncated(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var trimmed = value.Trim();
        if (HasDanglingQuotes(trimmed))
        {
            return true;
        }

        if (trimmed.EndsWith(",", StringComparison.Ordinal)
            || trimmed.EndsWith(":", StringComparison.Ordinal)
            || trimmed.EndsWith(";", StringComparison.Ordinal)
            || trimmed.EndsWith("-", StringComparison.Ordinal))
        {
            return true;
        }

        var lastWord = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return !string.IsNullOrWhiteSpace(lastWord) && BrokenEndingConnectors.Contains(lastWord);
    }

    /// <summary>
    /// Besides the two patterns, plain substring checks catch 'reasoning', 'generated' even inside
    /// longer words such as 'regenerated', and any code fence.
    /// </summary>
    private static bool ContainsMetaArtifacts(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return PromptArtifactRegex.IsMatch(value)
            || StructuredArtifactRegex.IsMatch(value)
            || value.Contains("reasoning", StringComparison.OrdinalIgnoreCase)
            || value.Contains("generated", StringComparison.OrdinalIgnoreCase)
            || value.Contains("```", StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefix removal must come before artifact stripping. For 'Expanded title: Red apple',
    /// stripping first would leave ': Red apple', which the prefix pattern no longer matches. A
    /// result that still looks truncated or holds an artifact is discarded as empty rather than
    /// returned partly clean.
    /// </summary>
    private static string SanitizeShortText(string? value)
    {
        var sanitized = NormalizeBasicText(value);
        sanitized = RemoveHelperPrefixes(sanitized);
        sanitized = StripMetaArtifacts(sanitized);
        sanitized = RemoveLeadingNarration(sanitized);
        sanitized = FixDanglingQuotes(sanitized);
        sanitized = LimitRepeatedClauses(sanitized);
        sanitized = TrimOuterQuotes(sanitized);

        if (LooksTruncated(sanitized) || ContainsMetaArtifacts(sanitized))
        {
            return string.Empty;
        }

        return sanitized;
    }

    /// <summary>
    /// Like SanitizeShortText, with sentence deduplication before clause limiting and a closing
    /// mark added when missing. Example: 'This image shows a dog running. a dog running!' becomes
    /// 'a dog running.'; no capitalization happens here.
    /// </summary>
    private static string SanitizeDescriptionText(string? value)
    {
        var sanitized = NormalizeBasicText(value);
        sanitized = RemoveHelperPrefixes(sanitized);
        sanitized = StripMetaArtifacts(sanitized);
        sanitized = RemoveLeadingNarration(sanitized);
        sanitized = FixDanglingQuotes(sanitized);
        sanitized = RemoveRepeatedSentences(sanitized);
        sanitized = LimitRepeatedClauses(sanitized);
        sanitized = NormalizeSentencePunctuation(sanitized);
        sanitized = TrimOuterQuotes(sanitized);

        if (LooksTruncated(sanitized) || ContainsMetaArtifacts(sanitized))
        {
            return string.Empty;
        }

        return sanitized;
    }

    /// <summary>
    /// Example: 'Wow !!  great' becomes 'Wow! great' after whitespace, repeated-mark and
    /// space-before-mark normalization.
    /// </summary>
    private static string NormalizeBasicText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Literal CR and LF become spaces, and backslash-escaped quotes become plain quotes,
        // before fences are handled.
        var normalized = value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\\\"", "\"", StringComparison.Ordinal);

        // Whole fence-bearing segments go first, then leftover fences are blanked. Example: 'Red
        // apple. ```json x, green leaf.' becomes 'Red apple. green leaf.'.
        normalized = RemoveFenceContaminatedSegments(normalized);
        normalized = normalized
            .Replace("```json", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("```", " ", StringComparison.Ordinal);
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();
        normalized = MultiPunctuationRegex.Replace(normalized, "$1");
        normalized = SpaceBeforePunctuationRegex.Replace(normalized, "$1");
        return normalized.Trim();
    }

    /// <summary>
    /// Labels are removed both by pattern and as the five literal 'Name:' forms anywhere in the
    /// text, and the leftover gaps collapse to single spaces.
    /// </summary>
    private static string StripMetaArtifacts(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = PromptArtifactRegex.Replace(value, " ");
        sanitized = RemoveFenceContaminatedSegments(sanitized);
        sanitized = StructuredArtifactRegex.Replace(sanitized, " ");
        sanitized = sanitized
            .Replace("Title:", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("Headline:", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("Description:", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("Keywords:", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("Categories:", " ", StringComparison.OrdinalIgnoreCase);
        return WhitespaceRegex.Replace(sanitized, " ").Trim();
    }

    /// <summary>
    /// The loop peels stacked prefixes, so 'Title: Expanded title: Red apple' becomes 'Red apple'.
    /// Example: '[{"title": "Red apple"' becomes 'Red apple"'. The loop ends when neither pattern
    /// matches or the colon prefix is not a helper prefix.
    /// </summary>
    private static string RemoveHelperPrefixes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var current = value.Trim();
        while (true)
        {
            var structuredMatch = StructuredFieldPrefixRegex.Match(current);
            if (structuredMatch.Success)
            {
                current = current[structuredMatch.Length..].TrimStart();
                continue;
            }

            var match = HelperPrefixBeforeColonRegex.Match(current);
            if (!match.Success)
            {
                break;
            }

            var prefix = match.Groups["prefix"].Value.Trim();
            if (!LooksLikeHelperPrefix(prefix))
            {
                break;
            }

            current = current[match.Length..].TrimStart();
        }

        // Only leading quotes are trimmed here; an unmatched trailing quote is left for
        // FixDanglingQuotes.
        return current.TrimStart('"', '\'', '`').TrimStart();
    }

    /// <summary>
    /// Input without a fence comes back unchanged. Any fence left after the segment pass is
    /// replaced with a space, so the result never contains a fence.
    /// </summary>
    private static string RemoveFenceContaminatedSegments(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !value.Contains("```", StringComparison.Ordinal))
        {
            return value;
        }

        var segmentCleaned = FenceContaminatedSegmentRegex.Replace(value, match => match.Groups[1].Value);
        if (!segmentCleaned.Contains("```", StringComparison.Ordinal))
        {
            return segmentCleaned;
        }

        return segmentCleaned
            .Replace("```json", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("```", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// The pattern strips only at the start, but the literal phrases below are removed anywhere: 'A
    /// cat. Photo of a dog' becomes 'A cat. a dog'.
    /// </summary>
    private static string RemoveLeadingNarration(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = LeadingGenerationPrefixRegex.Replace(value, string.Empty);
        sanitized = sanitized
            .Replace("This image shows ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("The image shows ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("This photo shows ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Image of ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Photo of ", string.Empty, StringComparison.OrdinalIgnoreCase);
        return WhitespaceRegex.Replace(sanitized, " ").Trim();
    }

    /// <summary>
    /// Keeps the first of any sentences that match after lower-casing and stripping punctuation,
    /// and joins the kept ones with single spaces. Sentences made of punctuation alone are dropped
    /// as well.
    /// </summary>
    private static string RemoveRepeatedSentences(string value)
    {
        var sentences = ExtractSentences(value)
            .Select(sentence => sentence.Trim())
            .Where(sentence => !string.IsNullOrWhiteSpace(sentence))
            .ToList();
        if (sentences.Count == 0)
        {
            return string.Empty;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduped = new List<string>(sentences.Count);
        foreach (var sentence in sentences)
        {
            var canonical = CanonicalizeFreeText(sentence);
            if (string.IsNullOrWhiteSpace(canonical) || !seen.Add(canonical))
            {
                continue;
            }

            deduped.Add(sentence);
        }

        return string.Join(" ", deduped);
    }

    /// <summary>
    /// Repeats the replacement until nothing changes, because one pass collapses only adjacent
    /// pairs. 'sunny beach, sunny beach, sunny beach' becomes 'sunny beach, sunny beach' and then
    /// 'sunny beach'. Each replacement shortens the text, so the loop ends.
    /// </summary>
    private static string LimitRepeatedClauses(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var current = value;
        while (true)
        {
            var reduced = DuplicateClauseRegex.Replace(current, "${chunk}");
            if (string.Equals(reduced, current, StringComparison.Ordinal))
            {
                return reduced.Trim();
            }

            current = reduced;
        }
    }

    /// <summary>
    /// Appends a period unless the text already ends in '.', '!' or '?'.
    /// </summary>
    private static string NormalizeSentencePunctuation(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        if (normalized.EndsWith(".", StringComparison.Ordinal)
            || normalized.EndsWith("!", StringComparison.Ordinal)
            || normalized.EndsWith("?", StringComparison.Ordinal))
        {
            return normalized;
        }

        return normalized + ".";
    }

    private static string TrimBrokenEnding(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var result = value.Trim().Trim(',', ';', ':', '-').Trim();
        while (true)
        {
            var lastWord = result.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            if (string.IsNullOrWhiteSpace(lastWord) || !BrokenEndingConnectors.Contains(lastWord))
            {
                break;
            }

            result = result[..^lastWord.Length].TrimEnd(' ', ',', ';', ':', '-');
        }

        return result.Trim();
    }

    /// <summary>
    /// Removes every leading and trailing double quote, apostrophe and backtick, matched or not.
    /// </summary>
    private static string TrimOuterQuotes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim().Trim('"', '\'', '`').Trim();
    }

    /// <summary>
    /// Unescapes backslash quotes, then drops a lone opening quote when the text does not end with
    /// the same mark, so '"Red apple' becomes 'Red apple'.
    /// </summary>
    private static string FixDanglingQuotes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace("\\\"", "\"", StringComparison.Ordinal)
            .Replace("\\'", "'", StringComparison.Ordinal)
            .Trim();

        normalized = normalized.TrimStart();

        if (normalized.StartsWith('"') && !normalized.EndsWith('"'))
        {
            normalized = normalized[1..].TrimStart();
        }

        if (normalized.StartsWith('\'') && !normalized.EndsWith('\''))
        {
            normalized = normalized[1..].TrimStart();
        }

        // With an odd number of double quotes and backticks, all quote characters are removed,
        // apostrophes included. An apostrophe alone, as in "child's toy", is kept.
        if (HasDanglingQuotes(normalized))
        {
            normalized = QuoteCharRegex.Replace(normalized, string.Empty);
        }

        return WhitespaceRegex.Replace(normalized, " ").Trim();
    }

    /// <summary>
    /// Text within the limit comes back trimmed but otherwise unchanged. Longer text is rebuilt
    /// from its first maxWords space-separated words, so 12 words with a limit of 10 keep the first
    /// 10.
    /// </summary>
    private static string LimitWords(string value, int maxWords)
    {
        if (string.IsNullOrWhiteSpace(value) || maxWords <= 0)
        {
            return string.Empty;
        }

        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length <= maxWords)
        {
            return value.Trim();
        }

        return string.Join(" ", words.Take(maxWords)).Trim();
    }

    /// <summary>
    /// Counts space-separated tokens, so a lone '-' counts as a word.
    /// </summary>
    private static int WordCount(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? 0
            : value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    /// <summary>
    /// Only the first character is upper-cased; the rest keeps its case.
    /// </summary>
    private static string EnsureSentenceCase(string value)
    {
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        return trimmed.Length == 1
            ? trimmed.ToUpperInvariant()
            : char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
    }

    /// <summary>
    /// Returns the first sentence with its closing mark.
    /// </summary>
    private static string FirstSentence(string value)
    {
        return ExtractSentences(value).FirstOrDefault() ?? value.Trim();
    }

    /// <summary>
    /// Blank input gives an empty list; otherwise the trimmed, non-empty sentences come back in
    /// order.
    /// </summary>
    private static IReadOnlyList<string> ExtractSentences(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var sentences = SentenceSplitRegex.Split(value)
            .Select(item => item.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
        return sentences.Length > 0 ? sentences : new[] { value.Trim() };
    }

    /// <summary>
    /// The hint order here is prompt, object, place, with a fixed lower-case phrase last.
    /// </summary>
    private static string BuildGenericSource(AttributionPromptSettings settings)
    {
        return FirstNonEmpty(settings.PromptHint, settings.ObjectHint, settings.PlaceHint, "commercial lifestyle scene");
    }

    /// <summary>
    /// A label that looks truncated or holds artifacts becomes empty, and callers skip empty
    /// labels.
    /// </summary>
    private static string SanitizeCategoryLabel(string value)
    {
        return SanitizeShortText(value).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps input order and, among case-insensitive duplicates after sanitizing, the first one.
    /// </summary>
    private static IReadOnlyList<string> FilterCategoryCandidates(IEnumerable<string> categories)
    {
        var filtered = new List<string>();
        foreach (var candidate in categories)
        {
            var normalized = SanitizeCategoryLabel(candidate);
            if (!IsValidCategoryCandidate(normalized))
            {
                continue;
            }

            if (filtered.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            filtered.Add(normalized);
        }

        return filtered;
    }

    /// <summary>
    /// Keeps letters and digits only, lower-cased, so 'Title' becomes the key 'title' that
    /// BuildPass looks up.
    /// </summary>
    private static string CanonicalizeLabel(string label)
    {
        return new string(label.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// A substring hit of any signal appends the category once. Signal lists overlap ('kitchen',
    /// 'home', 'family'), so one word can add several categories.
    /// </summary>
    private static void AddCategoryIf(string haystack, IList<string> categories, string category, params string[] signals)
    {
        if (signals.Any(signal => haystack.Contains(signal, StringComparison.OrdinalIgnoreCase)))
        {
            AppendUnique(categories, category);
        }
    }

    /// <summary>
    /// Signals are matched as whole words, a plural "s" or "es" allowed, so "law" does not fire on
    /// "lawn" nor "fire" on "fireplace".
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] values)
    {
        return values.Any(value => Regex.IsMatch(haystack, $@"\b{Regex.Escape(value)}(?:e?s)?\b", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Anything over 48 characters or six words is rejected first. Otherwise the prefix must equal
    /// one of the listed names or contain one of the listed fragments. Example: 'Image description
    /// only' is accepted through 'description only', while 'Scene' is not.
    /// </summary>
    private static bool LooksLikeHelperPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        var normalized = WhitespaceRegex.Replace(prefix, " ").Trim().ToLowerInvariant();
        if (normalized.Length > 48 || WordCount(normalized) > 6)
        {
            return false;
        }

        return normalized is
                "title"
                or "headline"
                or "keywords"
                or "category"
                or "expanded"
                or "metadata"
                or "description"
                or "categories"
                or "expanded title"
                or "seo friendly"
                or "seo-friendly"
                or "factual only"
                or "factual description only"
                or "output"
                or "result"
            || normalized.Contains("description only", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("headline only", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("title only", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("keywords", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("categories", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("instruction", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("format", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("validation", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either pattern is enough: 'only apples' matches 'only', and '25' matches the lone-number
    /// rule.
    /// </summary>
    private static bool LooksLikeInstructionKeyword(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return ConstraintKeywordRegex.IsMatch(trimmed) || NumericConstraintRegex.IsMatch(trimmed);
    }

    /// <summary>
    /// Accepts one to three words of letters, digits, whitespace and hyphens that pass the
    /// artifact, helper-prefix and instruction checks. 'home-office' passes, 'home &amp; garden'
    /// fails on '&amp;', and 'food; drink' fails on ';'. Instruction words exclude labels such as
    /// 'category' or anything containing 'only'.
    /// </summary>
    private static bool IsValidCategoryCandidate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (ContainsMetaArtifacts(value) || LooksLikeHelperPrefix(value) || LooksLikeInstructionKeyword(value))
        {
            return false;
        }

        if (InvalidCategoryPunctuationRegex.IsMatch(value))
        {
            return false;
        }

        var wordCount = WordCount(value);
        if (wordCount == 0 || wordCount > 3)
        {
            return false;
        }

        if (value.Contains(',', StringComparison.Ordinal) || value.Contains(';', StringComparison.Ordinal))
        {
            return false;
        }

        return value.All(ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) || ch == '-');
    }

    private static bool HasDanglingQuotes(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Double quotes and backticks are counted together; apostrophes are left out, since a
        // possessive or contraction has just one. Any odd total counts as dangling.
        var count = value.Count(ch => ch is '"' or '`');
        return count % 2 != 0;
    }

    /// <summary>
    /// Sanitizes and lower-cases before comparing, so 'Food' and 'food' are one entry; values that
    /// sanitize to empty are ignored.
    /// </summary>
    private static void AppendUnique(IList<string> target, string value)
    {
        var normalized = SanitizeCategoryLabel(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!target.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            target.Add(normalized);
        }
    }

    /// <summary>
    /// Two blank values compare equal, since both canonicalize to empty, so an empty title and an
    /// empty headline count as equal.
    /// </summary>
    private static bool EqualsCanonical(string? left, string? right)
    {
        return string.Equals(CanonicalizeFreeText(left), CanonicalizeFreeText(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: 'Red-apple, on table!' becomes 'red-apple on table'.
    /// </summary>
    private static string CanonicalizeFreeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = NonKeywordCharsRegex.Replace(value.ToLowerInvariant(), " ");
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();
        return normalized;
    }

    /// <summary>
    /// Returns the first value with non-space text, trimmed; null entries are skipped.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
