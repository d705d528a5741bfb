/*
 * A mutable catalog entry holding kind, names, texts, image and external links, a coin amount and
 * a hidden flag; UpdatedAt starts as the UTC time of construction.
 */
namespace GarriBex.Core.Models;

public sealed class EditableCatalogItem
{
    public string Kind { get; set; } = "vehicle";
    public string Name { get; set; } = "Novo item";
    public string Model { get; set; } = "";
    public string Category { get; set; } = "Personalizado";
    public string Description { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string ExternalUrl { get; set; } = "";
    public int Coins { get; set; }
    public bool Hidden { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
