/*
 * Holds one mutable configuration object for a course built from shipping containers. It covers
 * the player, vehicle track, phases, waves, container geometry, spawning, HUD, viewer labels and
 * entity limits. Property initializers give the defaults for a new instance. Normalize brings a
 * loaded instance up to date: it compares the stored LayoutVersion with 18 and resets groups of
 * fields for older layouts, then trims and clamps every field it handles into its allowed range or
 * value set. It then derives Spacing, Rise, Segments, LengthMeters and Width from the clamped
 * container size, angle and column count, so those five values should be read after Normalize
 * rather than set by hand.
 */
namespace GarriBex.Core.Models;

/// <summary>
/// Every property is settable, and nothing checks a value until Normalize is called. Several
/// geometry properties are overwritten there, so values written to them directly do not last past
/// the next Normalize call.
/// </summary>
public sealed class RampSettings
{
    public string UiLanguage { get; set; } = "en";
    /// <summary>
    /// Normalize reads the stored value to choose which migration blocks run and then writes 18. A
    /// new instance already carries 18, so it skips every migration block.
    /// </summary>
    public int LayoutVersion { get; set; } = 18;

    public string GameplayMode { get; set; } = "vehicle";
    public string CourseMode { get; set; } = "track";
    public string CoursePreset { get; set; } = "sprint";

    public string PlayerVehicleModel { get; set; } = "sultan";
    public bool PlayerAutoSeat { get; set; } = true;
    public string OnFootPlayerModel { get; set; } = "player_zero";
    public string OnFootWeapon { get; set; } = "WEAPON_CARBINERIFLE";
    public int OnFootWeaponAmmo { get; set; } = 9999;
    public int OnFootWeaponTint { get; set; } = -1;
    public bool OnFootWeaponMaxComponents { get; set; } = true;

    public int PlayerHealth { get; set; } = 250;
    public int PlayerArmor { get; set; } = 75;

    public int TrackCheckpointCount { get; set; } = 12;
    public bool TrackGuardRails { get; set; } = true;

    public string VehicleTrackProfile { get; set; } = "wave";
    public float VehicleTrackWaveAmplitudeMeters { get; set; } = 3.2f;
    public float VehicleTrackWaveLengthMeters { get; set; } = 92f;
    public int VehicleTrackDetailLevel { get; set; } = 2;
    public int VehicleTrackObstacleDensity { get; set; } = 2;

    public int VehicleTrackGapCount { get; set; } = 2;
    public float VehicleTrackGapStartPercent { get; set; } = 34f;
    public float VehicleTrackGapSpacingPercent { get; set; } = 28f;
    public float VehicleTrackGapLengthMeters { get; set; } = 7.5f;
    /// <summary>
    /// Each instance gets its own list from the factory, so changing one instance's slots does not
    /// touch another's.
    /// </summary>
    public List<VehicleTrackFeatureSlot> VehicleTrackSlots { get; set; } = CreateDefaultVehicleTrackSlots();

    public bool PhaseModeEnabled { get; set; } = false;
    /// <summary>
    /// Indexes TrackPhases. Normalize clamps it to the last phase index, or to 0 when the list is
    /// empty.
    /// </summary>
    public int ActivePhaseIndex { get; set; } = 0;
    public bool LoopPhases { get; set; } = true;
    public List<TrackPhaseDefinition> TrackPhases { get; set; } = CreateDefaultTrackPhases();

    public bool DynamicWaveEnabled { get; set; } = false;
    public float DynamicWaveAmplitudeMeters { get; set; } = 2.4f;
    public float DynamicWaveSpeed { get; set; } = 1.2f;
    public int DynamicWaveCount { get; set; } = 2;
    public int DynamicWaveIntervalMs { get; set; } = 12000;

    public float BaseX { get; set; } = -1034.0f;
    public float BaseY { get; set; } = -2733.0f;
    public float BaseZ { get; set; } = 220.0f;
    /// <summary>
    /// Normalize wraps any value into the range 0 up to but not including 360.
    /// </summary>
    public float HeadingDegrees { get; set; }
    /// <summary>
    /// Segments, Spacing, LengthMeters, Rise and Width are all recomputed by Normalize. With the
    /// defaults, the effective container length is 6.06 - 0.045 = 6.015. Then 430 / 6.015 floors to
    /// 71 segments, and the length becomes 71 * 6.015 = 427.065. Spacing is 6.015 * cos 9.5° ≈ 5.93
    /// and Rise is 6.015 * sin 9.5° ≈ 0.99.
    /// </summary>
    public int Segments { get; set; } = 72;
    public float Spacing { get; set; } = 5.96f;
    public float LengthMeters { get; set; } = 430.0f;
    public float AngleDegrees { get; set; } = 9.5f;
    public float Rise { get; set; } = 0.99f;
    /// <summary>
    /// Normalize replaces this with CalculatedTrackWidth, which is 12.216 for the defaults rather
    /// than the 12.04 initializer.
    /// </summary>
    public float Width { get; set; } = 12.04f;

    public int FloorColumns { get; set; } = 5;
    public bool AutoMeasureContainer { get; set; } = true;
    public bool AutoOrientContainer { get; set; } = true;
    /// <summary>
    /// Picks a label from LengthMeters by thresholds of 600, 1400 and 2300. The normalized default
    /// of 427.065 gives "Curta", and 1500 gives "Ultra". Because Normalize caps the length at 3000,
    /// the last label covers the range above 2300 up to that cap.
    /// </summary>
    public string LengthPreset => LengthMeters <= 600 ? "Curta" : LengthMeters <= 1400 ? "Longa" : LengthMeters <= 2300 ? "Ultra" : "3 KM";
    public float ContainerLengthMeters { get; set; } = 6.06f;
    public float ContainerWidthMeters { get; set; } = 2.44f;
    public float ContainerHeightMeters { get; set; } = 2.59f;
    public float SeamOverlapMeters { get; set; } = 0.045f;
    public float LaneOverlapMeters { get; set; }
    public float SeamGapMeters { get; set; }
    public float LaneGapMeters { get; set; } = 0.004f;

