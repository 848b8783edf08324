/*
 * Holds user preferences as an immutable record; the static Default instance supplies the starting
 * values used before anything is customised.
 */
namespace AndroidKeystoreManager.Core;

public sealed record AppSettings(
    string Theme,
    bool StartOnWelcomeScreen,
    bool ReopenPreviousKeystore,
    int RecentFileCount,
    bool RememberPasswords,
    TimeSpan PasswordTimeout,
    bool AutomaticBackups,
    int BackupLimit,
    string? JavaPathOverride,
    string? KeytoolPathOverride,
    string? AndroidSdkPathOverride,
    string? ApkSignerPathOverride)
{
    /// <summary>
    /// Arguments bind by position, so they must follow the record's parameter order: ten recent
    /// files, a ten-minute password timeout, backups on with a limit of ten, and all four path
    /// overrides null.
    /// </summary>
    public static AppSettings Default { get; } = new(
        "System",
        true,
        false,
        10,
        false,
        TimeSpan.FromMinutes(10),
        true,
        10,
        null,
        null,
        null,
        null);
}
