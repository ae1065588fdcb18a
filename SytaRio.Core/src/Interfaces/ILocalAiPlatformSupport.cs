/*
 * Reports whether local AI is supported and installable, with an optional reason.
 */
namespace SytaRio.Core.Interfaces;

public interface ILocalAiPlatformSupport
{
    bool IsPlatformSupported { get; }
    bool CanInstallLocalAi { get; }
    string? UnsupportedReason { get; }
    string Os { get; }
    string Architecture { get; }
}
