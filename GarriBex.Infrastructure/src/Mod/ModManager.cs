using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Paths;
using GarriBex.Infrastructure.Skins;
using Microsoft.Win32;

namespace GarriBex.Infrastructure.Mod;

/// <summary>
/// Instala o mod GarriBex na pasta scripts do GTA V e mantém os dois arquivos que o mod lê ao
/// iniciar: scripts/GarriBex.config.ini (base) e LocalAppData/GarriBexStudio/GtaMod/GarriBex.runtime.ini
/// (por usuário; as chaves dele vencem as da base).
/// </summary>
public sealed class ModManager
{
    private const string ModAssembly = "GarriBex.dll";
    private const string ConfigFileName = "GarriBex.config.ini";
    /// <summary>
    /// The mod's own layout version (GarriBex.RuntimeConfigWriter.cs writes 19). Anything lower
    /// makes the mod's LoadConfig run its upgrade steps, which overwrite the values written here.
    /// </summary>
    private const string ModLayoutVersion = "19";
    public const int MaxSkins = 256;
    private const int MaxObstacles = 48;
    private static readonly string[] GameExecutables = { "GTA5.exe", "GTA5_Enhanced.exe" };
    /// <summary>
    /// Script-host files belong in the game root and are installed by the user; a copy that ends up
    /// in the shipped mod folder (the build output carries the host's reference assembly) is never
    /// placed in scripts.
    /// </summary>
    private static readonly HashSet<string> HostFiles = new(StringComparer.OrdinalIgnoreCase)
    { "ScriptHookV.dll", "ScriptHookVDotNet.asi", "ScriptHookVDotNet2.dll", "ScriptHookVDotNet3.dll", "dinput8.dll" };
    private static readonly Regex IndexedObstacleKey = new("^Obstacle[0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex IndexedSkinKey = new("^Skin[0-9]+(Name|Model)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly BridgeIdentity _identity; private readonly string _host; private readonly int _port; private readonly AppPaths _paths;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public ModManager(BridgeIdentity identity, string host, int port, AppPaths paths)
    {
        _identity = identity; _paths = paths;
        _host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        // The mod clamps BridgePort to 1025..65535 when it reads it, so the same range is kept here.
        _port = Math.Clamp(port, 1025, 65535);
    }

    /// <summary>
    /// Folder shipped beside the studio executable with the mod build (GarriBex.dll and anything it
    /// needs); every file in it is copied into the game's scripts folder.
    /// </summary>
    private static string SourceDirectory => Path.Combine(AppContext.BaseDirectory, "mod");
    /// <summary>
    /// The mod resolves this folder with Environment.GetFolderPath(LocalApplicationData) inside the
    /// game process, so the studio uses the same call for the same user.
    /// </summary>
    private static string RuntimeConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriBexStudio", "GtaMod", "GarriBex.runtime.ini");

    public static bool ValidateGtaPath(string? gtaPath)
    {
        if (string.IsNullOrWhiteSpace(gtaPath)) return false;
        try { return Directory.Exists(gtaPath) && FindGameExecutable(gtaPath) is not null; }
        catch { return false; }
    }

    public ModStatus Detect(string? gtaPath = null)
    {
        // A valid path given by the caller wins; otherwise the running game, the launcher registry
        // keys and the usual install folders are tried in that order.
        string? path = ValidateGtaPath(gtaPath) ? gtaPath : FindGtaPath();
        var status = new ModStatus { GtaPath = path, GtaFound = path is not null };
        if (path is null)
        {
            status.Message = "GTA V não encontrado. Selecione a pasta do jogo ou abra o GTA V uma vez e tente novamente.";
            return status;
        }

        string exe = FindGameExecutable(path)!;
        bool enhanced = Path.GetFileName(exe).Equals("GTA5_Enhanced.exe", StringComparison.OrdinalIgnoreCase);
        status.Edition = enhanced ? "Enhanced" : "Legacy";
        status.GameVersion = ReadFileVersion(exe);
        string scriptHook = Path.Combine(path, "ScriptHookV.dll");
        status.ScriptHookV = File.Exists(scriptHook);
        if (status.ScriptHookV) status.ScriptHookVVersion = ReadFileVersion(scriptHook);
        status.AsiLoader = File.Exists(Path.Combine(path, "dinput8.dll"));
        // The mod is built against the v3 API, so the .asi alone is not enough.
        string dotNetApi = Path.Combine(path, "ScriptHookVDotNet3.dll");
        status.ScriptHookVDotNet = File.Exists(Path.Combine(path, "ScriptHookVDotNet.asi")) && File.Exists(dotNetApi);
        if (status.ScriptHookVDotNet) status.ScriptHookVDotNetVersion = ReadFileVersion(dotNetApi);
        // ScriptHookV builds for Legacy do not load in the Enhanced edition.
        status.RuntimeCompatibilityWarning = enhanced;

        string scripts = Path.Combine(path, "scripts");
        string installed = Path.Combine(scripts, ModAssembly);
        status.GarriBexInstalled = File.Exists(installed);
        if (status.GarriBexInstalled)
        {
            status.InstalledModVersion = ReadFileVersion(installed);
            string shipped = Path.Combine(SourceDirectory, ModAssembly);
            status.CurrentModVersion = File.Exists(shipped) && SameContent(shipped, installed);
            status.ConfigSynchronized = IsConfigSynchronized(Path.Combine(scripts, ConfigFileName));
        }

        status.Message = !status.GarriBexInstalled ? "GTA V encontrado. GarriBex ainda não está instalado na pasta scripts."
            : !status.ScriptHookV || !status.AsiLoader ? "GarriBex instalado, mas falta o ScriptHookV (ScriptHookV.dll e dinput8.dll) na pasta do GTA V."
            : !status.ScriptHookVDotNet ? "GarriBex instalado, mas falta o ScriptHookVDotNet v3 (ScriptHookVDotNet.asi e ScriptHookVDotNet3.dll) na pasta do GTA V."
            : !status.CurrentModVersion ? "GarriBex instalado com uma versão diferente da deste Studio. Use Reparar para atualizar."
            : !status.ConfigSynchronized ? "GarriBex instalado, mas a configuração do bridge está diferente. Use Reparar para sincronizar."
            : enhanced ? "GarriBex instalado. Atenção: GTA V Enhanced exige versões do ScriptHookV compatíveis com essa edição."
            : "GarriBex instalado e sincronizado.";
        return status;
    }

    public Task<ModStatus> InstallAsync(string gtaPath, RampSettings settings, CancellationToken ct = default) => InstallCoreAsync(gtaPath, settings, false, ct);

    /// <summary>
    /// Installs again over the existing files.
    /// </summary>
    public Task<ModStatus> RepairAsync(string gtaPath, RampSettings settings, CancellationToken ct = default) => InstallCoreAsync(gtaPath, settings, true, ct);

    public async Task<ModStatus> UninstallAsync(string gtaPath, CancellationToken ct = default)
    {
        EnsureGameFolderWritable(gtaPath);
        string scripts = Path.Combine(gtaPath, "scripts");
        int removed = 0;
        await _gate.WaitAsync(ct);
        try
        {
            // The shipped files plus the base config are what GarriBex placed.
            foreach (var relative in ShippedFiles().Select(x => x.Relative).Append(ConfigFileName))
            {
                string target = Path.Combine(scripts, relative);
                if (File.Exists(target)) { File.Delete(target); removed++; }
            }
        }
        finally { _gate.Release(); }

        AppLogger.Info("Mod", $"GarriBex removido de {scripts} ({removed} arquivo(s)).");
        var status = Detect(gtaPath);
        status.Message = removed == 0 ? "Nenhum arquivo do GarriBex estava instalado na pasta scripts." : $"GarriBex removido da pasta scripts ({removed} arquivo(s)).";
        return status;
    }

    public void OpenFolder(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Pasta não encontrada: " + path);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Abrir pastas no Explorer só é suportado no Windows.");
        Process.Start(new ProcessStartInfo("explorer.exe", '"' + path + '"') { UseShellExecute = true });
    }

