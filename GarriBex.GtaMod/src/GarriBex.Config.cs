/*
 * Loads one of three numbered map preset files into the script's course, player, spawn and
 * obstacle fields, deletes such presets, and queues runtime config saves for a separate consumer.
 * A load reads the file into a case-insensitive key map. Each value is bounded or checked against
 * allowed words before it is assigned. The load ends by queuing a save and, if ramp mode is on,
 * rebuilding the ramp. Saves hand over through one pending request guarded by runtimeSaveLock:
 * RequestRuntimeSave replaces it and signals saveSignal, and TryTakePendingRuntimeSave takes it
 * and clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script {
    private void LoadGameMapPreset(int slot) {
        try {
            // Three slots exist, stored as 0 to 2 and shown to the player as 1 to 3, so an input
            // of 7 loads slot 2 and reports MAP 3.
            slot = Clamp(slot, 0, 2);
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = GameMapPresetPath(slot);
            // When LoadIniInto returns false, the player is told the slot is empty and no field is
            // touched.
            if (!LoadIniInto(path, map)) {
                QueueNotification("~y~GarriBex:~w~ " + Tr("MAP ", "MAPA ", "MAPA ", "CARTE ") + (slot + 1) + Tr(" is empty.", " está vazio.", " está vacío.", " est vide."));
                return;
            }
            // Every read passes the field's current value as the fallback argument, then the
            // result is bounded. A stored RampPresetIndex of 14 becomes 9.
            rampPresetIndex = Clamp(MapI(map, "RampPresetIndex", rampPresetIndex), 0, 9);
            obstaclePresetIndex = Clamp(MapI(map, "ObstaclePresetIndex", obstaclePresetIndex), 0, 4);
            gameplayMode = MapS(map, "GameplayMode", gameplayMode).Trim().ToLowerInvariant();
            // Any other word, including an empty value, falls back to "vehicle"; CourseMode and
            // VehicleTrackProfile use the same pattern below.
            if (gameplayMode != "vehicle" && gameplayMode != "onfoot") { gameplayMode = "vehicle"; }
            courseMode = MapS(map, "CourseMode", courseMode).Trim().ToLowerInvariant();
            if (courseMode != "track" && courseMode != "ramp") { courseMode = "track"; }
            coursePreset = MapS(map, "CoursePreset", coursePreset).Trim().ToLowerInvariant();
            playerVehicleModel = SafeModeModel(MapS(map, "PlayerVehicleModel", playerVehicleModel), "sultan");
            playerAutoSeat = MapB(map, "PlayerAutoSeat", playerAutoSeat);
            onFootPlayerModel = SafeModeModel(MapS(map, "OnFootPlayerModel", onFootPlayerModel), "player_zero");
            onFootWeapon = SafeWeaponName(MapS(map, "OnFootWeapon", onFootWeapon), "WEAPON_CARBINERIFLE");
            onFootWeaponAmmo = Clamp(MapI(map, "OnFootWeaponAmmo", onFootWeaponAmmo), 1, 9999);
            onFootWeaponTint = Clamp(MapI(map, "OnFootWeaponTint", onFootWeaponTint), -1, 31);
            onFootWeaponMaxComponents = MapB(map, "OnFootWeaponMaxComponents", onFootWeaponMaxComponents);
            playerHealth = Clamp(MapI(map, "PlayerHealth", playerHealth), 100, 2000);
            playerArmor = Clamp(MapI(map, "PlayerArmor", playerArmor), 0, 1000);
            trackCheckpointCount = Clamp(MapI(map, "TrackCheckpointCount", trackCheckpointCount), 2, 40);
            trackGuardRails = MapB(map, "TrackGuardRails", trackGuardRails);
            vehicleTrackProfile = MapS(map, "VehicleTrackProfile", vehicleTrackProfile).Trim().ToLowerInvariant();
            if (vehicleTrackProfile != "wave" && vehicleTrackProfile != "speed" && vehicleTrackProfile != "technical") { vehicleTrackProfile = "wave"; }
            // Float fields are bounded by a Max over a Min. An amplitude of 12 becomes 8 and one
            // of -3 becomes 0.
            vehicleTrackWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, MapF(map, "VehicleTrackWaveAmplitudeMeters", vehicleTrackWaveAmplitudeMeters)));
            vehicleTrackWaveLengthMeters = Math.Max(36f, Math.Min(180f, MapF(map, "VehicleTrackWaveLengthMeters", vehicleTrackWaveLengthMeters)));
            vehicleTrackDetailLevel = Clamp(MapI(map, "VehicleTrackDetailLevel", vehicleTrackDetailLevel), 0, 2);
            vehicleTrackObstacleDensity = Clamp(MapI(map, "VehicleTrackObstacleDensity", vehicleTrackObstacleDensity), 0, 3);
            vehicleTrackGapCount = Clamp(MapI(map, "VehicleTrackGapCount", vehicleTrackGapCount), 0, 6);
            vehicleTrackGapStartPercent = Math.Max(8f, Math.Min(82f, MapF(map, "VehicleTrackGapStartPercent", vehicleTrackGapStartPercent)));
            vehicleTrackGapSpacingPercent = Math.Max(8f, Math.Min(45f, MapF(map, "VehicleTrackGapSpacingPercent", vehicleTrackGapSpacingPercent)));
            vehicleTrackGapLengthMeters = Math.Max(3f, Math.Min(30f, MapF(map, "VehicleTrackGapLengthMeters", vehicleTrackGapLengthMeters)));
            // The fallback is the current slots re-serialized, so a preset without this key
            // reloads the slots already in memory.
            LoadVehicleTrackSlots(MapS(map, "VehicleTrackSlots", SerializeVehicleTrackSlots()));
            phaseModeEnabled = MapB(map, "PhaseModeEnabled", phaseModeEnabled);
            loopPhases = MapB(map, "LoopPhases", loopPhases);
            activePhaseIndex = Clamp(MapI(map, "ActivePhaseIndex", activePhaseIndex), 0, 5);
            // TrackPhases is read here, before RampLengthMeters, so the phase step on the length
            // line below sees the loaded phases.
            LoadTrackPhases(MapS(map, "TrackPhases", SerializeTrackPhases()));
            dynamicWaveEnabled = MapB(map, "DynamicWaveEnabled", dynamicWaveEnabled);
            dynamicWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, MapF(map, "DynamicWaveAmplitudeMeters", dynamicWaveAmplitudeMeters)));
            dynamicWaveSpeed = Math.Max(0.1f, Math.Min(8f, MapF(map, "DynamicWaveSpeed", dynamicWaveSpeed)));
            dynamicWaveCount = Clamp(MapI(map, "DynamicWaveCount", dynamicWaveCount), 1, 12);
            dynamicWaveIntervalMs = Clamp(MapI(map, "DynamicWaveIntervalMs", dynamicWaveIntervalMs), 1000, 60000);
            healthWatchdogIntervalMs = Clamp(MapI(map, "HealthWatchdogIntervalMs", healthWatchdogIntervalMs), 1000, 30000);
            rampEntityBudget = Clamp(MapI(map, "RampEntityBudget", rampEntityBudget), 900, 6000);
            // Each coordinate falls back on its own, so a preset holding only RampBaseZ keeps the
            // current X and Y.
            rampBase = new Vector3(MapF(map, "RampBaseX", rampBase.X), MapF(map, "RampBaseY", rampBase.Y), MapF(map, "RampBaseZ", rampBase.Z));
            rampHeading = NormalizeHeading(MapF(map, "RampHeading", rampHeading));
            rampLengthMeters = Math.Max(120f, Math.Min(3000f, MapF(map, "RampLengthMeters", rampLengthMeters)));
            // This runs after rampLengthMeters is read, so it works on the preset's phases and
            // length rather than on earlier ones.
            if (phaseModeEnabled) { ApplyTrackPhaseLength(); }
            rampAngleDegrees = Math.Max(1f, Math.Min(60f, MapF(map, "RampAngleDegrees", rampAngleDegrees)));
            floorColumns = Clamp(MapI(map, "FloorColumns", floorColumns), 3, 10);
            containerModel = MapS(map, "ContainerModel", containerModel);
            containerModelSecondary = MapS(map, "ContainerModelSecondary", containerModelSecondary);
            containerColorMode = NormalizeColorMode(MapS(map, "ContainerColorMode", containerColorMode));
            containerLengthMeters = Math.Max(1f, Math.Min(15f, MapF(map, "ContainerLengthMeters", containerLengthMeters)));
            containerWidthMeters = Math.Max(0.5f, Math.Min(8f, MapF(map, "ContainerWidthMeters", containerWidthMeters)));
            containerHeightMeters = Math.Max(0.5f, Math.Min(8f, MapF(map, "ContainerHeightMeters", containerHeightMeters)));
            seamOverlapMeters = Math.Max(0.01f, Math.Min(0.1f, MapF(map, "SeamOverlapMeters", seamOverlapMeters)));
            laneGapMeters = Math.Max(0f, Math.Min(0.03f, MapF(map, "LaneGapMeters", laneGapMeters)));
            // Lane overlap is not read from the preset; it is reset to zero on every load.
            laneOverlapMeters = 0f;
            wallEmbedMeters = Math.Max(0f, Math.Min(0.5f, MapF(map, "WallEmbedMeters", wallEmbedMeters)));
            sideWallRows = Clamp(MapI(map, "SideWallRows", sideWallRows), 1, 5);
            sideWallLeanDegrees = Math.Max(0f, Math.Min(70f, MapF(map, "SideWallLeanDegrees", sideWallLeanDegrees)));
            startPlatformRows = Clamp(MapI(map, "StartPlatformRows", startPlatformRows), 1, 4);
            startPlatformAngleDegrees = Math.Max(0f, Math.Min(25f, MapF(map, "StartPlatformAngleDegrees", startPlatformAngleDegrees)));
            startRampModel = NormalizeRampPropModel(MapS(map, "StartRampModel", startRampModel));
            // The upper bound depends on floorColumns, which is read earlier and must stay
            // earlier. With floorColumns 3 the limit is 3; with 8 it is capped at 5.
            startRampColumns = Clamp(MapI(map, "StartRampColumns", startRampColumns), 1, Math.Min(5, floorColumns));
            startRampRows = Clamp(MapI(map, "StartRampRows", startRampRows), 1, 3);
            startSideGuardsEnabled = MapB(map, "StartSideGuardsEnabled", startSideGuardsEnabled);
            startSideGuardModel = MapS(map, "StartSideGuardModel", startSideGuardModel);
            startProtectionAngleDegrees = Math.Max(5f, Math.Min(60f, MapF(map, "StartProtectionAngleDegrees", startProtectionAngleDegrees)));
            startTransitionOverlapMeters = Math.Max(0.04f, Math.Min(0.45f, MapF(map, "StartTransitionOverlapMeters", startTransitionOverlapMeters)));
            finishTransitionOverlapMeters = Math.Max(0.06f, Math.Min(0.55f, MapF(map, "FinishTransitionOverlapMeters", finishTransitionOverlapMeters)));
            finishPlatformRows = Clamp(MapI(map, "FinishPlatformRows", finishPlatformRows), 2, 8);
            finishPlatformColumns = Clamp(MapI(map, "FinishPlatformColumns", finishPlatformColumns), 3, 12);
            spawnAheadPercent = Math.Max(-15f, Math.Min(45f, MapF(map, "SpawnAheadPercent", spawnAheadPercent)));
            spawnHeightMeters = Math.Max(1f, Math.Min(35f, MapF(map, "SpawnHeightMeters", spawnHeightMeters)));
            spawnLateralSpreadMeters = Math.Max(0f, Math.Min(30f, MapF(map, "SpawnLateralSpreadMeters", spawnLateralSpreadMeters)));
            spawnDefaultSpeed = Math.Max(0f, Math.Min(80f, MapF(map, "SpawnDefaultSpeed", spawnDefaultSpeed)));
            // The interval cannot exceed FinishHoldDurationMs.
            spawnDefaultIntervalMs = Clamp(MapI(map, "SpawnDefaultIntervalMs", spawnDefaultIntervalMs), 0, FinishHoldDurationMs);
            spawnDefaultDirection = MapS(map, "SpawnDefaultDirection", spawnDefaultDirection);
            spawnFollowPlayer = MapB(map, "SpawnFollowPlayer", spawnFollowPlayer);
            spawnRatePerSecond = Math.Max(0.1f, Math.Min(120f, MapF(map, "SpawnRatePerSecond", spawnRatePerSecond)));
            spawnBurstSize = Clamp(MapI(map, "SpawnBurstSize", spawnBurstSize), 1, 100);
            spawnFrameBudget = Clamp(MapI(map, "SpawnFrameBudget", spawnFrameBudget), 1, 100);
            spawnSpeedVariance = Math.Max(0f, Math.Min(80f, MapF(map, "SpawnSpeedVariance", spawnSpeedVariance)));
            spawnLateralVelocityVariance = Math.Max(0f, Math.Min(40f, MapF(map, "SpawnLateralVelocityVariance", spawnLateralVelocityVariance)));
            spawnVerticalVelocityVariance = Math.Max(0f, Math.Min(40f, MapF(map, "SpawnVerticalVelocityVariance", spawnVerticalVelocityVariance)));
            spawnOrientation = MapS(map, "SpawnOrientation", spawnOrientation);
            spawnYawDegrees = MapF(map, "SpawnYawDegrees", spawnYawDegrees);
            spawnPitchDegrees = MapF(map, "SpawnPitchDegrees", spawnPitchDegrees);
            spawnAngleVarianceDegrees = MapF(map, "SpawnAngleVarianceDegrees", spawnAngleVarianceDegrees);
            spawnLongitudinalJitterMeters = MapF(map, "SpawnLongitudinalJitterMeters", spawnLongitudinalJitterMeters);
            spawnLateralJitterMeters = MapF(map, "SpawnLateralJitterMeters", spawnLateralJitterMeters);
            spawnGhostDurationMs = Clamp(MapI(map, "SpawnGhostDurationMs", spawnGhostDurationMs), 0, 30000);
            spawnGhostAlpha = Clamp(MapI(map, "SpawnGhostAlpha", spawnGhostAlpha), 60, 255);
            spawnGhostReleaseOnRamp = MapB(map, "SpawnGhostReleaseOnRamp", spawnGhostReleaseOnRamp);
            // The obstacle list is rebuilt from scratch. A preset without ObstacleCount defaults
            // to 0 and leaves the list empty.
            rampObstacles.Clear();
            int obstacleCount = Clamp(MapI(map, "ObstacleCount", 0), 0, 48);
            // Each ObstacleN value is pipe-separated. At least 14 fields are required, and a 15th
            // optional field gives MoveAxis, which defaults to "up". Numbers are parsed with the
            // invariant culture, so "0.5" means one half whatever the system locale. A shorter
            // entry, or one whose field fails to parse, drops only that obstacle and the loop goes
            // on.
            for (int i = 0; i < obstacleCount; i++) { string[] parts = MapS(map, "Obstacle" + i, "").Split('|'); if (parts.Length < 14) continue; try { RampObstacle obstacle = new RampObstacle(); obstacle.Id = parts[0]; obstacle.Name = parts[1]; obstacle.Model = parts[2]; obstacle.Kind = parts[3]; obstacle.Progress = float.Parse(parts[4], CultureInfo.InvariantCulture); obstacle.Lateral = float.Parse(parts[5], CultureInfo.InvariantCulture); obstacle.Height = float.Parse(parts[6], CultureInfo.InvariantCulture); obstacle.Pitch = float.Parse(parts[7], CultureInfo.InvariantCulture); obstacle.Yaw = float.Parse(parts[8], CultureInfo.InvariantCulture); obstacle.Roll = float.Parse(parts[9], CultureInfo.InvariantCulture); obstacle.Moving = bool.Parse(parts[10]); obstacle.MoveDistance = float.Parse(parts[11], CultureInfo.InvariantCulture); obstacle.MovePeriod = int.Parse(parts[12], CultureInfo.InvariantCulture); obstacle.Enabled = bool.Parse(parts[13]); obstacle.MoveAxis = parts.Length > 14 ? parts[14] : "up"; NormalizeObstacle(obstacle); rampObstacles.Add(obstacle); } catch { } }
            // The selection goes back to the first obstacle because the old index may be beyond
            // the new list.
            selectedObstacleIndex = 0;
            ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false);
            // The loaded values are written back as the runtime config, and the menu is then
            // marked clean because memory and file now agree.
            RequestRuntimeSave("preset-loaded");
            menuDirty = false;
            // The rebuild only happens when ramp mode is on; otherwise the new values wait for the
            // next build.
            if (rampModeEnabled) { RebuildRamp(false); }
            QueueNotification("~g~GarriBex:~w~ " + Tr("MAP ", "MAPA ", "MAPA ", "CARTE ") + (slot + 1) + Tr(" loaded.", " carregado.", " cargado.", " chargée."));
        } catch (Exception error) {
            // Fields assigned before the failing step keep their new values, so a failed load can
            // leave settings partly applied.
            QueueNotification("~r~GarriBex:~w~ " + Tr("error loading preset: ", "erro carregando preset: ", "error cargando preset: ", "erreur de chargement du preset : ") + SafeMessage(error.Message));
        }
    }

    private void DeleteGameMapPreset(int slot) {
        try {
            slot = Clamp(slot, 0, 2);
            string path = GameMapPresetPath(slot);
            if (File.Exists(path)) { File.Delete(path); }
            // The .bak file is removed as well, and each delete is guarded by an existence check
            // so a missing file is not an error.
            if (File.Exists(path + ".bak")) { File.Delete(path + ".bak"); }
            QueueNotification("~y~GarriBex:~w~ " + Tr("MAP ", "MAPA ", "MAPA ", "CARTE ") + (slot + 1) + Tr(" removed.", " removido.", " eliminado.", " supprimée."));
        } catch (Exception error) {
            QueueNotification("~r~GarriBex:~w~ " + Tr("could not delete: ", "não foi possível excluir: ", "no se pudo eliminar: ", "suppression impossible : ") + SafeMessage(error.Message));
        }
    }

    /// <summary>
    /// The config lines are built on the calling thread, so the saved content is a copy of the
    /// state at request time and not at write time.
    /// </summary>
    private void RequestRuntimeSave(string reason) {
        try {
            string[] lines = BuildRuntimeConfigLines();
            // Each request gets a generation number that increases, taken atomically, so
            // generations stay distinct even across threads.
            int generation = Interlocked.Increment(ref saveGeneration);
            lock (runtimeSaveLock) {
                // Only one request is ever pending. A newer request overwrites an untaken older
                // one, so quick changes in a row produce a single write of the latest state. A
                // null reason is stored as "runtime". The config and backup paths are captured
                // here with the lines.
                pendingRuntimeSave = new SaveRequest(lines, reason ?? "runtime", generation, runtimeConfigPath, runtimeConfigBackupPath);
            }
            // The signal is set after the lock is released, so the woken consumer can take the
            // request at once.
            saveSignal.Set();
        } catch (Exception error) {
            QueueNotification("~r~GarriBex:~w~ " + Tr("could not prepare save: ", "não foi possível preparar o salvamento: ", "no se pudo preparar el guardado: ", "impossible de préparer la sauvegarde : ") + SafeMessage(error.Message));
        }
    }

    /// <summary>
    /// Reading and clearing happen under the same lock, so each request is taken at most once. A
    /// false result means another taker got it first or nothing was queued.
    /// </summary>
    private bool TryTakePendingRuntimeSave(out SaveRequest req) {
        lock (runtimeSaveLock) {
            req = pendingRuntimeSave;
            pendingRuntimeSave = null;
            return req != null;
        }
    }

    /// <summary>
    /// This only looks at the pending request; it does not take it.
    /// </summary>
    private bool HasPendingRuntimeSave() {
        lock (runtimeSaveLock) { return pendingRuntimeSave != null; }
    }

    /// <summary>
    /// Only these three reasons, in any letter case, ask for a notice when the save finishes. The
    /// "preset-loaded" save queued by a map load is not among them.
    /// </summary>
    private bool ShouldNotifySaveCompletion(string reason) {
        return string.Equals(reason, "F11", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "studio", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "language", StringComparison.OrdinalIgnoreCase);
    }
}
