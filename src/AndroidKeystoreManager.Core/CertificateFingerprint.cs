/*
 * Computes SHA-1, SHA-256 and MD5 digests over the certificate's raw encoded bytes and renders
 * each as uppercase hex pairs joined by colons.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents certificate fingerprints.
/// </summary>
public sealed record CertificateFingerprint(
    string Sha1,
    string Sha256,
    string Md5)
{
    /// <summary>
    /// Creates fingerprints from certificate.
    /// </summary>
    public static CertificateFingerprint FromCertificate(
        X509Certificate2 certificate)
    {
        string Format(byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits, so bytes 0x0A and 0xFF give "0A:FF"; an
            // empty array gives an empty string.
            return string.Join(
                ':',
                bytes.Select(c => c.ToString("X2")));
        }

        var raw = certificate.RawData;

        return new CertificateFingerprint(
            Format(SHA1.HashData(raw)),
            Format(SHA256.HashData(raw)),
            Format(MD5.HashData(raw)));
    }
}
