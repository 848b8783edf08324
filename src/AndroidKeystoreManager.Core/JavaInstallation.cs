namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents a Java installation.
/// </summary>
public sealed record JavaInstallation(
    string JavaPath,
    string KeytoolPath,
    string Version,
    bool IsAvailable);
