/*
 * Exercises source management against the store and FeedService. It covers adding a duplicate URL,
 * the address guard on discovery and fetch, editing, removing, refreshing from parsed JSON feeds,
 * a stalled download and error bookkeeping. CheckAsync and RecordFailureAsync replay a source
 * check's success and failure steps in the window's order, so the tests see the store as the app
 * leaves it. Feeds are parsed from inline JSON Feed documents rather than downloaded. The timeout
 * test is the exception: it serves a stalled response from a local listener acting as proxy.
 */
using System.Net;
using System.Net.Sockets;
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Jobs 2-5: adding, editing, removing and refreshing sources, and their status.</summary>
public sealed class SourcesTests
{
    /// <summary>
    /// DescribeError's exact text for an address refused by the guard; discovery and fetch must
    /// both produce it.
    /// </summary>
    private const string Blocked = "Адрес заблокирован: источники в локальной или зарезервированной сети запрещены.";

    /// <summary>
    /// Two items, of which only the first mentions chips or semiconductors, so the keyword rule
    /// matches one.
    /// </summary>
    private const string WireJson = """
        {"version":"https://jsonfeed.org/version/1.1","title":"Wire","items":[
         {"id":"w1","url":"https://wire.example/chip-plant","title":"Chip plant opens in Ohio","summary":"A new semiconductor plant.","date_published":"2026-12-01T08:00:00Z"},
         {"id":"w2","url":"https://wire.example/rail","title":"Rail line reaches the coast","summary":"Trains run daily.","date_published":"2026-11-30T08:00:00Z"}]}
        """;

    /// <summary>
    /// The first item carries an encoded ampersand in its title, HTML content, an author and an
    /// image. The second has plain text and matches the keyword rule.
    /// </summary>
    private const string Json = """
        {"version":"https://jsonfeed.org/version/1.1","title":"Jay","items":[
         {"id":"j1","url":"https://jay.example/comet","title":"Comet &amp; moon align","content_html":"<p>Astronomers watch the sky.</p>","date_published":"2026-12-02T10:00:00Z","authors":[{"name":"Ann Cole"}],"image":"https://jay.example/comet.jpg"},
         {"id":"j2","url":"https://jay.example/fab","title":"Semiconductor fab expands","content_text":"More capacity.","date_published":"2026-12-01T09:00:00Z"}]}
        """;

    /// <summary>What MainWindow.CheckSourceAsync does after a download, in its order.</summary>
    private static async Task<(int Added, int Matches)> CheckAsync(LibraryStore store, FeedSource source, List<Story> stories, string etag = "", string lastModified = "")
    {
        // Saving first yields the count of new stories, keywords are then evaluated on the same
        // list, and success is recorded last. An exception in either earlier step therefore leaves
        // the source without a new success stamp.
        var added = await store.SaveStoriesAsync(source.Id, stories);
        var matches = await store.EvaluateKeywordsAsync(stories);
        await store.SetSuccessAsync(source.Id, etag, lastModified);
        return (added, matches);
    }

    /// <summary>MainWindow.CheckSourceAsync's catch.</summary>
    private static Task RecordFailureAsync(LibraryStore store, FeedSource source, Exception ex) =>
        store.SetErrorAsync(source.Id, FeedService.DescribeError(ex), ex is FeedFetchException fetch ? (int)fetch.FeedStatusCode : null);

    /// <summary>
    /// Counts stored notifications of one kind.
    /// </summary>
    private static async Task<int> CountAsync(LibraryStore store, string kind) => (await store.GetNotificationsAsync()).Count(x => x.Kind == kind);

    /// <summary>
    /// A second source with the same URL is dropped: one source remains, with the first name and
    /// category. A new source starts with empty error and success fields and a null status code.
    /// </summary>
    [Fact]
    public async Task AddSourceKeepsTheFirstNameForADuplicateUrl()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        await store.SaveSourceAsync(new FeedSource { Name = "Tech Daily", Url = "https://tech.example/feed", Category = "Tech" });
        await store.SaveSourceAsync(new FeedSource { Name = "Other name", Url = "https://tech.example/feed", Category = "Misc" });

