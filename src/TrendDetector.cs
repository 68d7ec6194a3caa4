/*
 * Finds rising title words without AI. It counts terms in stories from the last seven days and the
 * seven days before, then ranks terms by how much the recent count exceeds the prior one.
 */
namespace Pelvovo.Intelligence;

using System.Text.RegularExpressions;

public sealed record TrendItem(string Term, int RecentCount, int PriorCount, double Momentum);

public static class TrendDetector
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    { "about","after","again","also","and","are","been","before","being","between","could","from","have","into","more","most","new","news","over","said","says","than","that","their","there","these","they","this","through","under","update","updates","was","were","what","when","which","while","with","will","would","your","https","the","for","you","has","its","not","are","was","how","why","who","where","but","can","may","per","all","one","two" };

    public static IReadOnlyList<TrendItem> Detect(IReadOnlyList<Story> stories, DateTime utcNow)
    {
        // The recent window includes the instant seven days back; the prior window runs from
        // fourteen days back up to it, excluding it.
        var recent = Count(stories.Where(x => x.PublishedUtc >= utcNow.AddDays(-7)));
        var prior = Count(stories.Where(x => x.PublishedUtc >= utcNow.AddDays(-14) && x.PublishedUtc < utcNow.AddDays(-7)));
        // A term needs at least 2 recent stories. Adding 0.5 avoids dividing by zero: 3 recent and
        // 0 prior gives 3.5/0.5-1 = 6, while 4 and 4 gives 0. Only the top 12 are kept.
        return recent.Where(x => x.Value >= 2)
            .Select(x => new TrendItem(x.Key, x.Value, prior.GetValueOrDefault(x.Key), (x.Value + .5) / (prior.GetValueOrDefault(x.Key) + .5) - 1))
            .OrderByDescending(x => x.Momentum).ThenByDescending(x => x.RecentCount).Take(12).ToList();
    }

    private static Dictionary<string, int> Count(IEnumerable<Story> stories)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var story in stories)
            foreach (var term in Regex.Matches(story.Title.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(x => x.Value).Where(x => !StopWords.Contains(x)).Distinct())
                counts[term] = counts.GetValueOrDefault(term) + 1;
        return counts;
    }
}
