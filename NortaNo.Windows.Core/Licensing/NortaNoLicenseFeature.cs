/*
 * Fixed string identifiers for the licensable features, so callers share one spelling each.
 */
namespace NortaNo.Windows.Core.Licensing;

public static class NortaNoLicenseFeature
{
    public const string Typing = "typing";
    public const string Speech = "speech";
    public const string Navigation = "navigation";
    public const string UebGrade1 = "ueb_grade1";
    public const string UebGrade2 = "ueb_grade2";
}
