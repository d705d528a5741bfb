/*
 * Builds every desktop service into one composition root and makes the live runtime depend on the
 * signed-in license. The constructor loads settings, creates one shared HttpClient, and wires
 * events and delegates so that license checks (lease validity, the "rules" feature, trigger and
 * action limits, premium flags) are read from the current session at call time instead of being
 * captured once. Callers run InitializeAsync, then StartAuthorizedAsync once a licensed session
 * exists. That starts the runtime and a background loop that revalidates the license and raises
 * events when entitlements change or the session is lost. DisposeAsync tears everything down in a
 * fixed order.
 */
using System.Net.Http;
using System.IO;
using GarriBex.Core.Configuration;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Catalog;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Infrastructure.Live;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Runtime;
using GarriBex.Infrastructure.Paths;
using GarriBex.Infrastructure.Updates;
using GarriBex.Infrastructure.Skins;
using GarriBex.Infrastructure.Logging;
using GarriBex.Desktop.Services;

namespace GarriBex.Desktop;

public sealed class AppServices : IAsyncDisposable
{
    /// <summary>
    /// Set only after Runtime.StartAsync returns. It separates a first start from a later call that
    /// only re-arms the license monitor, and until it is set IsRuleActionAllowedByLicense refuses
    /// every action.
    /// </summary>
    private bool _runtimeStarted;
    /// <summary>
    /// Holds 0 or 1. DisposeAsync flips it once with Interlocked, and the gift catalog handler
    /// reads it with Volatile.Read so late catalog events stop doing work.
    /// </summary>
    private int _disposed;
    private CancellationTokenSource? _licenseCts;
    private Task? _licenseMonitor;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _catalogCts = new();
    private Task? _giftImageWarmTask;
    /// <summary>
    /// A 0/1 guard so that at most one thumbnail warm-up runs at a time. A catalog that arrives
    /// during a warm-up is still saved to the database, but its images are not warmed.
    /// </summary>
    private int _giftImageWarmRunning;
    public event Action? LicenseInvalidated;
    public event Action? EntitlementsChanged;
    public event Action? LicenseVerified;
    public AppSettings Settings { get; }
    public AppPaths Paths { get; }
    public AppDatabase Database { get; }
    public CatalogCacheService Catalog { get; }
    public WindowsCredentialVault Vault { get; }
    public AuthApiClient Auth { get; }
    public CloudApiClient Cloud { get; }
    public CloudSyncService CloudSync { get; }
    public RemoteTelemetryService Telemetry { get; }
    public BridgeIdentity BridgeIdentity { get; }
    public GameBridgeServer Bridge { get; }
    public OverlayServer Overlay { get; }
    public TikTokLiveService Live { get; }
    public RuleEngine RuleEngine { get; }
    public ModManager ModManager { get; }
    public GarriBexRuntime Runtime { get; }
    public ActionAudioPlayer Audio { get; }
    public UpdateService Updates { get; }
    public SkinManager Skins { get; }
    public VehicleManager Vehicles { get; }
    public string DeviceId { get; }
    public InteractiveModuleService Modules { get; }

