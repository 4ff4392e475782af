/*
 * Decides whether development-signed licenses are accepted: a debug build, or the environment
 * variable equal to exactly "1".
 */
namespace NortaNo.Windows.Core.Licensing;

public static class DevelopmentLicensing
{
    public const string EnvironmentVariableName = "BLW_ALLOW_DEVELOPMENT_LICENSES";

    public static bool IsEnabledFor(string? environmentValue, bool debugBuild) => debugBuild || environmentValue == "1";

    /// <summary>
    /// The build flag is passed as false, so only the environment variable decides here.
    /// </summary>
    public static bool IsEnabled { get; } = IsEnabledFor(
        Environment.GetEnvironmentVariable(EnvironmentVariableName),
        false);
}
