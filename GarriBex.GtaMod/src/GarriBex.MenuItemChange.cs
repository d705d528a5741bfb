/*
 * Applies one left or right step (delta) to the setting under the menu cursor, which is identified
 * by the pair menuCategoryIndex and menuIndex. Outside KOTH mode the whole request goes to
 * ChangeAutomaticMenuItem. In KOTH mode a chain of category branches adjusts fields by per-setting
 * steps and clamps, cycles lists, or flips flags. Each branch then picks one follow-up:
 * ApplyMenuGeometryChange to rebuild the course, MarkMenuSettingChanged to record an edit,
 * RequestRuntimeSave for the score, or nothing. Some branches also push the new value straight
 * into the game through native calls or player-preparation helpers.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// delta is the signed step from the menu. Numeric items multiply it by a per-setting increment
    /// and clamp the result. Toggles ignore its sign and flip on any call. Lists are indexed with
    /// (index + delta + count) % count, which wraps both ways while delta is no larger than count;
    /// for example index 0, delta -1 and count 4 give 3.
    /// </summary>
    private void ChangeCategoryItem(int delta)
    {
        int category = menuCategoryIndex;
        int item = menuIndex;
        // Only the geometry items of categories 1 to 3 set this flag. It is checked once at the
        // bottom so those branches share a single rebuild.
        bool geometryChanged = false;
        // Category 0 is never edited directly. In KOTH mode its branch is reached only through
        // category 15, which is remapped below.
        if (category == 0)
        {
            return;
        }

        // In KOTH mode, category 15 reuses the category 0 item layout. Outside KOTH mode, every
        // category goes to the automatic handler and this method does nothing more.
        if (activeMode == MODE_KOTH && category == 15)
        {
            category = 0;
        }
        else if (activeMode != MODE_KOTH) { ChangeAutomaticMenuItem(category, item, delta); return; }

        if (category == 0)
        {
            // Item 0 picks the ramp mode by the sign of delta: a negative delta passes false, and
            // zero or positive passes true.
            if (item == 0)
            {
                if (delta < 0)
                {
                    SetRampMode(false, false);
                }
                else
                {
                    SetRampMode(true, false);
                }
            }
            else if (item == 3)
            {
                // Flips only between RUNNING and PAUSED; any other state string is left as it is.
                if (state == "RUNNING")
                {
                    state = "PAUSED";
                }
                else if (state == "PAUSED")
                {
                    state = "RUNNING";
                }
            }
            else if (item == 4)
            {
                ApplyPreset(rampPresetIndex + delta);
            }
        }
        else if (category == 1)
        {
            // Ramp shape items. Length moves 50 m within 120..3000 (2980 + 50 clamps to 3000).
            // Angle moves 0.5 degrees within 1..60, and heading moves 2 degrees through
            // NormalizeHeading. Seam overlap moves 0.002 m within 0.01..0.1, and lane gap 0.001 m
            // within 0..0.03; setting the gap also zeroes laneOverlapMeters. Changing floor
            // columns (3..10) limits stunt width to min(6, floorColumns) and raises finish columns
            // to at least floorColumns + 2, so 9 floor columns force 11. Items 0 and 5 to 7 use
            // helpers and leave the flag false.
            if (item == 0) ApplyPreset(rampPresetIndex + delta); else if (item == 1) { rampLengthMeters = Math.Max(120f, Math.Min(3000f, rampLengthMeters + delta * 50f)); geometryChanged = true; } else if (item == 2) { rampAngleDegrees = Math.Max(1f, Math.Min(60f, rampAngleDegrees + delta * 0.5f)); geometryChanged = true; } else if (item == 3) { floorColumns = Clamp(floorColumns + delta, 3, 10); stuntRampWidthColumns = Clamp(stuntRampWidthColumns, 1, Math.Min(6, floorColumns)); finishPlatformColumns = Math.Max(finishPlatformColumns, floorColumns + 2); geometryChanged = true; } else if (item == 4) { rampHeading = NormalizeHeading(rampHeading + delta * 2f); geometryChanged = true; } else if (item == 5) CycleContainer(delta); else if (item == 6) CycleColorMode(delta);  else if (item == 7) CycleSecondaryContainer(delta);  else if (item == 8) { sideWallRows = Clamp(sideWallRows + delta, 1, 5); geometryChanged = true; } else if (item == 9) { sideWallLeanDegrees = Math.Max(0, Math.Min(70, sideWallLeanDegrees + delta)); geometryChanged = true; } else if (item == 10) { seamOverlapMeters = Math.Max(0.01f, Math.Min(0.1f, seamOverlapMeters + delta * 0.002f)); geometryChanged = true; } else if (item == 11) { laneGapMeters = Math.Max(0f, Math.Min(0.03f, laneGapMeters + delta * 0.001f)); laneOverlapMeters = 0f; geometryChanged = true; }
        }
        else if (category == 2)
        {
            // Start and finish platform items; each numeric edit flags a rebuild. Start ramp
            // columns are capped at min(5, floorColumns), so 3 floor columns give a cap of 3.
            // Finish columns range from max(3, floorColumns) to 12. Transition overlaps move 0.02
            // m, within 0.04..0.45 at the start and 0.06..0.55 at the finish. Items 2 and 6 cycle
            // models through helpers without flagging a rebuild here.
            if (item == 0) { startPlatformRows = Clamp(startPlatformRows + delta, 1, 4); geometryChanged = true; }
            else if (item == 1) { startPlatformAngleDegrees = Math.Max(0f, Math.Min(25f, startPlatformAngleDegrees + delta)); geometryChanged = true; }
            else if (item == 2) CycleRampProp(ref startRampModel, delta);
            else if (item == 3) { startRampColumns = Clamp(startRampColumns + delta, 1, Math.Min(5, floorColumns)); geometryChanged = true; }
            else if (item == 4) { startRampRows = Clamp(startRampRows + delta, 1, 3); geometryChanged = true; }
            else if (item == 5) { startSideGuardsEnabled = !startSideGuardsEnabled; geometryChanged = true; }
            else if (item == 6) CycleStartGuardModel(delta);
            else if (item == 7) { startProtectionAngleDegrees = Math.Max(5f, Math.Min(60f, startProtectionAngleDegrees + delta)); geometryChanged = true; }
            else if (item == 8) { startTransitionOverlapMeters = Math.Max(0.04f, Math.Min(0.45f, startTransitionOverlapMeters + delta * 0.02f)); geometryChanged = true; }
            else if (item == 9) { finishPlatformRows = Clamp(finishPlatformRows + delta, 2, 8); geometryChanged = true; }
            else if (item == 10) { finishPlatformColumns = Clamp(finishPlatformColumns + delta, Math.Max(3, floorColumns), 12); geometryChanged = true; }
            else if (item == 11) { finishTransitionOverlapMeters = Math.Max(0.06f, Math.Min(0.55f, finishTransitionOverlapMeters + delta * 0.02f)); geometryChanged = true; }
        }
        else if (category == 3)
        {
            // Can be null when no obstacle is current. Every item that edits its fields checks for
            // that first, so those items do nothing without a selection.
            RampObstacle selected = CurrentObstacle();
            if (item == 0) ApplyObstaclePreset(obstaclePresetIndex + delta, true);
            else if (item == 1) { if (rampObstacles.Count > 0) selectedObstacleIndex = (selectedObstacleIndex + delta + rampObstacles.Count) % rampObstacles.Count; }
            else if (item == 2 && selected != null) { selected.Enabled = !selected.Enabled; geometryChanged = true; }
            else if (item == 3) CycleObstacleKind(delta);
            else if (item == 4 && selected != null) { selected.Progress = Math.Max(1f, Math.Min(99f, selected.Progress + delta)); geometryChanged = true; }
            else if (item == 5 && selected != null) { selected.Lateral = Math.Max(-100f, Math.Min(100f, selected.Lateral + delta * 5f)); geometryChanged = true; }
            else if (item == 6 && selected != null) { selected.Height = Math.Max(-2f, Math.Min(8f, selected.Height + delta * 0.1f)); geometryChanged = true; }
            else if (item == 7 && selected != null) { selected.Pitch = Math.Max(-180f, Math.Min(180f, selected.Pitch + delta * 2f)); geometryChanged = true; }
            else if (item == 8 && selected != null) { selected.Yaw = Math.Max(-180f, Math.Min(180f, selected.Yaw + delta * 5f)); geometryChanged = true; }
            else if (item == 9 && selected != null) { selected.Roll = Math.Max(-180f, Math.Min(180f, selected.Roll + delta * 5f)); geometryChanged = true; }
            else if (item == 10 && selected != null) { selected.Moving = !selected.Moving; geometryChanged = true; }
            else if (item == 11) CycleObstacleMoveAxis(delta);
            else if (item == 12 && selected != null) { selected.MoveDistance = Math.Max(0.1f, Math.Min(20f, selected.MoveDistance + delta * 0.2f)); geometryChanged = true; }
            else if (item == 13 && selected != null) { selected.MovePeriod = Clamp(selected.MovePeriod + delta * 100, 500, 15000); geometryChanged = true; }
        }
        else if (category == 4)
        {
            // Spawn items set fields directly and request no geometry rebuild in this method; the
            // branch ends at MarkMenuSettingChanged below.
            if (item == 0) spawnAheadPercent = Math.Max(-15f, Math.Min(45f, spawnAheadPercent + delta));
            else if (item == 1) spawnHeightMeters = Math.Max(1f, Math.Min(35f, spawnHeightMeters + delta * 0.5f));
            else if (item == 2) spawnLateralSpreadMeters = Math.Max(0f, Math.Min(30f, spawnLateralSpreadMeters + delta * 0.2f));
            else if (item == 3) spawnDefaultSpeed = Math.Max(0f, Math.Min(80f, spawnDefaultSpeed + delta * 2f));
            else if (item == 4) { spawnRatePerSecond = Math.Max(0.1f, Math.Min(120f, spawnRatePerSecond + delta * 0.5f)); spawnDefaultIntervalMs = (int)Math.Round(1000f / spawnRatePerSecond); }
            else if (item == 5) spawnBurstSize = Clamp(spawnBurstSize + delta, 1, 100);
            else if (item == 6) spawnFrameBudget = Clamp(spawnFrameBudget + delta, 1, 100);
            else if (item == 7) { CycleSpawnDirection(delta); return; }
            else if (item == 8) spawnFollowPlayer = !spawnFollowPlayer;
            else if (item == 9) spawnSpeedVariance = Math.Max(0f, Math.Min(80f, spawnSpeedVariance + delta));
            else if (item == 10) spawnLateralVelocityVariance = Math.Max(0f, Math.Min(40f, spawnLateralVelocityVariance + delta * 0.5f));
            else if (item == 11) spawnVerticalVelocityVariance = Math.Max(0f, Math.Min(40f, spawnVerticalVelocityVariance + delta * 0.5f));
            else if (item == 12) { CycleSpawnOrientation(delta); return; }
            else if (item == 13) spawnYawDegrees = Math.Max(-180f, Math.Min(180f, spawnYawDegrees + delta * 5f));
            else if (item == 14) spawnPitchDegrees = Math.Max(-180f, Math.Min(180f, spawnPitchDegrees + delta * 5f));
            else if (item == 15) spawnAngleVarianceDegrees = Math.Max(0f, Math.Min(180f, spawnAngleVarianceDegrees + delta * 5f));
            else if (item == 16) spawnLongitudinalJitterMeters = Math.Max(0f, Math.Min(30f, spawnLongitudinalJitterMeters + delta * 0.5f));
            else if (item == 17) spawnLateralJitterMeters = Math.Max(0f, Math.Min(30f, spawnLateralJitterMeters + delta * 0.5f));
            else if (item == 18) spawnGhostDurationMs = Clamp(spawnGhostDurationMs + delta * 1000, 0, 30000);
            else if (item == 19) spawnGhostAlpha = Clamp(spawnGhostAlpha + delta * 10, 60, 255);
            else if (item == 20) spawnGhostReleaseOnRamp = !spawnGhostReleaseOnRamp;
            else if (item == 21) return;
            // Reached by every category 4 item that did not return, including item numbers not
            // listed above.
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 5)
        {
            // wins stays within 0..winTarget. Lowering winTarget also pulls wins down: wins of 7
            // with a target lowered to 5 becomes 5. Item 5 returns before anything below runs.
            if (item == 0) showHud = !showHud;
            else if (item == 1) showInteractionMessages = !showInteractionMessages;
            else if (item == 2) wins = Clamp(wins + delta, 0, winTarget);
            else if (item == 3) losses = Clamp(losses + delta, 0, 9999);
            else if (item == 4) { winTarget = Clamp(winTarget + delta, 1, 99); wins = Clamp(wins, 0, winTarget); }
            else if (item == 5) return;
            else if (item == 6) hudY = Math.Max(0.72f, Math.Min(0.93f, hudY + delta * 0.01f));
            else if (item == 7) notificationY = Math.Max(0.06f, Math.Min(0.92f, notificationY + delta * 0.01f));
            // Snaps the HUD horizontal position to one of two anchors on every edit in this
            // category: any value below 0.5 becomes 0.15, and anything else becomes 0.85.
            hudX = hudX < 0.5f ? 0.15f : 0.85f;
            // Copies the HUD and interaction-message flags and positions into their screen display
            // entries, when those entries exist. This keeps both views of the same setting in
            // step.
            ScreenDisplayConfig hudDisplay = DisplayConfig("hud");
            if (hudDisplay != null) { hudDisplay.Enabled = showHud; hudDisplay.X = hudX; hudDisplay.Y = hudY; }
            ScreenDisplayConfig notificationDisplay = DisplayConfig("interaction");
            if (notificationDisplay != null) { notificationDisplay.Enabled = showInteractionMessages; notificationDisplay.Y = notificationY; }
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 6)
        {
            // All gameplay items sit behind gameplayEntitled. Without it, a notification is queued
            // and nothing changes.
            if (!gameplayEntitled)
            {
                QueueNotification("~y~Gameplay requer permissão Premium. Modo a pé disponível no KOTH.");
                return;
            }
            // Fetched once, up front. Slot items 33 and 36 to 39 skip their edit when it is null,
            // and item 32 wraps the slot selection only on a non-empty list.
            VehicleTrackSlot trackSlot = CurrentVehicleTrackSlot();
            // Turning god mode, no-ragdoll or vehicle god mode off also undoes that game state at
            // once through a native call, with any exception swallowed. Turning them on only sets
            // the flag here.
            if (item == 0) keepParachute = !keepParachute;
            else if (item == 1) { godMode = !godMode; if (!godMode) { try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false); } catch { } } }
            else if (item == 2) { noRagdoll = !noRagdoll; if (!noRagdoll) { try { Function.Call(Hash.SET_PED_CAN_RAGDOLL, Game.Player.Character.Handle, true); } catch { } } }
            else if (item == 3) { permanentSuperJump = !permanentSuperJump; }
            else if (item == 4) { runSpeedMultiplier = Math.Max(0.2f, Math.Min(1.49f, runSpeedMultiplier + delta * 0.05f)); ApplyRunSpeed(); }
            else if (item == 5) { vehicleGodMode = !vehicleGodMode; if (!vehicleGodMode) { try { Vehicle v = Game.Player.Character.CurrentVehicle; if (v != null) Function.Call(Hash.SET_ENTITY_INVINCIBLE, v.Handle, false); } catch { } } }
            else if (item == 6) autoRespawn = !autoRespawn;
            else if (item == 7) fallRecoveryHeightMeters = Math.Max(8f, Math.Min(100f, fallRecoveryHeightMeters + delta * 2f));
            else if (item == 8) resetToStartOnFall = !resetToStartOnFall;
            else if (item == 9) { gameplayMode = CycleStringValue(gameplayMode, delta, new[] { "vehicle", "onfoot" }); PrepareKothPlayer(); ApplyMenuGeometryChange(); return; }
            else if (item == 10) { courseMode = CycleStringValue(courseMode, delta, new[] { "track", "ramp" }); ApplyMenuGeometryChange(); return; }
            else if (item == 11) { coursePreset = CycleStringValue(coursePreset, delta, new[] { "sprint", "circuit", "mega-ramp", "obstacle" }); ApplyKothCoursePreset(); return; }
            else if (item == 12) { playerVehicleModel = CycleStringValue(playerVehicleModel, delta, new[] { "sultan", "zentorno", "kuruma", "elegy", "buffalo", "granger" }); RemoveKothOwnedVehicle(); PrepareKothPlayer(); }
            else if (item == 13) playerAutoSeat = !playerAutoSeat;
            else if (item == 14) { onFootWeapon = CycleStringValue(onFootWeapon, delta, new[] { "WEAPON_PISTOL", "WEAPON_SMG", "WEAPON_CARBINERIFLE", "WEAPON_PUMPSHOTGUN", "WEAPON_SNIPERRIFLE" }); PrepareKothPlayer(); }
            else if (item == 15) { playerHealth = Clamp(playerHealth + delta * 25, 100, 2000); PrepareKothPlayer(); }
            else if (item == 16) { playerArmor = Clamp(playerArmor + delta * 5, 0, 1000); PrepareKothPlayer(); }
            else if (item == 17) trackCheckpointCount = Clamp(trackCheckpointCount + delta, 2, 40);
            else if (item == 18) { trackGuardRails = !trackGuardRails; ApplyMenuGeometryChange(); return; }
            else if (item == 19) { vehicleTrackProfile = CycleStringValue(vehicleTrackProfile, delta, new[] { "wave", "speed", "technical" }); ApplyMenuGeometryChange(); return; }
            else if (item == 20) { vehicleTrackWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, vehicleTrackWaveAmplitudeMeters + delta * 0.2f)); ApplyMenuGeometryChange(); return; }
            else if (item == 21) { vehicleTrackWaveLengthMeters = Math.Max(36f, Math.Min(180f, vehicleTrackWaveLengthMeters + delta * 4f)); ApplyMenuGeometryChange(); return; }
            else if (item == 22) { vehicleTrackObstacleDensity = Clamp(vehicleTrackObstacleDensity + delta, 0, 3); ApplyMenuGeometryChange(); return; }
            else if (item == 23) { onFootPlayerModel = CycleStringValue(onFootPlayerModel, delta, new[] { "selected", "current", "player_zero", "player_one", "player_two", "a_m_m_business_01", "a_m_y_skater_01" }); if (gameplayMode == "onfoot") PrepareKothPlayer(); }
            else if (item == 24) { onFootWeaponAmmo = Clamp(onFootWeaponAmmo + delta * 250, 1, 9999); if (gameplayMode == "onfoot") ApplyKothOnFootWeapon(Game.Player.Character); }
            else if (item == 25) { onFootWeaponTint = Clamp(onFootWeaponTint + delta, -1, 31); if (gameplayMode == "onfoot") ApplyKothOnFootWeapon(Game.Player.Character); }
            else if (item == 26) { onFootWeaponMaxComponents = !onFootWeaponMaxComponents; if (gameplayMode == "onfoot") ApplyKothOnFootWeapon(Game.Player.Character); }
            else if (item == 27) { vehicleTrackDetailLevel = Clamp(vehicleTrackDetailLevel + delta, 0, 2); ApplyMenuGeometryChange(); return; }
            else if (item == 28) { vehicleTrackGapCount = Clamp(vehicleTrackGapCount + delta, 0, 6); ApplyMenuGeometryChange(); return; }
            else if (item == 29) { vehicleTrackGapStartPercent = Math.Max(8f, Math.Min(82f, vehicleTrackGapStartPercent + delta)); ApplyMenuGeometryChange(); return; }
            else if (item == 30) { vehicleTrackGapSpacingPercent = Math.Max(8f, Math.Min(45f, vehicleTrackGapSpacingPercent + delta)); ApplyMenuGeometryChange(); return; }
            else if (item == 31) { vehicleTrackGapLengthMeters = Math.Max(3f, Math.Min(30f, vehicleTrackGapLengthMeters + delta * 0.5f)); ApplyMenuGeometryChange(); return; }
            else if (item == 32) { if (vehicleTrackSlots.Count > 0) selectedVehicleTrackSlotIndex = (selectedVehicleTrackSlotIndex + delta + vehicleTrackSlots.Count) % vehicleTrackSlots.Count; return; }
            else if (item == 33) { if (trackSlot != null) { trackSlot.Enabled = !trackSlot.Enabled; ApplyMenuGeometryChange(); } return; }
            else if (item == 34) { CycleVehicleTrackSlotKind(delta); ApplyMenuGeometryChange(); return; }
            else if (item == 35) { CycleVehicleTrackSlotModel(delta); ApplyMenuGeometryChange(); return; }
            else if (item == 36) { if (trackSlot != null) { trackSlot.Progress = Math.Max(5f, Math.Min(95f, trackSlot.Progress + delta)); ApplyMenuGeometryChange(); } return; }
            else if (item == 37) { if (trackSlot != null) { trackSlot.Lateral = Math.Max(-90f, Math.Min(90f, trackSlot.Lateral + delta * 5f)); ApplyMenuGeometryChange(); } return; }
            else if (item == 38) { if (trackSlot != null) { trackSlot.Height = Math.Max(-0.5f, Math.Min(4f, trackSlot.Height + delta * 0.1f)); ApplyMenuGeometryChange(); } return; }
            else if (item == 39) { if (trackSlot != null) { trackSlot.Pitch = Math.Max(-45f, Math.Min(45f, trackSlot.Pitch + delta)); ApplyMenuGeometryChange(); } return; }
            else if (item == 40) healthWatchdogIntervalMs = Clamp(healthWatchdogIntervalMs + delta * 500, 1000, 30000);
            else if (item == 41) { rampEntityBudget = Clamp(rampEntityBudget + delta * 100, 900, 6000); ApplyMenuGeometryChange(); return; }
            else if (item == 42) { phaseModeEnabled = !phaseModeEnabled; ApplyTrackPhaseLength(); ApplyMenuGeometryChange(); return; }
            else if (item == 43) loopPhases = !loopPhases;
            else if (item == 44) { if (trackPhases.Count > 0) activePhaseIndex = (activePhaseIndex + delta + trackPhases.Count) % trackPhases.Count; }
            else if (item == 45) { dynamicWaveEnabled = !dynamicWaveEnabled; lastDynamicWaveAt = Game.GameTime; }
            else if (item == 46) { dynamicWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, dynamicWaveAmplitudeMeters + delta * 0.2f)); }
            else if (item == 47) { dynamicWaveSpeed = Math.Max(0.1f, Math.Min(8f, dynamicWaveSpeed + delta * 0.1f)); }
            else if (item == 48) dynamicWaveCount = Clamp(dynamicWaveCount + delta, 1, 12);
            else if (item == 49) dynamicWaveIntervalMs = Clamp(dynamicWaveIntervalMs + delta * 1000, 1000, 60000);
            // Reached only by items that did not return early. Course-shaping items call
            // ApplyMenuGeometryChange and return instead, and item 42 sets the phase length before
            // that rebuild. Model, weapon, health and armor edits call PrepareKothPlayer; on-foot
            // model and weapon edits do so only while gameplayMode is "onfoot". A vehicle model
            // change removes the KOTH-owned vehicle first. Item 45 restarts lastDynamicWaveAt from
            // the current game time.
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 7)
        {
            // Weather wraps over 4 entries and the hour over 24, so 23 + 1 gives 0. The new hour
            // is set on the game clock with minutes and seconds at 0. CycleDifficulty runs without
            // MarkMenuSettingChanged here, and this category reaches the end without a rebuild.
            if (item == 0) CycleDifficulty(delta);
            else if (item == 1) { menuWeatherIndex = (menuWeatherIndex + delta + 4) % 4; ApplyMenuWeather(); MarkMenuSettingChanged(); }
            else if (item == 2) { menuHour = (menuHour + delta + 24) % 24; Function.Call(Hash.SET_CLOCK_TIME, menuHour, 0, 0); MarkMenuSettingChanged(); }
            else if (item == 3) { maxActionsPerTick = Clamp(maxActionsPerTick + delta, 1, 20); MarkMenuSettingChanged(); }
        }
        else if (category == 8)
        {
            // Edits the currently selected screen display; with none selected, the whole category
            // does nothing.
            ScreenDisplayConfig display = CurrentDisplay();
            if (display == null) return;
            // Positions move in steps of 0.01 and scale in steps of 0.05, each within fixed
            // screen-fraction bounds.
            if (item == 0) selectedDisplayIndex = (selectedDisplayIndex + delta + screenDisplays.Count) % screenDisplays.Count;
            else if (item == 1) display.Enabled = !display.Enabled;
            else if (item == 2) display.X = Math.Max(0.04f, Math.Min(0.96f, display.X + delta * 0.01f));
            else if (item == 3) display.Y = Math.Max(0.05f, Math.Min(0.94f, display.Y + delta * 0.01f));
            else if (item == 4) display.Scale = Math.Max(0.55f, Math.Min(1.8f, display.Scale + delta * 0.05f));
            else if (item == 5)
            {
                // The hud, topLikes and topGifters displays have no duration setting. For the
                // others, duration moves in 500 ms steps within 1000..30000.
                if (display.Id != "hud" && display.Id != "topLikes" && display.Id != "topGifters")
                {
                    display.DurationMs = Clamp(display.DurationMs + delta * 500, 1000, 30000);
                }
            }
            // Copies the hud display back into showHud, hudX and hudY, the reverse of the sync in
            // category 5. Here hudX is taken as it is, without snapping.
            if (display.Id == "hud") { showHud = display.Enabled; hudX = display.X; hudY = display.Y; }
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 9)
        {
            // Item 0 wraps over animationShortcuts.Count and returns without marking a change.
            // Items 2, 3 and 6 also return unmarked.
            AnimationShortcut animation = CurrentAnimationShortcut();
            if (item == 0) { selectedAnimationShortcutIndex = (selectedAnimationShortcutIndex + delta + animationShortcuts.Count) % animationShortcuts.Count; return; }
            else if (item == 1) animation.Enabled = !animation.Enabled;
            else if (item == 2)
            {
                CycleAnimationPreset(delta);
                return;
            }
            else if (item == 3) return;
            else if (item == 6) return;
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 10)
        {
            // The map preset slot wraps over three slots, and no change is marked.
            if (item == 0) selectedGameMapPresetSlot = (selectedGameMapPresetSlot + delta + 3) % 3;
            return;
        }
        else if (category == 11)
        {
            // The profile index wraps over three profiles and returns. Each other setting is read
            // through its Value accessor, stepped, clamped and written back through its setter.
            // Steps: scale 0.01 within 0.12..0.8, card size 0.05 within 0.45..2.4, alphas and
            // color channels 5 within 0..255, font 1 within 0..7. Each color item passes the other
            // two channels through unchanged.
            if (item == 0) { viewerLabelProfileIndex = (viewerLabelProfileIndex + delta + 3) % 3; return; }
            else if (item == 1) SetViewerProfileEnabled(!ViewerProfileEnabledValue());
            else if (item == 2) SetViewerProfileShowCard(!ViewerProfileShowCardValue());
            else if (item == 3) SetViewerProfileScale(Math.Max(0.12f, Math.Min(0.8f, ViewerProfileScaleValue() + delta * 0.01f)));
            else if (item == 4) SetViewerProfileCardWidth(Math.Max(0.45f, Math.Min(2.4f, ViewerProfileCardWidthValue() + delta * 0.05f)));
            else if (item == 5) SetViewerProfileCardHeight(Math.Max(0.45f, Math.Min(2.4f, ViewerProfileCardHeightValue() + delta * 0.05f)));
            else if (item == 6) SetViewerProfileTextAlpha(Clamp(ViewerProfileTextAlphaValue() + delta * 5, 0, 255));
            else if (item == 7) SetViewerProfileBgAlpha(Clamp(ViewerProfileBgAlphaValue() + delta * 5, 0, 255));
            else if (item == 8) SetViewerProfileFont(Clamp(ViewerProfileFontValue() + delta, 0, 7));
            else if (item == 9) { CycleViewerProfileEffect(delta); return; }
            else if (item == 10) { CycleViewerProfileColorMode(delta); return; }
            else if (item == 11) SetViewerProfileColor(Clamp(ViewerProfileColorRValue() + delta * 5, 0, 255), ViewerProfileColorGValue(), ViewerProfileColorBValue());
            else if (item == 12) SetViewerProfileColor(ViewerProfileColorRValue(), Clamp(ViewerProfileColorGValue() + delta * 5, 0, 255), ViewerProfileColorBValue());
            else if (item == 13) SetViewerProfileColor(ViewerProfileColorRValue(), ViewerProfileColorGValue(), Clamp(ViewerProfileColorBValue() + delta * 5, 0, 255));
            else if (item == 14) viewerLabelDistanceMeters = Math.Max(20f, Math.Min(250f, viewerLabelDistanceMeters + delta * 5f));
            // Effect and color-mode cycling return before this, as does the profile index change.
            MarkMenuSettingChanged();
            return;
        }
        else if (category == 12)
        {
            // Language cycling is the only item, and no change is marked here.
            if (item == 0) CycleUiLanguage(delta);
            return;
        }
        else if (category == 13)
        {
            // Uses the same score clamps as category 5, but any other item returns untouched. A
            // change sets menuDirty and requests a runtime save tagged "score" instead of calling
            // MarkMenuSettingChanged.
            if (item == 0) wins = Clamp(wins + delta, 0, winTarget);
            else if (item == 1) losses = Clamp(losses + delta, 0, 9999);
            else if (item == 2) { winTarget = Clamp(winTarget + delta, 1, 99); wins = Clamp(wins, 0, winTarget); }
            else return;
            menuDirty = true;
            RequestRuntimeSave("score");
            return;
        }
        else if (category == 14)
        {
            // Skin selection wraps only when the list is non-empty.
            if (item == 0 && customSkins.Count > 0) selectedCustomSkinIndex = (selectedCustomSkinIndex + delta + customSkins.Count) % customSkins.Count;
            return;
        }

        // Only the category 0 (15), 1, 2, 3 and 7 branches reach this point, and only geometry
        // items of categories 1 to 3 set the flag.
        if (geometryChanged) ApplyMenuGeometryChange();
    }
}