    public AppServices()
    {
        Settings = AppSettings.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var originFailover = new VerifiedApiFailoverHandler(Settings.ApiBaseUrl, Settings.ApiFallbackBaseUrl);
        // When the failover handler reports a new origin, the API base and both website URLs in
        // the shared Settings object are overwritten with it.
        originFailover.OriginChanged += origin =>
        {
            Settings.ApiBaseUrl = origin;
            Settings.OfficialWebsiteUrl = origin;
            Settings.FutureOfficialWebsiteUrl = origin;
            AppLogger.Info("API", $"API GarriBex conectada pelo endpoint alternativo verificado: {origin}.");
        };
        // This single client, built on the failover handler, is passed to the catalog, auth,
        // cloud, telemetry and update services. It is therefore disposed last in DisposeAsync.
        _http = new HttpClient(originFailover);
        Paths = new AppPaths();
        AppLogger.Configure(Paths.Logs);
        AppLogger.Info("App", $"Inicializando GarriBex Studio v{Settings.AppVersion} · API {Settings.ApiBaseUrl}.");
        // Runs before AppDatabase is constructed on the next lines.
        SqliteNativeBootstrap.Initialize(Paths);
        // Computed here because the telemetry service receives it below.
        DeviceId = BuildDeviceId();
        Database = new AppDatabase(Paths);
        Catalog = new CatalogCacheService(Paths, Settings, _http);
        Vault = new WindowsCredentialVault("GarriBexStudio/Auth");
        Auth = new AuthApiClient(_http, Vault, Settings.ApiBaseUrl);
        Cloud = new CloudApiClient(_http, Auth);
        CloudSync = new CloudSyncService(Database, Cloud);
        Telemetry = new RemoteTelemetryService(_http, Auth, DeviceId);
        BridgeIdentity = new BridgeIdentity(Paths);
        Bridge = new GameBridgeServer(Settings.GameBridgeHost, Settings.GameBridgePort, BridgeIdentity);
        Overlay = new OverlayServer(Paths, Settings.OverlayLocalPort);
        Live = new TikTokLiveService();
        // Removed again at the start of DisposeAsync.
        Live.GiftCatalogReceived += PersistGiftCatalogAsync;
        RuleEngine = new RuleEngine();
        ModManager = new ModManager(BridgeIdentity, Settings.GameBridgeHost, Settings.GameBridgePort, Paths);
        Updates = new UpdateService(_http, Paths, Settings.ApiBaseUrl);
        Skins = new SkinManager(Paths, Settings.OverlayLocalPort);
        Vehicles = new VehicleManager(Paths, Settings.OverlayLocalPort);
        Runtime = new GarriBexRuntime(Database, Live, Bridge, Overlay, RuleEngine, Telemetry);
        // The Authorized and limit delegates are evaluated on every call, so a logout or plan
        // change takes effect without rebuilding the module service.
        Modules = new InteractiveModuleService(Database)
        {
            Authorized = () => Auth.AuthorizationLeaseValid && Auth.Session?.License.Active == true && Auth.HasFeature("rules"),
            TriggerLimit = () => RuleTriggerLimit,
            ActionLimit = () => RuleActionLimit
        };
        // Any active scope other than exactly "gta5:koth" marks an external module as active on
        // the runtime.
        Modules.ActiveChanged += scope =>
            Runtime.ExternalModuleActive = scope != "gta5:koth";
        Runtime.LiveEventReceived += Modules.Post;
        Overlay.ModuleSnapshot = Modules.Snapshot;
        Runtime.ActionAllowed = IsRuleActionAllowedByLicense;
        // A rule runs only with a valid lease and the "rules" feature, and only when
        // EntitlementPolicy places its Id inside the current trigger limit.
        Runtime.RuleAllowed = r => Auth.AuthorizationLeaseValid && Auth.HasFeature("rules") && EntitlementPolicy.IsTriggerAllowed(Runtime.Rules, r.Id, RuleTriggerLimit);
        Overlay.FilterRules = rules =>
            OverlayRulePolicy.Filter(rules, Auth.AuthorizationLeaseValid && Auth.Session?.License.Active == true && Auth.HasFeature("rules"), RuleTriggerLimit, HasPremiumActions);
        Overlay.ResolveActionImage = action =>
        {
            // Maps the action name to an image category. For example "vehicle.spawnX" gives
            // "vehicle", "ramp.obstacle.spawn" gives "prop" and "npc.guard" gives "model".
            // Unmatched names give an empty category, which is passed to ResolveCachedImageUrl as
            // it is.
            var category = action.Action.StartsWith("vehicle.spawn") ? "vehicle"
                : action.Action.StartsWith("animal.spawn") ? "animal"
                : (action.Action.StartsWith("prop.spawn") || action.Action is "ramp.spawnTemporary" or "ramp.obstacle.spawn") ? "prop"
                : action.Action == "player.weapon.give" ? "weapon"
                : (action.Action.StartsWith("npc.") || action.Action == "player.model.set") ? "model"
                : string.Empty;
            return Catalog.ResolveCachedImageUrl(category, action.Item);
        };
        // Lets the overlay refresh when the license monitor sees a changed plan or a logout.
        EntitlementsChanged += Overlay.NotifyPolicyChanged;
        Audio = new ActionAudioPlayer();
        Runtime.ActionExecuting += Audio.Play;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The database is initialized before the modules that are built on it. Only the catalog
        // step receives the token.
        await Database.InitializeAsync();
        await Modules.InitializeAsync();
        await Catalog.InitializeAsync(ct);
    }

