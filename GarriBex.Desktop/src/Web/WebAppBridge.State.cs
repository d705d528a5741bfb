/*
 * Assembles one anonymous-object snapshot of the app's state, with camelCase property names, and
 * gates most sections on an authenticated session whose license is active. The version, platform
 * module list, status, action catalog and update check are built for every caller. Other sections
 * fall back to empty arrays, an empty list, zero or null when the gate fails. Skin and vehicle
 * sections also need the matching premium flag on the services object. The nested catalog context
 * sorts catalog maps after applying overrides, and it maps action items with premium and lock
 * flags from the entitlement policy.
 */
using GarriBex.Core.Models;
using GarriBex.Core.Services;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    private async Task<object> BuildStateAsync()
    {
        // The null-conditional chain makes this false when there is no session. When it is true,
        // Session is known to be non-null, which is why the license block below can use the
        // null-forgiving operator.
        var premiumModesEntitled = _services.Auth.IsAuthenticated
            && _services.Auth.Session?.License.Active == true;
        var modesPreUnlocked = premiumModesEntitled && _services.HasPremiumModes;
        var skinsPreUnlocked = premiumModesEntitled && _services.HasPremiumSkins;
        var vehiclesPreUnlocked = premiumModesEntitled && _services.HasPremiumVehicles;
        var actionsPreUnlocked = premiumModesEntitled && _services.HasPremiumActions;

        var builds = premiumModesEntitled
            ? await BuildRulesAsync().ConfigureAwait(true)
            : Array.Empty<object>();
        // This sums the action counts over all stored rules except those whose ModeScope is
        // "orbit" or "syndicate", compared case-insensitively. A null ModeScope does not match
        // either value, so those rules are counted. A rule with null Actions adds 0. For example,
        // rules with 3 actions (no scope), 2 actions ("ORBIT") and null actions give 3.
        var ruleActionCount = premiumModesEntitled
            ? (await _services.Database.GetRulesAsync().ConfigureAwait(true))
                .Where(static r => !string.Equals(r.ModeScope, "orbit", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(r.ModeScope, "syndicate", StringComparison.OrdinalIgnoreCase))
                .Sum(r => r.Actions?.Count ?? 0)
            : 0;
        var appVersion = _services.Settings.AppVersion;
        var platformModules = PlatformModuleRegistry.Modules.Select(static x => new
        {
            platformId = x.PlatformId,
            gameId = x.GameId,
            modeId = x.ModeId,
            name = x.Name,
            scopeKey = x.ScopeKey,
            overlayContext = x.OverlayContext,
            adapter = x.Adapter,
            enabled = x.Enabled,
            installed = x.Installed,
            capabilities = x.Capabilities
        }).ToArray();
        var activePlatformModule = PlatformModuleRegistry.Current.ScopeKey;
        var license = premiumModesEntitled ? new
        {
            userName = _services.Auth.Session!.User.Name,
            userEmail = _services.Auth.Session.User.Email,
            plan = _services.Auth.Session.License.Plan,
            expiresAt = _services.Auth.Session.License.ExpiresAt,
            features = _services.Auth.Session.License.Features,
            premiumModes = _services.HasPremiumModes,
            premiumModesUnlocked = modesPreUnlocked,
            premiumSkinsUnlocked = skinsPreUnlocked,
            premiumVehiclesUnlocked = vehiclesPreUnlocked,
            premiumActionsUnlocked = actionsPreUnlocked,
            gameplayUnlocked = _services.HasGameplay,
            ruleTriggerLimit = _services.RuleTriggerLimit == int.MaxValue ? -1 : _services.RuleTriggerLimit,
            ruleTriggerCount = 0,
            ruleActionCount
        } : null;
        // The awaits in this method run one after another. Each uses ConfigureAwait(true), so the
        // method resumes on the captured synchronization context between steps.
        var status = await BuildStatusAsync().ConfigureAwait(true);
        var gifts = premiumModesEntitled
            ? await BuildGiftsAsync().ConfigureAwait(true)
            : Array.Empty<object>();
        var recentEvents = premiumModesEntitled
            ? BuildLiveEventDtos(_services.Runtime.RecentEvents())
            : Array.Empty<object>();
        var recentSessions = premiumModesEntitled
            ? await _services.Database.GetLiveSessionsAsync(5).ConfigureAwait(true)
            : new List<LiveSessionSummary>();
        var catalogData = await BuildCatalogAsync().ConfigureAwait(true);
        // Both skin sections, like both vehicle sections below, depend on the per-feature flag as
        // well as the license gate. An active license without premium skins therefore still yields
        // an empty array and a null status.
        var menuSkins = skinsPreUnlocked
            ? await BuildSkinsAsync().ConfigureAwait(true)
            : Array.Empty<object>();
        var skinDlc = skinsPreUnlocked
            ? await BuildSkinDlcStatusAsync().ConfigureAwait(true)
            : null;
        var vehicleCatalog = vehiclesPreUnlocked
            ? await BuildVehiclesAsync().ConfigureAwait(true)
            : Array.Empty<object>();
        var vehicleDlc = vehiclesPreUnlocked
            ? await BuildVehicleDlcStatusAsync().ConfigureAwait(true)
            : null;
        var ramp = premiumModesEntitled
            ? await BuildRampStateAsync().ConfigureAwait(true)
            : null;
        var modes = premiumModesEntitled
            ? await BuildModesStateAsync().ConfigureAwait(true)
            : null;
        var liveHud = premiumModesEntitled
            ? await BuildLiveHudStateAsync().ConfigureAwait(true)
            : null;
        var overlay = premiumModesEntitled
            ? await BuildOverlayStateAsync().ConfigureAwait(true)
            : null;
        var mod = premiumModesEntitled
            ? await BuildModStateAsync().ConfigureAwait(true)
            : null;
        var updates = await CheckUpdatesAsync(false).ConfigureAwait(true);
        var settings = premiumModesEntitled
            ? await BuildSettingsStateAsync().ConfigureAwait(true)
            : null;

        return new
        {
            appVersion,
            authenticated = premiumModesEntitled,
            platformModules,
            activePlatformModule,
            license,
            status,
            builds,
            gifts,
            recentEvents,
            recentSessions,
            actionCatalog = catalogData,
            menuSkins,
            skinDlc,
            vehicleCatalog,
            vehicleDlc,
            ramp,
            modes,
            liveHud,
            overlay,
            mod,
            updates,
            settings
        };
    }

    private async Task<object> SaveRealtimeEditionAsync()
    {
        // The authorization check runs first, so an unauthorized caller gets that failure rather
        // than this method's InvalidOperationException. When the check passes, the method always
        // throws and never returns a value.
        EnsureAuthorized();
        await Task.CompletedTask;
        throw new InvalidOperationException("Esta edição é exclusiva do KOTH. Use o workspace Pista / Rampa para salvar em tempo real.");
    }

    private sealed partial class CatalogBuildContext
    {
        internal CatalogItemDto[] GetSortedCatalog(Dictionary<string, CatalogItemDto> map, string kind)
        {
            // The overrides are applied to the map in place before sorting, so the caller's
            // dictionary is changed too.
            ApplyOverrides(map, kind);
            // Items are ordered by Category, then by Name, both using culture-aware
            // case-insensitive comparison. Model is a last ordinal, case-insensitive tie-breaker.
            // For example, two items that share a category and name with models "b2" and "A1" come
            // out as A1 then b2.
            return map.Values
                .OrderBy(x => x.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Model, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Locked can only be true when premium is true. A premium action shows as locked until the
        /// services report premium actions. Non-premium actions are never locked.
        /// </summary>
        internal object MapActionItem(ActionCatalogItem a) => new
        {
            id = a.Id,
            name = a.Name,
            category = a.Category,
            icon = a.Icon,
            description = a.Description,
            premium = EntitlementPolicy.IsPremiumAction(a.Id),
            locked = EntitlementPolicy.IsPremiumAction(a.Id) && !Bridge._services.HasPremiumActions
        };
    }
}
