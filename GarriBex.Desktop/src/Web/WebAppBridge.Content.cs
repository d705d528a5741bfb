/*
 * Serves web UI requests for automation rules, ramp settings and saved ramp profiles, simple game
 * commands and per-rule overlay styles. Most request methods call EnsureAuthorized first, read
 * state through _services.Database, change and save it, then reload the runtime rules or store
 * settings, and queue or await a cloud push. Each returns an anonymous object for the web side,
 * often with a fresh rule list from BuildRulesAsync. Rule order is kept in SortOrder values spaced
 * by 10. Ramp settings live as JSON under the "ramp_settings" key and can be pushed to the game as
 * a "ramp.liveTune" action with an 8 second timeout.
 */
using System.Text.Json;
using GarriBex.Core.Models;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge
{
    private async Task<object> DuplicateRuleAsync(string id)
    {
        EnsureAuthorized();
        var rules = await _services.Database.GetRulesAsync();
        var source = rules.FirstOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("Automação não encontrada.");
        // The JSON round trip with the same options builds new objects, so the clone and its
        // Actions can be changed without touching the stored source rule.
        var clone = JsonSerializer.Deserialize<EventRule>(JsonSerializer.Serialize(source, _json), _json) ?? throw new InvalidOperationException("Falha duplicando automação.");
        clone.Id = Guid.NewGuid().ToString("N");
        clone.Name = source.Name + " (cópia)";
        // Puts the copy after every existing rule: with a highest SortOrder of 30 the copy gets
        // 40.
        clone.SortOrder = rules.Count == 0 ? 0 : rules.Max(r => r.SortOrder) + 10;
        // Actions get fresh ids too, so the copy shares no action ids with the original.
        foreach (var action in clone.Actions)
            action.Id = Guid.NewGuid().ToString("N");
        // Checked before saving, so a copy refused by the plan is never stored; the new id makes
        // it count as a new trigger.
        await EnsureRuleEntitlementsAsync(clone);
        await _services.Database.SaveRuleAsync(clone);
        await _services.Runtime.ReloadRulesAsync();
        await _services.CloudSync.QueuePushAsync();
        return new { message = "Automação duplicada.", rules = await BuildRulesAsync() };
    }

    private async Task<object> MoveRuleAsync(string id, int delta)
    {
        EnsureAuthorized();
        // The case-insensitive id tiebreak gives rules with equal SortOrder a fixed order, so
        // swapping by index is repeatable.
        var rules = (await _services.Database.GetRulesAsync()).OrderBy(r => r.SortOrder).ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase).ToList();
        var index = rules.FindIndex(r => r.Id == id);
        // Math.Sign limits a move to one position whatever the size of delta; a delta of 0 swaps a
        // rule with itself and only renumbers.
        var target = index + Math.Sign(delta);
        // An unknown id or a move past either end returns the current list without saving
        // anything.
        if (index < 0 || target < 0 || target >= rules.Count)
            return new { rules = await BuildRulesAsync() };
        (rules[index], rules[target]) = (rules[target], rules[index]);
        // Every rule is renumbered and saved as 0, 10, 20 and so on; moving A down in A, B, C
        // gives B=0, A=10, C=20.
        for (var i = 0; i < rules.Count; i++)
        {
            rules[i].SortOrder = i * 10;
            await _services.Database.SaveRuleAsync(rules[i]);
        }
        await _services.Runtime.ReloadRulesAsync();
        await _services.CloudSync.QueuePushAsync();
        return new { rules = await BuildRulesAsync() };
    }

    private async Task<object> ReorderRulesAsync(JsonElement payload)
    {
        EnsureAuthorized();
        if (!payload.TryGetProperty("ids", out var idsElement) || idsElement.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Ordem de automações inválida.");
        // Keeps only non-blank string entries and drops case-insensitive duplicates, keeping the
        // first occurrence's position.
        var requested = idsElement.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString() ?? "")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var stored = await _services.Database.GetRulesAsync();
        // The request must name exactly the stored set: same count and every stored id present. If
        // a rule was added or removed meanwhile, the counts or ids differ and nothing is saved.
        if (requested.Count != stored.Count || stored.Any(r => !requested.Contains(r.Id, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidOperationException("A lista mudou durante a ordenação. Atualize e tente novamente.");

        var byId = stored.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
        // The position in the requested list becomes the SortOrder, so the third id gets 20.
        for (var i = 0; i < requested.Count; i++)
        {
            var rule = byId[requested[i]];
            rule.SortOrder = i * 10;
            await _services.Database.SaveRuleAsync(rule);
        }
        await _services.Runtime.ReloadRulesAsync();
        await _services.CloudSync.QueuePushAsync();
        return new { message = "Ordem das automações atualizada.", rules = await BuildRulesAsync() };
    }

    private async Task<object> TestRuleAsync(string id)
    {
        EnsureAuthorized();
        var rules = await _services.Database.GetRulesAsync();
        var rule = rules.FirstOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("Automação não encontrada.");
        // The trigger limit is judged over the whole rule list, so a rule beyond the plan's
        // allowed triggers cannot be tested.
        if (!GarriBex.Core.Services.EntitlementPolicy.IsTriggerAllowed(rules, id, _services.RuleTriggerLimit))
            throw new UnauthorizedAccessException("Gatilho bloqueado pelo limite do plano.");
        // Finds the first premium action only when the account lacks premium actions; a null
        // Actions list yields null and passes.
        var premium = rule.Actions?.FirstOrDefault(a => GarriBex.Core.Services.EntitlementPolicy.IsPremiumAction(a.Action) && !_services.HasPremiumActions);
        if (premium is not null)
            throw new UnauthorizedAccessException($"A ação '{premium.Name}' exige GarriBex Premium ativo.");
        var gifts = await _services.Database.GetObservedGiftsAsync();
        // The synthetic event is built from the rule and the observed gift catalogue, then handed
        // to the runtime's simulation.
        await _services.Runtime.SimulateAsync(BuildTestEvent(rule, gifts));
        return new { message = "Teste enviado ao runtime." };
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the candidate rule breaks the plan: a premium action
    /// without premium access, an existing trigger outside the allowed set, or a new rule that
    /// would exceed the trigger limit.
    /// </summary>
    private async Task EnsureRuleEntitlementsAsync(EventRule candidate)
    {
        var premium = candidate.Actions?.FirstOrDefault(a => GarriBex.Core.Services.EntitlementPolicy.IsPremiumAction(a.Action) && !_services.HasPremiumActions);
        if (premium is not null)
            throw new UnauthorizedAccessException($"A ação '{premium.Name}' é Premium. Atualize o plano da conta e entre novamente no Studio.");
        var limit = _services.RuleTriggerLimit;
        // int.MaxValue marks an unlimited plan, so the database is not read.
        if (limit == int.MaxValue)
            return;
        var existing = await _services.Database.GetRulesAsync();
        var current = existing.FirstOrDefault(r => string.Equals(r.Id, candidate.Id, StringComparison.OrdinalIgnoreCase));
        // Editing a rule whose trigger is already blocked is refused, while its stored
        // configuration is left as it was.
        if (current is not null && !GarriBex.Core.Services.EntitlementPolicy.IsTriggerAllowed(existing, current.Id, limit))
            throw new UnauthorizedAccessException("Este gatilho está bloqueado pelo plano. As configurações foram preservadas.");
        // Counts the other rules not scoped to "orbit" or "syndicate", plus one for the candidate
        // whatever its own scope. With a limit of 3, two such rules give 3 and pass; three give 4
        // and fail.
        var configuredCount = existing
            .Where(r => !string.Equals(r.Id, candidate.Id, StringComparison.OrdinalIgnoreCase))
            .Where(r => !string.Equals(r.ModeScope, "orbit", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(r.ModeScope, "syndicate", StringComparison.OrdinalIgnoreCase))
            .Count() + 1;
        // The count limit applies only to new rules; an existing rule that passed the trigger
        // check may be saved.
        if (current is null && configuredCount > limit)
            throw new UnauthorizedAccessException($"O plano permite até {limit} gatilhos. Os existentes são preservados; apenas os primeiros {limit} podem executar.");
    }

    private static LiveEvent BuildTestEvent(EventRule rule, List<ObservedGift> gifts)
    {
        // The fake viewer is always a follower and is a subscriber only for Subscribe triggers.
        var user = new LiveUser { Id = "web-test", UniqueId = "teste", Nickname = "Viewer Teste", IsFollower = true, IsSubscriber = rule.Trigger == RuleTriggerType.Subscribe };
        // Likes use the rule's Threshold as the like count, Comment uses TriggerKey as the text,
        // panel and timer events carry the rule id in RawType, and CoinRange sends a gift worth
        // CoinMin but at least 1. Any other trigger becomes a gift of TriggerKey, priced from the
        // matching observed gift or else TriggerCoinValue, with Amount at least 1 (a Threshold of
        // 0 gives 1).
        return rule.Trigger switch
        {
            RuleTriggerType.Likes => new LiveEvent { Type = LiveEventType.Like, Likes = rule.Threshold, User = user },
            RuleTriggerType.Follow => new LiveEvent { Type = LiveEventType.Follow, User = user },
            RuleTriggerType.Join => new LiveEvent { Type = LiveEventType.Join, User = user },
            RuleTriggerType.Comment => new LiveEvent { Type = LiveEventType.Comment, Comment = rule.TriggerKey, User = user },
            RuleTriggerType.Subscribe => new LiveEvent { Type = LiveEventType.Subscribe, User = user },
            RuleTriggerType.Share => new LiveEvent { Type = LiveEventType.Share, User = user },
            RuleTriggerType.ControlPanelEvent => new LiveEvent { Type = LiveEventType.EmbeddedUiEvent, RawType = rule.Id, User = user },
            RuleTriggerType.Timer => new LiveEvent { Type = LiveEventType.Timer, RawType = rule.Id, User = user },
            RuleTriggerType.CoinRange => new LiveEvent { Type = LiveEventType.Gift, User = user, Gift = new LiveGift { Id = "test-coin", Name = "Presente teste", Coins = Math.Max(1, rule.CoinMin), Amount = 1, DeltaAmount = 1 } },
            _ => new LiveEvent
            {
                Type = LiveEventType.Gift,
                User = user,
                Gift = new LiveGift
                {
                    Id = rule.TriggerKey,
                    Name = string.IsNullOrWhiteSpace(rule.TriggerLabel) ? "Presente teste" : rule.TriggerLabel,
                    ImageUrl = rule.TriggerImageUrl,
                    Coins = gifts.FirstOrDefault(g => string.Equals(g.Id, rule.TriggerKey, StringComparison.OrdinalIgnoreCase))?.Coins ?? rule.TriggerCoinValue,
                    Amount = Math.Max(1, rule.Threshold),
                    DeltaAmount = Math.Max(1, rule.Threshold)
                }
            }
        };
    }

    /// <summary>
    /// Opens a file dialog owned by the main window and returns the chosen path and file name, or
    /// two empty strings when cancelled.
    /// </summary>
    private object PickAudioFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolha um áudio",
            Filter = "Áudio|*.mp3;*.wav;*.ogg;*.m4a|Todos os arquivos|*.*"
        };
        // ShowDialog returns a nullable bool; false and null are both treated as cancel.
        if (dialog.ShowDialog(_window) != true)
            return new { path = "", name = "" };
        return new { path = dialog.FileName, name = Path.GetFileName(dialog.FileName) };
    }

    private async Task<object> SaveRampAsync(JsonElement payload, bool applyLive)
    {
        EnsureAuthorized();
        // Accepts either a body wrapped as {"settings": …} or the settings object itself.
        var settingsElement = payload.TryGetProperty("settings", out var wrapped) ? wrapped : payload;
        var settings = JsonSerializer.Deserialize<RampSettings>(settingsElement, _json) ?? throw new InvalidOperationException("Configuração da rampa inválida.");
        // Without gameplay access, the stored settings and the incoming ones are passed to
        // GameplayPolicy.PreserveRestricted before normalising and saving.
        if (!_services.HasGameplay)
            GarriBex.Core.Services.GameplayPolicy.PreserveRestricted(await LoadRampSettingsAsync(), settings);
        settings.Normalize();
        // Saved before any live send, so a failed or timed-out live tune still leaves the settings
        // stored.
        await _services.Database.SetSettingAsync("ramp_settings", JsonSerializer.Serialize(settings, _json));
        await _services.CloudSync.QueuePushAsync();
        // Default toast used when no live send happens.
        var toast = new { sent = _services.Bridge.IsConnected, applied = false, message = "Salvo localmente." };
        if (applyLive && _services.Bridge.IsConnected)
        {
            var result = await _services.Bridge.SendActionAsync(new GarriBex.Protocol.GameActionMessage
            {
                Action = "ramp.liveTune",
                Params = BuildRampParams(settings)
            }, TimeSpan.FromSeconds(8));
            // On failure the bridge's error text is shown, or a generic message when it has none.
            toast = new { sent = true, applied = result.Success, message = result.Success ? "Aplicado em tempo real no GTA." : result.Error ?? "Falha aplicando no GTA." };
        }
        return new { message = applyLive ? "Rampa salva e sincronizada." : "Rampa salva.", settings, toast };
    }

    private async Task<object> SaveRampProfileAsync(JsonElement payload)
    {
        EnsureAuthorized();
        var profiles = await LoadRampProfilesAsync();
        var name = GetString(payload, "name").Trim();
        if (string.IsNullOrWhiteSpace(name)) name = "Minha rampa";
        var id = GetString(payload, "id");
        // A default JsonElement has ValueKind Undefined, so a missing "settings" property falls
        // back to the currently stored ramp settings.
        var settingsElement = payload.TryGetProperty("settings", out var wrapped) ? wrapped : default;
        var settings = settingsElement.ValueKind == JsonValueKind.Undefined
            ? await LoadRampSettingsAsync()
            : JsonSerializer.Deserialize<RampSettings>(settingsElement, _json) ?? new RampSettings();
        settings.Normalize();
        // An id that matches no profile, including an empty one, creates a new profile with a
        // fresh id instead of failing.
        var existing = profiles.FirstOrDefault(p => p.Id == id);
        if (existing is null)
        {
            existing = new RampProfile { Id = Guid.NewGuid().ToString("N"), Name = name, Settings = settings, UpdatedAt = DateTimeOffset.UtcNow };
            profiles.Add(existing);
        }
        else
        {
            existing.Name = name;
            existing.Settings = settings;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await SaveRampProfilesAsync(profiles);
        // Saving a profile also makes its settings the active ramp settings.
        await _services.Database.SetSettingAsync("ramp_settings", JsonSerializer.Serialize(settings, _json));
        // Awaits a real push rather than queueing one, so the reply can say whether the cloud
        // confirmed it.
        var cloudConfirmed = await _services.CloudSync.PushAsync();
        return new
        {
            message = cloudConfirmed
                ? "Mapa salvo na conta e confirmado na nuvem."
                : "Mapa salvo localmente; a nuvem não confirmou o envio. Use Sincronizar quando a conexão voltar.",
            cloudConfirmed,
            cloudStatus = _services.CloudSync.Status,
            profiles,
            selectedId = existing.Id,
            settings
        };
    }

    private async Task<object> ApplyRampProfileAsync(string id)
    {
        EnsureAuthorized();
        var profiles = await LoadRampProfilesAsync();
        var profile = profiles.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Profile não encontrado.");
        // Normalised before storing, so settings loaded from an older profile are brought into
        // range first.
        profile.Settings.Normalize();
        await _services.Database.SetSettingAsync("ramp_settings", JsonSerializer.Serialize(profile.Settings, _json));
        await _services.CloudSync.QueuePushAsync();
        object? toast = null;
        if (_services.Bridge.IsConnected)
        {
            var result = await _services.Bridge.SendActionAsync(new GarriBex.Protocol.GameActionMessage
            {
                Action = "ramp.liveTune",
                Params = BuildRampParams(profile.Settings)
            }, TimeSpan.FromSeconds(8));
            // The toast stays null when the bridge is not connected; the settings are still stored
            // and queued for push.
            toast = new { result.Success, result.Error };
        }
        return new { message = "Profile aplicado.", settings = profile.Settings, profiles, toast };
    }

    private async Task<object> DeleteRampProfileAsync(string id)
    {
        EnsureAuthorized();
        var profiles = await LoadRampProfilesAsync();
        // An unknown id removes nothing, but the list is still saved and pushed.
        profiles.RemoveAll(p => p.Id == id);
        await SaveRampProfilesAsync(profiles);
        var cloudConfirmed = await _services.CloudSync.PushAsync();
        return new
        {
            message = cloudConfirmed
                ? "Mapa removido localmente e na nuvem."
                : "Mapa removido localmente; a nuvem não confirmou a exclusão ainda.",
            cloudConfirmed,
            cloudStatus = _services.CloudSync.Status,
            profiles
        };
    }

    private async Task<object> SendSimpleActionAsync(string name)
    {
        EnsureAuthorized();
        // Only these six names are accepted; anything else throws before any message is sent.
        var action = name switch
        {
            "start" => new RuleActionDefinition { Action = "game.start" },
            "reset" => new RuleActionDefinition { Action = "game.reset" },
            "pause" => new RuleActionDefinition { Action = "game.pause" },
            "clear" => new RuleActionDefinition { Action = "game.clear" },
            "respawn" => new RuleActionDefinition { Action = "player.respawnStart" },
            "rebuild" => new RuleActionDefinition { Action = "ramp.rebuild" },
            _ => throw new InvalidOperationException("Comando da rampa desconhecido.")
        };
        var message = GarriBex.Core.Services.ActionMapper.ToGameMessage(action) ?? throw new InvalidOperationException("Ação não pôde ser convertida.");
        // Sent without checking IsConnected; the bridge's Success and Error are returned as they
        // come.
        var result = await _services.Bridge.SendActionAsync(message, TimeSpan.FromSeconds(8));
        return new { result.Success, result.Error };
    }

    private async Task<object> SaveOverlayRuleStyleAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Accepts either {"rule": …} or the rule object itself.
        var ruleElement = payload.TryGetProperty("rule", out var wrapped) ? wrapped : payload;
        var incoming = JsonSerializer.Deserialize<EventRule>(ruleElement, _json) ?? throw new InvalidOperationException("Overlay de evento inválido.");
        if (string.IsNullOrWhiteSpace(incoming.Id)) throw new InvalidOperationException("Evento sem identificador.");
        var stored = await _services.Database.GetRulesAsync();
        var rule = stored.FirstOrDefault(x => x.Id == incoming.Id) ?? throw new InvalidOperationException("Evento não encontrado.");
        // Only what PatchOverlayVisual copies from the incoming rule changes; every other field of
        // the stored rule is saved as loaded.
        PatchOverlayVisual(rule, incoming);
        await _services.Database.SaveRuleAsync(rule);
        await _services.Runtime.ReloadRulesAsync();
        // The push is started only when the account has the cloud_sync feature and is not awaited.
        if (_services.Auth.HasFeature("cloud_sync"))
            _services.CloudSync.QueueLatestPushAsync();
        return new
        {
            message = "Visual do evento salvo automaticamente sem alterar o gatilho ou a ação.",
            applied = true,
            sent = false,
            rules = await BuildRulesAsync()
        };
    }

    private async Task<object> SaveOverlayRuleStylesAsync(JsonElement payload)
    {
        EnsureAuthorized();
        var incoming = payload.TryGetProperty("rules", out var rulesElement)
            ? JsonSerializer.Deserialize<List<EventRule>>(rulesElement, _json) ?? []
            : [];
        // An empty or missing list returns at once without reading or saving rules.
        if (incoming.Count == 0)
        {
            return new { message = "Nenhum evento ativo para atualizar.", applied = true, sent = false, rules = await BuildRulesAsync() };
        }
        var stored = await _services.Database.GetRulesAsync();
        var changed = 0;
        foreach (var visual in incoming)
        {
            // Entries without an id or with no stored match are skipped, so changed counts only
            // the rules actually saved.
            if (string.IsNullOrWhiteSpace(visual.Id)) continue;
            var rule = stored.FirstOrDefault(x => x.Id == visual.Id);
            if (rule is null) continue;
            PatchOverlayVisual(rule, visual);
            await _services.Database.SaveRuleAsync(rule);
            changed++;
        }
        // The runtime is reloaded and a push started only when at least one rule changed.
        if (changed > 0)
            await _services.Runtime.ReloadRulesAsync();
        if (changed > 0 && _services.Auth.HasFeature("cloud_sync"))
            _services.CloudSync.QueueLatestPushAsync();
        var message = $"Estilo aplicado a {changed} evento(s) e salvo localmente.";
        var rules = await BuildRulesAsync();
        return new
        {
            message,
            applied = true,
            sent = false,
            rules
        };
    }
}
