namespace Pelvovo.Intelligence;

/// <summary>Creates, validates, optimizes and restores SQLite backups with production safety checks.</summary>
public sealed class DatabaseManager(LibraryStore store)
{
    private LibraryStore _store = store;

    /// <summary>Backup directory next to the active SQLite file.</summary>
    public string BackupDirectory { get; } = Path.Combine(Path.GetDirectoryName(store.DatabasePath)!, "Backups");

    /// <summary>Creates a backup and returns its file path.</summary>
    public async Task<string> CreateBackupAsync(bool automatic = false)
    {
        Directory.CreateDirectory(BackupDirectory);
        // Automatic backups use one name per day; manual ones include the time, so several manual
        // backups in a day don't overwrite each other.
        var suffix = automatic ? DateTime.Now.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var path = Path.Combine(BackupDirectory, "pelvovo-" + suffix + ".db");
        // An existing daily backup returns early, and pruning is skipped for that call.
        if (automatic && File.Exists(path)) return path;
        await _store.BackupToAsync(path);
        var retentionDays = await GetBackupRetentionDaysAsync();
        await PruneAsync(retentionDays);
        return path;
    }

    /// <summary>Creates today's automatic backup once per calendar day and keeps the configured retention window.</summary>
    public async Task<string> CreateDailyBackupIfMissingAsync()
    {
        Directory.CreateDirectory(BackupDirectory);
        var path = Path.Combine(BackupDirectory, $"pelvovo-{DateTime.Now:yyyy-MM-dd}.db");
        // Unlike CreateBackupAsync, pruning runs even when today's file already exists.
        if (!File.Exists(path)) await _store.BackupToAsync(path);
        var retentionDays = await GetBackupRetentionDaysAsync();
        await PruneAsync(retentionDays);
        return path;
    }

    public Task RestoreAsync(string path) => _store.RestoreFromAsync(path);
    public Task<string> CheckIntegrityAsync() => _store.CheckIntegrityAsync();
    /// <summary>
    /// Missing, non-numeric or out-of-range (1 to 365) settings fall back to 14 days.
    /// </summary>
    public async Task<int> GetBackupRetentionDaysAsync() => int.TryParse(await _store.GetSettingAsync("database.backupRetentionDays"), out var value) && value is >= 1 and <= 365 ? value : 14;
    /// <summary>Deletes stories older than the supplied number of days; the user must confirm before calling this.</summary>
    public Task<int> CleanupOldStoriesAsync(int olderThanDays) => _store.CleanupOldStoriesAsync(olderThanDays);
    public Task OptimizeAsync() => _store.OptimizeAsync();

    /// <summary>Deletes backup files older than the supplied number of days.</summary>
    public Task PruneAsync(int retentionDays)
    {
        if (retentionDays < 1) throw new ArgumentOutOfRangeException(nameof(retentionDays));
        Directory.CreateDirectory(BackupDirectory);
        // Age is taken from the last write time, not the date in the file name, so a copied or
        // touched file is kept longer.
        var expiration = DateTime.Now.AddDays(-retentionDays);
        // The pattern covers both daily and timestamped manual backups, so manual ones are pruned
        // too.
        foreach (var path in Directory.EnumerateFiles(BackupDirectory, "pelvovo-*.db"))
        {
            // A file scheduled for deletion may still be getting flushed, so retention cleanup never interrupts backup creation.
            try { if (File.GetLastWriteTime(path) < expiration) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return Task.CompletedTask;
    }

    /// <summary>Opens the backup directory in Windows Explorer.</summary>
    public void OpenBackupFolder()
    {
        Directory.CreateDirectory(BackupDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", BackupDirectory) { UseShellExecute = true });
    }
}
