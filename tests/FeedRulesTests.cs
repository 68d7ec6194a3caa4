/*
 * Calls FeedService's static helpers directly, with no network or library: the private-address
 * guard, text decoding from bytes plus a charset hint, error descriptions, XML and JSON Feed
 * parsing, and the quick check for a feed root. Each test gives inputs that pick out one rule at a
 * time. The decoding test orders its cases so that each later source of the charset is tried only
 * when the earlier ones are missing or unusable. The parsing tests check both the fields that are
 * read and the fallbacks used when fields are absent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml;
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Rules shared by the jobs: FeedService's address guard, decoding, errors and parsing.</summary>
public sealed class FeedRulesTests
{
    [Fact]
    public void PrivateAndReservedAddressesAreRecognised()
    {
        // Covers loopback, unspecified, private, shared, link-local, benchmark, multicast and
        // broadcast IPv4 addresses, their IPv6 counterparts, and IPv4-mapped IPv6 forms, which are
        // judged by the IPv4 address inside them.
        string[] blocked = ["127.0.0.1", "127.255.0.9", "0.0.0.0", "10.20.30.40", "172.16.0.1", "172.31.255.254", "192.168.0.10", "192.0.0.8",
            "100.64.0.1", "100.127.255.255", "169.254.169.254", "198.18.0.1", "198.19.255.1", "224.0.0.251", "239.1.1.1", "255.255.255.255",
            "::1", "::", "fc00::1", "fd12:3456::1", "fe80::1", "ff02::1", "::ffff:10.0.0.1", "::ffff:127.0.0.1", "::ffff:192.168.1.1"];
        string[] allowed = ["8.8.8.8", "1.1.1.1", "11.0.0.1", "172.15.255.255", "172.32.0.1", "192.169.0.1", "100.63.255.255", "100.128.0.1",
            "169.253.1.1", "198.17.255.255", "198.20.0.1", "223.255.255.255", "2001:4860:4860::8888", "::ffff:8.8.8.8"];
        // The address string is the assert message, so a failure names the address that was
        // misjudged.
        Assert.All(blocked, x => Assert.True(FeedService.IsPrivateAddress(IPAddress.Parse(x)), x));
        Assert.All(allowed, x => Assert.False(FeedService.IsPrivateAddress(IPAddress.Parse(x)), x));
    }

    /// <summary>
    /// The asserts below expect these six-byte arrays to decode to the same Cyrillic word, one
    /// under windows-1251 and one under koi8-r.
    /// </summary>
    private static readonly byte[] Cp1251Privet = [0xCF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2];
    private static readonly byte[] Koi8Privet = [0xF0, 0xD2, 0xC9, 0xD7, 0xC5, 0xD4];
    /// <summary>
    /// Builds a byte array from parts: byte arrays are copied as they are, and strings are encoded
    /// as ASCII.
    /// </summary>
    private static byte[] Join(params object[] parts) => parts.SelectMany(p => p as byte[] ?? Encoding.ASCII.GetBytes((string)p)).ToArray();

    [Fact]
    public void DecodeTextTakesBomThenHeaderThenXmlThenMetaThenUtf8ThenLegacy()
    {
        Assert.Equal("Привет", FeedService.DecodeText([.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes("Привет")], "windows-1251"));
        // A UTF-16 BOM wins over a conflicting "utf-8" header. The big-endian case shows a BOM is
        // enough even with no header.
        Assert.Equal("Привет", FeedService.DecodeText([.. Encoding.Unicode.Preamble, .. Encoding.Unicode.GetBytes("Привет")], "utf-8"));
        Assert.Equal("Привет", FeedService.DecodeText([.. Encoding.BigEndianUnicode.Preamble, .. Encoding.BigEndianUnicode.GetBytes("Привет")], null));
        Assert.Equal("Привет", FeedService.DecodeText(Cp1251Privet, "windows-1251"));
        // The header charset beats the XML declaration that says koi8-r, and the quotes around the
        // header value are accepted. The declaration itself is kept in the decoded text.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"koi8-r\"?><t>Привет</t>",
            FeedService.DecodeText(Join("<?xml version=\"1.0\" encoding=\"koi8-r\"?><t>", Cp1251Privet, "</t>"), "\"windows-1251\""));
        Assert.Equal("<?xml version='1.0' encoding='windows-1251'?><t>Привет</t>",
            FeedService.DecodeText(Join("<?xml version='1.0' encoding='windows-1251'?><t>", Cp1251Privet, "</t>"), null));
        // With an empty header and no XML declaration, the meta charset picks koi8-r for the body
        // bytes.
        Assert.Equal("<html><head><meta charset=koi8-r></head><p>Привет</p>",
            FeedService.DecodeText(Join("<html><head><meta charset=koi8-r></head><p>", Koi8Privet, "</p>"), ""));
        Assert.Equal("Привет", FeedService.DecodeText(Encoding.UTF8.GetBytes("Привет"), null));
        // An unknown charset name does not throw. The bytes are still decoded as UTF-8.
        Assert.Equal("Привет", FeedService.DecodeText(Encoding.UTF8.GetBytes("Привет"), "x-no-such-charset"));
        // These bytes are not valid UTF-8 and no hint is given, so the legacy fallback is used.
        // The asserts expect six characters with no U+FFFD replacement character, not the exact
        // word.
        var legacy = FeedService.DecodeText(Cp1251Privet, null);
        Assert.Equal(6, legacy.Length);
        Assert.DoesNotContain('\uFFFD', legacy);
    }

    [Fact]
    public void DescribeErrorPicksTheFirstMatchingArm()
    {
        // A FeedFetchException is shown as its status code plus the reason text.
        Assert.Equal("HTTP 404 (Not Found)", FeedService.DescribeError(new FeedFetchException(HttpStatusCode.NotFound, "Not Found")));
        Assert.StartsWith("Тайм-аут", FeedService.DescribeError(new TaskCanceledException()));
        // The blocked-address text is told apart from other HttpRequestExceptions by its message,
        // which the next line shows as the general network-error form.
        Assert.StartsWith("Адрес заблокирован", FeedService.DescribeError(new HttpRequestException("Local or reserved network addresses are blocked for safety.")));
        Assert.StartsWith("Сетевая ошибка: Connection reset", FeedService.DescribeError(new HttpRequestException("Connection reset")));
        // Only the prefix is checked, because the socket's own message text follows it.
        Assert.StartsWith("Не удалось найти сервер или установить соединение: ", FeedService.DescribeError(new SocketException((int)SocketError.HostNotFound)));
        Assert.Equal("Не удалось разобрать XML ленты: bad tag", FeedService.DescribeError(new XmlException("bad tag")));
        Assert.Equal("Не удалось разобрать JSON Feed: bad json", FeedService.DescribeError(new JsonException("bad json")));
        // An exception that matches no arm is shown as its own message.
        Assert.Equal("Something else", FeedService.DescribeError(new InvalidOperationException("Something else")));
    }

    [Fact]
    public void ParseXmlReadsRssAtomAndRdfAndRefusesDtds()
    {
        var rss = FeedService.ParseXml("<rss version=\"2.0\"><channel><title>Daily</title><link>https://daily.example/</link><description>d</description>" +
            "<item><title>Bridge opens</title><link>https://daily.example/bridge</link><pubDate>Tue, 01 Dec 2026 08:00:00 GMT</pubDate></item></channel></rss>");
        Assert.Equal("Daily", rss.Title.Text);
        var rssItem = Assert.Single(rss.Items);
        // The RFC 822 pubDate in GMT is read as a UTC offset of zero.
        Assert.Equal(("Bridge opens", new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero)), (rssItem.Title.Text, rssItem.PublishDate));

        var atom = FeedService.ParseXml("<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Atom log</title><id>urn:a</id><updated>2026-12-01T08:00:00Z</updated>" +
            "<entry><title>Entry one</title><id>urn:a:1</id><updated>2026-12-02T09:00:00Z</updated><author><name>Ann</name></author><link href=\"https://atom.example/1\"/></entry></feed>");
        var entry = Assert.Single(atom.Items);
        // Authors come from the Atom author name element.
        Assert.Equal(("Atom log", "Entry one", "Ann"), (atom.Title.Text, entry.Title.Text, entry.Authors[0].Name));

        var rdf = FeedService.ParseXml("""
            <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns="http://purl.org/rss/1.0/" xmlns:dc="http://purl.org/dc/elements/1.1/">
              <channel rdf:about="https://rdf.example/"><title>RDF site</title><link>https://rdf.example/</link><description>d</description></channel>
              <item rdf:about="https://rdf.example/1"><title>First item</title><link>https://rdf.example/1</link><description>Text</description>
                <dc:creator>Boris</dc:creator><dc:date>2026-12-01T10:00:00Z</dc:date></item>
              <item rdf:about="https://rdf.example/2"><title>Second item</title></item>
            </rdf:RDF>
            """);
        Assert.Equal("RDF site", rdf.Title.Text);
        var items = rdf.Items.ToList();
        Assert.Equal(["First item", "Second item"], items.Select(x => x.Title.Text).ToArray());
        // In RSS 1.0, dc:creator becomes the author, dc:date the publish date, and the item link
        // the single link.
        Assert.Equal(("Boris", new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), "https://rdf.example/1"),
            (items[0].Authors.Single().Name, items[0].PublishDate, items[0].Links.Single().Uri.AbsoluteUri));
        // An item with no link or date still parses: its Id comes from rdf:about and its date
        // stays at DateTimeOffset.MinValue.
        Assert.Equal(("https://rdf.example/2", DateTimeOffset.MinValue), (items[1].Id, items[1].PublishDate));

        // A document with a DOCTYPE that declares an entity is rejected with an XmlException
        // instead of expanding the entity.
        Assert.Throws<XmlException>(() => FeedService.ParseXml("<!DOCTYPE rss [<!ENTITY x \"boom\">]><rss version=\"2.0\"><channel><title>&x;</title></channel></rss>"));
    }

    [Fact]
    public void ParseJsonFeedFallsBackFieldByField()
    {
        var source = new FeedSource { Id = 7, Name = "JSON" };
        // JSON without an items array is an error, not an empty result.
        Assert.Throws<InvalidOperationException>(() => FeedService.ParseJsonFeed(source, "{\"title\":\"No items\"}"));

        var stories = FeedService.ParseJsonFeed(source, """
            {"items":[
              {"id":"a1","url":"https://j.example/a","title":"Tom &amp; Jerry","date_published":"2026-12-01T10:00:00Z",
               "content_text":"Plain body","content_html":"<p>HTML body</p>","image":"https://j.example/main.png",
               "attachments":[{"url":"https://j.example/att.png","mime_type":"image/png"}],"authors":[{"name":"Ann"},{"name":"Bob"}]},
              {"url":"javascript:alert(1)","external_url":"https://other.example/b","date_modified":"2026-12-02T10:00:00Z","content_html":"<p>Only <b>HTML</b></p>",
               "attachments":[{"url":"https://j.example/a.mp3","mime_type":"audio/mpeg"},{"url":"https://j.example/b.jpg","mime_type":"image/jpeg"}]},
              {"title":"Bare","summary":"<i>Short</i>"}
            ]}
            """);

        // Ids are prefixed with the source Id. The id field is used first, then the URL
        // (external_url here, because the javascript: url is not accepted), and then title|date in
        // round-trip format, with the Unix epoch when no date is present.
        Assert.Equal(["7:a1", "7:https://other.example/b", $"7:Bare|{DateTimeOffset.UnixEpoch:O}"], stories.Select(x => x.Id).ToArray());
        // The title is HTML-decoded, content_text wins over content_html, the image field wins
        // over attachments, and the first author is used. DateTime equality ignores Kind, so these
        // unspecified dates match UTC values.
        Assert.Equal(("Tom & Jerry", "https://j.example/a", "Plain body", "https://j.example/main.png", "Ann", new DateTime(2026, 12, 1, 10, 0, 0)),
            (stories[0].Title, stories[0].Url, stories[0].Content, stories[0].ImageUrl, stories[0].Author, stories[0].PublishedUtc));
        // A missing title becomes Untitled, and date_modified stands in for date_published. The
        // image is the first image attachment, skipping the audio one. The doubled space shows
        // that a tag is replaced by a space, not removed.
        Assert.Equal(("Untitled", "https://other.example/b", "Only  HTML", "https://j.example/b.jpg", "", new DateTime(2026, 12, 2, 10, 0, 0)),
            (stories[1].Title, stories[1].Url, stories[1].Content, stories[1].ImageUrl, stories[1].Author, stories[1].PublishedUtc));
        // Without a URL or content, the URL is empty and the tag-stripped summary also fills
        // Content.
        Assert.Equal(("", "Short", "Short", DateTime.UnixEpoch), (stories[2].Url, stories[2].Summary, stories[2].Content, stories[2].PublishedUtc));
    }

    [Fact]
    public void LooksLikeFeedFindsAFeedRootInTheFirst4096Characters()
    {
        Assert.True(FeedService.LooksLikeFeed("<?xml version=\"1.0\"?><rss version=\"2.0\"><broken"));
        Assert.True(FeedService.LooksLikeFeed("<FEED xmlns=\"http://www.w3.org/2005/Atom\">"));
        Assert.True(FeedService.LooksLikeFeed("<rdf:RDF xmlns:rdf=\"x\">"));
        Assert.False(FeedService.LooksLikeFeed("<html><body><p>rss feeds explained</p></body></html>"));
        // The root match is case-insensitive and tolerates broken XML after it, but a root
        // beginning past the first 4096 characters is not seen.
        Assert.False(FeedService.LooksLikeFeed(new string(' ', 4096) + "<rss>"));
    }
}
