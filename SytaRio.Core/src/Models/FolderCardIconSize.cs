/*
 * Icon sizes; Medium is zero, so sizes are not numerically ordered.
 */
namespace SytaRio.Core.Models;

public enum FolderCardIconSize
{
    Medium,
    Small,
    Large,
    ExtraLarge,
}
