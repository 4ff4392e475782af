/*
 * Adds RSA extension methods named like .NET's PEM and PKCS#8 members, each converting between
 * BouncyCastle key objects and RSAParameters.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace NortaNo.Windows.Core.Licensing;

/// <summary>
/// The PEM and PKCS#8 RSA key members that .NET Framework lacks, done by BouncyCastle.
/// </summary>
internal static class RsaKeyFormatExtensions
{
    public static void ImportFromPem(this RSA rsa, string input)
    {
        // PemReader gives a key pair for a traditional RSA private key block, bare parameters for
        // a PKCS#8 private or public key, and null when it finds no PEM block, which falls to the
        // last arm. The private arm stays above the public one because RsaPrivateCrtKeyParameters
        // derives from RsaKeyParameters.
        rsa.ImportParameters(new PemReader(new StringReader(input)).ReadObject() switch
        {
            AsymmetricCipherKeyPair pair => DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)pair.Private),
            RsaPrivateCrtKeyParameters privateKey => DotNetUtilities.ToRSAParameters(privateKey),
            RsaKeyParameters publicKey => DotNetUtilities.ToRSAParameters(publicKey),
            _ => throw new ArgumentException("The PEM text holds no RSA key.", nameof(input))
        });
    }

    public static void ImportPkcs8PrivateKey(this RSA rsa, byte[] source, out int bytesRead)
    {
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(source)));
        // bytesRead is always the full array length and is not measured from the parsed key.
        bytesRead = source.Length;
    }

    public static byte[] ExportPkcs8PrivateKey(this RSA rsa) =>
        PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private).GetEncoded();
}
