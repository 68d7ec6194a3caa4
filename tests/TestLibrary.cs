using Pelvovo.Intelligence;

namespace Pelvovo.Intelligence.Tests;

/// <summary>
/// A library file in its own temporary folder, initialized, and deleted with the folder.
/// </summary>
public sealed class TestLibrary : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pelvovo-test-").FullName;
    public LibraryStore Store { get; }

    private TestLibrary() => Store = new LibraryStore(Path.Combine(Folder, "library.db"));

    public static async Task<TestLibrary> CreateAsync()
    {
        var library = new TestLibrary();
        await library.Store.InitializeAsync();
        return library;
    }

    /// <summary>Saves a source and returns it with its id.</summary>
    public async Task<FeedSource> AddSourceAsync(string name = "Example", string url = "https://example.com/feed.xml", string category = "General")
    {
        await Store.SaveSourceAsync(new FeedSource { Name = name, Url = url, Category = category });
        return (await Store.GetSourcesAsync()).Single(x => x.Url == url);
    }

    public static Story Story(FeedSource source, string key, string title, DateTime publishedUtc, string content = "", string author = "", string url = "") => new()
    {
        Id = $"{source.Id}:{key}", SourceId = source.Id, SourceName = source.Name, Title = title,
        Summary = title, Content = content, Author = author, Url = url, PublishedUtc = publishedUtc
    };

    public ValueTask DisposeAsync()
    {
        Store.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}
