/*
 * Lists the shipped modules and, for each scope string, the action names that scope's rules may
 * use. For the minigame entries OverlayContext equals ScopeKey, for example "minigames:battle",
 * and those strings are what ModuleActions.For switches on. The GTA V entry's context "gta5"
 * matches no arm, so For returns an empty set for it.
 */
using GarriBex.Core.Battle;

namespace GarriBex.Core.Models;

/// <summary>A game or module the studio can drive, keyed "platform:mode" by ScopeKey.</summary>
public sealed record PlatformModule(
    string PlatformId,
    string GameId,
    string ModeId,
    string Name,
    string OverlayContext,
    string Adapter,
    bool Enabled,
    bool Installed,
    IReadOnlyList<string> Capabilities)
{
    /// <summary>
    /// Built from GameId rather than PlatformId, so all three minigame modules share the
    /// "minigames:" prefix.
    /// </summary>
    public string ScopeKey => $"{GameId}:{ModeId}";
}

/// <summary>The modules the studio ships: the GTA V mod's KOTH, the browser minigames and the Roblox aura.</summary>
public static class PlatformModuleRegistry
{
    /// <summary>
    /// Order matters: Current returns the first entry, so putting another module ahead of GTA V
    /// changes which module the bridge drives.
    /// </summary>
    public static IReadOnlyList<PlatformModule> Modules { get; } =
    [
        new(PlatformIds.GarriBex, PlatformIds.GtaV, GameModeIds.Koth, "GTA V · KOTH", "gta5", "gta-mod-bridge", true, true, ["rules", "overlay", "hud"]),
        new(PlatformIds.GarriBex, "minigames", "snakes", "Minigame · Cobras", "minigames:snakes", "browser-module", true, true, ["rules", "overlay"]),
        new(PlatformIds.GarriBex, "minigames", "cells", "Minigame · Células", "minigames:cells", "browser-module", true, true, ["rules", "overlay"]),
        new(PlatformIds.GarriBex, "minigames", "battle", "Minigame · Batalha", "minigames:battle", "browser-module", true, true, ["rules", "overlay"]),
        new(PlatformIds.Roblox, PlatformIds.Roblox, "aura", "Roblox · Aura", "roblox:aura", "roblox-open-cloud", true, true, ["rules"])
    ];

    /// <summary>The module the studio's game bridge drives.</summary>
    public static PlatformModule Current => Modules[0];
}

/// <summary>The actions each module scope accepts in its rules.</summary>
public static class ModuleActions
{
    private static readonly HashSet<string> Minigames = new(StringComparer.Ordinal)
    {
        "mini.spawn", "mini.food", "mini.mass", "mini.phase", "mini.frenzy", "mini.dash", "mini.molt", "mini.shield",
        "mini.speed", "mini.magnet", "mini.toxic", "mini.split", "mini.regroup", "mini.pulse", "mini.slow", "mini.burst"
    };
    private static readonly HashSet<string> Battle = new(BattleActions.All, StringComparer.Ordinal);
    private static readonly HashSet<string> Aura = new(StringComparer.Ordinal) { "aura.ping", "aura.boost", "aura.color", "aura.size", "aura.burst" };

    /// <summary>
    /// Arms are tried top to bottom, so "minigames:battle" gets the battle set before the prefix
    /// arm can give it the shared minigame set. Unknown scopes get a new empty set on each call.
    /// Scope must not be null, because the prefix guard calls StartsWith on it.
    /// </summary>
    public static IReadOnlySet<string> For(string scope) => scope switch
    {
        "minigames:battle" => Battle,
        "roblox:aura" => Aura,
        _ when scope.StartsWith("minigames:", StringComparison.Ordinal) => Minigames,
        _ => new HashSet<string>()
    };
}
