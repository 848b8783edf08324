/*
 * Copies a key store file to a timestamped sibling file, lists those siblings newest first, and
 * deletes all but the newest few. CreateBackupAsync writes the files that GetBackupsAsync finds by
 * name pattern, and RotateBackupsAsync relies on GetBackupsAsync's newest-first order to decide
 * which backups to remove.
 */
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Infrastructure;

public sealed class BackupService : IBackupService
{
    public async Task<BackupInfo> CreateBackupAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new UserSafeException("Unable to create a backup because the keystore file does not exist.");
        }

        // Backup name is the key store path plus ".backup-" and the local time to the millisecond
        // (yyyyMMdd-HHmmss-fff), so two backups within one second do not overwrite each other.
        // GetBackupsAsync finds backups only through this suffix.
        var backupPath = $"{path}.backup-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}";
        await using var source = File.OpenRead(path);
        await using var destination = File.Create(backupPath);
        // Cancellation can stop the copy part way, which leaves a partial backup file on disk that
        // later listings will include.
        await source.CopyToAsync(destination, cancellationToken);

        // Created is taken after the copy finishes, so it is slightly later than the time in the
        // file name.
        return new BackupInfo(path, backupPath, DateTimeOffset.Now, new FileInfo(backupPath).Length);
    }

    public Task<IReadOnlyList<BackupInfo>> GetBackupsAsync(string path, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        var fileName = Path.GetFileName(path);
        if (directory is null || !Directory.Exists(directory))
        {
            return Task.FromResult<IReadOnlyList<BackupInfo>>(Array.Empty<BackupInfo>());
        }

        var backups = Directory.EnumerateFiles(directory, $"{fileName}.backup-*")
            .Select(file =>
            {
                var info = new FileInfo(file);
                // Listed backups carry the file system creation time in UTC rather than the time
                // in the name, and the sort below orders them by that value.
                return new BackupInfo(path, file, info.CreationTimeUtc, info.Length);
            })
            .OrderByDescending(backup => backup.Created)
            .ToList();

        return Task.FromResult<IReadOnlyList<BackupInfo>>(backups);
    }

    public async Task RotateBackupsAsync(string path, int keepCount, CancellationToken cancellationToken)
    {
        if (keepCount <= 0)
        {
            return;
        }

        var backups = await GetBackupsAsync(path, cancellationToken);
        foreach (var backup in backups.Skip(keepCount))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(backup.BackupPath);
        }
    }
}
