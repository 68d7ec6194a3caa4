// AiStandIn: a stand-in for Ollama / an OpenAI-compatible AI service.
//
// It exists because no such AI server is available on these machines. It does no language
// modelling at all: every answer is taken from the prompt it receives (the first two sentences
// of the text after the instruction line), so the app's AI features can be exercised end to end.
//
// Usage: dotnet run --project stubs/AiStandIn -- http://127.0.0.1:11434/
// The argument is the loopback base address to listen on. Runs until Ctrl+C.
// Ollama endpoint: http://127.0.0.1:PORT/   OpenAI-compatible base: http://127.0.0.1:PORT/v1

using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

var address = args.Length > 0 ? args[0] : "http://127.0.0.1:11434/";
if (!Uri.TryCreate(address, UriKind.Absolute, out var baseUri) || baseUri.Scheme != "http"
    || baseUri.Host is not ("127.0.0.1" or "localhost" or "[::1]"))
{
    Console.Error.WriteLine($"Refusing '{address}': use an http address on 127.0.0.1, localhost or [::1].");
    return 1;
}

var prefix = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
try { listener.Start(); }
catch (HttpListenerException ex)
{
    // E.g. the port is taken, or (on Linux) HttpListener cannot bind an IPv6 literal like [::1].
    Console.Error.WriteLine($"Cannot listen on {prefix}: {ex.Message}");
    return 1;
}
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
Console.WriteLine($"AI stand-in listening on {prefix} (Ctrl+C to stop)");

while (listener.IsListening)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { break; }
    try { await HandleAsync(context); }
    catch (Exception ex) { Console.Error.WriteLine($"  failed: {ex.Message}"); }
    finally { context.Response.Close(); }
}
return 0;

static async Task HandleAsync(HttpListenerContext context)
{
    var method = context.Request.HttpMethod;
    var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
    Console.WriteLine($"{method} {path}");

    if (method == "GET" && path.EndsWith("/api/tags"))
        await ReplyAsync(context, 200, new { models = new[] { new { name = "stand-in" } } });
    else if (method == "GET" && path.EndsWith("/models"))
        await ReplyAsync(context, 200, new { @object = "list", data = new[] { new { id = "stand-in", @object = "model" } } });
    else if (method == "POST" && (path.EndsWith("/api/generate") || path.EndsWith("/chat/completions")))
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        JsonElement body;
        try { body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement; }
        catch (JsonException) { await ReplyAsync(context, 400, new { error = "request body is not valid JSON" }); return; }
        if (body.ValueKind != JsonValueKind.Object) { await ReplyAsync(context, 400, new { error = "request body must be a JSON object" }); return; }

        var model = Text(body, "model");
        if (path.EndsWith("/api/generate"))
        {
            // Ollama: "format" is "json" (or a JSON schema object) when a JSON answer is wanted.
            var asJson = body.TryGetProperty("format", out var format)
                && (format.ValueKind == JsonValueKind.Object || format.ValueKind == JsonValueKind.String && format.GetString() == "json");
            await ReplyAsync(context, 200, new { model, response = Answer(Text(body, "prompt"), asJson), done = true });
        }
        else
        {
            // OpenAI-compatible: the prompt is the last "user" message.
            var prompt = "";
            if (body.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                foreach (var message in messages.EnumerateArray())
                    if (message.ValueKind == JsonValueKind.Object && Text(message, "role") == "user") prompt = Text(message, "content");
            var asJson = body.TryGetProperty("response_format", out var responseFormat) && responseFormat.ValueKind == JsonValueKind.Object
                && Text(responseFormat, "type") == "json_object";
            var message0 = new { role = "assistant", content = Answer(prompt, asJson) };
            await ReplyAsync(context, 200, new { model, choices = new[] { new { index = 0, message = message0, finish_reason = "stop" } } });
        }
    }
    else
        await ReplyAsync(context, 404, new { error = $"no stand-in endpoint for {method} {path}" });
}

// Builds the answer from the prompt: the text after the instruction (after the first blank
// line) without the article's Title/Source/Published lines, whitespace collapsed, cut to its
// first two sentences; wrapped in a JSON object if asked.
static string Answer(string prompt, bool asJson)
{
    prompt = prompt.Replace("\r\n", "\n");
    var blank = prompt.IndexOf("\n\n", StringComparison.Ordinal);
    var text = Regex.Replace(blank >= 0 ? prompt[(blank + 2)..] : prompt, @"^(Title|Source|Published): .*$", "", RegexOptions.Multiline);
    var article = Regex.Replace(text, @"\s+", " ").Trim();
    var sentences = Regex.Split(article, @"(?<=[.!?])\s+");
    var answer = string.Join(" ", sentences.Take(2));
    if (answer.Length > 400) answer = answer[..400].TrimEnd() + "…";
    if (!asJson) return answer;

    string[] categories = ["Technology", "Software", "Cybersecurity", "Business", "Science", "World", "Politics"];
    var category = categories.FirstOrDefault(c => Regex.IsMatch(article, $@"\b{c}\b", RegexOptions.IgnoreCase)) ?? "Other";
    return JsonSerializer.Serialize(new
    {
        summary = answer,
        category,
        confidence = 0.5,
        reason = "stand-in answer taken from the article's first sentences"
    }, Json.Options);
}

static string Text(JsonElement element, string name) =>
    element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

static async Task ReplyAsync(HttpListenerContext context, int status, object payload)
{
    var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json.Options);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
}

static class Json
{
    // Relaxed escaping keeps answers readable ("+" and "'" instead of \u002B and \u0027).
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
