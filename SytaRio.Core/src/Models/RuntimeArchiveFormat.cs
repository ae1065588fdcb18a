/*
 * Runtime archive formats; Zip is zero, so it is the default format.
 */
namespace SytaRio.Core.Models;

public enum RuntimeArchiveFormat
{
    Zip,
    Tgz,
}
