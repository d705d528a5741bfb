/*
 * Connects the desktop web UI to the GTA V mod, the local database and the cloud for skins, mod
 * installation, score, language, live settings, overlay and shutdown. Most handlers follow the
 * same order: they get the GTA folder from the stored "gta_path" setting or from auto-detection,
 * validate it, and save any change locally before pushing to the game or the cloud. Game commands
 * go through the bridge as GameActionMessage objects with a 5 or 8 second timeout. When the bridge
 * is disconnected, several methods instead write mod files, but only if GameProcessDetector
 * reports that the game is not running. Shared settings such as "ramp_settings" are loaded,
 * changed, normalized and saved again as JSON, and then a cloud push is queued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using GarriBex.Core.Configuration;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Live;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Skins;
using GarriBex.Desktop;
using GarriBex.Protocol;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Returns null when no valid GTA folder can be resolved, so callers can tell "nothing to
    /// rebuild" apart from a failed rebuild. When the rebuild throws, it returns a status built
    /// from what is on disk instead of propagating the exception.
    /// </summary>
    private async Task<SkinDlcStatus?> TryRebuildSkinDlcAsync()
    {
        var gtaPath = await ResolveGtaPathAsync();
        if (!ModManager.ValidateGtaPath(gtaPath)) return null;

        try
        {
            return await _services.Skins.RebuildDlcAsync(gtaPath);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Skins", "Falha reconstruindo garribexskins DLC.", ex);
            // The path was already validated above, so ValidGtaPath is true here. Installed
            // depends only on whether the dlc.rpf file exists, and Pending reflects whether the
            // game is running at this moment.
            return new SkinDlcStatus
            {
                ValidGtaPath = true,
                Installed = File.Exists(SkinManager.GetDlcPath(gtaPath)),
                Pending = GameProcessDetector.IsRunning(),
                DlcPath = SkinManager.GetDlcPath(gtaPath),
                Message = "Skin salva, mas o DLC não pôde ser reconstruído: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Builds the DLC status object for the UI and, when the game is closed, tries to bring an
    /// outdated DLC up to date as a side effect of being queried.
    /// </summary>
    private async Task<object> BuildSkinDlcStatusAsync()
    {
        var gtaPath = await ResolveGtaPathAsync();
        // The skins are listed before the path check because the invalid-path response still
        // reports how many skins are ready to be packed.
        var skins = await _services.Skins.ListAsync();

        if (!ModManager.ValidateGtaPath(gtaPath))
        {
            // Placeholder response for a missing GTA folder: revision 0 against builtRevision -1
            // keeps the two values different, and dlcListEntry still shows the entry the DLC
            // needs.
            return new
            {
                ok = false,
                installed = false,
                upToDate = false,
                pending = false,
                dlcPath = "",
                dlcListEntry = "<Item>dlcpacks:/garribexskins/</Item>",
                rawSkinCount = skins.Count(a => !string.IsNullOrWhiteSpace(a.Model) && a.Files.Count >= SkinManager.MinimumSkinFiles),
                revision = 0L,
                builtRevision = -1L,
                message = "Selecione o GTA para o GarriBex criar mods/update/x64/dlcpacks/garribexskins/dlc.rpf automaticamente."
            };
        }

        var status = await _services.Skins.GetDlcStatusAsync(gtaPath);
        // The rebuild is attempted only when the game is closed and the status is not up to date.
        // While the game is running, the stale status is returned as it is.
        if (!GameProcessDetector.IsRunning() && !status.UpToDate)
        {
            try
            {
                status = await _services.Skins.EnsureDlcInstalledAsync(gtaPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Skins", "Reconstrução automática do DLC falhou.", ex);
                // On failure the earlier status is kept, and only its message is replaced, so the
                // UI still receives the previous revision numbers.
                status.Message = "DLC precisa ser reconstruído: " + ex.Message;
            }
        }

        return new
        {
            ok = status.ValidGtaPath,
            installed = status.Installed,
            upToDate = status.UpToDate,
            pending = status.Pending,
            dlcPath = status.DlcPath,
            dlcListEntry = status.DlcListEntry,
            rawSkinCount = status.RawSkinCount,
            revision = status.Revision,
            builtRevision = status.BuiltRevision,
            message = status.Message
        };
    }

    /// <summary>
    /// Prefers the stored setting and falls back to auto-detection. A detected path is saved only
    /// if it passes validation. The returned string can be empty or invalid, so every caller must
    /// validate it again.
    /// </summary>
    private async Task<string> ResolveGtaPathAsync()
    {
        var gtaPath = await _services.Database.GetSettingAsync("gta_path") ?? "";
        if (ModManager.ValidateGtaPath(gtaPath)) return gtaPath;

        var detected = _services.ModManager.Detect();
        gtaPath = detected.GtaPath ?? "";
        if (ModManager.ValidateGtaPath(gtaPath))
            await _services.Database.SetSettingAsync("gta_path", gtaPath);

        return gtaPath;
    }

    /// <summary>
    /// Asks the connected game to switch the player model. The checks run in a set order:
    /// authorization, a non-blank model name, a valid GTA folder, an up-to-date skin DLC, and
    /// finally a live bridge connection. The first check that fails throws with a message for the
    /// user.
    /// </summary>
    private async Task<object> ApplySkinAsync(string? model)
    {
        EnsureAuthorized();
        // A null model becomes an empty string and surrounding spaces are trimmed, so "  " is
        // rejected by the next check.
        model = (model ?? "").Trim();
        if (string.IsNullOrWhiteSpace(model)) throw new InvalidOperationException("Registre o model name antes de testar a skin.");
        var gtaPath = await ResolveGtaPathAsync();
        if (!ModManager.ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Selecione uma pasta GTA válida antes de testar a skin.");
        if ((await _services.Skins.GetDlcStatusAsync(gtaPath)).UpToDate == false)
            throw new InvalidOperationException("O garribexskins está pendente/desatualizado. Feche o GTA e use Reconstruir DLC antes de testar a skin.");
        if (!_services.Bridge.IsConnected) throw new InvalidOperationException("Abra o GTA V Story Mode e aguarde o indicador GTA conectado.");

        // A durationMs of 0 is sent with the model name. An unsuccessful result becomes an
        // exception that carries the game's error text when one is provided.
        var result = await _services.Bridge.SendActionAsync(new GameActionMessage
        {
            Action = "player.model.set",
            Params = new Dictionary<string, object?>
            {
                ["model"] = model,
                ["durationMs"] = 0
            }
        }, TimeSpan.FromSeconds(8));
        if (!result.Success) throw new InvalidOperationException(result.Error ?? "O GTA não confirmou a troca de skin.");
        return new { ok = true, message = "Comando de skin enviado ao GTA." };
    }

    /// <summary>
    /// Pushes the skin registry to the game, or to the mod files when the game is closed. If
    /// neither the bridge is connected nor the game is closed, nothing is written.
    /// </summary>
    private async Task SyncSkinsToGtaAsync()
    {
        // Without the premium skins entitlement, a connected game receives a registry with count
        // 0, which clears the list. A failed clear is only logged.
        if (!_services.HasPremiumSkins)
        {
            if (_services.Bridge.IsConnected)
            {
                var cleared = await _services.Bridge.SendActionAsync(new GameActionMessage
                {
                    Action = "skins.registry",
                    Params = new Dictionary<string, object?> { ["count"] = 0 }
                }, TimeSpan.FromSeconds(8));
                if (!cleared.Success)
                    AppLogger.Info("Skins", "GTA não confirmou limpeza do registro Premium: " + (cleared.Error ?? "erro desconhecido"));
            }
            return;
        }

        // Keeps skins with a non-blank model and caps the list at ModManager.MaxSkins, in the
        // order ListAsync returns them.
        var enabled = (await _services.Skins.ListAsync())
            .Where(x => !string.IsNullOrWhiteSpace(x.Model))
            .Take(ModManager.MaxSkins)
            .ToArray();

        if (_services.Bridge.IsConnected)
        {
            // Parameters use flat indexed keys. For example, two skins produce count=2, skin0Name,
            // skin0Model, skin1Name and skin1Model.
            var parameters = new Dictionary<string, object?>
            {
                ["count"] = enabled.Length
            };
            for (var i = 0; i < enabled.Length; i++)
            {
                parameters[$"skin{i}Name"] = enabled[i].Name;
                parameters[$"skin{i}Model"] = enabled[i].Model;
            }

            var result = await _services.Bridge.SendActionAsync(new GameActionMessage
            {
                Action = "skins.registry",
                Params = parameters
            }, TimeSpan.FromSeconds(8));
            if (!result.Success)
                AppLogger.Info("Skins", "GTA não confirmou atualização dinâmica do registro: " + (result.Error ?? "erro desconhecido"));
            return;
        }

        // Jogo fechado: o registro é gravado nos arquivos do mod.
        if (!GameProcessDetector.IsRunning())
            await _services.ModManager.SyncSkinRegistryAsync(await LoadRampSettingsAsync());
    }

    /// <summary>
    /// Envia o estado de entitlements ao GTA conectado.
    /// </summary>
    private async Task SyncEntitlementsToGtaAsync()
    {
        // Entitlements can only reach a connected game, so nothing happens when the bridge is
        // disconnected.
        if (!_services.Bridge.IsConnected) return;
        // The remaining lease is floored to whole seconds and clamped to 5–1200. For example, 3.7
        // s becomes 3 and is raised to 5, a one-hour lease is cut to 1200, and an expired or
        // negative lease becomes 5.
        var leaseSeconds = (int)Math.Floor(_services.Auth.AuthorizationLeaseRemaining.TotalSeconds);
        var boundedLease = Math.Max(5, Math.Min(1200, leaseSeconds));
        // "authorized" requires both a valid lease and the "gta_mod" feature. "plan" uses the
        // license plan first, then the user plan, and "standard" when there is no session.
        var parameters = new Dictionary<string, object?>
        {
            ["premiumModes"] = _services.HasPremiumModes,
            ["authorized"] = _services.Auth.AuthorizationLeaseValid && _services.Auth.HasFeature("gta_mod"),
            ["koth"] = _services.Auth.HasFeature("koth"),
            ["policyVersion"] = 2,
            ["gameplay"] = _services.HasGameplay,
            ["premiumActions"] = _services.HasPremiumActions,
            ["leaseSeconds"] = boundedLease,
            ["premiumSkins"] = _services.HasPremiumSkins,
            ["plan"] = _services.Auth.Session?.License.Plan ?? _services.Auth.Session?.User.Plan ?? "standard",
            ["premiumVehicles"] = _services.HasPremiumVehicles,
        };
        var result = await _services.Bridge.SendActionAsync(new GameActionMessage
        {
            Action = "license.entitlements",
            Params = parameters
        }, TimeSpan.FromSeconds(8));
        if (!result.Success)
            AppLogger.Info("License", "GTA não confirmou entitlements: " + (result.Error ?? "erro desconhecido"));
    }

    /// <summary>
    /// A cancelled dialog returns the current mod state unchanged. An invalid folder throws, and
    /// nothing is saved.
    /// </summary>
    private async Task<object> SelectGtaPathAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Selecione a pasta raiz do GTA V" };
        if (dialog.ShowDialog(_window) != true) return await BuildModStateAsync();

        if (!ModManager.ValidateGtaPath(dialog.FolderName))
            throw new InvalidOperationException("A pasta selecionada não contém uma instalação válida do GTA V.");

        // The chosen folder is saved before any skin work, so the selection sticks even if
        // preparing the DLC fails later.
        await _services.Database.SetSettingAsync("gta_path", dialog.FolderName);
        if (_services.HasPremiumSkins)
        {
            // The dlcpacks/garribexskins folder is created even while the game is running. Only
            // the DLC build waits for the game to be closed, and build errors are logged without
            // failing the selection.
            var skinFolder = Path.Combine(dialog.FolderName, "mods", "update", "x64", "dlcpacks", "garribexskins");
            Directory.CreateDirectory(skinFolder);

            if (!GameProcessDetector.IsRunning())
            {
                try { await _services.Skins.EnsureDlcInstalledAsync(dialog.FolderName); }
                catch (Exception ex) { AppLogger.Error("Skins", "Falha preparando garribexskins após selecionar o GTA.", ex); }
            }
        }

        return await BuildModStateAsync();
    }

    /// <summary>
    /// Performs "install", "repair" or "uninstall" on the mod. It resolves the path the same way as
    /// ResolveGtaPathAsync, but throws when no valid installation can be found.
    /// </summary>
    private async Task<object> ChangeModAsync(string operation)
    {
        EnsureAuthorized();
        var gtaPath = await _services.Database.GetSettingAsync("gta_path") ?? "";
        if (!ModManager.ValidateGtaPath(gtaPath))
        {
            var detected = _services.ModManager.Detect();
            gtaPath = detected.GtaPath ?? "";
            if (ModManager.ValidateGtaPath(gtaPath))
                await _services.Database.SetSettingAsync("gta_path", gtaPath);
        }

        if (!ModManager.ValidateGtaPath(gtaPath))
            throw new InvalidOperationException("Não foi possível detectar automaticamente a instalação do GTA V. Abra o jogo pelo menos uma vez e tente novamente.");

        // Install and repair receive the current ramp settings, so the mod is written with the
        // stored configuration. Any other operation string throws before the mod files are
        // touched.
        var status = operation switch
        {
            "install" => await _services.ModManager.InstallAsync(gtaPath, await LoadRampSettingsAsync()),
            "repair" => await _services.ModManager.RepairAsync(gtaPath, await LoadRampSettingsAsync()),
            "uninstall" => await _services.ModManager.UninstallAsync(gtaPath),
            _ => throw new InvalidOperationException("Operação de mod inválida.")
        };

        // Após instalar ou reparar o mod, o DLC de skins também é instalado.
        SkinDlcStatus? skinStatus = null;
        // The skin DLC is installed only after install or repair, and only when the mod reports
        // that it is installed. This call has no try block, so a DLC failure reaches the caller
        // after the mod operation has already finished.
        if (operation is "install" or "repair" && status.GarriBexInstalled)
            skinStatus = await _services.Skins.EnsureDlcInstalledAsync(gtaPath);
        // When both steps ran, the two messages are joined with " · ". skinStatus stays null for
        // uninstall.
        return new
        {
            message = skinStatus is null ? status.Message : status.Message + " · " + skinStatus.Message,
            modStatus = BuildModDto(status, gtaPath),
            skinStatus
        };
    }

    /// <summary>
    /// Opens the resolved GTA folder in the system file browser. Both the open and the returned ok
    /// flag depend only on the directory existing, not on GTA validation.
    /// </summary>
    private async Task<object> OpenGtaFolderAsync()
    {
        var gtaPath = await _services.Database.GetSettingAsync("gta_path") ?? "";
        if (!ModManager.ValidateGtaPath(gtaPath))
        {
            var detected = _services.ModManager.Detect();
            gtaPath = detected.GtaPath ?? "";
            if (ModManager.ValidateGtaPath(gtaPath))
                await _services.Database.SetSettingAsync("gta_path", gtaPath);
        }

        if (Directory.Exists(gtaPath)) _services.ModManager.OpenFolder(gtaPath);
        return new { ok = Directory.Exists(gtaPath), path = gtaPath };
    }

    /// <summary>
    /// Sends one fixed test action per kind through ActionMapper, the same mapping that rule
    /// actions use. An unknown kind, or a mapping that returns null, throws.
    /// </summary>
    private async Task<object> SendModTestAsync(string? kind)
    {
        var request = kind switch
        {
            "ipc"     => new RuleActionDefinition { Action = "system.ping" },
            "ramp"    => new RuleActionDefinition { Action = "ramp.rebuild" },
            "vehicle" => new RuleActionDefinition { Action = "vehicle.spawn", Item = "panto", Quantity = 1, Zone = "center", Value = 18 },
            "respawn" => new RuleActionDefinition { Action = "player.respawnStart" },
            _         => throw new InvalidOperationException("Teste inválido.")
        };
        var message = ActionMapper.ToGameMessage(request) ?? throw new InvalidOperationException("Ação inválida.");
        // The source fields mark the message as a Studio test and copy the kind into SourceGift.
        // This lets the game tell it apart from a real live event.
        message.SourceUser = "studio"; message.SourceNickname = "GarriBex Studio"; message.SourceEvent = "StudioTest"; message.SourceGift = kind; message.SourceAmount = 1;
        // The bridge result is returned as success and error fields instead of being thrown, so a
        // failed test does not surface as an exception.
        var r = await _services.Bridge.SendActionAsync(message, TimeSpan.FromSeconds(8));
        return new { success = r.Success, error = r.Error };
    }

    /// <summary>
    /// Changes the game scoreboard first. Only after the game accepts does it apply the same change
    /// to the locally stored ramp settings, so a refusal leaves local data untouched.
    /// </summary>
    private async Task<object> SendScoreActionAsync(JsonElement payload)
    {
        EnsureAuthorized();
        if (!_services.Bridge.IsConnected)
            throw new InvalidOperationException("GTA / Game Bridge não está conectado.");
        var operation = GetString(payload, "operation").Trim();
        var action = operation switch
        {
            "adjust" => "score.adjust",
            "set" => "score.set",
            "target" => "score.target",
            "reset" => "score.reset",
            "resetAll" => "score.resetAll",
            _ => throw new InvalidOperationException("Operação de placar inválida.")
        };

        // Only "adjust", "set" and "target" carry parameters. "reset" and "resetAll" are sent with
        // an empty dictionary.
        var parameters = new Dictionary<string, object?>();
        if (operation == "adjust")
        {
            parameters["winsDelta"] = GetInt(payload, "winsDelta", 0);
            parameters["lossesDelta"] = GetInt(payload, "lossesDelta", 0);
            parameters["targetDelta"] = GetInt(payload, "targetDelta", 0);
        }
        else if (operation == "set")
        {
            // For "set", each field is sent only if it is present in the payload, so omitted
            // values stay unchanged in the game.
            if (payload.TryGetProperty("wins", out _)) parameters["wins"] = GetInt(payload, "wins", 0);
            if (payload.TryGetProperty("losses", out _)) parameters["losses"] = GetInt(payload, "losses", 0);
            if (payload.TryGetProperty("target", out _)) parameters["target"] = GetInt(payload, "target", 10);
        }
        else if (operation == "target")
        {
            parameters["target"] = GetInt(payload, "target", 10);
        }

        var result = await _services.Bridge.SendActionAsync(new GameActionMessage
        {
            Action = action,
            Params = parameters,
            SourceUser = "studio",
            SourceNickname = "GarriBex Studio",
            SourceEvent = "StudioScore"
        }, TimeSpan.FromSeconds(5));
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? "O GTA recusou a alteração do placar.");

        // The local copy mirrors the command. For example, "adjust" with winsDelta 2 on Wins 3
        // gives 5, "reset" zeroes wins and losses, and "resetAll" also puts the target back to 10.
        var config = await LoadRampSettingsAsync();
        if (operation == "adjust")
        {
            config.Wins += GetInt(payload, "winsDelta", 0);
            config.Losses += GetInt(payload, "lossesDelta", 0);
            config.WinTarget += GetInt(payload, "targetDelta", 0);
        }
        else if (operation == "set")
        {
            if (payload.TryGetProperty("wins", out _)) config.Wins = GetInt(payload, "wins", config.Wins);
            if (payload.TryGetProperty("losses", out _)) config.Losses = GetInt(payload, "losses", config.Losses);
            if (payload.TryGetProperty("target", out _)) config.WinTarget = GetInt(payload, "target", config.WinTarget);
        }
        else if (operation == "target")
        {
            config.WinTarget = GetInt(payload, "target", 10);
        }
        else if (operation == "reset")
        {
            config.Wins = 0;
            config.Losses = 0;
        }
        else if (operation == "resetAll")
        {
            config.Wins = 0;
            config.Losses = 0;
            config.WinTarget = 10;
        }

        // Normalize runs after the mirrored change and before saving, so the values can change
        // again. A cloud push is then queued, there is a 100 ms wait, and the fresh status is
        // returned.
        config.Normalize();
        await _services.Database.SetSettingAsync("ramp_settings", JsonSerializer.Serialize(config, _json));
        await _services.CloudSync.QueuePushAsync();
        await Task.Delay(100);
        return await BuildStatusAsync();
    }

    /// <summary>
    /// Rules and overlay widgets are reloaded only after a successful pull. A null widget list is
    /// replaced with an empty one.
    /// </summary>
    private async Task<object> PullCloudAsync()
    {
        var ok = await _services.CloudSync.PullAsync();
        if (ok)
        {
            await _services.Runtime.ReloadRulesAsync();
            _services.Overlay.SetWidgets(await _services.Database.GetOverlayWidgetsAsync() ?? new());
        }
        return new { ok, status = _services.CloudSync.Status };
    }

    private async Task<object> SaveTikTokAsync(string? username)
    {
        // Trims the name and removes every leading "@", so " @@name " is stored as "name". The
        // local save happens first, and the cloud result only changes the message.
        username = (username ?? "").Trim().TrimStart('@');
        await _services.Database.SetSettingAsync("tiktok_username", username);
        // Sincroniza com a cloud pra estar disponível em qualquer dispositivo.
        var ok = await _services.Cloud.SaveStreamerProfileAsync(username);
        await _services.CloudSync.QueuePushAsync();
        return new { ok, message = ok ? "@TikTok atualizado." : "Salvo localmente; nuvem indisponível." };
    }

    /// <summary>
    /// Salva TikTok e estimativa de receita na mesma operação. A persistência
    /// local acontece antes da sincronização com a nuvem.
    /// </summary>
    private async Task<object> SaveLiveSettingsAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // The username goes through TikTokConnectionPolicy, and a blank result is rejected before
        // anything is saved.
        var username = TikTokConnectionPolicy.NormalizeUsername(GetString(payload, "username"));
        if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("Informe o @TikTok usado na LIVE.");

        // The coin-to-BRL estimate is clamped to 0–100. For example, 150 is saved as 100 and -2 is
        // saved as 0.
        var rate = GetDouble(payload, "giftBrlPerCoinEstimate", 0);
        rate = Math.Clamp(rate, 0, 100);

        await _services.Database.SetSettingAsync("tiktok_username", username);
        // The "R" format with the invariant culture stores the double so that it reads back the
        // same whatever the system locale. The cached field and the overlay rate are then updated
        // before the cloud call.
        await _services.Database.SetSettingAsync("gift_brl_per_coin_estimate", rate.ToString("R", CultureInfo.InvariantCulture));
        _giftBrlRateCache = rate;
        _services.Overlay.SetGiftBrlRate(rate);

        // The cloud save gets 3 s. Local settings and the overlay rate are already updated, so ok
        // stays true even if the cloud call fails or times out.
        using var cloudTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var cloudOk = false;
        try { cloudOk = await _services.Cloud.SaveStreamerProfileAsync(username, rate, cloudTimeout.Token); }
        catch (OperationCanceledException) when (cloudTimeout.IsCancellationRequested) { }
        await _services.CloudSync.QueuePushAsync();
        return new
        {
            ok = true,
            cloudOk,
            username,
            giftBrlRate = rate,
            message = cloudOk ? "Configuração da LIVE salva e sincronizada." : "Configuração salva no Studio; sincronização cloud pendente."
        };
    }

    /// <summary>
    /// Abre o overlay local.
    /// </summary>
    private async Task<object> OpenOverlayAsync(string? requestedUrl)
    {
        // The local overlay server must be ready before any URL is opened. Otherwise the stored
        // start error is thrown.
        if (!await _services.Overlay.EnsureReadyAsync())
            throw new InvalidOperationException(_services.Overlay.StartError ?? "Não foi possível iniciar o servidor local de overlays.");
        // Apenas endereços do próprio loopback são aceitos.
        var url = requestedUrl;
        // A blank or non-absolute URL, or one whose host is not loopback, is replaced by the
        // overlay's own URL.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IPAddressIsLoopback(uri.Host))
            url = _services.Overlay.Url;
        OpenUrl(url);
        return new { ok = true, url, running = _services.Overlay.IsRunning, opened = true };
    }

    /// <summary>
    /// Compares the host text against three fixed literals and does not parse an IP address.
    /// </summary>
    private static bool IPAddressIsLoopback(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// The forced-shutdown watchdog starts first. After that, the live disconnect and the bridge
    /// pause each get 1500 ms through WaitAsync. A timeout throws, the exception is logged, and the
    /// next step still runs.
    /// </summary>
    private async Task<object> CloseSafelyAsync()
    {
        App.BeginForcedShutdownWatchdog();
        try
        {
            if (_services.Live.IsConnected)
                await _services.Runtime.DisconnectLiveAsync().WaitAsync(TimeSpan.FromMilliseconds(1500));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Shutdown", "LIVE não encerrou dentro do limite; o processo será finalizado mesmo assim.", ex);
        }

        try
        {
            if (_services.Bridge.IsListening || _services.Bridge.IsConnected)
                await _services.Bridge.PauseAsync().WaitAsync(TimeSpan.FromMilliseconds(1500));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Shutdown", "Bridge não pausou dentro do limite; o processo será finalizado mesmo assim.", ex);
        }

        // The window is closed through its dispatcher after both steps, whatever their result.
        await _window.Dispatcher.BeginInvoke(_window.Close);
        return new { ok = true };
    }

    // ------------------------------------------------------------------ Idioma

    /// <summary>
    /// Persiste o idioma de interface escolhido pelo usuário e tenta propagá-lo
    /// para o GTA local imediatamente (best-effort):
    /// <list type="bullet">
    ///   <item>grava a chave `ui_language`;</item>
    ///   <item>normaliza e grava o RampSettings (campo UiLanguage);</item>
    ///   <item>envia ação `system.language` para o GameBridge quando o mod GTA está
    ///         conectado;</item>
    ///   <item>com o jogo fechado, grava a configuração de runtime do mod.</item>
    /// </list>
    /// </summary>
    private async Task<object> SaveLanguageAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // A null value becomes "en". The value is trimmed and lowercased, and anything outside en,
        // pt, es and fr falls back to "en". For example, "PT " becomes "pt" and "de" becomes "en".
        var language = (GetString(payload, "language") ?? "en").Trim().ToLowerInvariant();
        if (language != "en" && language != "pt" && language != "es" && language != "fr")
            language = "en";

        // 1) chave legada
        await _services.Database.SetSettingAsync("ui_language", language);

        // 2) RampSettings com campo UiLanguage normalizado
        var ramp = await LoadRampSettingsAsync();
        // Normalize runs after UiLanguage is set, and the same normalized object is later written
        // to the mod's runtime config when the game is closed.
        ramp.UiLanguage = language;
        ramp.Normalize();
        await _services.Database.SetSettingAsync("ramp_settings", JsonSerializer.Serialize(ramp, _json));
        await _services.CloudSync.QueuePushAsync();

        // 3) tenta aplicar ao vivo no GTA se o bridge estiver conectado
        var appliedToGta = false;
        if (_services.Bridge.IsConnected)
        {
            try
            {
                var r = await _services.Bridge.SendActionAsync(new GameActionMessage
                {
                    Action = "system.language",
                    Params = new Dictionary<string, object?> { ["language"] = language }
                }, TimeSpan.FromSeconds(5));
                // appliedToGta is true only when the connected game confirms the change.
                // Exceptions are swallowed, and the returned message is the same either way.
                appliedToGta = r.Success;
            }
            catch
            {
                // best-effort: falha não bloqueia o salvamento local
            }
        }
        else if (!GameProcessDetector.IsRunning())
        {
            // jogo fechado: grava a configuração de runtime com UiLanguage
            try { await _services.ModManager.WriteRuntimeConfigAsync(ramp); }
            catch { /* best-effort */ }
        }

        return new
        {
            language,
            appliedToGta,
            message = "Language saved across GarriBex Studio and GTA."
        };
    }

    private object SaveBridge(JsonElement payload)
    {
        // Only the three loopback spellings are accepted for the host. The port falls back to
        // 32145 as the default and must be in 1025–65535; for example, 80 is rejected.
        var host = GetString(payload, "host").Trim();
        var port = GetInt(payload, "port", 32145);
        // Restrição intencional: o bridge só aceita conexões de localhost, então
        // sobrescrever o host para algo diferente tornaria o bridge inacessível.
        if (!string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) &&
            host != "127.0.0.1" && host != "::1")
            throw new InvalidOperationException("Por segurança, o Bridge aceita apenas localhost / 127.0.0.1 / ::1.");
        if (port is < 1025 or > 65535) throw new InvalidOperationException("Porta inválida. Use 1025–65535.");

        // The override is only saved here, so the running bridge keeps its current endpoint until
        // a restart.
        AppSettings.SaveBridgeOverride(host, port);
        return new { ok = true, message = "Bridge salvo. Reinicie o Studio para aplicar." };
    }

    // ---------------------------------------------------------------- Modos de jogo

    private async Task<GameModesSettings> LoadModesSettingsAsync()
    {
        // Missing, blank, null-producing or malformed JSON all fall back to default settings.
        // Normalize runs in every case.
        var json = await _services.Database.GetSettingAsync("game_modes_settings");
        GameModesSettings settings;
        try
        {
            settings = string.IsNullOrWhiteSpace(json)
                ? new GameModesSettings()
                : JsonSerializer.Deserialize<GameModesSettings>(json, _json) ?? new GameModesSettings();
        }
        catch
        {
            settings = new GameModesSettings();
        }
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Builds the modes state synchronously from the bridge status. Any active mode other than
    /// "koth" is reported as "none", and the catalog lists KOTH as the only option.
    /// </summary>
    private Task<object> BuildModesStateAsync()
    {
        var status = _services.Bridge.Status;
        return Task.FromResult<object>(new
        {
            activeMode = string.Equals(status.ActiveMode, "koth", StringComparison.OrdinalIgnoreCase) ? "koth" : "none",
            availability = "koth-only",
            catalog = new { },
            pendingSpawns = status.ModePendingSpawns,
            options = new[] { new { id = "koth", name = "KOTH", description = "Carro ou a pé · Pista ondulada ou rampa", premium = false, comingSoon = false, locked = false, art = "mode-art/koth-r83.png" } }
        });
    }
}
