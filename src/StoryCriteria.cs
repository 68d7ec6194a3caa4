namespace Pelvovo.Intelligence;

/// <summary>
/// Filter settings for the story list; empty strings and zero mean that filter is not applied.
/// </summary>
public sealed record StoryCriteria
{
    public bool UnreadOnly { get; init; }
    public bool StarredOnly { get; init; }
    public bool ImageOnly { get; init; }
    /// <summary>
    /// Null means all sources.
    /// </summary>
    public long? SourceId { get; init; }
    public string Search { get; init; } = "";
    public string Author { get; init; } = "";
    public string SourceName { get; init; } = "";
    public string Category { get; init; } = "";
    public string Text { get; init; } = "";
    public int MaxAgeDays { get; init; }
    public int Sort { get; init; }
    public bool ListOnly { get; init; }
}

/// <summary>
/// Values for StoryCriteria.Sort, in the order of the main window's sort list. Any other value,
/// 0 included, sorts newest first.
/// </summary>
public static class StorySort
{
    public const int SourceAndDate = 1;
    public const int CategoryAndDate = 2;
    public const int AuthorAndDate = 3;
    public const int Oldest = 4;
}
