/*
 * Data holder for a named, switchable expression rule; ToString shows name and expression.
 */
namespace Pelvovo.Intelligence;

public sealed class KeywordRule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Expression { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public override string ToString() => Name + "  ·  " + Expression;
}
