/*
 * Builds the value text for each settings row and draws the F11 settings panel using GTA text and
 * rectangle natives. DrawGameMenuMaybe runs while the menu is open and lays out a scrolling window
 * of at most twelve rows. Inside a category, it asks CategoryItemValue for the right-hand text of
 * each row by category and item index. CategoryItemValue reads the mod's shared settings fields,
 * formats numbers with invariant culture, and gets fixed words in four languages through Tr. The
 * small Draw* helpers configure text or rectangle state and issue one draw each, and if drawing
 * throws, the panel falls back to a one-line subtitle.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Globalization;
using System.Collections.Concurrent;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Returns the right-hand text for one panel row, paired with CategoryItemLabel called on the
    /// same category and item. Any pair without a matching case returns an empty string, so an
    /// unhandled row shows no value instead of failing.
    /// </summary>
    private string CategoryItemValue(int category, int item)
    {
        // Category 0 is the mode selector in every mode, so it is resolved before any mode check.
        if (category == 0) return ModeSelectorItemValue(item);
        // In KOTH mode, the KOTH status block sits at index 15 and is remapped to 0 so the first
        // block below handles it. In any other mode, every category except 0 is delegated to
        // AutomaticMenuItemValue and none of the blocks below run. Example: KOTH with (15, 2)
        // becomes (0, 2) and shows the progress percentage.
        if (activeMode == MODE_KOTH && category == 15)
            category = 0;
        else if (activeMode != MODE_KOTH)
            return AutomaticMenuItemValue(category, item);
        // Only reached through the remap from 15, because a real category 0 has already returned
        // above.
        if (category == 0)
        {
            switch (item)
            {
                case 0: return BoolName(rampModeEnabled);
                case 1: return state;
                // Math.Round defaults to rounding halves to even, so 42.5 shows "42%" and 43.5
                // shows "44%".
                case 2: return Math.Round(progress, 0) + "%";
                // Any state string other than exactly "PAUSED" is reported as NORMAL.
                case 3: return state == "PAUSED" ? Tr("PAUSED", "PAUSADO", "PAUSADO", "PAUSE") : Tr("NORMAL", "NORMAL", "NORMAL", "NORMAL");
                case 4: return PresetName();
                case 5: return menuDirty ? Tr("CHANGED", "ALTERADO", "CAMBIADO", "MODIFIÉ") : Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ");
            }
        }
        if (category == 1)
        {
            switch (item)
            {
                case 0: return PresetName();
                // Invariant culture keeps the decimal separator a dot whatever the game's locale;
                // for example, 12.5 with "0.0" gives "12.5", not "12,5".
                case 1: return rampLengthMeters.ToString("0", CultureInfo.InvariantCulture) + " m";
                case 2: return rampAngleDegrees.ToString("0.0", CultureInfo.InvariantCulture) + "°";
                case 3: return floorColumns.ToString() + " col";
                case 4: return rampHeading.ToString("0", CultureInfo.InvariantCulture) + "°";
                case 5: return ContainerName();
                case 6: return ColorModeName();
                case 7: return ContainerDisplayName(containerModelSecondary);
                case 8: return sideWallRows.ToString();
                case 9: return sideWallLeanDegrees.ToString("0", CultureInfo.InvariantCulture) + "°";
                // Overlap and gap use three decimals because they are small distances; for
                // example, 0.02 shows "0.020 m".
                case 10: return seamOverlapMeters.ToString("0.000", CultureInfo.InvariantCulture) + " m";
                case 11: return laneGapMeters.ToString("0.000", CultureInfo.InvariantCulture) + " m";
            }
        }
        if (category == 2)
        {
            switch (item)
            {
                case 0: return startPlatformRows.ToString() + " " + Tr("row(s)", "linha(s)", "fila(s)", "rangée(s)");
                case 1: return startPlatformAngleDegrees.ToString("0.0", CultureInfo.InvariantCulture) + "°";
                case 2: return RampPropName(startRampModel);
                case 3: return startRampColumns.ToString() + " " + Tr("piece(s)", "peça(s)", "pieza(s)", "pièce(s)");
                case 4: return startRampRows.ToString() + " " + Tr("row(s)", "fileira(s)", "fila(s)", "rangée(s)");
                case 5: return BoolName(startSideGuardsEnabled);
                case 6: return StartGuardName(startSideGuardModel);
                case 7: return startProtectionAngleDegrees.ToString("0", CultureInfo.InvariantCulture) + "°";
                case 8: return startTransitionOverlapMeters.ToString("0.00", CultureInfo.InvariantCulture) + " m";
                case 9: return finishPlatformRows.ToString() + " " + Tr("rows", "linhas", "filas", "rangées");
                case 10: return finishPlatformColumns.ToString() + " col";
                case 11: return finishTransitionOverlapMeters.ToString("0.00", CultureInfo.InvariantCulture) + " m";
            }
        }
        if (category == 3)
        {
            // The selected obstacle is fetched once for all rows. When it is null, every
            // per-obstacle row shows "--" and the counter row shows "0/0".
            RampObstacle selected = CurrentObstacle();
            switch (item)
            {
                case 0: return ObstaclePresetName();
                // The index is shown one-based, so index 0 in a list of 5 with the name Box gives
                // "1/5 Box".
                case 1: return selected != null ? (selectedObstacleIndex + 1).ToString() + "/" + rampObstacles.Count + " " + selected.Name : "0/0";
                case 2: return selected != null ? BoolName(selected.Enabled) : "--";
                // Container obstacles show a fixed word instead of their model name.
                case 3: return selected != null ? (selected.Kind == "container" ? "CONTAINER" : selected.Model) : "--";
                case 4: return selected != null ? selected.Progress.ToString("0", CultureInfo.InvariantCulture) + "%" : "--";
                // "+0;-0;0" picks a section by sign, so 12.4 gives "+12", -3 gives "-3" and 0
                // gives "0", which always makes the side of the ramp visible.
                case 5: return selected != null ? selected.Lateral.ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%" : "--";
                case 6: return selected != null ? selected.Height.ToString("0.0", CultureInfo.InvariantCulture) + " m" : "--";
                case 7: return selected != null ? selected.Pitch.ToString("0", CultureInfo.InvariantCulture) + "°" : "--";
                case 8: return selected != null ? selected.Yaw.ToString("0", CultureInfo.InvariantCulture) + "°" : "--";
                case 9: return selected != null ? selected.Roll.ToString("0", CultureInfo.InvariantCulture) + "°" : "--";
                case 10: return selected != null ? BoolName(selected.Moving) : "--";
                case 11: return selected != null ? ObstacleMoveAxisName(selected.MoveAxis) : "--";
                case 12: return selected != null ? selected.MoveDistance.ToString("0.0", CultureInfo.InvariantCulture) + " m" : "--";
                case 13: return selected != null ? selected.MovePeriod.ToString() + " ms" : "--";
                // The 48 is fixed text in the denominator; this method does not compare the count
                // against it.
                case 14: return rampObstacles.Count.ToString() + "/48";
                // This row is an action prompt, showing EMPTY when there are no obstacles and
                // ENTER otherwise.
                case 15: return rampObstacles.Count == 0 ? Tr("EMPTY", "VAZIO", "VACÍO", "VIDE") : "ENTER";
            }
        }
        if (category == 4)
        {
            switch (item)
            {
                case 0: return spawnAheadPercent.ToString("0", CultureInfo.InvariantCulture) + "%";
                case 1: return spawnHeightMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                case 2: return spawnLateralSpreadMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                case 3: return spawnDefaultSpeed.ToString("0", CultureInfo.InvariantCulture);
                case 4: return spawnRatePerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " " + Tr("bursts/s", "raj/s", "ráfagas/s", "rafales/s");
                case 5: return spawnBurstSize.ToString();
                case 6: return spawnFrameBudget.ToString();
                case 7: return SpawnDirectionName();
                case 8: return BoolName(spawnFollowPlayer);
                case 9: return spawnSpeedVariance.ToString("0", CultureInfo.InvariantCulture);
                case 10: return spawnLateralVelocityVariance.ToString("0.0", CultureInfo.InvariantCulture);
                case 11: return spawnVerticalVelocityVariance.ToString("0.0", CultureInfo.InvariantCulture);
                case 12: return SpawnOrientationName();
                case 13: return spawnYawDegrees.ToString("0", CultureInfo.InvariantCulture) + "°";
                case 14: return spawnPitchDegrees.ToString("0", CultureInfo.InvariantCulture) + "°";
                case 15: return spawnAngleVarianceDegrees.ToString("0", CultureInfo.InvariantCulture) + "°";
                case 16: return spawnLongitudinalJitterMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                case 17: return spawnLateralJitterMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                // A zero or negative duration means the ghost effect is off; 2500 ms shows "2.5
                // s".
                case 18: return spawnGhostDurationMs > 0 ? (spawnGhostDurationMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s" : "OFF";
                case 19: return spawnGhostAlpha.ToString();
                case 20: return BoolName(spawnGhostReleaseOnRamp);
                // Always the same word; no field is read for this row.
                case 21: return Tr("PERSISTENT", "PERSISTENTE", "PERSISTENTE", "PERSISTANT");
            }
        }
        if (category == 5)
        {
            switch (item)
            {
                case 0: return BoolName(showHud);
                case 1: return BoolName(showInteractionMessages);
                case 2: return wins.ToString();
                case 3: return losses.ToString();
                case 4: return winTarget.ToString();
                // Fixed descriptive text, not read from any state.
                case 5: return Tr("5 s AT TOP", "5 s NO TOPO", "5 s EN LA CIMA", "5 s AU SOMMET");
                case 6: return hudY.ToString("0.00", CultureInfo.InvariantCulture);
                case 7: return notificationY.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }
        if (category == 8)
        {
            // When no display configuration is selected, every row in this category returns empty
            // text before the switch is reached.
            ScreenDisplayConfig selected = CurrentDisplay();
            if (selected == null) return "";
            switch (item)
            {
                case 0: return DisplayName(selected);
                case 1: return BoolName(selected.Enabled);
                case 2: return selected.X.ToString("0.00", CultureInfo.InvariantCulture);
                case 3: return selected.Y.ToString("0.00", CultureInfo.InvariantCulture);
                case 4: return selected.Scale.ToString("0.00", CultureInfo.InvariantCulture) + "x";
                // Same rule as the ghost duration: 0 shows FIXED, and 4000 ms shows "4.0 s".
                case 5: return selected.DurationMs > 0 ? (selected.DurationMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s" : Tr("FIXED", "FIXO", "FIJO", "FIXE");
            }
        }
        if (category == 9)
        {
            AnimationShortcut shortcut = CurrentAnimationShortcut();
            switch (item)
            {
                case 0: return (selectedAnimationShortcutIndex + 1).ToString() + "/" + animationShortcuts.Count + " " + shortcut.Name;
                case 1: return BoolName(shortcut.Enabled);
                case 2: return shortcut.Preset;
                // While a key capture is pending, this row shows a prompt instead of the current
                // key. Row 6 does the same for the cancel key, using its own flag.
                case 3: return waitingAnimationKeyCapture ? Tr("PRESS A KEY...", "PRESSIONE UMA TECLA...", "PULSA UNA TECLA...", "APPUYEZ SUR UNE TOUCHE...") : shortcut.Key.ToString();
                // Rows 4 and 5 are actions and only ever show ENTER.
                case 4: return "ENTER";
                case 5: return "ENTER";
                case 6: return waitingCancelKeyCapture ? Tr("PRESS A KEY...", "PRESSIONE UMA TECLA...", "PULSA UNA TECLA...", "APPUYEZ SUR UNE TOUCHE...") : animationCancelKey.ToString();
            }
        }
        if (category == 10)
        {
            switch (item)
            {
                // The slot is zero-based internally, so slot 0 shows "MAP 1 / 3".
                case 0: return Tr("MAP ", "MAPA ", "MAPA ", "CARTE ") + (selectedGameMapPresetSlot + 1) + " / 3";
                case 1: return GameMapPresetExists(selectedGameMapPresetSlot) ? Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ") : Tr("EMPTY", "VAZIO", "VACÍO", "VIDE");
                case 2: return "ENTER";
                // Rows 3 and 4 act on a saved preset, so they show EMPTY when the selected slot
                // has none.
                case 3: return GameMapPresetExists(selectedGameMapPresetSlot) ? "ENTER" : Tr("EMPTY", "VAZIO", "VACÍO", "VIDE");
                case 4: return GameMapPresetExists(selectedGameMapPresetSlot) ? "ENTER" : Tr("EMPTY", "VAZIO", "VACÍO", "VIDE");
            }
        }
        if (category == 11)
        {
            switch (item)
            {
                // Profile values come from accessor methods rather than fields; the effect and
                // colour mode strings are upper-cased for display.
                case 0: return ViewerProfileName();
                case 1: return BoolName(ViewerProfileEnabledValue());
                case 2: return BoolName(ViewerProfileShowCardValue());
                case 3: return ViewerProfileScaleValue().ToString("0.00", CultureInfo.InvariantCulture) + "x";
                case 4: return ViewerProfileCardWidthValue().ToString("0.00", CultureInfo.InvariantCulture) + "x";
                case 5: return ViewerProfileCardHeightValue().ToString("0.00", CultureInfo.InvariantCulture) + "x";
                case 6: return ViewerProfileTextAlphaValue().ToString();
                case 7: return ViewerProfileBgAlphaValue().ToString();
                case 8: return ViewerProfileFontValue().ToString();
                case 9: return ViewerProfileEffectValue().ToUpperInvariant();
                case 10: return ViewerProfileColorModeValue().ToUpperInvariant();
                case 11: return ViewerProfileColorRValue().ToString();
                case 12: return ViewerProfileColorGValue().ToString();
                case 13: return ViewerProfileColorBValue().ToString();
                case 14: return viewerLabelDistanceMeters.ToString("0", CultureInfo.InvariantCulture) + " m";
            }
        }
        // This category mixes player, vehicle-track, track-slot, phase and dynamic-wave settings
        // in fifty rows, numbered 0 to 49.
        if (category == 6)
        {
            VehicleTrackSlot selected = CurrentVehicleTrackSlot();
            switch (item)
            {
                case 0: return BoolName(keepParachute);
                case 1: return BoolName(godMode);
                case 2: return BoolName(noRagdoll);
                case 3: return BoolName(permanentSuperJump);
                case 4: return runSpeedMultiplier.ToString("0.00", CultureInfo.InvariantCulture) + "x";
                case 5: return BoolName(vehicleGodMode);
                case 6: return BoolName(autoRespawn);
                case 7: return fallRecoveryHeightMeters.ToString("0", CultureInfo.InvariantCulture) + " m";
                case 8: return BoolName(resetToStartOnFall);
                case 9: return gameplayMode.ToUpperInvariant();
                case 10: return courseMode.ToUpperInvariant();
                case 11: return coursePreset.ToUpperInvariant();
                case 12: return playerVehicleModel.ToUpperInvariant();
                case 13: return BoolName(playerAutoSeat);
                // Only the prefix is stripped for display, so "WEAPON_PISTOL" shows "PISTOL".
                case 14: return onFootWeapon.Replace("WEAPON_", "");
                case 15: return playerHealth.ToString();
                case 16: return playerArmor.ToString();
                case 17: return trackCheckpointCount.ToString();
                case 18: return BoolName(trackGuardRails);
                case 19: return vehicleTrackProfile.ToUpperInvariant();
                case 20: return vehicleTrackWaveAmplitudeMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                case 21: return vehicleTrackWaveLengthMeters.ToString("0", CultureInfo.InvariantCulture) + " m";
                case 22: return vehicleTrackObstacleDensity.ToString();
                case 23: return onFootPlayerModel.ToUpperInvariant();
                case 24: return onFootWeaponAmmo.ToString();
                // A negative tint is shown as AUTO.
                case 25: return onFootWeaponTint < 0 ? "AUTO" : onFootWeaponTint.ToString();
                case 26: return BoolName(onFootWeaponMaxComponents);
                case 27: return vehicleTrackDetailLevel.ToString();
                case 28: return vehicleTrackGapCount.ToString();
                case 29: return vehicleTrackGapStartPercent.ToString("0", CultureInfo.InvariantCulture) + "%";
                case 30: return vehicleTrackGapSpacingPercent.ToString("0", CultureInfo.InvariantCulture) + "%";
                case 31: return vehicleTrackGapLengthMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                // Rows 32 to 39 follow the obstacle pattern, with a one-based counter and "--"
                // when no track slot is selected.
                case 32: return selected != null ? (selectedVehicleTrackSlotIndex + 1).ToString() + "/" + vehicleTrackSlots.Count : "0/0";
                case 33: return selected != null ? BoolName(selected.Enabled) : "--";
                case 34: return selected != null ? selected.Kind.ToUpperInvariant() : "--";
                case 35: return selected != null ? selected.Model.ToUpperInvariant() : "--";
                case 36: return selected != null ? selected.Progress.ToString("0", CultureInfo.InvariantCulture) + "%" : "--";
                case 37: return selected != null ? selected.Lateral.ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%" : "--";
                case 38: return selected != null ? selected.Height.ToString("0.0", CultureInfo.InvariantCulture) + " m" : "--";
                case 39: return selected != null ? selected.Pitch.ToString("0", CultureInfo.InvariantCulture) + "°" : "--";
                case 40: return healthWatchdogIntervalMs.ToString() + " ms";
                case 41: return rampEntityBudget.ToString();
                case 42: return BoolName(phaseModeEnabled);
                case 43: return BoolName(loopPhases);
                // The index is clamped only for the list lookup, so the name always comes from an
                // existing phase while the counter shows the raw index plus one. With no phases,
                // the row shows "0/0" and the list is never indexed.
                case 44: return trackPhases.Count > 0 ? (activePhaseIndex + 1).ToString() + "/" + trackPhases.Count + " " + trackPhases[Clamp(activePhaseIndex, 0, trackPhases.Count - 1)].Name : "0/0";
                case 45: return BoolName(dynamicWaveEnabled);
                case 46: return dynamicWaveAmplitudeMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                case 47: return dynamicWaveSpeed.ToString("0.0", CultureInfo.InvariantCulture) + "x";
                case 48: return dynamicWaveCount.ToString();
                case 49: return dynamicWaveIntervalMs.ToString() + " ms";
            }
        }
        if (category == 7)
        {
            switch (item)
            {
                case 0: return DifficultyName();
                case 1: return WeatherName();
                // The hour is padded to two digits, so 7 shows "07:00".
                case 2: return menuHour.ToString("00") + ":00";
                case 3: return maxActionsPerTick.ToString();
                case 4: return tracked.Count.ToString();
                // The action is offered only while KOTH is enabled.
                case 5: return rampModeEnabled ? "ENTER" : "KOTH OFF";
                case 6: return menuDirty ? Tr("CHANGED", "ALTERADO", "CAMBIADO", "MODIFIÉ") : Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ");
            }
        }
        if (category == 12)
        {
            // Item 0 is the language; every other item reports whether the settings differ from
            // the saved ones.
            return item == 0 ? LanguageName() : (menuDirty ? Tr("CHANGED", "ALTERADO", "CAMBIADO", "MODIFIÉ") : Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ"));
        }
        if (category == 13)
        {
            switch (item)
            {
                case 0: return wins.ToString();
                case 1: return losses.ToString();
                case 2: return winTarget.ToString();
                // Rows 3 to 7 are fixed labels for actions; nothing in them is read from state.
                case 3: return "+1 WIN";
                case 4: return "+1 LOSS";
                case 5: return "ENTER";
                case 6: return "10";
                case 7: return "ENTER";
            }
        }
        if (category == 14)
        {
            // Without the premium entitlement, the skin list is never queried: row 0 shows the
            // locked label and every other row shows "--".
            if (!premiumSkinsEntitled)
            {
                return item == 0 ? Tr("PREMIUM LOCKED", "PREMIUM BLOQUEADO", "PREMIUM BLOQUEADO", "PREMIUM VERROUILLÉ") : "--";
            }
            CustomSkinRuntime selected = CurrentCustomSkin();
            switch (item)
            {
                // With no skin selected, the first row reports zero registered skins in the chosen
                // language.
                case 0: return selected != null ? (selectedCustomSkinIndex + 1).ToString() + "/" + customSkins.Count + " " + selected.Name : Tr("0 REGISTERED", "0 REGISTRADAS", "0 REGISTRADAS", "0 ENREGISTRÉ");
                case 1: return selected != null ? selected.Model : "--";
                case 2: return selected != null ? "ENTER" : "--";
                // Restore is only offered once a restore state has been captured.
                case 3: return customSkinRestoreCaptured ? "ENTER" : "--";
            }
        }
        // Reached for unknown categories and for items past the end of a block's switch.
        return "";
    }
    /// <summary>
    /// DRAW_RECT takes the rectangle's centre and size in normalized screen units plus an RGBA
    /// colour, so callers pass centre points, not corners.
    /// </summary>
    private void DrawPanelRect(float x, float y, float w, float h, int r, int g, int b, int a)
    {
        Function.Call(Hash.DRAW_RECT, x, y, w, h, r, g, b, a);
    }

    private void DrawPanelText(string text, float x, float y, float scale, int r, int g, int b, int a)
    {
        // Delegates with font 0, the default panel font.
        DrawPanelTextStyled(text, x, y, scale, r, g, b, a, 0);
    }

    private void DrawPanelTextStyled(string text, float x, float y, float scale, int r, int g, int b, int a, int font)
    {
        // Text natives configure only the next text command, so font, scale, colour, outline and
        // alignment are set again before every BEGIN/END pair. The font is clamped to 0–7, so 9
        // becomes 7.
        Function.Call(Hash.SET_TEXT_FONT, Clamp(font, 0, 7));
        Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        Function.Call(Hash.SET_TEXT_CENTRE, false);
        // "STRING" with a player-name substring displays the given text as-is instead of looking
        // up a game label.
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        // With centering off, x and y anchor the top-left of the text in normalized screen units.
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }

    // Texto de UI com efeito visual opcional (none/outline/shadow/glow), preservando a fonte.
    private void DrawPanelTextStyledEffect(string text, float x, float y, float scale, int r, int g, int b, int a, int font, string effect)
    {
        // Same setup as DrawPanelTextStyled, except that the outline is applied only for certain
        // effects.
        Function.Call(Hash.SET_TEXT_FONT, Clamp(font, 0, 7));
        Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
        string fx = NormalizeViewerTextEffect(effect);
        // "glow" applies both the outline and the drop shadow; any other normalized value draws
        // plain text with neither.
        if (fx == "outline" || fx == "glow") Function.Call(Hash.SET_TEXT_OUTLINE);
        if (fx == "shadow" || fx == "glow")
        {
            // The shadow native is called by raw hash and any exception is swallowed, so a failure
            // only loses the shadow. Shadow alpha is capped at 220, so text alpha 255 gives shadow
            // alpha 220.
            try { Function.Call((Hash)0x1CA3E9EAC9D93E5E /* SET_TEXT_DROP_SHADOW */, 2, 0, 0, 0, Math.Min(220, a)); } catch { }
        }
        Function.Call(Hash.SET_TEXT_CENTRE, false);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }

    private void DrawCenteredText(string text, float x, float y, float scale, int r, int g, int b, int a)
    {
        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
        Function.Call(Hash.SET_TEXT_OUTLINE);
        // With centering on, x is the horizontal centre of the text rather than its left edge.
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        // Centering is switched off again after the draw so it cannot leak into later text.
        Function.Call(Hash.SET_TEXT_CENTRE, false);
    }

    /// <summary>
    /// Native rectangles and text appear for a single frame, so the panel stays visible only as
    /// long as this method keeps being called while menuOpen is true.
    /// </summary>
    private void DrawGameMenuMaybe()
    {
        if (!menuOpen) return;
        try
        {
            // The rows are either the categories at the top level or the items of the open
            // category; menuIndex indexes whichever list is shown.
            int total = menuInCategory ? CategoryItemCount(menuCategoryIndex) : MenuCategoryCount();
            int visible = Math.Min(12, total);
            // The scroll window keeps the selected row near the middle and clamps at both ends.
            // Example: with total 22 and menuIndex 20, 20−6=14 is capped to 22−12=10, giving rows
            // 10–21; with menuIndex 3, −3 is raised to 0.
            int first = Math.Max(0, Math.Min(menuIndex - visible / 2, Math.Max(0, total - visible)));
            // The height grows with the row count: 12 rows give 0.190+0.432+0.072 = 0.694, centred
            // at 0.055+0.347 = 0.402, so the panel top stays at 0.055 for any row count.
            float panelHeight = 0.190f + visible * 0.036f + 0.072f;
            float panelCenterY = 0.055f + panelHeight * 0.5f;
            DrawPanelRect(0.21450001f, panelCenterY, 0.365f, panelHeight, 5, 9, 18, 242);
            // A header band is drawn at the top, then a thin accent stripe at the left edge
            // slightly shorter than the panel.
            DrawPanelRect(0.21450001f, 0.1000f, 0.365f, 0.09f, 79, 45, 170, 250);
            DrawPanelRect(0.03700f, panelCenterY, 0.006f, panelHeight - 0.010f, 134, 87, 245, 255);
            DrawPanelText("GARRIBEX", 0.05200f, 0.06700f, 0.500f, 255, 255, 255, 255);
            DrawPanelText(Tr("MODE • KOTH   v", "MODO • KOTH   v", "MODO • KOTH   v", "MODE • KOTH   v") + MOD_VERSION, 0.05200f, 0.10500f, 0.275f, 225, 214, 255, 255);
            // The status line combines the KOTH enable flag with the studio connection flag.
            string status = (rampModeEnabled ? Tr("● ENABLED", "● ATIVO", "● ACTIVO", "● ACTIF") : Tr("○ DISABLED", "○ DESATIVADO", "○ DESACTIVADO", "○ INACTIF")) + "   " + (connected ? "STUDIO ONLINE" : "STUDIO OFFLINE");
            // The status text is green-tinted (100, 240, 170) when enabled and grey-blue (185,
            // 190, 205) when disabled.
            DrawPanelText(status, 0.05200f, 0.151f, 0.255f, rampModeEnabled ? 100 : 185, rampModeEnabled ? 240 : 190, rampModeEnabled ? 170 : 205, 255);
            DrawPanelText(menuInCategory ? MenuCategoryName(menuCategoryIndex) : Tr("SETTINGS", "CONFIGURAÇÕES", "AJUSTES", "RÉGLAGES"), 0.05200f, 0.183f, 0.300f, 255, 255, 255, 255);
            if (!menuInCategory)
            {
                DrawPanelText(Tr("Select a section", "Selecione uma seção", "Selecciona una sección", "Sélectionnez une section"), 0.235f, 0.1850f, 0.225f, 154, 164, 188, 255);
            }
            float rowsTop = 0.21700001f;
            for (int visual = 0; visual < visible; visual++)
            {
                int realIndex = first + visual;
                if (realIndex >= total) break;
                // Each row slot is 0.036 tall, so the highlight rectangle is centred at +0.018,
                // while the text is placed at +0.007 because text is anchored at its top.
                float y = rowsTop + visual * 0.036f + 0.018f;
                if (realIndex == menuIndex)
                {
                    DrawPanelRect(0.21450001f, y, 0.347f, 0.0320f, 96, 57, 190, 220);
                }
                string label = menuInCategory ? CategoryItemLabel(menuCategoryIndex, realIndex) : MenuCategoryName(realIndex);
                DrawPanelText((realIndex == menuIndex ? "› " : "  ") + label, 0.05000f, rowsTop + visual * 0.036f + 0.007f, 0.285f, 245, 247, 252, 255);
                if (menuInCategory)
                {
                    // Inside a category, the right column shows the item's value; at the top level
                    // it shows a per-category hint, drawn slightly lower and smaller.
                    string value = CategoryItemValue(menuCategoryIndex, realIndex);
                    DrawPanelText(value, 0.27000f, rowsTop + visual * 0.036f + 0.007f, 0.255f, 181, 216, 255, 255);
                }
                else
                {
                    DrawPanelText(MenuCategoryHint(realIndex), 0.21200f, rowsTop + visual * 0.036f + 0.009f, 0.2150f, 156, 166, 190, 255);
                }
            }
            // The footer starts just under the last visible row, and its second line sits 0.026
            // below it.
            float footerY = rowsTop + visible * 0.036f + 0.012f;
            DrawPanelText(menuInCategory ? Tr("←/→ adjust   ENTER apply   BACK return", "←/→ ajustar   ENTER aplicar   BACK voltar", "←/→ ajustar   ENTER aplicar   BACK volver", "←/→ régler   ENTER appliquer   BACK retour") : Tr("ENTER open section   F11 close", "ENTER abrir seção   F11 fechar", "ENTER abrir sección   F11 cerrar", "ENTER ouvrir section   F11 fermer"), 0.05000f, footerY, 0.225f, 148, 158, 181, 255);
            DrawPanelText(Tr("F5  ENABLE / DISABLE KOTH   •   ALT+F11  0%", "F5  ATIVAR / DESATIVAR KOTH   •   ALT+F11  0%", "F5  ACTIVAR / DESACTIVAR KOTH   •   ALT+F11  0%", "F5  ACTIVER / DÉSACTIVER KOTH   •   ALT+F11  0%"), 0.05000f, footerY + 0.026f, 0.225f, 111, 238, 177, 255);
        }
        catch (Exception ex)
        {
            // The flag makes the notification appear only once, since it is never reset here,
            // while the subtitle fallback below is shown on every failing call.
            if (!menuRenderFallbackNotified)
            {
                menuRenderFallbackNotified = true;
                QueueNotification("~y~GarriBex:~w~ " + Tr("F11 panel in compatibility mode: ", "painel F11 em modo compatível: ", "panel F11 en modo compatible: ", "panneau F11 en mode compatibilité : ") + ex.Message);
            }
            string title = menuInCategory ? CategoryItemLabel(menuCategoryIndex, menuIndex) : MenuCategoryName(menuIndex);
            // Shows a short subtitle for 60 ms naming the selected row, so the menu stays usable
            // without the panel.
            GTA.UI.Screen.ShowSubtitle("GARRIBEX • " + title + " • F5 KOTH", 60);
        }
    }
}
