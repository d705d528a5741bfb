using System.IO;

namespace GarriBex.Desktop.Web;

/// <summary>One gift of the catalog the page shows, merged from observed, live and custom gifts.</summary>
internal sealed class GiftCatalogDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string[] ImageCandidates { get; set; } = [];
    public int Coins { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public string Source { get; set; } = "";
    public bool Available { get; set; }
    public bool Observed { get; set; }
    public bool CurrentLive { get; set; }
    public bool Custom { get; set; }
}

/// <summary>Gift identities hidden by the user and the merged gifts keyed by identity.</summary>
internal record struct GiftCatalogState(HashSet<string> hiddenIds, Dictionary<string, GiftCatalogDto> map);

/// <summary>One catalog thumbnail to download: safe kind and model segments and up to four trusted URLs.</summary>
internal sealed record CatalogCacheItem(string Kind, string Model, string[] Urls);

/// <summary>One spawnable item of the action catalog (vehicle, animal, prop, weapon or model).</summary>
internal sealed class CatalogItemDto
{
    public string Kind { get; set; } = "";
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "◆";
    public string ImageUrl { get; set; } = "";
    public string[] ImageCandidates { get; set; } = [];
    public string ExternalUrl { get; set; } = "";
    public string Source { get; set; } = "builtin";
    public bool Custom { get; set; }
    public string? SkinId { get; set; }
    public string? VehicleId { get; set; }
}

internal static class DesktopCatalogResolver
{
    /// <summary>The gift's own image when it is an absolute http(s) URL; otherwise nothing.</summary>
    public static IEnumerable<string> GiftImages(string? imageUrl) =>
        Uri.TryCreate((imageUrl ?? "").Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? [uri.ToString()] : [];
}

internal sealed class CurrentProcessFileLocator
{
    public string BaseDirectory => AppContext.BaseDirectory;
}

internal sealed class CatalogFilePathProvider(CurrentProcessFileLocator locator)
{
    /// <summary>Folder of the downloaded previews of one catalog item, beside the executable.</summary>
    public string GetPreviewCacheDirectory(string kind, string model) => Path.Combine(locator.BaseDirectory, "catalog-cache", kind, model);
}
