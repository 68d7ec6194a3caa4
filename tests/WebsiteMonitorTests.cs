/*
 * Tests the website monitor through LibraryStore and WebsiteMonitorService. Capture turns a page
 * and an XPath region into normalized text plus its hash, and SaveMonitorCheckAsync compares that
 * hash with the one stored for the monitor. The first saved check only sets a baseline. A later
 * differing hash records a change and a notification, while a repeated hash records nothing.
 * CheckAllAsync stores each page's failure as its last error and carries on with the remaining
 * pages.
 */
using System.Security.Cryptography;
using System.Text;
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 14: the website monitor - region capture, baseline, changes, errors.</summary>
public sealed class WebsiteMonitorTests
{
    /// <summary>
    /// XPath for the price block; Page puts the header outside it, so editing the header must not
    /// change the hash.
    /// </summary>
    private const string Region = "//div[@id='price']";

    private static string Page(string header, string price) =>
        $"<html><body><h1>{header}</h1><div id='price'><p>Price: <b>{price}</b> EUR</p></div></body></html>";

    [Fact]
    public async Task AddingAPageCapturesABaselineAndLaterChangesAreRecordedAndNotified()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        const string url = "https://shop.example.com/offers/";
        await store.AddMonitorAsync("shop.example.com/offers", url, Region);
        // A page that is already monitored keeps its name and region.
        await store.AddMonitorAsync("Offers again", url);
        var monitor = Assert.Single(await store.GetMonitorsAsync());
        Assert.Equal(("shop.example.com/offers", Region), (monitor.Name, monitor.RegionXPath));

        var baseline = WebsiteMonitorService.Capture(Page("Offers", "10"), Region);
        // The first check has no earlier hash, so it returns false and records neither a change
        // nor a notification.
        Assert.False(await store.SaveMonitorCheckAsync(monitor.Id, baseline.Hash, baseline.Text));
        Assert.Empty(await store.GetWebsiteChangesAsync(monitor.Id));
        Assert.Empty(await store.GetNotificationsAsync());

        var current = WebsiteMonitorService.Capture(Page("Offers", "12"), Region);
        // The price moves from 10 to 12, so the hash differs: the call returns true and records
        // one change holding both texts, plus one notice.
        Assert.True(await store.SaveMonitorCheckAsync(monitor.Id, current.Hash, current.Text));
        var change = Assert.Single(await store.GetWebsiteChangesAsync(monitor.Id));
        Assert.Equal(("Price: 10 EUR", "Price: 12 EUR"), (change.PreviousText, change.CurrentText));
        var notice = Assert.Single(await store.GetNotificationsAsync());
        Assert.Equal(("website-change", "shop.example.com/offers", "Detected content changes at " + url), (notice.Kind, notice.Title, notice.Body));

        // Saving the same hash again returns false and leaves one change and one notice.
        Assert.False(await store.SaveMonitorCheckAsync(monitor.Id, current.Hash, current.Text));
        Assert.Single(await store.GetWebsiteChangesAsync(monitor.Id));
        Assert.Single(await store.GetNotificationsAsync());
    }

    [Fact]
    public void CaptureHashesTheNormalizedTextOfTheRegionOnly()
    {
        var original = WebsiteMonitorService.Capture(Page("Offers", "10"), Region);
        Assert.Equal("Price: 10 EUR", original.Text);
        // The hash is the lowercase hex SHA-256 of the UTF-8 bytes of the normalized text, so it
        // can be recomputed here.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(original.Text))).ToLowerInvariant(), original.Hash);

        // Other whitespace, markup, entities, and script/style/noscript inside the region.
        var reflowed = WebsiteMonitorService.Capture(
            "<html><body><div id=\"price\">\n  <p>Price:&nbsp;\n\t<i>10</i>   <span>EUR</span></p>" +
            "<script>var t = Date.now();</script><style>p { color: red }</style><noscript>Enable JavaScript</noscript>\n</div></body></html>", Region);
        // Text and hash both match despite the nbsp, tabs and other tags, because the script,
        // style and noscript content is dropped.
        Assert.Equal(original, reflowed);

        Assert.Equal(original.Hash, WebsiteMonitorService.Capture(Page("Weekend offers", "10"), Region).Hash);
        Assert.NotEqual(original.Hash, WebsiteMonitorService.Capture(Page("Offers", "11"), Region).Hash);
        // Neighbouring elements' text stays apart, so text moved from one cell to the next is a change.
        Assert.Equal("Prices Basic plan: 9 EUR", WebsiteMonitorService.Capture("<div id=\"prices\"><h2>Prices</h2><p>Basic plan: 9 EUR</p></div>", "//div[@id='prices']").Text);
        // Run together, both rows would read 123; kept apart, they read 1 23 and 12 3, so the
        // hashes differ.
        Assert.NotEqual(WebsiteMonitorService.Capture("<table><tr><td>1</td><td>23</td></tr></table>", "//tr").Hash,
            WebsiteMonitorService.Capture("<table><tr><td>12</td><td>3</td></tr></table>", "//tr").Hash);
        // A blank region watches the whole page, so the header counts there.
        Assert.NotEqual(WebsiteMonitorService.Capture(Page("Offers", "10"), " ").Hash,
            WebsiteMonitorService.Capture(Page("Weekend offers", "10"), " ").Hash);

        // A region that matches nothing throws InvalidOperationException, while malformed XPath
        // throws FormatException.
        Assert.Throws<InvalidOperationException>(() => WebsiteMonitorService.Capture(Page("Offers", "10"), "//div[@id='missing']"));
        Assert.Throws<FormatException>(() => WebsiteMonitorService.Capture(Page("Offers", "10"), "//div[@id="));
    }

    [Fact]
    public async Task CheckAllRecordsEachFailureAndGoesOnWithTheOtherPages()
    {
        await using var library = await TestLibrary.CreateAsync();
        var store = library.Store;
        // Neither address is contacted: the loopback one is refused by the download guard, the
        // ftp one by the URL check.
        await store.AddMonitorAsync("A local page", "http://127.0.0.1:9/page");
        await store.AddMonitorAsync("B file server", "ftp://files.example.com/page");

        // Both pages fail, so the result counts no changes and two errors.
        var (changes, errors) = await new WebsiteMonitorService(store).CheckAllAsync();

        Assert.Equal((0, 2), (changes, errors));
        var monitors = await store.GetMonitorsAsync();
        // The loopback page's error mentions the block, the ftp page gets the fixed URL message,
        // and both still get a check time.
        Assert.Contains("blocked", monitors[0].LastError, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Enter a valid HTTP or HTTPS page URL.", monitors[1].LastError);
        Assert.All(monitors, x => Assert.NotEqual("", x.LastChecked));

        // The next successful check clears the shown error.
        var capture = WebsiteMonitorService.Capture(Page("Offers", "10"), "");
        // The first successful save for this page is a baseline, so it returns false, yet it still
        // clears LastError.
        Assert.False(await store.SaveMonitorCheckAsync(monitors[0].Id, capture.Hash, capture.Text));
        Assert.Equal("", (await store.GetMonitorsAsync())[0].LastError);
    }
}
