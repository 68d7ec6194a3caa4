/*
 * Talks to a chat-completions style HTTP service. ValidateEndpoint normalises the base address,
 * GetModelsAsync lists model ids, and GenerateAsync sends a system and user prompt and returns the
 * reply text. Both calls build requests through Request, which adds a Bearer header when ApiKey is
 * set. Failures become InvalidOperationExceptions from FailureAsync. AiEndpoint decides where
 * plain http is allowed, and SecretProtector encrypts strings with Windows DPAPI for the current
 * user.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace Pelvovo.Intelligence;

public static class AiEndpoint
{
    public static bool IsLocal(string? address)
    {
        // Anything that is not an absolute URI counts as non-local. Uri.Host keeps the brackets
        // around an IPv6 literal, so they are stripped before parsing.
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.Trim('[', ']');
        // Only the name localhost and its subdomains count by name. Other host names are not
        // resolved and return false, so only IP literals reach FeedService.IsPrivateAddress.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out var ip) && FeedService.IsPrivateAddress(ip);
    }
}

public static class SecretProtector
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PELVOVO.Intelligence.ApiKey.v1");

    /// <summary>
    /// Null or empty input stores as an empty string. Otherwise the UTF-8 bytes are encrypted with
    /// the fixed entropy in the current-user scope and Base64-encoded.
    /// </summary>
    public static string Protect(string? secret)
        => string.IsNullOrEmpty(secret) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return ""; }
    }
}

public sealed class OpenAiCompatibleProvider : IIntelligenceProvider
{
    readonly HttpClient _client;
    public string? ApiKey { get; set; }
    static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(3) };
    public OpenAiCompatibleProvider(HttpClient? client) => _client = client ?? Shared;
    public static Uri ValidateEndpoint(string? address)
    {
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("Enter the base address of the service, for example https://api.openai.com/v1 (without a password, parameters or #fragment).");
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && AiEndpoint.IsLocal(address)))
            throw new InvalidOperationException("Use an https address. Plain http is accepted only for a server on this computer or on your local network.");
        var prefix = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/') + "/";
        return new Uri(prefix);
    }

    HttpRequestMessage Request(HttpMethod method, Uri uri, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, uri) { Content = content };
        if (ApiKey?.Length > 0) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiKey);
        return request;
    }

    /// <summary>
    /// Unauthorized and Forbidden get a fixed hint without the body; other statuses include at most
    /// the first 600 characters of the response. The exception is returned rather than thrown, so
    /// callers write throw await.
    /// </summary>
    static async Task<InvalidOperationException> FailureAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new($"The service rejected the request ({(int)response.StatusCode}). Check the API key and the model name.");
        var body = await response.Content.ReadAsStringAsync(token);
        return new($"AI request failed ({(int)response.StatusCode}): {body[..Math.Min(body.Length, 600)]}");
    }

    public async Task<IReadOnlyList<string>> GetModelsAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        var root = ValidateEndpoint(endpoint);
        using var request = Request(HttpMethod.Get, new(root, "models"));
        using var response = await _client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode) throw await FailureAsync(response, cancellationToken);
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // A reply without a "data" array gives an empty list. Entries with a missing or blank id
        // are dropped, and the rest are sorted case-insensitively.
        return data.EnumerateArray().Select(x => x.TryGetProperty("id", out var id) ? id.GetString() : null).Where(x => !string.IsNullOrWhiteSpace(x)).Order(StringComparer.OrdinalIgnoreCase).ToList()!;
    }

    public async Task<string> GenerateAsync(string endpoint, string model, string systemPrompt, string prompt, string? format = "json", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(model)) throw new InvalidOperationException("Choose a model in AI settings.");
        var root = ValidateEndpoint(endpoint);

        async Task<HttpResponseMessage> SendAsync(bool withJsonMode)
        {
            var body = new Dictionary<string, object?>
            {
                ["model"] = model,
                ["messages"] = new object[] { new { role = "system", content = systemPrompt }, new { role = "user", content = prompt } },
                ["temperature"] = 0.2,
                ["stream"] = false,
            };
            if (withJsonMode) body["response_format"] = new { type = "json_object" };
            return await _client.SendAsync(Request(HttpMethod.Post, new(root, "chat/completions"), JsonContent.Create(body)), cancellationToken);
        }

        // Only the format "json", in any letter case, turns on json_object mode; null or any other
        // value sends plain requests.
        var asJson = string.Equals(format, "json", StringComparison.OrdinalIgnoreCase);
        var response = await SendAsync(asJson);
        // A 400 reply in JSON mode is retried once without response_format after the first
        // response is disposed. A second failure goes through FailureAsync like any other.
        if (asJson && response.StatusCode == HttpStatusCode.BadRequest) { response.Dispose(); response = await SendAsync(false); }

        using (response)
        {
            if (!response.IsSuccessStatusCode) throw await FailureAsync(response, cancellationToken);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            // Only the first choice is read, and its message content must be a JSON string; any
            // other shape ends in the "no response text" error.
            if (document.RootElement.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                && choices[0].TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                return content.GetString() ?? "";
            throw new InvalidOperationException("The service returned no response text.");
        }
    }
}
