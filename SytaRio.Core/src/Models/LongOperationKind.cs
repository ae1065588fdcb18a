/*
 * Long operation kinds; Unspecified is the only value, and it is zero.
 */
namespace SytaRio.Core.Models;

public enum LongOperationKind
{
    Unspecified,
}