    public string ContainerAxisMode { get; set; } = "auto"; // auto | x | y
    public bool LockContainersToRampPlane { get; set; } = true;
    public float ContainerYawOffsetDegrees { get; set; }
    /// <summary>
    /// Gives the distance from one container to the next along the track: the container length
    /// minus the seam overlap plus the seam gap, never below 0.5. For the defaults this is 6.06 -
    /// 0.045 + 0 = 6.015. Normalize uses it for Spacing, Rise and the segment count.
    /// </summary>
    public float EffectiveContainerLength => Math.Max(0.5f, ContainerLengthMeters - SeamOverlapMeters + SeamGapMeters);
    /// <summary>
    /// Gives the same kind of distance across lanes. For the defaults this is 2.44 - 0 + 0.004 =
    /// 2.444.
    /// </summary>
    public float EffectiveContainerWidth => Math.Max(0.5f, ContainerWidthMeters - LaneOverlapMeters + LaneGapMeters);
    /// <summary>
    /// Adds all column widths, then subtracts one lane overlap and adds one lane gap for each of
    /// the FloorColumns - 1 joints between columns. Math.Max keeps the joint count at zero or more
    /// when there are fewer than one column. With the defaults this is 5 * 2.44 - 0 + 4 * 0.004 =
    /// 12.216.
    /// </summary>
    public float CalculatedTrackWidth => FloorColumns * ContainerWidthMeters - Math.Max(0, FloorColumns - 1) * LaneOverlapMeters + Math.Max(0, FloorColumns - 1) * LaneGapMeters;

    public int SideWallRows { get; set; } = 3;
    public float SideWallLeanDegrees { get; set; } = 8f;
    public float SideWallInset { get; set; } = 0.20f;
    public float WallEmbedMeters { get; set; } = 0.12f;
    /// <summary>
    /// Normalize overwrites this with SideWallRows, so only SideWallRows decides the layer count.
    /// </summary>
    public int SideProtectionLayers { get; set; } = 3;
    /// <summary>
    /// Normalize sets this to 0 before clamping it, so a stored value never survives a Normalize
    /// call.
    /// </summary>
    public int CenterProtectionEvery { get; set; }
    public float StuntRampAngleDegrees { get; set; } = 60f;
    public int StuntRampWidthColumns { get; set; } = 2;
    public int StuntRampLengthSegments { get; set; } = 2;

    public int StartPlatformRows { get; set; } = 1;
    public float StartPlatformAngleDegrees { get; set; } = 6f;
    public string StartRampModel { get; set; } = "prop_mp_ramp_02";
    public int StartRampColumns { get; set; } = 3;
    public int StartRampRows { get; set; } = 1;
    public bool StartSideGuardsEnabled { get; set; } = true;
    public string StartSideGuardModel { get; set; } = "prop_mp_barrier_02b";
    public float StartProtectionAngleDegrees { get; set; } = 18f;
    public float StartTransitionOverlapMeters { get; set; } = 0.16f;
    public float FinishTransitionOverlapMeters { get; set; } = 0.20f;
    public int FinishPlatformRows { get; set; } = 3;
    public int FinishPlatformColumns { get; set; } = 7;
    public int AttackRampSegments { get; set; } = 10;
    public float AttackRampRise { get; set; } = 2.7f;
    public bool AttackRampsEnabled { get; set; } = false;

    public string ContainerModel { get; set; } = "prop_container_05a";
    public string ContainerModelSecondary { get; set; } = "prop_container_05mb";
    public string ContainerColorMode { get; set; } = "single"; // single | checker | rows | columns
    public List<RampObstacleDefinition> Obstacles { get; set; } = CreateDefaultObstacles();
    /// <summary>
    /// The default obstacle list is empty; obstacles only come from stored settings.
    /// </summary>
    private static List<RampObstacleDefinition> CreateDefaultObstacles() => new();

    /// <summary>
    /// Builds four slots numbered 1 to 4, each with its own progress position. Normalize groups
    /// slots by their Slot number, so the defaults give four distinct entries.
    /// </summary>
    private static List<VehicleTrackFeatureSlot> CreateDefaultVehicleTrackSlots() => new()
    {
        new VehicleTrackFeatureSlot { Slot = 1, Kind = "ramp", Model = "prop_mp_ramp_02", ProgressPercent = 22, LateralPercent = -35, PitchDegrees = 9f },
        new VehicleTrackFeatureSlot { Slot = 2, Kind = "obstacle", Model = "prop_barrier_work06a", ProgressPercent = 48, LateralPercent = 35, PitchDegrees = 0f, HeightMeters = 0.18f },
        new VehicleTrackFeatureSlot { Slot = 3, Kind = "ramp", Model = "prop_mp_ramp_02", ProgressPercent = 76, LateralPercent = 0, PitchDegrees = 12f },
        new VehicleTrackFeatureSlot { Slot = 4, Kind = "obstacle", Model = "prop_barrier_work05", ProgressPercent = 88, LateralPercent = -35, PitchDegrees = 0f, HeightMeters = 0.18f }
    };

    /// <summary>
    /// Builds three phases with lengths 650, 850 and 950, totalling 2450. In each phase the section
    /// ranges run from 0 to 100 percent with no overlaps. With phase mode on, Normalize turns the
    /// total of 2450 into 407 segments of 6.015, giving a length of 2448.105.
    /// </summary>
    private static List<TrackPhaseDefinition> CreateDefaultTrackPhases() => new()
    {
        new TrackPhaseDefinition
        {
            Name = "Fase 1 · Sprint",
            LengthMeters = 650f,
            Profile = "speed",
            Sections = new()
            {
                new TrackSectionDefinition { Name = "Largada completa", StartPercent = 0, EndPercent = 55, SurfaceMode = "full" },
                new TrackSectionDefinition { Name = "Ponte central", StartPercent = 55, EndPercent = 78, SurfaceMode = "center" },
                new TrackSectionDefinition { Name = "Salto final", StartPercent = 78, EndPercent = 100, SurfaceMode = "full" }
            }
        },
        new TrackPhaseDefinition
        {
            Name = "Fase 2 · Troca lateral",
            LengthMeters = 850f,
            Profile = "technical",
            Sections = new()
            {
                new TrackSectionDefinition { Name = "Somente esquerda", StartPercent = 0, EndPercent = 30, SurfaceMode = "left" },
                new TrackSectionDefinition { Name = "Travessia central", StartPercent = 30, EndPercent = 48, SurfaceMode = "center" },
                new TrackSectionDefinition { Name = "Somente direita", StartPercent = 48, EndPercent = 78, SurfaceMode = "right" },
                new TrackSectionDefinition { Name = "Aceleração", StartPercent = 78, EndPercent = 100, SurfaceMode = "full" }
            }
        },
        new TrackPhaseDefinition
        {
            Name = "Fase 3 · Final Wave",
            LengthMeters = 950f,
            Profile = "wave",
            Sections = new()
            {
                new TrackSectionDefinition { Name = "Ondulação", StartPercent = 0, EndPercent = 42, SurfaceMode = "full", WaveAmplitudeMeters = 2.4f },
                new TrackSectionDefinition { Name = "Vão", StartPercent = 42, EndPercent = 45, SurfaceMode = "gap" },
                new TrackSectionDefinition { Name = "Linha final", StartPercent = 45, EndPercent = 100, SurfaceMode = "full", WaveAmplitudeMeters = 3.2f }
            }
        }
    };

