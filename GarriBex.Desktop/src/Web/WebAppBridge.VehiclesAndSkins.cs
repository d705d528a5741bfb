/*
 * Handles the bridge's requests for saving the overlay, exporting the Roblox plugin, and managing
 * the custom vehicle and skin libraries. Each request becomes native dialogs, service calls and an
 * anonymous result object for the JavaScript side. Most handlers that change something call
 * EnsureAuthorized first, then open a dialog or read the JSON payload and pass the data to the
 * matching service. Imports, saves and deletes follow one order. They change the library, try to
 * rebuild the game DLC when a valid GTA folder resolves, and then return the fresh list, DLC
 * status and catalog, so the page can redraw from a single reply.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Skins;

namespace GarriBex.Desktop.Web;

/// <summary>Ponte segura JavaScript → serviços nativos.</summary>
public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Copies every overlay presentation field from source onto target, leaving the rule's other
    /// fields as they are on target.
    /// </summary>
    private static void PatchOverlayVisual(EventRule target, EventRule source)
    {
        target.TriggerImageUrl = source.TriggerImageUrl; target.OverlayPreset = source.OverlayPreset; target.OverlayAnimation = source.OverlayAnimation;
        target.OverlayLayout = source.OverlayLayout; target.OverlayWidth = source.OverlayWidth; target.OverlayHeight = source.OverlayHeight;
        target.OverlayOpacity = source.OverlayOpacity; target.OverlayRadius = source.OverlayRadius; target.OverlayTriggerScale = source.OverlayTriggerScale;
        target.OverlayActionScale = source.OverlayActionScale; target.OverlayQuantityScale = source.OverlayQuantityScale;
        target.OverlayFontSize = source.OverlayFontSize; target.OverlayFontFamily = source.OverlayFontFamily;
        target.OverlayImageX = source.OverlayImageX; target.OverlayImageY = source.OverlayImageY;
        target.OverlayTextX = source.OverlayTextX; target.OverlayTextY = source.OverlayTextY;
        target.OverlayTriggerX = source.OverlayTriggerX; target.OverlayTriggerY = source.OverlayTriggerY;
        target.OverlayQuantityX = source.OverlayQuantityX; target.OverlayQuantityY = source.OverlayQuantityY;
        target.OverlayImageFit = source.OverlayImageFit; target.OverlayBackgroundMode = source.OverlayBackgroundMode;
        target.OverlayBackgroundImageUrl = source.OverlayBackgroundImageUrl; target.OverlayBackgroundX = source.OverlayBackgroundX;
        target.OverlayBackgroundY = source.OverlayBackgroundY; target.OverlayBackgroundScale = source.OverlayBackgroundScale;
        target.OverlayDecorImageUrl = source.OverlayDecorImageUrl; target.OverlayDecorX = source.OverlayDecorX;
        target.OverlayDecorY = source.OverlayDecorY; target.OverlayDecorScale = source.OverlayDecorScale;
        target.OverlayBackgroundColor = source.OverlayBackgroundColor; target.OverlayTextColor = source.OverlayTextColor;
        target.OverlayAccentColor = source.OverlayAccentColor; target.OverlayShade = source.OverlayShade;
        target.OverlayBlur = source.OverlayBlur; target.OverlayShowName = source.OverlayShowName;
        // Action previews are merged by matching entries, not by replacing the list. A target
        // action takes PreviewImageUrl from the first source action with the same Id, Action and
        // Item. Unmatched actions keep their own preview, and nothing happens when either list is
        // null.
        var actions = target.Actions; var sourceActions = source.Actions;
        if (actions is not null && sourceActions is not null) foreach (var action in actions)
        { var match = sourceActions.FirstOrDefault(a => a.Id == action.Id && a.Action == action.Action && a.Item == action.Item); if (match is not null) action.PreviewImageUrl = match.PreviewImageUrl; }
    }

    private async Task<object?> SaveOverlayAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Widgets fall back to an empty list both when the property is absent and when it
        // deserializes to null, so later calls always receive a list.
        var css = GetString(payload, "css");
        var widgets = payload.TryGetProperty("widgets", out var widgetsElement)
            ? JsonSerializer.Deserialize<List<GarriBex.Core.Models.OverlayWidgetConfig>>(widgetsElement, _json) ?? []
            : [];
        string editorJson;
        // The editor JSON is kept as raw text. When the payload has no editor, the stored
        // "overlay_editor" setting is reused so the saved widgets and CSS do not wipe it. The
        // final fallback is an empty object.
        if (payload.TryGetProperty("editor", out var editorElement))
        {
            editorJson = editorElement.GetRawText();
        }
        else
        {
            editorJson = await _services.Database.GetSettingAsync("overlay_editor") ?? "{}";
        }

        // The order is the database first, then the in-memory widget list, then the overlay's own
        // configuration. If that last step fails, the exception reaches the page, but the database
        // row and widgets have already been updated. The database gets "" for a null css, while
        // the overlay service receives css unchanged.
        await _services.Database.SaveOverlayConfigurationAsync(editorJson, css ?? "", widgets);
        _services.Overlay.SetWidgets(widgets);

        var (ok, message) = await _services.Overlay.SaveConfigurationAsync(css, editorJson);
        if (!ok)
        {
            throw new InvalidOperationException(message);
        }
        if (_services.Auth.HasFeature("cloud_sync"))
        {
            // The push is started but not awaited, so the reply does not wait for the sync and any
            // exception from that task is not observed here.
            _ = _services.CloudSync.QueueLatestPushAsync();
        }

        return new { message = "Overlay salvo automaticamente no computador. A fonte localhost já está atualizada.", restart = false, saved = true, state = await BuildOverlayStateAsync() };
    }

    private async Task<object?> InstallRobloxPluginAsync()
    {
        EnsureAuthorized();
        // The module settings are round-tripped through JSON to find the config whose scope is
        // "roblox:aura". First throws if no such entry exists, and GetProperty throws if "configs"
        // or "scope" is missing.
        var settings = System.Text.Json.JsonSerializer.SerializeToElement(_services.Modules.Settings(), _json);
        var roblox = settings.GetProperty("configs").EnumerateArray().First(x => x.GetProperty("scope").GetString() == "roblox:aura");
        var module = System.Text.Json.JsonSerializer.Deserialize<GarriBex.Core.Models.InteractiveModuleConfig>(roblox, _json)!;
        module.Normalize();
        var sourcePath = System.IO.Path.Combine(AppContext.BaseDirectory, "roblox", "GarriBexAura", "GarriBexAuraPlugin.rbxmx");
        // The bundled template is checked before the dialog opens, so the user is never asked for
        // a destination when there is nothing to write.
        if (!System.IO.File.Exists(sourcePath)) throw new System.IO.FileNotFoundException("Pacote Roblox ausente. Reinstale a versão completa.", sourcePath);
        // The dialog opens in LocalApplicationData\Roblox\Plugins when that folder exists,
        // otherwise in My Documents.
        var pluginsDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Plugins");
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Instalar plugin: selecione a pasta Plugins indicada no Roblox Studio",
            FileName = "GarriBexAuraPlugin.rbxmx", Filter = "Plugin Roblox Studio|*.rbxmx", DefaultExt = ".rbxmx", AddExtension = true,
            InitialDirectory = System.IO.Directory.Exists(pluginsDirectory) ? pluginsDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), OverwritePrompt = true
        };
        // ShowDialog returns bool?, so both false and null count as a cancel.
        if (dialog.ShowDialog(_window) != true) return new { cancelled = true };
        // Builds the JSON embedded in the plugin from the normalized module. maxPlayers is capped
        // at 60 and lifetimeSeconds at 600, so 80 becomes 60 and 900 becomes 600, while smaller
        // values pass through. requiredAssets merges the music IDs with the three sound IDs and
        // keeps only distinct positive values. For example, music [5, 5] with sounds 0, 7, 7 gives
        // [5, 7].
        var config = new
        {
            universeId = ParseLongOrZero(module.UniverseId),
            topic = module.Topic,
            ownerUserId = ParseLongOrZero(module.RobloxOwnerUserId),
            maxPlayers = Math.Min(60, module.MaxPlayers),
            lifetimeSeconds = Math.Min(600, module.LifetimeSeconds),
            reactionDurationMs = 1000,
            premiumGiftCoins = module.RobloxPremiumGiftCoins,
            npcScale = module.RobloxNpcScale,
            podiumScale = module.RobloxPodiumScale,
            danceStyle = module.RobloxDanceStyle,
            outfitIds = ParseLongList(module.RobloxOutfitIds),
            bpm = module.RobloxBpm,
            musicPreset = module.RobloxMusicPreset,
            musicIds = ParseLongList(module.RobloxMusicIds),
            calculateSoundId = ParseLongOrZero(module.RobloxCalculateSoundId),
            goodSoundId = ParseLongOrZero(module.RobloxGoodSoundId),
            badSoundId = ParseLongOrZero(module.RobloxBadSoundId),
            skinUserIds = ParseLongList(module.RobloxSkinUserIds),
            danceAnimationIds = ParseLongList(module.RobloxDanceAnimationIds),
            requiredAssets = ParseLongList(module.RobloxMusicIds).Concat([ParseLongOrZero(module.RobloxCalculateSoundId), ParseLongOrZero(module.RobloxGoodSoundId), ParseLongOrZero(module.RobloxBadSoundId)]).Where(x => x > 0).Distinct().ToArray(),
            volume = module.Volume
        };
        // The template is loaded as XML, and the config string is written into the Value property
        // of its StringValue item. Both Single calls throw unless exactly one StringValue item and
        // exactly one string named Value exist.
        var doc = System.Xml.Linq.XDocument.Load(sourcePath);
        doc.Descendants("Item").Single(item => (string?)item.Attribute("class") == "StringValue")
           .Element("Properties")!.Elements("string").Single(x => (string?)x.Attribute("name") == "Value")
           .Value = System.Text.Json.JsonSerializer.Serialize(config);
        var target = System.IO.Path.GetFullPath(dialog.FileName);
        // An existing file is first copied beside itself with a UTC timestamp suffix down to
        // milliseconds, such as ".backup-20240101-120000-000". overwrite is false, so a name
        // collision throws instead of replacing an earlier backup.
        if (System.IO.File.Exists(target)) System.IO.File.Copy(target, target + ".backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"), false);
        // Written as UTF-8 without a byte-order mark.
        await System.IO.File.WriteAllTextAsync(target, doc.ToString(), new System.Text.UTF8Encoding(false));
        return new { cancelled = false, path = target, message = "Plugin preparado sem chave secreta. Selecione a pasta Plugins do Studio ou use Save as Local Plugin; reabra o Studio e clique em GarriBex Aura → Instalar palco. Depois publique a experiência." };
    }

    private async Task<object?> UploadOverlayAssetAsync()
    {
        // Unlike the other dialog handlers here, this one makes no EnsureAuthorized call before
        // opening the dialog.
        var dialog = new OpenFileDialog { Title = "Enviar mídia para o overlay", Filter = "Mídia|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.mp4;*.webm;*.wav;*.mp3;*.ogg|Todos|*.*" };
        // A cancelled dialog and a failed upload both give the page an empty url, so the caller
        // only has to check for "".
        if (dialog.ShowDialog(_window) != true) return new { url = "" };
        var url = await _services.Overlay.UploadAssetAsync(dialog.FileName);
        return new { url = url ?? "", name = Path.GetFileName(dialog.FileName) };
    }

    private async Task<object?> BuildVehiclesAsync()
    {
        // The overlay is made ready before listing, presumably so preview URLs resolve, as the
        // skin listing does the same.
        await _services.Overlay.EnsureReadyAsync();
        var vehicles = await _services.Vehicles.ListAsync();
        // Files are reduced to bare names. canSpawn requires a non-blank Model and at least one
        // .yft file, with the extension compared case-insensitively.
        return vehicles.Select(x => new { x.Id, x.Name, x.Model, x.Models, x.PreviewUrl, x.SourceType, x.Status, x.Notes, files = x.Files.Select(Path.GetFileName).ToArray(), updatedAt = x.UpdatedAt, canSpawn = !string.IsNullOrWhiteSpace(x.Model) && x.Files.Any(f => Path.GetExtension(f).Equals(".yft", StringComparison.OrdinalIgnoreCase)) }).ToArray();
    }

    private async Task<object?> ImportVehiclesAsync()
    {
        EnsureAuthorized();
        var dialog = new OpenFileDialog { Title = "Importar veículo add-on GTA V", Filter = "Pacote completo / arquivos do veículo|*.zip;*.oiv;*.yft;*.ytd;*.meta|ZIP / OIV|*.zip;*.oiv|Arquivos GTA|*.yft;*.ytd;*.meta|Todos os arquivos|*.*", Multiselect = true };
        // A cancel still returns the current list so the page can refresh without a second call.
        if (dialog.ShowDialog(_window) != true) return new { cancelled = true, vehicles = await BuildVehiclesAsync() };
        var added = await _services.Vehicles.ImportAsync(dialog.FileNames);
        // Null from the rebuild means no valid GTA folder, and the ?? then picks the default
        // message explaining that the DLC will be generated later.
        VehicleDlcStatus? dlc = await TryRebuildVehicleDlcAsync();
        return new { cancelled = false, added = added.Count, message = dlc?.Message ?? "Veículo importado. O GarriBex localizou os metadados do pacote e vai gerar garribexvehicles quando a pasta do GTA estiver configurada.", vehicles = await BuildVehiclesAsync(), vehicleDlc = await BuildVehicleDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> ImportVehicleFolderAsync()
    {
        EnsureAuthorized();
        var folderDialog = new OpenFolderDialog { Title = "Selecione a pasta raiz extraída do veículo (stream + data/meta)" };
        if (folderDialog.ShowDialog(_window) != true) return new { cancelled = true, vehicles = await BuildVehiclesAsync() };

        string[] candidates;
        try
        {
            // Walks every subfolder and keeps only vehicle-related extensions. Take stops after
            // 6000 matches to bound very large trees. ToArray runs inside the try, so enumeration
            // errors such as denied subfolders are also rewrapped with the folder message.
            candidates = Directory.EnumerateFiles(folderDialog.FolderName, "*", SearchOption.AllDirectories)
                .Where(f => {
                    var name = Path.GetFileName(f);
                    var ext = Path.GetExtension(f);
                    return ext.Equals(".yft", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".ytd", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".meta", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".oiv", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("vehicles.meta", StringComparison.OrdinalIgnoreCase);
                })
                .Take(6000)
                .ToArray();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Não foi possível ler a pasta selecionada: " + ex.Message, ex);
        }

        // An empty match set is rejected before the vehicle service is called, so nothing is
        // imported from an unrelated folder.
        if (candidates.Length == 0) throw new InvalidOperationException("A pasta não contém arquivos de veículo reconhecidos. Selecione a raiz do add-on que contenha stream/model (.yft/.ytd) e data/vehicles.meta.");
        var added = await _services.Vehicles.ImportAsync(candidates);
        VehicleDlcStatus? dlc = await TryRebuildVehicleDlcAsync();
        return new { cancelled = false, added = added.Count, message = dlc?.Message ?? "Pasta importada e validada. O GarriBex encontrou automaticamente stream/model e data/meta.", vehicles = await BuildVehiclesAsync(), vehicleDlc = await BuildVehicleDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> SaveVehicleAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Accepts either {"vehicle": {...}} or the entry itself as the payload. A JSON null
        // deserializes to null and is turned into an error.
        var item = JsonSerializer.Deserialize<CustomVehicleEntry>(payload.TryGetProperty("vehicle", out var vehicle) ? vehicle : payload, _json) ?? throw new InvalidOperationException("Veículo inválido.");
        await _services.Vehicles.SaveAsync(item);
        VehicleDlcStatus? dlc = await TryRebuildVehicleDlcAsync();
        return new { message = dlc?.Message ?? "Veículo salvo.", vehicles = await BuildVehiclesAsync(), vehicleDlc = await BuildVehicleDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> PickVehiclePreviewAsync(string id)
    {
        EnsureAuthorized();
        var dialog = new OpenFileDialog { Title = "Imagem do veículo", Filter = "Imagem|*.png;*.jpg;*.jpeg;*.webp|Todos|*.*" };
        if (dialog.ShowDialog(_window) != true) return new { cancelled = true, vehicles = await BuildVehiclesAsync() };
        // Only a preview changes here, so no DLC rebuild is attempted and no DLC status is
        // returned.
        var url = await _services.Vehicles.SetPreviewFileAsync(id, dialog.FileName);
        return new { cancelled = false, previewUrl = url, vehicles = await BuildVehiclesAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> DeleteVehicleAsync(string id)
    {
        EnsureAuthorized();
        await _services.Vehicles.DeleteAsync(id);
        VehicleDlcStatus? dlc = await TryRebuildVehicleDlcAsync();
        return new { message = dlc?.Message ?? "Veículo removido.", vehicles = await BuildVehiclesAsync(), vehicleDlc = await BuildVehicleDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> RebuildVehicleDlcAsync()
    {
        EnsureAuthorized();
        // Unlike TryRebuildVehicleDlcAsync, this explicit rebuild throws when the GTA path is
        // invalid, so the user sees why nothing happened.
        var gtaPath = await ResolveGtaPathAsync();
        if (!ModManager.ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Selecione a pasta do GTA V antes de reconstruir o DLC de veículos.");
        var status = await _services.Vehicles.RebuildDlcAsync(gtaPath);
        return new {
            installed = status.Installed,
            upToDate = status.UpToDate,
            pending = status.Pending,
            dlcPath = status.DlcPath,
            dlcListEntry = status.DlcListEntry,
            vehicleCount = status.VehicleCount,
            revision = status.Revision,
            builtRevision = status.BuiltRevision,
            message = status.Message,
            vehicles = await BuildVehiclesAsync()
        };
    }

    /// <summary>
    /// The rebuild never fails its caller. An invalid GTA path gives null, and a rebuild exception
    /// is logged and turned into a status. That status reads Installed from whether the DLC file
    /// already exists and Pending from whether the game process is running, and its message carries
    /// the error text.
    /// </summary>
    private async Task<VehicleDlcStatus?> TryRebuildVehicleDlcAsync()
    {
        var gtaPath = await ResolveGtaPathAsync();
        if (!ModManager.ValidateGtaPath(gtaPath)) return null;
        try { return await _services.Vehicles.RebuildDlcAsync(gtaPath); }
        catch (Exception ex) { GarriBex.Infrastructure.Logging.AppLogger.Error("Vehicles", "Falha reconstruindo garribexvehicles DLC.", ex); return new VehicleDlcStatus { ValidGtaPath = true, Installed = File.Exists(VehicleManager.GetDlcPath(gtaPath)), Pending = GameProcessDetector.IsRunning(), DlcPath = VehicleManager.GetDlcPath(gtaPath), Message = "Veículo salvo, mas o DLC não pôde ser reconstruído: " + ex.Message }; }
    }

    private async Task<object> BuildVehicleDlcStatusAsync()
    {
        var gtaPath = await ResolveGtaPathAsync();
        var vehicles = await _services.Vehicles.ListAsync();
        // Without a valid GTA folder a placeholder status is returned. Revision 0 against
        // builtRevision -1 never counts as built. vehicleCount counts each entry's models, with at
        // least 1 per entry, so entries with 0 and 3 models give 4.
        if (!ModManager.ValidateGtaPath(gtaPath)) return new { validGtaPath = false, installed = false, upToDate = false, pending = false, dlcPath = "", dlcListEntry = "<Item>dlcpacks:/garribexvehicles/</Item>", vehicleCount = vehicles.Sum(x => Math.Max(1, x.Models.Count)), revision = 0L, builtRevision = -1L, message = "Selecione o GTA para gerar mods/update/x64/dlcpacks/garribexvehicles/dlc.rpf." };
        var status = await _services.Vehicles.GetDlcStatusAsync(gtaPath);
        return new { validGtaPath = status.ValidGtaPath, installed = status.Installed, upToDate = status.UpToDate, pending = status.Pending, dlcPath = status.DlcPath, dlcListEntry = status.DlcListEntry, vehicleCount = status.VehicleCount, revision = status.Revision, builtRevision = status.BuiltRevision, message = status.Message };
    }

    private async Task<object?> BuildSkinsAsync()
    {
        await _services.Overlay.EnsureReadyAsync();
        var skins = await _services.Skins.ListAsync();
        // canInstall requires a non-blank Model and at least SkinManager.MinimumSkinFiles files
        // attached to the entry.
        return skins.Select(x => new
        {
            x.Id, x.Name, x.Model, x.PreviewUrl, x.SourceType, x.Status, x.Notes, x.PedTemplate,
            files = x.Files.Select(Path.GetFileName).ToArray(), updatedAt = x.UpdatedAt,
            canInstall = !string.IsNullOrWhiteSpace(x.Model) && x.Files.Count >= SkinManager.MinimumSkinFiles
        }).ToArray();
    }

    private async Task<object?> ImportSkinsAsync()
    {
        EnsureAuthorized();
        var dialog = new OpenFileDialog
        {
            Title = "Importar skins / custom peds do GTA V",
            Filter = "GTA V peds / OpenIV|*.ydd;*.ytd;*.yft;*.ymt;*.oiv|Todos os arquivos|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(_window) != true) return new { cancelled = true, skins = await BuildSkinsAsync() };
        var added = await _services.Skins.ImportAsync(dialog.FileNames);
        // Skins add a SyncSkinsToGtaAsync step after the DLC attempt. It runs even when the
        // rebuild returned null for a missing GTA folder.
        var dlc = await TryRebuildSkinDlcAsync();
        await SyncSkinsToGtaAsync();
        var message = dlc?.Message ?? "Skin importada para a biblioteca. Selecione/detecte o GTA para gerar o DLC garribexskins automaticamente.";
        return new { cancelled = false, added = added.Count, message, skins = await BuildSkinsAsync(), skinDlc = await BuildSkinDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> SaveSkinAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Accepts either {"skin": {...}} or the entry itself, like SaveVehicleAsync.
        var source = payload.TryGetProperty("skin", out var skin) ? skin : payload;
        var item = JsonSerializer.Deserialize<CustomSkinEntry>(source, _json) ?? throw new InvalidOperationException("Skin inválida.");
        await _services.Skins.SaveAsync(item);
        var dlc = await TryRebuildSkinDlcAsync(); await SyncSkinsToGtaAsync();
        return new { message = dlc?.Message ?? "Skin salva e registro do GTA atualizado.", skins = await BuildSkinsAsync(), skinDlc = await BuildSkinDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> PickSkinPreviewAsync(string id)
    {
        EnsureAuthorized();
        var dialog = new OpenFileDialog { Title = "Imagem da skin", Filter = "Imagem|*.png;*.jpg;*.jpeg;*.webp|Todos|*.*" };
        if (dialog.ShowDialog(_window) != true) return new { cancelled = true, skins = await BuildSkinsAsync() };
        var url = await _services.Skins.SetPreviewFileAsync(id, dialog.FileName);
        return new { cancelled = false, previewUrl = url, skins = await BuildSkinsAsync(), catalog = await BuildCatalogAsync() };
    }

    /// <summary>
    /// Always throws after the EnsureAuthorized check. The id is not used, and the message tells
    /// the page that no external OIV installer is needed.
    /// </summary>
    private Task<object?> InstallSkinOivAsync(string id)
    {
        EnsureAuthorized();
        throw new InvalidOperationException("O GarriBex R6 importa o conteúdo do OIV internamente. Não é necessário abrir AddonPeds, PedSelector ou instalador OIV externo.");
    }

    private async Task<object?> DeleteSkinAsync(string id)
    {
        EnsureAuthorized();
        await _services.Skins.DeleteAsync(id);
        // After a delete the DLC and sync are refreshed, so the removed skin also leaves the
        // generated content when a GTA folder resolves.
        var dlc = await TryRebuildSkinDlcAsync(); await SyncSkinsToGtaAsync();
        return new { message = dlc?.Message ?? "Skin removida da biblioteca. O DLC será reconstruído quando uma pasta GTA válida estiver disponível.", skins = await BuildSkinsAsync(), skinDlc = await BuildSkinDlcStatusAsync(), catalog = await BuildCatalogAsync() };
    }

    private async Task<object?> RebuildSkinDlcAsync()
    {
        EnsureAuthorized();
        var gtaPath = await ResolveGtaPathAsync();
        // The manual rebuild requires a valid GTA path and throws otherwise. It reports
        // rawSkinCount where the vehicle version reports vehicleCount.
        if (!ModManager.ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Selecione a pasta do GTA V antes de reconstruir o DLC de skins.");
        var status = await _services.Skins.RebuildDlcAsync(gtaPath);
        return new { installed = status.Installed, upToDate = status.UpToDate, pending = status.Pending, dlcPath = status.DlcPath, dlcListEntry = status.DlcListEntry, rawSkinCount = status.RawSkinCount, revision = status.Revision, builtRevision = status.BuiltRevision, message = status.Message, skins = await BuildSkinsAsync() };
    }

}
