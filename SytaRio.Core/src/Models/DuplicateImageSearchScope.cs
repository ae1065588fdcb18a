/*
 * Search scopes; AllCatalogs and CurrentFolderAndSubFolders alias AllIndexedLibraries and
 * FolderTree.
 */
namespace SytaRio.Core.Models;

public enum DuplicateImageSearchScope
{
    AllIndexedLibraries,
    FolderDatabase,
    FolderTree,
    AllCatalogs = AllIndexedLibraries,
    CurrentFolderAndSubFolders = FolderTree,
}
