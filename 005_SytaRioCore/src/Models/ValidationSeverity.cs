namespace SytaRio.Core.Models;

public enum ValidationSeverity
{
    Information,
    Info,
    Error,
    Warning,
}
