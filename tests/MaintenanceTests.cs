/*
 * Exercises DatabaseManager and related services on a temporary library. Backups are written under
 * the library's Backups folder, either with a timestamp or once per day, and old backups are
 * pruned by file age using a retention setting. Restore replaces the live data and rejects
 * unsuitable files. Cleanup removes old read stories along with their search and keyword traces.
 * Optimize and the integrity check are run after changes. The diagnostics report and the log
 * sanitizer are checked for the values they print and the parts they hide.
 */
using Microsoft.Data.Sqlite;
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 19: SettingsWindow's backup, restore, integrity, optimize, cleanup, retention and diagnostics.</summary>
public sealed class MaintenanceTests
{
    [Fact]
    public async Task BackupAndRestoreBringBackTheBackedUpLibrary()
    {
        await using var library = await TestLibrary.CreateAsync();
        var database = new DatabaseManager(library.Store);
        await library.AddSourceAsync("Kept", "https://kept.example/feed.xml");

        // False asks for a manual backup, named with date and time down to the second.
        var backup = await database.CreateBackupAsync(false);
        Assert.Equal(Path.Combine(library.Folder, "Backups"), Path.GetDirectoryName(backup));
        Assert.Matches(@"^pelvovo-\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.db$", Path.GetFileName(backup));

        await library.AddSourceAsync("Later", "https://later.example/feed.xml");
        // The source added after the backup is gone after restore, and only Kept remains.
        await database.RestoreAsync(backup);

        // This is SQLite's integrity_check result, which reads "ok" for a healthy database.
        Assert.Equal("ok", await database.CheckIntegrityAsync());
        Assert.Equal(["Kept"], (await library.Store.GetSourcesAsync()).Select(x => x.Name).ToArray());
    }

