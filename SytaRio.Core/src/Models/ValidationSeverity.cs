/*
 * Validation severities; Info aliases Information, and numerically Error (1) sits below Warning
 * (2).
 */
namespace SytaRio.Core.Models;

public enum ValidationSeverity
{
    Information,
    Error,
    Warning,
    Info = Information,
}
