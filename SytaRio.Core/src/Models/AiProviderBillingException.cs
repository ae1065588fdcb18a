/*
 * Exception for an OpenAI account that has hit its billing limit; its message is fixed and it
 * keeps the provider's error code.
 */
using System;

namespace SytaRio.Core.Models;

public sealed class AiProviderBillingException : Exception
{
    public const string DefaultMessage =
        "OpenAI billing limit reached or insufficient funds. Check your API credits and spending limits, then retry.";

    public AiProviderBillingException(string errorCode)
        : base(DefaultMessage)
    {
        // A null, empty or whitespace code throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        ErrorCode = errorCode;
    }

    public string ProviderName => "OpenAI";

    public string ErrorCode { get; }
}
