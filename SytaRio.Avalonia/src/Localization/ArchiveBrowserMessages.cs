/*
 * Turns an exception from archive browsing into a localized message. An archive-unsupported error
 * maps its reason to a dedicated resource key, and unknown reasons fall back to a generic key. Any
 * other exception is formatted with its own message.
 */
using System;
using SytaRio.Services.Archives;

namespace SytaRio.App.Avalonia.Localization;

internal static class ArchiveBrowserMessages
{
    public static string FormatError(Exception error)
    {
        if (error is not ArchiveNotSupportedException archiveError)
        {
            return Localizer.TrFormat("ArchiveBrowser_ErrorFormat", error.Message);
        }

        return Localizer.Tr(archiveError.Reason switch
        {
            ArchiveUnsupportedReason.Password => "ArchiveBrowser_Password",
            ArchiveUnsupportedReason.MultiVolume => "ArchiveBrowser_MultiVolume",
            ArchiveUnsupportedReason.NotArchive => "ArchiveBrowser_NotArchive",
            ArchiveUnsupportedReason.Damaged => "ArchiveBrowser_Damaged",
            _ => "ArchiveBrowser_Unsupported"
        });
    }
}
