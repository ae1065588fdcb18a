/*
 * Defines a sealed exception that carries only a caller-supplied message, with no inner exception.
 */
namespace SytaRio.Core.Exceptions;

public sealed class MetadataEditingUnavailableException : Exception
{
    public MetadataEditingUnavailableException(string message)
        : base(message)
    {
    }
}