    public float SpawnAheadPercent { get; set; } = 10.0f;
    public float SpawnHeightMeters { get; set; } = 8.0f;
    public float SpawnLateralSpreadMeters { get; set; } = 1.6f;
    public float SpawnDefaultSpeed { get; set; } = 24.0f;
    public int SpawnDefaultIntervalMs { get; set; } = 180;
    public string SpawnDefaultDirection { get; set; } = "downhill"; // downhill | uphill | stationary | random
    public bool SpawnFollowPlayer { get; set; } = true;
    /// <summary>
    /// Normalize keeps this between 0.1 and 120, so it is never zero.
    /// </summary>
    public float SpawnRatePerSecond { get; set; } = 5.5f;
    public int SpawnBurstSize { get; set; } = 1;
    public int SpawnFrameBudget { get; set; } = 12;
    public float SpawnSpeedVariance { get; set; } = 6f;
    public float SpawnLateralVelocityVariance { get; set; } = 3f;
    public float SpawnVerticalVelocityVariance { get; set; } = 2.5f;
    public string SpawnOrientation { get; set; } = "aligned"; // aligned | player | fixed | random
    public float SpawnYawDegrees { get; set; }
    public float SpawnPitchDegrees { get; set; }
    public float SpawnAngleVarianceDegrees { get; set; } = 18f;
    public float SpawnLongitudinalJitterMeters { get; set; } = 2.5f;
    public float SpawnLateralJitterMeters { get; set; } = 1.5f;
    public int SpawnGhostDurationMs { get; set; } = 10000;
    /// <summary>
    /// Normalize keeps this between 60 and 255.
    /// </summary>
    public int SpawnGhostAlpha { get; set; } = 145;
    public bool SpawnGhostReleaseOnRamp { get; set; } = true;
    public bool KeepParachute { get; set; } = true;
    public float RunSpeedMultiplier { get; set; } = 1.0f;
    public float FallRecoveryHeightMeters { get; set; } = 25.0f;
    public bool AutoRespawn { get; set; } = true;
    public bool ResetToStartOnFall { get; set; } = true;
    public bool GodMode { get; set; }
    public bool NoRagdoll { get; set; }
    public bool PermanentSuperJump { get; set; }
    public bool VehicleGodMode { get; set; }
    public bool AutoStartGame { get; set; }

    public bool ShowHud { get; set; } = true;
    public bool ShowInteractionMessages { get; set; } = true;
    public float HudX { get; set; } = 0.085f;
    public float HudY { get; set; } = 0.915f;
    public float HudScale { get; set; } = 0.92f;
    public float NotificationX { get; set; } = 0.735f;
    public float NotificationY { get; set; } = 0.095f;
    /// <summary>
    /// Wins is clamped to at most WinTarget after WinTarget itself is clamped. Lowering the target
    /// to 5 therefore cuts 8 stored wins down to 5.
    /// </summary>
    public int WinTarget { get; set; } = 10;
    public int Wins { get; set; } = 0;
    public int Losses { get; set; } = 0;
    public float PodiumSurfaceOffsetMeters { get; set; } = 0.02f;
    /// <summary>
    /// Normalize always resets this to 100, whatever was stored.
    /// </summary>
    public float PodiumRevealPercent { get; set; } = 100.0f;

    public bool ViewerLabelEnabled { get; set; } = true;
    public bool ViewerLabelShowCard { get; set; } = true;
    public float ViewerLabelScale { get; set; } = 0.30f;
    public float ViewerLabelCardWidthScale { get; set; } = 1.0f;
    public float ViewerLabelCardHeightScale { get; set; } = 1.0f;
    public int ViewerLabelTextAlpha { get; set; } = 188;
    public int ViewerLabelBackgroundAlpha { get; set; } = 132;
    /// <summary>
    /// Normalize limits the font index to 0 through 7. The same bound applies to the gift and like
    /// font indexes.
    /// </summary>
    public int ViewerLabelFont { get; set; } = 0;
    public string ViewerLabelTextEffect { get; set; } = "outline"; // none | outline | shadow | glow
    public float ViewerLabelDistanceMeters { get; set; } = 110f;
    public string ViewerLabelColorMode { get; set; } = "user"; // user | random | single
    public int ViewerLabelColorR { get; set; } = 150;
    public int ViewerLabelColorG { get; set; } = 190;
    public int ViewerLabelColorB { get; set; } = 255;

    public bool GiftViewerLabelEnabled { get; set; } = true;
    public bool GiftViewerLabelShowCard { get; set; } = true;
    public float GiftViewerLabelScale { get; set; } = 0.34f;
    public float GiftViewerLabelCardWidthScale { get; set; } = 1.08f;
    public float GiftViewerLabelCardHeightScale { get; set; } = 1.08f;
    public int GiftViewerLabelTextAlpha { get; set; } = 220;
    public int GiftViewerLabelBackgroundAlpha { get; set; } = 150;
    public int GiftViewerLabelFont { get; set; } = 0;
    public string GiftViewerLabelTextEffect { get; set; } = "glow";
    public string GiftViewerLabelColorMode { get; set; } = "user";
    public int GiftViewerLabelColorR { get; set; } = 255;
    public int GiftViewerLabelColorG { get; set; } = 205;
    public int GiftViewerLabelColorB { get; set; } = 92;

