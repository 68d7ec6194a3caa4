/*
 * Finds the latest release of each tracked software project, in one of two ways. GitHub projects
 * are read from the public releases API. Release-page projects are fetched as HTML, and a
 * user-supplied regular expression pulls out the version. CheckAllAsync loads the projects from
 * the store and runs up to four checks at once. After every check has finished, it writes each
 * release or error message back one at a time and returns counts of updates and errors.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Pelvovo.Intelligence;

public sealed class SoftwareReleaseService
{
    private LibraryStore _store;
    public SoftwareReleaseService(LibraryStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The comparison ignores case, so "owner/app.GIT" becomes "owner/app".
    /// </summary>
    public static string StripGitSuffix(string repository)
    {
        return repository.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? repository[..^4] : repository;
    }

    public async Task<SoftwareRelease> FetchLatestAsync(string repository)
    {
        // The repository is appended without escaping, so it must already be in "owner/name" form.
        var url = new Uri("https://api.github.com/repos/" + repository + "/releases/latest");
        var json = await FeedService.DownloadSafeAsync(url);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A property that is missing, null or not a string gives "", so a release without a body
        // still parses.
        string Field(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
        var tag = Field("tag_name");
        if (string.IsNullOrWhiteSpace(tag))
        {
            throw new InvalidOperationException("GitHub returned a response without a release tag.");
        }
        return new SoftwareRelease
        {
            Tag = tag,
            Title = Field("name") is { Length: > 0 } name ? name : tag,
            Body = Field("body"),
            Url = Field("html_url"),
            PublishedUtc = Field("published_at")
        };
    }

    public async Task<SoftwareRelease> FetchLatestFromPageAsync(string releaseUrl, string versionRegex)
    {
        if (!Uri.TryCreate(releaseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new FormatException("Release Notes URL must use HTTP or HTTPS.");
        }
        var html = await FeedService.DownloadSafeAsync(uri);
        // ExtractVersion parses the HTML on its own. This method then parses it again to build the
        // body text.
        var version = ExtractVersion(html, versionRegex);
        var document = new HtmlDocument();
        document.LoadHtml(html);
        // Script, style and noscript nodes are removed so their code does not end up in the body
        // text.
        foreach (var node in document.DocumentNode.SelectNodes("//script|//style|//noscript") ?? Enumerable.Empty<HtmlNode>())
        {
            node.Remove();
        }
        var text = Regex.Replace(WebUtility.HtmlDecode(document.DocumentNode.InnerText), @"\s+", " ").Trim();
        return new SoftwareRelease
        {
            Tag = version,
            Title = version,
            Body = text.Length <= 4000 ? text : text[..4000],
            Url = uri.AbsoluteUri,
            PublishedUtc = DateTime.UtcNow.ToString("O")
        };
    }

    public static string ExtractVersion(string html, string versionRegex)
    {
        if (string.IsNullOrWhiteSpace(versionRegex))
        {
            throw new FormatException("Enter a regular expression with a named 'version' capture group.");
        }
        var document = new HtmlDocument();
        document.LoadHtml(html);
        foreach (var node in document.DocumentNode.SelectNodes("//script|//style|//noscript") ?? Enumerable.Empty<HtmlNode>())
        {
            node.Remove();
        }
        var text = Regex.Replace(WebUtility.HtmlDecode(document.DocumentNode.InnerText), @"\s+", " ");
        Regex expression;
        try
        {
            // The one-second timeout bounds how long a single match may run on a costly pattern.
            expression = new Regex(versionRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException exc)
        {
            // A malformed pattern raises ArgumentException, which is rethrown as FormatException
            // with the parser's message.
            throw new FormatException("The version expression is invalid: " + exc.Message, exc);
        }
        var match = expression.Match(text);
        if (!match.Success)
        {
            throw new FormatException("No software version matched the expression on this Release Notes page.");
        }
        // This check runs after a successful match, so a pattern that matches but has no "version"
        // group still fails. For example, "v(?<version>\d+\.\d+)" on "Release v2.4 notes" returns
        // "2.4".
        if (!expression.GetGroupNames().Contains("version") || !match.Groups["version"].Success)
        {
            throw new FormatException("The expression must capture the version in a named group, for example (?<version>\\d+\\.\\d+(?:\\.\\d+)*).");
        }
        return match.Groups["version"].Value;
    }

    public async Task<(int Updates, int Errors)> CheckAllAsync()
    {
        var updates = 0; var errors = 0;
        var projects = await _store.GetSoftwareProjectsAsync();
        // The semaphore allows at most four fetches at a time. The finally block releases its slot
        // even when a fetch throws.
        using var gate = new SemaphoreSlim(4);
        var results = await Task.WhenAll(projects.Select(async project =>
        {
            await gate.WaitAsync();
            try
            {
                var release = project.MonitorType == "release-page"
                    ? await FetchLatestFromPageAsync(project.ReleaseUrl, project.VersionRegex)
                    : await FetchLatestAsync(project.Repository);
                // A null third item marks success. On failure the release is null and the message
                // is set.
                return (project, release, (string?)null);
            }
            catch (Exception exc)
            {
                AppLogger.Error($"Software release check failed for project {project.Id}", exc);
                // The note about GitHub's hourly limit is added only for 403 or 429 responses on
                // projects that are not release-page projects.
                return (project, (SoftwareRelease?)null,
                    exc.Message + ((exc is FeedFetchException feed && feed.FeedStatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests) && project.MonitorType != "release-page"
                        ? " GitHub limits anonymous requests to 60 per hour; try again later or check less often."
                        : ""));
            }
            finally { gate.Release(); }
        }));
        // The store is written to one project at a time, only after every fetch has finished.
        foreach (var result in results)
        {
            if (result.Item2 is null)
            {
                errors++;
                await _store.SetSoftwareErrorAsync(result.project.Id, result.Item3 ?? "Release check failed.");
            }
            else if (await _store.SaveSoftwareReleaseAsync(result.project.Id, result.Item2))
            {
                // An update is counted only when SaveSoftwareReleaseAsync returns true.
                updates++;
            }
        }
        return (updates, errors);
    }
}
