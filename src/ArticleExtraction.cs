/*
 * Holds an article's extracted text, its image addresses and the URL finally reached.
 */
using HtmlAgilityPack;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace Pelvovo.Intelligence;

public sealed record ArticleExtraction(string Text, IReadOnlyList<Uri> Images, Uri FinalUrl);
