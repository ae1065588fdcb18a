/*
 * License states; None is zero, so a default reads as None.
 */
namespace SytaRio.Core.Models;

public enum LicenseState
{
    None,
    Active,
    Expired,
    Revoked,
    Invalid,
}
