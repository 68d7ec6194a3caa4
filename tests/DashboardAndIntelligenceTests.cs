/*
 * Checks the library store's dashboard snapshot, the engine's daily brief and the trend detector
 * against fixed sets of stories. The dashboard test counts sources, stories, unread items,
 * monitors and projects, then checks how story times fall into 24 hourly and 7 daily buckets
 * around the shared Now. The brief test uses a fake model provider to see the prompt that is sent,
 * and that no call is made for an empty list. The trend test works out which title words qualify
 * and how they are ranked.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 17 (DashboardWindow) and job 18 (IntelligenceWindow: daily brief and trends).</summary>
public sealed class DashboardAndIntelligenceTests
{
    /// <summary>Local noon, so the dashboard's local day buckets hold in any time zone.</summary>
    private static readonly DateTime Now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Local).ToUniversalTime();

    [Fact]
    public async Task DashboardSnapshotCountsTheLibraryAndBucketsRecentStories()
    {
        await using var library = await TestLibrary.CreateAsync();
        // The snapshot is taken before anything is added, so the placeholder release text is
        // checked while no project exists.
        var empty = await library.Store.GetDashboardSnapshotAsync(Now);
        Assert.Equal("No release checks yet", empty.LatestRelease);

        var source = await library.AddSourceAsync();
        await library.AddSourceAsync("Second", "https://second.example/feed.xml");
        await library.Store.SaveStoriesAsync(source.Id, [
            TestLibrary.Story(source, "recent", "Chip plant opens in Texas", Now.AddHours(-2.5)),
            TestLibrary.Story(source, "two-days", "Rail strike talks resume", Now.AddDays(-2)),
            TestLibrary.Story(source, "old", "Museum reopens after repairs", Now.AddDays(-10)),
            TestLibrary.Story(source, "future", "Embargoed product launch", Now.AddDays(1))]);
        // Story ids take the form "{sourceId}:{key}". Marking the 10-day-old story read leaves 3
        // of the 4 unread.
        await library.Store.MarkReadAsync($"{source.Id}:old");
        await library.Store.AddMonitorAsync("Status page", "https://status.example.com/");
        await library.Store.AddSoftwareProjectAsync("Tool", "owner/tool");
        var project = Assert.Single(await library.Store.GetSoftwareProjectsAsync());
        await library.Store.SaveSoftwareReleaseAsync(project.Id, new SoftwareRelease { Tag = "v2.0", Title = "v2.0" });

        var snapshot = await library.Store.GetDashboardSnapshotAsync(Now);

        // Articles counts all four stories, including the future-dated and 10-day-old ones, so the
        // activity windows do not limit the totals.
        Assert.Equal((2, 4, 3, 1, 1), (snapshot.Sources, snapshot.Articles, snapshot.Unread, snapshot.MonitoredSites, snapshot.SoftwareProjects));
        Assert.Equal("Tool · v2.0", snapshot.LatestRelease);
        Assert.Equal(24, snapshot.HourlyActivity.Count);
        // Only the story from 2.5 hours ago lands in the hourly buckets, at index 21, which is 23
        // minus its 2 whole elapsed hours. The future and older stories add nothing, so the sum is
        // 1.
        Assert.Equal(1, snapshot.HourlyActivity[21]);
        Assert.Equal(1, snapshot.HourlyActivity.Sum());
        Assert.Equal(7, snapshot.DailyActivity.Count);
        // Now is local noon, so 2.5 hours earlier is still today, in the last bucket. The story
        // from two days ago sits two buckets back at index 4, and the 10-day-old and future
        // stories fall outside all seven buckets.
        Assert.Equal(1, snapshot.DailyActivity[6]);
        Assert.Equal(1, snapshot.DailyActivity[4]);
        Assert.Equal(2, snapshot.DailyActivity.Sum());
    }

    [Fact]
    public async Task DailyBriefSendsRecentStoriesNumberedAndSkipsTheModelWhenThereAreNone()
    {
        await using var library = await TestLibrary.CreateAsync();
        var provider = new FakeProvider { Answer = "brief" };
        var engine = new IntelligenceEngine(library.Store, provider);

        // With no stories in the window, the fixed message comes back and the provider is never
        // called.
        Assert.Equal("No publications were found for the selected period.", await engine.DailyBriefAsync(await library.Store.GetStoriesSinceAsync(DateTime.UtcNow.AddDays(-1), 30)));
        Assert.Empty(provider.Prompts);

        var source = await library.AddSourceAsync();
        await library.Store.SaveStoriesAsync(source.Id, [
            TestLibrary.Story(source, "new", "Parliament passes energy bill", DateTime.UtcNow.AddHours(-1)),
            TestLibrary.Story(source, "older", "Port strike ends", DateTime.UtcNow.AddHours(-3)),
            TestLibrary.Story(source, "stale", "Last week's storm damage tallied", DateTime.UtcNow.AddDays(-3))]);

        // The one-day window keeps the two stories from the last few hours and drops the
        // three-day-old one. The cap of 30 is not reached.
        var brief = await engine.DailyBriefAsync(await library.Store.GetStoriesSinceAsync(DateTime.UtcNow.AddDays(-1), 30));

        Assert.Equal("brief", brief);
        // The brief takes exactly one provider call, sent with a null response format.
        var (prompt, format) = Assert.Single(provider.Prompts);
        Assert.Null(format);
        // Stories are numbered from 1, newest first, and each is prefixed with its source name in
        // brackets.
        Assert.Contains("1. [Example] Parliament passes energy bill", prompt);
        Assert.Contains("2. [Example] Port strike ends", prompt);
        Assert.DoesNotContain("storm", prompt);
    }

    [Fact]
    public void TrendsNeedTwoRecentTitlesAndRankByMomentum()
    {
        Story At(string title, double daysAgo) => new() { Title = title, PublishedUtc = Now.AddDays(-daysAgo) };
        var stories = new List<Story>
        {
            At("Quantum chip sets record", 1), At("New quantum computer news", 2), At("The QUANTUM era, quantum again", 7),
            At("Quantum startup raises funds", 8),
            At("Solar farm approved", 1), At("Solar prices fall", 3),
            At("Drought hits farms", 2), At("Drought worsens", 5), At("Drought eases", 10), At("Drought returns", 12), At("Drought in 2020", 20),
            At("Comet visible tonight", 4), At("AI on TV", 1), At("AI on TV", 2),
        };

        var trends = TrendDetector.Detect(stories, Now);

        // Drought is listed even with momentum 0, so a term only needs two recent titles, not
        // growth. Comet (one title) and the words of the repeated "AI on TV" give no trend.
        Assert.Equal(["solar", "quantum", "drought"], trends.Select(x => x.Term).ToArray());
        var solar = trends[0];
        Assert.Equal((2, 0), (solar.RecentCount, solar.PriorCount));
        Assert.Equal(4.0, solar.Momentum, 6);
        var quantum = trends.Single(x => x.Term == "quantum");
        Assert.Equal((3, 1), (quantum.RecentCount, quantum.PriorCount));
        // Every assert fits (recent + 0.5) / (prior + 0.5) − 1. For quantum, the titles at 1, 2
        // and 7 days are recent and the one at 8 days is prior, giving 3.5 / 1.5 − 1. The repeated
        // word in the 7-day title counts only once. For solar, 2.5 / 0.5 − 1 = 4.
        Assert.Equal(3.5 / 1.5 - 1, quantum.Momentum, 6);
        var drought = trends.Single(x => x.Term == "drought");
        // For drought, the titles at 2 and 5 days are recent and those at 10 and 12 days are
        // prior, giving 2.5 / 2.5 − 1 = 0. The 20-day title lies outside both windows.
        Assert.Equal((2, 2, 0.0), (drought.RecentCount, drought.PriorCount, drought.Momentum));
    }

}
