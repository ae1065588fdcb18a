
/*
 * Five keyboard zones; None, the zero member, is the default.
 */
namespace SytaRio.App.Avalonia.Views;

internal enum KeyboardZone
{
    None,
    Menu,
    FolderTree,
    ImageGrid,
    Metadata
}
