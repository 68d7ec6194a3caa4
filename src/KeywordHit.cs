/*
 * Holds one keyword-rule match; its text shows local day, month and time, then title and source.
 */
namespace Pelvovo.Intelligence;

public sealed class KeywordHit
{
    public string DetectedUtc { get; set; } = "";
    public string Title { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string Url { get; set; } = "";
    public override string ToString() => $"{DateTime.Parse(DetectedUtc).ToLocalTime():dd MMM HH:mm}  ·  {Title}  —  {SourceName}";
}
