/*
 * Accepts a signed license when any wrapped verifier accepts it, trying them in order and stopping
 * at the first success; an empty list rejects every license.
 */
namespace NortaNo.Windows.Core.Licensing;

public sealed class CompositeLicenseSignatureVerifier : ILicenseSignatureVerifier
{
    public CompositeLicenseSignatureVerifier(params ILicenseSignatureVerifier[] verifiers)
    {
        _verifiers = verifiers;
    }

    public bool Verify(SignedNortaNoLicense license) =>
        _verifiers.Any(verifier => verifier.Verify(license));

    private ILicenseSignatureVerifier[] _verifiers;
}
