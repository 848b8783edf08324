using System;

namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents Android keystore signing metadata.
/// </summary>
public sealed record AndroidSigningInfo(
    string KeystorePath,
    string Alias,
    string Sha1,
    string Sha256,
    string DistinguishedName,
    string SerialNumber,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil)
{
    /// <summary>
    /// Creates summary suitable for clipboard.
    /// </summary>
    public string ToSummary()
    {
        // Always uses "\n" line breaks. It leaves out the name, serial and start date, and prints
        // ValidUntil's date in its own offset.
        return
            $"Keystore:\n{KeystorePath}\n\n" +
            $"Alias:\n{Alias}\n\n" +
            $"SHA-1:\n{Sha1}\n\n" +
            $"SHA-256:\n{Sha256}\n\n" +
            $"Valid Until:\n{ValidUntil:yyyy-MM-dd}";
    }
}
