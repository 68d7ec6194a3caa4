/*
 * Talks to a local Ollama server over plain HTTP, either listing installed models from api/tags or
 * requesting one non-streamed completion from api/generate. Both paths first pass the address
 * through ValidateEndpoint, which accepts only a loopback base URL. Both share one static
 * HttpClient.
 */
namespace Pelvovo.Intelligence;

using System.Net.Http.Json;
using System.Text.Json;

public sealed class OllamaLocalProvider : IIntelligenceProvider
{
    /// <summary>
    /// Shared by every instance; the three-minute timeout leaves room for slow local generation.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(3) };

    public async Task<IReadOnlyList<string>> GetModelsAsync(string endpoint, CancellationToken cancellationToken = default)
    {
        var baseUri = ValidateEndpoint(endpoint);
        using var response = await Client.GetAsync(new Uri(baseUri, "api/tags"), cancellationToken);
        response.EnsureSuccessStatusCode();
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A missing or non-array "models" property yields an empty list rather than an error.
        if (!document.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array) return [];
        // Entries without a non-blank string name are dropped.
        return models.EnumerateArray()
            .Select(x => x.TryGetProperty("name", out var name) ? name.GetString() : null)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>()
            .ToList();
    }

    public async Task<string> GenerateAsync(string endpoint, string model, string systemPrompt, string prompt, string? format = "json", CancellationToken cancellationToken = default)
    {
        // Checked before any network traffic.
        if (string.IsNullOrWhiteSpace(model)) throw new InvalidOperationException("Choose an installed local model in Settings.");
        var baseUri = ValidateEndpoint(endpoint);
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["system"] = systemPrompt,
            ["prompt"] = prompt,
            ["stream"] = false,
            ["options"] = new { temperature = .2 }
        };
        // A null or blank format omits the field, giving free text; the default "json" requests
        // JSON.
        if (!string.IsNullOrWhiteSpace(format)) payload["format"] = format;
        using var response = await Client.PostAsJsonAsync(new Uri(baseUri, "api/generate"), payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(cancellationToken);
            // The error body is cut to 600 characters to keep the exception message bounded.
            throw new InvalidOperationException($"Local AI request failed ({(int)response.StatusCode}): {detail[..Math.Min(detail.Length, 600)]}");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("response", out var text)) throw new InvalidOperationException("Local AI returned no response text.");
        return text.GetString() ?? "";
    }

    private static Uri ValidateEndpoint(string address)
    {
        // Rejects https, embedded credentials, query, fragment and any path beyond the root.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 || (uri.AbsolutePath is not ("/" or ""))) throw new InvalidOperationException("The local AI endpoint must be an HTTP base URL such as http://127.0.0.1:11434.");
        // Uri.Host keeps brackets around IPv6 addresses, so they are trimmed for "::1" to match.
        var host = uri.Host.Trim('[', ']');
        if (host is not ("localhost" or "127.0.0.1" or "::1")) throw new InvalidOperationException("Only a local Ollama endpoint is supported. This keeps article text on this computer.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
}
