/*
 * Builds the data the desktop web UI reads for the game catalog, ramp, live HUD, overlay, mod and
 * settings screens, and keeps the related stored state in step. Catalog thumbnails are downloaded
 * once per kind and model into a local folder. Each download is written to a temporary file and
 * only moved into place after its size and type checks pass. Settings stored as JSON in the
 * database are read with fallbacks to defaults and normalized before use. HUD changes are saved
 * first and then pushed to the running game as one flat parameter message when the bridge is
 * connected.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using GarriBex.Core.Models;
using GarriBex.Core.Services;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Downloads at most one thumbnail for the item, trying its URLs in order and stopping at the
    /// first that passes every check; if no URL passes, nothing is written and no error reaches the
    /// caller unless it is of a type the catch filter does not list.
    /// </summary>
    private async Task CacheCatalogImageAsync(CatalogCacheItem item, CancellationToken ct)
    {
        var folder = Path.Combine(_services.Paths.CatalogImages, item.Kind);
        Directory.CreateDirectory(folder);

        // Any cached file for this model counts, whatever its extension, so a model never gets a
        // second download even if a later URL would give a different format.
        if (new[] { ".webp", ".png", ".jpg", ".jpeg" }
            .Any(ext => File.Exists(Path.Combine(folder, item.Model + ext))))
            return;

        foreach (var imageUrl in item.Urls)
        {
            string? temp = null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, imageUrl);
                using var response = await CatalogHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // A declared length over 5 MB (5,242,880 bytes) skips the URL before any body is
                // read; a missing length passes here and is enforced by the byte count in the copy
                // loop instead.
                if (!response.IsSuccessStatusCode ||
                    (response.Content.Headers.ContentLength is > 5 * 1024 * 1024))
                    continue;

                var type = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
                // Only these three media types are accepted, and image/jpeg is stored as .jpg,
                // which is why the existence check above also looks for .jpeg.
                var extension = type switch
                {
                    "image/webp" => ".webp",
                    "image/png" => ".png",
                    "image/jpeg" => ".jpg",
                    _ => null
                };
                if (extension is null)
                    continue;

                var target = Path.Combine(folder, item.Model + extension);
                // The leading dot and random GUID give each attempt its own temporary name in the
                // same folder, so CreateNew does not collide and the final move stays on one
                // volume.
                temp = Path.Combine(folder, "." + item.Model + "." + Guid.NewGuid().ToString("N") + ".tmp");
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    var total = 0;
                    while (true)
                    {
                        // Counting bytes as they arrive enforces the 5 MB cap even when the server
                        // sent no length or a wrong one; going over it throws, and the catch moves
                        // on to the next URL.
                        var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                        if (read == 0)
                            break;
                        total += read;
                        if (total > 5 * 1024 * 1024)
                            throw new InvalidDataException("Miniatura acima de 5 MB.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                    // A body under 128 bytes is rejected as empty or broken, so a URL that answers
                    // with almost nothing is not cached.
                    if (total < 128)
                        throw new InvalidDataException("Miniatura vazia ou inválida.");
                }
                // The move happens only after the output stream is disposed, so the target never
                // holds a partly written file; overwrite covers a file another call may have
                // finished meanwhile.
                File.Move(temp, target, overwrite: true);
                // Clearing temp here tells the finally block that the file now lives at the target
                // and must not be deleted.
                temp = null;
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
            {
                // Network, timeout, I/O and validation failures just move on to the next URL; any
                // other exception type leaves the method after the finally block removes the
                // temporary file.
                continue;
            }
            finally
            {
                if (temp is not null)
                {
                    // The temporary file is deleted on every failed attempt; a failed delete is
                    // ignored so cleanup cannot hide the original outcome.
                    try { File.Delete(temp); } catch { }
                }
            }
        }
    }

    private static HttpClient CreateCatalogHttpClient()
    {
        // Asks the server for compressed bodies and decompresses them automatically, so the 5 MB
        // checks apply to the decoded bytes that are read.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };
        // Fourteen seconds bounds each request; a timeout surfaces as a TaskCanceledException,
        // which the download loop treats like any other failed URL.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(14) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PelleBex/5.4.9 catalog-cache");
        return client;
    }

    /// <summary>
    /// True only for an absolute URL with the https scheme whose host is found in
    /// CatalogImageHosts; relative URLs, http and unparsable values all return false.
    /// </summary>
    private static bool IsTrustedCatalogImageUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               CatalogImageHosts.Contains(uri.Host);
    }

    /// <summary>
    /// Lowercases the trimmed value and keeps only letters, digits, '-' and '_'; for example "
    /// Adder.V2 " becomes "adderv2", and null gives an empty string.
    /// </summary>
    private static string SafeCatalogSegment(string? value)
    {
        var trimmed = (value ?? "").Trim().ToLowerInvariant();
        var safe = new string(trimmed.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return safe.Trim();
    }

    /// <summary>
    /// Puts a new catalog image into saved rules that still use the old or an empty one; images set
    /// by hand to something else are left alone.
    /// </summary>
    private async Task PropagateCatalogImageToRulesAsync(string kind, string model, string name, string imageUrl, string? previousImageUrl)
    {
        // Without a kind and model nothing can be matched, so no rule is loaded or changed.
        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(model))
            return;
        var rules = await _services.Database.GetRulesAsync();
        var changed = false;
        foreach (var rule in rules)
        {
            var ruleChanged = false;
            // Only gift catalog entries touch the trigger image, and a rule matches when either
            // its trigger key equals the model or its label equals the display name, ignoring
            // case.
            if (string.Equals(kind, "gift", StringComparison.OrdinalIgnoreCase) &&
                rule.Trigger == RuleTriggerType.Gift &&
                (string.Equals(rule.TriggerKey, model, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(rule.TriggerLabel, name, StringComparison.OrdinalIgnoreCase)))
            {
                // Replaced only when empty or still equal to the previous catalog image, so a
                // custom trigger image survives a catalog update.
                if (string.IsNullOrWhiteSpace(rule.TriggerImageUrl) ||
                    string.Equals(rule.TriggerImageUrl, previousImageUrl, StringComparison.OrdinalIgnoreCase))
                {
                    rule.TriggerImageUrl = imageUrl ?? "";
                    ruleChanged = true;
                }
            }

            foreach (var item in rule.Actions ?? new List<RuleActionDefinition>())
            {
                // An action matches when the catalog kind derived from its action type and its
                // item both equal the given kind and model, ignoring case.
                if (!string.Equals(CatalogKindForAction(item.Action), kind, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(item.Item, model, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Action previews are also replaced when they point at a local /catalog/ path, so
                // a local preview is swapped for the new image even if it differs from the
                // previous URL.
                if (string.IsNullOrWhiteSpace(item.PreviewImageUrl) ||
                    string.Equals(item.PreviewImageUrl, previousImageUrl, StringComparison.OrdinalIgnoreCase) ||
                    item.PreviewImageUrl.StartsWith("/catalog/", StringComparison.OrdinalIgnoreCase))
                {
                    item.PreviewImageUrl = imageUrl ?? "";
                    ruleChanged = true;
                }
            }

            if (!ruleChanged)
                continue;
            // Only rules that actually changed are written back, one save per rule.
            await _services.Database.SaveRuleAsync(rule);
            changed = true;
        }

        // The runtime reloads rules once at the end, and only if at least one rule was saved, so
        // it sees all updates together.
        if (changed)
            await _services.Runtime.ReloadRulesAsync();
    }

    /// <summary>
    /// Builds one map per catalog kind from the built-in lists, merges premium custom skins and
    /// vehicles into them, then hands each map to the build context for sorting with the stored
    /// overrides.
    /// </summary>
    private async Task<object> BuildCatalogAsync()
    {
        var catalogOverrides = await LoadCatalogOverridesAsync();
        var snapshot = _services.Catalog.GetSnapshot();
        var context = new CatalogBuildContext(this, catalogOverrides);
        var vehicles = BuildCatalogItemMap("vehicle", GameCatalog.Vehicles);
        var animals = BuildCatalogItemMap("animal", GameCatalog.Animals);
        var props = BuildCatalogItemMap("prop", GameCatalog.Props);
        var weapons = BuildCatalogItemMap("weapon", GameCatalog.Weapons);
        var models = BuildCatalogItemMap("model", GameCatalog.PlayerModels);

        // Custom skins are merged only with the premium skins feature; entries without a model are
        // skipped, and the description text depends on whether the status is "verified".
        if (_services.HasPremiumSkins)
        {
            foreach (var custom in await _services.Skins.ListAsync())
            {
                if (string.IsNullOrWhiteSpace(custom.Model))
                    continue;
                UpsertImportedItem(models, "model", custom.Model, custom.Name,
                    "CUSTOM SKINS",
                    custom.Status == "verified"
                        ? "Custom skin verificada no GTA."
                        : "Custom skin registrada no GarriBex.",
                    custom.PreviewUrl, custom.Id, null);
            }
        }

        if (_services.HasPremiumVehicles)
        {
            foreach (var custom in await _services.Vehicles.ListAsync())
            {
                // A custom vehicle with several model names adds one catalog entry per name; with
                // none, its single Model is used, and blank names are skipped.
                var modelNames = custom.Models.Count > 0 ? custom.Models : new List<string> { custom.Model };
                foreach (var model in modelNames.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    UpsertImportedItem(vehicles, "vehicle", model, custom.Name,
                        "CUSTOM VEHICLES", "Add-on vehicle gerenciado pelo GarriBex.", custom.PreviewUrl, null, custom.Id);
                }
            }
        }

        var vehicleItems = context.GetSortedCatalog(vehicles, "vehicle");
        var animalItems = context.GetSortedCatalog(animals, "animal");
        var propItems = context.GetSortedCatalog(props, "prop");
        var weaponItems = context.GetSortedCatalog(weapons, "weapon");
        var modelItems = context.GetSortedCatalog(models, "model");

        return new
        {
            vehicles = vehicleItems,
            animals = animalItems,
            props = propItems,
            weapons = weaponItems,
            models = modelItems,
            // Ações dos modos de câmera (Syndicate/Orbit) ficam fora desta lista.
            actions = GameCatalog.Actions.Where(a =>
                    !a.Id.StartsWith("mode.orbit.", StringComparison.OrdinalIgnoreCase) &&
                    !a.Id.StartsWith("mode.syndicate.", StringComparison.OrdinalIgnoreCase))
                .Select(context.MapActionItem).ToArray(),
            customCatalog = catalogOverrides,
            catalogUpdate = new
            {
                status = snapshot.Status,
                stale = snapshot.Stale,
                updatedAt = snapshot.UpdatedAt,
                sources = snapshot.Sources,
                itemCount = snapshot.Items.Count,
                ready = vehicleItems.Length + animalItems.Length + propItems.Length + weaponItems.Length + modelItems.Length
            }
        };
    }

    /// <summary>
    /// Ramp settings and saved profiles are loaded one after the other and returned together for
    /// the UI.
    /// </summary>
    private async Task<object> BuildRampStateAsync()
    {
        var settings = await LoadRampSettingsAsync();
        var profiles = await LoadRampProfilesAsync();
        return new { settings, profiles };
    }

    private async Task<RampSettings> LoadRampSettingsAsync()
    {
        var settings = await _services.Database.GetSettingAsync("ramp_settings");
        RampSettings effective;
        // A missing, blank, unparsable or JSON null value all give default ramp settings, so
        // loading never fails because of stored data.
        try { effective = !string.IsNullOrWhiteSpace(settings) ? JsonSerializer.Deserialize<RampSettings>(settings, _json) ?? new RampSettings() : new RampSettings(); }
        catch { effective = new RampSettings(); }
        // Normalize runs on every path, including fresh defaults, so callers always get values
        // that have been through it.
        effective.Normalize();
        return effective;
    }

    private async Task<List<RampProfile>> LoadRampProfilesAsync()
    {
        var raw = await _services.Database.GetSettingAsync("ramp_profiles");
        List<RampProfile> profiles;
        // Profiles fall back to an empty list under the same rules as the settings above.
        try { profiles = !string.IsNullOrWhiteSpace(raw) ? JsonSerializer.Deserialize<List<RampProfile>>(raw, _json) ?? new List<RampProfile>() : new List<RampProfile>(); }
        catch { profiles = new List<RampProfile>(); }
        foreach (var profile in profiles)
        {
            // A profile stored without settings gets defaults before normalizing, so Settings is
            // never null after loading.
            profile.Settings ??= new RampSettings();
            profile.Settings.Normalize();
        }
        return profiles;
    }

    private Task SaveRampProfilesAsync(List<RampProfile> profiles) =>
        _services.Database.SetSettingAsync("ramp_profiles", JsonSerializer.Serialize(profiles, _json));

    /// <summary>
    /// Built fresh on each call, so the instance passed to Normalize as defaults is never one that
    /// was already handed out and changed.
    /// </summary>
    private static LiveHudSettings CreateDefaultLiveHudSettings() => new()
    {
        Items = new Dictionary<string, LiveHudItem>(StringComparer.OrdinalIgnoreCase)
        {
            ["interaction"] = new() { Enabled = true, Side = "right", Y = .25, Scale = 1, DurationMs = 6500 },
            ["chat"] = new() { Enabled = false, Side = "left", Y = .28, Scale = .9, DurationMs = 9000 },
            ["join"] = new() { Enabled = true, Side = "left", Y = .16, Scale = .9, DurationMs = 4200 },
            ["action"] = new() { Enabled = true, Side = "right", Y = .52, Scale = 1, DurationMs = 5200 },
            ["topLikes"] = new() { Enabled = false, Side = "left", Y = .70, Scale = .9, DurationMs = 0 },
            ["topGifters"] = new() { Enabled = false, Side = "right", Y = .70, Scale = .9, DurationMs = 0 }
        }
    };

    private async Task<LiveHudSettings> LoadLiveHudSettingsAsync()
    {
        var raw = await _services.Database.GetSettingAsync("live_hud_settings");
        LiveHudSettings settings;
        // Bad or missing stored data falls back to the defaults, and Normalize then receives a
        // separate default instance to fill or correct items against.
        try { settings = !string.IsNullOrWhiteSpace(raw) ? JsonSerializer.Deserialize<LiveHudSettings>(raw, _json) ?? CreateDefaultLiveHudSettings() : CreateDefaultLiveHudSettings(); }
        catch { settings = CreateDefaultLiveHudSettings(); }
        settings.Normalize(CreateDefaultLiveHudSettings());
        return settings;
    }

    private async Task<object> BuildLiveHudStateAsync()
    {
        return await LoadLiveHudSettingsAsync();
    }

    /// <summary>
    /// Accepts either an object wrapping the HUD under "settings" or the HUD object itself; a JSON
    /// null payload throws, and malformed JSON is not caught here, unlike the load path.
    /// </summary>
    private async Task<object> SaveLiveHudAsync(JsonElement payload)
    {
        EnsureAuthorized();
        var settingsElement = payload.TryGetProperty("settings", out var nested) ? nested : payload;
        var settings = JsonSerializer.Deserialize<LiveHudSettings>(settingsElement.GetRawText(), _json)
            ?? throw new InvalidOperationException("Configuração do HUD da LIVE inválida.");
        settings.Normalize(CreateDefaultLiveHudSettings());
        // The settings are saved before the game sync, so a failed or skipped sync still leaves
        // the new values stored.
        await _services.Database.SetSettingAsync("live_hud_settings", JsonSerializer.Serialize(settings, _json));
        // Sincroniza imediatamente com o GTA quando estiver conectado.
        if (_services.Bridge.IsConnected)
            await SyncLiveHudToGtaAsync(settings);
        return new { message = "HUD da LIVE salvo e sincronizado.", hud = settings };
    }

    /// <summary>
    /// Sends the HUD configuration to the game and returns quietly when the bridge is not
    /// connected; without an argument it reads the stored settings.
    /// </summary>
    private async Task SyncLiveHudToGtaAsync(LiveHudSettings? settings = null)
    {
        if (!_services.Bridge.IsConnected)
            return;
        settings ??= await LoadLiveHudSettingsAsync();
        var parameters = new Dictionary<string, object?>();
        // Each item is flattened into five parameters named from its key, for example "chat" gives
        // chatEnabled, chatSide, chatY, chatScale and chatDurationMs.
        foreach (var entry in settings.Items)
        {
            var key = entry.Key;
            var item = entry.Value;
            parameters[key + "Enabled"] = item.Enabled;
            parameters[key + "Side"] = item.Side;
            parameters[key + "Y"] = item.Y;
            parameters[key + "Scale"] = item.Scale;
            parameters[key + "DurationMs"] = item.DurationMs;
        }
        // Waits up to eight seconds for the game to answer.
        var result = await _services.Bridge.SendActionAsync(new GarriBex.Protocol.GameActionMessage
        {
            Action = "hud.live.config",
            Params = parameters
        }, TimeSpan.FromSeconds(8));
        // A failed answer is only logged, so the save call still reports success to the UI.
        if (!result.Success)
            GarriBex.Infrastructure.Logging.AppLogger.Info("HUD", "GTA não confirmou HUD LIVE: " + (result.Error ?? "erro desconhecido"));
    }

    private async Task<object> BuildOverlayStateAsync()
    {
        // Awaited first so that the URLs, running flag and start error read below reflect the
        // overlay after its startup attempt.
        await _services.Overlay.EnsureReadyAsync();

        var widgets = OverlayDefaults.Normalize(await _services.Database.GetOverlayWidgetsAsync());
        object editor = new
        {
            layout = "grid",
            columns = 2,
            rows = 5,
            gap = 18,
            width = 480,
            height = 280,
            cellPadding = 30,
            actionTextSize = .96,
            eventTextSize = 1.08,
            chatTextSize = 1.08,
            titleTextSize = 1.12,
            showBorders = true,
            animations = true,
            backdropBlur = 1.0,
            shadows = false,
            notificationBlur = 42,
            textAlign = "left",
            type = "all",
            mergeWindow = 3500,
            background = "transparent",
            border = "#26e0b8",
            text = "#ffffff",
            scanlines = 1.0,
            vignette = 0,
            neon = "neon",
            motion = "pop",
            overlayFontSize = 30,
            overlayFontFamily = "Inter, Segoe UI, sans-serif",
            overlayTextColor = "#0b1221",
            stream = Array.Empty<object>()
        };
        // A stored editor JSON replaces the defaults as a whole, with no merging of single fields;
        // if it does not parse, the defaults above stay in use.
        var editorRaw = await _services.Database.GetSettingAsync("overlay_editor");
        if (!string.IsNullOrWhiteSpace(editorRaw))
        {
            try { editor = JsonSerializer.Deserialize<JsonElement>(editorRaw)!; } catch { }
        }
        return new
        {
            url = _services.Overlay.Url,
            previewUrl = _services.Overlay.Url,
            baseUrl = _services.Overlay.BaseUrl,
            isNative = true,
            customCss = _services.Overlay.CustomCss,
            editor,
            widgets,
            running = _services.Overlay.IsRunning,
            error = _services.Overlay.StartError,
            hosts = new
            {
                web = _services.Overlay.Url,
                eventRules = BuildOverlayWidgetUrl("eventRules"),
                eventFeed = BuildOverlayWidgetUrl("eventFeed"),
                chatPanel = BuildOverlayWidgetUrl("chatPanel"),
                lastGift = BuildOverlayWidgetUrl("lastGift"),
                joinFeed = BuildOverlayWidgetUrl("joinFeed"),
                actionFeed = BuildOverlayWidgetUrl("actionFeed"),
                progress = BuildOverlayWidgetUrl("progress"),
                likes = BuildOverlayWidgetUrl("likes"),
                viewers = BuildOverlayWidgetUrl("viewers"),
                giftValue = BuildOverlayWidgetUrl("giftValue"),
                topCoins = BuildOverlayWidgetUrl("topCoins"),
                topLikes = BuildOverlayWidgetUrl("topLikes"),
                topOneGifts = BuildOverlayWidgetUrl("topOneGifts"),
                topOneLikes = BuildOverlayWidgetUrl("topOneLikes"),
                recentFollowers = BuildOverlayWidgetUrl("recentFollowers"),
                giftTicker = BuildOverlayWidgetUrl("giftTicker"),
                viewerList = BuildOverlayWidgetUrl("viewerList"),
                sessionTimer = BuildOverlayWidgetUrl("sessionTimer")
            }
        };
    }

    /// <summary>
    /// Detects the game setup from the stored path, or lets detection search when none is stored.
    /// </summary>
    private async Task<object> BuildModStateAsync()
    {
        var path = await _services.Database.GetSettingAsync("gta_path") ?? "";
        var status = _services.ModManager.Detect(string.IsNullOrWhiteSpace(path) ? null : path);
        // When detection reports a different path, ignoring case, it is stored so later calls
        // start from it; a blank detected path never overwrites the stored one.
        if (!string.IsNullOrWhiteSpace(status.GtaPath) && !string.Equals(status.GtaPath, path, StringComparison.OrdinalIgnoreCase))
        {
            path = status.GtaPath;
            await _services.Database.SetSettingAsync("gta_path", path);
        }
        return BuildModDto(status, path);
    }

    /// <summary>
    /// Combines the detected mod status with live facts read on each call: whether the game process
    /// is running and the bridge's connection state, last handshake error, mod version and
    /// endpoint.
    /// </summary>
    private object BuildModDto(GarriBex.Infrastructure.Mod.ModStatus status, string path) => new
    {
        gtaPath = path,
        gtaRunning = GarriBex.Infrastructure.Mod.GameProcessDetector.IsRunning(),
        gtaFound = status.GtaFound,
        scriptHookV = status.ScriptHookV,
        asiLoader = status.AsiLoader,
        scriptHookVVersion = status.ScriptHookVVersion,
        scriptHookVDotNet = status.ScriptHookVDotNet,
        scriptHookVDotNetVersion = status.ScriptHookVDotNetVersion,
        garribex = status.GarriBexInstalled,
        configSynced = status.ConfigSynchronized,
        currentModVersion = status.CurrentModVersion,
        installedModVersion = status.InstalledModVersion,
        edition = status.Edition,
        gameVersion = status.GameVersion,
        runtimeCompatibilityWarning = status.RuntimeCompatibilityWarning,
        message = status.Message,
        connected = _services.Bridge.IsConnected,
        handshakeError = _services.Bridge.LastHandshakeError,
        connectedModVersion = _services.Bridge.ConnectedModVersion,
        bridgeEndpoint = _services.Bridge.Endpoint
    };

    private async Task<object> BuildSettingsStateAsync()
    {
        // Every user and license field falls back to an empty value when there is no session, and
        // licenseStatus is "ACTIVE" only when a session exists and its license is active.
        var session = _services.Auth.Session;
        var brlRate = await GetGiftBrlRateAsync();
        return new
        {
            name = session?.User.Name ?? "",
            email = session?.User.Email ?? "",
            plan = session?.License.Plan ?? "",
            licenseStatus = session?.License.Active == true ? "ACTIVE" : "INACTIVE",
            expiresAt = session?.License.ExpiresAt,
            apiUrl = _services.Settings.ApiBaseUrl,
            apiBaseUrl = _services.Settings.ApiBaseUrl,
            bridgeHost = _services.Settings.GameBridgeHost,
            bridgePort = _services.Settings.GameBridgePort,
            language = await _services.Database.GetSettingAsync("ui_language") ?? "en",
            tiktokUsername = await _services.Database.GetSettingAsync("tiktok_username") ?? "",
            brlRate,
            appPath = _services.Paths.Root,
            cloudSync = _services.CloudSync.Status
        };
    }

    /// <summary>
    /// Gameplay policy is applied using the licence's gameplay flag, so the parameters sent on may
    /// differ from the stored ramp settings.
    /// </summary>
    private Dictionary<string, object?> BuildRampParams(RampSettings settings)
    {
        // Aplica a política de gameplay da licença antes de montar os parâmetros.
        return BuildEffectiveRampParams(GameplayPolicy.Effective(settings, _services.HasGameplay));
    }
}
