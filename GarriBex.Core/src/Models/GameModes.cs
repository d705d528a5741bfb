/*
 * Holds settings for two game modes and repairs them in place through Normalize.
 * GameModesSettings.Normalize replaces missing sub-objects and applies a migration keyed on the
 * stored Version. It then stamps Version as 3 and calls each mode's own Normalize.
 * OrbitClashSettings.Normalize maps every choice string to a known lowercase option or its
 * default, clamps each number into a fixed range and cleans the victory playlist.
 */
using System;
using System.Linq;

namespace GarriBex.Core.Models;

public sealed class GameModesSettings
{
    public int Version { get; set; } = 3;
    public OrbitClashSettings Orbit { get; set; } = new();
    public StreetSyndicateSettings Syndicate { get; set; } = new();

    public void Normalize()
    {
        // Captured before Version is overwritten, so the migration below can still recognise older
        // data.
        var previousVersion = Version;
        Version = 3;
        // Null sub-objects are replaced with defaults before the migration and the Normalize calls
        // dereference them.
        Orbit ??= new OrbitClashSettings();
        Syndicate ??= new StreetSyndicateSettings();
        // Applies only to data older than version 3: a gang search radius of 700 or less is raised
        // to 2500. For example, version 2 with 500 becomes 2500 while 800 stays 800, and data
        // already at version 3 is left alone.
        if (previousVersion < 3 && Syndicate.GangSearchRadius <= 700) Syndicate.GangSearchRadius = 2500;
        Orbit.Normalize();
        Syndicate.Normalize();
    }
}

public sealed class OrbitClashSettings
{
    public string ArenaPreset { get; set; } = "current"; // current | lsia | maze | sandy | zancudo | custom
    public bool TeleportToArena { get; set; } = true;
    public double ArenaCenterX { get; set; }
    public double ArenaCenterY { get; set; }
    public double ArenaCenterZ { get; set; }
    public string SpawnMode { get; set; } = "solo"; // solo | squad | mixed
    public string SpawnPattern { get; set; } = "ring"; // ring | scatter | cardinal | teams
    public int SquadSize { get; set; } = 4;
    public int SpawnDelayMs { get; set; } = 110;
    public string DefaultModel { get; set; } = "s_m_y_blackops_01";
    public string DefaultWeapon { get; set; } = "WEAPON_CARBINERIFLE";
    public int MaxFighters { get; set; } = 48;
    public int Health { get; set; } = 250;
    public int Armor { get; set; } = 50;
    public double SpawnRadius { get; set; } = 8;
    public double ArenaRadius { get; set; } = 32;
    public double ReturnMargin { get; set; } = 4;
    public double TacticalRadius { get; set; } = 18;
    public bool UseCover { get; set; } = true;
    public int BrainIntervalMs { get; set; } = 700;
    public double CameraRadius { get; set; } = 18;
    public double CameraHeight { get; set; } = 6;
    public double CameraSpeed { get; set; } = 11;
    public string CameraMode { get; set; } = "orbit"; // orbit | close | top | cinematic
    public double CameraFov { get; set; } = 52;
    public int Accuracy { get; set; } = 45;
    public int CombatAbility { get; set; } = 2;
    public int Aggression { get; set; } = 72;
    public int CoverChance { get; set; } = 65;
    public int FlankChance { get; set; } = 38;
    public int RetreatHealthPercent { get; set; } = 32;
    public double CombatRange { get; set; } = 90;
    public bool AllowMelee { get; set; } = true;
    public int DeadCleanupMs { get; set; } = 2500;
    public int VictoryDelayMs { get; set; } = 2200;
    public bool ShowNameplates { get; set; } = true;
    public bool ShowHud { get; set; } = true;
    public string HudSide { get; set; } = "left"; // left | right
    public double HudScale { get; set; } = 0.92;
    public double HudOpacity { get; set; } = 0.86;
    public double NameplateScale { get; set; } = 0.90;
    public double NameplateOpacity { get; set; } = 0.92;
    public double NameplateDistance { get; set; } = 120;
    public int HudFont { get; set; } = 0;
    public string HudAccent { get; set; } = "violet"; // violet | cyan | gold | rose | green
    public bool NameplateShowCard { get; set; } = true;
    public bool NameplateShowHealth { get; set; } = true;
    public bool NameplateShowWeapon { get; set; } = true;
    public bool NameplateShowTeam { get; set; } = true;
    public bool CelebrationEnabled { get; set; } = true;
    public string VictoryAudioPath { get; set; } = "";
    public System.Collections.Generic.List<string> VictoryPlaylist { get; set; } = new();
    public bool ShuffleVictoryPlaylist { get; set; } = true;
    public double VictoryAudioVolume { get; set; } = 0.8;

