/*
 * Builds the verifier used to check licenses. The trust-store RSA verifier is always included, and
 * the development authority is added as a second option only when development licenses are
 * enabled.
 */
namespace NortaNo.Windows.Core.Licensing;

public static class LicenseVerifiers
{
    public static ILicenseSignatureVerifier Create(
        ILicenseTrustStore trustStore,
        DevelopmentLicenseAuthority developmentAuthority,
        bool developmentLicensesEnabled)
    {
        var productionVerifier = new StoredRsaLicenseSignatureVerifier(trustStore);
        return developmentLicensesEnabled
            ? new CompositeLicenseSignatureVerifier(productionVerifier, developmentAuthority)
            : productionVerifier;
    }
}