        var saved = Assert.Single(await store.GetSourcesAsync());
        Assert.Equal(("Tech Daily", "Tech", "https://tech.example/feed"), (saved.Name, saved.Category, saved.Url));
        Assert.Equal(("", "", null), (saved.LastError, saved.LastSuccessUtc, saved.LastStatusCode));
    }

    /// <summary>
    /// Discovery and fetch of a loopback URL both fail with the guard's message. The fetch error is
    /// not a FeedFetchException, so a recorded failure would carry no status code, and no story is
    /// saved.
    /// </summary>
    [Fact]
    public async Task LoopbackAddressesAreRefusedForDiscoveryAndFetch()
    {
        await using var library = await TestLibrary.CreateAsync();
        var feeds = new FeedService();
        var discover = await Assert.ThrowsAnyAsync<Exception>(() => feeds.DiscoverAsync("http://127.0.0.1:9/feed"));
        Assert.Equal(Blocked, FeedService.DescribeError(discover));

        var local = await library.AddSourceAsync("Local", "http://127.0.0.1:9/feed");
        var fetch = await Assert.ThrowsAnyAsync<Exception>(() => feeds.FetchAsync(local));
        Assert.IsNotType<FeedFetchException>(fetch);
        Assert.Equal(Blocked, FeedService.DescribeError(fetch));
        Assert.Empty(await library.Store.GetStoriesAsync());
    }

    /// <summary>
    /// Editing changes name, URL and category and resets every fetch field, including ETag,
    /// Last-Modified and status code. The source's story is then found by the new source name and
    /// not the old one, though its title mentions neither.
    /// </summary>
    [Fact]
    public async Task EditSourceRenamesItsStoriesInSearchAndClearsFetchState()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var source = await library.AddSourceAsync("Northwind", "https://north.example/feed");
        await store.SaveStoriesAsync(source.Id, [TestLibrary.Story(source, "1", "Harbor reopens", new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc))]);
        await store.SetSuccessAsync(source.Id, "\"v1\"", "Tue, 01 Dec 2026 08:00:00 GMT");
        await store.SetErrorAsync(source.Id, "HTTP 500 (Server Error)", 500);

        await store.UpdateSourceAsync(source.Id, new FeedSource { Name = "Zephyr Wire", Url = "https://zephyr.example/feed", Category = "World" });

        var edited = Assert.Single(await store.GetSourcesAsync());
        Assert.Equal(("Zephyr Wire", "https://zephyr.example/feed", "World"), (edited.Name, edited.Url, edited.Category));
        Assert.Equal(("", "", "", "", "", null), (edited.LastError, edited.LastAttemptUtc, edited.LastSuccessUtc, edited.ETag, edited.LastModified, edited.LastStatusCode));
        var found = Assert.Single(await store.GetStoriesAsync(new StoryCriteria { Search = "zephyr" }));
        Assert.Equal("Zephyr Wire", found.SourceName);
        Assert.Empty(await store.GetStoriesAsync(new StoryCriteria { Search = "northwind" }));
    }

    [Fact]
    public async Task EditingAMissingSourceOrATakenUrlThrowsAndChangesNothing()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var first = await library.AddSourceAsync("First", "https://one.example/feed");
        await library.AddSourceAsync("Second", "https://two.example/feed");
        await store.SaveStoriesAsync(first.Id, [TestLibrary.Story(first, "1", "Bridge opens", new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc))]);

        // An id that matches no source throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateSourceAsync(first.Id + 100, new FeedSource { Name = "Ghost", Url = "https://ghost.example/feed" }));
        // Taking another source's URL fails with SqliteException. Afterwards names, URLs and
        // search by the old name are all unchanged.
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => store.UpdateSourceAsync(first.Id, new FeedSource { Name = "Renamed", Url = "https://two.example/feed" }));

        Assert.Equal(["First|https://one.example/feed", "Second|https://two.example/feed"], (await store.GetSourcesAsync()).Select(x => x.Name + "|" + x.Url));
        Assert.Single(await store.GetStoriesAsync(new StoryCriteria { Search = "First" }));
        Assert.Empty(await store.GetStoriesAsync(new StoryCriteria { Search = "Renamed" }));
    }

    /// <summary>
    /// Both stories match 'rocket' and both get an AI note, so search rows, keyword matches and
    /// notes exist for each source. Removing Alpha must delete all of its data and keep Beta's.
    /// </summary>
    [Fact]
    public async Task RemoveSourceDeletesItsStoriesSearchRowsKeywordMatchesAndNotes()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var alpha = await library.AddSourceAsync("Alpha", "https://a.example/feed");
        var beta = await library.AddSourceAsync("Beta", "https://b.example/feed");
        var time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        var gone = TestLibrary.Story(alpha, "1", "Orbital launch delayed", time, "Rocket engines tested");
        var kept = TestLibrary.Story(beta, "1", "Station gets supplies", time.AddDays(-10), "Rocket docking went well");
        await store.SaveStoriesAsync(alpha.Id, [gone]);
        await store.SaveStoriesAsync(beta.Id, [kept]);
        await store.AddKeywordRuleAsync("Rockets", "rocket");
        Assert.Equal(2, await store.EvaluateKeywordsAsync([gone, kept]));
        await store.SaveAiNoteAsync(gone.Id, new AiNote { Summary = "gone" });
        await store.SaveAiNoteAsync(kept.Id, new AiNote { Summary = "kept" });

        await store.RemoveSourceAsync(alpha.Id);

        Assert.Equal("Beta", Assert.Single(await store.GetSourcesAsync()).Name);
        Assert.Equal(kept.Id, Assert.Single(await store.GetStoriesAsync()).Id);
        Assert.Equal([kept.Id], await store.SearchStoryIdsAsync("rocket"));
        // The dashboard's keyword match count falls from 2 to 1.
        Assert.Equal(1, (await store.GetDashboardSnapshotAsync(DateTime.UtcNow)).KeywordMatches);
        Assert.Null(await store.GetAiNoteAsync(gone.Id));
        Assert.Equal("kept", (await store.GetAiNoteAsync(kept.Id))?.Summary);
    }

    /// <summary>
    /// Wire adds 2 stories and 1 keyword match (the chip plant), and Jay adds 2 and 1 (the
    /// semiconductor fab). Checking the same items again adds nothing and counts no match. Only 2
    /// new-article notifications follow 4 new stories, so they are not raised one per story.
    /// </summary>
    [Fact]
    public async Task RefreshSavesNewStoriesMatchesKeywordsAndRecordsSuccess()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var wire = await library.AddSourceAsync("Wire", "https://wire.example/rss.xml");
        var jay = await library.AddSourceAsync("Jay", "https://jay.example/feed.json", "Science");
        await store.AddKeywordRuleAsync("Chips", "chip OR semiconductor");
        // The successful check must clear this earlier 503 error.
        await store.SetErrorAsync(wire.Id, "HTTP 503 (Service Unavailable)", 503);

        Assert.Equal((2, 1), await CheckAsync(store, wire, FeedService.ParseJsonFeed(wire, WireJson), "\"v1\"", "Tue, 01 Dec 2026 08:00:00 GMT"));
        Assert.Equal((2, 1), await CheckAsync(store, jay, FeedService.ParseJsonFeed(jay, Json)));
        Assert.Equal((0, 0), await CheckAsync(store, wire, FeedService.ParseJsonFeed(wire, WireJson), "\"v1\"", "Tue, 01 Dec 2026 08:00:00 GMT"));
        Assert.Equal((0, 0), await CheckAsync(store, jay, FeedService.ParseJsonFeed(jay, Json)));

        Assert.Equal(2, await CountAsync(store, "new-article"));
        Assert.Equal(2, await CountAsync(store, "keyword-match"));
        var stories = await store.GetStoriesAsync();
        Assert.Equal(4, stories.Count);
        var comet = stories.Single(x => x.Url == "https://jay.example/comet");
        // JSON Feed fields map onto Story: the encoded ampersand is decoded, and the author and
        // image are kept.
        Assert.Equal(("Comet & moon align", "Jay", "Ann Cole", "https://jay.example/comet.jpg"), (comet.Title, comet.SourceName, comet.Author, comet.ImageUrl));
        Assert.Equal(new DateTime(2026, 12, 2, 10, 0, 0, DateTimeKind.Utc), comet.PublishedUtc);
        // content_html is stored as plain text, without the paragraph tags.
        Assert.Equal("Astronomers watch the sky.", await store.GetStoryContentAsync(comet.Id));

        var status = (await store.GetSourcesAsync()).Single(x => x.Id == wire.Id);
        Assert.Equal(("", null, "\"v1\"", "Tue, 01 Dec 2026 08:00:00 GMT"), (status.LastError, status.LastStatusCode, status.ETag, status.LastModified));
        Assert.NotEqual("", status.LastSuccessUtc);
        // A success stamps the attempt and the success time with the same value.
        Assert.Equal(status.LastAttemptUtc, status.LastSuccessUtc);
        Assert.StartsWith("Last success: ", status.LastSuccessLabel);
    }

    /// <summary>
    /// The fake proxy promises 1000 body bytes but sends five, so the fetch can only end through
    /// FeedService's own timeout. It must fail within 60 seconds with an
    /// OperationCanceledException, which DescribeError turns into its timeout text.
    /// </summary>
    [Fact]
    public async Task AFeedBodyThatStallsAfterItsHeadersTimesOut()
    {
        await using var library = await TestLibrary.CreateAsync();
        var source = await library.AddSourceAsync("Stalled", "http://203.0.113.7/feed.xml");
        // A documentation address passes the address guard; the request goes to the system proxy,
        // a server on this machine that sends the feed's headers and then no more bytes.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port, read back from LocalEndpoint below.
        proxy.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await proxy.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            // Reads the proxied request once before answering.
            await stream.ReadAsync(buffer);
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: application/rss+xml\r\nContent-Length: 1000\r\n\r\n<rss>"u8.ToArray());
            // Keeps the connection open until the client closes it.
            while (await stream.ReadAsync(buffer) > 0) { }
        });
        // DefaultProxy is process-wide, so the old value is kept here and restored in finally
        // along with UseSystemProxy; leaving either changed would affect other tests.
        var systemProxy = HttpClient.DefaultProxy;
        // Local addresses bypass it, so the AI tests' servers on 127.0.0.1 are still reached directly.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}", BypassOnLocal: true);
        FeedService.UseSystemProxy = true;
        try
        {
            var fetch = new FeedService().FetchAsync(source);
            // WhenAny returning the fetch task itself shows the fetch ended before the 60-second
            // guard.
            Assert.Same(fetch, await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(60))));
            await RecordFailureAsync(library.Store, source, await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fetch));
            Assert.StartsWith("Тайм-аут", Assert.Single(await library.Store.GetSourcesAsync()).LastError);
            // serve only completes after the client has closed the connection.
            await serve;
        }
        finally { FeedService.UseSystemProxy = false; HttpClient.DefaultProxy = systemProxy; }
    }

    /// <summary>
    /// A 404 is stored as its description and status code, with an attempt stamp but no success. It
    /// raises one source-error notice titled with the source name. Recording the same error again
    /// adds no second notice.
    /// </summary>
    [Fact]
    public async Task SourceErrorsAreStoredAndNotifiedOncePerChange()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var source = await library.AddSourceAsync("Local", "http://127.0.0.1:9/feed");
        async Task<FeedSource> Read() => Assert.Single(await store.GetSourcesAsync());

        var notFound = new FeedFetchException(HttpStatusCode.NotFound, "Not Found");
        await RecordFailureAsync(store, source, notFound);
        var failed = await Read();
        Assert.Equal(("HTTP 404 (Not Found)", 404, ""), (failed.LastError, failed.LastStatusCode, failed.LastSuccessUtc));
        Assert.NotEqual("", failed.LastAttemptUtc);
        Assert.Equal("No successful fetch yet", failed.LastSuccessLabel);
        var notice = Assert.Single(await store.GetNotificationsAsync());
        Assert.Equal(("source-error", "Source update error · Local", "HTTP 404 (Not Found)"), (notice.Kind, notice.Title, notice.Body));

        await RecordFailureAsync(store, source, notFound);
        Assert.Equal(1, await CountAsync(store, "source-error"));
    }
}
