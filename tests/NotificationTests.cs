/*
 * Checks WindowsNotificationService against the library store. Settings for kinds, quiet hours and
 * sound are written through one service and read back by a new one after LoadAsync. Quiet-hours
 * checks use a time of day. ShowNew filters the store's notification rows, which are listed newest
 * first: a row counts only if it was added after loading, has not been seen, is of an enabled kind
 * and falls outside quiet hours. The last test covers the store's listing and per-row read flag.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Jobs 15 and 16: the Notifications Center and the Windows notification settings.</summary>
public sealed class NotificationTests
{
    /// <summary>
    /// A fixed noon outside every quiet-hours window used below, passed to ShowNew as the current
    /// time.
    /// </summary>
    private static readonly DateTime Noon = new(2026, 12, 1, 12, 0, 0);
    private static readonly string[] Kinds = ["new-article", "website-change", "keyword-match", "software-release", "source-error"];

    [Fact]
    public async Task SettingsSavedByOneServiceAreReadBackAfterARestart()
    {
        await using var library = await TestLibrary.CreateAsync();
        using var first = new WindowsNotificationService(library.Store);
        await first.LoadAsync();
        // Defaults after loading an empty library: every kind enabled, quiet hours off, system
        // default sound.
        Assert.All(Kinds, kind => Assert.True(first.IsEnabled(kind)));
        Assert.False(first.QuietHoursEnabled);
        Assert.Equal("System default", first.SoundMode);

        // As SettingsWindow's checkbox, "Save quiet hours" and sound box.
        await first.SetEnabledAsync("keyword-match", false);
        await first.SetQuietHoursAsync(true, new TimeSpan(21, 30, 0), new TimeSpan(6, 45, 0));
        await first.SetSoundModeAsync("Event-specific");
        // An unknown sound mode is refused with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => first.SetSoundModeAsync("Loud"));

        using var second = new WindowsNotificationService(library.Store);
        await second.LoadAsync();
        // A second service reads the saved values back from the store, proving they were persisted
        // and not only held in the first service.
        Assert.Equal(Kinds.Select(x => x != "keyword-match"), Kinds.Select(second.IsEnabled));
        Assert.Equal((true, new TimeSpan(21, 30, 0), new TimeSpan(6, 45, 0)), (second.QuietHoursEnabled, second.QuietHoursStart, second.QuietHoursEnd));
        Assert.Equal("Event-specific", second.SoundMode);
    }

    [Fact]
    public async Task QuietHoursIncludeTheStartExcludeTheEndAndMayCrossMidnight()
    {
        await using var library = await TestLibrary.CreateAsync();
        using var service = new WindowsNotificationService(library.Store);
        await service.LoadAsync();
        static TimeSpan At(int h, int m = 0) => new(h, m, 0);

        await service.SetQuietHoursAsync(true, At(22), At(7));
        // The window runs from 22:00 to 7:00 across midnight. 22:00 counts as quiet, 7:00 does
        // not, and 21:59 falls just before the start.
        Assert.Equal([true, true, true, false, false, false],
            new[] { At(22), At(23, 30), At(3), At(7), At(12), At(21, 59) }.Select(service.IsQuietTime));

        await service.SetQuietHoursAsync(true, At(13), At(15));
        Assert.Equal([false, true, true, false], new[] { At(12, 59), At(13), At(14, 59), At(15) }.Select(service.IsQuietTime));

        // Equal start and end give an empty window, not a full day.
        await service.SetQuietHoursAsync(true, At(8), At(8));
        Assert.False(service.IsQuietTime(At(8)));

        // When quiet hours are off, no time is quiet, even inside the stored range.
        await service.SetQuietHoursAsync(false, At(0), At(23, 59));
        Assert.False(service.IsQuietTime(At(12)));
    }

    [Fact]
    public async Task ShowNewHandsOnOnlyUnseenRowsOfEnabledKindsOutsideQuietHours()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var source = await library.AddSourceAsync();
        await store.SetErrorAsync(source.Id, "HTTP 500");
        using var service = new WindowsNotificationService(store);
        await service.LoadAsync();
        // The row written before the start counts as shown.
        Assert.Empty(service.ShowNew(await store.GetNotificationsAsync(), Noon));

        // Turning off new-article stops it from being shown, but the store still records those
        // rows, as the list on the next lines shows.
        await service.SetEnabledAsync("new-article", false);
        await store.AddKeywordRuleAsync("Chips", "chip");
        var story = TestLibrary.Story(source, "a", "Chip makers report record quarter", DateTime.UtcNow);
        await store.SaveStoriesAsync(source.Id, [story]);
        await store.EvaluateKeywordsAsync([story]);
        await store.SetErrorAsync(source.Id, "HTTP 503");
        var rows = await store.GetNotificationsAsync();
        // Newest first: the 503 error, the keyword hit, the new-article row from saving, and the
        // 500 error written before loading.
        Assert.Equal(["source-error", "keyword-match", "new-article", "source-error"], rows.Select(x => x.Kind));

        // On Linux the sound and the balloon fail inside ShowNew and are logged.
        var shown = service.ShowNew(rows, Noon);
        // Returned oldest first. The new-article row is skipped because its kind is disabled, and
        // the 500 error is skipped because it came before loading.
        Assert.Equal([("keyword-match", "Chip makers report record quarter"), ("source-error", "HTTP 503")], shown.Select(x => (x.Kind, x.Body)));
        // Rows already handed on are remembered, so the same list shows nothing the second time.
        Assert.Empty(service.ShowNew(rows, Noon));

        await service.SetQuietHoursAsync(true, new TimeSpan(22, 0, 0), new TimeSpan(7, 0, 0));
        await store.SetErrorAsync(source.Id, "Timed out");
        // At 23:00 the new error falls in the quiet window and is not shown.
        Assert.Empty(service.ShowNew(await store.GetNotificationsAsync(), Noon.AddHours(11)));
        // Back at noon, the same row still does not appear, so a row held back during quiet hours
        // is dropped, not saved for later.
        Assert.Empty(service.ShowNew(await store.GetNotificationsAsync(), Noon));

        await store.SetErrorAsync(source.Id, "Name not resolved");
        Assert.Equal("Name not resolved", Assert.Single(service.ShowNew(await store.GetNotificationsAsync(), Noon)).Body);
    }

    [Fact]
    public async Task NotificationsCenterListsNewestFirstAndMarksOnlyTheSelectedRead()
    {
        await using var library = await TestLibrary.CreateAsync();
        var source = await library.AddSourceAsync();
        await library.Store.SetErrorAsync(source.Id, "HTTP 500");
        await library.Store.SaveStoriesAsync(source.Id, [TestLibrary.Story(source, "a", "Chip makers report record quarter", DateTime.UtcNow)]);

        var rows = await library.Store.GetNotificationsAsync();
        // Newest first: the new-article row from saving, then the earlier error, with titles of
        // the form kind text · source name.
        Assert.Equal([("new-article", "New publications · Example"), ("source-error", "Source update error · Example")], rows.Select(x => (x.Kind, x.Title)));
        Assert.All(rows, x => Assert.False(x.IsRead));

        // As NotificationsWindow's "Mark selected as read" with the older row selected.
        await library.Store.MarkNotificationReadAsync(rows[1].Id);
        // Only the selected older row becomes read, and the newer one stays unread.
        Assert.Equal([false, true], (await library.Store.GetNotificationsAsync()).Select(x => x.IsRead));
    }
}
