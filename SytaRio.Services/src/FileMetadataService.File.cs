/*
 * Declares a nested record type and a generic delegate type for culture-aware number parsing.
 */
using System.Globalization;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    internal sealed partial record MetadataReadback;

    /// <summary>
    /// Matches numeric TryParse overloads such as int.TryParse(string, NumberStyles,
    /// IFormatProvider, out int), so they can be passed as method groups.
    /// </summary>
    private delegate bool TryParseDelegate<T>(string s, NumberStyles style, IFormatProvider provider, out T result);
}
