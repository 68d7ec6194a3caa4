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

/// <summary>
/// An AI backend for the engine's tests: records each call, fails the model list when asked to, and
/// answers with Answer, or else with the model, endpoint, format and the prompt's first and last
/// lines.
/// </summary>
public sealed class FakeProvider : IIntelligenceProvider
{
    public List<string> Calls { get; } = [];
    public List<(string Prompt, string? Format)> Prompts { get; } = [];
    public bool Fail { get; set; }
    public string? Answer { get; init; }

    public Task<IReadOnlyList<string>> GetModelsAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        Calls.Add("models " + endpoint);
        return Fail ? throw new HttpRequestException("Connection refused") : Task.FromResult<IReadOnlyList<string>>(["m1"]);
    }

    public Task<string> GenerateAsync(string endpoint, string model, string systemPrompt, string prompt, string? format = "json", CancellationToken cancellationToken = default)
    {
        Calls.Add($"generate {endpoint} {model} {format ?? "text"}");
        Prompts.Add((prompt, format));
        return Task.FromResult(Answer ?? $"{model}@{endpoint}/{format ?? "text"}: {prompt.Split('\n')[0]} | {prompt.Split('\n')[^1]}");
    }
}
