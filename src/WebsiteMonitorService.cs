using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using HtmlAgilityPack;

namespace Pelvovo.Intelligence;

/// <summary>
/// Checks monitored pages: the page is downloaded through FeedService's guarded download, the
/// region is reduced to normalized text, and only a different hash of that text counts as a
/// change.
/// </summary>
public sealed class WebsiteMonitorService
{
    private readonly LibraryStore _store;
    public WebsiteMonitorService(LibraryStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Takes the nodes the region XPath selects (the whole page when it is blank), drops script,
    /// style and noscript, joins the region's text nodes with a space (so text moved from one
    /// element to the next is a change) and folds whitespace, so a page that only reflows or
    /// changes outside the region keeps its hash. The hash is SHA-256 of the text, in lower-case hex.
    /// </summary>
    public static (string Hash, string Text) Capture(string html, string regionXPath)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        foreach (var node in document.DocumentNode.SelectNodes("//script|//style|//noscript") ?? Enumerable.Empty<HtmlNode>())
        {
            node.Remove();
        }
        IEnumerable<HtmlNode> region;
        if (string.IsNullOrWhiteSpace(regionXPath))
        {
            region = [document.DocumentNode];
        }
        else
        {
            try
            {
                region = document.DocumentNode.SelectNodes(regionXPath.Trim())
                    ?? throw new InvalidOperationException("The region XPath selects nothing on this page.");
            }
            catch (XPathException exc)
            {
                throw new FormatException("The region XPath is invalid: " + exc.Message, exc);
            }
        }
        var textNodes = region.SelectMany(x => x.DescendantsAndSelf()).Where(x => x.NodeType == HtmlNodeType.Text);
        var text = Regex.Replace(WebUtility.HtmlDecode(string.Join(" ", textNodes.Select(x => x.InnerText))), @"\s+", " ").Trim();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        return (hash, text);
    }

    /// <summary>
    /// Only absolute HTTP or HTTPS addresses are fetched, and the download refuses local and
    /// reserved addresses.
    /// </summary>
    public async Task<(string Hash, string Text)> FetchAsync(string url, string regionXPath)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new FormatException("Enter a valid HTTP or HTTPS page URL.");
        }
        return Capture(await FeedService.DownloadSafeAsync(uri), regionXPath);
    }

    /// <summary>
    /// Records the check and returns whether the page changed. A failure is stored as the monitor's
    /// error, logged, and thrown on.
    /// </summary>
    public async Task<bool> CheckAsync(WebsiteMonitor monitor)
    {
        try
        {
            var (hash, text) = await FetchAsync(monitor.Url, monitor.RegionXPath);
            return await _store.SaveMonitorCheckAsync(monitor.Id, hash, text);
        }
        catch (Exception exc)
        {
            AppLogger.Error($"Website check failed for monitor {monitor.Id}", exc);
            await _store.SetMonitorErrorAsync(monitor.Id, exc.Message);
            throw;
        }
    }

    /// <summary>
    /// Checks every monitor in turn; one failure does not stop the others. Old notifications and
    /// change records beyond each monitor's newest 50 are pruned afterwards.
    /// </summary>
    public async Task<(int Changes, int Errors)> CheckAllAsync()
    {
        var changes = 0; var errors = 0;
        foreach (var monitor in await _store.GetMonitorsAsync())
        {
            try
            {
                if (await CheckAsync(monitor)) changes++;
            }
            catch (Exception)
            {
                errors++;
            }
        }
        await _store.PruneHistoryAsync();
        return (changes, errors);
    }
}
