/*
 * Holds an HTML file path, the article's text and a count of its images.
 */
namespace Pelvovo.Intelligence;

public sealed record OfflineArticleResult(string HtmlPath, string Text, int ImageCount);
