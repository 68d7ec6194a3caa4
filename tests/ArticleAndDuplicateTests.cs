/*
 * Tests duplicate detection on pairs of stories, the duplicate counts kept after saving stories
 * from several sources, and ArticleReaderService.ParseHtml choosing the readable block and its
 * images. Each duplicate case changes one thing against a fixed original: URL, title, time gap or
 * summary text.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Duplicate grouping (DuplicateDetector, SaveStoriesAsync) and readable-article extraction.</summary>
public sealed class ArticleAndDuplicateTests
{
    /// <summary>
    /// A fixed UTC instant keeps the day offsets below exact.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    private const string M5 = "Apple unveils new M5 chip for MacBook Pro";

    private static Story Item(string title, string url, DateTime published, string summary = "") =>
        new() { Title = title, Url = url, PublishedUtc = published, Summary = summary };

    [Fact]
    public void DuplicatesMatchByCanonicalUrlOrBySimilarTitlesWithinThreeDays()
    {
        var original = Item(M5, "https://news.example/m5?b=2&a=1", Day);
        // Matches despite a different title and ten days apart: utm_source, fbclid, gclid and the
        // fragment are dropped and the remaining a=1, b=2 match in any order.
        Assert.True(DuplicateDetector.AreLikelyDuplicates(Item("Different words entirely", "https://news.example/m5?utm_source=rss&a=1&fbclid=x&b=2&gclid=y#comments", Day.AddDays(10)), original));
        // A different query value (b=3) makes the URLs differ.
        Assert.False(DuplicateDetector.AreLikelyDuplicates(Item("Different words entirely", "https://news.example/m5?a=1&b=3", Day), original));
        // Same title and different URL, but 3.5 days apart is outside the three-day window.
        Assert.False(DuplicateDetector.AreLikelyDuplicates(Item(M5, "https://other.example/m5", Day.AddDays(3.5)), original));
        // A title with an added word, 2.5 days earlier, still matches, so the window counts both
        // directions.
        Assert.True(DuplicateDetector.AreLikelyDuplicates(Item(M5 + " today", "https://other.example/m5", Day.AddDays(-2.5)), original));
        Assert.False(DuplicateDetector.AreLikelyDuplicates(Item("Storm closes roads across the region", "", Day), original));
        // Equal mailto addresses with empty titles are not duplicates.
        Assert.False(DuplicateDetector.AreLikelyDuplicates(Item("", "mailto:a@b.example", Day), Item("", "mailto:a@b.example", Day)));

        // A title in the ambiguous band is settled by the article text.
        var body = "Apple announced the M5 processor today, promising faster graphics and longer battery life for its laptops.";
        var near = Item("Apple shows M5 chip in MacBook Pro", "", Day, body);
        // The same body wrapped in a paragraph tag still matches, so markup is ignored when
        // summaries are compared.
        Assert.True(DuplicateDetector.AreLikelyDuplicates(near, Item(M5, "", Day, "<p>" + body + "</p>")));
        Assert.False(DuplicateDetector.AreLikelyDuplicates(near, Item(M5, "", Day, "Unrelated text about a football final in Madrid last night.")));
    }

    [Fact]
    public async Task SavedStoriesFromDifferentSourcesAreGroupedAsDuplicates()
    {
        await using var library = await TestLibrary.CreateAsync();
        var a = await library.AddSourceAsync("A", "https://a.example/feed");
        var b = await library.AddSourceAsync("B", "https://b.example/feed");
        var c = await library.AddSourceAsync("C", "https://c.example/feed");
        // Trace: a:m5 and b:m5 share the title two hours apart, c:sales shares a:m5's URL, c:old
        // has the title five days earlier and rain matches nothing; each count includes the story
        // itself.
        await library.Store.SaveStoriesAsync(a.Id, [TestLibrary.Story(a, "m5", M5, Day, url: "https://a.example/m5")]);
        await library.Store.SaveStoriesAsync(b.Id, [
            TestLibrary.Story(b, "m5", M5, Day.AddHours(2), url: "https://b.example/apple-m5"),
            TestLibrary.Story(b, "rain", "Local weather: rain expected all weekend", Day, url: "https://b.example/rain")]);
        await library.Store.SaveStoriesAsync(c.Id, [
            TestLibrary.Story(c, "sales", "Quarterly results: Apple M5 launch drives sales", Day.AddDays(1), url: "https://a.example/m5"),
            TestLibrary.Story(c, "old", M5, Day.AddDays(-5), url: "https://c.example/old-m5")]);

        // Story ids take the form "sourceId:storyId".
        var counts = (await library.Store.GetStoriesAsync()).ToDictionary(x => x.Id, x => x.DuplicateCount);
        Assert.Equal(3, counts[$"{a.Id}:m5"]);
        Assert.Equal(3, counts[$"{b.Id}:m5"]);
        Assert.Equal(3, counts[$"{c.Id}:sales"]);
        Assert.Equal(1, counts[$"{b.Id}:rain"]);
        Assert.Equal(1, counts[$"{c.Id}:old"]);
    }

    [Fact]
    public void ParseHtmlKeepsTheBestCandidatesReadableTextAndImages()
    {
        // The short main block loses to the article; inside it nav, aside, hidden, aria-hidden and
        // the Advert-Box class are dropped, and so are the byline and the repeated paragraph.
        const string html = """
            <html><body>
              <main><p>This short main block has a little text only.</p></main>
              <article>
                <nav><p>Home | World | Business | Technology | Sport</p></nav>
                <aside><p>Related: ten other stories you might enjoy reading.</p></aside>
                <div hidden><p>Hidden teaser paragraph that must never be shown.</p></div>
                <div aria-hidden="true"><p>Screen-reader hidden decoration text here.</p></div>
                <div class="Advert-Box"><p>Buy our premium subscription today and save!</p></div>
                <h1>The harbour bridge reopens after two years</h1>
                <p>By Ann Lee</p>
                <p>Engineers finished replacing the main cables on Monday night.</p>
                <p>Engineers finished replacing the main cables on Monday night.</p>
                <p>Traffic is expected to return to normal levels by the weekend.</p>
                <img src="data:image/png;base64,AAAA">
                <img data-src="/img/bridge.jpg" src="/img/placeholder.gif">
                <img srcset="https://cdn.example/wide.jpg 2x, https://cdn.example/narrow.jpg 1x">
                <img src="../photos/cables.png?w=800&amp;h=600">
                <img src="https://cdn.example/feed.jpg">
              </article>
            </body></html>
            """;

        // The third argument is the feed's image, which leads the list and is not repeated when
        // the page shows it.
        var result = ArticleReaderService.ParseHtml(html, new Uri("https://news.example/city/story.html"), "https://cdn.example/feed.jpg");

        Assert.Equal("The harbour bridge reopens after two years\n\nEngineers finished replacing the main cables on Monday night.\n\nTraffic is expected to return to normal levels by the weekend.", result.Text);
        // The data: image is dropped, data-src wins over src, from the srcset only wide.jpg is
        // kept, and the relative path is resolved against the page with &amp; decoded.
        Assert.Equal(["https://cdn.example/feed.jpg", "https://news.example/img/bridge.jpg", "https://cdn.example/wide.jpg", "https://news.example/photos/cables.png?w=800&h=600"],
            result.Images.Select(x => x.AbsoluteUri).ToArray());
    }

    [Fact]
    public void ParseHtmlFallsBackToTheBodyAndItsWholeText()
    {
        // With no block chosen, the body's whole text is used, its blocks joined by a space and
        // &amp; decoded, and the javascript: image is dropped.
        var result = ArticleReaderService.ParseHtml("<html><body><div>Short</div>\n<div>bits &amp; pieces</div><img src=\"javascript:x\"></body></html>", new Uri("https://news.example/"), "");
        Assert.Equal("Short bits & pieces", result.Text);
        Assert.Empty(result.Images);
    }
}
