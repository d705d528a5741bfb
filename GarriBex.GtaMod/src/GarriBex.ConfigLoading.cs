/*
 * Loads the mod's settings from INI files into fields of the partial GarriBex script, and offers
 * two lookups over the screen display list. LoadConfig empties the shared config dictionary and
 * fills it through LoadIniInto, first from the scripts folder file and then from the runtime file
 * or its backup. It then reads each key into a field, bounding numbers and replacing unknown
 * strings with a fixed default. After the reads it applies layout-version upgrades, then first-run
 * on-foot defaults, then the saved ramp and obstacle preset indices, in that order.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

public partial class GarriBex : Script
{
    private void LoadConfig()
    {
        // If anything inside throws, the rest of the load is skipped: fields assigned before the
        // failure keep their new values, later fields keep whatever they held, and only
        // lastSaveError records the failure.
        try
        {
            // Clearing first means keys from a previous load cannot survive into this one; every
            // read below sees only what the files loaded now provide.
            config.Clear();
            string moduleBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "GarriBex.config.ini");
            // The scripts-folder file is loaded first and its result is ignored. LoadIniInto
            // overwrites existing keys, so any key repeated in the runtime file replaces the value
            // loaded here.
            LoadIniInto(moduleBase, config);
            bool hasRuntimeConfig = LoadIniInto(runtimeConfigPath, config);
            // The backup file is only consulted when the runtime file could not be read, so the
            // two are never merged. hasRuntimeConfig ends up true if either of them loaded.
            if (!hasRuntimeConfig && File.Exists(runtimeConfigBackupPath)) hasRuntimeConfig = LoadIniInto(runtimeConfigBackupPath, config);
            bool hasExistingMapPreset = false;
            // Checks map preset slots 0, 1 and 2 and stops at the first one that exists.
            for (int mapIndex = 0; mapIndex < 3 && !hasExistingMapPreset; mapIndex++) hasExistingMapPreset = GameMapPresetExists(mapIndex);
            // A first run means neither runtime file loaded and no map preset exists. Its defaults
            // are applied only near the end, after all layout upgrades, so they take priority over
            // both the file values and the upgrade values.
            bool isFirstRun = !hasRuntimeConfig && !hasExistingMapPreset;
            layoutVersion = I("LayoutVersion", 1);
            // Both preset indices are captured here but applied only at the end of the method.
            // That way ApplyFirstRunOnFootDefaults, which resets obstaclePresetIndex, cannot erase
            // a saved choice.
            int savedRampPresetIndex = I("RampPresetIndex", -1);
            int savedObstaclePresetIndex = I("ObstaclePresetIndex", -1);

            uiLanguage = NormalizeLanguage(S("Language", "en"));
            LoadCustomSkinsFromConfig();
            bridgeHost = S("BridgeHost", bridgeHost);
            // The port is bounded to 1025..65535, so a configured 80 or 70000 is pulled back into
            // that range.
            bridgePort = Clamp(I("BridgePort", bridgePort), 1025, 65535);
            token = S("Token", token);
            blockOnline = B("BlockOnline", true);
            autoRespawn = B("AutoRespawn", true);
            resetToStartOnFall = B("ResetToStartOnFall", true);
            showHud = B("ShowHud", true);
            // Each text option is trimmed and lower-cased before being checked against its allowed
            // values. For example, " Ramp " becomes "ramp"; any other value falls back to the
            // default on the following line.
            gameplayMode = S("GameplayMode", gameplayMode).Trim().ToLowerInvariant();
            if (gameplayMode != "vehicle" && gameplayMode != "onfoot") gameplayMode = "vehicle";
            courseMode = S("CourseMode", courseMode).Trim().ToLowerInvariant();
            if (courseMode != "track" && courseMode != "ramp") courseMode = "track";
            coursePreset = S("CoursePreset", coursePreset).Trim().ToLowerInvariant();
            if (coursePreset != "sprint" && coursePreset != "circuit" && coursePreset != "mega-ramp" && coursePreset != "obstacle") coursePreset = "sprint";
            playerVehicleModel = SafeModeModel(S("PlayerVehicleModel", playerVehicleModel), "sultan");
            playerAutoSeat = B("PlayerAutoSeat", true);
            onFootPlayerModel = SafeModeModel(S("OnFootPlayerModel", onFootPlayerModel), "player_zero");
            onFootWeapon = SafeWeaponName(S("OnFootWeapon", onFootWeapon), "WEAPON_CARBINERIFLE");
            onFootWeaponAmmo = Clamp(I("OnFootWeaponAmmo", onFootWeaponAmmo), 1, 9999);
            onFootWeaponTint = Clamp(I("OnFootWeaponTint", onFootWeaponTint), -1, 31);
            onFootWeaponMaxComponents = B("OnFootWeaponMaxComponents", true);
            playerHealth = Clamp(I("PlayerHealth", playerHealth), 100, 2000);
            playerArmor = Clamp(I("PlayerArmor", playerArmor), 0, 1000);
            trackCheckpointCount = Clamp(I("TrackCheckpointCount", trackCheckpointCount), 2, 40);
            trackGuardRails = B("TrackGuardRails", true);
            vehicleTrackProfile = S("VehicleTrackProfile", vehicleTrackProfile).Trim().ToLowerInvariant();
            if (vehicleTrackProfile != "wave" && vehicleTrackProfile != "speed" && vehicleTrackProfile != "technical") vehicleTrackProfile = "wave";
            vehicleTrackWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, F("VehicleTrackWaveAmplitudeMeters", vehicleTrackWaveAmplitudeMeters)));
            vehicleTrackWaveLengthMeters = Math.Max(36f, Math.Min(180f, F("VehicleTrackWaveLengthMeters", vehicleTrackWaveLengthMeters)));
            vehicleTrackDetailLevel = Clamp(I("VehicleTrackDetailLevel", vehicleTrackDetailLevel), 0, 2);
            vehicleTrackObstacleDensity = Clamp(I("VehicleTrackObstacleDensity", vehicleTrackObstacleDensity), 0, 3);
            vehicleTrackGapCount = Clamp(I("VehicleTrackGapCount", vehicleTrackGapCount), 0, 6);
            vehicleTrackGapStartPercent = Math.Max(8f, Math.Min(82f, F("VehicleTrackGapStartPercent", vehicleTrackGapStartPercent)));
            vehicleTrackGapSpacingPercent = Math.Max(8f, Math.Min(45f, F("VehicleTrackGapSpacingPercent", vehicleTrackGapSpacingPercent)));
            vehicleTrackGapLengthMeters = Math.Max(3f, Math.Min(30f, F("VehicleTrackGapLengthMeters", vehicleTrackGapLengthMeters)));
            // The slot list is parsed from a single config string. An empty string is passed when
            // the key is absent, and the layoutVersion < 17 block later adds defaults only if this
            // parse leaves the list empty.
            LoadVehicleTrackSlots(S("VehicleTrackSlots", ""));
            phaseModeEnabled = B("PhaseModeEnabled", false);
            loopPhases = B("LoopPhases", true);
            activePhaseIndex = Clamp(I("ActivePhaseIndex", 0), 0, 5);
            dynamicWaveEnabled = B("DynamicWaveEnabled", false);
            dynamicWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, F("DynamicWaveAmplitudeMeters", 2.4f)));
            dynamicWaveSpeed = Math.Max(0.1f, Math.Min(8f, F("DynamicWaveSpeed", 1.2f)));
            dynamicWaveCount = Clamp(I("DynamicWaveCount", 2), 1, 12);
            dynamicWaveIntervalMs = Clamp(I("DynamicWaveIntervalMs", 12000), 1000, 60000);
            // The phases must be loaded before the ramp length is read, because
            // ApplyTrackPhaseLength depends on trackPhases being filled.
            LoadTrackPhases(S("TrackPhases", ""));
            // These three limits are forced to 0 whatever the files say, and the layoutVersion <
            // 11 block sets them to 0 again.
            maxVehicles = 0;
            maxAnimals = 0;
            maxProps = 0;
            maxActionsPerTick = I("MaxActionsPerTick", maxActionsPerTick);
            entitySafetyGuard = B("EntitySafetyGuard", true);
            // The upper bound here and in the cleanup interval below is the FinishHoldDurationMs
            // constant, not a value of its own.
            emergencyLiveEntityLimit = Clamp(I("EmergencyLiveEntityLimit", emergencyLiveEntityLimit), 250, FinishHoldDurationMs);
            pendingSpawnSafetyLimit = Clamp(I("PendingSpawnSafetyLimit", pendingSpawnSafetyLimit), 500, 20000);
            entityCleanupIntervalMs = Clamp(I("EntityCleanupIntervalMs", entityCleanupIntervalMs), 250, FinishHoldDurationMs);
            // Older configs carried temporary caps; migrate them to the current values.
            if (emergencyLiveEntityLimit == 1800) emergencyLiveEntityLimit = 420;
            if (pendingSpawnSafetyLimit == 6000) pendingSpawnSafetyLimit = 1200;
            // The neighbor limit's upper bound is taken from the LiveMessageQueueLimit constant.
            ghostCollisionNeighborLimit = Clamp(I("GhostCollisionNeighborLimit", ghostCollisionNeighborLimit), 16, LiveMessageQueueLimit);
            healthWatchdogIntervalMs = Clamp(I("HealthWatchdogIntervalMs", healthWatchdogIntervalMs), 1000, 30000);
            rampEntityBudget = Clamp(I("RampEntityBudget", rampEntityBudget), 900, 6000);
            rampBase = new Vector3(F("RampBaseX", rampBase.X), F("RampBaseY", rampBase.Y), F("RampBaseZ", rampBase.Z));
            rampHeading = NormalizeHeading(F("RampHeading", rampHeading));
            rampLengthMeters = Math.Max(120f, Math.Min(3000f, F("RampLengthMeters", rampLengthMeters)));
            // Runs right after the configured length is read, so with phase mode on and at least
            // one phase loaded, ApplyTrackPhaseLength acts on top of RampLengthMeters.
            if (phaseModeEnabled && trackPhases.Count > 0) ApplyTrackPhaseLength();
            rampAngleDegrees = Math.Max(1f, Math.Min(60f, F("RampAngleDegrees", rampAngleDegrees)));
            // floorColumns is read before the stunt ramp and start ramp widths, because their
            // upper bounds are Math.Min(6, floorColumns) and Math.Min(5, floorColumns). For
            // example, floorColumns = 4 caps both at 4.
            floorColumns = Clamp(I("FloorColumns", floorColumns), 3, 10);
            autoMeasureContainer = B("AutoMeasureContainer", true);
            autoOrientContainer = B("AutoOrientContainer", true);
            containerLengthMeters = Math.Max(1f, Math.Min(15f, F("ContainerLengthMeters", containerLengthMeters)));
            containerWidthMeters = Math.Max(0.5f, Math.Min(8f, F("ContainerWidthMeters", containerWidthMeters)));
            containerHeightMeters = Math.Max(0.5f, Math.Min(8f, F("ContainerHeightMeters", containerHeightMeters)));
            seamOverlapMeters = Math.Max(0.01f, Math.Min(0.1f, F("SeamOverlapMeters", seamOverlapMeters)));
            laneOverlapMeters = Math.Max(0f, Math.Min(0.03f, F("LaneOverlapMeters", laneOverlapMeters)));
            // The seam gap is always reset to 0 and never read from the files.
            seamGapMeters = 0f;
            laneGapMeters = Math.Max(0f, Math.Min(0.03f, F("LaneGapMeters", laneGapMeters)));
            // A positive lane gap cancels any lane overlap, so the two never both take effect. For
            // example, a gap of 0.004 together with an overlap of 0.02 ends up as gap 0.004 and
            // overlap 0.
            if (laneGapMeters > 0f) laneOverlapMeters = 0f;

            containerAxisMode = S("ContainerAxisMode", containerAxisMode).Trim().ToLowerInvariant();
            if (containerAxisMode != "auto" && containerAxisMode != "x" && containerAxisMode != "y") containerAxisMode = "auto";

            // The plane lock, the yaw offset, the side wall inset and the center protection
            // interval are fixed values here; their config keys are not read.
            lockContainersToRampPlane = true;
            wallEmbedMeters = Math.Max(0f, Math.Min(0.5f, F("WallEmbedMeters", wallEmbedMeters)));
            containerYawOffsetDegrees = 0f;
            // Called after all three container sizes are bounded, with the values just read. The
            // layoutVersion < 10 block calls it again after replacing those sizes.
            ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false);
            // The value read for SideProtectionLayers is passed as the second argument of the
            // SideWallRows read. The combined result is then bounded to 1..5.
            sideWallRows = Clamp(I("SideWallRows", I("SideProtectionLayers", sideWallRows)), 1, 5);
            sideWallLeanDegrees = Math.Max(0f, Math.Min(70f, F("SideWallLeanDegrees", sideWallLeanDegrees)));
            sideWallInset = 0f;
            centerProtectionEvery = 0;
            stuntRampAngleDegrees = Math.Max(15f, Math.Min(90f, F("StuntRampAngleDegrees", stuntRampAngleDegrees)));
            stuntRampWidthColumns = Clamp(I("StuntRampWidthColumns", stuntRampWidthColumns), 1, Math.Min(6, floorColumns));
            stuntRampLengthSegments = Clamp(I("StuntRampLengthSegments", stuntRampLengthSegments), 1, 4);
            startPlatformRows = Clamp(I("StartPlatformRows", startPlatformRows), 1, 4);
            startPlatformAngleDegrees = Math.Max(0f, Math.Min(25f, F("StartPlatformAngleDegrees", startPlatformAngleDegrees)));
            startProtectionAngleDegrees = Math.Max(5f, Math.Min(60f, F("StartProtectionAngleDegrees", startProtectionAngleDegrees)));
            startRampModel = NormalizeRampPropModel(S("StartRampModel", startRampModel));
            startRampColumns = Clamp(I("StartRampColumns", startRampColumns), 1, Math.Min(5, floorColumns));
            startRampRows = Clamp(I("StartRampRows", startRampRows), 1, 3);
            startSideGuardsEnabled = B("StartSideGuardsEnabled", startSideGuardsEnabled);
            startSideGuardModel = S("StartSideGuardModel", startSideGuardModel);
            if (string.IsNullOrWhiteSpace(startSideGuardModel)) startSideGuardModel = "prop_mp_barrier_02b";
            stuntRampModel = NormalizeRampPropModel(S("StuntRampModel", stuntRampModel));
            startTransitionOverlapMeters = Math.Max(0.04f, Math.Min(0.45f, F("StartTransitionOverlapMeters", startTransitionOverlapMeters)));
            finishTransitionOverlapMeters = Math.Max(0.06f, Math.Min(0.55f, F("FinishTransitionOverlapMeters", finishTransitionOverlapMeters)));
            finishPlatformRows = Clamp(I("FinishPlatformRows", finishPlatformRows), 2, 8);
            finishPlatformColumns = Clamp(I("FinishPlatformColumns", finishPlatformColumns), 3, 12);
            attackRampSegments = Clamp(I("AttackRampSegments", attackRampSegments), 5, 18);
            attackRampRise = Math.Max(1f, Math.Min(5f, F("AttackRampRise", attackRampRise)));
            attackRampsEnabled = B("AttackRampsEnabled", false);
            spawnAheadPercent = Math.Max(-15f, Math.Min(45f, F("SpawnAheadPercent", spawnAheadPercent)));
            spawnHeightMeters = Math.Max(1f, Math.Min(35f, F("SpawnHeightMeters", spawnHeightMeters)));
            spawnLateralSpreadMeters = Math.Max(0f, Math.Min(30f, F("SpawnLateralSpreadMeters", spawnLateralSpreadMeters)));
            spawnDefaultSpeed = Math.Max(0f, Math.Min(80f, F("SpawnDefaultSpeed", spawnDefaultSpeed)));
            spawnDefaultIntervalMs = Clamp(I("SpawnDefaultIntervalMs", spawnDefaultIntervalMs), 0, FinishHoldDurationMs);
            spawnDefaultDirection = S("SpawnDefaultDirection", spawnDefaultDirection).Trim().ToLowerInvariant();
            if (spawnDefaultDirection != "downhill" && spawnDefaultDirection != "uphill" && spawnDefaultDirection != "stationary" && spawnDefaultDirection != "random") spawnDefaultDirection = "downhill";
            spawnFollowPlayer = B("SpawnFollowPlayer", spawnFollowPlayer);
            spawnRatePerSecond = Math.Max(0.1f, Math.Min(120f, F("SpawnRatePerSecond", spawnRatePerSecond)));
            spawnBurstSize = Clamp(I("SpawnBurstSize", spawnBurstSize), 1, 100);
            spawnFrameBudget = Clamp(I("SpawnFrameBudget", spawnFrameBudget), 1, 100);
            spawnSpeedVariance = Math.Max(0f, Math.Min(80f, F("SpawnSpeedVariance", spawnSpeedVariance)));
            spawnLateralVelocityVariance = Math.Max(0f, Math.Min(40f, F("SpawnLateralVelocityVariance", spawnLateralVelocityVariance)));
            spawnVerticalVelocityVariance = Math.Max(0f, Math.Min(40f, F("SpawnVerticalVelocityVariance", spawnVerticalVelocityVariance)));
            spawnOrientation = S("SpawnOrientation", spawnOrientation).Trim().ToLowerInvariant();
            if (spawnOrientation != "aligned" && spawnOrientation != "player" && spawnOrientation != "fixed" && spawnOrientation != "random") spawnOrientation = "aligned";
            spawnYawDegrees = Math.Max(-180f, Math.Min(180f, F("SpawnYawDegrees", spawnYawDegrees)));
            spawnPitchDegrees = Math.Max(-180f, Math.Min(180f, F("SpawnPitchDegrees", spawnPitchDegrees)));
            spawnAngleVarianceDegrees = Math.Max(0f, Math.Min(180f, F("SpawnAngleVarianceDegrees", spawnAngleVarianceDegrees)));
            spawnLongitudinalJitterMeters = Math.Max(0f, Math.Min(30f, F("SpawnLongitudinalJitterMeters", spawnLongitudinalJitterMeters)));
            spawnLateralJitterMeters = Math.Max(0f, Math.Min(30f, F("SpawnLateralJitterMeters", spawnLateralJitterMeters)));
            spawnGhostDurationMs = Clamp(I("SpawnGhostDurationMs", spawnGhostDurationMs), 0, 30000);
            spawnGhostAlpha = Clamp(I("SpawnGhostAlpha", spawnGhostAlpha), 60, 255);
            spawnGhostReleaseOnRamp = B("SpawnGhostReleaseOnRamp", spawnGhostReleaseOnRamp);
            keepParachute = B("KeepParachute", true);
            godMode = B("GodMode", true);
            noRagdoll = B("NoRagdoll", true);
            permanentSuperJump = B("PermanentSuperJump", false);
            vehicleGodMode = B("VehicleGodMode", false);
            runSpeedMultiplier = Math.Max(0.2f, Math.Min(1.49f, F("RunSpeedMultiplier", runSpeedMultiplier)));
            fallRecoveryHeightMeters = Math.Max(8f, Math.Min(100f, F("FallRecoveryHeightMeters", fallRecoveryHeightMeters)));
            containerModel = S("ContainerModel", containerModel);
            if (string.IsNullOrWhiteSpace(containerModel)) containerModel = "prop_container_05a";
            containerModelSecondary = S("ContainerModelSecondary", containerModelSecondary);
            if (string.IsNullOrWhiteSpace(containerModelSecondary)) containerModelSecondary = "prop_container_05mb";
            containerColorMode = NormalizeColorMode(S("ContainerColorMode", containerColorMode));
            menuWeatherIndex = Clamp(I("MenuWeatherIndex", menuWeatherIndex), 0, 3);
            menuHour = Clamp(I("MenuHour", menuHour), 0, 23);
            showInteractionMessages = B("ShowInteractionMessages", true);
            // The horizontal HUD position is snapped to one of two anchors rather than clamped:
            // any value below 0.5 gives 0.15, and 0.5 or more gives 0.85.
            hudX = F("HudX", hudX) < 0.5f ? 0.15f : 0.85f;
            hudY = Math.Max(0.72f, Math.Min(0.93f, F("HudY", hudY)));
            notificationX = Math.Max(0.12f, Math.Min(0.88f, F("NotificationX", notificationX)));
            notificationY = Math.Max(0.06f, Math.Min(0.92f, F("NotificationY", notificationY)));
            winTarget = Clamp(I("WinTarget", winTarget), 1, 99);
            // winTarget must be read first, because it is the upper bound for wins. For example,
            // WinTarget 5 with Wins 8 leaves wins at 5.
            wins = Clamp(I("Wins", wins), 0, winTarget);
            losses = Clamp(I("Losses", losses), 0, 9999);
            podiumSurfaceOffsetMeters = Math.Max(-0.25f, Math.Min(0.6f, F("PodiumSurfaceOffsetMeters", podiumSurfaceOffsetMeters)));
            viewerLabelEnabled = B("ViewerLabelEnabled", viewerLabelEnabled);
            viewerLabelShowCard = B("ViewerLabelShowCard", viewerLabelShowCard);
            viewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, F("ViewerLabelScale", viewerLabelScale)));
            viewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, F("ViewerLabelCardWidthScale", viewerLabelCardWidthScale)));
            viewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, F("ViewerLabelCardHeightScale", viewerLabelCardHeightScale)));
            viewerLabelTextAlpha = Clamp(I("ViewerLabelTextAlpha", viewerLabelTextAlpha), 0, 255);
            viewerLabelBackgroundAlpha = Clamp(I("ViewerLabelBackgroundAlpha", viewerLabelBackgroundAlpha), 0, 255);
            viewerLabelFont = Clamp(I("ViewerLabelFont", viewerLabelFont), 0, 7);
            viewerLabelTextEffect = NormalizeViewerTextEffect(S("ViewerLabelTextEffect", viewerLabelTextEffect));
            viewerLabelDistanceMeters = Math.Max(20f, Math.Min(250f, F("ViewerLabelDistanceMeters", viewerLabelDistanceMeters)));
            viewerLabelColorMode = NormalizeViewerColorMode(S("ViewerLabelColorMode", viewerLabelColorMode));
            viewerLabelColorR = Clamp(I("ViewerLabelColorR", viewerLabelColorR), 0, 255);
            viewerLabelColorG = Clamp(I("ViewerLabelColorG", viewerLabelColorG), 0, 255);
            viewerLabelColorB = Clamp(I("ViewerLabelColorB", viewerLabelColorB), 0, 255);

            giftViewerLabelEnabled = B("GiftViewerLabelEnabled", giftViewerLabelEnabled);
            giftViewerLabelShowCard = B("GiftViewerLabelShowCard", giftViewerLabelShowCard);
            giftViewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, F("GiftViewerLabelScale", giftViewerLabelScale)));
            giftViewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, F("GiftViewerLabelCardWidthScale", giftViewerLabelCardWidthScale)));
            giftViewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, F("GiftViewerLabelCardHeightScale", giftViewerLabelCardHeightScale)));
            giftViewerLabelTextAlpha = Clamp(I("GiftViewerLabelTextAlpha", giftViewerLabelTextAlpha), 0, 255);
            giftViewerLabelBackgroundAlpha = Clamp(I("GiftViewerLabelBackgroundAlpha", giftViewerLabelBackgroundAlpha), 0, 255);
            giftViewerLabelFont = Clamp(I("GiftViewerLabelFont", giftViewerLabelFont), 0, 7);
            giftViewerLabelTextEffect = NormalizeViewerTextEffect(S("GiftViewerLabelTextEffect", giftViewerLabelTextEffect));
            giftViewerLabelColorMode = NormalizeViewerColorMode(S("GiftViewerLabelColorMode", giftViewerLabelColorMode));
            giftViewerLabelColorR = Clamp(I("GiftViewerLabelColorR", giftViewerLabelColorR), 0, 255);
            giftViewerLabelColorG = Clamp(I("GiftViewerLabelColorG", giftViewerLabelColorG), 0, 255);
            giftViewerLabelColorB = Clamp(I("GiftViewerLabelColorB", giftViewerLabelColorB), 0, 255);
            likeViewerLabelEnabled = B("LikeViewerLabelEnabled", likeViewerLabelEnabled);
            likeViewerLabelShowCard = B("LikeViewerLabelShowCard", likeViewerLabelShowCard);
            likeViewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, F("LikeViewerLabelScale", likeViewerLabelScale)));
            likeViewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, F("LikeViewerLabelCardWidthScale", likeViewerLabelCardWidthScale)));
            likeViewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, F("LikeViewerLabelCardHeightScale", likeViewerLabelCardHeightScale)));
            likeViewerLabelTextAlpha = Clamp(I("LikeViewerLabelTextAlpha", likeViewerLabelTextAlpha), 0, 255);
            likeViewerLabelBackgroundAlpha = Clamp(I("LikeViewerLabelBackgroundAlpha", likeViewerLabelBackgroundAlpha), 0, 255);
            likeViewerLabelFont = Clamp(I("LikeViewerLabelFont", likeViewerLabelFont), 0, 7);
            likeViewerLabelTextEffect = NormalizeViewerTextEffect(S("LikeViewerLabelTextEffect", likeViewerLabelTextEffect));
            likeViewerLabelColorMode = NormalizeViewerColorMode(S("LikeViewerLabelColorMode", likeViewerLabelColorMode));
            likeViewerLabelColorR = Clamp(I("LikeViewerLabelColorR", likeViewerLabelColorR), 0, 255);
            likeViewerLabelColorG = Clamp(I("LikeViewerLabelColorG", likeViewerLabelColorG), 0, 255);
            likeViewerLabelColorB = Clamp(I("LikeViewerLabelColorB", likeViewerLabelColorB), 0, 255);
            // These sub-loaders run after the core fields and before the version upgrades. On a
            // first run, ApplyFirstRunOnFootDefaults later clears whatever obstacles
            // LoadObstaclesFromConfig loaded and adds its own.
            LoadScreenDisplayConfig();
            LoadAnimationShortcuts();
            LoadObstaclesFromConfig();
            LoadAutomaticModeConfigFromIni();
            // The upgrade blocks form a chain: each raises layoutVersion to its own number, so one
            // load can pass through several of them. A file saved at version 9 passes through
            // every block, while one at 12 runs only the blocks for 13, 17 and 18. Each block
            // overwrites the listed fields regardless of what the files contained.
            if (layoutVersion < 10)
            {
                layoutVersion = 10;
                autoMeasureContainer = true;
                autoOrientContainer = true;
                containerLengthMeters = 6.06f;
                containerWidthMeters = 2.44f;
                containerHeightMeters = 2.59f;
                seamOverlapMeters = 0.045f;
                laneOverlapMeters = 0.000f;
                seamGapMeters = 0f;
                laneGapMeters = 0.004f;
                containerAxisMode = "auto";
                containerYawOffsetDegrees = 0f;
                lockContainersToRampPlane = true;
                sideWallInset = 0f;
                wallEmbedMeters = 0.1f;
                sideWallRows = 3;
                sideWallLeanDegrees = 8f;
                startPlatformRows = 1;

                startProtectionAngleDegrees = 18f;
                startTransitionOverlapMeters = 0.16f;
                finishTransitionOverlapMeters = 0.20f;
                startRampModel = "prop_mp_ramp_02";
                stuntRampModel = "prop_mp_ramp_02";
                finishPlatformRows = 3;
                // The finish platform is made at least two columns wider than the floor, with a
                // minimum of 7. For example, floorColumns 5 gives 7, and floorColumns 8 gives 10.
                finishPlatformColumns = Math.Max(floorColumns + 2, 7);
                centerProtectionEvery = 0;
                attackRampsEnabled = false;
                spawnAheadPercent = 10f;
                spawnHeightMeters = 8f;
                spawnDefaultIntervalMs = 180;
                keepParachute = true;
                containerColorMode = "single";
                containerModelSecondary = "prop_container_05mb";
                // The container sizes were just replaced, so the fit is recomputed from the new
                // values.
                ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false);
            }

            if (layoutVersion < 11)
            {
                layoutVersion = 11;
                startPlatformAngleDegrees = 6f;
                maxVehicles = 0;
                maxAnimals = 0;
                maxProps = 0;
            }

            if (layoutVersion < 12)
            {
                layoutVersion = 12;
                spawnFollowPlayer = true;
                spawnRatePerSecond = 5.5f;
                spawnSpeedVariance = 6f;
                spawnOrientation = "aligned";
                spawnAngleVarianceDegrees = 18f;
                spawnLongitudinalJitterMeters = 2.5f;
                spawnLateralJitterMeters = 1.5f;
                podiumSurfaceOffsetMeters = 0.02f;
                viewerLabelScale = 0.3f;
                viewerLabelTextAlpha = 188;
                viewerLabelBackgroundAlpha = 132;
                viewerLabelColorMode = "user";
            }

            if (layoutVersion < 13)
            {
                layoutVersion = 13;
                spawnBurstSize = 1;
                spawnFrameBudget = 12;
                spawnLateralVelocityVariance = 3f;
                spawnVerticalVelocityVariance = 2.5f;
                podiumSurfaceOffsetMeters = 0f;
                viewerLabelEnabled = true;
                viewerLabelShowCard = true;
                viewerLabelTextEffect = "outline";
                giftViewerLabelEnabled = true;
                giftViewerLabelShowCard = true;
                giftViewerLabelScale = 0.34f;
                giftViewerLabelTextAlpha = 220;
                giftViewerLabelBackgroundAlpha = 150;
                giftViewerLabelTextEffect = "glow";
                giftViewerLabelColorMode = "user";
                likeViewerLabelEnabled = true;
                likeViewerLabelShowCard = false;
                likeViewerLabelScale = 0.27f;
                likeViewerLabelTextAlpha = 175;
                likeViewerLabelBackgroundAlpha = 92;
                likeViewerLabelTextEffect = "outline";
                likeViewerLabelColorMode = "user";
            }

            if (layoutVersion < 17)
            {
                layoutVersion = 17;
                // Default slots are added only when the file supplied none, so a configured slot
                // list survives this upgrade.
                if (vehicleTrackSlots.Count == 0) AddDefaultVehicleTrackSlots();
            }

            if (layoutVersion < 18)
            {
                layoutVersion = 18;
                phaseModeEnabled = false;
                loopPhases = true;
            }

            // Runs after the upgrade chain so its on-foot layout wins over upgrade values. It also
            // sets layoutVersion to 19 itself, so the next line leaves it unchanged.
            if (isFirstRun) ApplyFirstRunOnFootDefaults();
            if (layoutVersion < 19) layoutVersion = 19;
            // A saved obstacle preset index, bounded to 0..4, replaces the 0 that the first-run
            // defaults may have set. A missing or negative value leaves obstaclePresetIndex as it
            // already is.
            if (savedObstaclePresetIndex >= 0) obstaclePresetIndex = Clamp(savedObstaclePresetIndex, 0, 4);
            // Without a saved index, the ramp preset is derived from the loaded geometry, checked
            // from the steepest angle down. Angle 30 gives 5 and angle 20 gives 2; angle 10 with
            // length 600 gives 3. The first-run layout (angle 9.5, length 430) gives 0.
            rampPresetIndex = savedRampPresetIndex >= 0 ? Clamp(savedRampPresetIndex, 0, 9) : rampAngleDegrees >= 40f ? 4 : rampAngleDegrees >= 24f ? 5 : rampAngleDegrees >= 18f ? 2 : rampLengthMeters > 500f ? 3 : 0;
        }
        catch (Exception error) { lastSaveError = "Falha lendo configuração: " + error.Message; }
    }

    /// <summary>
    /// Switches to an on-foot ramp sprint with a flat, gap-free track shape and a fixed ramp
    /// geometry. It replaces all current obstacles with four containers and marks
    /// firstRunDefaultApplied. It assigns obstaclePresetIndex and layoutVersion directly, so
    /// LoadConfig has to apply its saved preset index after this call.
    /// </summary>
    private void ApplyFirstRunOnFootDefaults()
    {
        firstRunDefaultApplied = true;
        gameplayMode = "onfoot";
        courseMode = "ramp";
        coursePreset = "sprint";
        phaseModeEnabled = false;
        loopPhases = true;
        dynamicWaveEnabled = false;
        vehicleTrackWaveAmplitudeMeters = 0f;
        vehicleTrackGapCount = 0;
        rampLengthMeters = 430f;
        rampAngleDegrees = 9.5f;
        floorColumns = 5;
        sideWallRows = 3;
        sideWallLeanDegrees = 8f;
        trackGuardRails = true;
        startPlatformRows = 1;
        startPlatformAngleDegrees = 6f;
        finishPlatformRows = 3;
        obstaclePresetIndex = 0;
        rampObstacles.Clear();
        // Each obstacle copies containerModel at this moment; when called from LoadConfig, that
        // model has already been read from the files.
        rampObstacles.Add(NewDownhillContainerObstacle("DESCIDA ESQUERDA", 24f, -55f, 15f));
        rampObstacles.Add(NewDownhillContainerObstacle("DESCIDA DIREITA", 42f, 55f, 15f));
        rampObstacles.Add(NewDownhillContainerObstacle("DESCIDA CENTRAL", 61f, 0f, 18f));
        rampObstacles.Add(NewDownhillContainerObstacle("DESCIDA FINAL", 80f, 0f, 21f));
        // Resets the selection to the first of the four obstacles just added, so it always points
        // at a valid entry.
        selectedObstacleIndex = 0;
        layoutVersion = 19;
    }
    /// <summary>
    /// Builds an enabled, non-moving container obstacle with a fresh id in GUID "N" format, which
    /// is 32 hex digits with no hyphens. Height and the motion settings are fixed, and only the
    /// name, progress, lateral offset and pitch come from the caller.
    /// </summary>
    private RampObstacle NewDownhillContainerObstacle(string name, float progress, float lateral, float pitch)
    {
        // Pitch is stored as an absolute value, so -15 and 15 produce the same obstacle.
        RampObstacle obstacle = new RampObstacle{ Id = Guid.NewGuid().ToString("N"), Name = name, Model = containerModel, Kind = "container",
            Progress = progress, Lateral = lateral, Height = 1.22f, Pitch = Math.Abs(pitch), Yaw = 0f, Roll = 0f,
            Moving = false, MoveDistance = 1.2f, MovePeriod = 3000, MoveAxis = "up", Enabled = true };
        // The obstacle is passed through NormalizeObstacle before it is returned, so callers
        // receive it only after that step.
        NormalizeObstacle(obstacle); return obstacle;
    }

    // Shared UTF-8/BOM INI parser.
    private bool LoadIniInto(string file, Dictionary<string, string> target)
    {
        // A blank path or a missing file returns false without touching target.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return false;
        try
        {
            // Read access is opened while allowing others to read, write or delete the file at the
            // same time, so loading does not block on a file another process holds open.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string clean = line.Trim();
                    // Blank lines, lines starting with '#' and lines with no '=' are skipped. A
                    // section header such as [Main] has no '=', so it is ignored and keys from
                    // every section share one flat namespace.
                    if (clean.Length == 0 || clean.StartsWith("#") || !clean.Contains("=")) continue;
                    int index = clean.IndexOf('=');
                    // The line is split at its first '=', so a value may itself contain '='. An
                    // empty key, as in "=x", gives index 0 and is dropped. Repeated keys overwrite
                    // earlier ones, both within a file and across files loaded into the same
                    // target.
                    if (index > 0) target[clean.Substring(0, index).Trim()] = clean.Substring(index + 1).Trim();
                }
            }
            // True means the file was opened and read through, even if it held no usable entries.
            return true;
        }
        catch { return false; }
    }

    private ScreenDisplayConfig DisplayConfig(string id)
    {
        // Linear search comparing ids without regard to case; the first matching display is
        // returned. For example, "Main" matches an entry whose Id is "MAIN".
        for (int i = 0; i < screenDisplays.Count; i++) if (string.Equals(screenDisplays[i].Id, id, StringComparison.OrdinalIgnoreCase)) return screenDisplays[i];
        return null;
    }
    /// <summary>
    /// Returns null only when there are no displays. Otherwise selectedDisplayIndex is bounded into
    /// range for this lookup without being written back: with 3 displays, index 7 returns the entry
    /// at 2 and index -1 returns the one at 0.
    /// </summary>
    private ScreenDisplayConfig CurrentDisplay()
    {
        if (screenDisplays.Count == 0) return null;
        int index = Clamp(selectedDisplayIndex, 0, screenDisplays.Count - 1);
        return screenDisplays[index];
    }
}
