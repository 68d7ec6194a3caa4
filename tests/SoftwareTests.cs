/*
 * Checks software release monitoring: SoftwareReleaseService checking release-page projects, the
 * store recording releases and raising notifications, and the static helpers that read a version
 * from a page and trim a Git suffix. A failed check is stored on the project instead of being
 * thrown. A release notification only follows once an earlier tag has set the baseline.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 13: software updates (SoftwareMonitorWindow: add project, add page, check releases).</summary>
public sealed class SoftwareTests
{
    /// <summary>
    /// ExtractVersion reads the named group 'version'; this pattern needs 'Version', one space,
    /// then dotted digits.
    /// </summary>
    private const string VersionPattern = @"Version (?<version>\d+(?:\.\d+)+)";

    /// <summary>
    /// A loopback address and a private 10.x address are both refused, so CheckAllAsync gives (0,
    /// 2). Each project gets the refusal as LastError and a LastChecked stamp, and its LatestTag
    /// stays empty.
    /// </summary>
    [Fact]
    public async Task CheckAllStoresEachRefusedDownloadAsTheProjectsError()
    {
        await using var library = await TestLibrary.CreateAsync();
        await library.Store.AddReleasePageProjectAsync("Loopback tool", "http://127.0.0.1:9/releases", VersionPattern);
        await library.Store.AddReleasePageProjectAsync("Intranet tool", "http://10.0.0.1/releases", VersionPattern);

        var result = await new SoftwareReleaseService(library.Store).CheckAllAsync();

        Assert.Equal((0, 2), result);
        var projects = await library.Store.GetSoftwareProjectsAsync();
        Assert.Equal(2, projects.Count);
        Assert.All(projects, p =>
        {
            Assert.Equal("release-page", p.MonitorType);
            Assert.Contains("blocked", p.LastError);
            Assert.NotEqual("", p.LastChecked);
            Assert.Equal("", p.LatestTag);
        });
    }

    /// <summary>
    /// The first saved tag only sets the baseline: it returns false, raises no notification and
    /// clears the LastError set just before. A different tag then returns true and adds one
    /// 'software-release' notice titled with project name and tag. Saving that tag again returns
    /// false and adds nothing, while both releases stay in history.
    /// </summary>
    [Fact]
    public async Task OnlyANewTagAfterTheFirstRaisesANotification()
    {
        await using var library = await TestLibrary.CreateAsync();
        await library.Store.AddSoftwareProjectAsync("Tool", "owner/tool");
        var project = Assert.Single(await library.Store.GetSoftwareProjectsAsync());
        await library.Store.SetSoftwareErrorAsync(project.Id, "HTTP 500 (Server Error)");
        SoftwareRelease Release(string tag) => new() { Tag = tag, Title = "Tool " + tag, Url = "https://github.com/owner/tool/releases/" + tag, PublishedUtc = "2026-12-01T00:00:00.0000000Z" };

        Assert.False(await library.Store.SaveSoftwareReleaseAsync(project.Id, Release("v1.0")));
        Assert.Empty(await library.Store.GetNotificationsAsync());
        Assert.Equal("", Assert.Single(await library.Store.GetSoftwareProjectsAsync()).LastError);

        Assert.True(await library.Store.SaveSoftwareReleaseAsync(project.Id, Release("v1.1")));
        var notice = Assert.Single(await library.Store.GetNotificationsAsync());
        Assert.Equal("software-release", notice.Kind);
        Assert.Equal("Tool · v1.1", notice.Title);

        Assert.False(await library.Store.SaveSoftwareReleaseAsync(project.Id, Release("v1.1")));
        Assert.Single(await library.Store.GetNotificationsAsync());
        Assert.Equal("v1.1", Assert.Single(await library.Store.GetSoftwareProjectsAsync()).LatestTag);
        Assert.Equal(2, (await library.Store.GetSoftwareReleasesAsync(project.Id)).Count);
    }

    [Fact]
    public void ExtractVersionReadsTheNamedGroupFromVisibleText()
    {
        // Script and style contents are skipped, so 9.9.9 and 8.8 never match. The newline and
        // spaces in the heading still match the pattern's single space.
        var html = "<script>var v = 'Version 9.9.9';</script><style>.x:after{content:'Version 8.8'}</style><main><h2>Version\n   3.12.4</h2></main>";
        Assert.Equal("3.12.4", SoftwareReleaseService.ExtractVersion(html, VersionPattern));
        // Matching ignores case: lowercase 'release' finds 'RELEASE'.
        Assert.Equal("3.12", SoftwareReleaseService.ExtractVersion("<p>RELEASE 3.12</p>", @"release (?<version>\d+\.\d+)"));

        // A pattern without the group, or one whose group took no part in the match, fails with a
        // message naming the group.
        var unnamed = Assert.Throws<FormatException>(() => SoftwareReleaseService.ExtractVersion(html, @"Version \d+\.\d+"));
        Assert.Contains("named group", unnamed.Message);
        var unmatchedGroup = Assert.Throws<FormatException>(() => SoftwareReleaseService.ExtractVersion(html, @"Version (?<version>beta)?"));
        Assert.Contains("named group", unmatchedGroup.Message);
        var invalid = Assert.Throws<FormatException>(() => SoftwareReleaseService.ExtractVersion(html, @"Version (?<version>\d+"));
        Assert.StartsWith("The version expression is invalid", invalid.Message);
        // The only version here sits inside a script, so the visible text holds none.
        var missing = Assert.Throws<FormatException>(() => SoftwareReleaseService.ExtractVersion("<script>Version 9.9.9</script><p>No releases yet</p>", VersionPattern));
        Assert.StartsWith("No software version matched", missing.Message);
        // A whitespace-only pattern is refused as well.
        Assert.Throws<FormatException>(() => SoftwareReleaseService.ExtractVersion(html, " "));
    }

    [Fact]
    public async Task ReleasePageRefusesOtherSchemesAndStripGitSuffixKeepsTheRest()
    {
        await using var library = await TestLibrary.CreateAsync();
        var service = new SoftwareReleaseService(library.Store);
        // An ftp URL and a relative path both fail with FormatException.
        await Assert.ThrowsAsync<FormatException>(() => service.FetchLatestFromPageAsync("ftp://example.com/releases", VersionPattern));
        await Assert.ThrowsAsync<FormatException>(() => service.FetchLatestFromPageAsync("/releases", VersionPattern));

        // The suffix is removed regardless of case, but only as '.git', so 'legit' keeps its
        // letters.
        Assert.Equal("owner/tool", SoftwareReleaseService.StripGitSuffix("owner/tool.git"));
        Assert.Equal("owner/tool", SoftwareReleaseService.StripGitSuffix("owner/tool.GIT"));
        Assert.Equal("owner/legit", SoftwareReleaseService.StripGitSuffix("owner/legit"));
    }
}
