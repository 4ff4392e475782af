/*
 * Builds fixed per-user file paths under one LocalApplicationData folder; nothing is created on
 * disk here, so callers must create the folders they write into.
 */
namespace NortaNo.Windows.App;

/// <summary>
/// Files under LocalApplicationData\NortaNoWindows, the folder the NVDA add-on ledger also uses.
/// </summary>
internal sealed class AppPaths : IAppPaths
{
    /// <summary>
    /// Static, so it is set before any instance path below combines it.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaNoWindows");

    public string LogPath { get; } = Path.Combine(Root, "logs", "nortano.log");

    public string LicensePath { get; } = Path.Combine(Root, "license.bin");

    public string LicenseTrustPath { get; } = Path.Combine(Root, "license-trust.json");

    public string DevelopmentLicenseKeyPath { get; } = Path.Combine(Root, "development-license-key.bin");
}
