/*
 * Enumerates licence states; Active is an alias sharing Activated's value.
 */
namespace NortaNo.Windows.Core.Licensing;

public enum NortaNoLicenseState
{
    Unlicensed,
    PairingPending,
    Activated,
    Expired,
    InvalidDevice,
    OfflineGrace,
    Active = Activated
}
