/*
 * Settings and helpers for choosing an AI backend: managed local, an external endpoint (Ollama or
 * OpenAI-compatible), OpenRouter, or OpenAI directly. Kind strings pass through AiBackendKinds and
 * ExternalAiEndpointKinds, which map unknown or null input to a default instead of failing.
 * AiProviderSettings holds one settings block per backend plus proxy options.
 * AiProviderSettingsInspector reads only the block that ActiveProviderKind selects, to find the
 * active model and base URL and to decide whether that backend is usable. Catalog entries derive
 * their capabilities, free status and sort prices from modality, parameter and price strings.
 */
namespace SytaRio.Core.Models;

public static class AiBackendKinds
{
    public const string ManagedLocal = "managed-local";
    public const string ExternalEndpoint = "external-endpoint";
    public const string OpenRouter = "openrouter";
    public const string OpenAi = "openai";

    /// <summary>
    /// Trims and lowercases before matching, so " OpenAI " gives "openai"; null, empty and
    /// unrecognized values fall back to ManagedLocal rather than throwing.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized switch
        {
            ExternalEndpoint => ExternalEndpoint,
            OpenRouter => OpenRouter,
            OpenAi => OpenAi,
            _ => ManagedLocal
        };
    }

    public static string GetDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            ManagedLocal => "Managed Local AI",
            ExternalEndpoint => "External / LAN AI",
            OpenRouter => "OpenRouter",
            OpenAi => "OpenAI",
            _ => "Managed Local AI"
        };
    }
}

public static class ExternalAiEndpointKinds
{
    public const string Ollama = "ollama";
    public const string OpenAiCompatible = "openai-compatible";

    /// <summary>
    /// Only a trimmed, case-insensitive match of "openai-compatible" selects it; anything else,
    /// including null, becomes Ollama.
    /// </summary>
    public static string Normalize(string? value)
    {
        return string.Equals(value?.Trim(), OpenAiCompatible, StringComparison.OrdinalIgnoreCase)
            ? OpenAiCompatible
            : Ollama;
    }

    public static string GetDisplayName(string? value)
    {
        return Normalize(value) == OpenAiCompatible
            ? "OpenAI-compatible endpoint"
            : "Ollama endpoint";
    }
}

/// <summary>
/// One model from a provider catalog; every capability and pricing property is recomputed from the
/// raw strings on each read.
/// </summary>
public sealed class AiModelCatalogEntry
{
    public string ModelId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public IReadOnlyList<string> InputModalities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OutputModalities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SupportedParameters { get; init; } = Array.Empty<string>();
    public string? Description { get; init; }
    public int? ContextLength { get; init; }
    public string? PromptPricing { get; init; }
    public string? CompletionPricing { get; init; }
    public string? RequestPricing { get; init; }
    public string? ImagePricing { get; init; }
    public int? RequestsPerMinuteLimit { get; init; }
    public string? PerRequestLimitsJson { get; init; }
    public DateTime? CreatedAtUtc { get; init; }

