namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents Android SDK installation.
/// </summary>
public sealed record AndroidSdkInstallation(
    string SdkPath,
    string ApkSignerPath,
    string BuildToolsVersion,
    bool IsAvailable);
