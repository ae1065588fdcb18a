/*
 * Phases of a folder delete; Preparing is zero, so it is the default.
 */
namespace SytaRio.Core.Models;

public enum FolderDeleteProgressPhase
{
    Preparing,
    Delete,
    Cataloging,
    Completed,
}
