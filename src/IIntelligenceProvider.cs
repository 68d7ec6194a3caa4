namespace Pelvovo.Intelligence;

/// <summary>
/// A backend that lists its models and generates an answer; IntelligenceEngine picks one per call.
/// A null format asks for free text, "json" for a JSON answer.
/// </summary>
public interface IIntelligenceProvider
{
    Task<IReadOnlyList<string>> GetModelsAsync(string endpoint, CancellationToken cancellationToken = default);
    Task<string> GenerateAsync(string endpoint, string model, string systemPrompt, string prompt, string? format = "json", CancellationToken cancellationToken = default);
}