    /// <summary>
    /// Repairs each property in place. Choice strings are trimmed, lowercased and reset to their
    /// default unless listed, so a SpawnPattern of " Cardinal " becomes "cardinal" while "circle"
    /// or null becomes "ring". Numbers are clamped into fixed ranges.
    /// </summary>
    public void Normalize()
    {
        ArenaPreset = (ArenaPreset ?? "current").Trim().ToLowerInvariant();
        if (ArenaPreset is not ("current" or "lsia" or "maze" or "sandy" or "zancudo" or "custom"))
        {
            ArenaPreset = "current";
        }

        ArenaCenterX = Math.Clamp(ArenaCenterX, -10000, 10000);
        ArenaCenterY = Math.Clamp(ArenaCenterY, -10000, 10000);
        ArenaCenterZ = Math.Clamp(ArenaCenterZ, -500, 3000);
        SpawnMode = (SpawnMode ?? "solo").Trim().ToLowerInvariant();
        if (SpawnMode is not ("solo" or "squad" or "mixed"))
        {
            SpawnMode = "solo";
        }

        SpawnPattern = (SpawnPattern ?? "ring").Trim().ToLowerInvariant();
        if (SpawnPattern is not ("ring" or "scatter" or "cardinal" or "teams"))
        {
            SpawnPattern = "ring";
        }
        SquadSize = Math.Clamp(SquadSize, 2, 8);
        SpawnDelayMs = Math.Clamp(SpawnDelayMs, 40, 1000);
        // A blank model or weapon falls back to its default. The weapon is uppercased, so
        // "weapon_pistol" becomes "WEAPON_PISTOL", but the model keeps its case.
        DefaultModel = string.IsNullOrWhiteSpace(DefaultModel) ? "s_m_y_blackops_01" : DefaultModel.Trim();
        DefaultWeapon = string.IsNullOrWhiteSpace(DefaultWeapon) ? "WEAPON_CARBINERIFLE" : DefaultWeapon.Trim().ToUpperInvariant();
        MaxFighters = Math.Clamp(MaxFighters, 2, 128);
        Health = Math.Clamp(Health, 100, 2000);
        Armor = Math.Clamp(Armor, 0, 1000);
        SpawnRadius = Math.Clamp(SpawnRadius, 3, 40);
        ArenaRadius = Math.Clamp(ArenaRadius, 10, 150);
        ReturnMargin = Math.Clamp(ReturnMargin, 1, 30);
        // The upper bound is the already-clamped ArenaRadius, so this must stay after that clamp;
        // ArenaRadius 12 with TacticalRadius 18 gives 12. ArenaRadius's floor of 10 keeps the
        // bound above the minimum of 5, since Math.Clamp throws when min exceeds max.
        TacticalRadius = Math.Clamp(TacticalRadius, 5, ArenaRadius);
        BrainIntervalMs = Math.Clamp(BrainIntervalMs, 250, 5000);
        CameraRadius = Math.Clamp(CameraRadius, 7, 80);
        CameraHeight = Math.Clamp(CameraHeight, 1, 40);
        CameraSpeed = Math.Clamp(CameraSpeed, 1, 80);
        CameraMode = (CameraMode ?? "orbit").Trim().ToLowerInvariant();
        if (CameraMode is not ("orbit" or "close" or "top" or "cinematic")) CameraMode = "orbit";
        CameraFov = Math.Clamp(CameraFov, 25, 90);
        Accuracy = Math.Clamp(Accuracy, 0, 100);
        CombatAbility = Math.Clamp(CombatAbility, 0, 2);
        Aggression = Math.Clamp(Aggression, 0, 100);
        CoverChance = Math.Clamp(CoverChance, 0, 100);
        FlankChance = Math.Clamp(FlankChance, 0, 100);
        RetreatHealthPercent = Math.Clamp(RetreatHealthPercent, 5, 80);
        CombatRange = Math.Clamp(CombatRange, 15, 250);
        DeadCleanupMs = Math.Clamp(DeadCleanupMs, 500, 30000);
        VictoryDelayMs = Math.Clamp(VictoryDelayMs, 500, 30000);
        HudSide = (HudSide ?? "left").Trim().ToLowerInvariant();
        if (HudSide is not ("left" or "right")) HudSide = "left";
        HudScale = Math.Clamp(HudScale, 0.6, 1.4);
        HudOpacity = Math.Clamp(HudOpacity, 0.25, 1.0);
        NameplateScale = Math.Clamp(NameplateScale, 0.55, 1.4);
        NameplateOpacity = Math.Clamp(NameplateOpacity, 0.25, 1.0);
        NameplateDistance = Math.Clamp(NameplateDistance, 20, 250);
        HudFont = Math.Clamp(HudFont, 0, 7);
        // Uses the shared helper below; an unknown or null accent reverts to violet.
        HudAccent = NormalizeHudAccent(HudAccent, "violet");
        VictoryAudioVolume = Math.Clamp(VictoryAudioVolume, 0, 1);
        // A null path becomes an empty string; a non-null one is trimmed.
        VictoryAudioPath = VictoryAudioPath?.Trim() ?? "";
        // Replaced first so the cleanup chain below never runs on null.
        VictoryPlaylist ??= new System.Collections.Generic.List<string>();
        // Entries are trimmed, blanks and case-insensitive duplicates are dropped with the first
        // spelling kept, and the list is cut to its first 24 distinct entries, so 30 unique paths
        // shrink to 24.
        VictoryPlaylist = VictoryPlaylist
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();
    }

    /// <summary>
    /// Returns the trimmed lowercase value when it is one of the five accents, otherwise the
    /// fallback exactly as passed. A null value is swapped for the fallback before the check.
    /// </summary>
    internal static string NormalizeHudAccent(string value, string fallback)
    {
        value = (value ?? fallback).Trim().ToLowerInvariant();
        return value is "violet" or "cyan" or "gold" or "rose" or "green" ? value : fallback;
    }
}
