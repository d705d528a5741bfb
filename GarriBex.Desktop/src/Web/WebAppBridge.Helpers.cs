/*
 * Supports the web bridge with helpers for the page it hosts. They flatten ramp settings into
 * nested dictionaries and build default rule DTOs, display labels and preview image paths for
 * automation rules, and read typed values out of JSON payloads. Authorization guards gate premium
 * features, Push and Reply post JSON messages to the WebView, and further helpers launch URLs,
 * folders and a restarted process. The rest merges observed gifts into a catalog state and clones
 * catalog items. Most members are static and pure, apart from the guards, the messaging and
 * Dispose, which read the shared _services, _web and _json instance state.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GarriBex.Core.Models;
using GarriBex.Desktop.Services;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Copies every RampSettings value into a string-keyed dictionary with camelCase keys, renaming
    /// a few along the way (BaseX becomes rampBaseX, SpawnLateralSpreadMeters becomes
    /// spawnLateralSpread). Three keys ignore the settings and are fixed: lockContainersToRampPlane
    /// is true, containerYawOffsetDegrees is 0 and centerProtectionEvery is 0. Nested collections
    /// become lists of dictionaries, each element cast to object, so the whole tree contains only
    /// dictionaries, lists and primitive values.
    /// </summary>
    private static Dictionary<string, object?> BuildEffectiveRampParams(RampSettings s) => new()
    {
        ["language"] = s.UiLanguage,
        ["layoutVersion"] = s.LayoutVersion,
        ["gameplayMode"] = s.GameplayMode,
        ["courseMode"] = s.CourseMode,
        ["coursePreset"] = s.CoursePreset,
        ["playerVehicleModel"] = s.PlayerVehicleModel,
        ["playerAutoSeat"] = s.PlayerAutoSeat,
        ["onFootPlayerModel"] = s.OnFootPlayerModel,
        ["onFootWeapon"] = s.OnFootWeapon,
        ["onFootWeaponAmmo"] = s.OnFootWeaponAmmo,
        ["onFootWeaponTint"] = s.OnFootWeaponTint,
        ["onFootWeaponMaxComponents"] = s.OnFootWeaponMaxComponents,
        ["playerHealth"] = s.PlayerHealth,
        ["playerArmor"] = s.PlayerArmor,
        ["trackCheckpointCount"] = s.TrackCheckpointCount,
        ["trackGuardRails"] = s.TrackGuardRails,
        ["vehicleTrackProfile"] = s.VehicleTrackProfile,
        ["vehicleTrackWaveAmplitudeMeters"] = s.VehicleTrackWaveAmplitudeMeters,
        ["vehicleTrackWaveLengthMeters"] = s.VehicleTrackWaveLengthMeters,
        ["vehicleTrackDetailLevel"] = s.VehicleTrackDetailLevel,
        ["vehicleTrackObstacleDensity"] = s.VehicleTrackObstacleDensity,
        ["vehicleTrackGapCount"] = s.VehicleTrackGapCount,
        ["vehicleTrackGapStartPercent"] = s.VehicleTrackGapStartPercent,
        ["vehicleTrackGapSpacingPercent"] = s.VehicleTrackGapSpacingPercent,
        ["vehicleTrackGapLengthMeters"] = s.VehicleTrackGapLengthMeters,
        ["vehicleTrackSlots"] = s.VehicleTrackSlots.Select(x => (object)new Dictionary<string, object?>
        {
            // Each track slot is flattened into its own dictionary. The enabled flag is passed
            // through, so disabled slots are kept in the list rather than filtered out.
            ["slot"] = x.Slot,
            ["kind"] = x.Kind,
            ["model"] = x.Model,
            ["progressPercent"] = x.ProgressPercent,
            ["lateralPercent"] = x.LateralPercent,
            ["heightMeters"] = x.HeightMeters,
            ["pitchDegrees"] = x.PitchDegrees,
            ["enabled"] = x.Enabled
        }).ToList(),
        ["phaseModeEnabled"] = s.PhaseModeEnabled,
        ["loopPhases"] = s.LoopPhases,
        ["activePhaseIndex"] = s.ActivePhaseIndex,
        ["dynamicWaveEnabled"] = s.DynamicWaveEnabled,
        ["dynamicWaveAmplitudeMeters"] = s.DynamicWaveAmplitudeMeters,
        ["dynamicWaveSpeed"] = s.DynamicWaveSpeed,
        ["dynamicWaveCount"] = s.DynamicWaveCount,
        ["dynamicWaveIntervalMs"] = s.DynamicWaveIntervalMs,
        ["trackPhases"] = s.TrackPhases.Select(phase => (object)new Dictionary<string, object?>
        {
            // Each phase keeps its sections as a nested list, giving three levels of nesting:
            // settings, then phases, then sections.
            ["id"] = phase.Id,
            ["name"] = phase.Name,
            ["lengthMeters"] = phase.LengthMeters,
            ["profile"] = phase.Profile,
            ["enabled"] = phase.Enabled,
            ["sections"] = phase.Sections.Select(section => (object)new Dictionary<string, object?>
            {
                // Section ranges are copied as given; StartPercent is not checked against
                // EndPercent here.
                ["id"] = section.Id,
                ["name"] = section.Name,
                ["startPercent"] = section.StartPercent,
                ["endPercent"] = section.EndPercent,
                ["surfaceMode"] = section.SurfaceMode,
                ["waveAmplitudeMeters"] = section.WaveAmplitudeMeters,
                ["enabled"] = section.Enabled
            }).ToList()
        }).ToList(),
        ["rampBaseX"] = s.BaseX,
        ["rampBaseY"] = s.BaseY,
        ["rampBaseZ"] = s.BaseZ,
        ["rampHeading"] = s.HeadingDegrees,
        ["rampLengthMeters"] = s.LengthMeters,
        ["rampAngleDegrees"] = s.AngleDegrees,
        ["floorColumns"] = s.FloorColumns,
        ["autoMeasureContainer"] = s.AutoMeasureContainer,
        ["autoOrientContainer"] = s.AutoOrientContainer,
        ["containerLengthMeters"] = s.ContainerLengthMeters,
        ["containerWidthMeters"] = s.ContainerWidthMeters,
        ["containerHeightMeters"] = s.ContainerHeightMeters,
        ["seamOverlapMeters"] = s.SeamOverlapMeters,
        ["laneOverlapMeters"] = s.LaneOverlapMeters,
        ["seamGapMeters"] = s.SeamGapMeters,
        ["laneGapMeters"] = s.LaneGapMeters,
        ["containerAxisMode"] = s.ContainerAxisMode,
        ["lockContainersToRampPlane"] = true,
        ["containerYawOffsetDegrees"] = 0f,
        ["containerModel"] = s.ContainerModel,
        ["containerModelSecondary"] = s.ContainerModelSecondary,
        ["containerColorMode"] = s.ContainerColorMode,
        ["obstacles"] = s.Obstacles.Select(o => (object)new Dictionary<string, object?>
        {
            // Obstacles carry the full orientation (pitch, yaw, roll) and movement parameters.
            // Disabled obstacles are still included, with enabled set to false.
            ["id"] = o.Id,
            ["name"] = o.Name,
            ["model"] = o.Model,
            ["kind"] = o.Kind,
            ["progressPercent"] = o.ProgressPercent,
            ["lateralPercent"] = o.LateralPercent,
            ["heightMeters"] = o.HeightMeters,
            ["pitchDegrees"] = o.PitchDegrees,
            ["yawDegrees"] = o.YawDegrees,
            ["rollDegrees"] = o.RollDegrees,
            ["moving"] = o.Moving,
            ["moveDistanceMeters"] = o.MoveDistanceMeters,
            ["movePeriodMs"] = o.MovePeriodMs,
            ["moveAxis"] = o.MoveAxis,
            ["enabled"] = o.Enabled
        }).ToList(),
        ["sideWallRows"] = s.SideWallRows,
        ["sideWallLeanDegrees"] = s.SideWallLeanDegrees,
        ["sideWallInset"] = s.SideWallInset,
        ["wallEmbedMeters"] = s.WallEmbedMeters,
        ["centerProtectionEvery"] = 0,
        ["stuntRampAngleDegrees"] = s.StuntRampAngleDegrees,
        ["stuntRampWidthColumns"] = s.StuntRampWidthColumns,
        ["stuntRampLengthSegments"] = s.StuntRampLengthSegments,
        ["startPlatformRows"] = s.StartPlatformRows,
        ["startPlatformAngleDegrees"] = s.StartPlatformAngleDegrees,
        ["startRampModel"] = s.StartRampModel,
        ["startProtectionAngleDegrees"] = s.StartProtectionAngleDegrees,
        ["startRampColumns"] = s.StartRampColumns,
        ["startRampRows"] = s.StartRampRows,
        ["startSideGuardsEnabled"] = s.StartSideGuardsEnabled,
        ["startSideGuardModel"] = s.StartSideGuardModel,
        ["startTransitionOverlapMeters"] = s.StartTransitionOverlapMeters,
        ["finishTransitionOverlapMeters"] = s.FinishTransitionOverlapMeters,
        ["finishPlatformRows"] = s.FinishPlatformRows,
        ["finishPlatformColumns"] = s.FinishPlatformColumns,
        ["attackRampSegments"] = s.AttackRampSegments,
        ["attackRampRise"] = s.AttackRampRise,
        ["attackRampsEnabled"] = s.AttackRampsEnabled,
        ["spawnAheadPercent"] = s.SpawnAheadPercent,
        ["spawnHeightMeters"] = s.SpawnHeightMeters,
        ["spawnLateralSpread"] = s.SpawnLateralSpreadMeters,
        ["spawnDefaultSpeed"] = s.SpawnDefaultSpeed,
        ["spawnDefaultIntervalMs"] = s.SpawnDefaultIntervalMs,
        ["spawnDefaultDirection"] = s.SpawnDefaultDirection,
        ["spawnFollowPlayer"] = s.SpawnFollowPlayer,
        ["spawnRatePerSecond"] = s.SpawnRatePerSecond,
        ["spawnBurstSize"] = s.SpawnBurstSize,
        ["spawnFrameBudget"] = s.SpawnFrameBudget,
        ["spawnSpeedVariance"] = s.SpawnSpeedVariance,
        ["spawnLateralVelocityVariance"] = s.SpawnLateralVelocityVariance,
        ["spawnVerticalVelocityVariance"] = s.SpawnVerticalVelocityVariance,
        ["spawnOrientation"] = s.SpawnOrientation,
        ["spawnYawDegrees"] = s.SpawnYawDegrees,
        ["spawnPitchDegrees"] = s.SpawnPitchDegrees,
        ["spawnAngleVarianceDegrees"] = s.SpawnAngleVarianceDegrees,
        ["spawnLongitudinalJitterMeters"] = s.SpawnLongitudinalJitterMeters,
        ["spawnLateralJitterMeters"] = s.SpawnLateralJitterMeters,
        ["spawnGhostDurationMs"] = s.SpawnGhostDurationMs,
        ["spawnGhostAlpha"] = s.SpawnGhostAlpha,
        ["spawnGhostReleaseOnRamp"] = s.SpawnGhostReleaseOnRamp,
        ["keepParachute"] = s.KeepParachute,
        ["godMode"] = s.GodMode,
        ["noRagdoll"] = s.NoRagdoll,
        ["permanentSuperJump"] = s.PermanentSuperJump,
        ["runSpeedMultiplier"] = s.RunSpeedMultiplier,
        ["vehicleGodMode"] = s.VehicleGodMode,
        ["fallRecoveryHeightMeters"] = s.FallRecoveryHeightMeters,
        ["autoRespawn"] = s.AutoRespawn,
        ["resetToStartOnFall"] = s.ResetToStartOnFall,
        ["autoStartGame"] = s.AutoStartGame,
        ["autoBuildRamp"] = s.AutoBuildRamp,
        ["showHud"] = s.ShowHud,
        ["showInteractionMessages"] = s.ShowInteractionMessages,
        ["hudX"] = s.HudX,
        ["hudY"] = s.HudY,
        ["hudScale"] = s.HudScale,
        ["notificationX"] = s.NotificationX,
        ["notificationY"] = s.NotificationY,
        ["podiumRevealPercent"] = s.PodiumRevealPercent,
        ["entitySafetyGuard"] = s.EntitySafetyGuard,
        ["emergencyLiveEntityLimit"] = s.EmergencyLiveEntityLimit,
        ["pendingSpawnSafetyLimit"] = s.PendingSpawnSafetyLimit,
        ["entityCleanupIntervalMs"] = s.EntityCleanupIntervalMs,
        ["ghostCollisionNeighborLimit"] = s.GhostCollisionNeighborLimit,
        ["healthWatchdogIntervalMs"] = s.HealthWatchdogIntervalMs,
        ["rampEntityBudget"] = s.RampEntityBudget,
        ["maxVehicles"] = s.MaxVehicles,
        ["maxAnimals"] = s.MaxAnimals,
        ["maxProps"] = s.MaxProps,
        ["maxActionsPerTick"] = s.MaxActionsPerTick
    };

    /// <summary>
    /// Builds the placeholder rule for a newly created automation: one vehicle spawn action for
    /// "panto", quantity 1, in the center zone, with a high SortOrder of 9999.
    /// </summary>
    private object NewRuleDto()
    {
        var rule = new EventRule
        {
            Name = "Nova automação",
            SortOrder = 9999,
            Actions = new() { new RuleActionDefinition { Name = "Panto", Action = "vehicle.spawn", Item = "panto", Quantity = 1, Zone = "center" } }
        };

        // Passes the rule through BuildRuleDtos so the new rule has the same DTO shape as existing
        // ones, then takes the single element that a one-item input yields.
        return BuildRuleDtos(new[] { rule })[0];
    }

    /// <summary>
    /// Maps each trigger type to an uppercase Portuguese label. Any enum value not listed falls
    /// back to the enum name in uppercase invariant form, so adding a trigger type still produces
    /// readable text.
    /// </summary>
    private static string TriggerTypeLabel(RuleTriggerType trigger) => trigger switch
    {
        RuleTriggerType.Gift => "PRESENTE",
        RuleTriggerType.Likes => "CURTIDAS",
        RuleTriggerType.Comment => "COMENTÁRIO",
        RuleTriggerType.Follow => "SEGUIR",
        RuleTriggerType.Share => "COMPARTILHAR",
        RuleTriggerType.Join => "ENTRAR",
        RuleTriggerType.Subscribe => "SUPER FÃ",
        RuleTriggerType.CoinRange => "FAIXA DE MOEDAS",
        RuleTriggerType.Timer => "TEMPORIZADOR",
        _ => trigger.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// Returns short badge text: Likes with Threshold 500 gives "500", Timer with 30 gives "30s",
    /// CoinRange 10 to 99 gives "10-99", and Follow, Share and Subscribe give "1x". Other triggers
    /// get an empty badge. Likes uses plain ToString here, without the N0 grouping used in
    /// TriggerValueLabel.
    /// </summary>
    private static string TriggerBadgeText(EventRule r) => r.Trigger switch
    {
        RuleTriggerType.Likes => r.Threshold.ToString(),
        RuleTriggerType.Follow or RuleTriggerType.Share or RuleTriggerType.Subscribe => "1x",
        RuleTriggerType.Timer => $"{r.Threshold}s",
        RuleTriggerType.CoinRange => $"{r.CoinMin}-{r.CoinMax}",
        _ => ""
    };

    /// <summary>
    /// Gift triggers show a placeholder while TriggerLabel is blank. With a label and a positive
    /// coin value, they append the value with N0 grouping, so a coin value of 1000 shows as "1,000"
    /// under an English culture, because N0 follows the current culture. Comment triggers fall back
    /// to a placeholder when TriggerKey is blank.
    /// </summary>
    private static string TriggerValueLabel(EventRule r) => r.Trigger switch
    {
        RuleTriggerType.Gift => string.IsNullOrWhiteSpace(r.TriggerLabel)
            ? "Escolher presente"
            : r.TriggerCoinValue > 0 ? $"{r.TriggerLabel} · {r.TriggerCoinValue:N0} moedas" : r.TriggerLabel,
        RuleTriggerType.Likes => $"{r.Threshold:N0} curtidas",
        RuleTriggerType.Comment => string.IsNullOrWhiteSpace(r.TriggerKey) ? "Palavra-chave" : r.TriggerKey,
        RuleTriggerType.Follow => "Novo seguidor",
        RuleTriggerType.Share => "Compartilhamento",
        RuleTriggerType.Join => "Entrada na LIVE",
        RuleTriggerType.Subscribe => "Assinatura / Super Fã",
        RuleTriggerType.CoinRange => $"{r.CoinMin:N0}–{r.CoinMax:N0} moedas",
        RuleTriggerType.Timer => $"A cada {r.Threshold}s",
        _ => r.TriggerLabel
    };

    private static string AudienceLabel(EventRule r) => r.AudienceFilter switch
    {
        AudienceFilterType.Guest => "VISITANTES",
        AudienceFilterType.Follower => "SEGUIDORES",
        AudienceFilterType.Friend => "AMIGOS",
        AudienceFilterType.Username => string.IsNullOrWhiteSpace(r.AudienceUsername) ? "USUÁRIO" : "@" + r.AudienceUsername.TrimStart('@'),
        AudienceFilterType.Subscriber => "SUPER FÃS",
        _ => "TODOS"
    };

    private static string ActionKindLabel(string action)
    {
        var a = action;
        // Prefixes are tested in order with case-insensitive comparison, and the first match wins.
        // Actions with no listed prefix, such as npc.spawn, get the generic action label.
        if (a.StartsWith("vehicle.spawn", StringComparison.OrdinalIgnoreCase)) return "VEÍCULO";
        if (a.StartsWith("animal.spawn", StringComparison.OrdinalIgnoreCase)) return "ANIMAL";
        if (a.StartsWith("prop.spawn", StringComparison.OrdinalIgnoreCase)) return "PROP";
        if (a.StartsWith("player.", StringComparison.OrdinalIgnoreCase)) return "BOOST / PLAYER";
        if (a.StartsWith("world.", StringComparison.OrdinalIgnoreCase)) return "MUNDO";
        if (a.StartsWith("ramp.", StringComparison.OrdinalIgnoreCase)) return "RAMPA";
        if (a.StartsWith("game.", StringComparison.OrdinalIgnoreCase)) return "CONTROLE";
        if (a.StartsWith("overlay.", StringComparison.OrdinalIgnoreCase)) return "OVERLAY";
        return "AÇÃO";
    }

    /// <summary>
    /// Resolves a preview image in priority order. First comes a previewMap entry keyed
    /// "kind:item", then the action's own PreviewImageUrl. If neither is found, an action without
    /// an item yields "", and a catalog-backed action yields a local catalog path. Example:
    /// vehicle.spawn with item "Panto", no map hit and no PreviewImageUrl gives
    /// "/catalog/panto.png".
    /// </summary>
    private static string ActionPreview(RuleActionDefinition action, IReadOnlyDictionary<string, string>? previewMap = null)
    {
        if (!string.IsNullOrWhiteSpace(action.Item) && previewMap is not null)
        {
            // The map lookup runs only when the action maps to a catalog kind. Whether the
            // "kind:item" key matches case-insensitively depends on the comparer of the dictionary
            // passed in.
            var catalogKind = CatalogKindForAction(action.Action);
            if (!string.IsNullOrWhiteSpace(catalogKind) &&
                previewMap.TryGetValue($"{catalogKind}:{action.Item}", out var resolved) &&
                !string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }
        }

        // An explicit PreviewImageUrl beats the generated catalog path but loses to a previewMap
        // hit.
        if (!string.IsNullOrWhiteSpace(action.PreviewImageUrl)) return action.PreviewImageUrl;
        if (string.IsNullOrWhiteSpace(action.Item)) return "";
        // The item is lowercased only in the generated path. The previewMap key above uses the
        // item exactly as stored.
        if (!string.IsNullOrWhiteSpace(CatalogKindForAction(action.Action))) return $"/catalog/{action.Item.ToLowerInvariant()}.png";
        return "";
    }

    /// <summary>
    /// Returns the catalog kind whose images an action's item refers to: model, prop, vehicle,
    /// animal or weapon. An empty string means the action has no catalog image.
    /// </summary>
    private static string CatalogKindForAction(string action)
    {
        // These two exact checks use ==, so they are case-sensitive, unlike the case-insensitive
        // checks below. "NPC.SPAWN" matches none of them and returns "".
        if (action == "npc.spawn" || action == "npc.rampRunner") return "model";
        if (action == "ramp.spawnTemporary" || action == "ramp.obstacle.spawn") return "prop";
        // The vehicle, animal and prop checks are prefix matches, so suffixed variants of those
        // spawn actions map to the same kind.
        if (action.StartsWith("vehicle.spawn", StringComparison.OrdinalIgnoreCase)) return "vehicle";
        if (action.StartsWith("animal.spawn", StringComparison.OrdinalIgnoreCase)) return "animal";
        if (action.StartsWith("prop.spawn", StringComparison.OrdinalIgnoreCase)) return "prop";
        if (action.Equals("player.weapon.give", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.orbit.weapon", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.weapon", StringComparison.OrdinalIgnoreCase)) return "weapon";
        // Player model changes and the named mode roles resolve to the same "model" kind as
        // npc.spawn, so they share one image lookup space.
        if (action.Equals("player.model.set", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.orbit.fighter", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.member", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.police", StringComparison.OrdinalIgnoreCase)) return "model";
        if (action.Equals("mode.syndicate.vehicle", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.armedVehicle", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.aircraft", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("mode.syndicate.policeVehicle", StringComparison.OrdinalIgnoreCase)) return "vehicle";
        if (action.Equals("mode.syndicate.obstacle", StringComparison.OrdinalIgnoreCase)) return "prop";
        return "";
    }

    /// <summary>
    /// Returns "" when the payload is not an object, the property is missing, or its value is not a
    /// JSON string. A number such as 5 also yields "", not "5".
    /// </summary>
    private static string GetString(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Accepts only JSON numbers that fit in Int32. A value of 2.5, a number beyond the Int32
    /// range, or the string "5" all return the fallback.
    /// </summary>
    private static int GetInt(JsonElement payload, string name, int fallback)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result)
            ? result
            : fallback;

    /// <summary>
    /// Unlike GetInt, this also accepts numeric strings. They are parsed with the invariant culture
    /// and NumberStyles.Float, so "1.5" gives 1.5, while "1,5" is rejected (thousands separators
    /// are not allowed) and returns the fallback.
    /// </summary>
    private static double GetDouble(JsonElement payload, string name, double fallback)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value))
        {
            return fallback;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private void EnsureAuthorized()
    {
        // Both conditions are required. If Session is null, the null-conditional yields null,
        // which is not true, so a missing session is rejected the same way as an inactive license
        // or an expired lease.
        if (!_services.Auth.AuthorizationLeaseValid || _services.Auth.Session?.License.Active != true)
            throw new UnauthorizedAccessException("A autorização desta sessão expirou. Conecte novamente para continuar.");
    }

    private void EnsurePremiumFeature(string feature, string capability)
    {
        // Runs the general check first, so an expired session reports the expiry message rather
        // than a misleading missing-premium message.
        EnsureAuthorized();
        if (!_services.Auth.HasPremiumFeature(feature))
            throw new UnauthorizedAccessException($"{capability} é um recurso GarriBex Premium/Plus. A conta atual não possui essa permissão.");
    }

    private void Push(string eventName, object? data)
    {
        var json = JsonSerializer.Serialize(new { @event = eventName, data }, _json);
        try { _web.PostWebMessageAsJson(json); } catch { /* window closing */ }
    }

    /// <summary>
    /// Answers a specific page request. The id correlates the reply with the request, and ok tells
    /// the page whether to read data or error.
    /// </summary>
    private void Reply(string id, bool ok, object? data, string? error)
    {
        var json = JsonSerializer.Serialize(new { id, ok, data, error }, _json);
        try { _web.PostWebMessageAsJson(json); } catch { /* window closing */ }
    }

    private static void OpenUrl(string url)
    {
        // Only absolute http or https URIs are launched. Anything else, such as file paths or
        // other schemes, returns silently without error. UseShellExecute opens the URI with the
        // system's default handler.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return;
        Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    private static void OpenFolder(string path)
    {
        // Creates the folder first so that the folder explorer is asked to open exists.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
    }

    private static void RestartApp()
    {
        // Sibling processes are preserved before the new instance starts and before shutdown, so
        // they survive this process exiting.
        App.PreserveSiblingProcessesForRestartOrUpdate();
        var executable = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executable))
        {
            // If the executable path is unknown, no replacement is launched, but the shutdown
            // below still runs, so the app simply closes.
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
        }

        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Keep this idempotent so duplicate close callbacks don't throw on the UI thread.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Each unsubscribe and monitor disposal is wrapped on its own so one failure during window
        // shutdown does not skip the remaining cleanup steps. The dispatch gate is not disposed: a
        // command that closed the window still releases it when its dispatch ends.
        try { _web.WebMessageReceived -= OnWebMessageReceived; } catch { /* window closing */ }
        try { _services.Bridge.ConnectionChanged -= OnBridgeConnectionChanged; } catch { /* window closing */ }
        try { _services.EntitlementsChanged -= OnEntitlementsChanged; } catch { /* window closing */ }
        try { _services.LicenseVerified -= OnLicenseVerified; } catch { /* window closing */ }
        try { _skinDlcMonitor.Dispose(); } catch { /* window closing */ }
        try { _gtaEntitlementLeaseMonitor.Dispose(); } catch { /* window closing */ }
    }

    /// <summary>
    /// One static client shared by every bridge instance for the life of the process. Dispose does
    /// not touch it.
    /// </summary>
    private static readonly HttpClient CatalogHttp = CreateCatalogHttpClient();

    /// <summary>
    /// Host names for catalog images, compared case-insensitively, so differences in letter case
    /// between hosts still match.
    /// </summary>
    private static readonly HashSet<string> CatalogImageHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "cdn.jsdelivr.net",
        "raw.githubusercontent.com",
        "docs-backend.fivem.net",
        "docs.fivem.net"
    };

    /// <summary>
    /// Any text that fails long.TryParse, including empty text, becomes 0, so callers cannot tell 0
    /// apart from invalid input.
    /// </summary>
    internal static long ParseLongOrZero(string value) => long.TryParse(value, out var id) ? id : 0;

    /// <summary>
    /// Empty entries are dropped, so "1,2,,3" gives [1, 2, 3]. long.Parse tolerates surrounding
    /// whitespace, but a non-numeric entry makes it throw.
    /// </summary>
    internal static long[] ParseLongList(string value)
        => value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x)).ToArray();

    /// <summary>
    /// Folds one observed gift into the catalog map in place, through ref state. The gift is keyed
    /// by GiftIdentity, and gifts with an empty identity or one in hiddenIds are skipped. Fields
    /// the new observation leaves empty keep the previous entry's values.
    /// </summary>
    private void MergeObservedGift(ObservedGift gift, bool currentLive, ref GiftCatalogState state)
    {
        var id = GiftIdentity(gift.Id, gift.Name);
        if (id.Length == 0 || state.hiddenIds.Contains(id)) return;
        state.map.TryGetValue(id, out var current);
        var original = (gift.ImageUrl ?? "").Trim();
        var normal = _services.Catalog.ResolveGiftImageUrl(gift);
        // Candidate order is: resolved URL, trimmed original, previous ImageUrl, a fixed fallback
        // image, then previous candidates. Blank entries are dropped, and Distinct keeps the first
        // occurrence regardless of case. Because the fallback is never blank, the list is never
        // empty.
        var candidates = new[] { normal, original, current?.ImageUrl ?? "", "https://catalog.gift-assets.example/fallback/gift.svg" }
            .Concat(current?.ImageCandidates ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Replaces the entry wholesale. Example: new coins 0 with previous coins 99 keeps 99.
        // FirstSeenAt keeps the earlier of the two times and LastSeenAt the later. Source becomes
        // live_catalog for a current-live observation, otherwise the gift's own source or
        // live_event. Available and CurrentLive come from this call, while Custom is carried over
        // from the previous entry.
        state.map[id] = new GiftCatalogDto
        {
            Id = id,
            Name = !string.IsNullOrWhiteSpace(gift.Name) ? gift.Name.Trim() : current?.Name ?? id,
            ImageUrl = candidates.FirstOrDefault() ?? "",
            ImageCandidates = candidates,
            Coins = gift.Coins > 0 ? gift.Coins : current?.Coins ?? 0,
            FirstSeenAt = current is null || gift.FirstSeenAt < current.FirstSeenAt ? gift.FirstSeenAt : current.FirstSeenAt,
            LastSeenAt = gift.LastSeenAt > (current?.LastSeenAt ?? default) ? gift.LastSeenAt : current?.LastSeenAt ?? gift.LastSeenAt,
            Source = currentLive ? "live_catalog" : string.IsNullOrWhiteSpace(gift.Source) ? "live_event" : gift.Source,
            Available = currentLive || gift.Available,
            Observed = true,
            CurrentLive = currentLive,
            Custom = current?.Custom ?? false
        };
    }

    /// <summary>
    /// Copies a catalog item under a different kind. ImageCandidates is copied into a new list,
    /// with null becoming empty, so editing the clone's candidates does not change the source's
    /// list.
    /// </summary>
    internal static CatalogSourceItem CloneCatalogItemWithKind(CatalogSourceItem source, string kind) => new()
    {
        Kind = kind,
        Model = source.Model,
        Name = source.Name,
        Category = source.Category,
        Description = source.Description,
        ExternalUrl = source.ExternalUrl,
        Source = source.Source,
        ImageCandidates = new List<string>(source.ImageCandidates ?? new List<string>())
    };
}