    public bool IsVisionCapable =>
        InputModalities.Any(static modality => string.Equals(modality, "image", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty modality list is treated as accepting text, whereas IsVisionCapable is false for an
    /// empty list.
    /// </summary>
    public bool AcceptsTextInput =>
        InputModalities.Count == 0
        || InputModalities.Any(static modality => string.Equals(modality, "text", StringComparison.OrdinalIgnoreCase));

    public bool ReturnsTextOutput =>
        OutputModalities.Count == 0
        || OutputModalities.Any(static modality => string.Equals(modality, "text", StringComparison.OrdinalIgnoreCase));

    public bool SupportsStructuredOutputs =>
        SupportedParameters.Any(static parameter => string.Equals(parameter, "structured_outputs", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Requires the structured_outputs parameter, text in and out, and no image input; a model with
    /// empty modality lists but structured_outputs qualifies.
    /// </summary>
    public bool IsTextOnlyStructuredOutputCapable =>
        SupportsStructuredOutputs && AcceptsTextInput && ReturnsTextOutput && !IsVisionCapable;

    public bool IsRouterAlias =>
        string.Equals(ModelId, "openrouter/free", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ModelId, "openrouter/auto", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ModelId, "openrouter/bodybuilder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checked in order: an id ending in ":free", then a display name containing "(free)", then
    /// pricing. For pricing, blank values are skipped and every remaining one must parse as zero. A
    /// prompt price of "0" with a completion price of "0" gives true. A prompt price of "0" with a
    /// completion price of "0.000002" gives false. All four prices blank gives false, and a
    /// non-numeric price also makes the model non-free.
    /// </summary>
    public bool IsFree
    {
        get
        {
            if (ModelId.EndsWith(":free", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(DisplayName)
                && DisplayName.Contains("(free)", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] pricingValues =
            {
                PromptPricing ?? string.Empty,
                CompletionPricing ?? string.Empty,
                RequestPricing ?? string.Empty,
                ImagePricing ?? string.Empty
            };

            string[] knownPricingValues = pricingValues
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .ToArray();
            return knownPricingValues.Length > 0 && knownPricingValues.All(IsZeroPrice);
        }
    }

    /// <summary>
    /// True if any one of the four price strings parses as a number; missing or unparsable prices
    /// don't count.
    /// </summary>
    public bool HasKnownPricing =>
        TryParsePrice(ImagePricing).HasValue
        || TryParsePrice(RequestPricing).HasValue
        || TryParsePrice(PromptPricing).HasValue
        || TryParsePrice(CompletionPricing).HasValue;

    /// <summary>
    /// A missing or unparsable price sorts as decimal.MaxValue, so in ascending order it comes
    /// after every known price.
    /// </summary>
    public decimal ImagePriceSortValue => GetSortPrice(ImagePricing);
    public decimal RequestPriceSortValue => GetSortPrice(RequestPricing);
    public decimal PromptPriceSortValue => GetSortPrice(PromptPricing);
    public decimal CompletionPriceSortValue => GetSortPrice(CompletionPricing);

    /// <summary>
    /// Shows the id alone when the display name is blank or equals the id, ignoring case and
    /// surrounding spaces; otherwise "Foo" with id "x/foo" gives "Foo (x/foo)".
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(DisplayName) || string.Equals(DisplayName.Trim(), ModelId.Trim(), StringComparison.OrdinalIgnoreCase)
            ? ModelId
            : DisplayName + " (" + ModelId + ")";

    private static bool IsZeroPrice(string value)
    {
        // Invariant culture and Float styles make "0.0" and "0e0" count as zero whatever the
        // machine's decimal separator is.
        return decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
               && parsed == 0m;
    }

    private static decimal GetSortPrice(string? value)
    {
        return TryParsePrice(value) ?? decimal.MaxValue;
    }

    private static decimal? TryParsePrice(string? value)
    {
        return decimal.TryParse(
            value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;
    }
}

/// <summary>
/// Settings for a user-supplied endpoint; by default it is an Ollama endpoint on the loopback
/// address with a 45-second timeout.
/// </summary>
public sealed class ExternalEndpointAiSettings
{
    public string EndpointKind { get; init; } = ExternalAiEndpointKinds.Ollama;
    public string BaseUrl { get; init; } = "http://127.0.0.1:11434";
    public int TimeoutSeconds { get; init; } = 45;
    public string? ApiKey { get; init; }
    public string? SelectedModelId { get; init; }
    public string? ManualModelId { get; init; }
    public string? Organization { get; init; }
    public string? Project { get; init; }
    public IReadOnlyList<AiModelCatalogEntry> CachedModels { get; init; } = Array.Empty<AiModelCatalogEntry>();
    public DateTime? ModelsFetchedAtUtc { get; init; }

    /// <summary>
    /// A non-blank manual id wins over the selected id; the result is trimmed, and it is null when
    /// both are blank.
    /// </summary>
    public string? ResolveModelId()
    {
        if (!string.IsNullOrWhiteSpace(ManualModelId))
        {
            return NormalizeOptionalText(ManualModelId);
        }

        return NormalizeOptionalText(SelectedModelId);
    }

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// Direct OpenAI settings have no BaseUrl property; the inspector always reports DefaultBaseUrl for
/// this backend.
/// </summary>
public sealed class OpenAiSettings
{
    public const string DefaultBaseUrl = "https://api.openai.com/v1";

    public int TimeoutSeconds { get; init; } = 45;
    public string? ApiKey { get; init; }
    public string? SelectedModelId { get; init; }
    public string? ManualModelId { get; init; }
    public string? Organization { get; init; }
    public string? Project { get; init; }
    public IReadOnlyList<AiModelCatalogEntry> CachedModels { get; init; } = Array.Empty<AiModelCatalogEntry>();
    public DateTime? ModelsFetchedAtUtc { get; init; }

    public string? ResolveModelId()
    {
        if (!string.IsNullOrWhiteSpace(ManualModelId))
        {
            return NormalizeOptionalText(ManualModelId);
        }

        return NormalizeOptionalText(SelectedModelId);
    }

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// With the openrouter/free alias chosen for vision, text-only requests may resolve to a different
/// model.
/// </summary>
public sealed class OpenRouterAiSettings
{
    public const decimal DefaultMinimumOpenRouterBalance = 0.10m;
    public string BaseUrl { get; init; } = "https://openrouter.ai/api/v1";
    public int TimeoutSeconds { get; init; } = 45;
    public decimal MinimumOpenRouterBalance { get; init; } = DefaultMinimumOpenRouterBalance;
    public bool VisionOnlyModels { get; init; } = true;
    public string? ApiKey { get; init; }
    public string? SelectedModelId { get; init; }
    public string? ManualModelId { get; init; }
    public string? TextOnlyModelIdOverride { get; init; }
    public IReadOnlyList<AiModelCatalogEntry> CachedModels { get; init; } = Array.Empty<AiModelCatalogEntry>();
    public DateTime? ModelsFetchedAtUtc { get; init; }

    /// <summary>
    /// Returns the vision model id; ResolveTextModelId can differ from it.
    /// </summary>
    public string? ResolveModelId()
    {
        return ResolveVisionModelId();
    }

    public string? ResolveVisionModelId()
    {
        if (!string.IsNullOrWhiteSpace(ManualModelId))
        {
            return NormalizeOptionalText(ManualModelId);
        }

        return NormalizeOptionalText(SelectedModelId);
    }

    /// <summary>
    /// True only when the resolved vision id, trimmed, equals openrouter/free ignoring case.
    /// </summary>
    public bool UsesFreeRouterForVision()
    {
        return string.Equals(ResolveVisionModelId(), "openrouter/free", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The text override is consulted only with the free router. With vision "openrouter/free", an
    /// override of "a/b" yields "a/b", and a blank override yields "openrouter/free". Any other
    /// vision id is returned as is, and the override is ignored.
    /// </summary>
    public string? ResolveTextModelId()
    {
        if (!UsesFreeRouterForVision())
        {
            return ResolveVisionModelId();
        }

        return NormalizeOptionalText(TextOnlyModelIdOverride) ?? ResolveVisionModelId();
    }

    /// <summary>
    /// A negative minimum reverts to 0.10; zero and positive values are kept.
    /// </summary>
    public decimal EffectiveMinimumOpenRouterBalance =>
        MinimumOpenRouterBalance < 0m ? DefaultMinimumOpenRouterBalance : MinimumOpenRouterBalance;

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// A proxy counts only when it is enabled and its address is an absolute http or https URI.
/// </summary>
public sealed class HttpProxySettings
{
    public bool Enabled { get; init; }
    public string? Address { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public bool BypassOnLocal { get; init; } = true;

    public bool IsUsable
    {
        get
        {
            return Enabled && TryGetUri(out _);
        }
    }

    public bool TryGetUri(out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(Address))
        {
            return false;
        }

        if (!Uri.TryCreate(Address.Trim(), UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        uri = parsed;
        return true;
    }
}

/// <summary>
/// Keeps a block for every backend at once; only ActiveProviderKind decides which block is read, so
/// switching kinds keeps the other blocks' values.
/// </summary>
public sealed class AiProviderSettings
{
    public string ActiveProviderKind { get; init; } = AiBackendKinds.ManagedLocal;
    public HttpProxySettings Proxy { get; init; } = new();
    /// <summary>
    /// Managed runtime defaults: a loopback BaseUrl whose port matches ManagedPort 41434, no model
    /// or pack chosen, and auto-start on.
    /// </summary>
    public LocalLlmSettings ManagedLocal { get; init; } = new()
    {
        ProviderKind = "managed-llama-cpp",
        BaseUrl = "http://127.0.0.1:41434",
        SelectedModel = null,
        TimeoutSeconds = 45,
        ManagedRuntimeId = null,
        ManagedActivePackId = null,
        ManagedUserSelectedPackId = null,
        ManagedPort = 41434,
        ManagedAutoStart = true
    };
    public ExternalEndpointAiSettings ExternalEndpoint { get; set; } = new();
    public OpenRouterAiSettings OpenRouter { get; set; } = new();
    public OpenAiSettings OpenAi { get; init; } = new();
}

public static class AiProviderSettingsInspector
{
    public const string OpenAiBillingOverviewUrl = "https://platform.openai.com/settings/organization/billing/overview";

    /// <summary>
    /// True for the OpenAI kind. It is also true for an OpenAI-compatible external endpoint whose
    /// base URL is https on the default port with host api.openai.com, compared case-insensitively
    /// in IDN form. The URL path is ignored. Null settings, other kinds, http, or an explicit port
    /// such as :8443 give false.
    /// </summary>
    public static bool IsDirectOpenAi(AiProviderSettings? settings)
    {
        if (settings is not null
            && AiBackendKinds.Normalize(settings.ActiveProviderKind) == AiBackendKinds.OpenAi)
        {
            return true;
        }

        if (settings is null
            || AiBackendKinds.Normalize(settings.ActiveProviderKind) != AiBackendKinds.ExternalEndpoint
            || settings.ExternalEndpoint is null
            || ExternalAiEndpointKinds.Normalize(settings.ExternalEndpoint.EndpointKind) != ExternalAiEndpointKinds.OpenAiCompatible)
        {
            return false;
        }

        return Uri.TryCreate(settings.ExternalEndpoint.BaseUrl?.Trim(), UriKind.Absolute, out var baseUri)
            && baseUri.Scheme == Uri.UriSchemeHttps
            && baseUri.IsDefaultPort
            && string.Equals(baseUri.IdnHost, "api.openai.com", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsManagedLocalActive(AiProviderSettings settings)
    {
        return string.Equals(AiBackendKinds.Normalize(settings.ActiveProviderKind), AiBackendKinds.ManagedLocal, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetActiveProviderDisplayName(AiProviderSettings settings)
    {
        return AiBackendKinds.GetDisplayName(settings.ActiveProviderKind);
    }

    /// <summary>
    /// Managed local uses the trimmed SelectedModel, null when blank; OpenRouter goes through
    /// ResolveModelId, which gives the vision id.
    /// </summary>
    public static string? GetActiveModelId(AiProviderSettings settings)
    {
        return AiBackendKinds.Normalize(settings.ActiveProviderKind) switch
        {
            AiBackendKinds.OpenRouter => settings.OpenRouter.ResolveModelId(),
            AiBackendKinds.OpenAi => settings.OpenAi.ResolveModelId(),
            AiBackendKinds.ExternalEndpoint => settings.ExternalEndpoint.ResolveModelId(),
            _ => string.IsNullOrWhiteSpace(settings.ManagedLocal.SelectedModel) ? null : settings.ManagedLocal.SelectedModel.Trim()
        };
    }

    /// <summary>
    /// OpenAI always reports DefaultBaseUrl; other kinds return their trimmed BaseUrl, or null when
    /// it is blank.
    /// </summary>
    public static string? GetActiveBaseUrl(AiProviderSettings settings)
    {
        return AiBackendKinds.Normalize(settings.ActiveProviderKind) switch
        {
            AiBackendKinds.OpenRouter => Normalize(settings.OpenRouter.BaseUrl),
            AiBackendKinds.OpenAi => OpenAiSettings.DefaultBaseUrl,
            AiBackendKinds.ExternalEndpoint => Normalize(settings.ExternalEndpoint.BaseUrl),
            _ => Normalize(settings.ManagedLocal.BaseUrl)
        };
    }

    /// <summary>
    /// Configured means a non-blank model id and an absolute http or https base URL. OpenRouter and
    /// OpenAI also need a non-blank API key. External and managed local need no key, so an Ollama
    /// endpoint with a model and a valid URL passes.
    /// </summary>
    public static bool IsActiveProviderConfigured(AiProviderSettings settings)
    {
        var modelId = GetActiveModelId(settings);
        var baseUrl = GetActiveBaseUrl(settings);
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return false;
        }

        // A null baseUrl fails Uri.TryCreate, so a blank URL leaves the provider unconfigured.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        if (string.Equals(AiBackendKinds.Normalize(settings.ActiveProviderKind), AiBackendKinds.OpenRouter, StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(settings.OpenRouter.ApiKey);
        }

        if (string.Equals(AiBackendKinds.Normalize(settings.ActiveProviderKind), AiBackendKinds.OpenAi, StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(settings.OpenAi.ApiKey);
        }

        return true;
    }

    /// <summary>
    /// When the provider isn't configured, returns a hint to open settings; otherwise it returns
    /// the display name and model, with the base URL in parentheses when present.
    /// </summary>
    public static string BuildActiveProviderSummary(AiProviderSettings settings)
    {
        var providerName = GetActiveProviderDisplayName(settings);
        var modelId = GetActiveModelId(settings);
        var baseUrl = GetActiveBaseUrl(settings);
        if (!IsActiveProviderConfigured(settings))
        {
            return "Open Settings > AI Provider to configure " + providerName + ".";
        }

        return string.IsNullOrWhiteSpace(baseUrl)
            ? $"{providerName}: {modelId}"
            : $"{providerName}: {modelId} ({baseUrl})";
    }

    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
