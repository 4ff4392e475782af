/*
 * Encrypts and decrypts license secrets with Windows DPAPI in the current-user scope plus fixed
 * extra entropy, so only the same user account can decrypt them.
 */
using System.Security.Cryptography;

namespace NortaNo.Windows.Core.Licensing;

public sealed class DpapiLicenseSecretProtector : ILicenseSecretProtector
{
    private static readonly byte[] Entropy = "NortaNoWindowsLicense"u8.ToArray();

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData) =>
        ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
}
