/*
 * Value kinds; DateTime is zero and the default, and Date is distinct from it.
 */
namespace SytaRio.Core.Models;

public enum SearchFieldValueKind
{
    DateTime,
    Text,
    Number,
    Auto,
    Date,
}
