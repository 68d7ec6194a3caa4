/*
 * Tests the AI settings engine and its two providers over real HTTP on loopback. Each test starts
 * a LoopbackServer whose answer function picks a status and JSON body from the request and its
 * zero-based arrival index, then checks the recorded requests in order: method, path, body and
 * Authorization header. The engine tests save settings with ConfigureAsync and read them back
 * through a new engine after InitializeAsync, or use a FakeProvider that records probes without
 * any server. The provider tests cover endpoint checks made before sending, request bodies, model
 * sorting and error messages.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pelvovo.Intelligence;
using Xunit;

namespace Pelvovo.Intelligence.Tests;

/// <summary>Jobs 10 and 18: the AI settings and the providers.</summary>
public sealed class AiTests
{
    private const string Models = """{"data":[{"id":"m1"}]}""";
    /// <summary>
    /// Builds a chat completion reply whose first choice's message content is the given text, the
    /// shape the OpenAI-compatible provider reads.
    /// </summary>
    private static string Chat(string text) => JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = text } } } });
    private static JsonElement Json(LoopbackServer.Request request) => JsonDocument.Parse(request.Body).RootElement;
    /// <summary>
    /// Each call makes a source that cancels after 20 seconds, so a request that never gets an
    /// answer fails the test instead of blocking it.
    /// </summary>
    private static CancellationToken Bounded() => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    [Fact]
    public async Task SavedAiSettingsSurviveARestartAndAnswerThroughTheStoredService()
    {
        await using var library = await TestLibrary.CreateAsync();
        // Any path ending in /models gets the list naming m1 and every other request gets a chat
        // reply, so both the probe and the summary succeed.
        await using var server = new LoopbackServer((r, _) => r.Path.EndsWith("/models") ? (200, Models) : (200, Chat("Three points.")));
        // As AiSettingsWindow.Save_Click, then App's start with a new engine.
        await new IntelligenceEngine(library.Store).ConfigureAsync(server.BaseUrl + "/v1/", "m1", IntelligenceEngine.KindOpenAi, "", false);
        var engine = new IntelligenceEngine(library.Store);
        await engine.InitializeAsync();

        // IsRemote stays false because the endpoint is on 127.0.0.1.
        Assert.Equal((IntelligenceEngine.KindOpenAi, server.BaseUrl + "/v1", "m1"), (engine.Kind, engine.Endpoint, engine.Model));
        Assert.True(engine.IsConfigured);
        Assert.False(engine.IsRemote);
        Assert.Equal("Three points.", await engine.SummarizeAsync(new Story { Title = "Chip makers report record quarter", Summary = "Record quarter." }));
        var requests = server.Requests.ToList();
        // Only the models probe and one completion appear, so configuring, restarting and
        // summarizing send no other request.
        Assert.Equal(["GET /v1/models", "POST /v1/chat/completions"], requests.Select(x => x.Method + " " + x.Path));
        Assert.Equal("m1", Json(requests[1]).GetProperty("model").GetString());
        // A summary asks for no JSON mode, and with an empty key the Authorization header is
        // absent.
        Assert.False(Json(requests[1]).TryGetProperty("response_format", out _));
        Assert.Null(requests[1].Authorization);
    }

    [Fact]
    public async Task RefusedOrFailedSettingsLeaveThePreviousOnes()
    {
        await using var library = await TestLibrary.CreateAsync();
        var fake = new FakeProvider();
        var engine = new IntelligenceEngine(library.Store, fake);
        await engine.ConfigureAsync("http://127.0.0.1:11434/", "llama3.2", IntelligenceEngine.KindOllama);
        // Cleared after the valid configuration, so the assertions below see only calls made by
        // the refused attempts.
        fake.Calls.Clear();

        // Off-network without consent, and plain http off-network even with consent: no request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConfigureAsync("https://ai.example.com/v1", "gpt", IntelligenceEngine.KindOpenAi));
        // The fifth argument grants remote consent; plain http to a host off the machine is
        // refused all the same.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConfigureAsync("http://ai.example.com/v1", "gpt", IntelligenceEngine.KindOpenAi, "", true));
        Assert.Empty(fake.Calls);
        // A failing probe, and a blank model after a good probe.
        fake.Fail = true;
        // With Fail set the fake's probe throws, and the HttpRequestException reaches the caller
        // unchanged.
        await Assert.ThrowsAsync<HttpRequestException>(() => engine.ConfigureAsync("http://127.0.0.1:8080/v1", "m2", IntelligenceEngine.KindOpenAi));
        fake.Fail = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConfigureAsync("http://127.0.0.1:8080/v1", " ", IntelligenceEngine.KindOpenAi));

        // A fresh engine reading the same store shows that neither a refused nor a failed attempt
        // wrote any setting.
        var restarted = new IntelligenceEngine(library.Store, fake);
        await restarted.InitializeAsync();
        foreach (var e in new[] { engine, restarted })
            Assert.Equal((IntelligenceEngine.KindOllama, "http://127.0.0.1:11434", "llama3.2"), (e.Kind, e.Endpoint, e.Model));

        // With consent the remote service is probed and used.
        fake.Calls.Clear();
        await engine.ConfigureAsync("https://ai.example.com/v1", "gpt", IntelligenceEngine.KindOpenAi, "", true);
        // The probe is recorded as "models " plus the endpoint, and a host off the machine makes
        // IsRemote true.
        Assert.Equal(["models https://ai.example.com/v1"], fake.Calls);
        Assert.True(engine.IsRemote);
    }

    [Fact]
    public async Task OllamaListsModelsAndPostsTheGenerateRequest()
    {
        // Routing is by exact path: /api/tags gets two model names, everything else a generate
        // reply whose response field holds JSON text.
        await using var server = new LoopbackServer((r, _) => r.Path == "/api/tags"
            ? (200, """{"models":[{"name":"llama3.2:latest"},{"name":"qwen2.5:7b"}]}""")
            : (200, """{"response":"{\"category\":\"Technology\"}"}"""));
        var ollama = new OllamaLocalProvider();

        Assert.Equal(["llama3.2:latest", "qwen2.5:7b"], await ollama.GetModelsAsync(server.BaseUrl, Bounded()));
        // The response field comes back as the raw string, and a trailing slash on the endpoint
        // still posts to /api/generate.
        Assert.Equal("{\"category\":\"Technology\"}", await ollama.GenerateAsync(server.BaseUrl + "/", "llama3.2", "Be factual.", "Classify.", "json", Bounded()));
        // A null format must leave the "format" property out of the body, as checked below.
        await ollama.GenerateAsync(server.BaseUrl, "llama3.2", "Be factual.", "Summarize.", null, Bounded());

        var posts = server.Requests.Where(x => x.Method == "POST").ToList();
        Assert.All(posts, x => Assert.Equal("/api/generate", x.Path));
        var json = Json(posts[0]);
        Assert.Equal(("llama3.2", "Be factual.", "Classify.", "json"), (json.GetProperty("model").GetString(), json.GetProperty("system").GetString(), json.GetProperty("prompt").GetString(), json.GetProperty("format").GetString()));
        // The body asks for a single, non-streamed answer.
        Assert.False(json.GetProperty("stream").GetBoolean());
        Assert.False(Json(posts[1]).TryGetProperty("format", out _));
    }

    [Fact]
    public async Task OllamaRefusesNonLocalEndpointsAndReportsServerErrors()
    {
        var ollama = new OllamaLocalProvider();
        // Validation comes first: nothing is sent to these addresses.
        var remote = await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.GetModelsAsync("http://192.0.2.1:11434", Bounded()));
        Assert.Contains("Only a local Ollama endpoint", remote.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.GenerateAsync("http://192.0.2.1:11434", "llama3.2", "s", "p", null, Bounded()));
        // A loopback address is refused too when it carries a path such as /api.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.GetModelsAsync("http://127.0.0.1:11434/api", Bounded()));

        // Every request gets 404; the message must start with the status and carry the server's
        // error text.
        await using var server = new LoopbackServer((_, _) => (404, """{"error":"model 'llama9' not found"}"""));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ollama.GenerateAsync(server.BaseUrl, "llama9", "s", "p", null, Bounded()));
        Assert.StartsWith("Local AI request failed (404): ", missing.Message);
        Assert.Contains("not found", missing.Message);
    }

    [Fact]
    public async Task OpenAiCompatibleListsSortedModelsAndSendsTheKey()
    {
        // The entry without an id is dropped and the rest come back as Alpha, beta, zeta.
        await using var server = new LoopbackServer((_, _) => (200, """{"data":[{"id":"zeta"},{"id":"Alpha"},{"id":"beta"},{"object":"model"}]}"""));
        // The key set here is sent as a bearer token on the models request.
        var provider = new OpenAiCompatibleProvider(null) { ApiKey = "sk-test" };

        Assert.Equal(["Alpha", "beta", "zeta"], await provider.GetModelsAsync(server.BaseUrl + "/v1", Bounded()));
        var request = Assert.Single(server.Requests);
        Assert.Equal(("/v1/models", "Bearer sk-test"), (request.Path, request.Authorization));
    }

    [Fact]
    public async Task OpenAiCompatibleRetriesWithoutJsonModeAfter400AndExplainsA401()
    {
        // Trace: the first call is request 0 with json_object and gets 400; the retry without
        // response_format is request 1 and gets the chat reply; the m-denied call is request 2 and
        // gets 401.
        await using var server = new LoopbackServer((r, i) =>
            r.Body.Contains("\"m-denied\"") ? (401, """{"error":"bad key"}""")
            : i == 0 ? (400, """{"error":"response_format is not supported"}""") : (200, Chat("{\"category\":\"Science\"}")));
        var provider = new OpenAiCompatibleProvider(null);

        Assert.Equal("{\"category\":\"Science\"}", await provider.GenerateAsync(server.BaseUrl + "/v1", "m1", "Classify.", "Text", "json", Bounded()));
        var requests = server.Requests.ToList();
        Assert.Equal(2, requests.Count);
        Assert.All(requests, x => Assert.Equal("/v1/chat/completions", x.Path));
        Assert.Equal("json_object", Json(requests[0]).GetProperty("response_format").GetProperty("type").GetString());
        Assert.False(Json(requests[1]).TryGetProperty("response_format", out _));
        // Index 1 is the user message after the system message, so the retry keeps the prompt.
        Assert.Equal("Text", Json(requests[1]).GetProperty("messages")[1].GetProperty("content").GetString());

        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GenerateAsync(server.BaseUrl + "/v1", "m-denied", "s", "p", "json", Bounded()));
        Assert.Equal("The service rejected the request (401). Check the API key and the model name.", denied.Message);
        // The 401 made exactly one request: unlike a 400, it is not retried without JSON mode.
        Assert.Equal(3, server.Requests.Count);
    }
}

/// <summary>An HTTP listener on a free 127.0.0.1 port that records requests and answers each with the given status and JSON.</summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    /// <summary>
    /// Path is the URL's AbsolutePath without the query; Authorization is null when the header is
    /// absent.
    /// </summary>
    public sealed record Request(string Method, string Path, string Body, string? Authorization);

    private readonly HttpListener _listener;
    /// <summary>
    /// Takes the recorded request and its zero-based position in arrival order.
    /// </summary>
    private readonly Func<Request, int, (int Status, string Body)> _answer;
    private readonly Task _loop;
    public ConcurrentQueue<Request> Requests { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer(Func<Request, int, (int Status, string Body)> answer)
    {
        _answer = answer;
        // A free port is found by binding a TcpListener to port 0 and releasing it; another
        // process may take it before HttpListener starts, so up to five ports are tried and the
        // fifth failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { _listener.Close(); }
        }
        // The loop runs on the thread pool and handles one request at a time.
        _loop = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Once the listener is stopped or closed this throws, which ends the loop;
            // DisposeAsync relies on that.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // A failure in the answer function or while writing is turned into status 500, and the
            // response is closed in every case.
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync(), context.Request.Headers["Authorization"]);
                // Enqueued before answering, so with one request at a time Count - 1 is this
                // request's index.
                Requests.Enqueue(request);
                var (status, body) = _answer(request, Requests.Count - 1);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        // Lets the loop observe the stopped listener and end; if it takes over five seconds
        // WaitAsync throws a TimeoutException.
        await _loop.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
