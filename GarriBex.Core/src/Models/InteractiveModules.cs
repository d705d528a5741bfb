/*
 * Two settings classes that are filled with defaults and then normalized before use:
 * StreetSyndicateSettings holds spawn, combat, camera and HUD options, and InteractiveModuleConfig
 * holds a module's arena, notice, scene and id-list settings together with its event rules. Each
 * Normalize method rewrites the object in place. Out-of-range numbers are clamped, and unknown
 * option strings fall back to a default. InteractiveModuleConfig.Normalize also normalizes the
 * nested BattleOptions. It rejects an unknown Scope or a colliding rule or action id by throwing
 * ArgumentException. Callers should run Normalize after binding or editing and before reading
 * values, because until then nothing limits the properties.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarriBex.Core.Battle;

namespace GarriBex.Core.Models;

/// <summary>
/// Plain mutable bag of options. The initializers are the defaults, and every range and allowed
/// value is enforced only when Normalize runs.
/// </summary>
public sealed class StreetSyndicateSettings
{
    /// <summary>
    /// After Normalize this is one of neutral, gang1, gang2 or police, matched after trimming and
    /// lower-casing, so " Police " becomes "police" and "cop" becomes "neutral".
    /// </summary>
    public string PlayerRole { get; set; } = "neutral";
    public bool PlayerAlliesFollow { get; set; } = true;
    public bool PlayerAlliesProtect { get; set; } = true;
    public bool PlayerAutoBoard { get; set; } = true;
    /// <summary>
    /// Normalize clamps this to 20–250.
    /// </summary>
    public double PlayerProtectionRadius { get; set; } = 85;

    /// <summary>
    /// Allowed values: solo, group or mixed; anything else becomes group. The group size is kept to
    /// 2–8.
    /// </summary>
    public string MemberSpawnMode { get; set; } = "group";
    public int MemberGroupSize { get; set; } = 4;
    /// <summary>
    /// Allowed values: never, auto or always; anything else becomes auto.
    /// </summary>
    public string SpawnWithVehicle { get; set; } = "auto";
    public string PoliceSpawnMode { get; set; } = "vehicle";
    public int PoliceGroupSize { get; set; } = 3;
    /// <summary>
    /// Allowed values: patrol, territory, convoy or aggressive; anything else becomes aggressive.
    /// </summary>
    public string PatrolStyle { get; set; } = "aggressive";
    public bool AutoStartForces { get; set; } = true;
    public int InitialGangSize { get; set; } = 4;
    public int InitialPoliceSize { get; set; } = 3;
    public double GangSpawnSeparation { get; set; } = 1400;
    public double PoliceSpawnDistance { get; set; } = 1600;
    public double EncounterDistance { get; set; } = 110;
    /// <summary>
    /// Millisecond timings. Normalize keeps retasking in 750–5000, the stuck timeout in 3000–20000
    /// and the dispatch delay in 0–10000, and it holds recovery attempts to 1–4.
    /// </summary>
    public int NavigationRetaskMs { get; set; } = 1800;
    public int VehicleStuckTimeoutMs { get; set; } = 7000;
    public int VehicleRecoveryAttempts { get; set; } = 2;
    public bool PoliceAlwaysVehicle { get; set; } = true;
    public bool PoliceSirenEnabled { get; set; } = true;
    public bool StealOccupiedVehicles { get; set; } = true;
    public bool AbandonStuckVehicles { get; set; } = true;
    public bool ShowFactionBlips { get; set; } = true;
    public bool CameraIncludePolice { get; set; } = true;
    public double CameraSmoothness { get; set; } = .22;
    public int VehicleOccupancy { get; set; } = 4;
    public int DispatchDelayMs { get; set; } = 650;
    public int HelicopterSupportThreshold { get; set; } = 8;

    /// <summary>
    /// A blank name is replaced by the same default shown here. Weapon names are also upper-cased,
    /// while model and vehicle names are only trimmed, so their case is kept.
    /// </summary>
    public string DefaultModel { get; set; } = "g_m_y_ballaorig_01";
    public string DefaultWeapon { get; set; } = "WEAPON_PISTOL";
    public string DefaultVehicle { get; set; } = "granger";
    public string Gang2Model { get; set; } = "g_m_y_famca_01";
    public string Gang2Weapon { get; set; } = "WEAPON_MICROSMG";
    public string Gang2Vehicle { get; set; } = "baller";
    /// <summary>
    /// Comma-separated lists kept as raw text. Normalize only trims them. A blank VehiclePool
    /// becomes DefaultVehicle, while the armed and aircraft pools may end up empty.
    /// </summary>
    public string VehiclePool { get; set; } = "granger,baller,schafter2,technical,insurgent";
    public string ArmedVehiclePool { get; set; } = "technical,insurgent3,halftrack,khanjali";
    public string AircraftPool { get; set; } = "buzzard,annihilator,savage";
    public string PoliceModel { get; set; } = "s_m_y_cop_01";
    public string PoliceVehicle { get; set; } = "police3";
    public string PoliceWeapon { get; set; } = "WEAPON_CARBINERIFLE";
    /// <summary>
    /// Accuracy is clamped to 0–100 and combat ability to 0–2.
    /// </summary>
    public int GangAccuracy { get; set; } = 42;
    public int PoliceAccuracy { get; set; } = 55;
    public int GangCombatAbility { get; set; } = 2;
    public int PoliceCombatAbility { get; set; } = 2;
    public bool UseCover { get; set; } = true;
    public bool UseDriveBy { get; set; } = true;
    public bool KeepFormationInCombat { get; set; } = true;
    /// <summary>
    /// Members are kept to 1–128 but police to 0–64, so police can be turned off entirely by count
    /// while a gang cannot.
    /// </summary>
    public int MaxMembers { get; set; } = 64;
    public int MaxPolice { get; set; } = 32;
    public int Health { get; set; } = 250;
    public int Armor { get; set; } = 50;
    /// <summary>
    /// Normalize keeps NormalSpeed in 4–50, then raises EscapeSpeed to at least NormalSpeed; a
    /// NormalSpeed of 45 with EscapeSpeed 30 yields EscapeSpeed 45.
    /// </summary>
    public double NormalSpeed { get; set; } = 18;
    public double EscapeSpeed { get; set; } = 38;
    public double FormationRadius { get; set; } = 4.5;
    public double ConvoySpacing { get; set; } = 11;
    public int BoardingWaitMs { get; set; } = 5000;
    public double CameraRadius { get; set; } = 24;
    public double CameraHeight { get; set; } = 8;
    public double CameraSpeed { get; set; } = 7;
    /// <summary>
    /// Allowed values: action, convoy, close or high; anything else becomes action.
    /// </summary>
    public string CameraMode { get; set; } = "action";
    public double CameraFov { get; set; } = 55;
    public double GangSearchRadius { get; set; } = 2500;
    public double RegroupDistance { get; set; } = 65;
    public double RoadSpawnRadius { get; set; } = 90;
    public int BrainIntervalMs { get; set; } = 750;
    public int CameraSwitchMs { get; set; } = 5500;
    public bool TwoGangs { get; set; } = true;
    public bool StealVehiclesWhenStranded { get; set; } = true;
    public bool PreferActionCamera { get; set; } = true;
    public bool EnableArmedVehicles { get; set; } = true;
    public bool EnableAircraft { get; set; } = true;
    public bool PoliceUseVehicles { get; set; } = true;
    public bool RegroupEnabled { get; set; } = true;
    public bool ShowNameplates { get; set; } = true;
    public bool ShowHud { get; set; } = true;
    /// <summary>
    /// Only left or right survive Normalize; any other value becomes right.
    /// </summary>
    public string HudSide { get; set; } = "right";
    public double HudScale { get; set; } = .92;
    public double HudOpacity { get; set; } = .86;
    public double NameplateScale { get; set; } = .9;
    public double NameplateOpacity { get; set; } = .92;
    public double NameplateDistance { get; set; } = 120;
    public string HudAccent { get; set; } = "rose";
    /// <summary>
    /// No initializer, so the default is 0; Normalize keeps it in 0–7.
    /// </summary>
    public int HudFont { get; set; }
    public bool NameplateShowCard { get; set; } = true;
    public bool NameplateShowHealth { get; set; } = true;
    public bool NameplateShowWeapon { get; set; } = true;
    public bool NameplateShowTeam { get; set; } = true;

    /// <summary>
    /// String options are null-coalesced, trimmed and lower-cased before being checked against
    /// their allowed set, so case and stray spaces never cause a fallback. Numeric options are only
    /// clamped, with no separate check for non-finite doubles.
    /// </summary>
    public void Normalize()
    {
        // The ?? supplies the default before Trim, so a null option becomes the default instead of
        // throwing.
        PlayerRole = (PlayerRole ?? "neutral").Trim().ToLowerInvariant();
        if (PlayerRole is not ("neutral" or "gang1" or "gang2" or "police")) PlayerRole = "neutral";
        PlayerProtectionRadius = Math.Clamp(PlayerProtectionRadius, 20, 250);

        MemberSpawnMode = (MemberSpawnMode ?? "group").Trim().ToLowerInvariant();
        if (MemberSpawnMode is not ("solo" or "group" or "mixed")) MemberSpawnMode = "group";
        MemberGroupSize = Math.Clamp(MemberGroupSize, 2, 8);
        SpawnWithVehicle = (SpawnWithVehicle ?? "auto").Trim().ToLowerInvariant();
        if (SpawnWithVehicle is not ("never" or "auto" or "always")) SpawnWithVehicle = "auto";
        PoliceSpawnMode = (PoliceSpawnMode ?? "vehicle").Trim().ToLowerInvariant();
        if (PoliceSpawnMode is not ("foot" or "vehicle" or "mixed")) PoliceSpawnMode = "vehicle";
        PoliceGroupSize = Math.Clamp(PoliceGroupSize, 2, 8);
        PatrolStyle = (PatrolStyle ?? "aggressive").Trim().ToLowerInvariant();
        if (PatrolStyle is not ("patrol" or "territory" or "convoy" or "aggressive")) PatrolStyle = "aggressive";
        InitialGangSize = Math.Clamp(InitialGangSize, 1, 12);
        InitialPoliceSize = Math.Clamp(InitialPoliceSize, 1, 12);
        GangSpawnSeparation = Math.Clamp(GangSpawnSeparation, 300, 3000);
        PoliceSpawnDistance = Math.Clamp(PoliceSpawnDistance, 500, 3000);
        EncounterDistance = Math.Clamp(EncounterDistance, 25, 250);
        NavigationRetaskMs = Math.Clamp(NavigationRetaskMs, 750, 5000);
        VehicleStuckTimeoutMs = Math.Clamp(VehicleStuckTimeoutMs, 3000, 20000);
        VehicleRecoveryAttempts = Math.Clamp(VehicleRecoveryAttempts, 1, 4);
        CameraSmoothness = Math.Clamp(CameraSmoothness, 0.05, 1);
        VehicleOccupancy = Math.Clamp(VehicleOccupancy, 2, 8);
        DispatchDelayMs = Math.Clamp(DispatchDelayMs, 0, 10000);
        HelicopterSupportThreshold = Math.Clamp(HelicopterSupportThreshold, 2, 32);

        // DefaultVehicle must be normalized before VehiclePool, because a blank pool is filled
        // from it.
        DefaultModel = string.IsNullOrWhiteSpace(DefaultModel) ? "g_m_y_ballaorig_01" : DefaultModel.Trim();
        DefaultWeapon = string.IsNullOrWhiteSpace(DefaultWeapon) ? "WEAPON_PISTOL" : DefaultWeapon.Trim().ToUpperInvariant();
        DefaultVehicle = string.IsNullOrWhiteSpace(DefaultVehicle) ? "granger" : DefaultVehicle.Trim();
        Gang2Model = string.IsNullOrWhiteSpace(Gang2Model) ? "g_m_y_famca_01" : Gang2Model.Trim();
        Gang2Weapon = string.IsNullOrWhiteSpace(Gang2Weapon) ? "WEAPON_MICROSMG" : Gang2Weapon.Trim().ToUpperInvariant();
        Gang2Vehicle = string.IsNullOrWhiteSpace(Gang2Vehicle) ? "baller" : Gang2Vehicle.Trim();
        VehiclePool = string.IsNullOrWhiteSpace(VehiclePool) ? DefaultVehicle : VehiclePool.Trim();
        ArmedVehiclePool = ArmedVehiclePool?.Trim() ?? "";
        AircraftPool = AircraftPool?.Trim() ?? "";
        PoliceModel = string.IsNullOrWhiteSpace(PoliceModel) ? "s_m_y_cop_01" : PoliceModel.Trim();
        PoliceVehicle = string.IsNullOrWhiteSpace(PoliceVehicle) ? "police3" : PoliceVehicle.Trim();
        PoliceWeapon = string.IsNullOrWhiteSpace(PoliceWeapon) ? "WEAPON_CARBINERIFLE" : PoliceWeapon.Trim().ToUpperInvariant();
        GangAccuracy = Math.Clamp(GangAccuracy, 0, 100);
        PoliceAccuracy = Math.Clamp(PoliceAccuracy, 0, 100);
        GangCombatAbility = Math.Clamp(GangCombatAbility, 0, 2);
        PoliceCombatAbility = Math.Clamp(PoliceCombatAbility, 0, 2);
        MaxMembers = Math.Clamp(MaxMembers, 1, 128);
        MaxPolice = Math.Clamp(MaxPolice, 0, 64);
        Health = Math.Clamp(Health, 100, 2000);
        Armor = Math.Clamp(Armor, 0, 1000);
        NormalSpeed = Math.Clamp(NormalSpeed, 4, 50);
        // The lower bound here is the already-clamped NormalSpeed (at most 50), which keeps min ≤
        // 80 so Math.Clamp cannot throw and guarantees EscapeSpeed ≥ NormalSpeed.
        EscapeSpeed = Math.Clamp(EscapeSpeed, NormalSpeed, 80);
        FormationRadius = Math.Clamp(FormationRadius, 1, 20);
        ConvoySpacing = Math.Clamp(ConvoySpacing, 4, 40);
        BoardingWaitMs = Math.Clamp(BoardingWaitMs, 1000, 20000);
        CameraRadius = Math.Clamp(CameraRadius, 8, 100);
        CameraHeight = Math.Clamp(CameraHeight, 2, 50);
        CameraSpeed = Math.Clamp(CameraSpeed, 1, 60);
        CameraMode = (CameraMode ?? "action").Trim().ToLowerInvariant();
        if (CameraMode is not ("action" or "convoy" or "close" or "high")) CameraMode = "action";
        CameraFov = Math.Clamp(CameraFov, 25, 90);
        GangSearchRadius = Math.Clamp(GangSearchRadius, 200, 5000);
        RegroupDistance = Math.Clamp(RegroupDistance, 10, 300);
        RoadSpawnRadius = Math.Clamp(RoadSpawnRadius, 20, 300);
        BrainIntervalMs = Math.Clamp(BrainIntervalMs, 250, 5000);
        CameraSwitchMs = Math.Clamp(CameraSwitchMs, 1500, 30000);
        HudSide = (HudSide ?? "right").Trim().ToLowerInvariant();
        if (HudSide is not ("left" or "right")) HudSide = "right";
        HudScale = Math.Clamp(HudScale, .6, 1.4);
        HudOpacity = Math.Clamp(HudOpacity, .25, 1);
        NameplateScale = Math.Clamp(NameplateScale, .55, 1.4);
        NameplateOpacity = Math.Clamp(NameplateOpacity, .25, 1);
        NameplateDistance = Math.Clamp(NameplateDistance, 20, 250);
        HudFont = Math.Clamp(HudFont, 0, 7);
        // The accent check is delegated to OrbitClashSettings with "rose" as the fallback, so both
        // settings types share one rule.
        HudAccent = OrbitClashSettings.NormalizeHudAccent(HudAccent, "rose");
    }
}

/// <summary>
/// Per-module configuration for the snakes, cells, battle and aura scopes. Normalize validates it,
/// clamps it and stamps the scope onto every rule.
/// </summary>
public sealed class InteractiveModuleConfig
{
    /// <summary>
    /// Must be exactly one of the four scopes listed in Normalize, or Normalize throws. Its text
    /// before and after the colon becomes each rule's GameId and ModeScope.
    /// </summary>
    public string Scope { get; set; } = "minigames:snakes";
    public BattleOptions Battle { get; set; } = new();
    public string Theme { get; set; } = "aurora";
    public string ArenaScene { get; set; } = "auto";
    public double SceneBrightness { get; set; } = .65;
    public bool ShowJoinNotice { get; set; } = true;
    public int JoinNoticeDurationMs { get; set; } = 2400;
    public double SnakePointSpacing { get; set; } = 8;
    public int MaxPlayers { get; set; } = 60;
    public int FoodLimit { get; set; } = 240;
    public double Speed { get; set; } = 90;
    public double StartingMass { get; set; } = 25;
    public double EatRatio { get; set; } = 1.15;
    public double ConsumeCost { get; set; } = .12;
    /// <summary>
    /// Default 0. Normalize keeps any non-positive or non-finite value at 0 and raises small
    /// positive values, so 50 becomes 200.
    /// </summary>
    public double MaxMass { get; set; }
    public double MaxCellRadius { get; set; } = 180;
    public bool UnlimitedCellSize { get; set; } = true;
    public double CellGrowthScale { get; set; } = 3;
    public bool AutoArena { get; set; } = true;
    public double ArenaOccupancy { get; set; } = .24;
    public double ArenaResizeSeconds { get; set; } = 2.5;
    public double AiAggression { get; set; } = .65;
    public double AiAwareness { get; set; } = 1;
    public double AiTurnSpeed { get; set; } = 5;
    public bool ShowLeaderboard { get; set; } = true;
    public double LeaderboardScale { get; set; } = 1;
    public string NoticePosition { get; set; } = "bottom";
    public string NoticeTheme { get; set; } = "cosmic";
    public string NoticeAnimation { get; set; } = "slide";
    public double NoticeScale { get; set; } = 1;
    public double NoticeOpacity { get; set; } = .96;
    public int NoticeDurationMs { get; set; } = 4000;
    public double NoticeX { get; set; } = 50;
    public double NoticeY { get; set; } = 82;
    public bool ShowNoticeAvatar { get; set; } = true;
    public bool ShowNoticeAction { get; set; } = true;
    public double MaxSnakeRadius { get; set; } = 42;
    public int MaxTrailPoints { get; set; } = 160;
    public int ArenaTop { get; set; } = 300;
    public int ArenaBottom { get; set; } = 1580;
    public int ArenaMargin { get; set; } = 30;
    public bool ShowActionNotice { get; set; } = true;
    public int GiftHighlightCoins { get; set; } = 100;
    public bool ShowEffects { get; set; } = true;
    public bool ShowContactEffects { get; set; } = true;
    public double EffectIntensity { get; set; } = 1;
    public string LegendPosition { get; set; } = "bottom";
    public bool ShowEventLegend { get; set; }
    public int LegendLimit { get; set; } = 10;
    public string SnakeStyle { get; set; } = "striped";
    public double ToxicDamage { get; set; } = 8;
    public double CollisionDamage { get; set; } = 60;
    public int MaxChildren { get; set; } = 6;
    public int LifetimeSeconds { get; set; } = 900;
    public bool ShowNames { get; set; } = true;
    public bool Sound { get; set; } = true;
    public double Volume { get; set; } = .35;
    public string MusicUrl { get; set; } = "";
    public string UniverseId { get; set; } = "";
    public string Topic { get; set; } = "garribex-aura";
    public string RobloxOwnerUserId { get; set; } = "";
    public string RobloxSkinUserIds { get; set; } = "";
    public string RobloxOutfitIds { get; set; } = "";
    public string RobloxDanceAnimationIds { get; set; } = "";
    public string RobloxMusicIds { get; set; } = "";
    public string RobloxCalculateSoundId { get; set; } = "";
    public string RobloxGoodSoundId { get; set; } = "";
    public string RobloxBadSoundId { get; set; } = "";
    public string RobloxDanceStyle { get; set; } = "groove";
    public string RobloxSkinPreset { get; set; } = "mixed";
    public string RobloxMusicPreset { get; set; } = "neon";
    public int RobloxPremiumGiftCoins { get; set; } = 500;
    public int RobloxBpm { get; set; } = 110;
    public double RobloxNpcScale { get; set; } = 1;
    public double RobloxPodiumScale { get; set; } = 1.8;
    /// <summary>
    /// Normalize keeps the first 100 rules and the first 10 actions of each, rewrites their ids,
    /// and checks every action against the scope's allowed list.
    /// </summary>
    public List<EventRule> Rules { get; set; } = [];

    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks. It keeps only tokens that parse as a
    /// positive long, drops later duplicates and keeps the first limit tokens in order, then
    /// rejoins them with commas. Example with limit 2: "12; 12,abc,-3 7 9" gives "12,7". Tokens too
    /// large for long are dropped, and null or empty input yields "".
    /// </summary>
    public static string NormalizeIds(string? value, int limit)
    {
        return string.Join(',', (value ?? "").Split([',', ';', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Where(x => long.TryParse(x, out var n) && n > 0).Distinct().Take(limit));
    }

    /// <summary>
    /// Clamps finite values but returns the fallback for NaN or ±Infinity; Infinity therefore gives
    /// the default, not the max.
    /// </summary>
    private static double Finite(double value, double fallback, double min, double max)
    {
        if (!double.IsFinite(value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Validation and clamping run in place. An invalid scope throws before anything changes. A
    /// duplicate id or disallowed action throws partway through the rule loop, and by then the
    /// earlier rules and actions have already been rewritten.
    /// </summary>
    public void Normalize()
    {
        // The scope check is exact and case-sensitive, unlike the trimmed, lower-cased checks in
        // StreetSyndicateSettings.
        if (Scope is not ("minigames:snakes" or "minigames:cells" or "minigames:battle" or "roblox:aura")) throw new ArgumentException("Módulo inválido.");
        // A null Battle is replaced before its own Normalize is called, so the call below cannot
        // hit a null reference.
        Battle ??= new BattleOptions();
        Battle.Normalize();
        MaxPlayers = Math.Clamp(MaxPlayers, 2, 100);
        FoodLimit = Math.Clamp(FoodLimit, 20, 400);
        // Same effect as Finite: a non-finite value gives the default and a finite one is clamped.
        Speed = double.IsFinite(Speed) ? Math.Clamp(Speed, 20, 240) : 90;
        StartingMass = double.IsFinite(StartingMass) ? Math.Clamp(StartingMass, 5, 200) : 25;
        EatRatio = double.IsFinite(EatRatio) ? Math.Clamp(EatRatio, 1.05, 3) : 1.15;
        ConsumeCost = double.IsFinite(ConsumeCost) ? Math.Clamp(ConsumeCost, 0, .8) : .12;
        MaxMass = double.IsFinite(MaxMass) && MaxMass > 0 ? Math.Clamp(MaxMass, 200, 1e12) : 0;
        MaxCellRadius = double.IsFinite(MaxCellRadius) ? Math.Clamp(MaxCellRadius, 30, 240) : 180;
        CellGrowthScale = double.IsFinite(CellGrowthScale) ? Math.Clamp(CellGrowthScale, .5, 12) : 3;
        EffectIntensity = Finite(EffectIntensity, 1, .25, 2);
        SceneBrightness = Finite(SceneBrightness, .65, .25, 1);
        SnakePointSpacing = Finite(SnakePointSpacing, 8, 5, 18);
        JoinNoticeDurationMs = Math.Clamp(JoinNoticeDurationMs, 1000, 6000);
        // The option lists here match exactly, with no trimming or case folding, so "Garden" falls
        // back to "auto".
        ArenaScene = new[] { "auto", "garden", "orbital", "classic" }.Contains(ArenaScene) ? ArenaScene : "auto";
        ArenaOccupancy = Finite(ArenaOccupancy, .24, .12, .4);
        ArenaResizeSeconds = Finite(ArenaResizeSeconds, 2.5, .5, 8);
        AiAggression = Finite(AiAggression, .65, 0, 1);
        AiAwareness = Finite(AiAwareness, 1, .5, 2);
        AiTurnSpeed = Finite(AiTurnSpeed, 5, 2, 10);
        LeaderboardScale = Finite(LeaderboardScale, 1, .7, 1.1);
        NoticeScale = Finite(NoticeScale, 1, .6, 1.1);
        NoticeOpacity = Finite(NoticeOpacity, .96, .2, 1);
        NoticeX = Finite(NoticeX, 50, 0, 100);
        NoticeY = Finite(NoticeY, 82, 0, 100);
        NoticeDurationMs = Math.Clamp(NoticeDurationMs, 1500, 10000);
        NoticePosition = new[] { "top", "bottom", "center", "left", "right", "custom" }.Contains(NoticePosition) ? NoticePosition : "bottom";
        NoticeTheme = new[] { "cosmic", "glass", "gold" }.Contains(NoticeTheme) ? NoticeTheme : "cosmic";
        NoticeAnimation = new[] { "slide", "fade", "zoom" }.Contains(NoticeAnimation) ? NoticeAnimation : "slide";
        MaxSnakeRadius = double.IsFinite(MaxSnakeRadius) ? Math.Clamp(MaxSnakeRadius, 16, 60) : 42;
        MaxTrailPoints = Math.Clamp(MaxTrailPoints, 40, 320);
        GiftHighlightCoins = Math.Clamp(GiftHighlightCoins, 1, 100000);
        // The two ranges cannot overlap (at most 500 against at least 1200), so ArenaTop is always
        // above ArenaBottom after Normalize.
        ArenaTop = Math.Clamp(ArenaTop, 260, 500);
        ArenaBottom = Math.Clamp(ArenaBottom, 1200, 1660);
        ArenaMargin = Math.Clamp(ArenaMargin, 20, 180);
        LegendPosition = new[] { "bottom", "left", "right" }.Contains(LegendPosition) ? LegendPosition : "bottom";
        LegendLimit = Math.Clamp(LegendLimit, 1, 30);
        SnakeStyle = new[] { "striped", "dotted", "smooth" }.Contains(SnakeStyle) ? SnakeStyle : "striped";
        ToxicDamage = double.IsFinite(ToxicDamage) ? Math.Clamp(ToxicDamage, 0, 50) : 8;
        CollisionDamage = double.IsFinite(CollisionDamage) ? Math.Clamp(CollisionDamage, 0, 500) : 60;
        MaxChildren = Math.Clamp(MaxChildren, 1, 8);
        LifetimeSeconds = Math.Clamp(LifetimeSeconds, 60, 3600);
        Volume = double.IsFinite(Volume) ? Math.Clamp(Volume, 0, 1) : .35;
        // Only the exact string "sunset" is kept; every other value, including null, becomes
        // aurora.
        Theme = Theme == "sunset" ? "sunset" : "aurora";
        RobloxDanceStyle = new[] { "groove", "shuffle", "samba", "robot", "hop" }.Contains(RobloxDanceStyle) ? RobloxDanceStyle : "groove";
        RobloxSkinPreset = new[] { "mixed", "neon", "sunset", "royal", "ice" }.Contains(RobloxSkinPreset) ? RobloxSkinPreset : "mixed";
        RobloxPremiumGiftCoins = Math.Clamp(RobloxPremiumGiftCoins, 1, 100000);
        RobloxBpm = Math.Clamp(RobloxBpm, 60, 180);
        RobloxMusicPreset = new[] { "neon", "pulse", "off" }.Contains(RobloxMusicPreset) ? RobloxMusicPreset : "neon";
        RobloxNpcScale = double.IsFinite(RobloxNpcScale) ? Math.Clamp(RobloxNpcScale, .65, 1.4) : 1;
        RobloxPodiumScale = double.IsFinite(RobloxPodiumScale) ? Math.Clamp(RobloxPodiumScale, 1, 2.5) : 1.8;
        // Single-value ids use limit 1, so "5,9" keeps only "5", and a non-numeric id becomes "".
        RobloxOwnerUserId = NormalizeIds(RobloxOwnerUserId, 1);
        RobloxSkinUserIds = NormalizeIds(RobloxSkinUserIds, 60);
        RobloxOutfitIds = NormalizeIds(RobloxOutfitIds, 60);
        RobloxDanceAnimationIds = NormalizeIds(RobloxDanceAnimationIds, 30);
        RobloxMusicIds = NormalizeIds(RobloxMusicIds, 20);
        RobloxCalculateSoundId = NormalizeIds(RobloxCalculateSoundId, 1);
        RobloxGoodSoundId = NormalizeIds(RobloxGoodSoundId, 1);
        RobloxBadSoundId = NormalizeIds(RobloxBadSoundId, 1);
        // Topic must be 1–60 letters, digits, underscores or hyphens; null or anything else
        // becomes the default.
        Topic = Regex.IsMatch(Topic ?? "", "^[a-zA-Z0-9_-]{1,60}$") ? Topic : "garribex-aura";
        Rules = (Rules ?? []).Take(100).ToList();
        // One set holds both rule ids and action ids, so an action whose id equals a rule id, or
        // another action's id, is also rejected.
        var ruleIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in Rules)
        {
            // A blank id gets a new 32-hex-digit Guid before scoping.
            if (string.IsNullOrWhiteSpace(rule.Id)) rule.Id = Guid.NewGuid().ToString("N");
            // Only the text after the last slash is kept, then the scope is prefixed. Running
            // Normalize again is therefore stable, and a rule moved to another scope is
            // re-prefixed; "minigames:cells/abc" under scope "roblox:aura" becomes
            // "roblox:aura/abc".
            rule.Id = Scope + "/" + rule.Id.Split('/').Last();
            if (!ruleIds.Add(rule.Id)) throw new ArgumentException("Gatilhos duplicados.");
            // Scope is known to contain one colon here, so "minigames:battle" gives GameId
            // "minigames" and ModeScope "battle".
            rule.GameId = Scope.Split(':')[0];
            rule.ModeScope = Scope.Split(':')[1];
            // A null action list becomes empty, and only the first 10 actions are kept.
            rule.Actions = (rule.Actions ?? []).Take(10).ToList();
            foreach (var action in rule.Actions)
            {
                if (string.IsNullOrWhiteSpace(action.Id)) action.Id = Guid.NewGuid().ToString("N");
                // Action ids are not scope-prefixed, so they must be unique as given across the
                // whole config.
                if (!ruleIds.Add(action.Id)) throw new ArgumentException("Ações duplicadas.");
                // Each action must appear in the list ModuleActions.For returns for this scope,
                // otherwise Normalize throws.
                if (!ModuleActions.For(Scope).Contains(action.Action)) throw new ArgumentException("Ação de outro módulo bloqueada.");
                action.Quantity = Math.Clamp(action.Quantity, 1, 100);
                action.DurationMs = Math.Clamp(action.DurationMs, 1000, 120000);
                // Non-finite values become 1; finite values are clamped to 0–100000.
                action.Value = double.IsFinite(action.Value) ? Math.Clamp(action.Value, 0, 100000) : 1;
                action.RepeatCount = Math.Clamp(action.RepeatCount, 1, 5);
                action.DelayMs = Math.Clamp(action.DelayMs, 0, 30000);
                action.IntervalMs = Math.Clamp(action.IntervalMs, 0, 30000);
                action.BattleCooldownMs = Math.Clamp(action.BattleCooldownMs, 0, 120000);
            }
        }
    }
}
