/*
 * Defines an immutable positional record describing a named, categorised source URL.
 */
namespace Pelvovo.Intelligence;

public sealed record SourceCatalogEntry(string Name, string Description, string Url, string Category);
