using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.ServiceModel.Syndication;
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;

namespace Pelvovo.Intelligence;

/// <summary>
/// A feed request failure that carries the HTTP status.
/// </summary>
public sealed class FeedFetchException : HttpRequestException
{
    public HttpStatusCode FeedStatusCode { get; }

    /// <summary>
    /// The status appears in the message as "HTTP 404 (reason)" and is also kept non-nullable in
    /// FeedStatusCode.
    /// </summary>
    public FeedFetchException(HttpStatusCode statusCode, string reason)
        : base($"HTTP {(int)statusCode} ({reason})", null, statusCode) => FeedStatusCode = statusCode;
}
