using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    static void AddCfg(List<string> lines, string key, object value)
    {
        string text;
        if (value is float) text = ((float)value).ToString(CultureInfo.InvariantCulture);
        else if (value is double) text = ((double)value).ToString(CultureInfo.InvariantCulture);
        else if (value is IFormattable) text = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        else text = value == null ? "" : value.ToString();
        lines.Add(key + "=" + text);
    }

    string[] BuildRuntimeConfigLines()
    {
        const string cfgVersion = "5.4.9";
        List<string> lines = new List<string>();
        lines.Add("# GarriBex Studio v" + cfgVersion + " runtime config - LocalAppData; do not edit while GTA is running");
        lines.Add("# savedUtc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        AddCfg(lines, "Language", uiLanguage);
        AddCfg(lines, "LayoutVersion", "19");
        AddCfg(lines, "RampPresetIndex", rampPresetIndex);
        AddCfg(lines, "ObstaclePresetIndex", obstaclePresetIndex);
        AddCfg(lines, "BridgeHost", bridgeHost);
        AddCfg(lines, "BridgePort", bridgePort);
        AddCfg(lines, "Token", token);
        AddCfg(lines, "BlockOnline", blockOnline);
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
        AddCfg(lines, "AutoRespawn", autoRespawn);
        AddCfg(lines, "ResetToStartOnFall", resetToStartOnFall);
        AddCfg(lines, "AutoStartGame", false);
        AddCfg(lines, "ShowHud", showHud);
        AddCfg(lines, "AutoBuildRamp", false);
        AddCfg(lines, "MaxVehicles", maxVehicles);
        AddCfg(lines, "MaxAnimals", maxAnimals);
        AddCfg(lines, "MaxProps", maxProps);
        AddCfg(lines, "MaxActionsPerTick", maxActionsPerTick);
        AddCfg(lines, "EntitySafetyGuard", entitySafetyGuard);
        AddCfg(lines, "EmergencyLiveEntityLimit", emergencyLiveEntityLimit);
        AddCfg(lines, "PendingSpawnSafetyLimit", pendingSpawnSafetyLimit);
        AddCfg(lines, "EntityCleanupIntervalMs", entityCleanupIntervalMs);
        AddCfg(lines, "GhostCollisionNeighborLimit", ghostCollisionNeighborLimit);
        AddCfg(lines, "HealthWatchdogIntervalMs", healthWatchdogIntervalMs);
        AddCfg(lines, "RampEntityBudget", rampEntityBudget);
        AddCfg(lines, "RampBaseX", rampBase.X);
        AddCfg(lines, "RampBaseY", rampBase.Y);
        AddCfg(lines, "RampBaseZ", rampBase.Z);
        AddCfg(lines, "RampHeading", rampHeading);
        AddCfg(lines, "RampSegments", rampSegments);
        AddCfg(lines, "RampSpacing", rampSpacing);
        AddCfg(lines, "RampLengthMeters", rampLengthMeters);
        AddCfg(lines, "RampAngleDegrees", rampAngleDegrees);
        AddCfg(lines, "RampRise", rampRise);
        AddCfg(lines, "RampWidth", rampWidth);
        AddCfg(lines, "FloorColumns", floorColumns);
        AddCfg(lines, "ContainerYawOffsetDegrees", 0f);
        AddCfg(lines, "AutoMeasureContainer", autoMeasureContainer);
        AddCfg(lines, "AutoOrientContainer", autoOrientContainer);
        AddCfg(lines, "ContainerLengthMeters", containerLengthMeters);
        AddCfg(lines, "ContainerWidthMeters", containerWidthMeters);
        AddCfg(lines, "ContainerHeightMeters", containerHeightMeters);
        AddCfg(lines, "SeamOverlapMeters", seamOverlapMeters);
        AddCfg(lines, "LaneOverlapMeters", laneOverlapMeters);
        AddCfg(lines, "SeamGapMeters", seamGapMeters);
        AddCfg(lines, "LaneGapMeters", laneGapMeters);
        AddCfg(lines, "ContainerAxisMode", containerAxisMode);
        AddCfg(lines, "LockContainersToRampPlane", true);
        AddCfg(lines, "WallEmbedMeters", wallEmbedMeters);
        AddCfg(lines, "SideWallRows", sideWallRows);
        AddCfg(lines, "SideWallLeanDegrees", sideWallLeanDegrees);
        AddCfg(lines, "SideWallInset", 0f);
        AddCfg(lines, "SideProtectionLayers", sideWallRows);
        AddCfg(lines, "CenterProtectionEvery", 0);
        AddCfg(lines, "StuntRampModel", stuntRampModel);
        AddCfg(lines, "StuntRampAngleDegrees", stuntRampAngleDegrees);
        AddCfg(lines, "StuntRampWidthColumns", stuntRampWidthColumns);
        AddCfg(lines, "StuntRampLengthSegments", stuntRampLengthSegments);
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
        AddCfg(lines, "AttackRampSegments", attackRampSegments);
        AddCfg(lines, "AttackRampRise", attackRampRise);
        AddCfg(lines, "AttackRampsEnabled", attackRampsEnabled);
        AddCfg(lines, "ContainerModel", containerModel);
        AddCfg(lines, "ContainerModelSecondary", containerModelSecondary);
        AddCfg(lines, "ContainerColorMode", containerColorMode);
        AddCfg(lines, "MenuWeatherIndex", menuWeatherIndex);
        AddCfg(lines, "MenuHour", menuHour);
        AddCfg(lines, "ShowInteractionMessages", showInteractionMessages);
        AddCfg(lines, "HudX", hudX);
        AddCfg(lines, "HudY", hudY);
        AddCfg(lines, "NotificationX", notificationX);
        AddCfg(lines, "NotificationY", notificationY);
        AddCfg(lines, "Wins", wins);
        AddCfg(lines, "Losses", losses);
        AddCfg(lines, "WinTarget", winTarget);
        AddCfg(lines, "PodiumRevealPercent", 100f);
        AddCfg(lines, "PodiumSurfaceOffsetMeters", podiumSurfaceOffsetMeters);
        AddCfg(lines, "ViewerLabelEnabled", viewerLabelEnabled);
        AddCfg(lines, "ViewerLabelShowCard", viewerLabelShowCard);
        AddCfg(lines, "ViewerLabelScale", viewerLabelScale);
        AddCfg(lines, "ViewerLabelCardWidthScale", viewerLabelCardWidthScale);
        AddCfg(lines, "ViewerLabelCardHeightScale", viewerLabelCardHeightScale);
        AddCfg(lines, "ViewerLabelTextAlpha", viewerLabelTextAlpha);
        AddCfg(lines, "ViewerLabelBackgroundAlpha", viewerLabelBackgroundAlpha);
        AddCfg(lines, "ViewerLabelFont", viewerLabelFont);
        AddCfg(lines, "ViewerLabelTextEffect", viewerLabelTextEffect);
        AddCfg(lines, "ViewerLabelDistanceMeters", viewerLabelDistanceMeters);
        AddCfg(lines, "ViewerLabelColorMode", viewerLabelColorMode);
        AddCfg(lines, "ViewerLabelColorR", viewerLabelColorR);
        AddCfg(lines, "ViewerLabelColorG", viewerLabelColorG);
        AddCfg(lines, "ViewerLabelColorB", viewerLabelColorB);
        AddCfg(lines, "GiftViewerLabelEnabled", giftViewerLabelEnabled);
        AddCfg(lines, "GiftViewerLabelShowCard", giftViewerLabelShowCard);
        AddCfg(lines, "GiftViewerLabelScale", giftViewerLabelScale);
        AddCfg(lines, "GiftViewerLabelCardWidthScale", giftViewerLabelCardWidthScale);
        AddCfg(lines, "GiftViewerLabelCardHeightScale", giftViewerLabelCardHeightScale);
        AddCfg(lines, "GiftViewerLabelTextAlpha", giftViewerLabelTextAlpha);
        AddCfg(lines, "GiftViewerLabelBackgroundAlpha", giftViewerLabelBackgroundAlpha);
        AddCfg(lines, "GiftViewerLabelFont", giftViewerLabelFont);
        AddCfg(lines, "GiftViewerLabelTextEffect", giftViewerLabelTextEffect);
        AddCfg(lines, "GiftViewerLabelColorMode", giftViewerLabelColorMode);
        AddCfg(lines, "GiftViewerLabelColorR", giftViewerLabelColorR);
        AddCfg(lines, "GiftViewerLabelColorG", giftViewerLabelColorG);
        AddCfg(lines, "GiftViewerLabelColorB", giftViewerLabelColorB);
        AddCfg(lines, "LikeViewerLabelEnabled", likeViewerLabelEnabled);
        AddCfg(lines, "LikeViewerLabelShowCard", likeViewerLabelShowCard);
        AddCfg(lines, "LikeViewerLabelScale", likeViewerLabelScale);
        AddCfg(lines, "LikeViewerLabelCardWidthScale", likeViewerLabelCardWidthScale);
        AddCfg(lines, "LikeViewerLabelCardHeightScale", likeViewerLabelCardHeightScale);
        AddCfg(lines, "LikeViewerLabelTextAlpha", likeViewerLabelTextAlpha);
        AddCfg(lines, "LikeViewerLabelBackgroundAlpha", likeViewerLabelBackgroundAlpha);
        AddCfg(lines, "LikeViewerLabelFont", likeViewerLabelFont);
        AddCfg(lines, "LikeViewerLabelTextEffect", likeViewerLabelTextEffect);
        AddCfg(lines, "LikeViewerLabelColorMode", likeViewerLabelColorMode);
        AddCfg(lines, "LikeViewerLabelColorR", likeViewerLabelColorR);
        AddCfg(lines, "LikeViewerLabelColorG", likeViewerLabelColorG);
        AddCfg(lines, "LikeViewerLabelColorB", likeViewerLabelColorB);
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
        AddCfg(lines, "KeepParachute", keepParachute);
        AddCfg(lines, "GodMode", godMode);
        AddCfg(lines, "NoRagdoll", noRagdoll);
        AddCfg(lines, "PermanentSuperJump", permanentSuperJump);
        AddCfg(lines, "RunSpeedMultiplier", runSpeedMultiplier);
        AddCfg(lines, "VehicleGodMode", vehicleGodMode);
        AddCfg(lines, "FallRecoveryHeightMeters", fallRecoveryHeightMeters);
        AddCfg(lines, "SkinCount", Math.Min(customSkins.Count, LiveMessageQueueLimit));
        for (int i = 0; i < customSkins.Count && i < LiveMessageQueueLimit; i++)
        {
            AddCfg(lines, "Skin" + i + "Name", customSkins[i].Name);
            AddCfg(lines, "Skin" + i + "Model", customSkins[i].Model);
        }
        AddCfg(lines, "DisplaySelectedIndex", selectedDisplayIndex);
        for (int i = 0; i < screenDisplays.Count; i++) SaveScreenDisplay(lines, screenDisplays[i]);
        AddCfg(lines, "AnimationSelectedIndex", selectedAnimationShortcutIndex);
        AddCfg(lines, "AnimationCancelKey", animationCancelKey.ToString());
        for (int i = 0; i < animationShortcuts.Count; i++)
        {
            AddCfg(lines, "Animation" + i + "Preset", animationShortcuts[i].Preset);
            AddCfg(lines, "Animation" + i + "Key", animationShortcuts[i].Key.ToString());
            AddCfg(lines, "Animation" + i + "Enabled", animationShortcuts[i].Enabled);
        }
        AddCfg(lines, "ObstacleCount", rampObstacles.Count);
        for (int i = 0; i < rampObstacles.Count; i++)
        {
            AddCfg(lines, "Obstacle" + i, SerializeObstacle(rampObstacles[i]));
        }
        
        return lines.ToArray();
    }

    // Runs on a dedicated thread: writes each queued snapshot to a temp file and then
    // swaps it in, keeping a backup of the previous config.
    void SaveLoop()
    {
        while (!stopping || !saveQueue.IsEmpty || HasPendingRuntimeSave())
        {
            saveSignal.WaitOne(500);
            SaveRequest request;
            if (!saveQueue.TryDequeue(out request))
            {
                if (!TryTakePendingRuntimeSave(out request)) continue;
            }
            try
            {
                Directory.CreateDirectory(runtimeConfigDirectory);
                string path = string.IsNullOrWhiteSpace(request.Path) ? runtimeConfigPath : request.Path;
                string backup = string.IsNullOrWhiteSpace(request.BackupPath) ? path + ".bak" : request.BackupPath;
                string tmp = path + ".tmp";
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
                using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false), 4096, true))
                {
                    for (int i = 0; i < request.Lines.Length; i++) w.WriteLine(request.Lines[i]);
                    w.Flush();
                    fs.Flush(true);
                }
                if (File.Exists(path))
                {
                    try { File.Replace(tmp, path, backup, true); }
                    catch { try { File.Copy(path, backup, true); } catch { } File.Copy(tmp, path, true); File.Delete(tmp); }
                }
                else File.Move(tmp, path);
                lastSaveCompletedGeneration = request.Generation;
                lastSaveError = "";
                if (ShouldNotifySaveCompletion(request.Reason)) QueueNotification("~g~GarriBex:~w~ " + request.Reason + Tr(" saved safely.", " salvo com segurança.", " guardado de forma segura.", " enregistré en toute sécurité."));
            }
            catch (Exception ex)
            {
                lastSaveError = SafeMessage(ex.Message);
                QueueNotification("~r~GarriBex:~w~ " + Tr("isolated save failed: ", "falha no salvamento isolado: ", "falló el guardado aislado: ", "échec de la sauvegarde isolée : ") + lastSaveError);
                try { string tmp = (string.IsNullOrWhiteSpace(request.Path) ? runtimeConfigPath : request.Path) + ".tmp"; if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }

    void QueueNotification(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        string ignored;
        while (uiNotifications.Count > 8 && uiNotifications.TryDequeue(out ignored)) { }
        uiNotifications.Enqueue(text);
    }

    string StripGameFormatting(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string[] tokens = new string[] { "~g~", "~r~", "~y~", "~b~", "~p~", "~w~", "~o~", "~c~", "~s~" };
        for (int i = 0; i < tokens.Length; i++) value = value.Replace(tokens[i], "");
        return value;
    }

    // Takes up to two queued notifications per call and turns them into the on-screen toast.
    void DrainUiNotifications()
    {
        string msg;
        int burst = 0;
        while (burst++ < 2 && uiNotifications.TryDequeue(out msg))
        {
            modernToast = StripGameFormatting(msg);
            ScreenDisplayConfig ncfg = DisplayConfig("system");
            modernToastUntil = Game.GameTime + Clamp(ncfg != null ? ncfg.DurationMs : 3600, 1000, 30000);
        }
    }

    void DrawModernNotificationMaybe()
    {
        ScreenDisplayConfig cfg = DisplayConfig("system");
        if (cfg != null && !cfg.Enabled) return;
        if (string.IsNullOrWhiteSpace(modernToast) || Game.GameTime >= modernToastUntil) return;
        int left = modernToastUntil - Game.GameTime;
        int alpha = left < 500 ? Clamp((int)(left / 500.0f * 225), 0, 225) : 225;

        float scale = ClampF(cfg != null ? cfg.Scale : 1f, 0.55f, 1.35f);
        float w = 0.280f * scale;
        float h = 0.047f * scale;
        float cx = (cfg != null && cfg.X < 0.5f) ? (w * 0.5f + 0.020f) : (1f - w * 0.5f - 0.020f);
        float cy = ClampF(cfg != null ? cfg.Y : 0.080f, 0.05f, 0.94f);
        string txt = modernToast.Length > 55 ? modernToast.Substring(0, 52) + "…" : modernToast;

        // painel escuro -> stripe lateral roxa -> stripe superior verde
        DrawPanelRect(cx, cy, w, h, 5, 9, 18, Math.Min(205, alpha));
        DrawPanelRect(cx - w * 0.5f + 0.004f, cy, 0.008f, h, 118, 83, 235, alpha);
        DrawPanelRect(cx, cy - h * 0.5f + 0.003f, w, 0.005f, 86, 220, 177, alpha);
        DrawCenteredText(txt, cx, cy - 0.009f * scale, 0.215f * scale, 244, 247, 252, alpha);
    }

    static string SafeMessage(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "erro desconhecido";
        value = value.Replace("\r", " ").Replace("\n", " ");
        return value.Length <= STUDIO_LEASE_GRACE_SECONDS ? value : value.Substring(0, STUDIO_LEASE_GRACE_SECONDS);
    }

    void BeginSpawnGhost(TrackedEntity t)
    {
        if (t == null || t.Entity == null || !Exists(t.Entity) || spawnGhostDurationMs <= 0) return;
        t.GhostActive = true;
        t.GhostUntil = Game.GameTime + spawnGhostDurationMs;
        try { Function.Call(Hash.SET_ENTITY_ALPHA, t.Entity.Handle, spawnGhostAlpha, false); } catch { }
    }

    void ReleaseSpawnGhost(TrackedEntity t)
    {
        if (t == null || !t.GhostActive) return;
        t.GhostActive = false;
        try { if (Exists(t.Entity)) Function.Call(Hash.SET_ENTITY_ALPHA, t.Entity.Handle, 255, false); } catch { }
    }

    bool EntityEnteredMainRamp(Entity e)
    {
        if (!Exists(e)) return true;
        Vector3 d = e.Position - rampBase;
        Vector3 forward = SurfaceForwardVector(); Vector3 right = SurfaceRightVector(); Vector3 up = SurfaceUpVector();
        float along = d.X * forward.X + d.Y * forward.Y + d.Z * forward.Z;
        float side = d.X * right.X + d.Y * right.Y + d.Z * right.Z;
        float normal = d.X * up.X + d.Y * up.Y + d.Z * up.Z;
        float mainLength = Math.Max(measuredContainerLength, (rampSegments - 1) * SurfaceRowStep());
        return along > Math.Max(0.75f, measuredContainerLength * 0.16f) && along < mainLength + measuredContainerLength &&
               Math.Abs(side) < Math.Max(rampWidth * 0.70f, FloorHalfCenterSpan() + measuredContainerWidth) &&
               Math.Abs(normal) < Math.Max(7f, measuredContainerHeight * 2.4f);
    }

    void UpdateSpawnGhosts()
    {
        Ped player = Game.Player.Character;
        Vehicle playerVeh = player == null ? null : player.CurrentVehicle;
        int neighborChecks = 600;
        for (int i = tracked.Count - 1; i >= 0; i--)
        {
            TrackedEntity t = tracked[i];
            if (t == null || !t.GhostActive) continue;
            if (!Exists(t.Entity)) { t.GhostActive = false; continue; }
            bool entered = spawnGhostReleaseOnRamp && EntityEnteredMainRamp(t.Entity);
            if (Game.GameTime >= t.GhostUntil || entered) { ReleaseSpawnGhost(t); continue; }
            try
            {
                Function.Call(Hash.SET_ENTITY_ALPHA, t.Entity.Handle, spawnGhostAlpha, false);
                if (player != null && player.Exists())
                {
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, t.Entity.Handle, player.Handle, true);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, player.Handle, t.Entity.Handle, true);
                }
                if (playerVeh != null && playerVeh.Exists() && playerVeh.Handle != t.Entity.Handle)
                {
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, t.Entity.Handle, playerVeh.Handle, true);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, playerVeh.Handle, t.Entity.Handle, true);
                }

                // O novato precisa ignorar os veiculos ja lancados, mas nao o chao/container/infra da rampa.
                int neighbors = 0;
                for (int j = tracked.Count - 1; j >= 0 && neighbors < ghostCollisionNeighborLimit && neighborChecks > 0; j--)
                {
                    TrackedEntity o = tracked[j];
                    if (o == null || o == t || o.Kind != "vehicle" || !Exists(o.Entity))
                        continue;
                    Vector3 op = o.Entity.Position;
                    Vector3 pp = t.Entity.Position;
                    Vector3 d = pp - op;
                    // Apenas os vizinhos proximos.
                    if (d.Length() > 42f) continue;
                    neighbors++;
                    neighborChecks--;
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, t.Entity.Handle, o.Entity.Handle, true);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, o.Entity.Handle, t.Entity.Handle, true);
                }
            }
            catch { }
        }
    }

    // Atualiza ao vivo o que o PAINEL alterou.
    void ApplyLiveHudConfig(Dictionary<string, object> p) {
        for (int i = 0; i < screenDisplays.Count; i++) {
            ScreenDisplayConfig d = screenDisplays[i];
            string prefix = d.Id;
            if (p.ContainsKey(prefix + "Enabled") || p.ContainsKey(prefix + "Side") || p.ContainsKey(prefix + "Y") || p.ContainsKey(prefix + "Scale") || p.ContainsKey(prefix + "DurationMs")) {
                d.Enabled = GetBool(p, prefix + "Enabled", d.Enabled);
                string side = GetString(p, prefix + "Side", d.X > 0.5f ? "right" : "left").Trim().ToLowerInvariant(); d.X = side == "right" ? 0.82f : 0.18f;
                d.Y = ClampF(GetFloat(p, prefix + "Y", d.Y), 0.06f, 0.92f);
                d.Scale = ClampF(GetFloat(p, prefix + "Scale", d.Scale), 0.55f, 1.40f);
                d.DurationMs = Clamp(GetInt(p, prefix + "DurationMs", d.DurationMs), 0, 30000);
            }
        }
        ScreenDisplayConfig hud = DisplayConfig("hud");
        if (hud != null) { showHud = hud.Enabled; hudX = hud.X; hudY = hud.Y; }
        ScreenDisplayConfig info = DisplayConfig("interaction");
        if (info != null) { showInteractionMessages = info.Enabled; notificationX = info.X; notificationY = info.Y; }
        RequestRuntimeSave("hud.live.config");
        SendEvent("HUD_LIVE_CONFIG", "HUD LIVE sincronizado");
    }

    void AddScreenFeed(List<ScreenFeedEntry> list, string text, ScreenDisplayConfig cfg, int r, int g, int b) {
        if (cfg == null || string.IsNullOrWhiteSpace(text)) return;
        int duration = cfg.DurationMs <= 0 ? 6000 : cfg.DurationMs;
        list.Insert(0, new ScreenFeedEntry(SafeMessage(text), Game.GameTime + duration, r, g, b));
        while (list.Count > 7) list.RemoveAt(list.Count - 1);
    }

}
