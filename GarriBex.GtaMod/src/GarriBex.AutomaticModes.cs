/*
 * Reads and writes the settings of two automatic modes: one whose keys start with Orbit and one
 * whose keys start with Syndicate. The loader pulls each key through the shared readers S, I, F
 * and B, passing the field's current value along. It then forces numbers into fixed ranges with
 * Clamp or ClampF and passes strings through Safe* helpers. The saver emits the same keys from the
 * fields into a caller-owned list through AddCfg. Saved values are therefore the ones the loader
 * bounded, and a key must be spelled the same in both methods to survive a save and reload.
 */
using System.Collections.Generic;
using System.Media;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Overwrites every Orbit and Syndicate field, handing each reader the field's present value as
    /// its second argument. Steps run strictly top to bottom, which matters where one bound depends
    /// on an earlier result and where a key is read twice. After the call, every numeric field lies
    /// in the last range written for it here.
    /// </summary>
    private void LoadAutomaticModeConfigFromIni()
    {
        // Model and weapon names go through SafeModeModel and SafeWeaponName with the current
        // field as second argument, so their result depends on those helpers rather than on a
        // range check here.
        orbitDefaultModel = SafeModeModel(S("OrbitDefaultModel", orbitDefaultModel), orbitDefaultModel);
        orbitDefaultWeapon = SafeWeaponName(S("OrbitDefaultWeapon", orbitDefaultWeapon), orbitDefaultWeapon);
        // Integer counts are bounded with Clamp(value, min, max): a stored 1 becomes 2 and 500
        // becomes 128, so orbitMaxFighters never leaves 2..128 after loading.
        orbitMaxFighters = Clamp(I("OrbitMaxFighters", orbitMaxFighters), 2, 128);
        // Health has a floor of 100 while armor may be 0; they cap at 2000 and 1000.
        orbitHealth = Clamp(I("OrbitHealth", orbitHealth), 100, 2000);
        orbitArmor = Clamp(I("OrbitArmor", orbitArmor), 0, 1000);
        // Distances are floats bounded with ClampF; a spawn radius of 1.5 is raised to 3 and 60 is
        // cut to 40.
        orbitSpawnRadius = ClampF(F("OrbitSpawnRadius", orbitSpawnRadius), 3f, 40f);
        orbitCameraRadius = ClampF(F("OrbitCameraRadius", orbitCameraRadius), 7f, 80f);
        orbitCameraHeight = ClampF(F("OrbitCameraHeight", orbitCameraHeight), 1f, 40f);
        orbitCameraSpeed = ClampF(F("OrbitCameraSpeed", orbitCameraSpeed), 1f, 80f);
        // SafeCameraMode receives true here and false for the Syndicate mode; besides the read
        // string, that flag is its only input.
        orbitCameraMode = SafeCameraMode(S("OrbitCameraMode", orbitCameraMode), true);
        // Field of view is kept in 25..90, the same band used for the Syndicate camera.
        orbitCameraFov = ClampF(F("OrbitCameraFov", orbitCameraFov), 25f, 90f);
        // Accuracy is a 0..100 value, while combat ability allows only 0, 1 or 2, so a 5 becomes
        // 2.
        orbitAccuracy = Clamp(I("OrbitAccuracy", orbitAccuracy), 0, 100);
        orbitCombatAbility = Clamp(I("OrbitCombatAbility", orbitCombatAbility), 0, 2);
        // Both delays are in milliseconds and bounded to 500..30000, so a 0 becomes half a second.
        orbitDeadCleanupMs = Clamp(I("OrbitDeadCleanupMs", orbitDeadCleanupMs), 500, 30000);
        orbitVictoryDelayMs = Clamp(I("OrbitVictoryDelayMs", orbitVictoryDelayMs), 500, 30000);
        // Booleans come straight from B with no further check.
        orbitShowNameplates = B("OrbitShowNameplates", orbitShowNameplates);
        orbitShowHud = B("OrbitShowHud", orbitShowHud);
        orbitHudSide = SafeHudSide(S("OrbitHudSide", orbitHudSide), orbitHudSide);
        // HUD scale is 0.6..1.4 and nameplate scale 0.55..1.4, while both opacities are 0.25..1,
        // so an opacity of 0 is raised to a quarter. The Syndicate HUD and nameplates use the same
        // bounds.
        orbitHudScale = ClampF(F("OrbitHudScale", orbitHudScale), 0.6f, 1.4f);
        orbitHudOpacity = ClampF(F("OrbitHudOpacity", orbitHudOpacity), 0.25f, 1f);
        orbitNameplateScale = ClampF(F("OrbitNameplateScale", orbitNameplateScale), 0.55f, 1.4f);
        orbitNameplateOpacity = ClampF(F("OrbitNameplateOpacity", orbitNameplateOpacity), 0.25f, 1f);
        orbitCelebrationEnabled = B("OrbitCelebrationEnabled", orbitCelebrationEnabled);
        // The audio path and playlist strings are stored exactly as S returns them, with no
        // sanitizer or length check in this method.
        orbitVictoryAudioPath = S("OrbitVictoryAudioPath", orbitVictoryAudioPath);
        orbitVictoryPlaylist = S("OrbitVictoryPlaylist", orbitVictoryPlaylist);
        orbitShuffleVictoryPlaylist = B("OrbitShuffleVictoryPlaylist", orbitShuffleVictoryPlaylist);
        // Volume is a 0..1 fraction, so 1.5 becomes 1 and -0.2 becomes 0.
        orbitVictoryAudioVolume = ClampF(F("OrbitVictoryAudioVolume", orbitVictoryAudioVolume), 0f, 1f);
        // Arena radius (8..150), return margin (1..30) and tactical radius (4..80) are bounded
        // independently; nothing here relates one to another.
        orbitArenaRadius = ClampF(F("OrbitArenaRadius", orbitArenaRadius), 8f, 150f);
        orbitReturnMargin = ClampF(F("OrbitReturnMargin", orbitReturnMargin), 1f, 30f);
        orbitTacticalRadius = ClampF(F("OrbitTacticalRadius", orbitTacticalRadius), 4f, 80f);
        orbitUseCover = B("OrbitUseCover", orbitUseCover);
        // The brain interval is clamped to 250..3000 ms, so a 0 or negative value cannot produce a
        // zero interval.
        orbitBrainIntervalMs = Clamp(I("OrbitBrainIntervalMs", orbitBrainIntervalMs), 250, 3000);
        orbitNameplateDistance = ClampF(F("OrbitNameplateDistance", orbitNameplateDistance), 20f, 250f);
        // The font index is limited to 0..7.
        orbitHudFont = Clamp(I("OrbitHudFont", orbitHudFont), 0, 7);
        // SafeHudAccent, like SafeHudSide and the model helpers, gets the current field as its
        // second argument.
        orbitHudAccent = SafeHudAccent(S("OrbitHudAccent", orbitHudAccent), orbitHudAccent);
        orbitNameplateShowCard = B("OrbitNameplateShowCard", orbitNameplateShowCard);
        orbitNameplateShowHealth = B("OrbitNameplateShowHealth", orbitNameplateShowHealth);
        orbitNameplateShowWeapon = B("OrbitNameplateShowWeapon", orbitNameplateShowWeapon);
        orbitNameplateShowTeam = B("OrbitNameplateShowTeam", orbitNameplateShowTeam);
        // SafeOrbitArenaPreset takes only the read string, with no second argument.
        orbitArenaPreset = SafeOrbitArenaPreset(S("OrbitArenaPreset", orbitArenaPreset));
        // Center coordinates use a wide box: X and Y in -10000..10000 and Z in -500..3000. A value
        // of 20000 is pulled back to 10000 rather than rejected.
        orbitArenaCenterX = ClampF(F("OrbitArenaCenterX", orbitArenaCenterX), -10000f, 10000f);
        orbitArenaCenterY = ClampF(F("OrbitArenaCenterY", orbitArenaCenterY), -10000f, 10000f);
        orbitArenaCenterZ = ClampF(F("OrbitArenaCenterZ", orbitArenaCenterZ), -500f, 3000f);
        orbitTeleportToArena = B("OrbitTeleportToArena", orbitTeleportToArena);
        // Unlike the helpers above, SafeSpawnMode is given the literal "solo" as its second
        // argument instead of the field.
        orbitSpawnMode = SafeSpawnMode(S("OrbitSpawnMode", orbitSpawnMode), "solo");
        orbitSpawnPattern = SafeOrbitSpawnPattern(S("OrbitSpawnPattern", orbitSpawnPattern));
        // Squad size lies in 2..12 and the delay below in 50..1500 ms.
        orbitSquadSize = Clamp(I("OrbitSquadSize", orbitSquadSize), 2, 12);
        orbitSpawnDelayMs = Clamp(I("OrbitSpawnDelayMs", orbitSpawnDelayMs), 50, 1500);
        // Aggression, cover and flank chances are 0..100. Retreat health is narrower at 5..90, so
        // 0 becomes 5 and 100 becomes 90.
        orbitAggression = Clamp(I("OrbitAggression", orbitAggression), 0, 100);
        orbitCoverChance = Clamp(I("OrbitCoverChance", orbitCoverChance), 0, 100);
        orbitFlankChance = Clamp(I("OrbitFlankChance", orbitFlankChance), 0, 100);
        orbitRetreatHealthPercent = Clamp(I("OrbitRetreatHealthPercent", orbitRetreatHealthPercent), 5, 90);
        // Combat range is 10..300.
        orbitCombatRange = ClampF(F("OrbitCombatRange", orbitCombatRange), 10f, 300f);
        orbitAllowMelee = B("OrbitAllowMelee", orbitAllowMelee);

        // Syndicate settings start here; SafeSyndicatePlayerRole, like the arena preset helper,
        // takes only the read string.
        syndicatePlayerRole = SafeSyndicatePlayerRole(S("SyndicatePlayerRole", syndicatePlayerRole));
        syndicatePlayerAlliesFollow = B("SyndicatePlayerAlliesFollow", syndicatePlayerAlliesFollow);
        syndicatePlayerAlliesProtect = B("SyndicatePlayerAlliesProtect", syndicatePlayerAlliesProtect);
        syndicatePlayerAutoBoard = B("SyndicatePlayerAutoBoard", syndicatePlayerAutoBoard);
        // Protection radius is 20..250.
        syndicatePlayerProtectionRadius = ClampF(F("SyndicatePlayerProtectionRadius", syndicatePlayerProtectionRadius), 20f, 250f);
        syndicateDefaultModel = SafeModeModel(S("SyndicateDefaultModel", syndicateDefaultModel), syndicateDefaultModel);
        syndicateDefaultWeapon = SafeWeaponName(S("SyndicateDefaultWeapon", syndicateDefaultWeapon), syndicateDefaultWeapon);
        syndicateDefaultVehicle = SafeModeModel(S("SyndicateDefaultVehicle", syndicateDefaultVehicle), syndicateDefaultVehicle);
        syndicatePoliceModel = SafeModeModel(S("SyndicatePoliceModel", syndicatePoliceModel), syndicatePoliceModel);
        syndicatePoliceVehicle = SafeModeModel(S("SyndicatePoliceVehicle", syndicatePoliceVehicle), syndicatePoliceVehicle);
        syndicatePoliceWeapon = SafeWeaponName(S("SyndicatePoliceWeapon", syndicatePoliceWeapon), syndicatePoliceWeapon);
        syndicateGangAccuracy = Clamp(I("SyndicateGangAccuracy", syndicateGangAccuracy), 0, 100);
        syndicatePoliceAccuracy = Clamp(I("SyndicatePoliceAccuracy", syndicatePoliceAccuracy), 0, 100);
        // The member cap is at least 1 (1..128), while the police cap may be 0 (0..64).
        syndicateMaxMembers = Clamp(I("SyndicateMaxMembers", syndicateMaxMembers), 1, 128);
        syndicateMaxPolice = Clamp(I("SyndicateMaxPolice", syndicateMaxPolice), 0, 64);
        syndicateHealth = Clamp(I("SyndicateHealth", syndicateHealth), 100, 2000);
        syndicateArmor = Clamp(I("SyndicateArmor", syndicateArmor), 0, 1000);
        // This order is required because escape speed uses the freshly clamped normal speed as its
        // lower bound. With normal speed 30, an escape speed of 20 becomes 30. Moving the next
        // line above this one would bound escape speed against the old normal speed.
        syndicateNormalSpeed = ClampF(F("SyndicateNormalSpeed", syndicateNormalSpeed), 4f, 50f);
        syndicateEscapeSpeed = ClampF(F("SyndicateEscapeSpeed", syndicateEscapeSpeed), syndicateNormalSpeed, 80f);
        // Formation radius is 1..20, convoy spacing 4..40 and the boarding wait 1000..20000 ms.
        syndicateFormationRadius = ClampF(F("SyndicateFormationRadius", syndicateFormationRadius), 1f, 20f);
        syndicateConvoySpacing = ClampF(F("SyndicateConvoySpacing", syndicateConvoySpacing), 4f, 40f);
        syndicateBoardingWaitMs = Clamp(I("SyndicateBoardingWaitMs", syndicateBoardingWaitMs), 1000, 20000);
        syndicateCameraRadius = ClampF(F("SyndicateCameraRadius", syndicateCameraRadius), 8f, 100f);
        syndicateCameraHeight = ClampF(F("SyndicateCameraHeight", syndicateCameraHeight), 2f, 50f);
        syndicateCameraSpeed = ClampF(F("SyndicateCameraSpeed", syndicateCameraSpeed), 1f, 60f);
        // This is the same camera helper as Orbit, but with false as its flag.
        syndicateCameraMode = SafeCameraMode(S("SyndicateCameraMode", syndicateCameraMode), false);
        syndicateCameraFov = ClampF(F("SyndicateCameraFov", syndicateCameraFov), 25f, 90f);
        syndicateShowNameplates = B("SyndicateShowNameplates", syndicateShowNameplates);
        syndicateShowHud = B("SyndicateShowHud", syndicateShowHud);
        syndicateHudSide = SafeHudSide(S("SyndicateHudSide", syndicateHudSide), syndicateHudSide);
        syndicateHudScale = ClampF(F("SyndicateHudScale", syndicateHudScale), 0.6f, 1.4f);
        syndicateHudOpacity = ClampF(F("SyndicateHudOpacity", syndicateHudOpacity), 0.25f, 1f);
        syndicateNameplateScale = ClampF(F("SyndicateNameplateScale", syndicateNameplateScale), 0.55f, 1.4f);
        syndicateNameplateOpacity = ClampF(F("SyndicateNameplateOpacity", syndicateNameplateOpacity), 0.25f, 1f);
        syndicateGang2Model = SafeModeModel(S("SyndicateGang2Model", syndicateGang2Model), syndicateGang2Model);
        syndicateGang2Weapon = SafeWeaponName(S("SyndicateGang2Weapon", syndicateGang2Weapon), syndicateGang2Weapon);
        syndicateGang2Vehicle = SafeModeModel(S("SyndicateGang2Vehicle", syndicateGang2Vehicle), syndicateGang2Vehicle);
        // The three CSV pools go through SafeCsvModels with the current field as the second
        // argument.
        syndicateVehiclePool = SafeCsvModels(S("SyndicateVehiclePool", syndicateVehiclePool), syndicateVehiclePool);
        syndicateArmedVehiclePool = SafeCsvModels(S("SyndicateArmedVehiclePool", syndicateArmedVehiclePool), syndicateArmedVehiclePool);
        syndicateAircraftPool = SafeCsvModels(S("SyndicateAircraftPool", syndicateAircraftPool), syndicateAircraftPool);
        // This 50..3000 bound is not final: the same key is read again further down and clamped to
        // 200..5000.
        syndicateGangSearchRadius = ClampF(F("SyndicateGangSearchRadius", syndicateGangSearchRadius), 50f, 3000f);
        syndicateRegroupDistance = ClampF(F("SyndicateRegroupDistance", syndicateRegroupDistance), 10f, 300f);
        syndicateRoadSpawnRadius = ClampF(F("SyndicateRoadSpawnRadius", syndicateRoadSpawnRadius), 20f, 250f);
        // The brain interval here allows up to 4000 ms, against 3000 for Orbit. The 1500..20000
        // camera switch bound on the next line is also replaced below.
        syndicateBrainIntervalMs = Clamp(I("SyndicateBrainIntervalMs", syndicateBrainIntervalMs), 250, 4000);
        syndicateCameraSwitchMs = Clamp(I("SyndicateCameraSwitchMs", syndicateCameraSwitchMs), 1500, 20000);
        syndicateTwoGangs = B("SyndicateTwoGangs", syndicateTwoGangs);
        syndicateStealVehiclesWhenStranded = B("SyndicateStealVehiclesWhenStranded", syndicateStealVehiclesWhenStranded);
        syndicatePreferActionCamera = B("SyndicatePreferActionCamera", syndicatePreferActionCamera);
        syndicateEnableArmedVehicles = B("SyndicateEnableArmedVehicles", syndicateEnableArmedVehicles);
        syndicateEnableAircraft = B("SyndicateEnableAircraft", syndicateEnableAircraft);
        syndicatePoliceUseVehicles = B("SyndicatePoliceUseVehicles", syndicatePoliceUseVehicles);
        syndicateRegroupEnabled = B("SyndicateRegroupEnabled", syndicateRegroupEnabled);

        // These three keys are read and clamped a second time, and the later bounds decide the
        // result. Search radius ends in 200..5000, road spawn radius in 20..300 and camera switch
        // in 1500..30000 ms. Whatever the second read returns, a search radius of 100 ends at 200.
        syndicateGangSearchRadius = ClampF(F("SyndicateGangSearchRadius", syndicateGangSearchRadius), 200f, 5000f);
        syndicateRoadSpawnRadius = ClampF(F("SyndicateRoadSpawnRadius", syndicateRoadSpawnRadius), 20f, 300f);
        syndicateCameraSwitchMs = Clamp(I("SyndicateCameraSwitchMs", syndicateCameraSwitchMs), 1500, 30000);
        // From here on, each key is read once.
        syndicateNameplateDistance = ClampF(F("SyndicateNameplateDistance", syndicateNameplateDistance), 20f, 250f);
        syndicateHudFont = Clamp(I("SyndicateHudFont", syndicateHudFont), 0, 7);
        syndicateHudAccent = SafeHudAccent(S("SyndicateHudAccent", syndicateHudAccent), syndicateHudAccent);
        syndicateNameplateShowCard = B("SyndicateNameplateShowCard", syndicateNameplateShowCard);
        syndicateNameplateShowHealth = B("SyndicateNameplateShowHealth", syndicateNameplateShowHealth);
        syndicateNameplateShowWeapon = B("SyndicateNameplateShowWeapon", syndicateNameplateShowWeapon);
        syndicateNameplateShowTeam = B("SyndicateNameplateShowTeam", syndicateNameplateShowTeam);
        // Member spawn mode also uses the literal "solo"; group size is 2..12.
        syndicateMemberSpawnMode = SafeSpawnMode(S("SyndicateMemberSpawnMode", syndicateMemberSpawnMode), "solo");
        syndicateMemberGroupSize = Clamp(I("SyndicateMemberGroupSize", syndicateMemberGroupSize), 2, 12);
        // SafeVehicleSpawnMode, and SafePoliceSpawnMode and SafePatrolStyle below, take only the
        // read string.
        syndicateSpawnWithVehicle = SafeVehicleSpawnMode(S("SyndicateSpawnWithVehicle", syndicateSpawnWithVehicle));
        syndicatePoliceSpawnMode = SafePoliceSpawnMode(S("SyndicatePoliceSpawnMode", syndicatePoliceSpawnMode));
        // Police group size and vehicle occupancy are both 1..8.
        syndicatePoliceGroupSize = Clamp(I("SyndicatePoliceGroupSize", syndicatePoliceGroupSize), 1, 8);
        syndicatePatrolStyle = SafePatrolStyle(S("SyndicatePatrolStyle", syndicatePatrolStyle));
        syndicateVehicleOccupancy = Clamp(I("SyndicateVehicleOccupancy", syndicateVehicleOccupancy), 1, 8);
        // Dispatch delay is 100..10000 ms.
        syndicateDispatchDelayMs = Clamp(I("SyndicateDispatchDelayMs", syndicateDispatchDelayMs), 100, 10000);
        // The helicopter threshold may be 0 and tops out at 32.
        syndicateHelicopterSupportThreshold = Clamp(I("SyndicateHelicopterSupportThreshold", syndicateHelicopterSupportThreshold), 0, 32);
        // Gang and police combat ability use the same 0..2 range as Orbit.
        syndicateGangCombatAbility = Clamp(I("SyndicateGangCombatAbility", syndicateGangCombatAbility), 0, 2);
        syndicatePoliceCombatAbility = Clamp(I("SyndicatePoliceCombatAbility", syndicatePoliceCombatAbility), 0, 2);
        syndicateUseCover = B("SyndicateUseCover", syndicateUseCover);
        syndicateUseDriveBy = B("SyndicateUseDriveBy", syndicateUseDriveBy);
        syndicateKeepFormationInCombat = B("SyndicateKeepFormationInCombat", syndicateKeepFormationInCombat);
        syndicateAutoStartForces = B("SyndicateAutoStartForces", syndicateAutoStartForces);
        // Initial gang and police sizes are 1..12.
        syndicateInitialGangSize = Clamp(I("SyndicateInitialGangSize", syndicateInitialGangSize), 1, 12);
        syndicateInitialPoliceSize = Clamp(I("SyndicateInitialPoliceSize", syndicateInitialPoliceSize), 1, 12);
        // Gang separation and police spawn distance start at 300 and 500 and share a 3000 ceiling;
        // encounter distance is 25..250.
        syndicateGangSpawnSeparation = ClampF(F("SyndicateGangSpawnSeparation", syndicateGangSpawnSeparation), 300f, 3000f);
        syndicatePoliceSpawnDistance = ClampF(F("SyndicatePoliceSpawnDistance", syndicatePoliceSpawnDistance), 500f, 3000f);
        syndicateEncounterDistance = ClampF(F("SyndicateEncounterDistance", syndicateEncounterDistance), 25f, 250f);
        // The upper bound is the constant FinishHoldDurationMs, so changing that constant moves
        // this ceiling; the floor is 750 ms.
        syndicateNavigationRetaskMs = Clamp(I("SyndicateNavigationRetaskMs", syndicateNavigationRetaskMs), 750, FinishHoldDurationMs);
        // Stuck timeout is 3000..20000 ms and recovery attempts are 1..4, so at least one attempt
        // is configured.
        syndicateVehicleStuckTimeoutMs = Clamp(I("SyndicateVehicleStuckTimeoutMs", syndicateVehicleStuckTimeoutMs), 3000, 20000);
        syndicateVehicleRecoveryAttempts = Clamp(I("SyndicateVehicleRecoveryAttempts", syndicateVehicleRecoveryAttempts), 1, 4);
        syndicatePoliceAlwaysVehicle = B("SyndicatePoliceAlwaysVehicle", syndicatePoliceAlwaysVehicle);
        syndicatePoliceSirenEnabled = B("SyndicatePoliceSirenEnabled", syndicatePoliceSirenEnabled);
        syndicateStealOccupiedVehicles = B("SyndicateStealOccupiedVehicles", syndicateStealOccupiedVehicles);
        syndicateAbandonStuckVehicles = B("SyndicateAbandonStuckVehicles", syndicateAbandonStuckVehicles);
        syndicateShowFactionBlips = B("SyndicateShowFactionBlips", syndicateShowFactionBlips);
        syndicateCameraIncludePolice = B("SyndicateCameraIncludePolice", syndicateCameraIncludePolice);
        // Smoothness is the last step, bounded to 0.05..1 so it cannot be 0.
        syndicateCameraSmoothness = ClampF(F("SyndicateCameraSmoothness", syndicateCameraSmoothness), 0.05f, 1f);
    }

    /// <summary>
    /// Appends one entry per setting to lines through AddCfg, Orbit keys first and then Syndicate
    /// keys. It only reads fields and does not re-clamp, so it writes whatever the fields hold.
    /// Every key the loader reads appears here exactly once, including the three it reads twice.
    /// </summary>
    private void SaveAutomaticModeConfig(List<string> lines)
    {
        // Keys are written with the exact spelling the loader uses; renaming one side alone would
        // stop that value from round-tripping.
        AddCfg(lines, "OrbitDefaultModel", orbitDefaultModel);
        AddCfg(lines, "OrbitDefaultWeapon", orbitDefaultWeapon);
        AddCfg(lines, "OrbitMaxFighters", orbitMaxFighters);
        AddCfg(lines, "OrbitHealth", orbitHealth);
        AddCfg(lines, "OrbitArmor", orbitArmor);
        AddCfg(lines, "OrbitSpawnRadius", orbitSpawnRadius);
        AddCfg(lines, "OrbitCameraRadius", orbitCameraRadius);
        AddCfg(lines, "OrbitCameraHeight", orbitCameraHeight);
        AddCfg(lines, "OrbitCameraSpeed", orbitCameraSpeed);
        AddCfg(lines, "OrbitCameraMode", orbitCameraMode);
        AddCfg(lines, "OrbitCameraFov", orbitCameraFov);
        AddCfg(lines, "OrbitAccuracy", orbitAccuracy);
        AddCfg(lines, "OrbitCombatAbility", orbitCombatAbility);
        AddCfg(lines, "OrbitDeadCleanupMs", orbitDeadCleanupMs);
        AddCfg(lines, "OrbitVictoryDelayMs", orbitVictoryDelayMs);
        AddCfg(lines, "OrbitShowNameplates", orbitShowNameplates);
        AddCfg(lines, "OrbitShowHud", orbitShowHud);
        AddCfg(lines, "OrbitHudSide", orbitHudSide);
        AddCfg(lines, "OrbitHudScale", orbitHudScale);
        AddCfg(lines, "OrbitHudOpacity", orbitHudOpacity);
        AddCfg(lines, "OrbitNameplateScale", orbitNameplateScale);
        AddCfg(lines, "OrbitNameplateOpacity", orbitNameplateOpacity);
        AddCfg(lines, "OrbitCelebrationEnabled", orbitCelebrationEnabled);
        // Audio path and playlist go out unchanged, as they were read.
        AddCfg(lines, "OrbitVictoryAudioPath", orbitVictoryAudioPath);
        AddCfg(lines, "OrbitVictoryPlaylist", orbitVictoryPlaylist);
        AddCfg(lines, "OrbitShuffleVictoryPlaylist", orbitShuffleVictoryPlaylist);
        AddCfg(lines, "OrbitVictoryAudioVolume", orbitVictoryAudioVolume);
        AddCfg(lines, "OrbitArenaRadius", orbitArenaRadius);
        AddCfg(lines, "OrbitReturnMargin", orbitReturnMargin);
        AddCfg(lines, "OrbitTacticalRadius", orbitTacticalRadius);
        AddCfg(lines, "OrbitUseCover", orbitUseCover);
        AddCfg(lines, "OrbitBrainIntervalMs", orbitBrainIntervalMs);
        AddCfg(lines, "OrbitNameplateDistance", orbitNameplateDistance);
        AddCfg(lines, "OrbitHudFont", orbitHudFont);
        AddCfg(lines, "OrbitHudAccent", orbitHudAccent);
        AddCfg(lines, "OrbitNameplateShowCard", orbitNameplateShowCard);
        AddCfg(lines, "OrbitNameplateShowHealth", orbitNameplateShowHealth);
        AddCfg(lines, "OrbitNameplateShowWeapon", orbitNameplateShowWeapon);
        AddCfg(lines, "OrbitNameplateShowTeam", orbitNameplateShowTeam);
        AddCfg(lines, "OrbitArenaPreset", orbitArenaPreset);
        AddCfg(lines, "OrbitArenaCenterX", orbitArenaCenterX);
        AddCfg(lines, "OrbitArenaCenterY", orbitArenaCenterY);
        AddCfg(lines, "OrbitArenaCenterZ", orbitArenaCenterZ);
        AddCfg(lines, "OrbitTeleportToArena", orbitTeleportToArena);
        AddCfg(lines, "OrbitSpawnMode", orbitSpawnMode);
        AddCfg(lines, "OrbitSpawnPattern", orbitSpawnPattern);
        AddCfg(lines, "OrbitSquadSize", orbitSquadSize);
        AddCfg(lines, "OrbitSpawnDelayMs", orbitSpawnDelayMs);
        AddCfg(lines, "OrbitAggression", orbitAggression);
        AddCfg(lines, "OrbitCoverChance", orbitCoverChance);
        AddCfg(lines, "OrbitFlankChance", orbitFlankChance);
        AddCfg(lines, "OrbitRetreatHealthPercent", orbitRetreatHealthPercent);
        AddCfg(lines, "OrbitCombatRange", orbitCombatRange);
        AddCfg(lines, "OrbitAllowMelee", orbitAllowMelee);

        // Syndicate keys follow; their order here is not the load order.
        AddCfg(lines, "SyndicatePlayerRole", syndicatePlayerRole);
        AddCfg(lines, "SyndicatePlayerAlliesFollow", syndicatePlayerAlliesFollow);
        AddCfg(lines, "SyndicatePlayerAlliesProtect", syndicatePlayerAlliesProtect);
        AddCfg(lines, "SyndicatePlayerAutoBoard", syndicatePlayerAutoBoard);
        AddCfg(lines, "SyndicatePlayerProtectionRadius", syndicatePlayerProtectionRadius);
        AddCfg(lines, "SyndicateDefaultModel", syndicateDefaultModel);
        AddCfg(lines, "SyndicateDefaultWeapon", syndicateDefaultWeapon);
        AddCfg(lines, "SyndicateDefaultVehicle", syndicateDefaultVehicle);
        AddCfg(lines, "SyndicatePoliceModel", syndicatePoliceModel);
        AddCfg(lines, "SyndicatePoliceVehicle", syndicatePoliceVehicle);
        AddCfg(lines, "SyndicatePoliceWeapon", syndicatePoliceWeapon);
        AddCfg(lines, "SyndicateGangAccuracy", syndicateGangAccuracy);
        AddCfg(lines, "SyndicatePoliceAccuracy", syndicatePoliceAccuracy);
        AddCfg(lines, "SyndicateMaxMembers", syndicateMaxMembers);
        AddCfg(lines, "SyndicateMaxPolice", syndicateMaxPolice);
        AddCfg(lines, "SyndicateHealth", syndicateHealth);
        AddCfg(lines, "SyndicateArmor", syndicateArmor);
        AddCfg(lines, "SyndicateNormalSpeed", syndicateNormalSpeed);
        // Escape speed sits after normal speed only by position. The dependency between them is
        // enforced at load time, not here.
        AddCfg(lines, "SyndicateEscapeSpeed", syndicateEscapeSpeed);
        AddCfg(lines, "SyndicateFormationRadius", syndicateFormationRadius);
        AddCfg(lines, "SyndicateConvoySpacing", syndicateConvoySpacing);
        AddCfg(lines, "SyndicateBoardingWaitMs", syndicateBoardingWaitMs);
        AddCfg(lines, "SyndicateCameraRadius", syndicateCameraRadius);
        AddCfg(lines, "SyndicateCameraHeight", syndicateCameraHeight);
        AddCfg(lines, "SyndicateCameraSpeed", syndicateCameraSpeed);
        AddCfg(lines, "SyndicateCameraMode", syndicateCameraMode);
        AddCfg(lines, "SyndicateCameraFov", syndicateCameraFov);
        AddCfg(lines, "SyndicateShowNameplates", syndicateShowNameplates);
        AddCfg(lines, "SyndicateShowHud", syndicateShowHud);
        AddCfg(lines, "SyndicateHudSide", syndicateHudSide);
        AddCfg(lines, "SyndicateHudScale", syndicateHudScale);
        AddCfg(lines, "SyndicateHudOpacity", syndicateHudOpacity);
        AddCfg(lines, "SyndicateNameplateScale", syndicateNameplateScale);
        AddCfg(lines, "SyndicateNameplateOpacity", syndicateNameplateOpacity);
        AddCfg(lines, "SyndicateGang2Model", syndicateGang2Model);
        AddCfg(lines, "SyndicateGang2Weapon", syndicateGang2Weapon);
        AddCfg(lines, "SyndicateGang2Vehicle", syndicateGang2Vehicle);
        AddCfg(lines, "SyndicateVehiclePool", syndicateVehiclePool);
        AddCfg(lines, "SyndicateArmedVehiclePool", syndicateArmedVehiclePool);
        AddCfg(lines, "SyndicateAircraftPool", syndicateAircraftPool);
        // This key is saved once although it is loaded twice, so the file keeps the final
        // 200..5000 value.
        AddCfg(lines, "SyndicateGangSearchRadius", syndicateGangSearchRadius);
        AddCfg(lines, "SyndicateRegroupDistance", syndicateRegroupDistance);
        AddCfg(lines, "SyndicateRoadSpawnRadius", syndicateRoadSpawnRadius);
        AddCfg(lines, "SyndicateBrainIntervalMs", syndicateBrainIntervalMs);
        AddCfg(lines, "SyndicateCameraSwitchMs", syndicateCameraSwitchMs);
        AddCfg(lines, "SyndicateTwoGangs", syndicateTwoGangs);
        AddCfg(lines, "SyndicateStealVehiclesWhenStranded", syndicateStealVehiclesWhenStranded);
        AddCfg(lines, "SyndicatePreferActionCamera", syndicatePreferActionCamera);
        AddCfg(lines, "SyndicateEnableArmedVehicles", syndicateEnableArmedVehicles);
        AddCfg(lines, "SyndicateEnableAircraft", syndicateEnableAircraft);
        AddCfg(lines, "SyndicatePoliceUseVehicles", syndicatePoliceUseVehicles);
        AddCfg(lines, "SyndicateRegroupEnabled", syndicateRegroupEnabled);
        // The remaining keys mirror the loader's second block in the same order.
        AddCfg(lines, "SyndicateNameplateDistance", syndicateNameplateDistance);
        AddCfg(lines, "SyndicateHudFont", syndicateHudFont);
        AddCfg(lines, "SyndicateHudAccent", syndicateHudAccent);
        AddCfg(lines, "SyndicateNameplateShowCard", syndicateNameplateShowCard);
        AddCfg(lines, "SyndicateNameplateShowHealth", syndicateNameplateShowHealth);
        AddCfg(lines, "SyndicateNameplateShowWeapon", syndicateNameplateShowWeapon);
        AddCfg(lines, "SyndicateNameplateShowTeam", syndicateNameplateShowTeam);
        AddCfg(lines, "SyndicateMemberSpawnMode", syndicateMemberSpawnMode);
        AddCfg(lines, "SyndicateMemberGroupSize", syndicateMemberGroupSize);
        AddCfg(lines, "SyndicateSpawnWithVehicle", syndicateSpawnWithVehicle);
        AddCfg(lines, "SyndicatePoliceSpawnMode", syndicatePoliceSpawnMode);
        AddCfg(lines, "SyndicatePoliceGroupSize", syndicatePoliceGroupSize);
        AddCfg(lines, "SyndicatePatrolStyle", syndicatePatrolStyle);
        AddCfg(lines, "SyndicateVehicleOccupancy", syndicateVehicleOccupancy);
        AddCfg(lines, "SyndicateDispatchDelayMs", syndicateDispatchDelayMs);
        AddCfg(lines, "SyndicateHelicopterSupportThreshold", syndicateHelicopterSupportThreshold);
        AddCfg(lines, "SyndicateGangCombatAbility", syndicateGangCombatAbility);
        AddCfg(lines, "SyndicatePoliceCombatAbility", syndicatePoliceCombatAbility);
        AddCfg(lines, "SyndicateUseCover", syndicateUseCover);
        AddCfg(lines, "SyndicateUseDriveBy", syndicateUseDriveBy);
        AddCfg(lines, "SyndicateKeepFormationInCombat", syndicateKeepFormationInCombat);
        AddCfg(lines, "SyndicateAutoStartForces", syndicateAutoStartForces);
        AddCfg(lines, "SyndicateInitialGangSize", syndicateInitialGangSize);
        AddCfg(lines, "SyndicateInitialPoliceSize", syndicateInitialPoliceSize);
        AddCfg(lines, "SyndicateGangSpawnSeparation", syndicateGangSpawnSeparation);
        AddCfg(lines, "SyndicatePoliceSpawnDistance", syndicatePoliceSpawnDistance);
        AddCfg(lines, "SyndicateEncounterDistance", syndicateEncounterDistance);
        // Written as held; on reload it is bounded again by 750 and FinishHoldDurationMs.
        AddCfg(lines, "SyndicateNavigationRetaskMs", syndicateNavigationRetaskMs);
        AddCfg(lines, "SyndicateVehicleStuckTimeoutMs", syndicateVehicleStuckTimeoutMs);
        AddCfg(lines, "SyndicateVehicleRecoveryAttempts", syndicateVehicleRecoveryAttempts);
        AddCfg(lines, "SyndicatePoliceAlwaysVehicle", syndicatePoliceAlwaysVehicle);
        AddCfg(lines, "SyndicatePoliceSirenEnabled", syndicatePoliceSirenEnabled);
        AddCfg(lines, "SyndicateStealOccupiedVehicles", syndicateStealOccupiedVehicles);
        AddCfg(lines, "SyndicateAbandonStuckVehicles", syndicateAbandonStuckVehicles);
        AddCfg(lines, "SyndicateShowFactionBlips", syndicateShowFactionBlips);
        AddCfg(lines, "SyndicateCameraIncludePolice", syndicateCameraIncludePolice);
        // This is the last entry. A new setting needs a line here and a matching read in
        // LoadAutomaticModeConfigFromIni.
        AddCfg(lines, "SyndicateCameraSmoothness", syndicateCameraSmoothness);
    }
}
