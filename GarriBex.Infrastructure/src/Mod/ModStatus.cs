/*
 * Carries the outcome of inspecting a game install and its mods as plain settable properties. Text
 * fields start as "--" or a fixed edition label until a check fills them, and flags start false.
 */
namespace GarriBex.Infrastructure.Mod;

public sealed class ModStatus
{
    public string? GtaPath { get; set; }
    public bool GtaFound { get; set; }
    public bool ScriptHookV { get; set; }
    public string ScriptHookVVersion { get; set; } = "--";
    public bool AsiLoader { get; set; }
    public bool ScriptHookVDotNet { get; set; }
    public string ScriptHookVDotNetVersion { get; set; } = "--";
    public bool GarriBexInstalled { get; set; }
    public string Edition { get; set; } = "Legacy/Desconhecida";
    public string GameVersion { get; set; } = "--";
    public bool RuntimeCompatibilityWarning { get; set; }
    public string InstalledModVersion { get; set; } = "--";
    public bool ConfigSynchronized { get; set; }
    public bool CurrentModVersion { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, though the type allows null.
    /// </summary>
    public string? Message { get; set; } = "";
}
