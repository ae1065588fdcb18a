/*
 * Defines the settings for a local LLM and the result shapes for its calls. Provider kind strings
 * are reduced by Normalize to one of two known values, and LocalLlmSettings uses that to tell
 * whether the managed llama.cpp provider is selected. The other properties hold the endpoint,
 * model, timeout and managed runtime, pack, port and auto-start values. LlmTestResult and
 * ImageAttributionResult carry a success flag, a message or error text, and raw text or parsed
 * fields.
 */
namespace SytaRio.Core.Models;

public static class LocalLlmProviderKinds
{
    public const string Ollama = "ollama";
    public const string ManagedLlamaCpp = "managed-llama-cpp";

    /// <summary>
    /// Trims the value and compares it ignoring case, so " Managed-Llama-CPP " becomes
    /// ManagedLlamaCpp; anything else, including null, empty or an unknown kind, falls back to
    /// Ollama.
    /// </summary>
    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), ManagedLlamaCpp, StringComparison.OrdinalIgnoreCase)
            ? ManagedLlamaCpp
            : Ollama;
}

public sealed class LocalLlmSettings
{
    /// <summary>
    /// Stored exactly as given; IsManagedProvider normalizes it when read, so a mixed-case or
    /// padded value still counts as managed.
    /// </summary>
    public string ProviderKind
    {
        get;
        init;
    } = LocalLlmProviderKinds.Ollama;

    /// <summary>
    /// Defaults to the local loopback endpoint on port 11434.
    /// </summary>
    public string BaseUrl
    {
        get;
        init;
    } = "http://127.0.0.1:11434";

    public string? SelectedModel
    {
        get;
        init;
    }

    public int TimeoutSeconds
    {
        get;
        init;
    } = 45;

    public string? ManagedRuntimeId
    {
        get;
        init;
    }

    public string? ManagedActivePackId
    {
        get;
        init;
    }

    public string? ManagedUserSelectedPackId
    {
        get;
        init;
    }

    public int ManagedPort
    {
        get;
        init;
    } = 41434;

    public bool ManagedAutoStart
    {
        get;
        init;
    } = true;

    /// <summary>
    /// A whitespace-only model name counts as no selection.
    /// </summary>
    public bool HasSelectedModel => !string.IsNullOrWhiteSpace(SelectedModel);

    /// <summary>
    /// Normalize already returns one of the two constants, so this is true only for the managed
    /// kind, and unknown kinds read as not managed.
    /// </summary>
    public bool IsManagedProvider
        => string.Equals(LocalLlmProviderKinds.Normalize(ProviderKind), LocalLlmProviderKinds.ManagedLlamaCpp, StringComparison.OrdinalIgnoreCase);
}

public sealed class LlmTestResult
{
    public bool IsSuccess
    {
        get;
        init;
    }

    public string Message
    {
        get;
        init;
    } = string.Empty;

    public TimeSpan Duration
    {
        get;
        init;
    }

    public string? ResponseText
    {
        get;
        init;
    }
}

/// <summary>
/// Strings default to empty and lists to empty collections, so a failure result that sets only
/// IsSuccess and ErrorMessage still has non-null fields.
/// </summary>
public sealed class ImageAttributionResult
{
    public bool IsSuccess
    {
        get;
        init;
    }

    public string? ErrorMessage
    {
        get;
        init;
    }

    public string Title
    {
        get;
        init;
    } = string.Empty;

    public string Headline
    {
        get;
        init;
    } = string.Empty;

    public string Description
    {
        get;
        init;
    } = string.Empty;

    public string PrimaryCategory
    {
        get;
        init;
    } = string.Empty;

    public IReadOnlyList<string> SupplementalCategories
    {
        get;
        init;
    } = [];

    public IReadOnlyList<string> Keywords
    {
        get;
        init;
    } = [];

    public string RawRequest
    {
        get;
        init;
    } = string.Empty;

    public string RawResponse
    {
        get;
        init;
    } = string.Empty;

    public bool ParsedStructuredOutput
    {
        get;
        init;
    }
}
