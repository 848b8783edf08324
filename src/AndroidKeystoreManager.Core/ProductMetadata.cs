namespace AndroidKeystoreManager.Core;

/// <summary>Product identity.</summary>
public sealed record ProductMetadata(
    string Name,
    string Version,
    string Company,
    string Website,
    string UpdateUrl);
