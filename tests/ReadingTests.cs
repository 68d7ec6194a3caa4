/*
 * Covers the reading side of the store and its services: filtering, sorting, full-text search and
 * paging of stories, opening and starring, replacing content with fetched article text, offline
 * copies, per-story AI answers, smart filters and grouping of stories by URL. Most tests seed the
 * same four stories through SeedAsync. They then compare a comma-joined list of short keys built
 * by Keys, so each expected string states both which stories pass and in what order. Every test
 * opens its own TestLibrary and disposes it with await using.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Jobs 6-11: browsing, reading, full article, offline copies, per-story AI and smart filters.</summary>
public sealed class ReadingTests
{
    /// <summary>
    /// 23 characters repeated 40 times gives 920 characters, well over the 400 that ListOnly keeps,
    /// so the paging test can tell the truncated list content from the full content.
    /// </summary>
    private static readonly string LongText = string.Concat(Enumerable.Repeat("superconducting qubits ", 40));

    /// <summary>
    /// Newest first: a1 (1 day, image), b1 (2 days), a2 (5 days), b2 (20 days, image). Alpha Wire
    /// is Tech, Beta Journal is Science.
    /// </summary>
    private static async Task<Dictionary<string, Story>> SeedAsync(TestLibrary library)
    {
        var alpha = await library.AddSourceAsync("Alpha Wire", "https://alpha.example/feed", "Tech");
        var beta = await library.AddSourceAsync("Beta Journal", "https://beta.example/feed", "Science");
        var now = DateTime.UtcNow;
        // a1 is the only story whose content is LongText, so searches for its words can find only
        // a1.
        var a1 = TestLibrary.Story(alpha, "a1", "Quantum processor unveiled", now.AddDays(-1), LongText, "Dana Reed");
        var a2 = TestLibrary.Story(alpha, "a2", "Harbor strike ends", now.AddDays(-5), "Dock workers return.", "Ann Cole");
        var b1 = TestLibrary.Story(beta, "b1", "Comet visible tonight", now.AddDays(-2), "Bring a telescope.", "Eli Park");
        var b2 = TestLibrary.Story(beta, "b2", "Glacier survey published", now.AddDays(-20), "Ice cores measured.", "Bo Diaz");
        // Only a1 and b2 get an image URL, which is exactly the pair ImageOnly is expected to
        // keep.
        a1.ImageUrl = "https://alpha.example/q.jpg";
        b2.ImageUrl = "https://beta.example/g.jpg";
        // Saving per source ties each story to alpha or beta, which the source, source-name and
        // category filters and sorts rely on.
        await library.Store.SaveStoriesAsync(alpha.Id, [a1, a2]);
        await library.Store.SaveStoriesAsync(beta.Id, [b1, b2]);
        // Keyed by short name so tests can pass each seeded story, and its Id, to store calls.
        return new() { ["a1"] = a1, ["a2"] = a2, ["b1"] = b1, ["b2"] = b2 };
    }

    /// <summary>
    /// Takes the part of each Id after its first colon; for an Id with no colon IndexOf gives -1,
    /// the slice starts at 0 and the whole Id is kept. Example: an Id ending in ':b1' yields 'b1',
    /// and stories a1 then b1 become 'a1,b1'.
    /// </summary>
    private static string Keys(IEnumerable<Story> stories) => string.Join(",", stories.Select(x => x.Id[(x.Id.IndexOf(':') + 1)..]));

    private static async Task<string> KeysAsync(LibraryStore store, StoryCriteria criteria) => Keys(await store.GetStoriesAsync(criteria));

    /// <summary>
    /// b1 is marked read and a2 starred first, so each of those filters has exactly one story to
    /// drop or keep. Text filters match part of a field regardless of case: 'reed' finds a1's
    /// author, 'journal' the Beta Journal source and 'TECH' the Tech category.
    /// </summary>
    [Fact]
    public async Task EachFilterKeepsOnlyMatchingStories()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);
        await store.MarkReadAsync(s["b1"].Id);
        await store.SetStarredAsync(s["a2"].Id, true);

        Assert.Equal("a1,b1,a2,b2", await KeysAsync(store, new StoryCriteria()));
        Assert.Equal("a1,a2,b2", await KeysAsync(store, new StoryCriteria { UnreadOnly = true }));
        Assert.Equal("a2", await KeysAsync(store, new StoryCriteria { StarredOnly = true }));
        Assert.Equal("a1,b2", await KeysAsync(store, new StoryCriteria { ImageOnly = true }));
        Assert.Equal("b1,b2", await KeysAsync(store, new StoryCriteria { SourceId = s["b1"].SourceId }));
        Assert.Equal("a1", await KeysAsync(store, new StoryCriteria { Author = "reed" }));
        Assert.Equal("b1,b2", await KeysAsync(store, new StoryCriteria { SourceName = "journal" }));
        Assert.Equal("a1,a2", await KeysAsync(store, new StoryCriteria { Category = "TECH" }));
        Assert.Equal("b1", await KeysAsync(store, new StoryCriteria { Text = "Telescope" }));
        // MaxAgeDays 3 keeps a1 at 1 day and b1 at 2 days, and drops a2 at 5 and b2 at 20.
        Assert.Equal("a1,b1", await KeysAsync(store, new StoryCriteria { MaxAgeDays = 3 }));
        // Filters combine with AND: of the two recent stories only a1 is still unread, since b1
        // was marked read.
        Assert.Equal("a1", await KeysAsync(store, new StoryCriteria { UnreadOnly = true, MaxAgeDays = 3 }));
    }

    /// <summary>
    /// Each sort shows its secondary key. SourceAndDate puts Alpha Wire's a1, a2 before Beta
    /// Journal's b1, b2, each newest first. CategoryAndDate puts Science before Tech. AuthorAndDate
    /// orders by author name ascending, which for the seeded authors gives a2, b2, a1, b1.
    /// </summary>
    [Fact]
    public async Task EachSortOrdersTheList()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        await SeedAsync(library);

        // Sort 0 gives the same newest-first order that a default StoryCriteria gives in the
        // filter test.
        Assert.Equal("a1,b1,a2,b2", await KeysAsync(store, new StoryCriteria { Sort = 0 }));
        Assert.Equal("a1,a2,b1,b2", await KeysAsync(store, new StoryCriteria { Sort = StorySort.SourceAndDate }));
        Assert.Equal("b1,b2,a1,a2", await KeysAsync(store, new StoryCriteria { Sort = StorySort.CategoryAndDate }));
        Assert.Equal("a2,b2,a1,b1", await KeysAsync(store, new StoryCriteria { Sort = StorySort.AuthorAndDate }));
        // Oldest is the exact reverse of the default, from b2 at 20 days to a1 at 1 day.
        Assert.Equal("b2,a2,b1,a1", await KeysAsync(store, new StoryCriteria { Sort = StorySort.Oldest }));
    }

    /// <summary>
    /// Search covers content and source name as well as titles: 'qubit' reaches a1 only through
    /// LongText, and 'Beta' finds both Beta Journal stories through the source name.
    /// </summary>
    [Fact]
    public async Task SearchListOnlyAndPagingWorkAsTheListUsesThem()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);

        Assert.Equal("a1", await KeysAsync(store, new StoryCriteria { Search = "qubit" }));
        // Every word must appear in the same story, in any case; 'comet glacier' names two
        // different stories and so returns nothing.
        Assert.Equal("b1", await KeysAsync(store, new StoryCriteria { Search = "comet TONIGHT" }));
        Assert.Equal("b1,b2", await KeysAsync(store, new StoryCriteria { Search = "Beta" }));
        Assert.Equal("", await KeysAsync(store, new StoryCriteria { Search = "comet glacier" }));
        // Punctuation-only input, and text with quotes, operator words and an open parenthesis,
        // return an empty list rather than throwing.
        Assert.Equal("", await KeysAsync(store, new StoryCriteria { Search = "!!! -- _" }));
        Assert.Equal("", await KeysAsync(store, new StoryCriteria { Search = "\"AND\" OR NEAR(" }));

        // An empty Search filters nothing, so the two pages together walk all four stories in
        // default order.
        var list = new StoryCriteria { Search = "", Sort = 0, ListOnly = true };
        var first = await store.GetStoriesAsync(list, 0, 2);
        // The second page starts at the first page's count, offset 2, and takes the remaining two.
        var second = await store.GetStoriesAsync(list, first.Count, 2);
        Assert.Equal("a1,b1", Keys(first));
        Assert.Equal("a2,b2", Keys(second));
        // ListOnly cuts Content to its first 400 characters; the full 920 come only from
        // GetStoryContentAsync.
        Assert.Equal(LongText[..400], first[0].Content);
        Assert.Equal(LongText, await store.GetStoryContentAsync(s["a1"].Id));
    }

    /// <summary>
    /// Replays opening a story from the list: load its full content, mark it read, then look up its
    /// AI note, which is null before any is saved, and flip its star.
    /// </summary>
    [Fact]
    public async Task OpeningMarksReadAndSaveStarsAndUnstars()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);
        var story = (await store.GetStoriesAsync(new StoryCriteria { ListOnly = true })).Single(x => x.Id == s["b1"].Id);

        story.Content = await store.GetStoryContentAsync(story.Id);
        await store.MarkReadAsync(story.Id);
        Assert.Null(await store.GetAiNoteAsync(story.Id));
        // The story came from the list unstarred, so !IsStarred sets the star.
        await store.SetStarredAsync(story.Id, !story.IsStarred);
        var reread = await store.GetStoriesAsync();
        // Only b1 is both read and starred; the other three stay unread and unstarred.
        Assert.Equal("b1", Keys(reread.Where(x => x.IsRead && x.IsStarred)));
        Assert.Equal("a1,a2,b2", Keys(reread.Where(x => !x.IsRead && !x.IsStarred)));

        await store.SetStarredAsync(story.Id, false);
        // After unstarring, no story is starred at all.
        Assert.Empty(await store.GetStoriesAsync(new StoryCriteria { StarredOnly = true }));
    }

    /// <summary>
    /// ParseHtml keeps the article element's heading and paragraph, joined by a blank line, and
    /// drops the nav menu. Writing that text with UpdateStoryContentAsync also replaces what search
    /// sees: the new word 'observatory' finds b1, while the old feed word 'telescope' and the
    /// dropped 'menu' find nothing.
    /// </summary>
    [Fact]
    public async Task FetchedArticleTextBecomesTheSearchableText()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);
        var reader = new ArticleReaderService(store, Path.Combine(library.Folder, "offline"));
        const string page = "<html><body><nav>Menu entries and links here</nav><article><h1>Comet visible tonight over the hills</h1><p>Observers near the observatory saw a bright nucleus at dusk.</p></article></body></html>";

        var article = ArticleReaderService.ParseHtml(page, new Uri("https://beta.example/comet"));
        await store.UpdateStoryContentAsync(s["b1"].Id, article.Text);

        Assert.Equal("Comet visible tonight over the hills\n\nObservers near the observatory saw a bright nucleus at dusk.", await store.GetStoryContentAsync(s["b1"].Id));
        Assert.Equal("b1", await KeysAsync(store, new StoryCriteria { Search = "observatory" }));
        Assert.Equal("", await KeysAsync(store, new StoryCriteria { Search = "telescope" }));
        Assert.Equal("", await KeysAsync(store, new StoryCriteria { Search = "menu" }));

        // a2 was seeded without a URL, so FetchFullArticleAsync refuses it with an
        // InvalidOperationException whose message names HTTP(S).
        var noUrl = await Assert.ThrowsAsync<InvalidOperationException>(() => reader.FetchFullArticleAsync(s["a2"]));
        Assert.Contains("HTTP(S)", noUrl.Message);
        // A loopback address is turned away by the address guard, whose message contains
        // 'blocked'.
        s["a2"].Url = "http://127.0.0.1:9/a2";
        var local = await Assert.ThrowsAnyAsync<Exception>(() => reader.FetchFullArticleAsync(s["a2"]));
        Assert.Contains("blocked", local.Message);
    }

    /// <summary>
    /// SaveOfflineAsync writes article.html under the given root and HTML-encodes title and
    /// content. Each blank-line-separated block becomes its own paragraph. With no image URL,
    /// ImageCount is 0 and Text is the feed text unchanged.
    /// </summary>
    [Fact]
    public async Task SaveOfflineWritesTheFeedTextAndFlagsTheStory()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var source = await library.AddSourceAsync();
        var root = Path.Combine(library.Folder, "offline");
        // Ampersands and angle brackets in both title and content show that markup is escaped
        // rather than passed through.
        await store.SaveStoriesAsync(source.Id, [TestLibrary.Story(source, "x", "Tom & Jerry <live>", DateTime.UtcNow, "Cats & mice <b>chase</b>\n\nSecond part")]);
        var story = Assert.Single(await store.GetStoriesAsync(new StoryCriteria { ListOnly = true }));
        story.Content = await store.GetStoryContentAsync(story.Id);

        var saved = await new ArticleReaderService(store, root).SaveOfflineAsync(story);

        Assert.StartsWith(root + Path.DirectorySeparatorChar, saved.HtmlPath);
        Assert.Equal("article.html", Path.GetFileName(saved.HtmlPath));
        Assert.Equal((0, "Cats & mice <b>chase</b>\n\nSecond part"), (saved.ImageCount, saved.Text));
        var html = await File.ReadAllTextAsync(saved.HtmlPath);
        Assert.Contains("<h1>Tom &amp; Jerry &lt;live&gt;</h1>", html);
        Assert.Contains("<p>Cats &amp; mice &lt;b&gt;chase&lt;/b&gt;</p><p>Second part</p>", html);

        // Replacing the content later keeps OfflineSaved and OfflinePath; only Content changes.
        await store.UpdateStoryContentAsync(story.Id, "Fetched later");
        var reread = Assert.Single(await store.GetStoriesAsync());
        Assert.Equal((true, saved.HtmlPath, "Fetched later"), (reread.OfflineSaved, reread.OfflinePath, reread.Content));
    }

    /// <summary>
    /// FakeProvider echoes model, endpoint, prompt and story text. The expected strings therefore
    /// show that ConfigureAsync's model 'm' and endpoint reach the provider, and which prompt each
    /// call used.
    /// </summary>
    [Fact]
    public async Task AiAnswersAreStoredFieldByField()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);
        var engine = new IntelligenceEngine(store, new FakeProvider());
        var story = s["b1"];
        story.Content = await store.GetStoryContentAsync(story.Id);

        await engine.ConfigureAsync("http://127.0.0.1:11434", "m");

        await store.SaveAiNoteAsync(story.Id, new AiNote { Summary = await engine.SummarizeAsync(story) });
        // Each save carries one field. The second does not erase the Summary written by the first,
        // and fields never set read back as empty strings.
        await store.SaveAiNoteAsync(story.Id, new AiNote { Translation = await engine.TranslateAsync(story, "Russian") });

        var note = await store.GetAiNoteAsync(story.Id);
        Assert.NotNull(note);
        Assert.Equal("m@http://127.0.0.1:11434/text: Summarize this article in three short bullet points. | Bring a telescope.", note.Summary);
        Assert.Equal("m@http://127.0.0.1:11434/text: Translate the following publication to Russian. | Bring a telescope.", note.Translation);
        Assert.Equal(("", ""), (note.Category, note.Analysis));
        // A story without any saved note gives null, not an empty note.
        Assert.Null(await store.GetAiNoteAsync(s["a1"].Id));
    }

    /// <summary>
    /// GetSmartFiltersAsync returns filters ordered by name, so Docks comes first although it was
    /// saved second. Unset text fields read back as empty strings, and MaxAgeDays 99999 is stored
    /// as 36500.
    /// </summary>
    [Fact]
    public async Task SmartFilterIsSavedAppliedAndDeleted()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var s = await SeedAsync(library);
        await store.SetStarredAsync(s["a2"].Id, true);
        await store.SaveSmartFilterAsync(new SmartFilter { Name = "Recent pictures", Source = "beta", MaxAgeDays = 30, ImageOnly = true });
        await store.SaveSmartFilterAsync(new SmartFilter { Name = "Docks", Query = "dock", Author = "ann", Category = "tech", MaxAgeDays = 99999, UnreadOnly = true, StarredOnly = true });

        var filters = await store.GetSmartFiltersAsync();
        Assert.Equal(["Docks", "Recent pictures"], filters.Select(x => x.Name));
        var docks = filters[0];
        Assert.Equal(("dock", "ann", "tech", "", 36500, false, true, true), (docks.Query, docks.Author, docks.Category, docks.Source, docks.MaxAgeDays, docks.ImageOnly, docks.UnreadOnly, docks.StarredOnly));
        var pictures = filters[1];
        Assert.Equal(("", "", "", "beta", 30, true, false, false), (pictures.Query, pictures.Author, pictures.Category, pictures.Source, pictures.MaxAgeDays, pictures.ImageOnly, pictures.UnreadOnly, pictures.StarredOnly));

        // Docks keeps only a2: it is in Tech, its author matches 'ann', its content holds 'dock',
        // and it is both unread and the starred story.
        Assert.Equal("a2", await KeysAsync(store, docks.ToCriteria() with { ListOnly = true }));
        // Pictures keeps b2: a Beta Journal story with an image, 20 days old and inside the 30-day
        // limit.
        Assert.Equal("b2", await KeysAsync(store, pictures.ToCriteria() with { ListOnly = true }));
        // Narrowing to 10 days drops b2, the only match, leaving nothing.
        Assert.Equal("", await KeysAsync(store, pictures.ToCriteria() with { MaxAgeDays = 10 }));

        // Deleting by Id removes only that filter.
        await store.DeleteSmartFilterAsync(docks.Id);
        Assert.Equal(pictures.Id, Assert.Single(await store.GetSmartFiltersAsync()).Id);
    }

    /// <summary>
    /// Stories from different sources that share a Url form a group even when titles, keys and
    /// dates differ. Each member reports the group size and a label, while a story with an empty
    /// Url counts 1 with an empty label. Removing one source brings the group back to 1.
    /// </summary>
    [Fact]
    public async Task AStoryCarriedByTwoSourcesShowsItsGroup()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        var one = await library.AddSourceAsync("One", "https://one.example/feed");
        var two = await library.AddSourceAsync("Two", "https://two.example/feed");
        var time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        const string url = "https://news.example/story/7";
        await store.SaveStoriesAsync(one.Id, [TestLibrary.Story(one, "7", "Parliament passes budget", time, url: url), TestLibrary.Story(one, "8", "Volcano erupts in Iceland", time)]);
        await store.SaveStoriesAsync(two.Id, [TestLibrary.Story(two, "7", "Lawmakers approve spending plan", time.AddDays(5), url: url)]);

        var stories = await store.GetStoriesAsync(new StoryCriteria { ListOnly = true });
        Assert.Equal([(2, "2 related sources"), (2, "2 related sources")], stories.Where(x => x.Url == url).Select(x => (x.DuplicateCount, x.DuplicateLabel)));
        Assert.Equal((1, ""), stories.Where(x => x.Url == "").Select(x => (x.DuplicateCount, x.DuplicateLabel)).Single());

        await store.RemoveSourceAsync(two.Id);
        Assert.All(await store.GetStoriesAsync(), x => Assert.Equal(1, x.DuplicateCount));
    }
}
