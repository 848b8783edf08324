/*
 * Turns DER certificate bytes into a summary record, writes them as PEM text, and pulls common
 * fields out of a distinguished name. ReadCertificate parses the subject through
 * ParseDistinguishedName, which uses SplitDistinguishedName to break the string at unescaped,
 * unquoted commas before pairing keys with values.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Infrastructure;

public sealed class CertificateService : ICertificateService
{
    public CertificateInfo ReadCertificate(byte[] rawData)
    {
        var certificate = X509CertificateLoader.LoadCertificate(rawData);
        // Key size comes from the first of RSA, ECDSA or DSA whose public key is present, and it
        // is null for any other algorithm.
        var keySize =
            certificate.GetRSAPublicKey()?.KeySize ??
            certificate.GetECDsaPublicKey()?.KeySize ??
            certificate.GetDSAPublicKey()?.KeySize;

        return new CertificateInfo(
            certificate.Subject,
            certificate.Issuer,
            certificate.SerialNumber,
            certificate.Version,
            new DateTimeOffset(certificate.NotBefore),
            new DateTimeOffset(certificate.NotAfter),
            certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value,
            certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value,
            keySize,
            CertificateFingerprint.FromCertificate(certificate),
            ParseDistinguishedName(certificate.Subject),
            certificate.RawData);
    }

    public string ToPem(byte[] rawData)
    {
        // InsertLineBreaks wraps the Base64 text every 76 characters, and the result ends with a
        // newline after the END line.
        var base64 = Convert.ToBase64String(rawData, Base64FormattingOptions.InsertLineBreaks);
        return $"-----BEGIN CERTIFICATE-----{Environment.NewLine}{base64}{Environment.NewLine}-----END CERTIFICATE-----{Environment.NewLine}";
    }

    public DistinguishedNameParts ParseDistinguishedName(string distinguishedName)
    {
        // Parts without an equals sign are dropped, keys match case-insensitively, and for a
        // repeated key only the first value is kept. For "CN=App, O=Example, C=US" this gives CN
        // "App", O "Example" and C "US", with the other fields null.
        var values = SplitDistinguishedName(distinguishedName)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);

        return new DistinguishedNameParts(
            values.GetValueOrDefault("CN"),
            values.GetValueOrDefault("OU"),
            values.GetValueOrDefault("O"),
            values.GetValueOrDefault("L"),
            values.GetValueOrDefault("S") ?? values.GetValueOrDefault("ST"),
            values.GetValueOrDefault("C"));
    }

    /// <summary>
    /// Splits on commas not preceded by a backslash and not inside double quotes, which .NET puts
    /// around a value that holds a comma. The backslash and the quotes are dropped and the next
    /// character is kept as is. Empty input yields no parts.
    /// </summary>
    private static IEnumerable<string> SplitDistinguishedName(string distinguishedName)
    {
        var current = new List<char>();
        var escaped = false;
        var quoted = false;
        foreach (var character in distinguishedName)
        {
            if (escaped)
            {
                current.Add(character);
                escaped = false;
            }
            else if (character == '\\')
            {
                escaped = true;
            }
            else if (character == '"')
            {
                // An unmatched quote leaves quoted set, so every later comma stays inside the
                // current part.
                quoted = !quoted;
            }
            else if (character == ',' && !quoted)
            {
                // Two adjacent commas yield an empty part, which ParseDistinguishedName later
                // drops because it has no equals sign.
                yield return new string(current.ToArray());
                current.Clear();
            }
            else
            {
                current.Add(character);
            }
        }

        if (current.Count > 0)
        {
            yield return new string(current.ToArray());
        }
    }
}
