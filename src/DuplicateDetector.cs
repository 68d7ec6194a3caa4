/*
 * Decides in stages whether two stories are duplicates. Matching canonical URLs settle it at once,
 * and publish times more than three days apart rule it out. Otherwise title similarity decides,
 * and a middle band is resolved by comparing tag-stripped summary plus content. Similarity blends
 * a word-set Dice score with a character-trigram Dice score.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Pelvovo.Intelligence;

/// <summary>
/// Decides whether two stories are the same underlying item. URL equality (ignoring tracking
/// parameters and fragments) is certain; otherwise title similarity within a publish window.
/// </summary>
public static class DuplicateDetector
{
    /// <summary>
    /// Title scores at or above TitleCertain are duplicates outright; scores from TitleMaybe up to
    /// it fall through to the content comparison.
    /// </summary>
    public const double TitleCertain = 0.70;
    public const double TitleMaybe = 0.52;

    public static bool AreLikelyDuplicates(Story incoming, Story existing)
    {
        var a = CanonicalUrl(incoming.Url);
        // The length check stops two non-http URLs, which both canonicalize to "", from counting
        // as equal.
        if (a.Length > 0 && a == CanonicalUrl(existing.Url)) return true;
        if (Math.Abs((incoming.PublishedUtc - existing.PublishedUtc).TotalDays) > 3) return false;
        var title = Similarity(incoming.Title, existing.Title);
        if (title >= TitleCertain) return true;
        if (title < TitleMaybe) return false;
        return Similarity(ContentText(incoming), ContentText(existing)) >= 0.72;
    }

    public static double TitleSimilarity(string left, string right) => Similarity(left, right);

    private static string CanonicalUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return "";
        }
        var builder = new UriBuilder(uri) { Fragment = "" };
        // Drops utm_, fbclid and gclid parameters and sorts the rest ordinally, so
        // "?b=2&utm_source=x&a=1#top" becomes "?a=1&b=2".
        var query = string.Join("&", builder.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) &&
                        !p.StartsWith("fbclid=", StringComparison.OrdinalIgnoreCase) &&
                        !p.StartsWith("gclid=", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal));
        builder.Query = query;
        // Trimming a trailing slash makes "/path/" and "/path" compare equal when nothing follows
        // the path.
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>
    /// Tags are stripped before decoding, so encoded angle brackets survive as text instead of
    /// being removed as tags.
    /// </summary>
    private static string ContentText(Story story) =>
        WebUtility.HtmlDecode(Tags.Replace(story.Summary + " " + story.Content, " "));

    private static double Similarity(string left, string right)
    {
        // The 6000-character cap bounds the cost of the regex and trigram work on long content.
        left = left.Length > 6000 ? left[..6000] : left;
        right = right.Length > 6000 ? right[..6000] : right;
        var leftWords = Words.Matches(left.ToLowerInvariant()).Select(m => m.Value)
            .Where(w => w.Length > 1).ToHashSet(StringComparer.Ordinal);
        var rightWords = Words.Matches(right.ToLowerInvariant()).Select(m => m.Value)
            .Where(w => w.Length > 1).ToHashSet(StringComparer.Ordinal);
        // Either side having no word of two or more characters scores 0.
        if (leftWords.Count == 0 || rightWords.Count == 0) return 0;
        // Dice coefficient: 4 and 6 distinct words sharing 3 give 2*3/10 = 0.6.
        var wordScore = 2.0 * leftWords.Intersect(rightWords).Count() / (leftWords.Count + rightWords.Count);
        var leftGrams = Trigrams(left);
        var rightGrams = Trigrams(right);
        var gramScore = leftGrams.Count == 0 || rightGrams.Count == 0
            ? 0
            : 2.0 * leftGrams.Intersect(rightGrams).Count() / (leftGrams.Count + rightGrams.Count);
        // A word score of 0.6 and a trigram score of 0.8 give 0.39 + 0.28 = 0.67, which falls
        // between 0.52 and 0.70, so the content comparison decides.
        return wordScore * 0.65 + gramScore * 0.35;
    }

    private static HashSet<string> Trigrams(string value)
    {
        // Runs of non-alphanumerics collapse to one space, so trigrams can span word boundaries.
        var normalized = Regex.Replace(value.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        var grams = new HashSet<string>(StringComparer.Ordinal);
        // Text shorter than three characters yields an empty set, which makes the trigram score 0.
        for (var index = 0; index + 3 <= normalized.Length; index++)
        {
            grams.Add(normalized.Substring(index, 3));
        }
        return grams;
    }

    private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Words = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);
}
