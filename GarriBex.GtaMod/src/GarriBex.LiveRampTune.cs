/*
 * Reads a dictionary of live-tune values into the script's fields. Every numeric value is clamped
 * to a fixed range, and any unrecognized mode string is replaced by a default. Each getter is
 * passed the current field as its fallback. The method compares a ramp geometry signature taken
 * before and after the reads. When the signature changes and a ramp exists or is being built,
 * BeginLiveRampUpdate freezes the player or the player's vehicle and restarts the build in the
 * TUNING state; ReleaseLiveTuneAnchor undoes the freeze. CalibrateContainerGeometry measures the
 * container model to choose its long axis and passes the spans to ApplyContainerFit, using the
 * panel's manual sizes when measuring is off or fails.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
/// <summary>
/// Applies one tune payload in place. Order matters in places: the signature is taken first,
/// floorColumns is set before the stunt and start ramp bounds that depend on it, winTarget is set
/// before wins, and the guard flags are snapshotted before being overwritten.
/// </summary>
private void ApplyLiveRampTune(Dictionary<string, object> p)
{
// Stop the active wave BEFORE adopting new settings.
StopRampWave();
// Taken before any field changes, so the comparison at the end sees only the geometry changes made
// by this payload.
string oldRampGeometrySignature = RampGeometrySignature();

// Gameplay profile: Track chooses On-foot or Vehicle; ramps do not imply vehicle/on-foot.
gameplayMode = GetString(p, "gameplayMode", gameplayMode).Trim().ToLowerInvariant();
// Any other value, including an empty string, becomes "vehicle"; input is trimmed and lowercased
// first, so " OnFoot " is kept as "onfoot".
if (gameplayMode != "vehicle" && gameplayMode != "onfoot") gameplayMode = "vehicle";
courseMode = GetString(p, "courseMode", courseMode).Trim().ToLowerInvariant();
// Only "track" and "ramp" survive; anything else falls back to "track".
if (courseMode != "track" && courseMode != "ramp") courseMode = "track";
coursePreset = GetString(p, "coursePreset", coursePreset).Trim().ToLowerInvariant();
// For example, "Mega-Ramp " becomes "mega-ramp" and is kept, while "drift" becomes "sprint".
if (coursePreset != "sprint" && coursePreset != "circuit" && coursePreset != "mega-ramp" && coursePreset != "obstacle") coursePreset = "sprint";
playerVehicleModel = SafeModeModel(GetString(p, "playerVehicleModel", playerVehicleModel), "sultan");
playerAutoSeat = GetBool(p, "playerAutoSeat", playerAutoSeat);
onFootPlayerModel = SafeModeModel(GetString(p, "onFootPlayerModel", onFootPlayerModel), "player_zero");
onFootWeapon = SafeWeaponName(GetString(p, "onFootWeapon", onFootWeapon), "WEAPON_CARBINERIFLE");
// Ammo is kept within 1..9999, so 0 becomes 1 and 50000 becomes 9999.
onFootWeaponAmmo = Clamp(GetInt(p, "onFootWeaponAmmo", onFootWeaponAmmo), 1, 9999);
// The lower bound of -1 is allowed alongside the 0..31 tint range.
onFootWeaponTint = Clamp(GetInt(p, "onFootWeaponTint", onFootWeaponTint), -1, 31);
onFootWeaponMaxComponents = GetBool(p, "onFootWeaponMaxComponents", onFootWeaponMaxComponents);
// Health cannot drop below 100, so a payload of 0 still leaves the player with 100.
playerHealth = Clamp(GetInt(p, "playerHealth", playerHealth), 100, 2000);
playerArmor = Clamp(GetInt(p, "playerArmor", playerArmor), 0, 1000);
// A track always has between 2 and 40 checkpoints.
trackCheckpointCount = Clamp(GetInt(p, "trackCheckpointCount", trackCheckpointCount), 2, 40);
trackGuardRails = GetBool(p, "trackGuardRails", trackGuardRails);
vehicleTrackProfile = GetString(p, "vehicleTrackProfile", vehicleTrackProfile).Trim().ToLowerInvariant();
if (vehicleTrackProfile != "wave" && vehicleTrackProfile != "speed" && vehicleTrackProfile != "technical") vehicleTrackProfile = "wave";
// The Math.Max(lo, Math.Min(hi, v)) pattern used throughout clamps v into [lo, hi]: 12 becomes 8
// and -3 becomes 0.
vehicleTrackWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, GetFloat(p, "vehicleTrackWaveAmplitudeMeters", vehicleTrackWaveAmplitudeMeters)));
// Wave length is clamped to 36..180 m, so the shortest wave is never below 36 m.
vehicleTrackWaveLengthMeters = Math.Max(36f, Math.Min(180f, GetFloat(p, "vehicleTrackWaveLengthMeters", vehicleTrackWaveLengthMeters)));
vehicleTrackDetailLevel = Clamp(GetInt(p, "vehicleTrackDetailLevel", vehicleTrackDetailLevel), 0, 2);
vehicleTrackObstacleDensity = Clamp(GetInt(p, "vehicleTrackObstacleDensity", vehicleTrackObstacleDensity), 0, 3);
vehicleTrackGapCount = Clamp(GetInt(p, "vehicleTrackGapCount", vehicleTrackGapCount), 0, 6);
// Gap start is a percentage of the track, limited to 8..82; spacing between gaps is limited
// separately to 8..45.
vehicleTrackGapStartPercent = Math.Max(8f, Math.Min(82f, GetFloat(p, "vehicleTrackGapStartPercent", vehicleTrackGapStartPercent)));
vehicleTrackGapSpacingPercent = Math.Max(8f, Math.Min(45f, GetFloat(p, "vehicleTrackGapSpacingPercent", vehicleTrackGapSpacingPercent)));
vehicleTrackGapLengthMeters = Math.Max(3f, Math.Min(30f, GetFloat(p, "vehicleTrackGapLengthMeters", vehicleTrackGapLengthMeters)));
// Slot definitions are reloaded only when the key is present; a payload without it leaves the
// previous slots in place.
if (p.ContainsKey("vehicleTrackSlots")) LoadVehicleTrackSlotDefinitions(p["vehicleTrackSlots"]);
phaseModeEnabled = GetBool(p, "phaseModeEnabled", phaseModeEnabled);
loopPhases = GetBool(p, "loopPhases", loopPhases);
// The phase index is kept within 0..5.
activePhaseIndex = Clamp(GetInt(p, "activePhaseIndex", activePhaseIndex), 0, 5);
dynamicWaveEnabled = GetBool(p, "dynamicWaveEnabled", dynamicWaveEnabled);
dynamicWaveAmplitudeMeters = Math.Max(0f, Math.Min(8f, GetFloat(p, "dynamicWaveAmplitudeMeters", dynamicWaveAmplitudeMeters)));
// The wave speed floor is 0.1, so a payload of 0 still gives a moving wave.
dynamicWaveSpeed = Math.Max(0.1f, Math.Min(8f, GetFloat(p, "dynamicWaveSpeed", dynamicWaveSpeed)));
dynamicWaveCount = Clamp(GetInt(p, "dynamicWaveCount", dynamicWaveCount), 1, 12);
// The interval between dynamic waves stays within 1 to 60 seconds.
dynamicWaveIntervalMs = Clamp(GetInt(p, "dynamicWaveIntervalMs", dynamicWaveIntervalMs), 1000, 60000);
// Phase definitions are loaded before the ramp length is read, so ApplyTrackPhaseLength further
// down sees the new phases.
if (p.ContainsKey("trackPhases")) LoadTrackPhaseDefinitions(p["trackPhases"]);

// Construction geometry.
rampBase = new Vector3(
GetFloat(p, "rampBaseX", rampBase.X),
GetFloat(p, "rampBaseY", rampBase.Y),
GetFloat(p, "rampBaseZ", rampBase.Z));
// The heading passes through NormalizeHeading before it is stored.
rampHeading = NormalizeHeading(GetFloat(p, "rampHeading", rampHeading));
// The panel length is clamped to 120..3000 m before phase mode gets its turn on the next line.
rampLengthMeters = Math.Max(120f, Math.Min(3000f, GetFloat(p, "rampLengthMeters", rampLengthMeters)));
// Runs only in phase mode, after both the phase definitions and the clamped panel length are in
// place.
if (phaseModeEnabled) ApplyTrackPhaseLength();
rampAngleDegrees = Math.Max(1f, Math.Min(60f, GetFloat(p, "rampAngleDegrees", rampAngleDegrees)));
floorColumns = Clamp(GetInt(p, "floorColumns", floorColumns), 3, 10);
seamOverlapMeters = Math.Max(0.01f, Math.Min(0.1f, GetFloat(p, "seamOverlapMeters", seamOverlapMeters)));
laneOverlapMeters = Math.Max(0f, Math.Min(0.03f, GetFloat(p, "laneOverlapMeters", laneOverlapMeters)));
// The seam gap is forced to zero whatever the payload sends.
seamGapMeters = 0f;
// A positive lane gap zeroes the lane overlap read just above. For example, gap 0.02 with overlap
// 0.03 ends as gap 0.02 and overlap 0.
laneGapMeters = Math.Max(0f, Math.Min(0.03f, GetFloat(p, "laneGapMeters", laneGapMeters)));
// A lateral gap replaces the lateral overlap.
if (laneGapMeters > 0f) laneOverlapMeters = 0f;
containerAxisMode = GetString(p, "containerAxisMode", containerAxisMode).Trim().ToLowerInvariant();
// "auto", "x" and "y" are the only accepted axis modes; anything else becomes "auto".
if (containerAxisMode != "auto" && containerAxisMode != "x" && containerAxisMode != "y") containerAxisMode = "auto";
// Always keep containers aligned to the ramp plane.
lockContainersToRampPlane = true;
wallEmbedMeters = Math.Max(0f, Math.Min(0.5f, GetFloat(p, "wallEmbedMeters", wallEmbedMeters)));
autoMeasureContainer = GetBool(p, "autoMeasureContainer", autoMeasureContainer);
autoOrientContainer = GetBool(p, "autoOrientContainer", autoOrientContainer);
// These manual dimensions are the ones CalibrateContainerGeometry uses when auto-measure is off or
// measuring fails.
containerLengthMeters = Math.Max(1f, Math.Min(15f, GetFloat(p, "containerLengthMeters", containerLengthMeters)));
containerWidthMeters = Math.Max(0.5f, Math.Min(8f, GetFloat(p, "containerWidthMeters", containerWidthMeters)));
containerHeightMeters = Math.Max(0.5f, Math.Min(8f, GetFloat(p, "containerHeightMeters", containerHeightMeters)));
// The yaw offset is always reset to zero, whatever the payload sends.
containerYawOffsetDegrees = 0f;
string tuneContainerModel = GetString(p, "containerModel", containerModel).Trim();
// A blank or whitespace-only model keeps the previous model instead of clearing it.
if (tuneContainerModel.Length > 0) containerModel = tuneContainerModel;

string tuneContainerModelSecondary = GetString(p, "containerModelSecondary", containerModelSecondary).Trim();
// The secondary model follows the same rule: an empty string leaves it unchanged.
if (tuneContainerModelSecondary.Length > 0) containerModelSecondary = tuneContainerModelSecondary;
containerColorMode = NormalizeColorMode(GetString(p, "containerColorMode", containerColorMode));

// Proteções laterais e stunt ramps
sideWallRows = Clamp(GetInt(p, "sideWallRows", sideWallRows), 1, 5);
// Side wall lean is clamped to 0..70 degrees.
sideWallLeanDegrees = Math.Max(0f, Math.Min(70f, GetFloat(p, "sideWallLeanDegrees", sideWallLeanDegrees)));
sideWallInset = 0f;
// Embeds centrais entre pistas foram removidos do produto final.
centerProtectionEvery = 0; // fixo ZERO: nunca gera contêineres auxiliares escondidos no centro da pista
stuntRampAngleDegrees = Math.Max(15f, Math.Min(90f, GetFloat(p, "stuntRampAngleDegrees", stuntRampAngleDegrees)));
stuntRampModel = NormalizeRampPropModel(GetString(p, "stuntRampModel", stuntRampModel));
// The upper bound depends on floorColumns, set earlier in this method. With floorColumns 4 the
// width is at most 4; with floorColumns 10 it is capped at 6.
stuntRampWidthColumns = Clamp(GetInt(p, "stuntRampWidthColumns", stuntRampWidthColumns), 1, Math.Min(6, floorColumns));
stuntRampLengthSegments = Clamp(GetInt(p, "stuntRampLengthSegments", stuntRampLengthSegments), 1, 4);

// Start Station and finish platform.
startPlatformRows = Clamp(GetInt(p, "startPlatformRows", startPlatformRows), 1, 4);
startPlatformAngleDegrees = Math.Max(0f, Math.Min(25f, GetFloat(p, "startPlatformAngleDegrees", startPlatformAngleDegrees)));
startProtectionAngleDegrees = Math.Max(5f, Math.Min(60f, GetFloat(p, "startProtectionAngleDegrees", startProtectionAngleDegrees)));
startRampModel = NormalizeRampPropModel(GetString(p, "startRampModel", startRampModel));
// floorColumns is at least 3, so this range is never empty: with 3 columns the start ramp spans
// 1..3, and with 8 columns it spans 1..5.
startRampColumns = Clamp(GetInt(p, "startRampColumns", startRampColumns), 1, Math.Min(5, floorColumns));
startRampRows = Clamp(GetInt(p, "startRampRows", startRampRows), 1, 3);
startSideGuardsEnabled = GetBool(p, "startSideGuardsEnabled", startSideGuardsEnabled);
startSideGuardModel = GetString(p, "startSideGuardModel", startSideGuardModel);
// A null or whitespace model falls back to the barrier prop; non-blank values are stored
// untrimmed.
if (string.IsNullOrWhiteSpace(startSideGuardModel)) startSideGuardModel = "prop_mp_barrier_02b";
startTransitionOverlapMeters = Math.Max(0.04f, Math.Min(0.45f, GetFloat(p, "startTransitionOverlapMeters", startTransitionOverlapMeters)));
finishTransitionOverlapMeters = Math.Max(0.06f, Math.Min(0.55f, GetFloat(p, "finishTransitionOverlapMeters", finishTransitionOverlapMeters)));
finishPlatformRows = Clamp(GetInt(p, "finishPlatformRows", finishPlatformRows), 2, 8);
finishPlatformColumns = Clamp(GetInt(p, "finishPlatformColumns", finishPlatformColumns), 3, 12);
// The attack ramp always has between 5 and 18 segments, with a rise of 1..5.
attackRampSegments = Clamp(GetInt(p, "attackRampSegments", attackRampSegments), 5, 18);
attackRampRise = Math.Max(1f, Math.Min(5f, GetFloat(p, "attackRampRise", attackRampRise)));
attackRampsEnabled = GetBool(p, "attackRampsEnabled", attackRampsEnabled);

// Spawn em fluxo.
spawnAheadPercent = Math.Max(-15f, Math.Min(45f, GetFloat(p, "spawnAheadPercent", spawnAheadPercent)));
spawnHeightMeters = Math.Max(1f, Math.Min(35f, GetFloat(p, "spawnHeightMeters", spawnHeightMeters)));
spawnLateralSpreadMeters = Math.Max(0f, Math.Min(30f, GetFloat(p, "spawnLateralSpread", spawnLateralSpreadMeters)));
spawnDefaultSpeed = Math.Max(0f, Math.Min(80f, GetFloat(p, "spawnDefaultSpeed", spawnDefaultSpeed)));
// The upper bound reuses the FinishHoldDurationMs constant, so the default spawn interval can
// never exceed it.
spawnDefaultIntervalMs = Clamp(GetInt(p, "spawnDefaultIntervalMs", spawnDefaultIntervalMs), 0, FinishHoldDurationMs);
spawnDefaultDirection = GetString(p, "spawnDefaultDirection", spawnDefaultDirection).Trim().ToLowerInvariant();
// Unknown directions fall back to "downhill".
if (spawnDefaultDirection != "downhill" && spawnDefaultDirection != "uphill" && spawnDefaultDirection != "stationary" && spawnDefaultDirection != "random") spawnDefaultDirection = "downhill";
spawnFollowPlayer = GetBool(p, "spawnFollowPlayer", spawnFollowPlayer);
// Spawn em fluxo: taxa/rajada/orientação.
spawnRatePerSecond = Math.Max(0.1f, Math.Min(120f, GetFloat(p, "spawnRatePerSecond", spawnRatePerSecond)));
spawnBurstSize = Clamp(GetInt(p, "spawnBurstSize", spawnBurstSize), 1, 100);
spawnFrameBudget = Clamp(GetInt(p, "spawnFrameBudget", spawnFrameBudget), 1, 100);
spawnSpeedVariance = Math.Max(0f, Math.Min(80f, GetFloat(p, "spawnSpeedVariance", spawnSpeedVariance)));
spawnLateralVelocityVariance = Math.Max(0f, Math.Min(40f, GetFloat(p, "spawnLateralVelocityVariance", spawnLateralVelocityVariance)));
spawnVerticalVelocityVariance = Math.Max(0f, Math.Min(40f, GetFloat(p, "spawnVerticalVelocityVariance", spawnVerticalVelocityVariance)));
spawnOrientation = GetString(p, "spawnOrientation", spawnOrientation).Trim().ToLowerInvariant();
// Unknown orientations fall back to "aligned".
if (spawnOrientation != "aligned" && spawnOrientation != "player" && spawnOrientation != "fixed" && spawnOrientation != "random") spawnOrientation = "aligned";
spawnYawDegrees = Math.Max(-180f, Math.Min(180f, GetFloat(p, "spawnYawDegrees", spawnYawDegrees)));
spawnPitchDegrees = Math.Max(-180f, Math.Min(180f, GetFloat(p, "spawnPitchDegrees", spawnPitchDegrees)));
spawnAngleVarianceDegrees = Math.Max(0f, Math.Min(180f, GetFloat(p, "spawnAngleVarianceDegrees", spawnAngleVarianceDegrees)));
spawnLongitudinalJitterMeters = Math.Max(0f, Math.Min(30f, GetFloat(p, "spawnLongitudinalJitterMeters", spawnLongitudinalJitterMeters)));
spawnLateralJitterMeters = Math.Max(0f, Math.Min(30f, GetFloat(p, "spawnLateralJitterMeters", spawnLateralJitterMeters)));
spawnGhostDurationMs = Clamp(GetInt(p, "spawnGhostDurationMs", spawnGhostDurationMs), 0, 30000);
// Ghost alpha never goes below 60, so ghosted spawns stay partly visible.
spawnGhostAlpha = Clamp(GetInt(p, "spawnGhostAlpha", spawnGhostAlpha), 60, 255);
spawnGhostReleaseOnRamp = GetBool(p, "spawnGhostReleaseOnRamp", spawnGhostReleaseOnRamp);

// Hazard obstacles (local JSON-style lists from the custom panel)
if (p.ContainsKey("obstacles")) LoadObstacleDefinitions(p["obstacles"]);

// Snapshots of the three guard flags taken before the payload overwrites them. They are compared
// at the end to detect a change from on to off.
bool oldGodMode = godMode;
bool oldNoRagdoll = noRagdoll;
bool oldVehGod = vehicleGodMode;
keepParachute = GetBool(p, "keepParachute", keepParachute);
godMode = GetBool(p, "godMode", godMode);
noRagdoll = GetBool(p, "noRagdoll", noRagdoll);
permanentSuperJump = GetBool(p, "permanentSuperJump", permanentSuperJump);
// The run speed multiplier stays within 0.2..1.49.
runSpeedMultiplier = Math.Max(0.2f, Math.Min(1.49f, GetFloat(p, "runSpeedMultiplier", runSpeedMultiplier)));
vehicleGodMode = GetBool(p, "vehicleGodMode", vehicleGodMode);
autoRespawn = GetBool(p, "autoRespawn", autoRespawn);
resetToStartOnFall = GetBool(p, "resetToStartOnFall", resetToStartOnFall);
fallRecoveryHeightMeters = Math.Max(8f, Math.Min(100f, GetFloat(p, "fallRecoveryHeightMeters", fallRecoveryHeightMeters)));
// The vehicle, animal and prop caps are forced to zero whatever the payload sends.
maxVehicles = 0;
maxAnimals = 0;
maxProps = 0;
maxActionsPerTick = Clamp(GetInt(p, "maxActionsPerTick", maxActionsPerTick), 1, 20);
entitySafetyGuard = GetBool(p, "entitySafetyGuard", entitySafetyGuard);
// Safety limits updated from the Live Studio/Safety panel; every value is clamped.
emergencyLiveEntityLimit = Clamp(GetInt(p, "emergencyLiveEntityLimit", emergencyLiveEntityLimit), 250, FinishHoldDurationMs);
pendingSpawnSafetyLimit = Clamp(GetInt(p, "pendingSpawnSafetyLimit", pendingSpawnSafetyLimit), 500, 20000);
entityCleanupIntervalMs = Clamp(GetInt(p, "entityCleanupIntervalMs", entityCleanupIntervalMs), 250, FinishHoldDurationMs);
// The neighbour limit is capped by LiveMessageQueueLimit.
ghostCollisionNeighborLimit = Clamp(GetInt(p, "ghostCollisionNeighborLimit", ghostCollisionNeighborLimit), 16, LiveMessageQueueLimit);
healthWatchdogIntervalMs = Clamp(GetInt(p, "healthWatchdogIntervalMs", healthWatchdogIntervalMs), 1000, 30000);
// The ramp entity budget stays within 900..6000.
rampEntityBudget = Clamp(GetInt(p, "rampEntityBudget", rampEntityBudget), 900, 6000);

showHud = GetBool(p, "showHud", showHud);
showInteractionMessages = GetBool(p, "showInteractionMessages", showInteractionMessages);
// The HUD X position is snapped to one of two sides: 0.3 becomes 0.15, while 0.5 or higher becomes
// 0.85.
hudX = GetFloat(p, "hudX", hudX) < 0.5f ? 0.15f : 0.85f;
hudY = Math.Max(0.72f, Math.Min(0.93f, GetFloat(p, "hudY", hudY)));
// The default scale is taken from the existing hud display block, or 1 when that block is absent,
// and the result is then clamped to 0.6..1.4.
float liveHudScale = ClampF(GetFloat(p, "hudScale", DisplayConfig("hud") != null ? DisplayConfig("hud").Scale : 1f), 0.6f, 1.4f);
notificationX = Math.Max(0.12f, Math.Min(0.88f, GetFloat(p, "notificationX", notificationX)));
notificationY = Math.Max(0.06f, Math.Min(0.92f, GetFloat(p, "notificationY", notificationY)));
// Keep the nested display blocks and the compatibility fields synchronized
// for both the HUD and the notification.
ScreenDisplayConfig liveHud = DisplayConfig("hud");
// The scale is written only when the hud block exists; otherwise liveHudScale is computed and
// discarded.
if (liveHud != null) { liveHud.Enabled = showHud; liveHud.X = hudX; liveHud.Y = hudY; liveHud.Scale = liveHudScale; }
ScreenDisplayConfig liveNotification = DisplayConfig("interaction");
// The notification block receives position and visibility but no scale.
if (liveNotification != null) { liveNotification.Enabled = showInteractionMessages; liveNotification.X = notificationX; liveNotification.Y = notificationY; }

winTarget = Clamp(GetInt(p, "winTarget", winTarget), 1, 99);
// wins is clamped against the winTarget set on the previous line, so lowering the target to 3
// while wins is 5 leaves wins at 3.
wins = Clamp(GetInt(p, "wins", wins), 0, winTarget);
losses = Clamp(GetInt(p, "losses", losses), 0, 9999);
// A negative offset is allowed here, down to -0.25 m.
podiumSurfaceOffsetMeters = Math.Max(-0.25f, Math.Min(0.6f, GetFloat(p, "podiumSurfaceOffsetMeters", podiumSurfaceOffsetMeters)));

// Viewer labels
viewerLabelEnabled = GetBool(p, "viewerLabelEnabled", viewerLabelEnabled);
// The standard, gift and like label groups use the same ranges. Only the standard group reads a
// draw distance.
viewerLabelShowCard = GetBool(p, "viewerLabelShowCard", viewerLabelShowCard);
viewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, GetFloat(p, "viewerLabelScale", viewerLabelScale)));
viewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "viewerLabelCardWidthScale", viewerLabelCardWidthScale)));
viewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "viewerLabelCardHeightScale", viewerLabelCardHeightScale)));
viewerLabelTextAlpha = Clamp(GetInt(p, "viewerLabelTextAlpha", viewerLabelTextAlpha), 0, 255);
viewerLabelBackgroundAlpha = Clamp(GetInt(p, "viewerLabelBackgroundAlpha", viewerLabelBackgroundAlpha), 0, 255);
// The font index is kept within 0..7, and the same range applies to all three groups.
viewerLabelFont = Clamp(GetInt(p, "viewerLabelFont", viewerLabelFont), 0, 7);
viewerLabelTextEffect = NormalizeViewerTextEffect(GetString(p, "viewerLabelTextEffect", viewerLabelTextEffect));
// The draw distance is clamped to 20..250 m.
viewerLabelDistanceMeters = Math.Max(20f, Math.Min(250f, GetFloat(p, "viewerLabelDistanceMeters", viewerLabelDistanceMeters)));
viewerLabelColorMode = NormalizeViewerColorMode(GetString(p, "viewerLabelColorMode", viewerLabelColorMode));
viewerLabelColorR = Clamp(GetInt(p, "viewerLabelColorR", viewerLabelColorR), 0, 255);
viewerLabelColorG = Clamp(GetInt(p, "viewerLabelColorG", viewerLabelColorG), 0, 255);
viewerLabelColorB = Clamp(GetInt(p, "viewerLabelColorB", viewerLabelColorB), 0, 255);
// The gift group mirrors the standard ranges but has no distance field.
giftViewerLabelEnabled = GetBool(p, "giftViewerLabelEnabled", giftViewerLabelEnabled);
giftViewerLabelShowCard = GetBool(p, "giftViewerLabelShowCard", giftViewerLabelShowCard);
giftViewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, GetFloat(p, "giftViewerLabelScale", giftViewerLabelScale)));
giftViewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "giftViewerLabelCardWidthScale", giftViewerLabelCardWidthScale)));
giftViewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "giftViewerLabelCardHeightScale", giftViewerLabelCardHeightScale)));
giftViewerLabelTextAlpha = Clamp(GetInt(p, "giftViewerLabelTextAlpha", giftViewerLabelTextAlpha), 0, 255);
giftViewerLabelBackgroundAlpha = Clamp(GetInt(p, "giftViewerLabelBackgroundAlpha", giftViewerLabelBackgroundAlpha), 0, 255);
giftViewerLabelFont = Clamp(GetInt(p, "giftViewerLabelFont", giftViewerLabelFont), 0, 7);
giftViewerLabelTextEffect = NormalizeViewerTextEffect(GetString(p, "giftViewerLabelTextEffect", giftViewerLabelTextEffect));
giftViewerLabelColorMode = NormalizeViewerColorMode(GetString(p, "giftViewerLabelColorMode", giftViewerLabelColorMode));
giftViewerLabelColorR = Clamp(GetInt(p, "giftViewerLabelColorR", giftViewerLabelColorR), 0, 255);
giftViewerLabelColorG = Clamp(GetInt(p, "giftViewerLabelColorG", giftViewerLabelColorG), 0, 255);
giftViewerLabelColorB = Clamp(GetInt(p, "giftViewerLabelColorB", giftViewerLabelColorB), 0, 255);
// The like group repeats the gift group's fields and ranges.
likeViewerLabelEnabled = GetBool(p, "likeViewerLabelEnabled", likeViewerLabelEnabled);
likeViewerLabelShowCard = GetBool(p, "likeViewerLabelShowCard", likeViewerLabelShowCard);
likeViewerLabelScale = Math.Max(0.12f, Math.Min(0.8f, GetFloat(p, "likeViewerLabelScale", likeViewerLabelScale)));
likeViewerLabelCardWidthScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "likeViewerLabelCardWidthScale", likeViewerLabelCardWidthScale)));
likeViewerLabelCardHeightScale = Math.Max(0.45f, Math.Min(2.4f, GetFloat(p, "likeViewerLabelCardHeightScale", likeViewerLabelCardHeightScale)));
likeViewerLabelTextAlpha = Clamp(GetInt(p, "likeViewerLabelTextAlpha", likeViewerLabelTextAlpha), 0, 255);
likeViewerLabelBackgroundAlpha = Clamp(GetInt(p, "likeViewerLabelBackgroundAlpha", likeViewerLabelBackgroundAlpha), 0, 255);
likeViewerLabelFont = Clamp(GetInt(p, "likeViewerLabelFont", likeViewerLabelFont), 0, 7);
likeViewerLabelTextEffect = NormalizeViewerTextEffect(GetString(p, "likeViewerLabelTextEffect", likeViewerLabelTextEffect));
likeViewerLabelColorMode = NormalizeViewerColorMode(GetString(p, "likeViewerLabelColorMode", likeViewerLabelColorMode));
likeViewerLabelColorR = Clamp(GetInt(p, "likeViewerLabelColorR", likeViewerLabelColorR), 0, 255);
likeViewerLabelColorG = Clamp(GetInt(p, "likeViewerLabelColorG", likeViewerLabelColorG), 0, 255);
likeViewerLabelColorB = Clamp(GetInt(p, "likeViewerLabelColorB", likeViewerLabelColorB), 0, 255);

// Re-applies the last measured container dimensions with false, the same flag passed on every path
// of CalibrateContainerGeometry that does not use a fresh measurement.
ApplyContainerFit(measuredContainerLength, measuredContainerWidth, measuredContainerHeight, false);

// Delta apply: revert a guard ONLY if the menu actually flipped it off.
if (oldGodMode && !godMode) { try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false); } catch {} }
// Ragdoll is re-enabled only on a change from on to off. A guard that stays on, or was already
// off, gets no native call.
if (oldNoRagdoll && !noRagdoll)
{
// A null character skips the call, and any exception is swallowed so the tune still finishes.
try { if (Game.Player.Character != null) Function.Call(Hash.SET_PED_CAN_RAGDOLL, Game.Player.Character.Handle, true); } catch {}
}
if (oldVehGod && !vehicleGodMode)
{
// Vehicle invincibility is cleared only when the player is in a vehicle at this moment; any
// exception is swallowed.
try { if (Game.Player.Character.CurrentVehicle != null) Function.Call(Hash.SET_ENTITY_INVINCIBLE, Game.Player.Character.CurrentVehicle.Handle, false); } catch {}
}

// Geometry changes invalidate meshes already spawned; refresh them live
// when the ramp is built or still building.
if (oldRampGeometrySignature != RampGeometrySignature())
{
// menuDirty is set on any geometry change, even when ramp mode is off.
menuDirty = true;
// A live rebuild starts only when ramp mode is on and props exist or a build is in progress.
// Otherwise the new geometry is left in the fields.
if (rampModeEnabled && (rampProps.Count > 0 || rampBuilding)) BeginLiveRampUpdate();
}
}

/// <summary>
/// Stops the wave itself as well, so it holds even when it is not reached through
/// ApplyLiveRampUpdate's own call.
/// </summary>
private void BeginLiveRampUpdate()
{
StopRampWave();
// The state snapshot and freeze happen only on the first call of a refresh. A second tune during
// the same refresh does not overwrite stateBeforeLiveUpdate with TUNING or re-pick the anchor.
if (!liveRampUpdate)
{
// Remember the state before the tune. While running or paused, the player
// (or the player's vehicle) is frozen in place while the ramp is refreshed.
stateBeforeLiveUpdate = state == "PREPARING" ? "IDLE" : state;
try
{
// Only RUNNING or PAUSED freezes anything. From IDLE the player stays free.
if (stateBeforeLiveUpdate == "RUNNING" || stateBeforeLiveUpdate == "PAUSED")
{
Ped pedAnchor = Game.Player.Character;
// The vehicle is frozen when the player is in one; otherwise the player's ped is frozen.
liveTuneAnchor = pedAnchor.CurrentVehicle != null ? (Entity)pedAnchor.CurrentVehicle : pedAnchor;
Function.Call(Hash.FREEZE_ENTITY_POSITION, liveTuneAnchor.Handle, true);
}
}
catch { liveTuneAnchor = null; }
}
liveRampUpdate = true;
// Clearing startAfterBuild and resetting buildIndex to 0 restarts the build from its first piece,
// under the TUNING state.
startAfterBuild = false;
rampBuilding = true; buildIndex = 0; state = "TUNING";
}

/// <summary>
/// Unfreezes the anchor only if the entity still exists. The field is cleared even when the native
/// call throws, so a second call does nothing.
/// </summary>
private void ReleaseLiveTuneAnchor()
{
// Unfreeze the player or vehicle after a live refresh.
try { if (Exists(liveTuneAnchor)) Function.Call(Hash.FREEZE_ENTITY_POSITION, liveTuneAnchor.Handle, false); } catch {}
liveTuneAnchor = null;
}
/// <summary>
/// Picks the container's long axis and size, then passes them to ApplyContainerFit. Every failure
/// path uses the panel sizes, with "x" mode meaning an X long axis and "auto" or "y" meaning Y.
/// </summary>
private void CalibrateContainerGeometry()
{
if (!autoMeasureContainer)
{
// Keep the panel's manual width separate from the model's trailer length.
measuredLongAxisIsX = containerAxisMode == "x";
ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false);
return;
}
try
{
Model measureModel = new Model(containerModel);
// An invalid model, or one not in the CD image, falls back to the panel sizes before any load
// request.
if (!measureModel.IsValid || !measureModel.IsInCdImage) { measuredLongAxisIsX=containerAxisMode=="x"; ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false); return; }
// Requests the model with a 100 ms timeout; if it is still not loaded, the next line falls back to
// the panel sizes.
measureModel.Request(100);
if (!measureModel.IsLoaded) { measuredLongAxisIsX=containerAxisMode=="x"; ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false); return; }
// Both output arguments are disposed by the using blocks after the dimensions are read.
using (OutputArgument minArg=new OutputArgument()) using (OutputArgument maxArg=new OutputArgument())
{
Function.Call(Hash.GET_MODEL_DIMENSIONS, measureModel.Hash, minArg, maxArg);
Vector3 minimum=minArg.GetResult<Vector3>(), maximum=maxArg.GetResult<Vector3>();
// Spans are absolute differences between the model's min and max corners. A span of 0.25 m or less
// on any axis counts as a failed measurement. With mode auto, autoOrient on, xSpan 2.5 and ySpan
// 12, the long axis is Y and the fit gets (12, 2.5, zSpan, true); swapping the spans picks X. With
// autoOrient off in auto mode, the long axis is always Y.
float xSpan=Math.Abs(maximum.X-minimum.X), ySpan=Math.Abs(maximum.Y-minimum.Y), zSpan=Math.Abs(maximum.Z-minimum.Z);
// Measured trailer dimensions: longitudinal = Y and lateral = X, unless
// the X axis is forced or chosen by auto-orientation.
if (xSpan>0.25f && ySpan>0.25f && zSpan>0.25f) { bool forceX=containerAxisMode=="x"; bool forceY=containerAxisMode=="y"; measuredLongAxisIsX=forceX || (!forceY && autoOrientContainer && xSpan>ySpan); if (!autoOrientContainer && !forceX && !forceY) measuredLongAxisIsX=false; ApplyContainerFit(measuredLongAxisIsX ? xSpan : ySpan, measuredLongAxisIsX ? ySpan : xSpan, zSpan, true); SendEvent("RAMP_AXIS_LOCK", (measuredLongAxisIsX?"Eixo X":"Eixo Y")+" travado para CIMA da rampa • superfície coplanar"); }
else { measuredLongAxisIsX=containerAxisMode=="x"; ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false); }
}
// Releases the model once it has been measured.
measureModel.MarkAsNoLongerNeeded();
}
catch { measuredLongAxisIsX=containerAxisMode=="x"; ApplyContainerFit(containerLengthMeters, containerWidthMeters, containerHeightMeters, false); }
}
}
