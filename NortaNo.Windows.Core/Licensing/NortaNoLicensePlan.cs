/*
 * Known license plan types; Unknown is the default value.
 */
namespace NortaNo.Windows.Core.Licensing;

public enum NortaNoLicensePlan
{
    Unknown,
    PersonalMonthly,
    PersonalAnnual,
    InstitutionAnnual,
    Rollout
}
