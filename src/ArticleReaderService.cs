/*
 * Builds a readable plain-text copy of a web article and saves it with up to eight images as a
 * standalone offline HTML page. FetchFullArticleAsync downloads the page and passes the decoded
 * text to ParseHtml. ParseHtml strips noise elements, picks the highest-scoring content container,
 * collects its text blocks and image URLs, and returns them as an ArticleExtraction.
 * SaveOfflineAsync uses that result, or builds one from feed content when the story has no web
 * URL. It then downloads the images into a per-story folder, writes article.html, and records the
 * text and path through LibraryStore.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Pelvovo.Intelligence;

/// <summary>Extracts a readable article body and stores an offline copy with its images.</summary>
public sealed class ArticleReaderService
{
    /// <summary>
    /// The limit counts the feed image too, because ParseHtml puts it into the same list.
    /// </summary>
    private const int MaxImageCount = 8;
    private const int MaxImageBytes = 5_000_000;
    private const int MaxImageTotalBytes = 20_000_000;
    private readonly LibraryStore _store;
    private readonly string _offlineRoot;
    private static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase) { "image/jpeg", "image/png", "image/gif", "image/bmp" };

    public ArticleReaderService(LibraryStore store, string? offlineRoot = null)
    {
        _store = store;
        // When no root is given, files go under the user's local application data folder.
        _offlineRoot = offlineRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvovo", "Intelligence", "offline");
    }

    /// <summary>Downloads the original page and extracts its main readable content.</summary>
    public async Task<ArticleExtraction> FetchFullArticleAsync(Story story, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(story.Url, UriKind.Absolute, out var pageUri) || pageUri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("This article has no supported HTTP(S) original URL.");
        // The download call is not given the token, so cancellation is only checked just before it
        // and just after it.
        cancellationToken.ThrowIfCancellationRequested();
        var downloaded = await FeedService.DownloadSafeDocumentAsync(pageUri, MaxImageBytes);
        cancellationToken.ThrowIfCancellationRequested();
        // FinalUri is used as the base for relative image URLs, so images resolve against the
        // address the download finally reached.
        return ParseHtml(FeedService.DecodeText(downloaded.Bytes, downloaded.Charset), downloaded.FinalUri, story.ImageUrl);
    }

    /// <summary>Fetches and stores an offline article, falling back to feed content when the story has no HTTP(S) URL.</summary>
    public async Task<OfflineArticleResult> SaveOfflineAsync(Story story, CancellationToken cancellationToken = default)
    {
        ArticleExtraction extracted;
        if (Uri.TryCreate(story.Url, UriKind.Absolute, out var articleUri) && articleUri.Scheme is "http" or "https")
            extracted = await FetchFullArticleAsync(story, cancellationToken);
        else
            extracted = new ArticleExtraction(string.IsNullOrWhiteSpace(story.Content) ? story.Summary : story.Content, FeedImage(story), new Uri("https://offline.invalid/"));

        // Stories with the same id always map to the same folder, so saving one again overwrites
        // its article.html and any image files with matching names.
        var basePath = Path.Combine(_offlineRoot, StoryDirectory(story.Id));
        Directory.CreateDirectory(basePath);
        var savedImages = new List<string>();
        var total = 0;
        foreach (var image in extracted.Images.Take(MaxImageCount))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var downloaded = await FeedService.DownloadSafeDocumentAsync(image, MaxImageBytes);
                // A rejected or oversized image only skips that image. A later, smaller image can
                // still fit under the 20,000,000-byte total.
                if (downloaded.MediaType is null || !ImageTypes.Contains(downloaded.MediaType) || total + downloaded.Bytes.Length > MaxImageTotalBytes) continue;
                var extension = downloaded.MediaType.ToLowerInvariant() switch { "image/jpeg" => "jpg", "image/png" => "png", "image/gif" => "gif", "image/bmp" => "bmp", _ => "bin" };
                // File names are numbered by how many images were saved, not by loop position, so
                // names stay consecutive even when images are skipped.
                var fileName = $"image-{savedImages.Count + 1}.{extension}";
                await File.WriteAllBytesAsync(Path.Combine(basePath, fileName), downloaded.Bytes, cancellationToken);
                savedImages.Add(fileName);
                total += downloaded.Bytes.Length;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
        }

        var text = LimitText(extracted.Text);
        var htmlPath = Path.Combine(basePath, "article.html");
        var html = BuildOfflineHtml(story.Title, text, savedImages);
        // The file is written as UTF-8 without a byte-order mark, which matches the page's meta
        // charset.
        await File.WriteAllTextAsync(htmlPath, html, new UTF8Encoding(false), cancellationToken);
        await _store.UpdateStoryContentAsync(story.Id, text, htmlPath, true);
        return new OfflineArticleResult(htmlPath, text, savedImages.Count);
    }

    public static ArticleExtraction ParseHtml(string html, Uri pageUrl, string? feedImageUrl = "")
    {
        var htmlDocument = new HtmlDocument { OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
        htmlDocument.LoadHtml(html);
        // Remove active/noise containers before scoring, preventing navigation and trackers from being treated as articles.
        foreach (var node in Select(htmlDocument.DocumentNode, "//script|//style|//noscript|//nav|//header|//footer|//aside|//form|//iframe|//svg|//canvas|//template|//button|//input|//select|//textarea"))
            node.Remove();
        // These selectors run after the tag pass, so they only see elements that are still in the
        // tree.
        foreach (var node in Select(htmlDocument.DocumentNode, "//*[@hidden or @aria-hidden='true' or @role='navigation' or @role='complementary']"))
            node.Remove();
        // XPath 1.0 has no lower-case function, so translate folds class and id values to lower
        // case before the substring test. This means a class like "Advertisement" also matches.
        foreach (var node in Select(htmlDocument.DocumentNode, "//*[contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'advert') or contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'newsletter') or contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'social-share') or contains(translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'advert') or contains(translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'newsletter')]"))
            node.Remove();

        var candidates = Select(htmlDocument.DocumentNode, "//*[@itemprop='articleBody']|//article|//main|//*[@role='main']|//*[contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'article-body')]|//*[contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'entry-content')]|//*[contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'post-content')]|//*[contains(translate(@class,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'story-body')]");
        // Nested candidates, such as an article inside main, are each scored on their own. If no
        // candidate exists, the code falls back to body, then to the whole document.
        var content = candidates.OrderByDescending(ScoreNode).FirstOrDefault() ?? htmlDocument.DocumentNode.SelectSingleNode("//body") ?? htmlDocument.DocumentNode;
        var lines = Select(content, ".//h1|.//h2|.//h3|.//h4|.//h5|.//h6|.//p|.//li|.//blockquote|.//pre|.//figcaption");
        var text = new List<string>();
        foreach (var paragraph in lines)
        {
            var value = NormalizeText(paragraph.InnerText);
            // Blocks shorter than 25 characters are dropped, which removes bylines and labels. The
            // case-insensitive check also keeps nested elements, such as a p inside an li, from
            // adding the same text twice.
            if (value.Length >= 25 && !text.Contains(value, StringComparer.OrdinalIgnoreCase)) text.Add(value);
        }
        if (text.Count == 0)
        {
            // This covers pages with no qualifying blocks: the container's whole text becomes a
            // single paragraph.
            var broadText = NormalizeText(content.InnerText);
            if (broadText.Length > 0) text.Add(broadText);
        }
        // Blocks are joined with blank lines, which BuildOfflineHtml later splits on to rebuild
        // paragraphs.
        var plainText = LimitText(string.Join("\n\n", text));

        var images = new List<Uri>();
        // The feed image goes in first, so it becomes image-1 when saved.
        AddImage(feedImageUrl, pageUrl, images);
        foreach (var image in Select(content, ".//img"))
        {
            // Lazy-loading attributes are checked before src, because src often holds only a
            // placeholder on such pages.
            var raw = image.GetAttributeValue("data-src", "");
            if (string.IsNullOrWhiteSpace(raw)) raw = image.GetAttributeValue("data-lazy-src", "");
            if (string.IsNullOrWhiteSpace(raw)) raw = image.GetAttributeValue("src", "");
            // Takes the URL of the first srcset candidate. For example, "a.jpg 1x, b.jpg 2x" gives
            // "a.jpg".
            if (string.IsNullOrWhiteSpace(raw)) raw = image.GetAttributeValue("srcset", "").Split(',').FirstOrDefault()?.Trim().Split(' ').FirstOrDefault() ?? "";
            AddImage(raw, pageUrl, images);
            if (images.Count >= MaxImageCount) break;
        }
        return new ArticleExtraction(plainText, images, pageUrl);
    }

    private static int ScoreNode(HtmlNode node)
    {
        var text = NormalizeText(node.InnerText);
        var links = node.SelectNodes(".//a")?.Sum(x => NormalizeText(x.InnerText).Length) ?? 0;
        // Link text counts at half weight against the score, and each p adds 20. For example, 2000
        // characters with 400 in links and 10 paragraphs gives 2000 - 200 + 200 = 2000.
        return Math.Max(0, text.Length - links / 2) + Math.Min(500, node.SelectNodes(".//p")?.Count ?? 0) * 20;
    }

    private static IEnumerable<HtmlNode> Select(HtmlNode node, string xpath) => node.SelectNodes(xpath)?.AsEnumerable() ?? Enumerable.Empty<HtmlNode>();

    private static void AddImage(string? value, Uri baseUri, List<Uri> list)
    {
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
        // Values are HTML-decoded because attributes may hold entities such as &amp; inside query
        // strings.
        if (!Uri.TryCreate(baseUri, WebUtility.HtmlDecode(value.Trim()), out var uri) || uri.Scheme is not ("http" or "https")) return;
        // Duplicates are found by Uri equality, so the same address from several attributes is
        // kept only once.
        if (!list.Contains(uri)) list.Add(uri);
    }

    private static IReadOnlyList<Uri> FeedImage(Story story) => Uri.TryCreate(story.ImageUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? [uri] : [];

    /// <summary>
    /// InnerText still holds entities, so they are decoded here before whitespace runs are
    /// collapsed to single spaces.
    /// </summary>
    private static string NormalizeText(string? value) => Regex.Replace(WebUtility.HtmlDecode(value ?? ""), @"\s+", " ").Trim();
    /// <summary>
    /// Caps the text at 150,000 characters. ParseHtml and SaveOfflineAsync both apply this cap.
    /// </summary>
    private static string LimitText(string value) => value.Length <= 150_000 ? value : value[..150_000];

    private static string StoryDirectory(string storyId)
    {
        // Hashing the id gives a fixed-length folder name made only of hex characters, whatever
        // characters the id contains. The first 24 hex characters are 96 bits of the digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(storyId))).ToLowerInvariant();
        return hash[..24];
    }

    private static string BuildOfflineHtml(string title, string text, IReadOnlyList<string> images)
    {
        var body = new StringBuilder();
        // Images are linked by bare file name, so the page works as long as it stays in the same
        // folder as the images.
        foreach (var image in images) body.Append("<figure><img src=\"").Append(WebUtility.HtmlEncode(image)).Append("\" alt=\"Saved article image\"></figure>");
        foreach (var paragraph in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)) body.Append("<p>").Append(WebUtility.HtmlEncode(paragraph)).Append("</p>");
        // The $$ raw string keeps single braces in the CSS literal, while {{...}} marks the
        // interpolated values.
        return $$"""
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>{{WebUtility.HtmlEncode(title)}}</title><style>body{max-width:820px;margin:48px auto;padding:0 22px;background:#101721;color:#e8edf4;font:18px/1.7 Segoe UI,Arial,sans-serif}h1{font-size:32px;line-height:1.2}p{margin:0 0 1.2em}img{display:block;max-width:100%;height:auto;margin:20px auto;border-radius:8px}figure{margin:20px 0}</style></head><body><h1>{{WebUtility.HtmlEncode(title)}}</h1>{{body}}</body></html>
""";
    }
}