    /// <summary>
    /// Writes the runtime config with the custom skin registry, for when the game is closed and the
    /// registry cannot be pushed over the bridge. At most 256 skins with a model name are written,
    /// the same cap the mod applies.
    /// </summary>
    public async Task SyncSkinRegistryAsync(RampSettings settings, CancellationToken ct = default)
    {
        (string Name, string Model)[]? skins = null;
        try
        {
            skins = (await LoadSkinRegistryAsync(ct)).Skins
                .Where(x => !string.IsNullOrWhiteSpace(x.Model))
                .Take(MaxSkins)
                .Select(x => (Name: string.IsNullOrWhiteSpace(x.Name) ? x.Model.Trim() : x.Name.Trim(), Model: x.Model.Trim()))
                .ToArray();
        }
        // An unreadable registry (for example caught mid-write) leaves the skin lines already in the
        // runtime ini untouched instead of emptying them.
        catch (Exception ex) when (ex is JsonException or IOException) { AppLogger.Warning("Mod", "Registro de skins ilegível; lista de skins do runtime ini mantida: " + ex.Message); }
        await _gate.WaitAsync(ct);
        try { await WriteRuntimeConfigUnsafeAsync(settings, skins, ct); }
        finally { _gate.Release(); }
    }

    public async Task WriteRuntimeConfigAsync(RampSettings settings, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await WriteRuntimeConfigUnsafeAsync(settings, null, ct); }
        finally { _gate.Release(); }
    }

    private async Task<ModStatus> InstallCoreAsync(string gtaPath, RampSettings settings, bool repair, CancellationToken ct)
    {
        EnsureGameFolderWritable(gtaPath);
        var shipped = ShippedFiles().ToArray();
        if (!shipped.Any(x => x.Relative.Equals(ModAssembly, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Arquivos do mod não encontrados em {SourceDirectory}. Reinstale o GarriBex Studio.");

        string scripts = Path.Combine(gtaPath, "scripts");
        await _gate.WaitAsync(ct);
        try
        {
            foreach (var (source, relative) in shipped)
            {
                string target = Path.Combine(scripts, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
            }
            await WriteTextAtomicAsync(Path.Combine(scripts, ConfigFileName), BuildBaseConfig(settings), ct);
            await WriteRuntimeConfigUnsafeAsync(settings, null, ct);
        }
        finally { _gate.Release(); }

        AppLogger.Info("Mod", $"GarriBex {(repair ? "reparado" : "instalado")} em {scripts} ({shipped.Length} arquivo(s)).");
        var status = Detect(gtaPath);
        string done = repair ? $"GarriBex reparado na pasta scripts ({shipped.Length} arquivo(s)) e configuração sincronizada."
                             : $"GarriBex instalado na pasta scripts ({shipped.Length} arquivo(s)) e configuração sincronizada.";
        // The install itself succeeded; a missing script host is reported so the user knows why
        // the mod would not load yet.
        if (!status.ScriptHookV || !status.AsiLoader || !status.ScriptHookVDotNet) done += " Instale o ScriptHookV e o ScriptHookVDotNet v3 para o mod carregar no jogo.";
        status.Message = done;
        return status;
    }

    private static void EnsureGameFolderWritable(string gtaPath)
    {
        if (!ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Pasta do GTA V inválida.");
        if (GameProcessDetector.IsRunning()) throw new InvalidOperationException("Feche o GTA V antes de instalar, reparar ou remover o GarriBex.");
    }

    private static IEnumerable<(string Source, string Relative)> ShippedFiles()
    {
        if (!Directory.Exists(SourceDirectory)) yield break;
        foreach (var file in Directory.EnumerateFiles(SourceDirectory, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (HostFiles.Contains(Path.GetFileName(file))) continue;
            yield return (file, Path.GetRelativePath(SourceDirectory, file));
        }
    }

    private async Task<CustomSkinRegistry> LoadSkinRegistryAsync(CancellationToken ct)
    {
        string path = Path.Combine(_paths.Skins, SkinManager.RegistryFileName);
        if (!File.Exists(path)) return new();
        var r = JsonSerializer.Deserialize<CustomSkinRegistry>(await File.ReadAllTextAsync(path, ct), _json) ?? new();
        r.Skins ??= new();
        return r;
    }

    private string BuildBaseConfig(RampSettings s)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# GarriBex - configuração base gerada pelo GarriBex Studio. O arquivo GarriBex.runtime.ini em LocalAppData tem prioridade.");
        sb.AppendLine("BridgeHost=" + _host);
        sb.AppendLine("BridgePort=" + _port.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("Token=" + _identity.Token);
        sb.AppendLine("Language=" + Language(s));
        return sb.ToString();
    }

    /// <summary>
    /// The runtime ini is also saved by the mod itself with keys the studio does not own (menu
    /// weather, display and animation shortcuts, automatic modes...). The existing file is read and
    /// only the studio's keys are replaced, so those survive.
    /// </summary>
    private async Task WriteRuntimeConfigUnsafeAsync(RampSettings settings, IReadOnlyList<(string Name, string Model)>? skins, CancellationToken ct)
    {
        string path = RuntimeConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var keys = new List<string>(); var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // The mod falls back to the .bak only when the main file is missing or unreadable; the same
        // order is used here.
        if (!ReadIni(path, keys, values)) ReadIni(path + ".bak", keys, values);

        void Set(string key, object value)
        {
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = Format(value);
        }
        void RemoveWhere(Regex pattern)
        {
            foreach (var key in keys.Where(k => pattern.IsMatch(k)).ToArray()) { keys.Remove(key); values.Remove(key); }
        }

        Set("Language", Language(settings));
        Set("LayoutVersion", ModLayoutVersion);
        Set("BridgeHost", _host);
        Set("BridgePort", _port);
        Set("Token", _identity.Token);
        foreach (var (key, value) in RampEntries(settings)) Set(key, value);

        var obstacles = (settings.Obstacles ?? new()).Where(o => o is not null).Take(MaxObstacles).ToArray();
        RemoveWhere(IndexedObstacleKey);
        Set("ObstacleCount", obstacles.Length);
        for (int i = 0; i < obstacles.Length; i++) Set("Obstacle" + i.ToString(CultureInfo.InvariantCulture), SerializeObstacle(obstacles[i]));

        if (skins is not null)
        {
            RemoveWhere(IndexedSkinKey);
            Set("SkinCount", skins.Count);
            for (int i = 0; i < skins.Count; i++)
            {
                Set("Skin" + i.ToString(CultureInfo.InvariantCulture) + "Name", skins[i].Name);
                Set("Skin" + i.ToString(CultureInfo.InvariantCulture) + "Model", skins[i].Model);
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("# GarriBex runtime config - escrito pelo GarriBex Studio; não edite com o GTA aberto");
        sb.AppendLine("# savedUtc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        foreach (var key in keys) sb.Append(key).Append('=').AppendLine(values[key]);
        // The previous file is kept as the .bak the mod reads when the main file is missing.
        if (File.Exists(path)) { try { File.Copy(path, path + ".bak", true); } catch (Exception ex) { AppLogger.Warning("Mod", "Não foi possível copiar o backup do runtime ini: " + ex.Message); } }
        await WriteTextAtomicAsync(path, sb.ToString(), ct);
    }

    /// <summary>
    /// Mirrors the mod's LoadIniInto: '#' lines and lines without '=' are skipped, the split is on
    /// the first '=', both sides are trimmed and a repeated key keeps the last value. Synchronous on
    /// purpose: Detect runs on the UI thread and the files are a few kilobytes.
    /// </summary>
    private static bool ReadIni(string path, List<string> keys, Dictionary<string, string> values)
    {
        if (!File.Exists(path)) return false;
        try
        {
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string clean = line.Trim();
                if (clean.Length == 0 || clean.StartsWith('#')) continue;
                int index = clean.IndexOf('=');
                if (index <= 0) continue;
                string key = clean[..index].Trim();
                if (!values.ContainsKey(key)) keys.Add(key);
                values[key] = clean[(index + 1)..].Trim();
            }
            return true;
        }
        catch (Exception ex) { AppLogger.Warning("Mod", $"Falha lendo {Path.GetFileName(path)}: {ex.Message}"); return false; }
    }

    private static async Task WriteTextAtomicAsync(string path, string text, CancellationToken ct)
    {
        string tmp = path + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, text, new UTF8Encoding(false), ct);
            File.Move(tmp, path, true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    private bool IsConfigSynchronized(string baseConfig)
    {
        var keys = new List<string>(); var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!ReadIni(baseConfig, keys, values)) return false;
        // The runtime ini is read after the base, exactly as the mod does, so a stale token there
        // also counts as out of sync.
        ReadIni(RuntimeConfigPath, keys, values);
        return values.TryGetValue("Token", out var token) && token == _identity.Token
            && values.TryGetValue("BridgeHost", out var host) && host == _host
            && values.TryGetValue("BridgePort", out var port) && port == _port.ToString(CultureInfo.InvariantCulture);
    }

    private static string Language(RampSettings s)
    {
        string lang = (s.UiLanguage ?? "en").Trim().ToLowerInvariant();
        return lang is "pt" or "es" or "fr" ? lang : "en";
    }

    /// <summary>
    /// Keys read by the mod's LoadConfig, named as GarriBex.RuntimeConfigWriter.cs writes them,
    /// with the RampSettings property that feeds each one.
    /// </summary>
    private static IEnumerable<(string Key, object Value)> RampEntries(RampSettings s) => new (string, object)[]
    {
        ("GameplayMode", s.GameplayMode), ("CourseMode", s.CourseMode), ("CoursePreset", s.CoursePreset),
        ("PlayerVehicleModel", s.PlayerVehicleModel), ("PlayerAutoSeat", s.PlayerAutoSeat),
        ("OnFootPlayerModel", s.OnFootPlayerModel), ("OnFootWeapon", s.OnFootWeapon), ("OnFootWeaponAmmo", s.OnFootWeaponAmmo),
        ("OnFootWeaponTint", s.OnFootWeaponTint), ("OnFootWeaponMaxComponents", s.OnFootWeaponMaxComponents),
        ("PlayerHealth", s.PlayerHealth), ("PlayerArmor", s.PlayerArmor),
        ("TrackCheckpointCount", s.TrackCheckpointCount), ("TrackGuardRails", s.TrackGuardRails),
        ("VehicleTrackProfile", s.VehicleTrackProfile), ("VehicleTrackWaveAmplitudeMeters", s.VehicleTrackWaveAmplitudeMeters),
        ("VehicleTrackWaveLengthMeters", s.VehicleTrackWaveLengthMeters), ("VehicleTrackDetailLevel", s.VehicleTrackDetailLevel),
        ("VehicleTrackObstacleDensity", s.VehicleTrackObstacleDensity), ("VehicleTrackGapCount", s.VehicleTrackGapCount),
        ("VehicleTrackGapStartPercent", s.VehicleTrackGapStartPercent), ("VehicleTrackGapSpacingPercent", s.VehicleTrackGapSpacingPercent),
        ("VehicleTrackGapLengthMeters", s.VehicleTrackGapLengthMeters), ("VehicleTrackSlots", SerializeVehicleTrackSlots(s.VehicleTrackSlots)),
        ("PhaseModeEnabled", s.PhaseModeEnabled), ("LoopPhases", s.LoopPhases), ("ActivePhaseIndex", s.ActivePhaseIndex),
        ("TrackPhases", SerializeTrackPhases(s.TrackPhases)),
        ("DynamicWaveEnabled", s.DynamicWaveEnabled), ("DynamicWaveAmplitudeMeters", s.DynamicWaveAmplitudeMeters),
        ("DynamicWaveSpeed", s.DynamicWaveSpeed), ("DynamicWaveCount", s.DynamicWaveCount), ("DynamicWaveIntervalMs", s.DynamicWaveIntervalMs),
        ("AutoRespawn", s.AutoRespawn), ("ResetToStartOnFall", s.ResetToStartOnFall), ("ShowHud", s.ShowHud),
        ("MaxActionsPerTick", s.MaxActionsPerTick), ("EntitySafetyGuard", s.EntitySafetyGuard),
        ("EmergencyLiveEntityLimit", s.EmergencyLiveEntityLimit), ("PendingSpawnSafetyLimit", s.PendingSpawnSafetyLimit),
        ("EntityCleanupIntervalMs", s.EntityCleanupIntervalMs), ("GhostCollisionNeighborLimit", s.GhostCollisionNeighborLimit),
        ("HealthWatchdogIntervalMs", s.HealthWatchdogIntervalMs), ("RampEntityBudget", s.RampEntityBudget),
        ("RampBaseX", s.BaseX), ("RampBaseY", s.BaseY), ("RampBaseZ", s.BaseZ), ("RampHeading", s.HeadingDegrees),
        ("RampLengthMeters", s.LengthMeters), ("RampAngleDegrees", s.AngleDegrees), ("FloorColumns", s.FloorColumns),
        ("AutoMeasureContainer", s.AutoMeasureContainer), ("AutoOrientContainer", s.AutoOrientContainer),
        ("ContainerLengthMeters", s.ContainerLengthMeters), ("ContainerWidthMeters", s.ContainerWidthMeters),
        ("ContainerHeightMeters", s.ContainerHeightMeters), ("SeamOverlapMeters", s.SeamOverlapMeters),
        ("LaneOverlapMeters", s.LaneOverlapMeters), ("LaneGapMeters", s.LaneGapMeters), ("ContainerAxisMode", s.ContainerAxisMode),
        ("WallEmbedMeters", s.WallEmbedMeters), ("SideWallRows", s.SideWallRows), ("SideWallLeanDegrees", s.SideWallLeanDegrees),
        ("SideProtectionLayers", s.SideWallRows),
        ("StuntRampAngleDegrees", s.StuntRampAngleDegrees), ("StuntRampWidthColumns", s.StuntRampWidthColumns),
        ("StuntRampLengthSegments", s.StuntRampLengthSegments), ("StartPlatformRows", s.StartPlatformRows),
        ("StartPlatformAngleDegrees", s.StartPlatformAngleDegrees), ("StartRampModel", s.StartRampModel),
        ("StartRampColumns", s.StartRampColumns), ("StartRampRows", s.StartRampRows),
        ("StartSideGuardsEnabled", s.StartSideGuardsEnabled), ("StartSideGuardModel", s.StartSideGuardModel),
        ("StartProtectionAngleDegrees", s.StartProtectionAngleDegrees), ("StartTransitionOverlapMeters", s.StartTransitionOverlapMeters),
        ("FinishTransitionOverlapMeters", s.FinishTransitionOverlapMeters), ("FinishPlatformRows", s.FinishPlatformRows),
        ("FinishPlatformColumns", s.FinishPlatformColumns), ("AttackRampSegments", s.AttackRampSegments),
        ("AttackRampRise", s.AttackRampRise), ("AttackRampsEnabled", s.AttackRampsEnabled),
        ("ContainerModel", s.ContainerModel), ("ContainerModelSecondary", s.ContainerModelSecondary), ("ContainerColorMode", s.ContainerColorMode),
        ("ShowInteractionMessages", s.ShowInteractionMessages), ("HudX", s.HudX), ("HudY", s.HudY),
        ("NotificationX", s.NotificationX), ("NotificationY", s.NotificationY),
        ("Wins", s.Wins), ("Losses", s.Losses), ("WinTarget", s.WinTarget), ("PodiumSurfaceOffsetMeters", s.PodiumSurfaceOffsetMeters),
        ("ViewerLabelEnabled", s.ViewerLabelEnabled), ("ViewerLabelShowCard", s.ViewerLabelShowCard), ("ViewerLabelScale", s.ViewerLabelScale),
        ("ViewerLabelCardWidthScale", s.ViewerLabelCardWidthScale), ("ViewerLabelCardHeightScale", s.ViewerLabelCardHeightScale),
        ("ViewerLabelTextAlpha", s.ViewerLabelTextAlpha), ("ViewerLabelBackgroundAlpha", s.ViewerLabelBackgroundAlpha),
        ("ViewerLabelFont", s.ViewerLabelFont), ("ViewerLabelTextEffect", s.ViewerLabelTextEffect),
        ("ViewerLabelDistanceMeters", s.ViewerLabelDistanceMeters), ("ViewerLabelColorMode", s.ViewerLabelColorMode),
        ("ViewerLabelColorR", s.ViewerLabelColorR), ("ViewerLabelColorG", s.ViewerLabelColorG), ("ViewerLabelColorB", s.ViewerLabelColorB),
        ("GiftViewerLabelEnabled", s.GiftViewerLabelEnabled), ("GiftViewerLabelShowCard", s.GiftViewerLabelShowCard),
        ("GiftViewerLabelScale", s.GiftViewerLabelScale), ("GiftViewerLabelCardWidthScale", s.GiftViewerLabelCardWidthScale),
        ("GiftViewerLabelCardHeightScale", s.GiftViewerLabelCardHeightScale), ("GiftViewerLabelTextAlpha", s.GiftViewerLabelTextAlpha),
        ("GiftViewerLabelBackgroundAlpha", s.GiftViewerLabelBackgroundAlpha), ("GiftViewerLabelFont", s.GiftViewerLabelFont),
        ("GiftViewerLabelTextEffect", s.GiftViewerLabelTextEffect), ("GiftViewerLabelColorMode", s.GiftViewerLabelColorMode),
        ("GiftViewerLabelColorR", s.GiftViewerLabelColorR), ("GiftViewerLabelColorG", s.GiftViewerLabelColorG), ("GiftViewerLabelColorB", s.GiftViewerLabelColorB),
        ("LikeViewerLabelEnabled", s.LikeViewerLabelEnabled), ("LikeViewerLabelShowCard", s.LikeViewerLabelShowCard),
        ("LikeViewerLabelScale", s.LikeViewerLabelScale), ("LikeViewerLabelCardWidthScale", s.LikeViewerLabelCardWidthScale),
        ("LikeViewerLabelCardHeightScale", s.LikeViewerLabelCardHeightScale), ("LikeViewerLabelTextAlpha", s.LikeViewerLabelTextAlpha),
        ("LikeViewerLabelBackgroundAlpha", s.LikeViewerLabelBackgroundAlpha), ("LikeViewerLabelFont", s.LikeViewerLabelFont),
        ("LikeViewerLabelTextEffect", s.LikeViewerLabelTextEffect), ("LikeViewerLabelColorMode", s.LikeViewerLabelColorMode),
        ("LikeViewerLabelColorR", s.LikeViewerLabelColorR), ("LikeViewerLabelColorG", s.LikeViewerLabelColorG), ("LikeViewerLabelColorB", s.LikeViewerLabelColorB),
        ("SpawnAheadPercent", s.SpawnAheadPercent), ("SpawnHeightMeters", s.SpawnHeightMeters),
        ("SpawnLateralSpreadMeters", s.SpawnLateralSpreadMeters), ("SpawnDefaultSpeed", s.SpawnDefaultSpeed),
        ("SpawnDefaultIntervalMs", s.SpawnDefaultIntervalMs), ("SpawnDefaultDirection", s.SpawnDefaultDirection),
        ("SpawnFollowPlayer", s.SpawnFollowPlayer), ("SpawnRatePerSecond", s.SpawnRatePerSecond), ("SpawnBurstSize", s.SpawnBurstSize),
        ("SpawnFrameBudget", s.SpawnFrameBudget), ("SpawnSpeedVariance", s.SpawnSpeedVariance),
        ("SpawnLateralVelocityVariance", s.SpawnLateralVelocityVariance), ("SpawnVerticalVelocityVariance", s.SpawnVerticalVelocityVariance),
        ("SpawnOrientation", s.SpawnOrientation), ("SpawnYawDegrees", s.SpawnYawDegrees), ("SpawnPitchDegrees", s.SpawnPitchDegrees),
        ("SpawnAngleVarianceDegrees", s.SpawnAngleVarianceDegrees), ("SpawnLongitudinalJitterMeters", s.SpawnLongitudinalJitterMeters),
        ("SpawnLateralJitterMeters", s.SpawnLateralJitterMeters), ("SpawnGhostDurationMs", s.SpawnGhostDurationMs),
        ("SpawnGhostAlpha", s.SpawnGhostAlpha), ("SpawnGhostReleaseOnRamp", s.SpawnGhostReleaseOnRamp),
        ("KeepParachute", s.KeepParachute), ("GodMode", s.GodMode), ("NoRagdoll", s.NoRagdoll),
        ("PermanentSuperJump", s.PermanentSuperJump), ("RunSpeedMultiplier", s.RunSpeedMultiplier),
        ("VehicleGodMode", s.VehicleGodMode), ("FallRecoveryHeightMeters", s.FallRecoveryHeightMeters)
    };

    /// <summary>
    /// Same text as the mod's AddCfg: numbers in invariant culture, booleans as True/False, and line
    /// breaks flattened so a value can never start a new key.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "",
        string text => text.Replace("\r", " ").Replace("\n", " ").Trim(),
        bool flag => flag.ToString(),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    private static string R(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static string Lower(bool value) => value.ToString().ToLowerInvariant();

    /// <summary>
    /// Same as the mod's SafeConfigToken: the separators of the list formats below are removed.
    /// </summary>
    private static string SafeToken(string? value) => (value ?? "").Replace(";", "").Replace("~", "").Replace("^", "").Replace(",", "").Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// slot~kind~model~progress~lateral~height~pitch~enabled, entries joined by ';' (the format of
    /// the mod's LoadVehicleTrackSlots, which reads at most 12).
    /// </summary>
    private static string SerializeVehicleTrackSlots(IEnumerable<VehicleTrackFeatureSlot>? slots) => string.Join(";", (slots ?? Enumerable.Empty<VehicleTrackFeatureSlot>()).Where(x => x is not null).Take(12)
        .Select(x => string.Join("~", x.Slot.ToString(CultureInfo.InvariantCulture), SafeToken(x.Kind ?? "ramp"), SafeToken(x.Model ?? "prop_mp_ramp_02"),
            R(x.ProgressPercent), R(x.LateralPercent), R(x.HeightMeters), R(x.PitchDegrees), Lower(x.Enabled))));

    /// <summary>
    /// name~length~profile~enabled~sections, phases joined by ';', sections joined by '^' and each
    /// section name,start,end,mode,wave,enabled (the format of the mod's LoadTrackPhases).
    /// </summary>
    private static string SerializeTrackPhases(IEnumerable<TrackPhaseDefinition>? phases) => string.Join(";", (phases ?? Enumerable.Empty<TrackPhaseDefinition>()).Where(x => x is not null).Take(6)
        .Select(p => string.Join("~", SafeToken(p.Name), R(p.LengthMeters), SafeToken(p.Profile ?? "wave"), Lower(p.Enabled),
            string.Join("^", (p.Sections ?? new()).Where(z => z is not null).Take(16)
                .Select(z => string.Join(",", SafeToken(z.Name), R(z.StartPercent), R(z.EndPercent), SafeToken(z.SurfaceMode ?? "full"), R(z.WaveAmplitudeMeters), Lower(z.Enabled)))))));

    /// <summary>
    /// Pipe-separated, field order of the mod's LoadObstaclesFromConfig: id|name|model|kind|progress|
    /// lateral|height|pitch|yaw|roll|moving|distance|periodMs|enabled|axis.
    /// </summary>
    private static string SerializeObstacle(RampObstacleDefinition o)
    {
        static string Safe(string? v) => (v ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
        return string.Join("|", Safe(o.Id), Safe(o.Name), Safe(o.Model), Safe(o.Kind), R(o.ProgressPercent), R(o.LateralPercent), R(o.HeightMeters),
            R(o.PitchDegrees), R(o.YawDegrees), R(o.RollDegrees), o.Moving.ToString(), R(o.MoveDistanceMeters),
            o.MovePeriodMs.ToString(CultureInfo.InvariantCulture), o.Enabled.ToString(), Safe(o.MoveAxis));
    }

    private static string? FindGameExecutable(string folder)
    {
        // Compared by name rather than with a search pattern, so the check ignores case on every
        // file system.
        return Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(f => GameExecutables.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
    }

    private static string? FindGtaPath()
    {
        foreach (var candidate in CandidateGtaPaths())
        {
            if (ValidateGtaPath(candidate)) return candidate;
            // Some launcher keys point at a GTAV subfolder inside the install.
            try { var parent = Path.GetDirectoryName(candidate?.TrimEnd('\\', '/')); if (ValidateGtaPath(parent)) return parent; } catch { }
        }
        return null;
    }

    private static IEnumerable<string?> CandidateGtaPaths()
    {
        foreach (var name in new[] { "GTA5", "GTA5_Enhanced" })
        {
            string? dir = null;
            try
            {
                var list = Process.GetProcessesByName(name);
                try { dir = list.Select(p => { try { return Path.GetDirectoryName(p.MainModule?.FileName); } catch { return null; } }).FirstOrDefault(d => d is not null); }
                finally { foreach (var p in list) p.Dispose(); }
            }
            catch { }
            if (dir is not null) yield return dir;
        }

        if (OperatingSystem.IsWindows())
        {
            var keys = new (string Key, string Value)[]
            {
                (@"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolder"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", "InstallFolderSteam"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", "InstallFolderEpic"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTA V Enhanced", "InstallFolder"),
                (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 271590", "InstallLocation"),
                (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 3240220", "InstallLocation"),
            };
            foreach (var (key, value) in keys)
            {
                string? path = null;
                try { using var k = Registry.LocalMachine.OpenSubKey(key); path = k?.GetValue(value) as string; } catch { }
                if (!string.IsNullOrWhiteSpace(path)) yield return path.Trim().Trim('"');
            }
        }

        var relative = new[]
        {
            Path.Combine("Program Files", "Rockstar Games", "Grand Theft Auto V"),
            Path.Combine("Program Files", "Rockstar Games", "Grand Theft Auto V Enhanced"),
            Path.Combine("Program Files (x86)", "Steam", "steamapps", "common", "Grand Theft Auto V"),
            Path.Combine("Program Files (x86)", "Steam", "steamapps", "common", "Grand Theft Auto V Enhanced"),
            Path.Combine("SteamLibrary", "steamapps", "common", "Grand Theft Auto V"),
            Path.Combine("SteamLibrary", "steamapps", "common", "Grand Theft Auto V Enhanced"),
            Path.Combine("Program Files", "Epic Games", "GTAV"),
            Path.Combine("Epic Games", "GTAV"),
        };
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray(); } catch { drives = Array.Empty<DriveInfo>(); }
        foreach (var drive in drives)
            foreach (var path in relative)
                yield return Path.Combine(drive.RootDirectory.FullName, path);
    }

    /// <summary>
    /// "--" when the file carries no version resource (or it cannot be read), like the ModStatus
    /// defaults.
    /// </summary>
    private static string ReadFileVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            string? version = !string.IsNullOrWhiteSpace(info.ProductVersion) ? info.ProductVersion : info.FileVersion;
            return string.IsNullOrWhiteSpace(version) ? "--" : version.Trim();
        }
        catch { return "--"; }
    }

    private static bool SameContent(string a, string b)
    {
        try
        {
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            using var sa = File.OpenRead(a); using var sb = File.OpenRead(b);
            return SHA256.HashData(sa).AsSpan().SequenceEqual(SHA256.HashData(sb));
        }
        catch { return false; }
    }
}
