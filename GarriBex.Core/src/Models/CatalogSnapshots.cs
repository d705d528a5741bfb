/*
 * Two mutable data classes: a catalog snapshot with its update time, status, per-source text map,
 * item list and stale flag, and the items it holds, each with kind, naming, links, candidate
 * images and source.
 */
namespace GarriBex.Core.Models;

public sealed class CatalogSnapshot
{
    public DateTimeOffset UpdatedAt { get; set; }
    public string Status { get; set; } = "fallback";
    /// <summary>
    /// Keys compare ignoring case, so "Web" and "web" address one entry.
    /// </summary>
    public Dictionary<string, string> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CatalogSourceItem> Items { get; set; } = new();
    public bool Stale { get; set; }
}

public sealed class CatalogSourceItem
{
    public string Kind { get; set; } = "vehicle";
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "GTA V";
    public string Description { get; set; } = "GTA V / GTA Online";
    public string ExternalUrl { get; set; } = "";
    public List<string> ImageCandidates { get; set; } = new();
    public string Source { get; set; } = "builtin";
}
