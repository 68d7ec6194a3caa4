/*
 * Downloads RSS, Atom, RSS 1.0/RDF and JSON Feed documents over HTTP or HTTPS and turns them into
 * FeedSource names or Story lists, refusing hosts that resolve to loopback, private or reserved
 * addresses. DiscoverAsync and FetchAsync both go through the private DownloadSafeDocumentAsync.
 * That method resolves and checks the host, then sends the request on one of two shared static
 * clients chosen by UseSystemProxy. It also follows redirects itself and caps the body size.
 * DecodeText then picks a text encoding, and the text goes to ParseXml, or to ParseJsonFeed when
 * it begins with '{'. UseSystemProxy is static, so every instance shares it, and it is read on
 * each request.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Pelvovo.Intelligence;

public sealed class FeedService
{
    /// <summary>
    /// Shared direct client; every new socket it opens goes through ConnectGuardedAsync, and it
    /// never follows redirects by itself.
    /// </summary>
    private static readonly HttpClient Client;
    /// <summary>
    /// Used instead of Client while UseSystemProxy is true; it sends through the system proxy with
    /// the process's default credentials and has no connect callback.
    /// </summary>
    private static readonly HttpClient ProxyClient;

    /// <summary>
    /// Runs as the direct client's connect callback. It takes an IP literal as is or resolves the
    /// host name, and throws HttpRequestException when resolution is empty or any address fails
    /// IsPrivateAddress. Otherwise it connects a TCP socket to that same address list on the
    /// requested port. The returned NetworkStream owns the socket, so disposing the stream closes
    /// it.
    /// </summary>
    private static async ValueTask<Stream> ConnectGuardedAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        string host = context.DnsEndPoint.Host;
        IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal)
            ? [literal] : await Dns.GetHostAddressesAsync(host, cancellationToken);
        // Guard the concrete socket destination on every new connection.
        if (addresses.Length == 0 || addresses.Any(IsPrivateAddress))
            throw new HttpRequestException("Local or reserved network addresses are blocked for safety.");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Only the list that passed the check above is handed to ConnectAsync, so the socket
            // can dial nothing else.
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // No stream owns the socket yet on failure or cancellation, so it is disposed here
            // before the exception is rethrown unchanged.
            socket.Dispose();
            throw;
        }
    }

    public static string SafeHttpUrl(string? value)
    {
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri)
            && uri.Scheme is "http" or "https" ? uri.AbsoluteUri : "";
    }

    /// <summary>
    /// Builds both shared clients once per process and gives them the same User-Agent; the direct
    /// client times out after 20 seconds and the proxy client after 30, and
    /// DownloadSafeDocumentAsync reuses that span for the body read.
    /// </summary>
    static FeedService()
    {
        Client = new HttpClient(
            // The SocketsHttpHandler connect callback owns the destination
            // address. An HttpClient proxy could instead connect to an internal
            // target without invoking that guard, so network proxies remain
            // available only through the explicit UseSystemProxy call path.
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                ConnectCallback = ConnectGuardedAsync
            }) { Timeout = TimeSpan.FromSeconds(20) };
        ProxyClient = new HttpClient(
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials
            }) { Timeout = TimeSpan.FromSeconds(30) };
        string ua = "PelvovoIntelligence/" +
            (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1") +
            " (+local desktop reader)";
        Client.DefaultRequestHeaders.UserAgent.ParseAdd(ua);
        ProxyClient.DefaultRequestHeaders.UserAgent.ParseAdd(ua);
    }

    /// <summary>
    /// Turns an address into a FeedSource with a display name. A body starting with '{' is read as
    /// JSON Feed, and one that ParseXml accepts as RSS, Atom or RDF. Otherwise HTML link tags are
    /// scanned for a declared feed and the method recurses on that URL. depth counts these hops:
    /// depths 0 to 3 proceed and 4 throws, so at most three link hops follow the first page.
    /// </summary>
    public async Task<FeedSource> DiscoverAsync(string address, int depth = 0)
    {
        if (depth > 3) throw new InvalidOperationException("Feed autodiscovery followed too many links.");
        var uri = new Uri(address);
        // This prefix test passes 'http' and 'https'; DownloadSafeDocumentAsync checks the exact
        // scheme again.
        if (!uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only HTTP and HTTPS feeds are supported.");

        string body = await DownloadSafeAsync(uri);
        // Only the top-level title of a JSON body is read here, and items are not checked until
        // FetchAsync. A missing, null or blank title gives the host name, e.g. 'example.com'.
        if (body.TrimStart().StartsWith("{"))
        {
            using var json = JsonDocument.Parse(body);
            string? title = json.RootElement.TryGetProperty("title", out var e)
                ? e.GetString() : null;
            return new FeedSource
            {
                Name = string.IsNullOrWhiteSpace(title) ? uri.Host : WebUtility.HtmlDecode(title),
                Url = uri.ToString()
            };
        }

        try
        {
            // Any exception from ParseXml, not only XmlException, sends control into the HTML
            // discovery branch below.
            var feed = ParseXml(body);
            return new FeedSource
            {
                Name = string.IsNullOrWhiteSpace(feed.Title?.Text) ? uri.Host : WebUtility.HtmlDecode(feed.Title.Text),
                Url = uri.ToString()
            };
        }
        catch (Exception ex)
        {
            // Link tags are tried in document order and the first one with a feed type decides the
            // result; later matching tags are never tried, even when the first target fails.
            foreach (string? link in Regex.Matches(body, "<link\\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value))
            {
                // Accepts RSS, Atom and JSON Feed media types or text/xml in single or double
                // quotes, compared case-insensitively.
                if (!Regex.IsMatch(link, "type\\s*=\\s*[\\\"'](?:application/(?:rss\\+xml|atom\\+xml|feed\\+json)|text/xml)[\\\"']",
                    RegexOptions.IgnoreCase)) continue;
                // Captures the href value up to the closing quote; a matching tag without href
                // gives an empty group, which is reported as an error rather than skipped.
                string value = Regex.Match(link, "href\\s*=\\s*[\\\"']([^\\\"']+)",
                    RegexOptions.IgnoreCase).Groups[1].Value;
                if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("The page declares a feed but has no feed URL.");
                return await DiscoverAsync(new Uri(uri, WebUtility.HtmlDecode(value)).ToString(), depth + 1);
            }
            // For a body that already has feed structure, report the original
            // feed problem rather than a false "no feed declared".
            if (LooksLikeFeed(body)) throw new InvalidOperationException("The feed was found but could not be read: " + ex.Message, ex);
            throw new InvalidOperationException("No RSS, Atom, or JSON Feed was found at this URL.");
        }
    }

    /// <summary>
    /// Conditionally downloads a source with its stored ETag and Last-Modified and returns at most
    /// 500 stories. A 304 returns an empty list and leaves the source untouched. Otherwise the
    /// source's validators are overwritten only after parsing succeeds, with the response values or
    /// empty strings. The FeedSource is changed in place.
    /// </summary>
    public async Task<List<Story>> FetchAsync(FeedSource source)
    {
        SafeDownloadResult result = await DownloadSafeConditionalAsync(
            new Uri(source.Url), source.ETag, source.LastModified);
        // An empty list can mean either not modified or a feed with no items; the return value
        // alone does not tell these apart.
        if (result.NotModified) return [];
        string body = DecodeText(result.Bytes, result.Charset);
        // Record validators only together with content which a later 304 can
        // refer back to. Missing ETag is common; this prevents an empty ETag
        // sent as If-None-Match on a later request.
        if (body.TrimStart().StartsWith("{"))
        {
            var json = ParseJsonFeed(source, body);
            source.ETag = result.ETag ?? ""; source.LastModified = result.LastModified ?? "";
            return json;
        }
        var xmlFeed = ParseXml(body);
        source.ETag = result.ETag ?? ""; source.LastModified = result.LastModified ?? "";
        return xmlFeed.Items.Take(500).Select(item =>
        {
            // Prefers the link whose relationship type is 'alternate', else the first link; a
            // missing or non-http(s) link becomes an empty string through SafeHttpUrl.
            string? link = item.Links.FirstOrDefault(x => x.RelationshipType == "alternate")?.Uri?.ToString() ??
                item.Links.FirstOrDefault()?.Uri?.ToString();
            link = SafeHttpUrl(link);
            string title = WebUtility.HtmlDecode(item.Title?.Text ?? "Untitled");
            // Text content wins over the summary; other content kinds, such as XML or URL content,
            // fall back to the summary text.
            string html = item.Content is TextSyndicationContent content ? content.Text : item.Summary?.Text ?? "";
            string fallback = link.Length > 0 ? link : $"{source.Url}|{title}|{item.PublishDate.UtcDateTime:O}";
            return new Story
            {
                Id = $"{source.Id}:{fallback}",
                SourceId = source.Id, SourceName = source.Name,
                Title = title,
                Summary = PlainText(item.Summary?.Text ?? html),
                Content = PlainText(html), Url = link,
                Author = item.Authors.FirstOrDefault()?.Name ?? "",
                PublishedUtc = (item.PublishDate == DateTimeOffset.MinValue ? item.LastUpdatedTime : item.PublishDate).UtcDateTime
            };
        }).ToList();
    }

    /// <summary>
    /// Maps an exception to a user-facing message in Russian, testing the arms in order. A
    /// TaskCanceledException is a timeout before the 'blocked' test runs. Any message containing
    /// 'blocked', such as the address errors from ConnectGuardedAsync and
    /// DownloadSafeDocumentAsync, is reported as a blocked address ahead of the
    /// HttpRequestException and SocketException arms. The network-error text adds a proxy-setting
    /// hint only while UseSystemProxy is false.
    /// </summary>
    public static string DescribeError(Exception exception) => exception switch
    {
        FeedFetchException f => f.Message,
        TaskCanceledException => "Тайм-аут: сервер не ответил за отведённое время.",
        Exception b when b.Message.Contains("blocked", StringComparison.OrdinalIgnoreCase) =>
            "Адрес заблокирован: источники в локальной или зарезервированной сети запрещены.",
        HttpRequestException h => "Сетевая ошибка: " + h.Message +
            (UseSystemProxy ? "" : " Если компьютер выходит в интернет через прокси-сервер, включите «Использовать системный прокси» в настройках."),
        SocketException s => "Не удалось найти сервер или установить соединение: " + s.Message,
        XmlException => "Не удалось разобрать XML ленты: " + exception.Message,
        JsonException => "Не удалось разобрать JSON Feed: " + exception.Message,
        _ => exception.Message
    };

    /// <summary>
    /// Searches only the first 4096 characters for an rss, feed or RDF opening tag, the last
    /// allowing a prefix such as 'rdf:RDF'; the word boundary keeps '&lt;feedback' from matching
    /// while '&lt;feed&gt;' matches.
    /// </summary>
    public static bool LooksLikeFeed(string body) =>
        Regex.IsMatch(body.Length > 4096 ? body[..4096] : body,
            "<(?:rss|feed|(?:\\w+:)?RDF)\\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Parses RSS 2.0 and Atom through SyndicationFeed.Load and builds RSS 1.0/RDF feeds by hand.
    /// The text is read twice: a first reader only peeks at the root element name, then a fresh
    /// reader parses from the start, because an XmlReader cannot be rewound.
    /// </summary>
    public static SyndicationFeed ParseXml(string xml)
    {
        // Each reader prohibits DTDs, resolves no external resources and stops at 5,000,000
        // characters; a DOCTYPE makes reading throw XmlException.
        XmlReader Open(string text) => XmlReader.Create(new StringReader(text), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 5_000_000
        });

        string? root;
        using (var reader = Open(xml))
        {
            reader.MoveToContent();
            root = reader.NodeType == XmlNodeType.Element ? reader.LocalName : null;
        }
        if (root is null) throw new XmlException("Feed document has no root element.");
        // Only the local name is compared, so 'rdf:RDF' and 'RDF' both take the manual branch; any
        // other root goes to SyndicationFeed.Load, which throws for formats it does not recognize.
        if (!root.Equals("RDF", StringComparison.OrdinalIgnoreCase))
        { using var reader = Open(xml); return SyndicationFeed.Load(reader) ??
            throw new InvalidOperationException("Invalid RSS or Atom feed."); }

        using var document = Open(xml);
        var element = XDocument.Load(document, LoadOptions.None).Root ??
            throw new XmlException("Feed document has no root element.");
        // Channel fields and items are matched only in the RSS 1.0 namespace; a missing channel
        // gives a feed with null title, description and link.
        XNamespace rss = "http://purl.org/rss/1.0/", dc = "http://purl.org/dc/elements/1.1/";
        var channel = element.Element(rss + "channel");
        var feed = new SyndicationFeed(
            (string?)channel?.Element(rss + "title"), (string?)channel?.Element(rss + "description"),
            Uri.TryCreate((string?)channel?.Element(rss + "link"), UriKind.Absolute, out var rssUri) ? rssUri : null)
        {
            // RSS 1.0/RDF documents put items beside channel, not inside it.
            Items = element.Elements(rss + "item").Select(item =>
            {
                string title = (string?)item.Element(rss + "title") ?? "Untitled";
                // The link falls back to the item's rdf:about attribute when there is no link
                // element.
                string? link = (string?)item.Element(rss + "link") ?? (string?)item.Attribute(XName.Get("about", "http://www.w3.org/1999/02/22-rdf-syntax-ns#"));
                string description = (string?)item.Element(rss + "description") ?? "";
                // The item id prefers rdf:about, then the link, then the title; the publish time
                // starts at MinValue so FetchAsync falls back to LastUpdatedTime unless dc:date
                // parses below.
                var syndicationItem = new SyndicationItem(title, description, Uri.TryCreate(link, UriKind.Absolute, out var uri) ? uri : null, (string?)item.Attribute(XName.Get("about", "http://www.w3.org/1999/02/22-rdf-syntax-ns#")) ?? link ?? title, DateTimeOffset.MinValue);
                string? author = (string?)item.Element(dc + "creator");
                if (!string.IsNullOrWhiteSpace(author)) syndicationItem.Authors.Add(new SyndicationPerson { Name = author });
                // dc:date is parsed with the current culture; text that does not parse leaves
                // MinValue in place.
                if (DateTimeOffset.TryParse((string?)item.Element(dc + "date"), out var date)) syndicationItem.PublishDate = date;
                return syndicationItem;
            }).ToList()
        };
        return feed;
    }

    /// <summary>
    /// Converts a JSON Feed document into at most 500 stories for the given source. A missing or
    /// non-array 'items' throws. Missing item fields read as empty strings through the local Text
    /// helper, which also returns empty for non-string values.
    /// </summary>
    public static List<Story> ParseJsonFeed(FeedSource source, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Invalid JSON Feed: items array is missing.");
        static string Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        return items.EnumerateArray().Take(500).Select(item =>
        {
            string title = WebUtility.HtmlDecode(Text(item, "title"));
            // url is preferred; external_url is used only when url is absent or not http(s).
            string link = SafeHttpUrl(Text(item, "url"));
            if (link.Length == 0) link = SafeHttpUrl(Text(item, "external_url"));
            // Tries date_published, then date_modified, and uses the Unix epoch when neither
            // parses, so an undated item still gets a time.
            var published = DateTimeOffset.TryParse(Text(item, "date_published"),
                out var date) ? date : DateTimeOffset.TryParse(Text(item, "date_modified"),
                out date) ? date : DateTimeOffset.UnixEpoch;
            // Plain content_text is preferred over content_html, then summary; whichever wins is
            // passed through PlainText anyway.
            string html = Text(item, "content_text");
            if (html.Length == 0) html = Text(item, "content_html");
            if (html.Length == 0) html = Text(item, "summary");
            string author = "";
            if (item.TryGetProperty("authors", out var authors) && authors.ValueKind == JsonValueKind.Array &&
                authors.GetArrayLength() > 0 && authors[0].TryGetProperty("name", out var n)) author = n.GetString() ?? "";
            string image = Text(item, "image");
            // When the item has no image, the first attachment whose MIME type starts with
            // 'image/' supplies the URL.
            if (image.Length == 0 && item.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
                foreach (var attachment in attachments.EnumerateArray())
                    if (attachment.TryGetProperty("mime_type", out var mime) && mime.GetString()?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true &&
                        attachment.TryGetProperty("url", out var imageUrl)) { image = imageUrl.GetString() ?? ""; break; }
            string id = Text(item, "id");
            // Ids fall back to the link, then 'title|published' in round-trip form; the source id
            // prefix keeps sources apart, so item id 'abc' in source 3 becomes '3:abc'.
            if (id.Length == 0) id = link.Length > 0 ? link : $"{title}|{published:O}";
            return new Story
            {
                Id = $"{source.Id}:{id}",
                SourceId = source.Id,
                SourceName = source.Name,
                Title = title.Length == 0 ? "Untitled" : title,
                Summary = PlainText(Text(item, "summary")),
                Content = PlainText(html),
                Url = link,
                ImageUrl = image,
                Author = author,
                PublishedUtc = published.UtcDateTime
            };
        }).ToList();
    }

    /// <summary>
    /// Each tag becomes a space before entities are decoded, so
    /// '&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;' gives 'a  b' after trimming, and
    /// '&amp;lt;b&amp;gt;' survives as literal '&lt;b&gt;' because decoding comes after stripping.
    /// </summary>
    private static string PlainText(string s) =>
        WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", " ")).Trim();

    /// <summary>
    /// Unconditional download with the default 5,000,000-byte cap, decoded using the response
    /// charset when there is one.
    /// </summary>
    internal static async Task<string> DownloadSafeAsync(Uri uri)
    {
        SafeDownloadResult result = await DownloadSafeDocumentAsync(uri);
        return DecodeText(result.Bytes, result.Charset);
    }

    /// <summary>
    /// Process-wide switch read on each request to pick ProxyClient over Client and read by
    /// DescribeError for its hint; nothing synchronizes it.
    /// </summary>
    public static bool UseSystemProxy
    {
        get; set;
    }

    /// <summary>
    /// Chooses the encoding in priority order. A byte-order mark (UTF-8, UTF-16 LE, UTF-16 BE)
    /// comes first, then the HTTP header charset. Next is an XML declaration or HTML meta charset
    /// in the first 4096 bytes, then strict UTF-8. The current culture's ANSI code page follows,
    /// and code page 1252 is last. A BOM is removed from the result.
    /// </summary>
    public static string DecodeText(byte[] bytes, string? headerCharset)
    {
        // Supports legacy single-byte feeds such as KOI8-R and windows-1251.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The BOM tests run before the header charset, so a BOM overrides what the server
        // declared.
        if (bytes.AsSpan().StartsWith(System.Text.Encoding.UTF8.Preamble))
            return System.Text.Encoding.UTF8.GetString(bytes, System.Text.Encoding.UTF8.Preamble.Length,
                bytes.Length - System.Text.Encoding.UTF8.Preamble.Length);
        if (bytes.AsSpan().StartsWith(System.Text.Encoding.Unicode.Preamble))
            return System.Text.Encoding.Unicode.GetString(bytes, System.Text.Encoding.Unicode.Preamble.Length,
                bytes.Length - System.Text.Encoding.Unicode.Preamble.Length);
        if (bytes.AsSpan().StartsWith(System.Text.Encoding.BigEndianUnicode.Preamble))
            return System.Text.Encoding.BigEndianUnicode.GetString(bytes,
                System.Text.Encoding.BigEndianUnicode.Preamble.Length,
                bytes.Length - System.Text.Encoding.BigEndianUnicode.Preamble.Length);

        string? charset = headerCharset;
        if (string.IsNullOrWhiteSpace(charset))
        {
            // Latin-1 maps each byte to one character, so the ASCII markup of a declaration can be
            // searched before the real encoding is known.
            string prefix = System.Text.Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
            charset = Regex.Match(prefix,
                "<\\?xml[^>]*encoding\\s*=\\s*[\"'](?<name>[^\"']+)[\"']",
                RegexOptions.IgnoreCase).Groups["name"].Value;
            if (string.IsNullOrWhiteSpace(charset)) charset = Regex.Match(prefix,
                "<meta\\b[^>]*?charset\\s*=\\s*[\"']?\\s*(?<name>[A-Za-z0-9_\\-:.]+)",
                RegexOptions.IgnoreCase).Groups["name"].Value;
        }
        // An unknown name makes GetEncoding throw ArgumentException, which is swallowed so the
        // UTF-8 and code-page steps still run; a header charset that fails here does not fall back
        // to the document's own declaration. Quotes such as '"utf-8"' are trimmed first.
        if (!string.IsNullOrWhiteSpace(charset))
            try { return System.Text.Encoding.GetEncoding(
                charset.Trim().Trim('"').Trim('\'')).GetString(bytes); }
            catch (ArgumentException) { }
        // Parse as strict UTF-8 before falling back to a legacy code page.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { }
        // These single-byte code pages decode any byte sequence, so whichever is created first
        // ends the chain.
        try { return System.Text.Encoding.GetEncoding(
            System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage)
            .GetString(bytes); } catch (ArgumentException) { }
        return System.Text.Encoding.GetEncoding(1252).GetString(bytes);
    }

    /// <summary>
    /// Result of one download: raw bytes, the media type and charset, the URI that finally answered
    /// after redirects, the validators, and whether the server answered 304 with an empty body.
    /// </summary>
    internal sealed record SafeDownloadResult(
        byte[] Bytes, string? MediaType, string? Charset, Uri FinalUri,
        string? ETag = null, string? LastModified = null, bool NotModified = false);

    /// <summary>
    /// Unconditional overload; the redirect count always starts at zero.
    /// </summary>
    internal static Task<SafeDownloadResult> DownloadSafeDocumentAsync(
        Uri uri, int maxBytes = 5_000_000) =>
        DownloadSafeDocumentAsync(uri, 0, maxBytes);

    /// <summary>
    /// Conditional overload used by FetchAsync, with the fixed 5,000,000-byte cap.
    /// </summary>
    internal static Task<SafeDownloadResult> DownloadSafeConditionalAsync(
        Uri uri, string? etag, string? lastModified) =>
        DownloadSafeDocumentAsync(uri, 0, 5_000_000, etag, lastModified);

    /// <summary>
    /// Does one request and recurses for redirects. It checks the scheme and the redirect limit,
    /// resolves and checks the host, then sends GET with any validators. Redirect counts 0 to 5
    /// proceed and 6 throws, so at most five redirects are followed. Each hop repeats every check
    /// on the new URI and carries the same validators.
    /// </summary>
    private static async Task<SafeDownloadResult> DownloadSafeDocumentAsync(
        Uri uri, int redirects, int maxBytes, string? etag = null,
        string? lastModified = null)
    {
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new InvalidOperationException("Unsupported URL scheme.");
        if (redirects > 5)
            throw new InvalidOperationException("Feed redirected too many times.");
        // This check runs before the request for both clients; with the direct client
        // ConnectGuardedAsync checks again when the socket is opened.
        IPAddress[] addresses = IPAddress.TryParse(uri.Host, out IPAddress? literal)
            ? [literal] : await Dns.GetHostAddressesAsync(uri.DnsSafeHost);
        if (addresses.Length == 0 || addresses.Any(IsPrivateAddress))
            throw new InvalidOperationException("Local or reserved network addresses are blocked for safety.");

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Validators go back verbatim, so an ETag stored with its quotes, e.g. '"abc"', is sent
        // exactly as received.
        if (!string.IsNullOrEmpty(etag)) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        if (!string.IsNullOrEmpty(lastModified)) request.Headers.TryAddWithoutValidation("If-Modified-Since", lastModified);
        HttpClient client = UseSystemProxy ? ProxyClient : Client;
        // With ResponseHeadersRead the client's timeout ends at the headers, so the same span is
        // given to the body read as well.
        using var timeout = new CancellationTokenSource(client.Timeout);
        using HttpResponseMessage response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // The result carries the validators that were sent and NotModified set; after a redirect
        // it reports the redirected URI.
        if (response.StatusCode == HttpStatusCode.NotModified)
            return new SafeDownloadResult([], null, null, uri, etag, lastModified, true);
        int status = (int)response.StatusCode;
        if (status is >= 300 and < 400 && response.Headers.Location is not null)
            return await DownloadSafeDocumentAsync(
                response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(uri, response.Headers.Location), redirects + 1, maxBytes, etag, lastModified);
        if (!response.IsSuccessStatusCode)
            throw new FeedFetchException(response.StatusCode, response.ReasonPhrase ?? "Request failed");
        // Fails early on a declared length; the loop below enforces the same cap on bytes actually
        // read, since Content-Length can be absent. The message divides by 1,000,000, so the
        // default cap reads '5 MB'.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidOperationException($"Response exceeds the {maxBytes / 1_000_000} MB size limit.");

        await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var memory = new MemoryStream();
        byte[] buffer = new byte[8192];
        int n;
        while ((n = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Checked before writing, so a body of exactly maxBytes is accepted and one more byte
            // throws.
            if (memory.Length + n > maxBytes)
                throw new InvalidOperationException($"Response exceeds the {maxBytes / 1_000_000} MB size limit.");
            await memory.WriteAsync(buffer.AsMemory(0, n));
        }
        // Last-Modified is rewritten in RFC 1123 ('R') form so it can be sent back as
        // If-Modified-Since; the ETag string keeps its quotes and any W/ prefix.
        return new SafeDownloadResult(memory.ToArray(), response.Content.Headers.ContentType?.MediaType,
            response.Content.Headers.ContentType?.CharSet, uri, response.Headers.ETag?.ToString(),
            response.Content.Headers.LastModified?.ToString("R"));
    }

    /// <summary>
    /// Returns true for loopback, IPv6 link-local, site-local, multicast and unspecified addresses,
    /// and for IPv6 addresses whose first byte is 0xFC or 0xFD. An IPv4-mapped IPv6 address is
    /// blocked when its IPv4 form is, and IPv4 addresses are tested byte by byte against a fixed
    /// set of ranges.
    /// </summary>
    public static bool IsPrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
            return true;
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None)
                || address.GetAddressBytes()[0] is 0xFC or 0xFD
                || (address.IsIPv4MappedToIPv6 && IsPrivateAddress(address.MapToIPv4()));
        var b = address.GetAddressBytes();
        return b[0] == 0 || (b[0] == 198 && b[1] is 18 or 19) || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
            (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
            (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && (b[1] == 168 || (b[1] == 0 && b[2] == 0)));
    }
}
