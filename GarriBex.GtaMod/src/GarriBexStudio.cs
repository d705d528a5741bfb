/*
 * Turns the current menu selection into an action and saves map presets. ActivateCategoryItem
 * reads the selected category and item, sends category 0 to the mode selector, and sends
 * everything else to the automatic menu handler unless KOTH is the active mode. In KOTH mode it
 * runs the matching action, and any selection without its own branch calls ChangeCategoryItem(1).
 * A map preset is one of three slot files under runtimeConfigDirectory; saving turns the current
 * fields into lines, adds them to saveQueue and sets saveSignal instead of writing the file during
 * this call. The MapS/MapI/MapF/MapB helpers read typed values from a parsed key/value dictionary,
 * falling back to a default.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Linq;

public partial class GarriBex : Script {
    /// <summary>
    /// Runs the action for the highlighted menu row; menuCategoryIndex picks the page and menuIndex
    /// the row on it.
    /// </summary>
    void ActivateCategoryItem() {
        int category = menuCategoryIndex;
        int item = menuIndex;
        if (category == 0) {
            ActivateModeSelectorItem(item);
            return;
        }
        // Category 0 has already returned above, so category 0 below is reached only when KOTH
        // remaps category 15 to it. For example, KOTH with category 15 and item 1 runs the item 1
        // branch of category 0. Outside KOTH the original category goes to
        // ActivateAutomaticMenuItem.
        if (activeMode == MODE_KOTH && category == 15) category = 0;
        else if (activeMode != MODE_KOTH) { ActivateAutomaticMenuItem(category, item); return; }
        if (category == 0) {
            if (item == 0) {
                // Item 0 toggles ramp mode with false as the second argument, while item 1 passes
                // true when it turns the mode on.
                SetRampMode(!rampModeEnabled, false);
            } else if (item == 1) {
                // The first press turns ramp mode on; once it is on, the same row starts the game.
                if (!rampModeEnabled) SetRampMode(true, true);
                else StartGame();
            } else if (item == 2) {
                // Respawning needs a built ramp, so nothing happens while ramp mode is off or
                // rampProps is empty.
                if (rampModeEnabled && rampProps.Count > 0) RespawnStart();
            } else if (item == 3) {
                // Pause only flips between RUNNING and PAUSED; any other state, such as PREPARING
                // set by RebuildRamp, is left unchanged.
                if (state == "RUNNING") state = "PAUSED";
                else if (state == "PAUSED") state = "RUNNING";
            } else if (item == 4) {
                ApplyPreset(rampPresetIndex + 1);
            } else if (item == 5) {
                // The menu state is saved with the "F11" tag, and menuDirty is cleared because the
                // pending changes now belong to a save request.
                RequestRuntimeSave("F11");
                menuDirty = false;
                QueueNotification("~g~GarriBex:~w~ " + Tr("settings saved.", "configuração salva.", "configuración guardada.", "réglages enregistrés."));
            }
        } else if (category == 3 && item == 14) {
            AddObstacleFromMenu();
        } else if (category == 3 && item == 15) {
            RemoveObstacleFromMenu();
        } else if (category == 7 && item == 4) {
            ClearTracked();
            QueueNotification("~g~GarriBex:~w~ " + Tr("attacks/spawns cleared.", "ataques/spawns limpos.", "ataques/spawns limpiados.", "attaques/spawns nettoyés."));
        } else if (category == 7 && item == 5) {
            // Rebuilding is refused with a warning while ramp mode is off, so no ramp is built the
            // player did not enable.
            if (rampModeEnabled) RebuildRamp(false);
            else QueueNotification("~y~GarriBex:~w~ " + Tr("enable KOTH before rebuilding.", "ative o KOTH antes de recriar.", "activa KOTH antes de recrear.", "activez KOTH avant de reconstruire."));
        } else if (category == 7 && item == 6) {
            RequestRuntimeSave("F11");
            menuDirty = false;
            QueueNotification("~g~GarriBex:~w~ " + Tr("settings saved.", "configuração salva.", "configuración guardada.", "réglages enregistrés."));
        } else if (category == 9) {
            // Every category 9 action works on the currently selected animation shortcut; rows 0,
            // 2 and any other unlisted row step their value instead.
            AnimationShortcut shortcut = CurrentAnimationShortcut();
            // Each key-capture flag is set with the other cleared, so at most one capture is
            // pending at a time.
            if (item == 1) { shortcut.Enabled = !shortcut.Enabled; MarkMenuSettingChanged(); }
            else if (item == 3) { waitingAnimationKeyCapture = true; waitingCancelKeyCapture = false; QueueNotification("~b~GarriBex:~w~ " + Tr("press the desired key now. ESC cancels.", "pressione agora a tecla desejada. ESC cancela.", "pulsa ahora la tecla deseada. ESC cancela.", "appuyez maintenant sur la touche souhaitée. ESC annule.")); }
            else if (item == 4) { if (PlayAnimationPreset(shortcut.Preset)) activeAnimationKey = shortcut.Key; }
            else if (item == 5) StopPlayerAnimation();
            else if (item == 6) { waitingCancelKeyCapture = true; waitingAnimationKeyCapture = false; QueueNotification("~b~GarriBex:~w~ " + Tr("press the global cancel key. ESC cancels.", "pressione a tecla global de cancelar. ESC cancela.", "pulsa la tecla global de cancelar. ESC cancela.", "appuyez sur la touche globale d’annulation. ESC annule.")); }
            else ChangeCategoryItem(1);
        } else if (category == 10) {
            // Save, load and delete act on selectedGameMapPresetSlot; the other rows step the slot
            // or other values through ChangeCategoryItem.
            if (item == 2) SaveGameMapPreset(selectedGameMapPresetSlot);
            else if (item == 3) LoadGameMapPreset(selectedGameMapPresetSlot);
            else if (item == 4) DeleteGameMapPreset(selectedGameMapPresetSlot);
            else ChangeCategoryItem(1);
        } else if (category == 12) {
            if (item == 0) ChangeCategoryItem(1);
            else { RequestRuntimeSave("language"); menuDirty = false; QueueNotification("~g~GarriBex:~w~ " + Tr("language saved.", "idioma salvo.", "idioma guardado.", "langue enregistrée.")); }
        } else if (category == 13) {
            // A new dictionary is built for each activation, so a key set for one score action
            // never carries over to the next.
            var extra = new Dictionary<string, object>();
            if (item == 0 || item == 1 || item == 2) ChangeCategoryItem(1);
            else if (item == 3) { extra["winsDelta"] = 1; ApplyScoreAction("score.adjust", extra); }
            else if (item == 4) { extra["lossesDelta"] = 1; ApplyScoreAction("score.adjust", extra); }
            else if (item == 5) ApplyScoreAction("score.reset", extra);
            else if (item == 6) { extra["target"] = 10; ApplyScoreAction("score.target", extra); }
            else if (item == 7) ApplyScoreAction("score.resetAll", extra);
        } else if (category == 14) {
            // Without the premium entitlement every skins row only shows the notice and returns;
            // with it, rows other than 0, 2 and 3 do nothing.
            if (!premiumSkinsEntitled) { QueueNotification("~y~Premium/Plus:~w~ GarriBex Skins bloqueado para esta conta."); return; }
            if (item == 0) ChangeCategoryItem(1);
            else if (item == 2) ApplySelectedCustomSkin();
            else if (item == 3) RestoreCustomSkin();
        } else ChangeCategoryItem(1);
    }

    /// <summary>
    /// After the reload, an enabled ramp is rebuilt without auto-start; otherwise the player is
    /// told that F5 turns KOTH on.
    /// </summary>
    void ReloadConfigAndRebuild() { LoadConfig(); if (rampModeEnabled) RebuildRamp(false); else QueueNotification("~g~GarriBex:~w~ " + Tr("settings reloaded. F5 enables KOTH.", "configuração recarregada. F5 ativa o KOTH.", "configuración recargada. F5 activa KOTH.", "réglages rechargés. F5 active KOTH.")); }
    /// <summary>
    /// Run-state cleanup happens first: the anchor is released, tracked entities and effects are
    /// removed, and progress, phase and finish timers are reset. Then rampBuilding is set with
    /// buildIndex 0 and state PREPARING, and start is stored in startAfterBuild for whatever step
    /// finishes the build.
    /// </summary>
    void RebuildRamp(bool start) { ReleaseLiveTuneAnchor(); liveRampUpdate = false; ClearTracked(); RestoreAndClearEffects(); ClearPodiumPeds(); lastCheckpoint = 0; progress = 0f; currentRuntimePhase = -1; finishHoldStartedAt = 0; finishCountdownLastSecond = -1; victoryOverlayUntil = 0; victoryFxUntil = 0; startAfterBuild = start; rampBuilding = true; buildIndex = 0; state = "PREPARING"; }

    /// <summary>
    /// Slots are 0-based internally and clamped to 0..2, while file names are 1-based: slot 0 maps
    /// to GarriBex.map1.ini and an out-of-range 7 maps to map3.
    /// </summary>
    string GameMapPresetPath(int slot) {
        slot = Clamp(slot, 0, 2);
        // Invariant culture keeps the slot digit in the file name the same on every system locale.
        return Path.Combine(runtimeConfigDirectory, "GarriBex.map" + (slot + 1).ToString(CultureInfo.InvariantCulture) + ".ini");
    }

    bool GameMapPresetExists(int slot) {
        // Any exception while building the path or checking the file counts as "no preset".
        try { return File.Exists(GameMapPresetPath(slot)); } catch { return false; }
    }

    /// <summary>
    /// The stored value is returned even when it is empty; d is used only for a null dictionary or
    /// a missing key.
    /// </summary>
    string MapS(Dictionary<string, string> m, string k, string d) { string v; return m != null && m.TryGetValue(k, out v) ? v : d; }
    /// <summary>
    /// A missing key gives "", which fails to parse and so returns d; text that is not a whole
    /// number, such as "12.5", also returns d.
    /// </summary>
    int MapI(Dictionary<string, string> m, string k, int d) { int v; return int.TryParse(MapS(m, k, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }
    /// <summary>
    /// Invariant culture means "1.5" parses on every locale, while "1,5" fails and returns d.
    /// </summary>
    float MapF(Dictionary<string, string> m, string k, float d) { float v; return float.TryParse(MapS(m, k, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }
    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any letter case; values such as "1" or "yes"
    /// return d.
    /// </summary>
    bool MapB(Dictionary<string, string> m, string k, bool d) { bool v; return bool.TryParse(MapS(m, k, ""), out v) ? v : d; }

    /// <summary>
    /// The lines start with two "#" header lines, followed by one key per setting written through
    /// AddCfg; LayoutVersion is always written as 18.
    /// </summary>
    string[] BuildMapPresetLines() {
        List<string> lines = new List<string>();
        lines.Add("# GarriBex Studio v5.4.9 map preset");
        // The "O" round-trip format records the UTC save time with full precision, independent of
        // locale.
        lines.Add("# savedUtc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        AddCfg(lines, "LayoutVersion", 18);
        AddCfg(lines, "RampPresetIndex", rampPresetIndex);
        AddCfg(lines, "ObstaclePresetIndex", obstaclePresetIndex);
        AddCfg(lines, "GameplayMode", gameplayMode);
        AddCfg(lines, "CourseMode", courseMode);
        AddCfg(lines, "CoursePreset", coursePreset);
        AddCfg(lines, "PlayerVehicleModel", playerVehicleModel);
        AddCfg(lines, "PlayerAutoSeat", playerAutoSeat);
        AddCfg(lines, "OnFootPlayerModel", onFootPlayerModel);
        AddCfg(lines, "OnFootWeapon", onFootWeapon);
        AddCfg(lines, "OnFootWeaponAmmo", onFootWeaponAmmo);
        AddCfg(lines, "OnFootWeaponTint", onFootWeaponTint);
        AddCfg(lines, "OnFootWeaponMaxComponents", onFootWeaponMaxComponents);
        AddCfg(lines, "PlayerHealth", playerHealth);
        AddCfg(lines, "PlayerArmor", playerArmor);
        AddCfg(lines, "TrackCheckpointCount", trackCheckpointCount);
        AddCfg(lines, "TrackGuardRails", trackGuardRails);
        AddCfg(lines, "VehicleTrackProfile", vehicleTrackProfile);
        AddCfg(lines, "VehicleTrackWaveAmplitudeMeters", vehicleTrackWaveAmplitudeMeters);
        AddCfg(lines, "VehicleTrackWaveLengthMeters", vehicleTrackWaveLengthMeters);
        AddCfg(lines, "VehicleTrackDetailLevel", vehicleTrackDetailLevel);
        AddCfg(lines, "VehicleTrackObstacleDensity", vehicleTrackObstacleDensity);
        AddCfg(lines, "VehicleTrackGapCount", vehicleTrackGapCount);
        AddCfg(lines, "VehicleTrackGapStartPercent", vehicleTrackGapStartPercent);
        AddCfg(lines, "VehicleTrackGapSpacingPercent", vehicleTrackGapSpacingPercent);
        AddCfg(lines, "VehicleTrackGapLengthMeters", vehicleTrackGapLengthMeters);
        // The vehicle track slots and, further down, the track phases are each packed into a
        // single value by their serializers.
        AddCfg(lines, "VehicleTrackSlots", SerializeVehicleTrackSlots());
        AddCfg(lines, "PhaseModeEnabled", phaseModeEnabled);
        AddCfg(lines, "LoopPhases", loopPhases);
        AddCfg(lines, "ActivePhaseIndex", activePhaseIndex);
        AddCfg(lines, "TrackPhases", SerializeTrackPhases());
        AddCfg(lines, "DynamicWaveEnabled", dynamicWaveEnabled);
        AddCfg(lines, "DynamicWaveAmplitudeMeters", dynamicWaveAmplitudeMeters);
        AddCfg(lines, "DynamicWaveSpeed", dynamicWaveSpeed);
        AddCfg(lines, "DynamicWaveCount", dynamicWaveCount);
        AddCfg(lines, "DynamicWaveIntervalMs", dynamicWaveIntervalMs);
        AddCfg(lines, "HealthWatchdogIntervalMs", healthWatchdogIntervalMs);
        AddCfg(lines, "RampEntityBudget", rampEntityBudget);
        // The rampBase vector is split into three separate X, Y and Z keys.
        AddCfg(lines, "RampBaseX", rampBase.X);
        AddCfg(lines, "RampBaseY", rampBase.Y);
        AddCfg(lines, "RampBaseZ", rampBase.Z);
        AddCfg(lines, "RampHeading", rampHeading);
        AddCfg(lines, "RampLengthMeters", rampLengthMeters);
        AddCfg(lines, "RampAngleDegrees", rampAngleDegrees);
        AddCfg(lines, "FloorColumns", floorColumns);
        AddCfg(lines, "ContainerModel", containerModel);
        AddCfg(lines, "ContainerModelSecondary", containerModelSecondary);
        AddCfg(lines, "ContainerColorMode", containerColorMode);
        AddCfg(lines, "ContainerLengthMeters", containerLengthMeters);
        AddCfg(lines, "ContainerWidthMeters", containerWidthMeters);
        AddCfg(lines, "ContainerHeightMeters", containerHeightMeters);
        AddCfg(lines, "SeamOverlapMeters", seamOverlapMeters);
        AddCfg(lines, "LaneGapMeters", laneGapMeters);
        AddCfg(lines, "WallEmbedMeters", wallEmbedMeters);
        AddCfg(lines, "SideWallRows", sideWallRows);
        AddCfg(lines, "SideWallLeanDegrees", sideWallLeanDegrees);
        AddCfg(lines, "StartPlatformRows", startPlatformRows);
        AddCfg(lines, "StartPlatformAngleDegrees", startPlatformAngleDegrees);
        AddCfg(lines, "StartRampModel", startRampModel);
        AddCfg(lines, "StartRampColumns", startRampColumns);
        AddCfg(lines, "StartRampRows", startRampRows);
        AddCfg(lines, "StartSideGuardsEnabled", startSideGuardsEnabled);
        AddCfg(lines, "StartSideGuardModel", startSideGuardModel);
        AddCfg(lines, "StartProtectionAngleDegrees", startProtectionAngleDegrees);
        AddCfg(lines, "StartTransitionOverlapMeters", startTransitionOverlapMeters);
        AddCfg(lines, "FinishTransitionOverlapMeters", finishTransitionOverlapMeters);
        AddCfg(lines, "FinishPlatformRows", finishPlatformRows);
        AddCfg(lines, "FinishPlatformColumns", finishPlatformColumns);
        AddCfg(lines, "SpawnAheadPercent", spawnAheadPercent);
        AddCfg(lines, "SpawnHeightMeters", spawnHeightMeters);
        AddCfg(lines, "SpawnLateralSpreadMeters", spawnLateralSpreadMeters);
        AddCfg(lines, "SpawnDefaultSpeed", spawnDefaultSpeed);
        AddCfg(lines, "SpawnDefaultIntervalMs", spawnDefaultIntervalMs);
        AddCfg(lines, "SpawnDefaultDirection", spawnDefaultDirection);
        AddCfg(lines, "SpawnFollowPlayer", spawnFollowPlayer);
        AddCfg(lines, "SpawnRatePerSecond", spawnRatePerSecond);
        AddCfg(lines, "SpawnBurstSize", spawnBurstSize);
        AddCfg(lines, "SpawnFrameBudget", spawnFrameBudget);
        AddCfg(lines, "SpawnSpeedVariance", spawnSpeedVariance);
        AddCfg(lines, "SpawnLateralVelocityVariance", spawnLateralVelocityVariance);
        AddCfg(lines, "SpawnVerticalVelocityVariance", spawnVerticalVelocityVariance);
        AddCfg(lines, "SpawnOrientation", spawnOrientation);
        AddCfg(lines, "SpawnYawDegrees", spawnYawDegrees);
        AddCfg(lines, "SpawnPitchDegrees", spawnPitchDegrees);
        AddCfg(lines, "SpawnAngleVarianceDegrees", spawnAngleVarianceDegrees);
        AddCfg(lines, "SpawnLongitudinalJitterMeters", spawnLongitudinalJitterMeters);
        AddCfg(lines, "SpawnLateralJitterMeters", spawnLateralJitterMeters);
        AddCfg(lines, "SpawnGhostDurationMs", spawnGhostDurationMs);
        AddCfg(lines, "SpawnGhostAlpha", spawnGhostAlpha);
        AddCfg(lines, "SpawnGhostReleaseOnRamp", spawnGhostReleaseOnRamp);
        // ObstacleCount is written before the indexed entries, so two obstacles produce
        // ObstacleCount, Obstacle0 and Obstacle1, and a reader can loop from 0 to the count.
        AddCfg(lines, "ObstacleCount", rampObstacles.Count);
        for (int i = 0; i < rampObstacles.Count; i++) AddCfg(lines, "Obstacle" + i.ToString(), SerializeObstacle(rampObstacles[i]));
        return lines.ToArray();
    }

    void SaveGameMapPreset(int slot) {
        // Any exception while building the lines or queueing the request becomes a red
        // notification carrying SafeMessage of the error.
        try {
            // The slot is clamped here as well because the label uses slot + 1; a request for slot
            // 5 becomes 2, which gives "MAPA 3" and the map3 file.
            slot = Clamp(slot, 0, 2);
            string target = GameMapPresetPath(slot);
            // Interlocked gives each request its own generation number, increasing even if another
            // thread increments saveGeneration at the same time.
            int generation = Interlocked.Increment(ref saveGeneration);
            // The lines are built now, so the request captures the settings as they are at this
            // moment; the backup path is the target name plus ".bak".
            saveQueue.Enqueue(new SaveRequest(BuildMapPresetLines(), "MAPA " + (slot + 1).ToString(), generation, target, target + ".bak"));
            // saveSignal is set only after the request is in the queue, so anything woken by it
            // finds the request already there.
            saveSignal.Set();
            // The message says queued, not saved, because the write has not happened when this
            // line runs.
            QueueNotification("~g~GarriBex:~w~ " + Tr("MAP ", "MAPA ", "MAPA ", "CARTE ") + (slot + 1).ToString() + Tr(" queued for save.", " enviado para salvamento.", " enviado para guardar.", " mise en file pour sauvegarde."));
        } catch (Exception ex) { QueueNotification("~r~GarriBex:~w~ " + Tr("failed to save preset: ", "falha ao salvar preset: ", "error al guardar preset: ", "échec de sauvegarde du preset : ") + SafeMessage(ex.Message)); }
    }
}