    [Fact]
    public async Task RestoreRefusesTheActiveDatabaseMissingFilesAndForeignSqliteFiles()
    {
        await using var library = await TestLibrary.CreateAsync();
        var database = new DatabaseManager(library.Store);
        await library.AddSourceAsync();

        // Restoring from the live database file itself is refused with ArgumentException, before
        // any file work.
        await Assert.ThrowsAsync<ArgumentException>(() => database.RestoreAsync(library.Store.DatabasePath));
        await Assert.ThrowsAsync<FileNotFoundException>(() => database.RestoreAsync(Path.Combine(library.Folder, "none.db")));
        var foreign = Path.Combine(library.Folder, "notes.db");
        // Pooling=False makes disposal close the file handle instead of leaving the connection in
        // the pool.
        await using (var other = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            await other.OpenAsync();
            var create = other.CreateCommand();
            create.CommandText = "CREATE TABLE notes(text TEXT); INSERT INTO notes VALUES('x')";
            await create.ExecuteNonQueryAsync();
        }
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => database.RestoreAsync(foreign));
        Assert.Equal("This file is not a PELVOVO library backup.", error.Message);
        // After a failed restore, the library still holds its one source.
        Assert.Single(await library.Store.GetSourcesAsync());
    }

    [Fact]
    public async Task DailyBackupIsMadeOncePerDayUnderTheDatesName()
    {
        await using var library = await TestLibrary.CreateAsync();
        var database = new DatabaseManager(library.Store);
        var expected = Path.Combine(database.BackupDirectory, $"pelvovo-{DateTime.Now:yyyy-MM-dd}.db");

        // The first call creates a daily backup named only by the local date.
        Assert.Equal(expected, await database.CreateDailyBackupIfMissingAsync());
        var stamp = DateTime.Now.AddHours(-1);
        File.SetLastWriteTime(expected, stamp);
        await library.AddSourceAsync();

        // A backup for today already exists, so the call returns its path without writing. The
        // unchanged write time proves this even though the library changed in between.
        Assert.Equal(expected, await database.CreateDailyBackupIfMissingAsync());
        // True requests the daily backup, which follows the same once-per-day rule as the call
        // above.
        Assert.Equal(expected, await database.CreateBackupAsync(true));
        Assert.Equal(stamp, File.GetLastWriteTime(expected));
        Assert.Single(Directory.GetFiles(database.BackupDirectory));
    }

    [Fact]
    public async Task PruneDeletesBackupsByLastWriteTimeWithTheRetentionSetting()
    {
        await using var library = await TestLibrary.CreateAsync();
        var database = new DatabaseManager(library.Store);
        Directory.CreateDirectory(database.BackupDirectory);
        string Old(string name, int days)
        {
            var path = Path.Combine(database.BackupDirectory, name);
            File.WriteAllText(path, "");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }
        // Named as if new, but written 20 days ago: the age comes from the file time.
        var stale = Old($"pelvovo-{DateTime.Now:yyyy-MM-dd}_00-00-00.db", 20);
        // The date in this name is old, but the file was written 10 days ago, which is within 14
        // days, so it survives.
        var tenDays = Old("pelvovo-2020-01-01.db", 10);
        // This file is older than any retention period but survives pruning, so files not named
        // like backups are left alone.
        var otherFile = Old("notes.db", 400);

        // An unset, non-numeric or out-of-range value (0 or 366) falls back to 14 days. Values
        // from 1 to 365 are used as given.
        foreach (var (value, days) in new[] { ((string?)null, 14), ("abc", 14), ("0", 14), ("366", 14), ("1", 1), ("365", 365), ("30", 30) })
        {
            if (value is not null) await library.Store.SaveSettingAsync("database.backupRetentionDays", value);
            Assert.Equal(days, await database.GetBackupRetentionDaysAsync());
        }
        // A retention of zero days is rejected instead of deleting every backup.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => database.PruneAsync(0));

        await database.PruneAsync(14);
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(tenDays));
        Assert.True(File.Exists(otherFile));

        await library.Store.SaveSettingAsync("database.backupRetentionDays", "5");
        // A manual backup also prunes using the saved setting: with 5 days, the 10-day-old file is
        // removed while the new backup stays.
        var manual = await database.CreateBackupAsync(false);
        Assert.True(File.Exists(manual));
        Assert.False(File.Exists(tenDays));
    }

    [Fact]
    public async Task CleanupRemovesOnlyOldReadStoriesAndOptimizeKeepsTheLibraryHealthy()
    {
        await using var library = await TestLibrary.CreateAsync();
        var source = await library.AddSourceAsync();
        var now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        var old = now.AddDays(-40);
        await library.Store.SaveStoriesAsync(source.Id, [
            TestLibrary.Story(source, "read", "Zeppelin museum opens wing", old),
            TestLibrary.Story(source, "unread", "Harbour tunnel plans shelved", old.AddHours(1)),
            TestLibrary.Story(source, "starred", "Violin maker wins award", old.AddHours(2)),
            TestLibrary.Story(source, "offline", "Glacier retreat measured", old.AddHours(3)),
            TestLibrary.Story(source, "recent", "Tram line extension approved", now.AddDays(-5))]);
        // Four stories are marked read and the unread one is left. Of the read ones, starred,
        // offline and recent are each protected by another rule below.
        foreach (var key in new[] { "read", "starred", "offline", "recent" }) await library.Store.MarkReadAsync($"{source.Id}:{key}");
        await library.Store.SetStarredAsync($"{source.Id}:starred", true);
        // True saves the story for offline reading, which keeps it from cleanup even though it is
        // old and read.
        await library.Store.UpdateStoryContentAsync($"{source.Id}:offline", "Saved text", "/offline/article.html", true);
        await library.Store.AddKeywordRuleAsync("Museums", "museum");
        // The museum hit on the read story lets the test check that cleanup removes keyword hits
        // too.
        Assert.Equal(1, await library.Store.ApplyRuleToArchiveAsync("museum"));

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => library.Store.CleanupOldStoriesAsync(0, now));
        // Only the 40-day-old read story that is neither starred nor saved offline is deleted. The
        // 5-day-old read story is newer than the 30-day cutoff.
        Assert.Equal(1, await library.Store.CleanupOldStoriesAsync(30, now));

        Assert.Equal(["Tram line extension approved", "Glacier retreat measured", "Violin maker wins award", "Harbour tunnel plans shelved"],
            (await library.Store.GetStoriesAsync()).Select(x => x.Title).ToArray());
        // The deleted story is gone from the search index and its keyword hit is removed.
        Assert.Empty(await library.Store.SearchStoryIdsAsync("Zeppelin"));
        Assert.Empty(await library.Store.GetKeywordHitsAsync(Assert.Single(await library.Store.GetKeywordRulesAsync()).Id));

        var database = new DatabaseManager(library.Store);
        await database.OptimizeAsync();
        Assert.Equal("ok", await database.CheckIntegrityAsync());
        // Search still finds a remaining story after optimizing, and the lower-case query shows
        // search ignores case.
        Assert.Single(await library.Store.SearchStoryIdsAsync("glacier"));
    }

    [Fact]
    public async Task DiagnosticReportShowsHealthAndCountsAndTheSanitizerRedacts()
    {
        await using var library = await TestLibrary.CreateAsync();
        var source = await library.AddSourceAsync();
        await library.Store.SaveStoriesAsync(source.Id, [
            TestLibrary.Story(source, "a", "First story", DateTime.UtcNow.AddHours(-1)),
            TestLibrary.Story(source, "b", "Second story about rails", DateTime.UtcNow.AddHours(-2))]);
        await library.Store.MarkReadAsync($"{source.Id}:a");
        await library.Store.AddMonitorAsync("Status", "https://status.example.com/");

        var report = await DiagnosticsService.BuildReportAsync(library.Store, new DatabaseManager(library.Store));

        foreach (var line in new[] { "Integrity check: ok", "Sources: 1", "Articles: 2", "Unread articles: 1", "Website monitors: 1", "Software projects: 0" })
            Assert.Contains(line + Environment.NewLine, report);
        Assert.Matches(@"Database size: [1-9]\d* bytes", report);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Full URLs, including credentials, query and a private IP host, become <url>. The home
        // folder becomes <user-home> even when written in upper case.
        Assert.Equal("GET <url> failed (see <url>) in <user-home>/a.log and <user-home>/B.LOG",
            AppLogger.Sanitize($"GET https://user:pw@example.com/feed?id=1 failed (see http://10.0.0.1/x) in {home}/a.log and {home.ToUpperInvariant()}/B.LOG"));
    }
}
