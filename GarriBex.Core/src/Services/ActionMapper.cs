/*
 * Turns one rule action definition into a game action message, or into null for a blank action
 * name, "delay" or "overlay.show". Every message first gets a shared set of parameters: quantity,
 * zone, duration, targeting, placement, spawn anchor and effect settings. A switch on the action
 * name then adds keys for that action, or overwrites shared ones. Numbers are clamped to fixed
 * ranges, and a default is used when a value is missing, non-finite, zero or near zero. The class
 * keeps no state, so each call stands alone.
 */
using GarriBex.Core.Models;
using GarriBex.Protocol;

namespace GarriBex.Core.Services;

public static class ActionMapper
{
    /// <summary>
    /// Trims and lowercases the zone, and null becomes "random". The four known zones gain an
    /// "attack-" prefix, and any other text passes through in normalized form: " Left " gives
    /// "attack-left", while "Rear" gives "rear".
    /// </summary>
    private static string MapZone(string? zone) => (zone ?? "random").Trim().ToLowerInvariant() switch
    {
        "left" => "attack-left",
        "center" => "attack-center",
        "right" => "attack-right",
        "air" => "attack-air",
        _ => (zone ?? "random").Trim().ToLowerInvariant()
    };

    /// <summary>
    /// Builds a fresh parameter dictionary on every call and leaves the input definition unchanged.
    /// </summary>
    public static GameActionMessage? ToGameMessage(RuleActionDefinition action)
    {
        // These action names produce no game message at all, so callers must handle the null
        // result.
        if (string.IsNullOrWhiteSpace(action.Action) || action.Action is "delay" or "overlay.show") return null;
        var parameters = new Dictionary<string, object?>();
        // Zero or negative quantities are left out, but "projectile.barrage" below always rewrites
        // this key.
        if (action.Quantity > 0) parameters["quantity"] = action.Quantity;
        if (!string.IsNullOrWhiteSpace(action.Zone)) parameters["zone"] = MapZone(action.Zone);
        // An explicit positive duration is written here. The cases below that supply a default
        // duration only do so when DurationMs is zero or negative, so they never override a value
        // set by the rule.
        if (action.DurationMs > 0) parameters["durationMs"] = action.DurationMs;
        if (!string.IsNullOrWhiteSpace(action.TargetMode)) parameters["targetMode"] = action.TargetMode;
        if (!string.IsNullOrWhiteSpace(action.Placement)) parameters["placement"] = action.Placement;
        if (action.Persistent) parameters["persistent"] = true;
        // Both lookups are exact, case-sensitive matches, so "Front" or a null value falls back to
        // "auto".
        var anchors = new[] { "auto", "script", "player", "front", "behind", "above", "left", "right" };
        var effectStyles = new[] { "auto", "none", "smoke", "sparks", "firework", "confetti" };
        parameters["spawnAnchor"] = anchors.Contains(action.SpawnAnchor) ? action.SpawnAnchor : "auto";
        // NaN or infinity becomes 10 before clamping to 1..150: for example, 200 gives 150 and 0.5
        // gives 1.
        parameters["spawnDistanceMeters"] = Math.Clamp(double.IsFinite(action.SpawnDistanceMeters) ? action.SpawnDistanceMeters : 10, 1, 150);
        parameters["effectStyle"] = effectStyles.Contains(action.EffectStyle) ? action.EffectStyle : "auto";
        // Non-finite scales become 1, then the scale is held within 0.2..3.
        parameters["effectScale"] = Math.Clamp(double.IsFinite(action.EffectScale) ? action.EffectScale : 1, 0.2, 3);
        // Copied as-is with no validation.
        parameters["despawnEffect"] = action.DespawnEffect;
        // Action names with no case here still produce a message, carrying only the shared
        // parameters above.
        switch (action.Action)
        {
            // Spawn actions share model, placement, velocity and orientation settings. Each
            // nullable Spawn* setting is written only when the rule supplies it.
            case "vehicle.spawn": case "prop.spawn": case "animal.spawn": case "npc.spawn": case "npc.rampRunner":
            case "ramp.spawnTemporary":
            case "ramp.obstacle.spawn":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                // Only the two ramp obstacle actions carry the static flag.
                if (action.Action is "ramp.spawnTemporary" or "ramp.obstacle.spawn") parameters["obstacleStatic"] = action.ObstacleStatic;
                if (action.Action == "animal.spawn" && !string.IsNullOrWhiteSpace(action.Option)) parameters["behavior"] = action.Option;
                if (action.Action is "npc.spawn" or "npc.rampRunner")
                {
                    if (!string.IsNullOrWhiteSpace(action.Option)) parameters["weapon"] = action.Option;
                    // "npc.rampRunner" is always team 2, and other NPCs clamp Team to 0..2.
                    // Behavior follows the raw Team: 2 gives "runner", 1 gives "ally", and
                    // anything else gives "enemy".
                    parameters["team"] = action.Action == "npc.rampRunner" ? 2 : Math.Clamp(action.Team, 0, 2);
                    parameters["behavior"] = action.Action == "npc.rampRunner" ? "runner" : action.Team == 2 ? "runner" : action.Team == 1 ? "ally" : "enemy";
                    // For NPCs, Value means health. A positive value is rounded and clamped to
                    // 100..2000 (50 gives 100, 2500.4 gives 2000), and zero or a negative value
                    // gives 250.
                    parameters["health"] = action.Value > 0 ? Math.Clamp((int)Math.Round(action.Value), 100, 2000) : 250;
                    parameters["avoidanceRadius"] = Math.Clamp(action.Radius, 2, 20);
                }
                // Speed precedence: an explicit SpawnSpeed clamped to 0..80 wins. Failing that,
                // NPCs get 4.5, and other spawns use a Value whose magnitude exceeds 0.001,
                // clamped to 0..80. Otherwise no speed key is sent.
                if (action.SpawnSpeed is { } spawnSpeed) parameters["speed"] = Math.Clamp(spawnSpeed, 0, 80);
                else if (action.Action is "npc.spawn" or "npc.rampRunner") parameters["speed"] = 4.5;
                else if (Math.Abs(action.Value) > 0.001) parameters["speed"] = Math.Clamp(action.Value, 0, 80);
                if (action.SpawnAheadPercent is { } spawnAhead) parameters["spawnAheadPercent"] = Math.Clamp(spawnAhead, -15, 45);
                if (action.SpawnHeightMeters is { } spawnHeight) parameters["spawnHeightMeters"] = Math.Clamp(spawnHeight, 1, 35);
                if (action.SpawnLateralOffsetMeters is { } spawnLateral) parameters["spawnLateralOffsetMeters"] = Math.Clamp(spawnLateral, -30, 30);
                // A negative interval omits the key, and larger values cap at 5000: 7000 gives
                // 5000.
                if (action.SpawnIntervalMs >= 0) parameters["spawnIntervalMs"] = Math.Clamp(action.SpawnIntervalMs, 0, 5000);
                if (!string.IsNullOrWhiteSpace(action.SpawnDirection)) parameters["spawnDirection"] = action.SpawnDirection.Trim().ToLowerInvariant();
                if (action.SpawnFollowPlayer is { } followPlayer) parameters["spawnFollowPlayer"] = followPlayer;
                if (action.SpawnRatePerSecond is { } spawnRate) parameters["spawnRatePerSecond"] = Math.Clamp(spawnRate, 0.1, 120);
                if (action.SpawnBurstSize is { } burstSize) parameters["spawnBurstSize"] = Math.Clamp(burstSize, 1, 100);
                if (action.SpawnSpeedVariance is { } speedVariance) parameters["spawnSpeedVariance"] = Math.Clamp(speedVariance, 0, 80);
                if (action.SpawnLateralVelocityVariance is { } lateralVariance) parameters["spawnLateralVelocityVariance"] = Math.Clamp(lateralVariance, 0, 40);
                if (action.SpawnVerticalVelocityVariance is { } verticalVariance) parameters["spawnVerticalVelocityVariance"] = Math.Clamp(verticalVariance, 0, 40);
                if (!string.IsNullOrWhiteSpace(action.SpawnOrientation)) parameters["spawnOrientation"] = action.SpawnOrientation.Trim().ToLowerInvariant();
                if (action.SpawnYawDegrees is { } yawDegrees) parameters["spawnYawDegrees"] = Math.Clamp(yawDegrees, -180, 180);
                if (action.SpawnPitchDegrees is { } pitchDegrees) parameters["spawnPitchDegrees"] = Math.Clamp(pitchDegrees, -180, 180);
                if (action.SpawnAngleVarianceDegrees is { } angleVariance) parameters["spawnAngleVarianceDegrees"] = Math.Clamp(angleVariance, 0, 180);
                if (action.SpawnLongitudinalJitterMeters is { } longitudinalJitter) parameters["spawnLongitudinalJitterMeters"] = Math.Clamp(longitudinalJitter, 0, 30);
                if (action.SpawnLateralJitterMeters is { } lateralJitter) parameters["spawnLateralJitterMeters"] = Math.Clamp(lateralJitter, 0, 30);
                break;
            // Projectile actions reuse Option as the direction and Value as the power.
            case "projectile.rocket": case "projectile.missile": case "projectile.barrage": case "projectile.bomb":
            case "projectile.vehicleHoming": case "projectile.footHoming":
                parameters["direction"] = string.IsNullOrWhiteSpace(action.Option) ? "random" : action.Option.Trim().ToLowerInvariant();
                // A Value within 0.001 of zero gives the default 80. Any other value is clamped to
                // 1..250, so a negative power becomes 1.
                parameters["power"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 1, 250) : 80;
                // A missing SpawnSpeed means 95, and the result is held within 20..180.
                parameters["speed"] = Math.Clamp(action.SpawnSpeed ?? 95, 20, 180);
                parameters["radius"] = Math.Clamp(action.Radius, 0.5, 25);
                // Overwrites the shared targetMode: the two homing variants force "vehicle" or
                // "onfoot", and the others keep the rule's own TargetMode.
                parameters["targetMode"] = action.Action == "projectile.vehicleHoming" ? "vehicle" : action.Action == "projectile.footHoming" ? "onfoot" : action.TargetMode;
                // Missiles and both homing variants always home. Any other projectile homes only
                // when Persistent is set.
                parameters["homing"] = action.Action is "projectile.missile" or "projectile.vehicleHoming" or "projectile.footHoming" || action.Persistent;
                parameters["spreadMeters"] = Math.Clamp(action.ProjectileSpreadMeters, 0, 10);
                parameters["projectileIntervalMs"] = Math.Clamp(action.ProjectileIntervalMs, 50, 3000);
                parameters["homingStrength"] = Math.Clamp(action.ProjectileHomingStrength, 0.5, 12);
                // Runs after the direction is set above, so a bomb with no Option gets "above"
                // instead of "random".
                if (action.Action is "projectile.bomb" && string.IsNullOrWhiteSpace(action.Option)) parameters["direction"] = "above";
                // Overwrites the shared quantity, so a barrage always fires 2..24 shots: a
                // quantity of 0 gives 2.
                if (action.Action is "projectile.barrage") parameters["quantity"] = Math.Clamp(action.Quantity, 2, 24);
                break;
            case "vehicle.player.push": case "vehicle.player.spin": case "vehicle.player.flip": case "vehicle.player.grip":
                parameters["direction"] = string.IsNullOrWhiteSpace(action.Option) ? "above" : action.Option.Trim().ToLowerInvariant();
                // Grip allows a force of up to 100, and push, spin and flip cap at 80. Negative
                // values become 0.
                parameters["force"] = Math.Clamp(action.Value, 0, action.Action == "vehicle.player.grip" ? 100 : 80);
                parameters["spin"] = Math.Clamp(action.SpinPower, -50, 50);
                if (action.DurationMs <= 0) parameters["durationMs"] = 6000;
                break;
            // A wave is centred on the player unless WaveCenterMode is exactly "fixed". Value is
            // reused as the centre position in percent.
            case "ramp.wave.pulse":
                parameters["centerMode"] = action.WaveCenterMode == "fixed" ? "fixed" : "player";
                parameters["widthMeters"] = Math.Clamp(action.WaveWidthMeters, 20, 300);
                // Unknown or differently cased shapes fall back to "sine". The direction below is
                // "downhill" unless it is exactly "uphill".
                parameters["waveShape"] = new[] { "sine", "pulse", "ripple", "triangle" }.Contains(action.WaveShape) ? action.WaveShape : "sine";
                parameters["waveDirection"] = action.WaveDirection == "uphill" ? "uphill" : "downhill";
                parameters["amplitude"] = Math.Clamp(action.WaveAmplitude, 0, 8);
                parameters["speed"] = Math.Clamp(action.WaveSpeed, 0.1, 8);
                parameters["waveCount"] = Math.Clamp(action.WaveCount, 1, 12);
                parameters["centerPercent"] = Math.Clamp(action.Value, 0, 100);
                if (action.DurationMs <= 0) parameters["durationMs"] = 8000;
                break;
            case "ramp.section.toggle": case "ramp.gap.toggle":
                parameters["centerMode"] = action.WaveCenterMode == "fixed" ? "fixed" : "player";
                // As with waves, Value is read as the centre percent, clamped to 0..100.
                parameters["centerPercent"] = Math.Clamp(action.Value, 0, 100);
                parameters["radius"] = Math.Clamp(action.Radius, 0.5, 100);
                if (action.DurationMs <= 0) parameters["durationMs"] = 8000;
                break;
            case "player.progress.rollback":
                // A Value near zero gives 15 percent. Otherwise it is clamped to 1..100, so -5
                // gives 1.
                parameters["percent"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 1, 100) : 15;
                break;
            case "mode.orbit.fighter": case "mode.syndicate.member":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                if (!string.IsNullOrWhiteSpace(action.Option)) parameters["weapon"] = action.Option;
                // Team is sent only when positive, and only for syndicate members, not orbit
                // fighters.
                if (action.Action == "mode.syndicate.member" && action.Team > 0) parameters["team"] = action.Team;
                // Health is sent only when Value is positive, rounded and clamped to 100..2000.
                // Otherwise the key is absent.
                if (action.Value > 0) parameters["health"] = Math.Clamp((int)Math.Round(action.Value), 100, 2000);
                break;
            case "mode.syndicate.vehicle": case "mode.syndicate.armedVehicle": case "mode.syndicate.aircraft": case "mode.syndicate.policeVehicle":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                if (action.Team > 0) parameters["team"] = action.Team;
                // Plain and police vehicles send no vehicleClass key.
                if (action.Action == "mode.syndicate.armedVehicle") parameters["vehicleClass"] = "armed";
                if (action.Action == "mode.syndicate.aircraft") parameters["vehicleClass"] = "air";
                break;
            case "mode.orbit.weapon": case "mode.syndicate.weapon":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                // A positive Value is rounded and clamped to 1..9999, otherwise 180: 0.4 rounds to
                // 0 and clamps to 1.
                parameters["ammo"] = action.Value > 0 ? Math.Clamp((int)Math.Round(action.Value), 1, 9999) : 180;
                if (action.Action == "mode.syndicate.weapon" && action.Team > 0) parameters["team"] = action.Team;
                break;
            case "mode.syndicate.police":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                if (!string.IsNullOrWhiteSpace(action.Option)) parameters["weapon"] = action.Option;
                break;
            case "mode.syndicate.obstacle":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                break;
            case "mode.syndicate.heal": case "mode.orbit.heal": case "mode.orbit.armor": case "mode.syndicate.armor":
                // Heal and armor amounts share the 1..2000 range and default to 50.
                parameters["amount"] = action.Value > 0 ? Math.Clamp(action.Value, 1, 2000) : 50;
                if (action.Team > 0) parameters["team"] = action.Team;
                break;
            case "mode.orbit.accuracy":
                // A non-positive Value gives 65, and larger values cap at 100.
                parameters["amount"] = action.Value > 0 ? Math.Clamp(action.Value, 0, 100) : 65;
                break;
            case "player.model.set":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                break;
            case "player.weapon.give":
                if (!string.IsNullOrWhiteSpace(action.Item)) parameters["model"] = action.Item;
                // Unlike the mode weapons, this ammo count is rounded but not clamped, and
                // defaults to 120.
                parameters["ammo"] = action.Value > 0 ? (int)Math.Round(action.Value) : 120;
                break;
            case "world.weather":
                parameters["weather"] = string.IsNullOrWhiteSpace(action.Item) ? "CLEAR" : action.Item;
                break;
            case "world.time":
                // Item is tried as an integer hour first, so Item "25" gives 23. Only when parsing
                // fails is Value used: 13.6 rounds to 14.
                if (int.TryParse(action.Item, out var hour)) parameters["hour"] = Math.Clamp(hour, 0, 23);
                else parameters["hour"] = Math.Clamp((int)Math.Round(action.Value), 0, 23);
                break;
            case "ramp.difficulty":
                // Uppercased, so "hard" and "HARD" send the same level.
                parameters["level"] = string.IsNullOrWhiteSpace(action.Item) ? "NORMAL" : action.Item.ToUpperInvariant();
                break;
            case "ramp.moveBarrier":
                // Not clamped, so negative amounts pass through; a Value near zero gives 3.
                parameters["amount"] = Math.Abs(action.Value) > 0.001 ? action.Value : 3;
                break;
            case "player.ragdoll":
                if (action.DurationMs <= 0) parameters["durationMs"] = 1500;
                break;
            case "player.launch":
                parameters["direction"] = string.IsNullOrWhiteSpace(action.Option) ? "above" : action.Option;
                parameters["force"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 0, 80) : 18;
                // Force is clamped to 0..80, but z takes the raw Value or 18, so a Value of 120
                // sends force 80 and z 120.
                parameters["x"] = 0d; parameters["y"] = 0d; parameters["z"] = Math.Abs(action.Value) > 0.001 ? action.Value : 18;
                break;
            case "vehicle.player.launch":
                parameters["direction"] = string.IsNullOrWhiteSpace(action.Option) ? "above" : action.Option.Trim().ToLowerInvariant();
                // Same scheme as the on-foot launch, but with a default of 14, trimmed and
                // lowercased direction, and a spin clamped to -50..50.
                parameters["force"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 0, 80) : 14;
                parameters["spin"] = Math.Clamp(action.SpinPower, -50, 50);
                parameters["x"] = 0d; parameters["y"] = 0d; parameters["z"] = Math.Abs(action.Value) > 0.001 ? action.Value : 14;
                break;
            case "vehicle.player.boost":
                parameters["multiplier"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 1, 4) : 1.6;
                break;
            case "player.speed":
                // The multiplier stays within 0.2..1.49, so 2 gives 1.49, and a Value near zero
                // gives 1.35.
                parameters["multiplier"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 0.2, 1.49) : 1.35;
                if (action.DurationMs <= 0) parameters["durationMs"] = 8000;
                break;
            case "world.timescale":
                // Only slow motion is possible: the scale is held within 0.1..1, with a default of
                // 0.45.
                parameters["scale"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 0.1, 1) : 0.45;
                if (action.DurationMs <= 0) parameters["durationMs"] = 6000;
                break;
            case "camera.shake":
                // Unlisted or null styles fall back to "ROAD_VIBRATION_SHAKE". Intensity is
                // clamped to 0.05..2, with a default of 0.7.
                parameters["style"] = new[] { "ROAD_VIBRATION_SHAKE", "SMALL_EXPLOSION_SHAKE", "MEDIUM_EXPLOSION_SHAKE", "HAND_SHAKE" }.Contains(action.Option) ? action.Option : "ROAD_VIBRATION_SHAKE";
                parameters["intensity"] = Math.Abs(action.Value) > 0.001 ? Math.Clamp(action.Value, 0.05, 2) : 0.7;
                if (action.DurationMs <= 0) parameters["durationMs"] = 3000;
                break;
            case "player.damage": case "player.armor": case "player.heal":
                // Damage, armor and heal take any positive Value unclamped, and zero or a negative
                // value gives 25.
                parameters["amount"] = action.Value > 0 ? action.Value : 25;
                break;
            // Timed toggle actions need nothing beyond a duration, which defaults to 6000 ms.
            case "player.freeze": case "world.blackout": case "player.lowGravity": case "player.invincible":
            case "vehicle.player.engineOff": case "vehicle.player.lowGrip":
            case "player.invisible": case "player.superJump": case "player.noRagdoll": case "player.fire":
            case "vehicle.player.invincible":
                if (action.DurationMs <= 0) parameters["durationMs"] = 6000;
                break;
        }
        // The "N" format gives 32 hex digits with no hyphens. The action name is passed through
        // exactly as written in the rule.
        return new GameActionMessage { RequestId = Guid.NewGuid().ToString("N"), Action = action.Action, Params = parameters };
    }
}
