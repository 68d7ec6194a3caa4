/*
 * Checks that initializing an already initialized library a second time leaves it able to save a
 * story and read back its title, source name, publish time and content.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 1: the start opens the library, brings its schema up to date and reads settings.</summary>
public sealed class StartTests
{
    [Fact]
    public async Task InitializeTwiceKeepsTheLibraryUsable()
    {
        await using var library = await TestLibrary.CreateAsync();
        // CreateAsync has already initialized this store, so this is the second call on the same
        // file.
        await library.Store.InitializeAsync();
        var source = await library.AddSourceAsync();
        var published = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
        Assert.Equal(1, await library.Store.SaveStoriesAsync(source.Id, [TestLibrary.Story(source, "a", "Chip makers report record quarter", published, "Full text")]));

        var story = Assert.Single(await library.Store.GetStoriesAsync());
        Assert.Equal("Chip makers report record quarter", story.Title);
        Assert.Equal("Example", story.SourceName);
        Assert.Equal(published, story.PublishedUtc);
        Assert.Equal("Full text", await library.Store.GetStoryContentAsync(story.Id));
    }
}