    public bool LikeViewerLabelEnabled { get; set; } = true;
    public bool LikeViewerLabelShowCard { get; set; } = false;
    public float LikeViewerLabelScale { get; set; } = 0.27f;
    public float LikeViewerLabelCardWidthScale { get; set; } = 0.92f;
    public float LikeViewerLabelCardHeightScale { get; set; } = 0.92f;
    public int LikeViewerLabelTextAlpha { get; set; } = 175;
    public int LikeViewerLabelBackgroundAlpha { get; set; } = 92;
    public bool AutoBuildRamp { get; set; } = false;
    public int LikeViewerLabelFont { get; set; } = 0;
    public string LikeViewerLabelTextEffect { get; set; } = "outline";
    public string LikeViewerLabelColorMode { get; set; } = "user";
    public int LikeViewerLabelColorR { get; set; } = 255;
    public int LikeViewerLabelColorG { get; set; } = 112;
    public int LikeViewerLabelColorB { get; set; } = 160;

    /// <summary>
    /// Normalize sets all three maximums to 0 on every call.
    /// </summary>
    public int MaxAnimals { get; set; } = 0;
    public int MaxProps { get; set; } = 0;
    public int MaxVehicles { get; set; } = 0;
    public int MaxActionsPerTick { get; set; } = 5;
    public bool EntitySafetyGuard { get; set; } = true;
    /// <summary>
    /// Normalize maps a stored 1800 to 420 before clamping. Without that mapping, 1800 would clamp
    /// to 1200 instead of returning to the default.
    /// </summary>
    public int EmergencyLiveEntityLimit { get; set; } = 420;
    /// <summary>
    /// Normalize maps a stored 6000 to 1200 before clamping. Without that mapping, 6000 would clamp
    /// to 5000.
    /// </summary>
    public int PendingSpawnSafetyLimit { get; set; } = 1200;
    public int EntityCleanupIntervalMs { get; set; } = 650;
    public int GhostCollisionNeighborLimit { get; set; } = 96;
    public int HealthWatchdogIntervalMs { get; set; } = 4000;
    public int RampEntityBudget { get; set; } = 4800;

    /// <summary>
    /// Treats null as "user", then trims and lowercases the value. Anything outside user, random
    /// and single falls back to "user", so " Random " becomes "random" and "rainbow" becomes
    /// "user".
    /// </summary>
    private static string NormalizeColorMode(string? value)
    {
        var normalized = (value ?? "user").Trim().ToLowerInvariant();
        return normalized is "user" or "random" or "single" ? normalized : "user";
    }

    /// <summary>
    /// Treats null as "outline", then trims and lowercases the value. Anything other than none,
    /// outline, shadow or glow becomes "outline".
    /// </summary>
    private static string NormalizeTextEffect(string? value)
    {
        var normalized = (value ?? "outline").Trim().ToLowerInvariant();
        return normalized is "none" or "outline" or "shadow" or "glow" ? normalized : "outline";
    }

