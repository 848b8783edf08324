namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents X.500 Distinguished Name parts.
/// </summary>
public sealed record DistinguishedNameParts(
    string CommonName,
    string OrganizationalUnit,
    string Organization,
    string Locality,
    string State,
    string Country);
