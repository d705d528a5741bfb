using System.Text.Json;
using GarriBex.Core.Models;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Saves the Orbit and Syndicate settings; when the game is connected they are also pushed to
    /// the mod, and a refusal there throws after the local save.
    /// </summary>
    private async Task<object> SaveModesAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Accepts either { settings: {...} } or the settings object itself as the payload.
        var settingsElement = payload.TryGetProperty("settings", out var nested) ? nested : payload;
        var settings = JsonSerializer.Deserialize<GameModesSettings>(settingsElement, _json) ?? throw new InvalidOperationException("Configuração dos modos inválida.");
        settings.Normalize();
        await _services.Database.SetSettingAsync("game_modes_settings", JsonSerializer.Serialize(settings, _json));
        if (_services.Bridge.IsConnected) await SendModeConfigAsync(settings);
        return new { message = "Modos salvos.", settings = await LoadModesSettingsAsync(), modes = await BuildModesStateAsync() };
    }

    /// <summary>One widget alone on the local overlay page, for a separate OBS browser source.</summary>
    private string BuildOverlayWidgetUrl(string widget) => _services.Overlay.Url + "?widget=" + Uri.EscapeDataString(widget);

    /// <summary>
    /// The built-in items of one kind keyed by model, joined by the items of the same kind in the
    /// cached catalog snapshot; image candidates start with the locally cached image.
    /// </summary>
    private Dictionary<string, CatalogItemDto> BuildCatalogItemMap(string kind, IReadOnlyList<CatalogItem> builtIn)
    {
        var map = new Dictionary<string, CatalogItemDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in builtIn)
        {
            string[] images = [.. _services.Catalog.ImageCandidates(new CatalogSourceItem { Kind = kind, Model = item.Model })];
            map[item.Model] = new CatalogItemDto { Kind = kind, Model = item.Model, Name = item.Name, Category = item.Category, Description = item.Description, Icon = item.Icon, ImageUrl = images.FirstOrDefault() ?? "", ImageCandidates = images };
        }
        foreach (var item in _services.Catalog.GetSnapshot().Items.Where(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Model)))
        {
            // A built-in entry keeps its name and category; the snapshot only adds images and its link.
            map.TryGetValue(item.Model, out var existing);
            string[] images = [.. (existing?.ImageCandidates ?? []).Concat(_services.Catalog.ImageCandidates(item)).Distinct(StringComparer.OrdinalIgnoreCase)];
            map[item.Model] = new CatalogItemDto { Kind = kind, Model = item.Model, Name = existing?.Name ?? item.Name, Category = existing?.Category ?? item.Category, Description = existing?.Description ?? item.Description, Icon = existing?.Icon ?? "◆", ImageUrl = images.FirstOrDefault() ?? "", ImageCandidates = images, ExternalUrl = item.ExternalUrl, Source = existing?.Source ?? item.Source };
        }
        return map;
    }

    /// <summary>
    /// Adds or replaces a user item (custom skin, custom vehicle or catalog override); its own
    /// image goes first and the images of the entry it replaces follow.
    /// </summary>
    private static void UpsertImportedItem(Dictionary<string, CatalogItemDto> map, string kind, string model, string name, string category, string description, string? previewUrl, string? skinId, string? vehicleId)
    {
        map.TryGetValue(model, out var existing);
        string[] images = [.. new[] { previewUrl ?? "" }.Concat(existing?.ImageCandidates ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)];
        map[model] = new CatalogItemDto { Kind = kind, Model = model, Name = string.IsNullOrWhiteSpace(name) ? model : name, Category = category, Description = description, Icon = existing?.Icon ?? "◆", ImageUrl = images.FirstOrDefault() ?? "", ImageCandidates = images, ExternalUrl = existing?.ExternalUrl ?? "", Source = "custom", Custom = true, SkinId = skinId, VehicleId = vehicleId };
    }

    private sealed partial class CatalogBuildContext(WebAppBridge bridge, List<EditableCatalogItem> overrides)
    {
        internal WebAppBridge Bridge { get; } = bridge;

        /// <summary>
        /// The user's catalog overrides of this kind: a hidden one removes the item, any other
        /// replaces its name, category, description and first image.
        /// </summary>
        internal void ApplyOverrides(Dictionary<string, CatalogItemDto> map, string kind)
        {
            foreach (var item in overrides.Where(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Model)))
            {
                if (item.Hidden) { map.Remove(item.Model); continue; }
                map.TryGetValue(item.Model, out var existing);
                UpsertImportedItem(map, kind, item.Model, item.Name, item.Category, item.Description, item.ImageUrl, existing?.SkinId, existing?.VehicleId);
            }
        }
    }
}