    /// <summary>
    /// Runs in three stages: migration by the old layout version, then per-field canonicalization,
    /// then geometry derivation that depends on values clamped earlier in the same call. A second
    /// call finds LayoutVersion already at 18 and skips every migration block.
    /// </summary>
    public void Normalize()
    {
        // Trims and lowercases the language first, so " PT " is kept as "pt" rather than replaced
        // by "en".
        UiLanguage = (UiLanguage ?? "en").Trim().ToLowerInvariant();
        if (UiLanguage is not ("en" or "pt" or "es" or "fr")) UiLanguage = "en";
        // The old version is kept because LayoutVersion is overwritten on the next line. The
        // migration blocks are separate ifs, so a stored version of 8 runs every block from "below
        // 9" through "below 18" in order. A later block can then override an earlier one.
        var previousLayoutVersion = LayoutVersion;
        LayoutVersion = 18;
        if (previousLayoutVersion < 9)
        {
            SeamOverlapMeters = 0.045f;
            LaneOverlapMeters = 0.0f;
            SeamGapMeters = 0.0f;
            LaneGapMeters = 0.004f;
            SideWallInset = 0f;
            StartPlatformRows = Math.Max(1, StartPlatformRows);
            FinishPlatformRows = Math.Min(Math.Max(2, FinishPlatformRows), 4);
            // Uses FloorColumns before it is clamped later, so a stored 5 columns raises this to
            // at least 7.
            FinishPlatformColumns = Math.Max(FloorColumns + 2, FinishPlatformColumns);
        }

        // For versions below 9 this repeats what the previous block set. For version 9 it keeps
        // larger stored overlap and gap values through Math.Max.
        if (previousLayoutVersion < 10)
        {
            SeamOverlapMeters = Math.Max(SeamOverlapMeters, 0.045f);
            LaneOverlapMeters = 0.0f;
            SeamGapMeters = 0.0f;
            LaneGapMeters = Math.Max(LaneGapMeters, 0.004f);
            SideWallInset = 0f;
        }

        // Each reset below is then clamped again near the end of Normalize.
        if (previousLayoutVersion < 11)
        {
            StartPlatformAngleDegrees = 6f;
            MaxVehicles = 0;
            MaxAnimals = 0;
            MaxProps = 0;
            PodiumRevealPercent = 100f;
        }

        // A stored version of 11 passes through here and the next block, so
        // PodiumSurfaceOffsetMeters is set to 0.02 and then to 0. It ends at 0.
        if (previousLayoutVersion < 12)
        {
            SpawnFollowPlayer = true;
            SpawnRatePerSecond = 5.5f;
            SpawnSpeedVariance = 6f;
            SpawnOrientation = "aligned";
            SpawnAngleVarianceDegrees = 18f;
            SpawnLongitudinalJitterMeters = 2.5f;
            SpawnLateralJitterMeters = 1.5f;
            PodiumSurfaceOffsetMeters = 0.02f;
            ViewerLabelScale = 0.30f;
            ViewerLabelTextAlpha = 188;
            ViewerLabelBackgroundAlpha = 132;
            ViewerLabelColorMode = "user";
        }

        if (previousLayoutVersion < 13)
        {
            SpawnBurstSize = 1;
            SpawnFrameBudget = 12;
            SpawnLateralVelocityVariance = 3f;
            SpawnVerticalVelocityVariance = 2.5f;
            PodiumSurfaceOffsetMeters = 0f;
            ViewerLabelEnabled = true;
            ViewerLabelShowCard = true;
            ViewerLabelCardWidthScale = 1.0f;
            ViewerLabelCardHeightScale = 1.0f;
            ViewerLabelTextEffect = "outline";
            StartRampColumns = 3;
            StartRampRows = 1;
            StartSideGuardsEnabled = true;
            StartSideGuardModel = "prop_mp_barrier_02b";
            GiftViewerLabelEnabled = true;
            GiftViewerLabelShowCard = true;
            // The gift label is kept at least as large and as opaque as the base label, and the
            // like label at most. With the reset base scale of 0.30, the gift scale becomes
            // Max(0.30, 0.34) = 0.34 and the like scale becomes Min(0.30, 0.27) = 0.27. For a
            // version-12 file the stored base values feed these calculations instead.
            GiftViewerLabelScale = Math.Max(ViewerLabelScale, 0.34f);
            GiftViewerLabelTextAlpha = Math.Max(ViewerLabelTextAlpha, 220);
            GiftViewerLabelBackgroundAlpha = Math.Max(ViewerLabelBackgroundAlpha, 150);
            GiftViewerLabelTextEffect = "glow";
            GiftViewerLabelColorMode = "user";
            LikeViewerLabelEnabled = true;
            LikeViewerLabelShowCard = false;
            LikeViewerLabelScale = Math.Min(ViewerLabelScale, 0.27f);
            LikeViewerLabelTextAlpha = Math.Min(ViewerLabelTextAlpha, 175);
            LikeViewerLabelBackgroundAlpha = Math.Min(ViewerLabelBackgroundAlpha, 92);
            LikeViewerLabelTextEffect = "outline";
            LikeViewerLabelColorMode = "user";
        }

        if (previousLayoutVersion < 14)
        {
            EntitySafetyGuard = true;
            EmergencyLiveEntityLimit = 420;
            PendingSpawnSafetyLimit = 1200;
            EntityCleanupIntervalMs = 650;
            GhostCollisionNeighborLimit = 96;
            // Negative loss counts are raised to 0 here; they are clamped again to 0 through 9999
            // at the end.
            Losses = Math.Max(0, Losses);
        }

        if (previousLayoutVersion < 15)
        {
            GameplayMode = "vehicle";
            CourseMode = "track";
            CoursePreset = "sprint";
            PlayerVehicleModel = "sultan";
            PlayerAutoSeat = true;
            OnFootWeapon = "WEAPON_CARBINERIFLE";
            PlayerHealth = 250;
            PlayerArmor = 75;
            TrackCheckpointCount = 12;
            TrackGuardRails = true;
        }
        if (previousLayoutVersion < 16)
        {
            VehicleTrackProfile = "wave";
            VehicleTrackWaveAmplitudeMeters = 3.2f;
            VehicleTrackWaveLengthMeters = 92f;
            VehicleTrackDetailLevel = 2;
            VehicleTrackObstacleDensity = 2;
        }
        if (previousLayoutVersion < 17)
        {
            OnFootPlayerModel = "player_zero";
            OnFootWeaponAmmo = 9999;
            OnFootWeaponTint = -1;
            OnFootWeaponMaxComponents = true;
            VehicleTrackGapCount = 2;
            VehicleTrackGapStartPercent = 34f;
            VehicleTrackGapSpacingPercent = 28f;
            VehicleTrackGapLengthMeters = 7.5f;
            // Replaces any stored slot list completely for layouts below 17.
            VehicleTrackSlots = CreateDefaultVehicleTrackSlots();
            HealthWatchdogIntervalMs = 4000;
            RampEntityBudget = 4800;
        }

        if (previousLayoutVersion < 18)
        {
            PhaseModeEnabled = false;
            LoopPhases = true;
            // Replaces any stored phases completely for layouts below 18.
            TrackPhases = CreateDefaultTrackPhases();
            DynamicWaveAmplitudeMeters = 2.4f;
            DynamicWaveSpeed = 1.2f;
            DynamicWaveCount = 2;
            DynamicWaveIntervalMs = 12000;
        }

        // Each mode string is trimmed and lowercased, then checked against its allowed set.
        // Unknown values fall back to the default, so "OnFoot" becomes "onfoot" while "walk"
        // becomes "vehicle".
        GameplayMode = (GameplayMode ?? "vehicle").Trim().ToLowerInvariant();
        if (GameplayMode is not ("vehicle" or "onfoot")) GameplayMode = "vehicle";
        CourseMode = (CourseMode ?? "track").Trim().ToLowerInvariant();
        if (CourseMode is not ("track" or "ramp")) CourseMode = "track";
        CoursePreset = (CoursePreset ?? "sprint").Trim().ToLowerInvariant();
        if (CoursePreset is not ("sprint" or "circuit" or "mega-ramp" or "obstacle")) CoursePreset = "sprint";
        PlayerVehicleModel = string.IsNullOrWhiteSpace(PlayerVehicleModel) ? "sultan" : PlayerVehicleModel.Trim();
        OnFootPlayerModel = string.IsNullOrWhiteSpace(OnFootPlayerModel) ? "player_zero" : OnFootPlayerModel.Trim();
        OnFootWeapon = string.IsNullOrWhiteSpace(OnFootWeapon) ? "WEAPON_CARBINERIFLE" : OnFootWeapon.Trim().ToUpperInvariant();
        OnFootWeaponAmmo = Math.Clamp(OnFootWeaponAmmo, 1, 9999);
        // A tint of -1 stays allowed, since it is the default.
        OnFootWeaponTint = Math.Clamp(OnFootWeaponTint, -1, 31);
        PlayerHealth = Math.Clamp(PlayerHealth, 100, 2000);
        PlayerArmor = Math.Clamp(PlayerArmor, 0, 1000);
        TrackCheckpointCount = Math.Clamp(TrackCheckpointCount, 2, 40);
        VehicleTrackProfile = (VehicleTrackProfile ?? "wave").Trim().ToLowerInvariant();
        if (VehicleTrackProfile is not ("wave" or "speed" or "technical")) VehicleTrackProfile = "wave";
        VehicleTrackWaveAmplitudeMeters = Math.Clamp(VehicleTrackWaveAmplitudeMeters, 0f, 8f);
        VehicleTrackWaveLengthMeters = Math.Clamp(VehicleTrackWaveLengthMeters, 36f, 180f);
        VehicleTrackDetailLevel = Math.Clamp(VehicleTrackDetailLevel, 0, 2);
        VehicleTrackObstacleDensity = Math.Clamp(VehicleTrackObstacleDensity, 0, 3);
        VehicleTrackGapCount = Math.Clamp(VehicleTrackGapCount, 0, 6);
        VehicleTrackGapStartPercent = Math.Clamp(VehicleTrackGapStartPercent, 8f, 82f);
        VehicleTrackGapSpacingPercent = Math.Clamp(VehicleTrackGapSpacingPercent, 8f, 45f);
        VehicleTrackGapLengthMeters = Math.Clamp(VehicleTrackGapLengthMeters, 3f, 30f);
        // Handles a null slot list, keeps at most the first 12 slots and lets each slot normalize
        // itself. Duplicate Slot numbers then collapse to the last one in list order, and the
        // result is sorted by Slot. For slots numbered 3, 1, 3, the later 3 wins and the order
        // becomes 1, 3. Truncation happens before the duplicates are removed, so fewer than 12 can
        // remain.
        VehicleTrackSlots ??= CreateDefaultVehicleTrackSlots();
        if (VehicleTrackSlots.Count > 12) VehicleTrackSlots = VehicleTrackSlots.Take(12).ToList();
        foreach (var slot in VehicleTrackSlots) slot.Normalize();
        VehicleTrackSlots = VehicleTrackSlots.GroupBy(x => x.Slot).Select(x => x.Last()).OrderBy(x => x.Slot).ToList();

        // Keeps at most six phases and passes each phase its index. A list that is empty after
        // that step is replaced by the default phases.
        TrackPhases ??= CreateDefaultTrackPhases();
        if (TrackPhases.Count > 6) TrackPhases = TrackPhases.Take(6).ToList();
        for (var i = 0; i < TrackPhases.Count; i++) TrackPhases[i].Normalize(i);
        if (TrackPhases.Count == 0) TrackPhases = CreateDefaultTrackPhases();
        // Math.Max keeps the upper bound at 0 or above, so the clamp has a valid range even for an
        // empty list.
        ActivePhaseIndex = Math.Clamp(ActivePhaseIndex, 0, Math.Max(0, TrackPhases.Count - 1));
        DynamicWaveAmplitudeMeters = Math.Clamp(DynamicWaveAmplitudeMeters, 0f, 8f);
        DynamicWaveSpeed = Math.Clamp(DynamicWaveSpeed, 0.1f, 8f);
        DynamicWaveCount = Math.Clamp(DynamicWaveCount, 1, 12);
        DynamicWaveIntervalMs = Math.Clamp(DynamicWaveIntervalMs, 1000, 60000);
        Obstacles ??= [];
        // Clears the obstacle list only for layouts below 10, and only when it holds exactly these
        // five names in this order. Any other list of five obstacles is kept.
        if (previousLayoutVersion < 10 && Obstacles.Count == 5)
        {
            var oldBalanced = new[] { "Centro 1", "Lateral esquerda", "Centro 2", "Lateral direita", "Centro 3" };
            if (Obstacles.Select(o => o.Name).SequenceEqual(oldBalanced)) Obstacles.Clear();
        }

        CenterProtectionEvery = 0;
        AngleDegrees = Math.Clamp(AngleDegrees, 1f, 60f);
        FloorColumns = Math.Clamp(FloorColumns, 3, 10);
        ContainerLengthMeters = Math.Clamp(ContainerLengthMeters, 1f, 15f);
        ContainerWidthMeters = Math.Clamp(ContainerWidthMeters, 0.5f, 8f);
        ContainerHeightMeters = Math.Clamp(ContainerHeightMeters, 0.5f, 8f);
        // A zero or negative seam overlap first becomes 0.045 and is then kept between 0.01 and
        // 0.10, so the seam overlap is never zero after Normalize.
        SeamOverlapMeters = Math.Clamp(SeamOverlapMeters <= 0 ? 0.045f : SeamOverlapMeters, 0.01f, 0.10f);
        LaneOverlapMeters = Math.Clamp(LaneOverlapMeters, 0.0f, 0.03f);
        SeamGapMeters = 0.0f;
        // A negative lane gap becomes 0 and an exact 0 becomes 0.004; the result is then capped at
        // 0.03. A lane gap of 0 can therefore only come from a negative stored value.
        LaneGapMeters = Math.Clamp(LaneGapMeters < 0 ? 0.0f : (LaneGapMeters == 0 ? 0.004f : LaneGapMeters), 0.0f, 0.03f);
        // A positive lane gap zeroes the lane overlap, so the two are never both positive, and
        // CalculatedTrackWidth applies at most one of them.
        if (LaneGapMeters > 0.0f) LaneOverlapMeters = 0.0f;
        ContainerAxisMode = (ContainerAxisMode ?? "auto").Trim().ToLowerInvariant();
        if (ContainerAxisMode is not ("auto" or "x" or "y")) ContainerAxisMode = "auto";
        LockContainersToRampPlane = true;
        // This must come after the container clamps above, because EffectiveContainerLength reads
        // them. Spacing and Rise are the run and climb of one container tilted by AngleDegrees.
        var lengthForSpacing = EffectiveContainerLength;
        var a = AngleDegrees * Math.PI / 180.0;
        Spacing = (float)(lengthForSpacing * Math.Cos(a));
        Rise = (float)(lengthForSpacing * Math.Sin(a));
        // In phase mode, the sum of enabled phase lengths replaces the stored length, capped at
        // 3000. This sum uses the phase lengths after each phase's own Normalize has run.
        if (PhaseModeEnabled) LengthMeters = Math.Min(3000f, TrackPhases.Where(x => x.Enabled).Sum(x => x.LengthMeters));
        LengthMeters = Math.Clamp(LengthMeters, 120f, 3000f);
        // The small epsilon keeps a length that is already a whole multiple from flooring one
        // segment short when float division lands just below it. The segment clamp can move the
        // final length out of the requested range. A 0.9 m effective length over 3000 m would need
        // 3333 segments, which clamps to 520 and gives a 468 m track.
        Segments = Math.Clamp((int)Math.Floor(LengthMeters / lengthForSpacing + 0.0001f), 20, 520);
        // Snaps the length to a whole number of segments. For example, 430 becomes 427.065 with
        // the default containers.
        LengthMeters = Segments * lengthForSpacing;
        Width = CalculatedTrackWidth;
        ContainerYawOffsetDegrees = 0f;
        // C# % keeps the sign of the left operand, so 360 is added before the second modulo. For
        // example, -90 becomes (-90 + 360) % 360 = 270.
        HeadingDegrees = ((HeadingDegrees % 360f) + 360f) % 360f;
        SideWallRows = Math.Clamp(SideWallRows, 1, 5);
        SideWallLeanDegrees = Math.Clamp(SideWallLeanDegrees, 0f, 70f);
        // The inset and embed are bounded by the already-clamped container width. A 2.44 m width
        // allows an inset up to 1.098 and an embed up to Min(0.5, 0.61) = 0.5.
        SideWallInset = Math.Clamp(SideWallInset, 0f, Math.Max(0f, ContainerWidthMeters * 0.45f));
        WallEmbedMeters = Math.Clamp(WallEmbedMeters, 0f, Math.Min(0.5f, ContainerWidthMeters * 0.25f));
        SideProtectionLayers = SideWallRows;
        CenterProtectionEvery = Math.Clamp(CenterProtectionEvery, 0, 40);
        StuntRampAngleDegrees = Math.Clamp(StuntRampAngleDegrees, 15f, 90f);
        // FloorColumns was clamped to 3 through 10 earlier, so the upper bound here is at least 3
        // and never below the lower bound.
        StuntRampWidthColumns = Math.Clamp(StuntRampWidthColumns, 1, Math.Min(6, FloorColumns));
        StuntRampLengthSegments = Math.Clamp(StuntRampLengthSegments, 1, 4);
        StartPlatformRows = Math.Clamp(StartPlatformRows, 1, 4);
        StartPlatformAngleDegrees = Math.Clamp(StartPlatformAngleDegrees, 0f, 25f);
        StartRampModel = string.IsNullOrWhiteSpace(StartRampModel) ? "prop_mp_ramp_02" : StartRampModel.Trim();
        StartRampColumns = Math.Clamp(StartRampColumns, 1, Math.Min(5, FloorColumns));
        StartRampRows = Math.Clamp(StartRampRows, 1, 3);
        StartSideGuardModel = string.IsNullOrWhiteSpace(StartSideGuardModel) ? "prop_mp_barrier_02b" : StartSideGuardModel.Trim();
        StartTransitionOverlapMeters = Math.Clamp(StartTransitionOverlapMeters, 0.04f, 0.45f);
        FinishTransitionOverlapMeters = Math.Clamp(FinishTransitionOverlapMeters, 0.06f, 0.55f);
        StartProtectionAngleDegrees = Math.Clamp(StartProtectionAngleDegrees, 5f, 45f);
        FinishPlatformRows = Math.Clamp(FinishPlatformRows, 2, 12);
        FinishPlatformColumns = Math.Clamp(FinishPlatformColumns, 3, 12);
        AttackRampSegments = Math.Clamp(AttackRampSegments, 5, 18);
        AttackRampRise = Math.Clamp(AttackRampRise, 1f, 5f);
        if (string.IsNullOrWhiteSpace(ContainerModel)) ContainerModel = "prop_container_05a";
        if (string.IsNullOrWhiteSpace(ContainerModelSecondary)) ContainerModelSecondary = "prop_container_05mb";
        ContainerColorMode = (ContainerColorMode ?? "single").Trim().ToLowerInvariant();
        if (ContainerColorMode is not ("single" or "checker" or "rows" or "columns")) ContainerColorMode = "single";
        if (Obstacles is null) Obstacles = CreateDefaultObstacles();
        // Keeps the first 48 obstacles, then lets each one normalize itself.
        if (Obstacles.Count > 48) Obstacles = Obstacles.Take(48).ToList();
        foreach (var obstacle in Obstacles) obstacle.Normalize();
        SpawnAheadPercent = Math.Clamp(SpawnAheadPercent, -15f, 45f);
        SpawnHeightMeters = Math.Clamp(SpawnHeightMeters, 1f, 35f);
        // Uses the Width just recomputed, so the default 12.216 allows a spread of up to about
        // 5.50 m.
        SpawnLateralSpreadMeters = Math.Clamp(SpawnLateralSpreadMeters, 0f, Math.Max(0.5f, Width * 0.45f));
        SpawnDefaultSpeed = Math.Clamp(SpawnDefaultSpeed, 0f, 80f);
        SpawnDefaultIntervalMs = Math.Clamp(SpawnDefaultIntervalMs, 0, 5000);
        SpawnDefaultDirection = (SpawnDefaultDirection ?? "downhill").Trim().ToLowerInvariant();
        if (SpawnDefaultDirection is not ("downhill" or "uphill" or "stationary" or "random")) SpawnDefaultDirection = "downhill";
        SpawnRatePerSecond = Math.Clamp(SpawnRatePerSecond, 0.1f, 120f);
        SpawnBurstSize = Math.Clamp(SpawnBurstSize, 1, 100);
        SpawnFrameBudget = Math.Clamp(SpawnFrameBudget, 1, 100);
        SpawnSpeedVariance = Math.Clamp(SpawnSpeedVariance, 0f, 80f);
        SpawnLateralVelocityVariance = Math.Clamp(SpawnLateralVelocityVariance, 0f, 40f);
        SpawnVerticalVelocityVariance = Math.Clamp(SpawnVerticalVelocityVariance, 0f, 40f);
        SpawnOrientation = (SpawnOrientation ?? "aligned").Trim().ToLowerInvariant();
        if (SpawnOrientation is not ("aligned" or "player" or "fixed" or "random")) SpawnOrientation = "aligned";
        SpawnYawDegrees = Math.Clamp(SpawnYawDegrees, -180f, 180f);
        SpawnPitchDegrees = Math.Clamp(SpawnPitchDegrees, -180f, 180f);
        SpawnAngleVarianceDegrees = Math.Clamp(SpawnAngleVarianceDegrees, 0f, 180f);
        SpawnLongitudinalJitterMeters = Math.Clamp(SpawnLongitudinalJitterMeters, 0f, 30f);
        SpawnLateralJitterMeters = Math.Clamp(SpawnLateralJitterMeters, 0f, 30f);
        SpawnGhostDurationMs = Math.Clamp(SpawnGhostDurationMs, 0, 30000);
        SpawnGhostAlpha = Math.Clamp(SpawnGhostAlpha, 60, 255);
        // Limits the run speed multiplier to between 0.2 and 1.49.
        RunSpeedMultiplier = Math.Clamp(RunSpeedMultiplier, 0.2f, 1.49f);
        FallRecoveryHeightMeters = Math.Clamp(FallRecoveryHeightMeters, 8f, 100f);
        MaxAnimals = 0;
        MaxProps = 0;
        MaxVehicles = 0;
        MaxActionsPerTick = Math.Clamp(MaxActionsPerTick, 1, 20);
        if (EmergencyLiveEntityLimit == 1800) EmergencyLiveEntityLimit = 420;
        if (PendingSpawnSafetyLimit == 6000) PendingSpawnSafetyLimit = 1200;
        // These clamps run after the 1800 and 6000 mappings above; reversing the order would turn
        // those values into 1200 and 5000.
        EmergencyLiveEntityLimit = Math.Clamp(EmergencyLiveEntityLimit, 250, 1200);
        PendingSpawnSafetyLimit = Math.Clamp(PendingSpawnSafetyLimit, 500, 5000);
        EntityCleanupIntervalMs = Math.Clamp(EntityCleanupIntervalMs, 250, 5000);
        GhostCollisionNeighborLimit = Math.Clamp(GhostCollisionNeighborLimit, 16, 256);
        HealthWatchdogIntervalMs = Math.Clamp(HealthWatchdogIntervalMs, 1000, 30000);
        RampEntityBudget = Math.Clamp(RampEntityBudget, 900, 6000);
        HudX = Math.Clamp(HudX, 0.02f, 0.98f);
        HudY = Math.Clamp(HudY, 0.04f, 0.96f);
        HudScale = Math.Clamp(HudScale, 0.6f, 1.4f);
        NotificationX = Math.Clamp(NotificationX, 0.12f, 0.88f);
        NotificationY = Math.Clamp(NotificationY, 0.06f, 0.92f);
        WinTarget = Math.Clamp(WinTarget, 1, 99);
        // This must follow the WinTarget clamp so that it uses the final target.
        Wins = Math.Clamp(Wins, 0, WinTarget);
        Losses = Math.Clamp(Losses, 0, 9999);
        PodiumRevealPercent = 100.0f;
        PodiumSurfaceOffsetMeters = Math.Clamp(PodiumSurfaceOffsetMeters, -0.25f, 0.6f);
        ViewerLabelScale = Math.Clamp(ViewerLabelScale, 0.12f, 0.8f);
        ViewerLabelCardWidthScale = Math.Clamp(ViewerLabelCardWidthScale, 0.45f, 2.4f);
        ViewerLabelCardHeightScale = Math.Clamp(ViewerLabelCardHeightScale, 0.45f, 2.4f);
        ViewerLabelTextAlpha = Math.Clamp(ViewerLabelTextAlpha, 0, 255);
        ViewerLabelBackgroundAlpha = Math.Clamp(ViewerLabelBackgroundAlpha, 0, 255);
        ViewerLabelFont = Math.Clamp(ViewerLabelFont, 0, 7);
        // The string fields go through the shared helpers, while numeric fields are clamped
        // inline. Only the base label has a distance setting.
        ViewerLabelTextEffect = NormalizeTextEffect(ViewerLabelTextEffect);
        ViewerLabelDistanceMeters = Math.Clamp(ViewerLabelDistanceMeters, 20f, 250f);
        ViewerLabelColorMode = NormalizeColorMode(ViewerLabelColorMode);
        ViewerLabelColorR = Math.Clamp(ViewerLabelColorR, 0, 255);
        ViewerLabelColorG = Math.Clamp(ViewerLabelColorG, 0, 255);
        ViewerLabelColorB = Math.Clamp(ViewerLabelColorB, 0, 255);

        // The gift label uses the same bounds as the base label, with no distance setting.
        GiftViewerLabelScale = Math.Clamp(GiftViewerLabelScale, 0.12f, 0.8f);
        GiftViewerLabelCardWidthScale = Math.Clamp(GiftViewerLabelCardWidthScale, 0.45f, 2.4f);
        GiftViewerLabelCardHeightScale = Math.Clamp(GiftViewerLabelCardHeightScale, 0.45f, 2.4f);
        GiftViewerLabelTextAlpha = Math.Clamp(GiftViewerLabelTextAlpha, 0, 255);
        GiftViewerLabelBackgroundAlpha = Math.Clamp(GiftViewerLabelBackgroundAlpha, 0, 255);
        GiftViewerLabelFont = Math.Clamp(GiftViewerLabelFont, 0, 7);
        GiftViewerLabelTextEffect = NormalizeTextEffect(GiftViewerLabelTextEffect);
        GiftViewerLabelColorMode = NormalizeColorMode(GiftViewerLabelColorMode);
        GiftViewerLabelColorR = Math.Clamp(GiftViewerLabelColorR, 0, 255);
        GiftViewerLabelColorG = Math.Clamp(GiftViewerLabelColorG, 0, 255);
        GiftViewerLabelColorB = Math.Clamp(GiftViewerLabelColorB, 0, 255);

        // The like label uses the same bounds as the base label, with no distance setting.
        LikeViewerLabelScale = Math.Clamp(LikeViewerLabelScale, 0.12f, 0.8f);
        LikeViewerLabelCardWidthScale = Math.Clamp(LikeViewerLabelCardWidthScale, 0.45f, 2.4f);
        LikeViewerLabelCardHeightScale = Math.Clamp(LikeViewerLabelCardHeightScale, 0.45f, 2.4f);
        LikeViewerLabelTextAlpha = Math.Clamp(LikeViewerLabelTextAlpha, 0, 255);
        LikeViewerLabelBackgroundAlpha = Math.Clamp(LikeViewerLabelBackgroundAlpha, 0, 255);
        LikeViewerLabelFont = Math.Clamp(LikeViewerLabelFont, 0, 7);
        LikeViewerLabelTextEffect = NormalizeTextEffect(LikeViewerLabelTextEffect);
        LikeViewerLabelColorMode = NormalizeColorMode(LikeViewerLabelColorMode);
        LikeViewerLabelColorR = Math.Clamp(LikeViewerLabelColorR, 0, 255);
        LikeViewerLabelColorG = Math.Clamp(LikeViewerLabelColorG, 0, 255);
        LikeViewerLabelColorB = Math.Clamp(LikeViewerLabelColorB, 0, 255);
    }
}
