/*
 * Holds the shared state for the GarriBex script, starts it up, and provides its
 * interface-language helpers. The fields hold the script's runtime state: lists of spawned world
 * objects, a case-insensitive config dictionary, thread-safe queues, and the defaults for every
 * tunable setting. The constructor builds the runtime config paths under local application data
 * and loads the config. It then starts a background save thread, hooks the Tick, KeyDown and
 * Aborted events, puts the script in an idle state and starts a second background thread. The
 * language helpers keep uiLanguage limited to "en", "pt", "es" or "fr", copy it into
 * config["Language"], and choose one of four parallel strings with Tr.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script {
    #region Estado e depêndencias principais
    /// <summary>
    /// Anchor position for the ramp. It is not readonly, so it can be reassigned. The constructor
    /// derives playerStart from the value it holds at construction time.
    /// </summary>
    private Vector3 rampBase = new Vector3(-1034.0f, -2733.0f, 220.0f);
    private readonly List<Prop> rampProps = new List<Prop>();
    private readonly List<Prop> movableBarriers = new List<Prop>();
    private readonly List<TrackedEntity> tracked = new List<TrackedEntity>();
    private readonly List<DirectedShot> directedShots = new List<DirectedShot>();
    private readonly List<PendingPuff> pendingPuffs = new List<PendingPuff>();
    private readonly List<TimedEffect> effects = new List<TimedEffect>();
    private readonly List<PendingSpawn> pendingSpawns = new List<PendingSpawn>();
    private readonly List<RampObstacle> rampObstacles = new List<RampObstacle>();
    private readonly List<MovingRampObstacle> movingRampObstacles = new List<MovingRampObstacle>();
    private readonly List<RampRunnerBrain> rampRunnerBrains = new List<RampRunnerBrain>();
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "language" and "Language" are the same entry.
    /// SetUiLanguage and CycleUiLanguage both write under "Language" and therefore overwrite any
    /// casing variant that the loaded config contained.
    /// </summary>
    private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Vector3> modelLocalCenterCache = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, int> hiddenSectionExpiry = new Dictionary<int, int>();
    private readonly StudioLeaseMailbox studioLeaseMailbox = new StudioLeaseMailbox();
    /// <summary>
    /// ConcurrentQueue allows enqueue and dequeue from different threads without an extra lock.
    /// This matters because the constructor starts two background threads that run alongside the
    /// Tick handler.
    /// </summary>
    private readonly ConcurrentQueue<Dictionary<string, object>> commandQueue = new ConcurrentQueue<Dictionary<string, object>>();
    private readonly ConcurrentQueue<Dictionary<string, object>> liveMessageQueue = new ConcurrentQueue<Dictionary<string, object>>();
    /// <summary>
    /// Dedicated monitor object. Because it is readonly, every lock on it targets the same instance
    /// for the whole life of the script.
    /// </summary>
    private readonly object sendLock = new object();
    /// <summary>
    /// One shared Random instance is used instead of creating new ones. On runtimes that seed
    /// Random from the clock, instances created close together can produce the same sequence.
    /// System.Random itself is not synchronised for concurrent calls.
    /// </summary>
    private readonly Random random = new Random();
    private readonly List<LiveRank> topLikers = new List<LiveRank>();
    private readonly List<LiveRank> topGifters = new List<LiveRank>();
    private readonly List<Ped> podiumPeds = new List<Ped>();
    private readonly List<CustomSkinRuntime> customSkins = new List<CustomSkinRuntime>();
    private readonly List<int> podiumSlots = new List<int>();
    private readonly List<Prop> podiumDecorProps = new List<Prop>();
    private readonly List<int> podiumFxHandles = new List<int>();
    private readonly List<Vector3> pendingPodiumSparks = new List<Vector3>();
    /// <summary>
    /// A starting value of -1 cannot equal any non-negative second count. The first real countdown
    /// second compared against it will therefore register as a change.
    /// </summary>
    private int finishCountdownLastSecond = -1;
    private readonly List<string> interactionFeed = new List<string>();
    private readonly List<ScreenFeedEntry> liveInteractionScreen = new List<ScreenFeedEntry>();
    private readonly List<ScreenFeedEntry> liveChatScreen = new List<ScreenFeedEntry>();
    private readonly List<ScreenFeedEntry> liveJoinScreen = new List<ScreenFeedEntry>();
    private readonly List<ScreenFeedEntry> liveActionScreen = new List<ScreenFeedEntry>();
    /// <summary>
    /// Each panel is identified by its first string key. The "hud" entry's first two floats, 0.15
    /// and 0.865, match the hudX and hudY defaults further down. If one pair changes without the
    /// other, the two positions will disagree.
    /// </summary>
    private readonly List<ScreenDisplayConfig> screenDisplays = new List<ScreenDisplayConfig>
    {
        new ScreenDisplayConfig("hud", "HUD / PROGRESSO", true, 0.15f, 0.865f, 1.0f, 0),
        new ScreenDisplayConfig("interaction", "INTERAÇÕES", true, 0.80f, 0.25f, 1.0f, 6500),
        new ScreenDisplayConfig("chat", "CHAT", false, 0.18f, 0.28f, 0.9f, 9000),
        new ScreenDisplayConfig("join", "ENTROU NA LIVE", true, 0.18f, 0.16f, 1.0f, 4200),
        new ScreenDisplayConfig("action", "AÇÕES ATIVADAS", true, 0.80f, 0.52f, 1.0f, 5200),
        new ScreenDisplayConfig("topLikes", "TOP CURTIDAS", false, 0.17f, 0.70f, 0.9f, 0),
        new ScreenDisplayConfig("topGifters", "TOP PRESENTES", false, 0.83f, 0.70f, 0.9f, 0),
        new ScreenDisplayConfig("system", "AVISOS DO SISTEMA", true, 0.84f, 0.08f, 1.0f, 3600)
    };
    /// <summary>
    /// Six shortcuts are bound to F6 through F10 and NumPad1. None of them uses F5 or F11, which
    /// the startup notification advertises for KOTH and the control panel. NumPad0 is kept
    /// separately as the cancel key.
    /// </summary>
    private readonly List<AnimationShortcut> animationShortcuts = new List<AnimationShortcut>
    {
        new AnimationShortcut("Comemoração", "CELEBRATE", Keys.F6, true),
        new AnimationShortcut("Provocação", "TAUNT", Keys.F7, true),
        new AnimationShortcut("Tristeza", "SAD", Keys.F8, true),
        new AnimationShortcut("Dança", "DANCE", Keys.F9, true),
        new AnimationShortcut("Flex / pose", "FLEX", Keys.F10, true),
        new AnimationShortcut("Saudação", "SALUTE", Keys.NumPad1, true)
    };
    private Keys animationCancelKey = Keys.NumPad0;
    #endregion

    #region Bridge, configuração e idioma
    private readonly ConcurrentQueue<string> uiNotifications = new ConcurrentQueue<string>();
    /// <summary>
    /// Works together with saveSignal and runtimeSaveLock. Requests are kept in this queue, while
    /// the event only wakes the worker.
    /// </summary>
    private readonly ConcurrentQueue<SaveRequest> saveQueue = new ConcurrentQueue<SaveRequest>();
    private readonly object runtimeSaveLock = new object();
    /// <summary>
    /// Created non-signaled, so a thread waiting on it blocks until Set is called. An
    /// AutoResetEvent releases one waiter and then resets itself. Several Set calls made before a
    /// wait therefore produce only one wake-up, and the queued requests are what carry the actual
    /// work.
    /// </summary>
    private readonly AutoResetEvent saveSignal = new AutoResetEvent(false);
    /// <summary>
    /// The three path fields stay empty strings until the constructor fills them. Any code that
    /// runs before that point sees empty paths.
    /// </summary>
    private string runtimeConfigDirectory = "";
    private string runtimeConfigPath = "";
    private string runtimeConfigBackupPath = "";
    private string lastSaveError = "";
    private string stateBeforeLiveUpdate = "IDLE";
    /// <summary>
    /// Starts as "PREPARING" but the constructor switches it to "IDLE". The initial value is
    /// visible only to code that runs during construction, such as LoadConfig.
    /// </summary>
    private string state = "PREPARING";
    private string difficulty = "NORMAL";
    /// <summary>
    /// Default interface language. Through NormalizeLanguage and CycleUiLanguage it is kept to one
    /// of "en", "pt", "es" or "fr".
    /// </summary>
    private string uiLanguage = "en";
    private bool showInteractionMessages = true;
    private string bridgeState = "WAITING_STUDIO";
    private string bridgeLastError = "";
    private string modernToast = "";
    private float temporaryRunMultiplier = 1.0f;
    private int menuHour = 12;
    private string liveStreamer = "";
    private string lastInteraction = "";
    /// <summary>
    /// The default bridge endpoint is the loopback address on port 32145. Loaded config can replace
    /// these values.
    /// </summary>
    private string bridgeHost = "127.0.0.1";
    private int bridgePort = 32145;
    private string token = "";
    private bool blockOnline = true;
    private bool autoRespawn = true;
    private bool showHud = true;
    private bool resetToStartOnFall = true;
    private int maxActionsPerTick = 5;
    private bool entitySafetyGuard = true;
    private int emergencyLiveEntityLimit = 420;
    private int pendingSpawnSafetyLimit = 1200;
    private int entityCleanupIntervalMs = 650;
    private int liveEntityLifetimeMs = 300000;
    private int ghostCollisionNeighborLimit = 96;
    private int healthWatchdogIntervalMs = 4000;
    private int rampEntityBudget = 4800;
    private int layoutVersion = 17;
    private string gameplayMode = "vehicle";
    private string courseMode = "track";
    private string coursePreset = "sprint";
    private string playerVehicleModel = "sultan";
    private string onFootPlayerModel = "player_zero";
    private string onFootWeapon = "WEAPON_CARBINERIFLE";
    private int onFootWeaponAmmo = 9999;
    private int onFootWeaponTint = -1;
    private bool onFootWeaponMaxComponents = true;
    private bool playerAutoSeat = true;
    private bool trackGuardRails = true;
    private int playerHealth = 250;
    private int playerArmor = 75;
    private int trackCheckpointCount = 12;
    private string vehicleTrackProfile = "wave";
    private float vehicleTrackWaveAmplitudeMeters = 3.2f;
    private float vehicleTrackWaveLengthMeters = 92.0f;
    private int vehicleTrackDetailLevel = 2;
    private int vehicleTrackObstacleDensity = 2;
    private int vehicleTrackGapCount = 2;
    private float vehicleTrackGapStartPercent = 34.0f;
    private float vehicleTrackGapSpacingPercent = 28.0f;
    private float vehicleTrackGapLengthMeters = 7.5f;
    private readonly List<VehicleTrackSlot> vehicleTrackSlots = new List<VehicleTrackSlot>();
    private readonly List<TrackPhaseRuntime> trackPhases = new List<TrackPhaseRuntime>();
    private readonly List<TrackSectionRuntime> trackSections = new List<TrackSectionRuntime>();
    private bool loopPhases = true;
    private int dynamicWaveCount = 2;
    private int dynamicWaveIntervalMs = 12000;
    private int currentRuntimePhase = -1;
    private float dynamicWaveAmplitudeMeters = 2.4f;
    private float dynamicWaveSpeed = 1.2f;
    private int rampSegments = 72;
    private float rampSpacing = 5.98f;
    private float rampLengthMeters = 430.0f;
    private float rampRise = 0.99f;
    private float rampWidth = 12.04f;
    private float rampAngleDegrees = 9.5f;
    private int floorColumns = 5;
    private bool autoMeasureContainer = true;
    private bool autoOrientContainer = true;
    private float containerLengthMeters = 6.06f;
    private float containerWidthMeters = 2.44f;
    private float containerHeightMeters = 2.59f;
    private float seamOverlapMeters = 0.045f;
    private float laneGapMeters = 0.004f;
    private float wallEmbedMeters = 0.100f;
    private string containerAxisMode = "auto";
    private bool lockContainersToRampPlane = true;
    private float measuredContainerLength = 6.06f;
    private float measuredContainerWidth = 2.44f;
    private float measuredContainerHeight = 2.59f;
    private int sideWallRows = 3;
    private int startPlatformRows = 1;
    private int finishPlatformRows = 3;
    private int finishPlatformColumns = 7;
    private int attackRampSegments = 10;
    private float sideWallLeanDegrees = 8.0f;
    private float startPlatformAngleDegrees = 6.0f;
    private float startProtectionAngleDegrees = 18.0f;
    private float startTransitionOverlapMeters = 0.16f;
    private float finishTransitionOverlapMeters = 0.20f;
    private string startRampModel = "prop_mp_ramp_02";
    private int startRampColumns = 3;
    private int startRampRows = 1;
    private bool startSideGuardsEnabled = true;
    private string startSideGuardModel = "prop_mp_barrier_02b";
    private string stuntRampModel = "prop_mp_ramp_02";
    private float stuntRampAngleDegrees = 60.0f;
    private int stuntRampWidthColumns = 2;
    private int stuntRampLengthSegments = 2;
    private float attackRampRise = 2.7f;
    /// <summary>
    /// A fixed array of five entries, all Vector3.Zero until assigned.
    /// </summary>
    private Vector3[] attackZones = new Vector3[5];
    private float spawnAheadPercent = 10.0f;
    private float spawnHeightMeters = 8.0f;
    private float spawnLateralSpreadMeters = 1.6f;
    private float spawnDefaultSpeed = 24.0f;
    private int spawnDefaultIntervalMs = 180;
    private string spawnDefaultDirection = "downhill";
    private bool spawnFollowPlayer = true;
    private float spawnRatePerSecond = 5.5f;
    private float spawnSpeedVariance = 6.0f;
    private int spawnBurstSize = 1;
    private int spawnFrameBudget = 12;
    private float spawnLateralVelocityVariance = 3.0f;
    private float spawnVerticalVelocityVariance = 2.5f;
    private string spawnOrientation = "aligned";
    private float spawnAngleVarianceDegrees = 18.0f;
    private float spawnLongitudinalJitterMeters = 2.5f;
    private float spawnLateralJitterMeters = 1.5f;
    private int spawnGhostDurationMs = 10000;
    private int spawnGhostAlpha = 145;
    private bool spawnGhostReleaseOnRamp = true;
    private bool keepParachute = true;
    private bool godMode = true;
    private bool noRagdoll = true;
    private float hudX = 0.15f;
    private float hudY = 0.865f;
    private float notificationX = 0.82f;
    private float notificationY = 0.095f;
    private float podiumSurfaceOffsetMeters = 0.020f;
    private bool viewerLabelEnabled = true;
    private bool viewerLabelShowCard = true;
    private float viewerLabelScale = 0.30f;
    private float viewerLabelCardWidthScale = 1.0f;
    private float viewerLabelCardHeightScale = 1.0f;
    private float viewerLabelDistanceMeters = 110.0f;
    private int viewerLabelTextAlpha = 188;
    private int viewerLabelBackgroundAlpha = 132;
    private int viewerLabelColorR = 150;
    private int viewerLabelColorG = 190;
    private int viewerLabelColorB = 255;
    private string viewerLabelColorMode = "user";
    private string viewerLabelTextEffect = "outline";
    private bool giftViewerLabelEnabled = true;
    private bool giftViewerLabelShowCard = true;
    private float giftViewerLabelScale = 0.34f;
    private float giftViewerLabelCardWidthScale = 1.08f;
    private float giftViewerLabelCardHeightScale = 1.08f;
    private int giftViewerLabelTextAlpha = 220;
    private int giftViewerLabelBackgroundAlpha = 150;
    private int giftViewerLabelColorR = 255;
    private int giftViewerLabelColorG = 205;
    private int giftViewerLabelColorB = 92;
    private string giftViewerLabelColorMode = "user";
    private string giftViewerLabelTextEffect = "glow";
    private bool likeViewerLabelEnabled = true;
    private float likeViewerLabelScale = 0.27f;
    private float likeViewerLabelCardWidthScale = 0.92f;
    private float likeViewerLabelCardHeightScale = 0.92f;
    private int likeViewerLabelTextAlpha = 175;
    private int likeViewerLabelBackgroundAlpha = 92;
    private int likeViewerLabelColorR = 255;
    private int likeViewerLabelColorG = 112;
    private int likeViewerLabelColorB = 160;
    private string likeViewerLabelColorMode = "user";
    private string likeViewerLabelTextEffect = "outline";
    private int winTarget = 10;
    private float runSpeedMultiplier = 1.0f;
    private float fallRecoveryHeightMeters = 25.0f;
    private string containerModel = "prop_container_05a";
    private string containerModelSecondary = "prop_container_05mb";
    private string containerColorMode = "single";
    private readonly List<RampSectionNode> activeWaveNodes = new List<RampSectionNode>();
    private float waveHalfWidth = 110.0f;
    private string waveShape = "sine";
    private string waveDirection = "downhill";
    private string wavePlacement = "full";
    private string activeMode = "none";
    private string entitlementPlan = "standard";
    private readonly List<ModePed> orbitFighters = new List<ModePed>();
    private readonly List<ModePed> syndicateMembers = new List<ModePed>();
    private readonly List<ModePed> syndicatePolice = new List<ModePed>();
    private readonly List<ModeVehicle> syndicateVehicles = new List<ModeVehicle>();
    private readonly List<ModeVehicle> syndicatePoliceVehicles = new List<ModeVehicle>();
    private readonly List<Prop> modeProps = new List<Prop>();
    private readonly List<ModeSpawnRequest> modeSpawnQueue = new List<ModeSpawnRequest>();
    private Vector3 modeCenter = Vector3.Zero;
    private Vector3 preAutoModePosition = Vector3.Zero;
    private string orbitVictoryOwner = "";
    private string orbitDefaultModel = "s_m_y_blackops_01";
    private string orbitDefaultWeapon = "WEAPON_CARBINERIFLE";
    private int orbitMaxFighters = 48;
    private int orbitHealth = 250;
    private int orbitArmor = 50;
    private float orbitSpawnRadius = 8.0f;
    private float orbitCameraRadius = 18.0f;
    private float orbitCameraHeight = 6.0f;
    private float orbitCameraSpeed = 11.0f;
    private string orbitCameraMode = "orbit";
    private float orbitCameraFov = 52.0f;
    private int orbitAccuracy = 45;
    private int orbitCombatAbility = 2;
    private int orbitDeadCleanupMs = 2500;
    private int orbitVictoryDelayMs = 2200;
    private bool orbitShowNameplates = true;
    private bool orbitShowHud = true;
    private string orbitHudSide = "left";
    private float orbitHudScale = 0.92f;
    private float orbitHudOpacity = 0.86f;
    private float orbitNameplateScale = 0.90f;
    private float orbitNameplateOpacity = 0.92f;
    private float orbitNameplateDistance = 120.0f;
    private string orbitHudAccent = "violet";
    private bool orbitNameplateShowCard = true;
    private bool orbitNameplateShowHealth = true;
    private bool orbitNameplateShowWeapon = true;
    private bool orbitNameplateShowTeam = true;
    private bool orbitCelebrationEnabled = true;
    private string orbitVictoryAudioPath = "";
    private string orbitVictoryPlaylist = "";
    private bool orbitShuffleVictoryPlaylist = true;
    private float orbitVictoryAudioVolume = 0.80f;
    private float orbitArenaRadius = 32.0f;
    private float orbitReturnMargin = 4.0f;
    private float orbitTacticalRadius = 18.0f;
    private bool orbitUseCover = true;
    private int orbitBrainIntervalMs = 700;
    private string orbitArenaPreset = "current";
    private bool orbitTeleportToArena = true;
    private string orbitSpawnMode = "solo";
    private string orbitSpawnPattern = "ring";
    private int orbitSquadSize = 4;
    private int orbitSpawnDelayMs = 110;
    private int orbitAggression = 72;
    private int orbitCoverChance = 65;
    private int orbitFlankChance = 38;
    private int orbitRetreatHealthPercent = 32;
    private float orbitCombatRange = 90.0f;
    private bool orbitAllowMelee = true;
    private string syndicateDefaultModel = "g_m_y_ballaorig_01";
    private string syndicatePlayerRole = "neutral";
    private bool syndicatePlayerAlliesFollow = true;
    private bool syndicatePlayerAlliesProtect = true;
    private bool syndicatePlayerAutoBoard = true;
    private float syndicatePlayerProtectionRadius = 85.0f;
    private string syndicateDefaultWeapon = "WEAPON_PISTOL";
    private string syndicateDefaultVehicle = "granger";
    private string syndicatePoliceModel = "s_m_y_cop_01";
    private string syndicatePoliceVehicle = "police3";
    private string syndicatePoliceWeapon = "WEAPON_CARBINERIFLE";
    private int syndicateGangAccuracy = 42;
    private int syndicatePoliceAccuracy = 55;
    private int syndicateMaxMembers = 64;
    private int syndicateMaxPolice = 32;
    private int syndicateHealth = 250;
    private int syndicateArmor = 50;
    private float syndicateNormalSpeed = 18.0f;
    private float syndicateEscapeSpeed = 38.0f;
    private float syndicateFormationRadius = 4.5f;
    private float syndicateConvoySpacing = 11.0f;
    private int syndicateBoardingWaitMs = 5000;
    private float syndicateCameraRadius = 24.0f;
    private float syndicateCameraHeight = 8.0f;
    private float syndicateCameraSpeed = 7.0f;
    private string syndicateCameraMode = "action";
    private float syndicateCameraFov = 55.0f;
    private bool syndicateShowNameplates = true;
    private bool syndicateShowHud = true;
    private string syndicateHudSide = "right";
    private float syndicateHudScale = 0.92f;
    private float syndicateHudOpacity = 0.86f;
    private float syndicateNameplateScale = 0.90f;
    private float syndicateNameplateOpacity = 0.92f;
    private float syndicateNameplateDistance = 120.0f;
    private string syndicateHudAccent = "rose";
    private bool syndicateNameplateShowCard = true;
    private bool syndicateNameplateShowHealth = true;
    private bool syndicateNameplateShowWeapon = true;
    private bool syndicateNameplateShowTeam = true;
    private string syndicateGang2Model = "g_m_y_famca_01";
    private string syndicateGang2Weapon = "WEAPON_MICROSMG";
    private string syndicateGang2Vehicle = "baller";
    private string syndicateVehiclePool = "granger,baller,schafter2,technical,insurgent";
    private string syndicateArmedVehiclePool = "technical,insurgent3,halftrack,khanjali";
    private string syndicateAircraftPool = "buzzard,annihilator,savage";
    private float syndicateGangSearchRadius = 2500.0f;
    private float syndicateRegroupDistance = 65.0f;
    private float syndicateRoadSpawnRadius = 90.0f;
    private int syndicateBrainIntervalMs = 750;
    private int syndicateCameraSwitchMs = 5500;
    private bool syndicateTwoGangs = true;
    private bool syndicateStealVehiclesWhenStranded = true;
    private bool syndicatePreferActionCamera = true;
    private bool syndicateEnableArmedVehicles = true;
    private bool syndicateEnableAircraft = true;
    private bool syndicatePoliceUseVehicles = true;
    private bool syndicateRegroupEnabled = true;
    private string syndicateMemberSpawnMode = "group";
    private int syndicateMemberGroupSize = 4;
    private string syndicateSpawnWithVehicle = "auto";
    private string syndicatePoliceSpawnMode = "vehicle";
    private int syndicatePoliceGroupSize = 3;
    private string syndicatePatrolStyle = "aggressive";
    private int syndicateVehicleOccupancy = 4;
    private int syndicateDispatchDelayMs = 650;
    private int syndicateHelicopterSupportThreshold = 8;
    private bool syndicateAutoStartForces = true;
    private int syndicateInitialGangSize = 4;
    private int syndicateInitialPoliceSize = 3;
    private float syndicateGangSpawnSeparation = 1400.0f;
    private float syndicatePoliceSpawnDistance = 1600.0f;
    private float syndicateEncounterDistance = 110.0f;
    private int syndicateNavigationRetaskMs = 1800;
    private int syndicateVehicleStuckTimeoutMs = 7000;
    private int syndicateVehicleRecoveryAttempts = 2;
    private bool syndicatePoliceAlwaysVehicle = true;
    private bool syndicatePoliceSirenEnabled = true;
    private bool syndicateStealOccupiedVehicles = true;
    private bool syndicateAbandonStuckVehicles = true;
    private bool syndicateShowFactionBlips = true;
    private bool syndicateCameraIncludePolice = true;
    private float syndicateCameraSmoothness = 0.22f;
    private int syndicateGangCombatAbility = 2;
    private int syndicatePoliceCombatAbility = 2;
    private bool syndicateUseCover = true;
    private bool syndicateUseDriveBy = true;
    private bool syndicateKeepFormationInCombat = true;
    /// <summary>
    /// These camera and anchor vectors all start at the origin, Vector3.Zero, until mode code
    /// assigns them.
    /// </summary>
    private Vector3 syndicateCameraFocus = Vector3.Zero;
    private Vector3 syndicateCameraRenderedFocus = Vector3.Zero;
    private Vector3 syndicateGang1Anchor = Vector3.Zero;
    private Vector3 syndicateGang2Anchor = Vector3.Zero;
    private Vector3 syndicatePoliceAnchor = Vector3.Zero;
    private string modeAudioAlias = "GarriBexOrbitWin";
    #endregion

    #region Ciclo principal
    public GarriBex() {
        // In ScriptHookVDotNet, Interval is the delay in milliseconds between Tick events. A value
        // of 0 raises Tick on every script frame.
        Interval = 0;
        // Resolves to LocalApplicationData\GarriBexStudio\GtaMod. Path.Combine inserts the
        // separators between the parts.
        runtimeConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriBexStudio", "GtaMod");
        runtimeConfigPath = Path.Combine(runtimeConfigDirectory, "GarriBex.runtime.ini");
        // The backup file name is the runtime ini name with ".bak" appended, in the same folder.
        runtimeConfigBackupPath = runtimeConfigPath + ".bak";
        // CreateDirectory does nothing if the folder already exists. Any exception is swallowed,
        // so construction continues and LoadConfig runs even when the folder cannot be created.
        try { Directory.CreateDirectory(runtimeConfigDirectory); } catch { }
        // Config is loaded before the save thread exists and before any save is requested. The
        // first save can therefore only write settings that have already been loaded.
        LoadConfig();
        saveThread = new Thread(SaveLoop);
        // As a background thread, the save worker does not keep the process alive when foreground
        // threads end.
        saveThread.IsBackground = true;
        saveThread.Name = "GarriBex.SaveWorker";
        saveThread.Start();
        // This comes after saveThread.Start, so a save requested because of first-run defaults is
        // made while the worker is already running.
        if (firstRunDefaultApplied) RequestRuntimeSave("first-run-default");
        // Handlers are attached only after the config is loaded. The first Tick and key press
        // therefore see the loaded settings.
        Tick += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;
        // The start point is 2 m along ForwardVector() and 2.2 m above rampBase. For example, if
        // ForwardVector() returned (0, 1, 0), the default base (-1034, -2733, 220) would give
        // (-1034, -2731, 222.2).
        playerStart = rampBase + ForwardVector() * 2.0f + new Vector3(0.0f, 0.0f, 2.2f);
        // The script always starts with ramp mode off, state "IDLE", and no build in progress or
        // pending start after a build, whatever the loaded config says.
        rampModeEnabled = false;
        state = "IDLE";
        rampBuilding = false;
        startAfterBuild = false;
        // Sets a deadline 6500 ms of game time after construction. Game.GameTime counts
        // milliseconds.
        startupOverlayUntil = Game.GameTime + 6500;
        // The IPC thread is started last, after the event handlers and the idle state are in
        // place. Anything it queues will therefore find a configured script.
        ipcThread = new Thread(IpcLoop);
        ipcThread.IsBackground = true;
        ipcThread.Name = "GarriBex.IPC";
        ipcThread.Start();
        // Tr reads uiLanguage as it stands after LoadConfig, so the welcome text appears in the
        // loaded language.
        QueueNotification("~b~GarriBex~w~ " + Tr("loaded. F5 toggles KOTH • F11 opens the control panel.", "carregado. F5 ativa o KOTH • F11 abre o painel.", "cargado. F5 activa KOTH • F11 abre el panel.", "chargé. F5 active KOTH • F11 ouvre le panneau."));
    }

    /// <summary>
    /// A null input is treated as "en". The value is trimmed and lower-cased, and anything other
    /// than "pt", "es" or "fr", including "en" itself, becomes "en". For example, " PT " becomes
    /// "pt" and "de" becomes "en".
    /// </summary>
    private string NormalizeLanguage(string value) {
        string lang = (value ?? "en").Trim().ToLowerInvariant();
        if (lang != "pt" && lang != "es" && lang != "fr") return "en";
        return lang;
    }
    /// <summary>
    /// Arguments are always given in the order English, Portuguese, Spanish, French. Any uiLanguage
    /// value outside the three non-English codes falls through to the English text.
    /// </summary>
    private string Tr(string en, string pt, string es, string fr) {
        if (uiLanguage == "pt") return pt;
        if (uiLanguage == "es") return es;
        if (uiLanguage == "fr") return fr;
        return en;
    }
    /// <summary>
    /// Returns the display name of the current language in upper case. Like Tr, it falls back to
    /// "ENGLISH" for any unmatched code.
    /// </summary>
    private string LanguageName() {
        if (uiLanguage == "pt") return "PORTUGUÊS";
        if (uiLanguage == "es") return "ESPAÑOL";
        if (uiLanguage == "fr") return "FRANÇAIS";
        return "ENGLISH";
    }
    /// <summary>
    /// Normalises the value before storing it, so config["Language"] never holds an unsupported
    /// code set through this path. A save is requested only when persist is true.
    /// </summary>
    private void SetUiLanguage(string language, bool persist) {
        uiLanguage = NormalizeLanguage(language);
        config["Language"] = uiLanguage;
        menuDirty = true;
        if (persist) RequestRuntimeSave("language");
        // The message is built after uiLanguage has changed, so both its prefix and LanguageName()
        // appear in the newly chosen language.
        QueueNotification("~b~GarriBex:~w~ " + Tr("language set to ", "idioma alterado para ", "idioma cambiado a ", "langue définie sur ") + LanguageName() + ".");
    }
    /// <summary>
    /// Steps through the fixed order en, pt, es, fr and wraps at both ends. If uiLanguage is not in
    /// that order, IndexOf returns -1 and the cycle restarts from "en".
    /// </summary>
    private void CycleUiLanguage(int delta) {
        string[] languages = new string[] { "en", "pt", "es", "fr" };
        int index = Array.IndexOf(languages, uiLanguage);
        if (index < 0) index = 0;
        // Adding the array length keeps the sum non-negative for deltas down to -4 before the
        // modulo. For example, from "en" (index 0) with delta -1, the result is (0 - 1 + 4) % 4 =
        // 3, which is "fr". From "fr" with delta +1, the result is (3 + 1 + 4) % 4 = 0, which is
        // "en".
        index = (index + delta + languages.Length) % languages.Length;
        uiLanguage = languages[index];
        // Unlike SetUiLanguage, this neither requests a save nor queues a notification itself. It
        // only marks the menu setting as changed.
        config["Language"] = uiLanguage;
        MarkMenuSettingChanged();
    }
    #endregion
}