    private async Task PersistGiftCatalogAsync(IReadOnlyList<ObservedGift> gifts)
    {
        // An empty list never reaches ReplaceAvailableGiftCatalogAsync. Disposal is checked again
        // after the await because it may begin while the write is running.
        if (gifts.Count == 0 || Volatile.Read(ref _disposed) != 0) return;
        await Database.ReplaceAvailableGiftCatalogAsync(gifts);
        if (Volatile.Read(ref _disposed) != 0) return;
        // Miniatura nunca bloqueia o overlay: mascote e efeito precisam
        // aparecer mesmo antes do CDN/cache responder. A miniatura é melhoria
        // incremental e tem limite pequeno de concorrência.
        if (Interlocked.CompareExchange(ref _giftImageWarmRunning, 1, 0) != 0) return;
        // Drops gifts with a blank Id or ImageUrl and removes duplicate Ids case-insensitively,
        // keeping the last one. For example "Rose" followed by "rose" keeps only "rose". The
        // result is copied into an array, so the warm-up does not read the caller's list later.
        ObservedGift[] snapshot = [.. gifts.Where(static x => !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.ImageUrl)).GroupBy(static x => x.Id, StringComparer.OrdinalIgnoreCase).Select(static x => x.Last())];
        // The handler returns without awaiting this task. CancellationToken.None ensures the body
        // always runs, so the finally block always clears the guard. Cancellation arrives through
        // _catalogCts instead, and DisposeAsync awaits the stored task.
        _giftImageWarmTask = Task.Run(async () =>
        {
            try
            {
                // At most three gift images are cached at the same time.
                await Parallel.ForEachAsync(snapshot,
                    new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = _catalogCts.Token },
                    async (gift, token) => await Catalog.CacheGiftImageAsync(gift, token));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                AppLogger.Error("Catalog.Gifts", "Falha não crítica ao aquecer miniaturas dos presentes.", ex);
            }
            finally { Interlocked.Exchange(ref _giftImageWarmRunning, 0); }
        }, CancellationToken.None);
    }

    public async Task StartAuthorizedAsync(CancellationToken ct = default)
    {
        // On a repeat call the runtime is not started again. The lease must still be valid, the
        // previous monitor is cancelled, and a new monitor is linked to the new token.
        if (_runtimeStarted)
        {
            if (!Auth.AuthorizationLeaseValid)
            {
                throw new UnauthorizedAccessException("A autorização segura desta sessão expirou. Conecte novamente.");
            }

            _licenseCts?.Cancel();
            _licenseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _licenseMonitor = Task.Run(() => MonitorLicenseAsync(_licenseCts.Token), _licenseCts.Token);
            return;
        }
        // The first start requires an active license.
        if (Auth.Session?.License.Active != true) throw new UnauthorizedAccessException("É necessário login com licença ativa.");
        if (Auth.HasFeature("cloud_sync")) await CloudSync.InitializeFromCloudAsync(ct);
        var profile = await Cloud.GetStreamerProfileAsync(ct);
        // Stores the name trimmed and without leading '@'. For example " @streamer " becomes
        // "streamer".
        if (profile is not null && !string.IsNullOrWhiteSpace(profile.TikTokUsername))
            await Database.SetSettingAsync("tiktok_username", profile.TikTokUsername.Trim().TrimStart('@'));
        Telemetry.Start(ct);
        await Runtime.StartAsync(ct);
        // Set only after every step above has succeeded. If any step throws, the next call runs
        // the full start path again.
        _runtimeStarted = true;
        // Linked to the caller's token, so cancelling that token also stops the monitor.
        _licenseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _licenseMonitor = Task.Run(() => MonitorLicenseAsync(_licenseCts.Token), _licenseCts.Token);
    }

    private async Task MonitorLicenseAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromMinutes(15);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait comes first, so the first revalidation happens 15 minutes after start.
                await Task.Delay(delay, ct);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each revalidation is capped at 12 seconds. A timeout does not cancel ct, so it
                // skips the cancellation filter below and is handled by the general catch.
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                // The fingerprint joins plan, trigger limit and features, for example
                // "pro|10|rules,cloud_sync". Comparing it before and after the call raises
                // EntitlementsChanged only when one of them differs.
                var beforeLicense = LicenseFingerprint();
                var validation = await Auth.RevalidateAsync(DeviceId, timeout.Token);
                if (validation == SessionValidationKind.Valid)
                {
                    LicenseVerified?.Invoke();
                    if (beforeLicense != LicenseFingerprint()) EntitlementsChanged?.Invoke();
                    delay = TimeSpan.FromMinutes(15);
                    continue;
                }
                // A transient failure while the lease is still valid keeps the runtime going and
                // retries after 2 minutes instead of 15.
                if (validation == SessionValidationKind.TransientFailure && Auth.AuthorizationLeaseValid)
                {
                    LicenseVerified?.Invoke();
                    // Quedas de rede não podem derrubar o motor do streamer.
                    // Mantemos a última lease íntegra criptografadamente e
                    // voltamos a exigir validação em no máximo 2 minutos;
                    // se o corte durar mais, a própria lease expira e encerra.
                    delay = TimeSpan.FromMinutes(2);
                    AppLogger.Info("Auth", "Servidor temporariamente indisponível; mantendo a lease validada e tentando novamente em 2 minutos.");
                    continue;
                }

                // Every other outcome ends the session: a revocation, or a transient failure after
                // the lease has expired. EntitlementsChanged fires before LicenseInvalidated, and
                // the loop stops.
                Auth.Logout();
                AppLogger.Info("Auth", validation == SessionValidationKind.Revoked
                    ? "A sessão foi recusada/revogada pelo servidor e foi encerrada."
                    : "A tolerância temporária da sessão expirou; novo login necessário.");
                EntitlementsChanged?.Invoke();
                LicenseInvalidated?.Invoke();
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Unexpected errors, including the 12-second timeout, are retried after 2 minutes
                // while the lease is valid. Otherwise they log out the same way as a rejected
                // session.
                AppLogger.Error("Auth", "Falha ao revalidar licença.", ex);
                if (Auth.AuthorizationLeaseValid)
                {
                    delay = TimeSpan.FromMinutes(2);
                    continue;
                }

                Auth.Logout();
                EntitlementsChanged?.Invoke();
                LicenseInvalidated?.Invoke();
                break;
            }
        }
    }

    /// <summary>
    /// These values are recomputed from the current session on each read. With no session, null
    /// license and plan values are passed to EntitlementPolicy.
    /// </summary>
    public bool HasPremiumModes => Auth.HasPremiumFeature("premium_modes");
    public bool HasPremiumSkins => Auth.HasPremiumFeature("custom_skins");
    public bool HasPremiumVehicles => Auth.HasPremiumFeature("custom_vehicles");
    public bool HasPremiumActions => EntitlementPolicy.HasPremiumActions(Auth.Session?.License,
        Auth.Session?.User.Plan);
    public int RuleActionLimit => EntitlementPolicy.ResolveActionLimit(Auth.Session?.License,
        Auth.Session?.User.Plan);
    public int RuleTriggerLimit => EntitlementPolicy.ResolveTriggerLimit(Auth.Session?.License,
        Auth.Session?.User.Plan);
    public bool HasGameplay => EntitlementPolicy.HasFeature(Auth.Session?.License, "gameplay", true);
    /// <summary>
    /// Uses the license's Plan for the fingerprint, while the limit properties also pass the user's
    /// plan.
    /// </summary>
    private string LicenseFingerprint() => $"{Auth.Session?.License.Plan}|{RuleTriggerLimit}|{string.Join(",", Auth.Session?.License.Features ?? Array.Empty<string>())}";

    private bool IsRuleActionAllowedByLicense(RuleActionDefinition action)
    {
        // Checks run in order: the runtime has started, the lease is valid, the license is active
        // and the "rules" feature is present. Then the action must sit inside an allowed trigger.
        // Then the premium checks below apply. A null Action name is treated as an empty string.
        if (!_runtimeStarted || !Auth.AuthorizationLeaseValid || Auth.Session?.License.Active != true || !Auth.HasFeature("rules"))
            return false;
        // O limite efetivo exige a ação dentro de um gatilho permitido pelo
        // plano. Intercepta reações já salvas localmente e execuções manuais,
        // sem depender da interface do painel para aplicar a cota.
        if (!EntitlementPolicy.IsActionInAllowedTrigger(Runtime.Rules, action.Id, RuleTriggerLimit)) return false;
        var actionName = (action.Action ?? string.Empty).Trim();
        // Mesmo reações antigas salvas pelo painel ficam bloqueadas fora do
        // plano contratado ou da licença efetiva.
        if (EntitlementPolicy.IsPremiumAction(actionName)) return HasPremiumActions;
        // Names starting with "mode.orbit." or "mode.syndicate." (ignoring case) need
        // HasPremiumModes. Every other name is allowed.
        return (!actionName.StartsWith("mode.orbit.", StringComparison.OrdinalIgnoreCase)
            && !actionName.StartsWith("mode.syndicate.", StringComparison.OrdinalIgnoreCase))
            || HasPremiumModes;
    }

    private static string BuildDeviceId()
    {
        var raw = Environment.MachineName + "|" + Environment.UserName + "|GarriBexStudio";
        // Takes the SHA-256 of machine name, user name and a fixed suffix, writes it as lowercase
        // hex, and keeps the first 32 characters. The same machine and user always give the same
        // Id.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..32];
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call goes past this line.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Live.GiftCatalogReceived -= PersistGiftCatalogAsync;
        _catalogCts.Cancel();
        _licenseCts?.Cancel();
        // The monitor is awaited, with its exceptions ignored, before the runtime is disposed, so
        // no revalidation is still running afterwards.
        if (_licenseMonitor is not null) try { await _licenseMonitor; } catch { }
        await Runtime.DisposeAsync();
        await Modules.DisposeAsync();
        // The warm-up is awaited before the HttpClient it uses through the catalog is disposed.
        if (_giftImageWarmTask is not null) try { await _giftImageWarmTask; } catch { }
        Audio.Dispose();
        await Telemetry.DisposeAsync();
        _licenseCts?.Dispose();
        _catalogCts.Dispose();
        // Disposed last because the catalog, auth, telemetry and update clients all share it.
        _http.Dispose();
    }
}
