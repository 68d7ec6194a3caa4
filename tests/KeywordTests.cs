/*
 * Checks keyword rules at two levels. Through the library store, a rule is saved, applied to the
 * stored archive and its hits are listed. Through KeywordExpression itself, the tests check
 * operator precedence, parentheses, double negation, quoted phrases, lower-case operators, and the
 * FormatException messages for malformed input. Matching is case-insensitive and also finds terms
 * inside longer words.
 */
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Job 12: keyword rules (KeywordWindow's "Add rule" and its hits list).</summary>
public sealed class KeywordTests
{
    [Fact]
    public async Task AddedRuleScansTheArchiveOnceAndListsItsHits()
    {
        await using var library = await TestLibrary.CreateAsync();
        var source = await library.AddSourceAsync();
        var day = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        await library.Store.SaveStoriesAsync(source.Id, [
            TestLibrary.Story(source, "a", "NVIDIA posts record data-center revenue", day),
            TestLibrary.Story(source, "b", "Gaming laptops get cheaper", day.AddHours(1), "Both amd and Intel chips inside."),
            TestLibrary.Story(source, "c", "Weather: sunny weekend ahead", day.AddHours(2))]);

        // Story b mentions amd in its content, but its title contains "laptops", so NOT laptop
        // excludes it. Only story a matches.
        const string expression = "(NVIDIA OR AMD) AND NOT laptop";
        // Constructing the expression is a syntax check that throws FormatException on bad input.
        // The instance is discarded.
        _ = new KeywordExpression(expression);
        await library.Store.AddKeywordRuleAsync("GPU makers", expression);
        Assert.Equal(1, await library.Store.ApplyRuleToArchiveAsync(expression));
        // A second scan of the same archive adds no duplicate hits, so it reports 0 new matches.
        Assert.Equal(0, await library.Store.ApplyRuleToArchiveAsync(expression));

        var rule = Assert.Single(await library.Store.GetKeywordRulesAsync());
        Assert.Equal("GPU makers", rule.Name);
        var hit = Assert.Single(await library.Store.GetKeywordHitsAsync(rule.Id));
        Assert.Equal("NVIDIA posts record data-center revenue", hit.Title);
        // Each hit carries its story title and the name of its source.
        Assert.Equal("Example", hit.SourceName);
    }

    [Fact]
    public void ExpressionFollowsPrecedenceNotParenthesesAndPhrases()
    {
        // AND binds tighter than OR, so this reads as alpha OR (beta AND gamma).
        var precedence = new KeywordExpression("alpha OR beta AND gamma");
        Assert.True(precedence.IsMatch("alpha only"));
        Assert.False(precedence.IsMatch("beta only"));
        Assert.True(precedence.IsMatch("beta and gamma"));

        var grouped = new KeywordExpression("(alpha OR beta) AND gamma");
        Assert.False(grouped.IsMatch("alpha only"));
        Assert.True(grouped.IsMatch("beta with GAMMA"));

        // The two NOTs cancel, so this requires both chip and apple.
        var negated = new KeywordExpression("chip AND NOT NOT apple");
        Assert.True(negated.IsMatch("Apple chip"));
        Assert.False(negated.IsMatch("Intel chip"));

        // The AND inside quotes is part of the phrase, not an operator. A phrase must appear as
        // contiguous words.
        var phrase = new KeywordExpression("\"black AND white\" OR \"machine learning\"");
        Assert.True(phrase.IsMatch("Machine Learning at scale"));
        Assert.False(phrase.IsMatch("machine for deep learning"));
        Assert.True(phrase.IsMatch("a black and white photo"));
        Assert.False(phrase.IsMatch("black cat, white dog"));

        // Lower-case operators work the same as upper-case ones: (linux AND NOT android) OR bsd.
        var lower = new KeywordExpression("linux and not android or (bsd)");
        Assert.True(lower.IsMatch("Linux kernel"));
        Assert.False(lower.IsMatch("Linux on Android phones"));
        // Matching "bsd" inside FreeBSD shows that terms are found within longer words.
        Assert.True(lower.IsMatch("FreeBSD 15"));
        Assert.False(lower.IsMatch("android alone"));
    }

    [Theory]
    [InlineData("   ", "Enter at least one keyword or phrase.")]
    [InlineData("(nvidia OR amd", "Missing closing parenthesis.")]
    [InlineData("nvidia amd", "Unexpected token: amd")]
    [InlineData("OR nvidia", "Unexpected token: OR")]
    [InlineData("nvidia AND", "Expected a keyword after the operator.")]
    // Operators are case-insensitive, so a lower-case operator in a term's place is rejected too.
    [InlineData("nvidia or and", "Unexpected token: and")]
    public void InvalidExpressionsAreRejectedWithTheirMessage(string expression, string message)
    {
        // Each bad input must fail with exactly this message text, not just any FormatException.
        var error = Assert.Throws<FormatException>(() => new KeywordExpression(expression));
        Assert.Equal(message, error.Message);
    }
}
