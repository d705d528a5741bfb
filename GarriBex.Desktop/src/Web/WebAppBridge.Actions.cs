/*
 * Turns requests from the web front end into actions sent over the bridge to the running game, and
 * into local file checks. Starting, stopping and clearing a mode call EnsureAuthorized first. When
 * they reach the bridge, they send a GameActionMessage with a timeout and turn an unconfirmed
 * reply into an InvalidOperationException that carries the game's error or a fixed message. They
 * then return a freshly built modes snapshot, plus status for start and stop. Starting a mode
 * pushes entitlements and the saved ramp settings before mode.start. The file pickers validate the
 * chosen WAV files, and a background monitor rebuilds the local skin and vehicle DLC packages,
 * guarded by a busy flag so that runs never overlap.
 */
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Skins;
using GarriBex.Protocol;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Flattens the Orbit and Syndicate sections into one dictionary of prefixed keys and sends it
    /// as mode.config with an 8 second timeout; an unconfirmed reply throws.
    /// </summary>
    private async Task SendModeConfigAsync(GameModesSettings settings)
    {
        // Normalize is called on the same object the dictionary reads from, before any value is
        // read.
        settings.Normalize();
        // The key names are the contract with the receiver: each is the property name in camelCase
        // with an orbit or syndicate prefix, and a setting with no entry here is not sent. The
        // victory playlist is joined with a pipe into one string.
        var parameters = new Dictionary<string, object?>
        {
            ["orbitArenaPreset"]=settings.Orbit.ArenaPreset,["orbitArenaCenterX"]=settings.Orbit.ArenaCenterX,["orbitArenaCenterY"]=settings.Orbit.ArenaCenterY,["orbitArenaCenterZ"]=settings.Orbit.ArenaCenterZ,["orbitTeleportToArena"]=settings.Orbit.TeleportToArena,["orbitSpawnMode"]=settings.Orbit.SpawnMode,["orbitSpawnPattern"]=settings.Orbit.SpawnPattern,["orbitSquadSize"]=settings.Orbit.SquadSize,["orbitSpawnDelayMs"]=settings.Orbit.SpawnDelayMs,["orbitDefaultModel"]=settings.Orbit.DefaultModel,["orbitDefaultWeapon"]=settings.Orbit.DefaultWeapon,["orbitMaxFighters"]=settings.Orbit.MaxFighters,["orbitHealth"]=settings.Orbit.Health,["orbitArmor"]=settings.Orbit.Armor,["orbitSpawnRadius"]=settings.Orbit.SpawnRadius,["orbitArenaRadius"]=settings.Orbit.ArenaRadius,["orbitReturnMargin"]=settings.Orbit.ReturnMargin,["orbitTacticalRadius"]=settings.Orbit.TacticalRadius,["orbitUseCover"]=settings.Orbit.UseCover,["orbitBrainIntervalMs"]=settings.Orbit.BrainIntervalMs,["orbitCameraRadius"]=settings.Orbit.CameraRadius,["orbitCameraHeight"]=settings.Orbit.CameraHeight,["orbitCameraSpeed"]=settings.Orbit.CameraSpeed,["orbitCameraMode"]=settings.Orbit.CameraMode,["orbitCameraFov"]=settings.Orbit.CameraFov,["orbitAccuracy"]=settings.Orbit.Accuracy,["orbitCombatAbility"]=settings.Orbit.CombatAbility,["orbitAggression"]=settings.Orbit.Aggression,["orbitCoverChance"]=settings.Orbit.CoverChance,["orbitFlankChance"]=settings.Orbit.FlankChance,["orbitRetreatHealthPercent"]=settings.Orbit.RetreatHealthPercent,["orbitCombatRange"]=settings.Orbit.CombatRange,["orbitAllowMelee"]=settings.Orbit.AllowMelee,
            ["orbitDeadCleanupMs"]=settings.Orbit.DeadCleanupMs,["orbitVictoryDelayMs"]=settings.Orbit.VictoryDelayMs,["orbitShowNameplates"]=settings.Orbit.ShowNameplates,["orbitShowHud"]=settings.Orbit.ShowHud,["orbitHudSide"]=settings.Orbit.HudSide,["orbitHudScale"]=settings.Orbit.HudScale,["orbitHudOpacity"]=settings.Orbit.HudOpacity,["orbitNameplateScale"]=settings.Orbit.NameplateScale,["orbitNameplateOpacity"]=settings.Orbit.NameplateOpacity,["orbitNameplateDistance"]=settings.Orbit.NameplateDistance,["orbitHudFont"]=settings.Orbit.HudFont,["orbitHudAccent"]=settings.Orbit.HudAccent,["orbitNameplateShowCard"]=settings.Orbit.NameplateShowCard,["orbitNameplateShowHealth"]=settings.Orbit.NameplateShowHealth,["orbitNameplateShowWeapon"]=settings.Orbit.NameplateShowWeapon,["orbitNameplateShowTeam"]=settings.Orbit.NameplateShowTeam,["orbitCelebrationEnabled"]=settings.Orbit.CelebrationEnabled,["orbitVictoryAudioPath"]=settings.Orbit.VictoryAudioPath,["orbitVictoryPlaylist"]=string.Join("|",settings.Orbit.VictoryPlaylist),["orbitShuffleVictoryPlaylist"]=settings.Orbit.ShuffleVictoryPlaylist,["orbitVictoryAudioVolume"]=settings.Orbit.VictoryAudioVolume,
            ["syndicatePlayerRole"]=settings.Syndicate.PlayerRole,["syndicatePlayerAlliesFollow"]=settings.Syndicate.PlayerAlliesFollow,["syndicatePlayerAlliesProtect"]=settings.Syndicate.PlayerAlliesProtect,["syndicatePlayerAutoBoard"]=settings.Syndicate.PlayerAutoBoard,["syndicatePlayerProtectionRadius"]=settings.Syndicate.PlayerProtectionRadius,["syndicateMemberSpawnMode"]=settings.Syndicate.MemberSpawnMode,["syndicateMemberGroupSize"]=settings.Syndicate.MemberGroupSize,["syndicateSpawnWithVehicle"]=settings.Syndicate.SpawnWithVehicle,["syndicatePoliceSpawnMode"]=settings.Syndicate.PoliceSpawnMode,["syndicatePoliceGroupSize"]=settings.Syndicate.PoliceGroupSize,["syndicatePatrolStyle"]=settings.Syndicate.PatrolStyle,["syndicateVehicleOccupancy"]=settings.Syndicate.VehicleOccupancy,["syndicateDispatchDelayMs"]=settings.Syndicate.DispatchDelayMs,["syndicateHelicopterSupportThreshold"]=settings.Syndicate.HelicopterSupportThreshold,["syndicateAutoStartForces"]=settings.Syndicate.AutoStartForces,["syndicateInitialGangSize"]=settings.Syndicate.InitialGangSize,["syndicateInitialPoliceSize"]=settings.Syndicate.InitialPoliceSize,["syndicateGangSpawnSeparation"]=settings.Syndicate.GangSpawnSeparation,["syndicatePoliceSpawnDistance"]=settings.Syndicate.PoliceSpawnDistance,["syndicateEncounterDistance"]=settings.Syndicate.EncounterDistance,["syndicateNavigationRetaskMs"]=settings.Syndicate.NavigationRetaskMs,["syndicateVehicleStuckTimeoutMs"]=settings.Syndicate.VehicleStuckTimeoutMs,["syndicateVehicleRecoveryAttempts"]=settings.Syndicate.VehicleRecoveryAttempts,["syndicatePoliceAlwaysVehicle"]=settings.Syndicate.PoliceAlwaysVehicle,["syndicatePoliceSirenEnabled"]=settings.Syndicate.PoliceSirenEnabled,["syndicateStealOccupiedVehicles"]=settings.Syndicate.StealOccupiedVehicles,["syndicateAbandonStuckVehicles"]=settings.Syndicate.AbandonStuckVehicles,["syndicateShowFactionBlips"]=settings.Syndicate.ShowFactionBlips,["syndicateCameraIncludePolice"]=settings.Syndicate.CameraIncludePolice,["syndicateCameraSmoothness"]=settings.Syndicate.CameraSmoothness,["syndicateDefaultModel"]=settings.Syndicate.DefaultModel,["syndicateDefaultWeapon"]=settings.Syndicate.DefaultWeapon,["syndicateDefaultVehicle"]=settings.Syndicate.DefaultVehicle,["syndicateGang2Model"]=settings.Syndicate.Gang2Model,["syndicateGang2Weapon"]=settings.Syndicate.Gang2Weapon,["syndicateGang2Vehicle"]=settings.Syndicate.Gang2Vehicle,["syndicateVehiclePool"]=settings.Syndicate.VehiclePool,["syndicateArmedVehiclePool"]=settings.Syndicate.ArmedVehiclePool,["syndicateAircraftPool"]=settings.Syndicate.AircraftPool,["syndicatePoliceModel"]=settings.Syndicate.PoliceModel,["syndicatePoliceVehicle"]=settings.Syndicate.PoliceVehicle,["syndicateMaxMembers"]=settings.Syndicate.MaxMembers,["syndicateMaxPolice"]=settings.Syndicate.MaxPolice,["syndicateHealth"]=settings.Syndicate.Health,["syndicateArmor"]=settings.Syndicate.Armor,["syndicateNormalSpeed"]=settings.Syndicate.NormalSpeed,["syndicateEscapeSpeed"]=settings.Syndicate.EscapeSpeed,["syndicateFormationRadius"]=settings.Syndicate.FormationRadius,["syndicateConvoySpacing"]=settings.Syndicate.ConvoySpacing,["syndicateBoardingWaitMs"]=settings.Syndicate.BoardingWaitMs,["syndicateCameraRadius"]=settings.Syndicate.CameraRadius,["syndicateCameraHeight"]=settings.Syndicate.CameraHeight,["syndicateCameraSpeed"]=settings.Syndicate.CameraSpeed,["syndicateCameraMode"]=settings.Syndicate.CameraMode,["syndicateCameraFov"]=settings.Syndicate.CameraFov,["syndicatePoliceWeapon"]=settings.Syndicate.PoliceWeapon,["syndicateGangAccuracy"]=settings.Syndicate.GangAccuracy,["syndicatePoliceAccuracy"]=settings.Syndicate.PoliceAccuracy,["syndicateGangCombatAbility"]=settings.Syndicate.GangCombatAbility,["syndicatePoliceCombatAbility"]=settings.Syndicate.PoliceCombatAbility,["syndicateUseCover"]=settings.Syndicate.UseCover,["syndicateUseDriveBy"]=settings.Syndicate.UseDriveBy,["syndicateKeepFormationInCombat"]=settings.Syndicate.KeepFormationInCombat,["syndicateGangSearchRadius"]=settings.Syndicate.GangSearchRadius,["syndicateRegroupDistance"]=settings.Syndicate.RegroupDistance,["syndicateRoadSpawnRadius"]=settings.Syndicate.RoadSpawnRadius,["syndicateBrainIntervalMs"]=settings.Syndicate.BrainIntervalMs,["syndicateCameraSwitchMs"]=settings.Syndicate.CameraSwitchMs,["syndicateTwoGangs"]=settings.Syndicate.TwoGangs,["syndicateStealVehiclesWhenStranded"]=settings.Syndicate.StealVehiclesWhenStranded,["syndicatePreferActionCamera"]=settings.Syndicate.PreferActionCamera,["syndicateEnableArmedVehicles"]=settings.Syndicate.EnableArmedVehicles,["syndicateEnableAircraft"]=settings.Syndicate.EnableAircraft,["syndicatePoliceUseVehicles"]=settings.Syndicate.PoliceUseVehicles,["syndicateRegroupEnabled"]=settings.Syndicate.RegroupEnabled,["syndicateShowNameplates"]=settings.Syndicate.ShowNameplates,["syndicateShowHud"]=settings.Syndicate.ShowHud,["syndicateHudSide"]=settings.Syndicate.HudSide,["syndicateHudScale"]=settings.Syndicate.HudScale,["syndicateHudOpacity"]=settings.Syndicate.HudOpacity,["syndicateNameplateScale"]=settings.Syndicate.NameplateScale,["syndicateNameplateOpacity"]=settings.Syndicate.NameplateOpacity,["syndicateNameplateDistance"]=settings.Syndicate.NameplateDistance,["syndicateHudFont"]=settings.Syndicate.HudFont,["syndicateHudAccent"]=settings.Syndicate.HudAccent,
            ["syndicateNameplateShowCard"]=settings.Syndicate.NameplateShowCard,["syndicateNameplateShowHealth"]=settings.Syndicate.NameplateShowHealth,["syndicateNameplateShowWeapon"]=settings.Syndicate.NameplateShowWeapon,["syndicateNameplateShowTeam"]=settings.Syndicate.NameplateShowTeam
        };
        var result = await _services.Bridge.SendActionAsync(new GameActionMessage{ Action = "mode.config", Params = parameters }, TimeSpan.FromSeconds(8));
        // The game's own error text is preferred, and the fixed message is used only when Error is
        // null.
        if (!result.Success) throw new InvalidOperationException(result.Error ?? "O GTA não confirmou as configurações do modo.");
    }

    /// <summary>
    /// Each step must succeed before the next one runs: authorization, mode name, connection,
    /// entitlement sync, live ramp tune, then mode.start with a 10 second timeout. A failure in any
    /// earlier step throws before mode.start is sent. On success, the koth module is selected
    /// locally and a response with message, modes and status is returned.
    /// </summary>
    private async Task<object> StartModeAsync(string mode)
    {
        EnsureAuthorized();
        // The name is trimmed and lowercased, so " KOTH " passes. A null name becomes an empty
        // string and is rejected by the next check.
        mode = (mode ?? "").Trim().ToLowerInvariant();
        if (mode != "koth") throw new InvalidOperationException("Esta edição executa somente o KOTH.");
        // The connection is checked after the mode name, so an unsupported mode is reported even
        // when the game is not connected.
        if (!_services.Bridge.IsConnected) throw new InvalidOperationException("Abra o GTA V Story Mode e aguarde o indicador GTA conectado.");
        // Entitlements are synced before the ramp tune and mode start, so both are sent after the
        // game has received them.
        await SyncEntitlementsToGtaAsync();
        // The ramp settings are loaded from storage and converted by BuildRampParams on every
        // start, so ramp.liveTune carries the most recently saved values.
        var liveTune = await _services.Bridge.SendActionAsync(new GameActionMessage
        {
            Action = "ramp.liveTune",
            Params = BuildRampParams(await LoadRampSettingsAsync())
        }, TimeSpan.FromSeconds(8));
        if (!liveTune.Success)
            throw new InvalidOperationException(liveTune.Error ?? "Não foi possível aplicar o percurso salvo.");

        var result = await _services.Bridge.SendActionAsync(new GameActionMessage
        {
            Action = "mode.start",
            Params = new Dictionary<string, object?> { ["mode"] = mode }
        }, TimeSpan.FromSeconds(10));
        if (!result.Success) throw new InvalidOperationException(result.Error ?? "O GTA não confirmou o início do modo.");
        // The local module is selected only after the game confirms the start, so a failed start
        // leaves the local selection unchanged.
        _services.Modules.Select("gta5:koth", false);
        // Modes and status are built after the start, so the returned snapshot includes the new
        // mode.
        var modes = await BuildModesStateAsync();
        var status = await BuildStatusAsync();
        return new { message = "KOTH iniciado e sincronizado com o perfil atual.", modes, status };
    }

    /// <summary>
    /// When the bridge is disconnected, nothing is sent and only a message and modes are returned,
    /// with no status field. Otherwise mode.stop is sent with an 8 second timeout, and an
    /// unconfirmed reply throws.
    /// </summary>
    private async Task<object> StopModeAsync()
    {
        EnsureAuthorized();
        if (!_services.Bridge.IsConnected) return new { message = "Nenhum modo ativo no GTA conectado.", modes = await BuildModesStateAsync() };
        var result = await _services.Bridge.SendActionAsync(new GameActionMessage { Action = "mode.stop" }, TimeSpan.FromSeconds(8));
        if (!result.Success) throw new InvalidOperationException(result.Error ?? "O GTA não confirmou a parada do modo.");
        var modes = await BuildModesStateAsync();
        var status = await BuildStatusAsync();
        return new { message = "Modo encerrado. Interações LIVE ficam sem efeito até iniciar outro modo.", modes, status };
    }

    /// <summary>
    /// Only the mode.clear name is accepted, compared without regard to case; any other name throws
    /// before anything is sent. Selected payload fields are copied into the parameters for the
    /// game.
    /// </summary>
    private async Task<object> SendModeCommandAsync(JsonElement payload)
    {
        EnsureAuthorized();
        var action = GetString(payload, "name").Trim();
        if (!action.Equals("mode.clear", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Comando removido da edição KOTH-only.");
        var parameters = new Dictionary<string, object?>();
        // A blank or whitespace string is skipped, so its key is sent only when it has content.
        void AddString(string key) { var value = GetString(payload, key); if (!string.IsNullOrWhiteSpace(value)) parameters[key] = value; }
        // Only true JSON numbers are kept and stored as double, so a quoted "5" for quantity is
        // dropped rather than converted, and 3 travels as the double 3.
        void AddNumber(string key) { if (payload.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) parameters[key] = number; }
        foreach (var key in new[] { "model","weapon","user","nickname","vehicleClass" }) AddString(key);
        foreach (var key in new[] { "quantity","amount","ammo","team" }) AddNumber(key);
        // The action string is forwarded as typed, so "MODE.CLEAR" passes the check and is sent in
        // that casing. User and nickname go out both as parameters, when not blank, and as
        // SourceUser and SourceNickname.
        var result = await _services.Bridge.SendActionAsync(new GameActionMessage { Action=action,Params=parameters,SourceUser=GetString(payload,"user"),SourceNickname=GetString(payload,"nickname") }, TimeSpan.FromSeconds(10));
        if (!result.Success) throw new InvalidOperationException(result.Error ?? "Comando não confirmado pelo GTA.");
        // ok is always true here because an unconfirmed result has already thrown.
        return new{ok=result.Success,message="Entidades do KOTH limpas.",modes=await BuildModesStateAsync()};
    }

    // --- Seleção de áudio do vencedor do Orbit Clash ---
    private object PickOrbitVictoryAudio()
    {
        // Authorization and the premium_modes feature are checked before the dialog opens.
        EnsureAuthorized();EnsurePremiumFeature("premium_modes","Áudio do Orbit Clash");
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="Música de vitória do Orbit Clash",Filter="WAV PCM|*.wav|Todos os arquivos|*.*"};
        // ShowDialog returns a nullable bool, so both false and null count as cancellation. The
        // response keeps the same fields, filled with empty strings.
        if(dialog.ShowDialog(_window)!=true)return new{path="",fileName="",cancelled=true};
        // An invalid file throws after the user has picked it, so no path is returned for it.
        ValidateOrbitWave(dialog.FileName);
        return new{path=dialog.FileName,fileName=Path.GetFileName(dialog.FileName),cancelled=false};
    }

    // --- Seleção de playlist de vitória do Orbit Clash ---
    private object PickOrbitVictoryPlaylist()
    {
        // Authorization and the premium_modes feature are checked before the multi-select dialog
        // opens.
        EnsureAuthorized();EnsurePremiumFeature("premium_modes","Playlist do Orbit Clash");
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="Adicionar músicas à playlist do Orbit Clash",Filter="WAV RIFF/WAVE|*.wav|Todos os arquivos|*.*",Multiselect=true};
        if(dialog.ShowDialog(_window)!=true)return new{paths=Array.Empty<string>(),fileNames=Array.Empty<string>(),cancelled=true};
        // Duplicates are removed without regard to case, keeping the first occurrence, and at most
        // 24 files are kept. Picking 30 distinct files returns the first 24 in the order the
        // dialog lists them.
        var paths=dialog.FileNames.Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToArray();
        // Each kept file is validated, and the first invalid one throws, so the playlist is
        // returned whole or not at all.
        foreach(var path in paths)ValidateOrbitWave(path);
        return new{paths,fileNames=paths.Select(Path.GetFileName).ToArray(),cancelled=false};
    }

    /// <summary>
    /// Checks that the file exists and the 25 MB limit (26,214,400 bytes), then reads the 12-byte
    /// header. Bytes 0-3 must read RIFF and bytes 8-11 must read WAVE, while bytes 4-7 are not
    /// checked. Only the header is inspected, so any RIFF/WAVE file passes whatever its audio
    /// format.
    /// </summary>
    private static void ValidateOrbitWave(string path)
    {
        var info=new FileInfo(path);
        if(!info.Exists)throw new FileNotFoundException("Música não encontrada.",path);
        if(info.Length>25L*1024*1024)throw new InvalidOperationException($"A música '{info.Name}' deve ter no máximo 25 MB.");
        using var stream=File.OpenRead(path);
        var header=new byte[12];
        // A single Read must return all 12 bytes, so a file shorter than 12 bytes fails here.
        if(stream.Read(header,0,header.Length)!=12||System.Text.Encoding.ASCII.GetString(header,0,4)!="RIFF"||System.Text.Encoding.ASCII.GetString(header,8,4)!="WAVE")
            throw new InvalidOperationException($"'{info.Name}' não é um WAV RIFF/WAVE válido.");
    }

    // --- Atualização automática da skin/veículo reconstruídos localmente ---
    private async Task MonitorSkinDlcAsync()
    {
        // The method returns at once after disposal. Interlocked.Exchange sets the busy flag to 1
        // and reads its old value in one step, so a call made while a run is active sees 1 and
        // leaves without waiting.
        if(Volatile.Read(ref _disposed)!=0||Interlocked.Exchange(ref _skinDlcMonitorBusy,1)!=0)return;
        try
        {
            var gtaPath=await ResolveGtaPathAsync();
            // Rebuilding is skipped for an invalid GTA path or while the game process is detected.
            // The finally block still clears the busy flag on this early return.
            if(!ModManager.ValidateGtaPath(gtaPath)||GameProcessDetector.IsRunning())return;
            // Skins are checked only when premium skins are enabled and rebuilt only when the
            // status is not up to date. After a rebuild, the skins are synced to the game.
            if(_services.HasPremiumSkins&&!(await _services.Skins.GetDlcStatusAsync(gtaPath)).UpToDate)
            {
                await _services.Skins.EnsureDlcInstalledAsync(gtaPath);
                await SyncSkinsToGtaAsync();
            }
            // Vehicles get the same check and rebuild, with no sync call afterward.
            if(_services.HasPremiumVehicles&&!(await _services.Vehicles.GetDlcStatusAsync(gtaPath)).UpToDate)
                await _services.Vehicles.EnsureDlcInstalledAsync(gtaPath);
        }
        catch(Exception ex)
        {
            // Any failure is logged and swallowed, so this background run does not raise an
            // exception to its caller. Because the flag is cleared, the next call tries again.
            GarriBex.Infrastructure.Logging.AppLogger.Error("Skins","Monitor automático do garribexskins não conseguiu reconstruir o DLC.",ex);
        }
        finally
        {
            // The flag is cleared in finally, so every exit path, including early returns and
            // exceptions, allows the next run.
            Volatile.Write(ref _skinDlcMonitorBusy,0);
        }
    }
}
