/*
 * Receives JSON commands from the WebView2 page, runs each one against the application services,
 * and sends back a reply carrying the request id and either a result or an error message. Each
 * message has the form {id, action, payload}. It is parsed, held behind a single-permit gate,
 * checked against plan permissions by its action prefix, and then routed by a large switch to
 * handlers, many of which live in other parts of this partial class. Separately, license,
 * entitlement and bridge-connection events, along with two timers, push entitlements, HUD settings
 * and skins to the GTA bridge. All these paths check the shared _disposed flag before doing any
 * work.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using GarriBex.Core.Models;
using GarriBex.Protocol;
using GarriBex.Core.Services;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarriBex.Infrastructure.Runtime;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Live;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    private readonly AppServices _services;
    private readonly CoreWebView2 _web;
    private readonly System.Windows.Window _window;
    /// <summary>
    /// Single permit, so web messages are dispatched one at a time. A slow command such as an
    /// install or a login delays every later message from the page until it replies.
    /// </summary>
    private readonly SemaphoreSlim _dispatchGate = new(1, 1);
    /// <summary>
    /// Built once and reused for every rule deserialization in this class, so property-name and
    /// enum handling stay consistent.
    /// </summary>
    private readonly JsonSerializerOptions _json = CreateJsonOptions();
    private double? _giftBrlRateCache;
    /// <summary>
    /// The timer callbacks call async methods whose returned Task is discarded, so each monitor
    /// must catch its own failures and guard against overlapping ticks.
    /// </summary>
    private readonly System.Threading.Timer _skinDlcMonitor;
    private readonly System.Threading.Timer _gtaEntitlementLeaseMonitor;
    /// <summary>
    /// A value of 1 means a skin DLC check is in progress. It is flipped with Interlocked or
    /// Volatile so timer ticks on thread-pool threads cannot overlap.
    /// </summary>
    private int _skinDlcMonitorBusy;
    /// <summary>
    /// Same busy-flag role as _skinDlcMonitorBusy, but for the periodic GTA entitlement lease sync.
    /// </summary>
    private int _gtaEntitlementLeaseMonitorBusy;
    private int _catalogWarmRunning;
    /// <summary>
    /// Nonzero once the bridge is disposed. Every event handler and monitor reads it with
    /// Volatile.Read and returns early so no work is started after teardown.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Subscribes to three service events before starting the timers. The skin DLC monitor first
    /// fires after 5 seconds and then every 5 seconds. The lease monitor first fires after 30
    /// seconds and then every 3 minutes.
    /// </summary>
    public WebAppBridge(AppServices services, CoreWebView2 web, System.Windows.Window window)
    {
        _services = services;
        _web = web;
        _window = window;
        _services.Bridge.ConnectionChanged += OnBridgeConnectionChanged;
        _services.EntitlementsChanged += OnEntitlementsChanged;
        _services.LicenseVerified += OnLicenseVerified;
        _skinDlcMonitor = new(_ => MonitorSkinDlcAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        _gtaEntitlementLeaseMonitor = new(_ => MonitorGtaEntitlementLeaseAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(3));
    }

    /// <summary>
    /// Periodically re-sends entitlements to GTA. It does nothing while disposed or while the
    /// bridge is disconnected, so ticks during a disconnect are simply skipped.
    /// </summary>
    private async Task MonitorGtaEntitlementLeaseAsync()
    {
        if (Volatile.Read(ref _disposed) != 0 || !_services.Bridge.IsConnected) return;
        // Exchange returns the previous value. If a sync is still running, for example one that
        // outlasted the 3-minute period, the new tick returns instead of running a second sync in
        // parallel.
        if (Interlocked.Exchange(ref _gtaEntitlementLeaseMonitorBusy, 1) != 0) return;
        // A failure is only logged at info level because the next timer tick retries. The finally
        // block always clears the busy flag, so one failure cannot block all future ticks.
        try { await SyncEntitlementsToGtaAsync(); }
        catch (Exception ex) { AppLogger.Info("License", "Renovação periódica do contrato GTA será repetida: " + ex.Message); }
        finally { Volatile.Write(ref _gtaEntitlementLeaseMonitorBusy, 0); }
    }

    /// <summary>
    /// This async void event handler must catch everything itself, because an exception escaping an
    /// async void method cannot be observed by whoever raised the event.
    /// </summary>
    private async void OnLicenseVerified()
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            await SyncEntitlementsToGtaAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("License", "Não foi possível renovar autorização no GTA.", ex);
        }
    }

    /// <summary>
    /// The order matters: entitlements are synced first, then the live HUD, then skins, and only
    /// after that is the UI state rebuilt, so the page sees the state that was already applied to
    /// the game. Any failure aborts the remaining steps and is logged.
    /// </summary>
    private async void OnEntitlementsChanged()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        try
        {
            await SyncEntitlementsToGtaAsync();
            await SyncLiveHudToGtaAsync();
            await SyncSkinsToGtaAsync();
            var state = await BuildStateAsync();
            // Push is routed through the window Dispatcher so the WebView is called on the UI
            // thread, whichever thread raised EntitlementsChanged.
            await _window.Dispatcher.InvokeAsync(() => Push("entitlements.changed", state));
        }
        catch (Exception ex)
        {
            AppLogger.Error("License", "Falha ao aplicar alteração de Premium/Plus em tempo real.", ex);
        }
    }

    /// <summary>
    /// Runs only on a transition to connected. A freshly connected game receives entitlements, HUD
    /// settings and skins in that order. Nothing is pushed to the page here, and errors are logged
    /// under the Skins category.
    /// </summary>
    private async void OnBridgeConnectionChanged(bool connected)
    {
        if (!connected || Volatile.Read(ref _disposed) != 0) return;
        try
        {
            await SyncEntitlementsToGtaAsync();
            await SyncLiveHudToGtaAsync();
            await SyncSkinsToGtaAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Skins", "Falha sincronizando skins após reconexão do GTA.", ex);
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names. Nulls are omitted when writing. Enums are read
    /// and written as their names rather than as numbers, so a LiveEventType value serializes as
    /// its member name.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Entry point for every message posted by the page. It always replies once with the request
    /// id, success or failure, and the result or the exception message.
    /// </summary>
    public async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Initialized before the try block so the catch can still reply when parsing fails. In
        // that case the reply carries an empty id.
        var id = "";
        // The gate is acquired outside the try block so the finally block only releases a permit
        // that was actually taken.
        await _dispatchGate.WaitAsync();
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            var action = root.TryGetProperty("action", out var actionEl) ? actionEl.GetString() ?? "" : "";
            // Clone detaches the payload from doc, which is disposed when this block ends. A
            // missing payload leaves a default JsonElement whose ValueKind is Undefined.
            var payload = root.TryGetProperty("payload", out var payloadEl) ? payloadEl.Clone() : default;
            var result = await DispatchAsync(action, payload);
            Reply(id, true, result, null);
        }
        catch (Exception ex)
        {
            AppLogger.Error("WebUI", "Falha processando comando da interface WebView2.", ex);
            Reply(id, false, null, ex.Message);
        }
        finally
        {
            _dispatchGate.Release();
        }
    }

    /// <summary>
    /// Maps an action string to a handler and returns an object that becomes the reply result. A
    /// null result is also valid, as with the window actions. Unknown actions throw.
    /// </summary>
    private async Task<object?> DispatchAsync(string action, JsonElement payload)
    {
        // Maps the action prefix to a plan feature key. For example, "hud.live.save" maps to
        // "overlays", "modes.start" maps to "koth" and "bridge.connect" maps to "gta_mod". Actions
        // with other prefixes skip this gate and do their own checks case by case, or none.
        var premiumFeature = action.StartsWith("rules.", StringComparison.Ordinal) ? "rules" :
            action.StartsWith("overlay.", StringComparison.Ordinal) || action.StartsWith("hud.", StringComparison.Ordinal) ? "overlays" :
            action.StartsWith("cloud.", StringComparison.Ordinal) ? "cloud_sync" :
            action.StartsWith("live.", StringComparison.Ordinal) ? "tiktok_live" :
            action.StartsWith("ramp.", StringComparison.Ordinal) || action.StartsWith("modes.", StringComparison.Ordinal) ? "koth" :
            action.StartsWith("bridge.", StringComparison.Ordinal) ? "gta_mod" : null;
        // The check runs before the switch, so an unauthorized call to an unknown "rules." action
        // fails with the permission error rather than the unknown-command error.
        if (premiumFeature is not null)
        {
            EnsureAuthorized();
            if (!_services.Auth.HasPremiumFeature(premiumFeature)) throw new UnauthorizedAccessException("Este recurso não está incluído nas permissões do seu plano.");
        }

        switch (action)
        {
            case "modules.openRobloxPackage":
                EnsureAuthorized();
                OpenFolder(Path.Combine(AppContext.BaseDirectory, "roblox", "GarriBexAura"));
                return new { ok = true };
            case "modules.installRoblox":
                return await InstallRobloxPluginAsync();
            // The local module server must be running before settings are returned. When it cannot
            // start, the overlay's StartError is shown, or a fixed message if that is null.
            case "modules.get":
                EnsureAuthorized();
                if (!await _services.Overlay.EnsureReadyAsync())
                {
                    throw new InvalidOperationException(_services.Overlay.StartError ?? "Não foi possível iniciar o servidor local do módulo.");
                }
                return _services.Modules.Settings();
            case "modules.save":
                EnsureAuthorized();
                await _services.Modules.SaveAsync(payload);
                return _services.Modules.Settings();
            case "modules.robloxPermissions":
                EnsureAuthorized();
                OpenUrl("https://create.roblox.com/dashboard/credentials");
                return new { ok = true };
            // Only the "roblox:aura" scope verifies the Roblox permission before selecting. Reset
            // is true only for a JSON literal true, so the string "true" or the number 1 count as
            // false.
            case "modules.start":
                EnsureAuthorized();
                if (GetString(payload, "scope") == "roblox:aura")
                {
                    await _services.Modules.VerifyRobloxPermissionAsync();
                }
                _services.Modules.Select(GetString(payload, "scope"), payload.TryGetProperty("reset", out var reset) && reset.ValueKind == JsonValueKind.True);
                return _services.Modules.Settings();
            case "modules.testMatch":
                EnsureAuthorized();
                // The count defaults to 12 when the payload does not supply one.
                return new { count = _services.Modules.TestMatch(GetString(payload, "scope"), GetInt(payload, "count", 12)) };
            case "modules.testRule":
                EnsureAuthorized();
                _services.Modules.TestRule(GetString(payload, "scope"), GetString(payload, "id"));
                return new { ok = true };
            // Posts a synthetic event to a module scope. The type is parsed case-insensitively, so
            // "gift" becomes Gift, and an unknown or missing type falls back to Subscribe. The
            // viewer name fills all three user fields, with the id prefixed by "test-".
            case "modules.test":
                EnsureAuthorized();
                _services.Modules.PostScoped(GetString(payload, "scope"), new GarriBex.Core.Models.LiveEvent
                {
                    Type = Enum.TryParse<GarriBex.Core.Models.LiveEventType>(GetString(payload, "type"), true, out var testType)
                        ? testType
                        : GarriBex.Core.Models.LiveEventType.Subscribe,
                    User = new() { Id = "test-" + GetString(payload, "viewer"), UniqueId = GetString(payload, "viewer"), Nickname = GetString(payload, "viewer") },
                    Likes = 100,
                    Comment = GetString(payload, "comment"),
                    Gift = new() { Id = GetString(payload, "gift"), Name = "Teste", Coins = 100, DeltaAmount = 1 }
                });
                return new { ok = true };
            // Entitlements and HUD settings are pushed to the game only when it is already
            // connected. The state is returned in either case.
            case "app.init":
                if (_services.Bridge.IsConnected)
                {
                    await SyncEntitlementsToGtaAsync();
                    await SyncLiveHudToGtaAsync();
                }
                return await BuildStateAsync();
            case "app.status": return await BuildStatusAsync();
            case "app.restart": RestartApp(); return new { restarting = true };
            case "app.openLogs": OpenFolder(_services.Paths.Logs); return new { ok = true };
            case "account.openPlans":
                OpenUrl(_services.Settings.OfficialWebsiteUrl.TrimEnd('/') + "/dashboard?view=plan");
                return new { ok = true };
            case "account.openDashboard":
                OpenUrl(_services.Settings.OfficialWebsiteUrl.TrimEnd('/') + "/dashboard");
                return new { ok = true };
            case "app.openExternal":
                if (!Uri.TryCreate(GetString(payload, "url"), UriKind.Absolute, out var externalUri) || externalUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(externalUri.UserInfo))
                    throw new InvalidOperationException("O link externo não é HTTPS válido.");
                OpenUrl(externalUri.ToString());
                return new { ok = true };
            case "updates.check": return await CheckUpdatesAsync(force: true);
            case "updates.install": return InstallUpdate();
            case "app.openData": OpenFolder(_services.Paths.Root); return new { ok = true };
            case "window.minimize": _window.WindowState = System.Windows.WindowState.Minimized; return null;
            case "window.toggleMaximize": _window.WindowState = _window.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; return null;
            case "window.close": return await CloseSafelyAsync();
            case "window.closeSafe": return await CloseSafelyAsync();
            // WPF DragMove throws when the left mouse button is not down, for example when the
            // message arrives late, so the exception is swallowed and the command becomes a no-op.
            case "window.drag": try { _window.DragMove(); } catch { } return null;
            case "auth.login": return await LoginAsync(payload);
            case "auth.register": return await RegisterAsync(payload);
            case "auth.googleStart": return await StartGoogleLoginAsync();
            case "auth.googlePoll": return await PollGoogleLoginAsync(payload);
            // Validates or renews the session for this device with no cancellation token, then
            // resyncs entitlements and skins before returning the new state.
            case "auth.refresh": EnsureAuthorized(); if (!await _services.Auth.EnsureValidSessionAsync(_services.DeviceId, default)) throw new UnauthorizedAccessException("Não foi possível atualizar a licença. Verifique a conexão e tente novamente."); await SyncEntitlementsToGtaAsync(); await SyncSkinsToGtaAsync(); return await BuildStateAsync();
            case "auth.logout": await _services.Auth.LogoutAsync(); RestartApp(); return new { restarting = true };
            case "live.connect": return await LiveConnectAsync(payload);
            case "live.disconnect": await _services.Runtime.DisconnectLiveAsync(); return await BuildStatusAsync();
            case "live.saveUser": return await SaveTikTokAsync(GetString(payload, "username"));
            case "live.simulate": return await SimulateLiveAsync(GetString(payload, "kind"));
            // The limit is capped at 5, so a request for 20 returns 5 sessions. Values of 5 or
            // less, including zero or negative numbers, pass through unchanged.
            case "live.history": return await _services.Database.GetLiveSessionsAsync(Math.Min(5, GetInt(payload, "limit", 5)));
            case "live.recent": return BuildLiveEventDtos(_services.Runtime.RecentEvents());
            case "live.session": return await _services.Database.GetLiveSessionDetailsAsync(GetString(payload, "id"));
            case "bridge.disconnect":
                await _services.Bridge.PauseAsync();
                return await BuildStatusAsync();
            // Resuming is followed by an entitlement and skin sync. The HUD is not synced on this
            // path.
            case "bridge.connect":
                await _services.Bridge.ResumeAsync();
                await SyncEntitlementsToGtaAsync();
                await SyncSkinsToGtaAsync();
                return await BuildStatusAsync();
            case "rules.save": return await SaveRuleAsync(payload);
            case "rules.delete": return await DeleteRuleAsync(GetString(payload, "id"));
            case "rules.duplicate": return await DuplicateRuleAsync(GetString(payload, "id"));
            case "rules.move": return await MoveRuleAsync(GetString(payload, "id"), GetInt(payload, "delta", 0));
            case "rules.reorder": return await ReorderRulesAsync(payload);
            case "rules.test": return await TestRuleAsync(GetString(payload, "id"));
            case "rules.create": return NewRuleDto();
            case "rules.pickAudio": return PickAudioFile();
            // The two cases share one handler. The boolean distinguishes saving only (false) from
            // saving and applying (true).
            case "ramp.save": return await SaveRampAsync(payload, false);
            case "ramp.apply": return await SaveRampAsync(payload, true);
            case "ramp.command": return await SendSimpleActionAsync(GetString(payload, "name"));
            case "ramp.profile.save": return await SaveRampProfileAsync(payload);
            case "ramp.profile.apply": return await ApplyRampProfileAsync(GetString(payload, "id"));
            case "ramp.profile.delete": return await DeleteRampProfileAsync(GetString(payload, "id"));
            case "modes.state": return await BuildModesStateAsync();
            case "modes.save": return await SaveModesAsync(payload);
            case "modes.start": return await StartModeAsync(GetString(payload, "mode"));
            case "modes.stop": return await StopModeAsync();
            case "modes.command": return await SendModeCommandAsync(payload);
            case "modes.pickVictoryAudio": return PickOrbitVictoryAudio();
            case "modes.pickVictoryPlaylist": return PickOrbitVictoryPlaylist();
            case "hud.live.state": return await BuildLiveHudStateAsync();
            case "hud.live.save": return await SaveLiveHudAsync(payload);
            case "overlay.save": return await SaveOverlayAsync(payload);
            case "overlay.saveRuleStyle": return await SaveOverlayRuleStyleAsync(payload);
            case "overlay.saveRuleStyles": return await SaveOverlayRuleStylesAsync(payload);
            case "overlay.upload": return await UploadOverlayAssetAsync();
            case "overlay.open": return await OpenOverlayAsync(GetString(payload, "url"));
            case "catalog.save": return await SaveCatalogItemAsync(payload);
            case "catalog.pickImage": return await UploadOverlayAssetAsync();
            case "catalog.delete": return await DeleteCatalogItemAsync(GetString(payload, "kind"), GetString(payload, "model"));
            case "catalog.cacheWarm": return QueueCatalogCacheWarm(payload);
            case "catalog.refresh":
                // Passes true to RefreshAsync, then rebuilds the catalog that is returned to the
                // page.
                await _services.Catalog.RefreshAsync(true);
                return await BuildCatalogAsync();
            case "gifts.refresh": return await RefreshGiftsAsync();
            // Every skins action checks the "custom_skins" feature individually. The second
            // argument is a label that differs only for importing.
            case "skins.list":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await BuildSkinsAsync();
            case "skins.import":
                EnsurePremiumFeature("custom_skins", "Importação de skins");
                return await ImportSkinsAsync();
            case "skins.save":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await SaveSkinAsync(payload);
            case "skins.pickPreview":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await PickSkinPreviewAsync(GetString(payload, "id"));
            case "skins.openFolder":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                _services.Skins.OpenFolder(GetString(payload, "id"));
                return new { ok = true };
            case "skins.installOiv":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await InstallSkinOivAsync(GetString(payload, "id"));
            case "skins.delete":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await DeleteSkinAsync(GetString(payload, "id"));
            case "skins.apply":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await ApplySkinAsync(GetString(payload, "model"));
            case "skins.rebuildDlc":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                return await RebuildSkinDlcAsync();
            case "skins.copyDlcEntry":
                EnsurePremiumFeature("custom_skins", "GarriBex Skins");
                // Places the fixed dlcpacks item line for the skins pack on the clipboard and also
                // returns it, so the page can show it.
                System.Windows.Clipboard.SetText("<Item>dlcpacks:/garribexskins/</Item>");
                return new { ok = true, value = "<Item>dlcpacks:/garribexskins/</Item>" };

            case "vehicles.list":
                // Every vehicles action checks "custom_vehicles" in the same per-case way as the
                // skins actions.
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                return await BuildVehiclesAsync();
            case "vehicles.import":
                EnsurePremiumFeature("custom_vehicles", "Importação de veículos");
                return await ImportVehiclesAsync();
            case "vehicles.importFolder":
                EnsurePremiumFeature("custom_vehicles", "Importação de veículos");
                return await ImportVehicleFolderAsync();
            case "vehicles.save":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                return await SaveVehicleAsync(payload);
            case "vehicles.pickPreview":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                return await PickVehiclePreviewAsync(GetString(payload, "id"));
            case "vehicles.openFolder":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                _services.Vehicles.OpenFolder(GetString(payload, "id"));
                return new { ok = true };
            case "vehicles.delete":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                return await DeleteVehicleAsync(GetString(payload, "id"));
            case "vehicles.rebuildDlc":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                return await RebuildVehicleDlcAsync();
            case "vehicles.copyDlcEntry":
                EnsurePremiumFeature("custom_vehicles", "GarriBex Vehicles");
                System.Windows.Clipboard.SetText("<Item>dlcpacks:/garribexvehicles/</Item>");
                return new { ok = true, value = "<Item>dlcpacks:/garribexvehicles/</Item>" };
            case "mod.detect": return await BuildModStateAsync();
            case "mod.selectPath": return await SelectGtaPathAsync();
            case "mod.install": return await ChangeModAsync("install");
            case "mod.repair": return await ChangeModAsync("repair");
            case "mod.uninstall": return await ChangeModAsync("uninstall");
            case "mod.openFolder": return await OpenGtaFolderAsync();
            case "mod.test": return await SendModTestAsync(GetString(payload, "kind"));
            case "mod.score": return await SendScoreActionAsync(payload);

            // The reply reports the sync service's Status text after the push completes.
            case "settings.pushCloud": await _services.CloudSync.PushAsync(); return new { message = _services.CloudSync.Status };
            case "settings.pullCloud": return await PullCloudAsync();
            case "settings.saveTikTok": return await SaveTikTokAsync(GetString(payload, "username"));
            case "settings.saveLive": return await SaveLiveSettingsAsync(payload);
            case "settings.saveLanguage": return await SaveLanguageAsync(payload);
            case "settings.saveBridge": return SaveBridge(payload);
            // Any action not matched above ends here, and the reply carries this error message.
            default: throw new InvalidOperationException("Comando de interface desconhecido: " + action);
        }
    }

    /// <summary>
    /// The email is trimmed but the password is used exactly as typed. Both must be non-blank. On
    /// success, authorized services start before skins are synced, and the returned state reflects
    /// the new login.
    /// </summary>
    private async Task<object> LoginAsync(JsonElement payload)
    {
        var email = GetString(payload, "email").Trim();
        var password = GetString(payload, "password");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) throw new InvalidOperationException("Informe e-mail e senha.");
        // The request also sends the device id, app version and machine name along with the
        // credentials.
        var result = await _services.Auth.LoginAsync(new LoginRequest(email, password, _services.DeviceId, _services.Settings.AppVersion, Environment.MachineName));
        if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Login recusado.");
        await _services.StartAuthorizedAsync();
        await SyncSkinsToGtaAsync();
        return await BuildStateAsync();
    }

    /// <summary>
    /// Checks run in this order: the name must have at least 2 characters after trimming, the
    /// password at least 8 characters untrimmed, and the confirmation must match exactly with
    /// ordinal comparison. The email is only trimmed here.
    /// </summary>
    private async Task<object> RegisterAsync(JsonElement payload)
    {
        var name = GetString(payload, "name").Trim();
        var email = GetString(payload, "email").Trim();
        var password = GetString(payload, "password");
        var confirmation = GetString(payload, "confirmPassword");
        if (name.Length < 2) throw new InvalidOperationException("Informe seu nome.");
        if (password.Length < 8) throw new InvalidOperationException("A senha precisa ter pelo menos 8 caracteres.");
        if (!string.Equals(password, confirmation, StringComparison.Ordinal)) throw new InvalidOperationException("As senhas não coincidem.");

        var registration = await _services.Auth.RegisterAsync(new RegisterRequest(name, email, password));
        if (!registration.Ok) throw new InvalidOperationException(registration.Error ?? "O cadastro não foi concluído.");
        var login = await _services.Auth.LoginAsync(new LoginRequest(email, password, _services.DeviceId, _services.Settings.AppVersion, Environment.MachineName));
        // Registration has already succeeded at this point, so a failed automatic login tells the
        // user to sign in manually rather than register again.
        if (!login.Ok) throw new InvalidOperationException("A conta foi criada, mas o login automático não terminou. Entre com seu e-mail e senha.");
        await _services.StartAuthorizedAsync();
        await SyncSkinsToGtaAsync();
        return await BuildStateAsync();
    }

    /// <summary>
    /// Starts a browser-based Google login and opens the verification URL. The request id and poll
    /// secret are returned so the page can call auth.googlePoll at the given interval until the
    /// login expires.
    /// </summary>
    private async Task<object> StartGoogleLoginAsync()
    {
        var start = await _services.Auth.StartExternalLoginAsync(new ExternalAuthStartRequest("google", _services.DeviceId, _services.Settings.AppVersion, Environment.MachineName));
        OpenUrl(start.VerificationUrl);
        return new
        {
            requestId = start.RequestId,
            pollSecret = start.PollSecret,
            verificationUrl = start.VerificationUrl,
            expiresIn = start.ExpiresIn,
            interval = start.Interval,
            status = "pending"
        };
    }

    /// <summary>
    /// An "approved" result starts the authorized services and returns the full state. "pending"
    /// and "authorizing" return normally so the page keeps polling. Any other status throws.
    /// </summary>
    private async Task<object> PollGoogleLoginAsync(JsonElement payload)
    {
        var result = await _services.Auth.PollExternalLoginAsync(new ExternalAuthPollRequest(
            GetString(payload, "requestId"),
            GetString(payload, "pollSecret"),
            _services.DeviceId,
            _services.Settings.AppVersion));
        if (result.Status == "approved")
        {
            await _services.StartAuthorizedAsync();
            await SyncSkinsToGtaAsync();
            return new { status = "approved", state = await BuildStateAsync() };
        }

        return result.Status is "pending" or "authorizing"
            ? new { status = result.Status, message = result.Error }
            : throw new InvalidOperationException(result.Error ?? "O login Google não foi autorizado.");
    }

    /// <summary>
    /// The username is normalized and stored locally first. The cloud profile save is limited to 3
    /// seconds, and its failure is only logged, so connecting never depends on the cloud.
    /// </summary>
    private async Task<object> LiveConnectAsync(JsonElement payload)
    {
        EnsureAuthorized();
        var username = TikTokConnectionPolicy.NormalizeUsername(GetString(payload, "username"));
        if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("Informe o @usuário do TikTok.");
        await _services.Database.SetSettingAsync("tiktok_username", username);
        using var profileTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await _services.Cloud.SaveStreamerProfileAsync(username, null, profileTimeout.Token); }
        catch (Exception ex) { AppLogger.Error("TikTok", "Não foi possível sincronizar o @TikTok antes da conexão; seguindo com o perfil local.", ex); }
        await _services.Runtime.ConnectLiveAsync(username);
        return await BuildStatusAsync();
    }

    /// <summary>
    /// The kinds "likes", "follow" and "comment" build those events. Any other value, including an
    /// empty string, becomes a one-coin gift from the simulated user.
    /// </summary>
    private async Task<object> SimulateLiveAsync(string kind)
    {
        EnsureAuthorized();
        var user = new LiveUser { Id = "studio-sim", UniqueId = "simulador", Nickname = "Simulador", IsFollower = true };
        var ev = kind switch
        {
            "likes" => new LiveEvent { Type = LiveEventType.Like, User = user, Likes = 500 },
            "follow" => new LiveEvent { Type = LiveEventType.Follow, User = user },
            "comment" => new LiveEvent { Type = LiveEventType.Comment, User = user, Comment = "!caos" },
            _ => new LiveEvent { Type = LiveEventType.Gift, User = user, Gift = new LiveGift { Id = "SIM_ROSE", Name = "Rosa", Amount = 1, DeltaAmount = 1, Coins = 1 } }
        };
        await _services.Runtime.SimulateAsync(ev);
        return await BuildStatusAsync();
    }

    private async Task<object> SaveRuleAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Accepts either a payload of the form {rule: {...}} or the rule fields placed directly at
        // the top level.
        var ruleEl = payload.TryGetProperty("rule", out var nested) ? nested : payload;
        var rule = JsonSerializer.Deserialize<EventRule>(ruleEl, _json) ?? throw new InvalidOperationException("Automação inválida.");
        // These fields are forced regardless of what the page sent.
        rule.PlatformId = "garribex";
        rule.GameId = "gta5";
        rule.ModeScope = "koth";
        rule.Actions ??= new();
        // A rule always keeps at least one action, so an empty list gets a single default action.
        if (rule.Actions.Count == 0) rule.Actions.Add(new RuleActionDefinition());
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in rule.Actions)
        {
            // Blank or duplicate action ids are replaced with a 32-hex-digit GUID, and duplicates
            // are compared case-insensitively. For example, actions with ids "A" and "a" keep "A"
            // and give the second a new id.
            if (string.IsNullOrWhiteSpace(action.Id) || !usedIds.Add(action.Id)) { action.Id = Guid.NewGuid().ToString("N"); usedIds.Add(action.Id); }
            // Volume is clamped to the range 0 to 1, so 1.5 becomes 1 and -0.2 becomes 0.
            action.AudioVolume = Math.Clamp(action.AudioVolume, 0, 1);
        }
        if (string.IsNullOrWhiteSpace(rule.Id)) rule.Id = Guid.NewGuid().ToString("N");
        // Entitlements are checked before the rule is written. After saving, the runtime reloads
        // its rules, a cloud push is queued, and the updated rule list is returned.
        await EnsureRuleEntitlementsAsync(rule);
        await _services.Database.SaveRuleAsync(rule);
        await _services.Runtime.ReloadRulesAsync();
        await _services.CloudSync.QueuePushAsync();
        return new { message = "Automation saved locally. The localhost overlay was updated immediately.", remote = false, rules = await BuildRulesAsync() };
    }

    private async Task<object> DeleteRuleAsync(string id)
    {
        EnsureAuthorized();
        // A blank id is rejected before touching the database. After deleting, the runtime reload
        // and cloud push follow the same order as in SaveRuleAsync.
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Regra não informada.");
        await _services.Database.DeleteRuleAsync(id);
        await _services.Runtime.ReloadRulesAsync();
        await _services.CloudSync.QueuePushAsync();
        return new { message = "Automação excluída.", rules = await BuildRulesAsync() };
    }

}
