namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents information about a backup operation performed on a specific file.
/// </summary>
/// <remarks>Use this type to store and communicate metadata about a backup file, including its original and backup locations, creation time, and file size.
/// All time values are represented in <see cref="System.DateTimeOffset"/> which includes timezone offset information.</remarks>
/// <param name="OriginalPath">The path to the original file that was backed up.</param>
/// <param name="BackupPath">The path to the backup copy of the file.</param>
/// <param name="Created">The date and time when the backup was created, expressed as an offset from Coordinated Universal Time (UTC).</param>
/// <param name="SizeBytes">The size of the backup file, in bytes.</param>
public sealed record BackupInfo(string OriginalPath, string BackupPath, DateTimeOffset Created, long SizeBytes);
