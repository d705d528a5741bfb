/*
 * Runs live interactive modules: minigame worlds, a battle arena and Roblox Open Cloud messaging,
 * all driven by configurable rules. Incoming live events are stamped with the active scope and
 * session epoch and written to a bounded channel. A single worker drains the channel, drops stale
 * items, and runs the rule engine, whose dispatch callback changes the world or battle, publishes
 * to Roblox, and records on-screen notices. A clock task steps the active minigame about thirty
 * times a second. All mutable state is guarded by _gate, and InitializeAsync fills the
 * dictionaries and starts both loops that the other members depend on.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using GarriBex.Core.Battle;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Data;

namespace GarriBex.Infrastructure.Runtime;

public sealed class InteractiveModuleService : IAsyncDisposable
{
    /// <summary>
    /// Web defaults (camelCase, case-insensitive reads) plus enums as strings; the same options
    /// serve persisted settings, snapshots and Roblox payloads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Shared by the connection check and every Roblox publish; each request fails after 8 seconds.
    /// </summary>
    private readonly AppDatabase _db; private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// _gate is a plain lock and cannot be held across an await, so SaveAsync uses _mutation to
    /// keep two saves from interleaving their database write and dictionary update.
    /// </summary>
    private readonly object _gate = new(); private readonly SemaphoreSlim _mutation = new(1, 1);
    /// <summary>
    /// Capacity 200 with one reader; writers use TryWrite, so a full queue drops the event instead
    /// of blocking. Scope and epoch are captured at write time so the worker can discard items from
    /// an older session, and a non-null RuleId limits processing to that one rule.
    /// </summary>
    private readonly Channel<(string Scope, long Epoch, LiveEvent Event, string? RuleId)> _queue = Channel.CreateBounded<(string, long, LiveEvent, string?)>(new BoundedChannelOptions(200) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly Dictionary<string, InteractiveModuleConfig> _configs = new();
    /// <summary>
    /// Holds every configured scope except the battle, which lives in _battle with its own nested
    /// config.
    /// </summary>
    private readonly Dictionary<string, MinigameWorld> _worlds = new();
    private readonly BattleWorld _battle = new();
    private readonly BattleLiveAdapter _battleLive = new();
    private readonly RuleEngine _engine = new();
    /// <summary>
    /// _lifetime ends the worker and clock on dispose, while _session is replaced on every
    /// CancelSession so in-flight dispatches of the old session stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource _session = new();
    private Task? _worker, _clock;
    /// <summary>
    /// _notices keeps at most the 64 newest action notices; _noticeId rises per notice so clients
    /// can spot new ones.
    /// </summary>
    private readonly Queue<object> _notices = []; private long _epoch, _noticeId; private object? _notice;
    /// <summary>
    /// The default scope gta5:koth has no config entry, and Post ignores events while it is active.
    /// </summary>
    private string _active = "gta5:koth", _status = "Parado", _key = "";
    public event Action<string>? ActiveChanged;
    /// <summary>
    /// Supplied by the host; the default false keeps every module idle until a real check is
    /// assigned.
    /// </summary>
    public Func<bool> Authorized { get; set; } = () => false;
    /// <summary>
    /// Only the first TriggerLimit rules and the first ActionLimit actions of each rule are used;
    /// negative values act as zero.
    /// </summary>
    public Func<int> TriggerLimit { get; set; } = () => 3;
    public Func<int> ActionLimit { get; set; } = () => 3;
    public string Active { get { lock (_gate) return _active; } }
    public InteractiveModuleService(AppDatabase db) => _db = db;
    public async Task InitializeAsync()
    {
        // Missing setting falls back to an empty list, so a fresh install still gets the built-in
        // scopes below.
        var saved = await _db.GetSettingAsync("interactive_modules_v1");
        try
        {
            // Later entries with the same Scope overwrite earlier ones; if deserializing or
            // normalizing throws, the status reports it and defaults fill the gaps.
            foreach (var c in JsonSerializer.Deserialize<List<InteractiveModuleConfig>>(saved ?? "[]", Json) ?? []) { c.Normalize(); _configs[c.Scope] = c; }
        }
        catch { _status = "Configuração anterior inválida; revise os módulos."; }
        // TryAdd keeps any saved config and only creates defaults for absent scopes; roblox:aura
        // also gets a MinigameWorld even though it is never stepped.
        foreach (var scope in new[] { "minigames:snakes", "minigames:cells", "roblox:aura", "minigames:battle" })
        {
            _configs.TryAdd(scope, new InteractiveModuleConfig { Scope = scope });
            if (scope == "minigames:battle") { _battle.Config = _configs[scope].Battle; _battle.Reset(); }
            else _worlds[scope] = new MinigameWorld { Config = _configs[scope] };
        }
        // Item1 of the stored credential is the Open Cloud key; any failure leaves the key empty
        // so Roblox selection is refused.
        try { _key = new GarriBex.Infrastructure.Auth.WindowsCredentialVault("GarriBexStudio/RobloxOpenCloud").Read()?.Item1 ?? ""; }
        catch { _status = "Configure novamente a chave Roblox neste Windows."; }
        // Loops start only after the dictionaries are filled, since both index them by scope.
        _worker = Task.Run(WorkerAsync); _clock = Task.Run(ClockAsync);
    }
    /// <summary>
    /// Configs are round-tripped through JSON so the returned object is a detached JsonElement, not
    /// the live config instances.
    /// </summary>
    public object Settings() { lock (_gate) return new { active = _active, status = _status, hasApiKey = _key.Length > 0, triggerLimit = TriggerLimit(), actionLimit = ActionLimit(), configs = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(_configs.Values, Json)), platforms = PlatformModuleRegistry.Modules }; }
    public async Task SaveAsync(JsonElement payload)
    {
        if (!Authorized()) throw new UnauthorizedAccessException("Conecte uma conta autorizada.");
        // Payload is expected as { config, apiKey? }; GetProperty throws if config is absent.
        var next = payload.GetProperty("config").Deserialize<InteractiveModuleConfig>(Json) ?? throw new ArgumentException("Configuração ausente.");
        next.Normalize();
        await _mutation.WaitAsync();
        try
        {
            // Builds the full list with this scope replaced; it is persisted before memory
            // changes, so a failing database write leaves the running state untouched.
            List<InteractiveModuleConfig> all; lock (_gate) all = _configs.Values.Where(x => x.Scope != next.Scope).Append(next).ToList();
            await _db.SetSettingAsync("interactive_modules_v1", JsonSerializer.Serialize(all, Json));
            // A missing or blank apiKey keeps the stored key; only a non-blank string replaces it.
            if (payload.TryGetProperty("apiKey", out var key) && key.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(key.GetString()))
            {
                var secret = key.GetString()!.Trim(); if (secret.Length > 4096) throw new ArgumentException("Chave inválida.");
                new GarriBex.Infrastructure.Auth.WindowsCredentialVault("GarriBexStudio/RobloxOpenCloud").Save(secret, ""); lock (_gate) _key = secret;
            }
            lock (_gate)
            {
                // Only a change to the active module's rules, compared as serialized JSON,
                // restarts the session; other settings apply live without dropping queued events.
                if (_active == next.Scope && JsonSerializer.Serialize(_configs[next.Scope].Rules, Json) != JsonSerializer.Serialize(next.Rules, Json)) CancelSession();
                _configs[next.Scope] = next; if (next.Scope == "minigames:battle") _battle.Config = next.Battle; else _worlds[next.Scope].Config = next; _status = "Configurações salvas";
            }
        }
        finally { _mutation.Release(); }
    }
    /// <summary>
    /// Caller must hold _gate. Bumping the epoch makes the worker skip queued items from before and
    /// makes late dispatches discard their results; counters and notices start fresh.
    /// </summary>
    private void CancelSession() { _session.Cancel(); _session.Dispose(); _session = new(); _epoch++; _notice = null; _notices.Clear(); _engine.ResetCounters(); }
    /// <summary>
    /// Publishes an aura.ping through Open Cloud and checks only the HTTP status, not delivery in
    /// the game; it uses the lifetime token, so a session change does not abort it.
    /// </summary>
    public async Task VerifyRobloxPermissionAsync()
    {
        if (!Authorized()) throw new UnauthorizedAccessException("Sessão expirada.");
        // Values are copied under the lock so the HTTP call runs without holding it.
        string key, universe, topic; lock (_gate) { key = _key; var c = _configs["roblox:aura"]; universe = c.UniverseId; topic = c.Topic; }
        if (string.IsNullOrWhiteSpace(key) || !ulong.TryParse(universe, out var id) || id == 0) throw new InvalidOperationException("Autorize no Creator Hub e informe a chave e o Universe ID nas Configurações do Roblox.");
        // The command is serialized to a string and sent as the message field inside the outer
        // publish body.
        var data = JsonSerializer.Serialize(new { schemaVersion = 1, commandId = Guid.NewGuid().ToString("N"), scope = "roblox:aura", issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), actor = "connection-check", action = "aura.ping" }, Json);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://apis.roblox.com/cloud/v2/universes/{universe}:publishMessage"); request.Headers.Add("x-api-key", key);
        request.Content = JsonContent.Create(new { topic, message = data });
        using var response = await _http.SendAsync(request, _lifetime.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Roblox HTTP {(int)response.StatusCode}: autorize messaging-service / universe-messaging-service:publish para este Universe ID; confira validade/restrições da chave.");
    }
    /// <summary>
    /// Always starts a new session, even when reselecting the same scope; reset additionally clears
    /// world or battle state.
    /// </summary>
    public void Select(string scope, bool reset = false)
    {
        if (!Authorized()) throw new UnauthorizedAccessException("Sessão expirada.");
        lock (_gate)
        {
            if (scope != "gta5:koth" && !_configs.ContainsKey(scope)) throw new ArgumentException("Módulo desconhecido.");
            if (scope == "roblox:aura" && (_key.Length == 0 || !ulong.TryParse(_configs[scope].UniverseId, out _))) throw new ArgumentException("Configure Universe ID e chave Open Cloud.");
            CancelSession(); _active = scope; _notice = null;
            if (reset && _worlds.TryGetValue(scope, out var w)) w.Reset();
            if (reset && scope == "minigames:battle") { _battle.Reset(); _battleLive.Reset(); }
            _status = scope == "gta5:koth" ? "KOTH selecionado" : scope == "roblox:aura" ? "Open Cloud autorizado; confira o teste recebido no plugin (entrega ainda não confirmada)." : "Sessão iniciada";
        }
        // Raised outside the lock so handlers can call back into this service.
        ActiveChanged?.Invoke(scope);
    }
    public void Post(LiveEvent evt)
    {
        lock (_gate)
        {
            if (_active == "gta5:koth" || !Authorized()) return;
            // Scope and epoch are stamped here, so an event posted just before a session change is
            // later skipped by the worker.
            if (!_queue.Writer.TryWrite((_active, _epoch, evt, null))) _status = "Fila cheia: interação descartada para preservar estabilidade.";
        }
    }
    /// <summary>
    /// Adds simulated players and returns how many were actually added; count is clamped to 1..30,
    /// so 50 yields at most 30 attempts.
    /// </summary>
    public int TestMatch(string scope, int count)
    {
        lock (_gate)
        {
            if (!Authorized() || _active != scope || !scope.StartsWith("minigames:")) throw new InvalidOperationException("Inicie a modalidade antes de testar.");
            if (scope == "minigames:battle")
            {
                var before = _battle.Players.Count; var run = Guid.NewGuid().ToString("N");
                // Join may return null, so the result is the real growth in player count rather
                // than the loop count.
                for (var i = 0; i < Math.Clamp(count, 1, 30); i++) { var demo = _battle.Join("demo-" + run + "-" + i, "Teste " + (i + 1), "", -1); if (demo is not null) { demo.Simulated = true; demo.InteractionEnergy = 100; } }
                return _battle.Players.Count - before;
            }
            var world = _worlds[scope]; var actorsBefore = world.Actors.Count; var nonce = Guid.NewGuid().ToString("N");
            // Stops early at MaxPlayers; spawn values step by 12 and the avatar comes from the
            // scope suffix, e.g. minigames:snakes gives /modules/art/mini-snakes.svg.
            for (var i = 0; i < Math.Clamp(count, 1, 30) && world.Actors.Count < world.Config.MaxPlayers; i++)
                world.Apply(new RuleActionDefinition { Action = "mini.spawn", Value = i * 12 }, new LiveUser { Id = "demo-" + nonce + "-" + i, Nickname = "Teste " + (i + 1), AvatarUrl = "/modules/art/mini-" + scope.Split(':')[1] + ".svg" });
            _status = "Partida de teste: " + (world.Actors.Count - actorsBefore) + " participantes simulados adicionados. Nova partida limpa a arena.";
            return world.Actors.Count - actorsBefore;
        }
    }
    /// <summary>
    /// Queues a synthetic event for one enabled rule within the trigger limit; passing its id as
    /// RuleId keeps other rules from firing.
    /// </summary>
    public void TestRule(string scope, string id)
    {
        lock (_gate)
        {
            if (!Authorized() || _active != scope) throw new InvalidOperationException("Inicie este módulo antes de testar.");
            var rule = _configs[scope].Rules.Take(Math.Max(0, TriggerLimit())).FirstOrDefault(x => x.Id == id && x.Enabled) ?? throw new ArgumentException("Gatilho indisponível ou bloqueado.");
            // Likes and DeadFans map to event types whose names differ and CoinRange tests as a
            // Gift; every other trigger must share its name with a LiveEventType or Enum.Parse throws.
            var type = rule.Trigger == RuleTriggerType.Likes ? LiveEventType.Like : rule.Trigger == RuleTriggerType.DeadFans ? LiveEventType.DeadFan : rule.Trigger == RuleTriggerType.CoinRange ? LiveEventType.Gift : Enum.Parse<LiveEventType>(rule.Trigger.ToString());
            // Threshold is clamped to 1..100000 likes and 1..1000 interactions, and coins are at
            // least 1, so a zero threshold still produces a triggering event.
            var evt = new LiveEvent { Type = type, User = new LiveUser { Id = "test-viewer", UniqueId = "Viewer Teste", Nickname = "Viewer Teste", IsFollower = true, IsSubscriber = true, IsFriend = true }, Likes = Math.Clamp(rule.Threshold, 1, 100000), InteractionCount = Math.Clamp(rule.Threshold, 1, 1000), Comment = rule.TriggerKey, Gift = new LiveGift { Id = rule.TriggerKey, Name = rule.TriggerLabel, ImageUrl = rule.TriggerImageUrl, Coins = Math.Max(1, rule.CoinMin), Amount = 1, DeltaAmount = 1 } };
            if (!_queue.Writer.TryWrite((scope, _epoch, evt, id))) throw new InvalidOperationException("Fila cheia; tente novamente.");
        }
    }
    // Uma sessão sempre recebe somente a coleta da modalidade escolhida.
    public void PostScoped(string scope, LiveEvent evt) { lock (_gate) { if (_active != scope) throw new InvalidOperationException("O módulo selecionado não está iniciado."); Post(evt); } }
    /// <summary>
    /// Sole reader of the channel; processes one item at a time until the lifetime token is
    /// cancelled.
    /// </summary>
    private async Task WorkerAsync()
    {
        // Stale items are skipped by epoch, scope or lost authorization; battle events must first
        // be accepted by the live adapter, and config and token are captured so later steps run
        // outside the lock.
        try { await foreach (var item in _queue.Reader.ReadAllAsync(_lifetime.Token)) { InteractiveModuleConfig config; CancellationToken ct; lock (_gate) { if (item.Epoch != _epoch || item.Scope != _active || !Authorized()) continue; config = _configs[item.Scope]; ct = _session.Token; if (item.Scope == "minigames:battle" && !_battleLive.Receive(_battle, item.Event)) continue; }
                // Rule set for this item: first TriggerLimit rules, enabled ones only, narrowed to
                // RuleId for tests.
                var rules = config.Rules.Take(Math.Max(0, TriggerLimit())).Where(x => x.Enabled && (item.RuleId == null || x.Id == item.RuleId)).ToArray();
                // The engine calls Dispatch per action; the counter is per item and
                // Interlocked-incremented, and the 101st call sets the status and cancels the rest
                // of this event.
                int dispatched = 0; async Task Dispatch(RuleActionDefinition a, LiveEvent e)
                { ct.ThrowIfCancellationRequested(); int c = Interlocked.Increment(ref dispatched); if (c > 100) { lock (_gate) _status = "Limite de 100 ações por interação atingido."; throw new OperationCanceledException(); } if (item.Scope == "roblox:aura" && DateTimeOffset.UtcNow - e.Timestamp > TimeSpan.FromSeconds(90)) throw new OperationCanceledException(); if (!Authorized() || !ModuleActions.For(item.Scope).Contains(a.Action) || !rules.Any(r => r.Actions.Take(Math.Max(0, ActionLimit())).Any(x => x.Id == a.Id))) return; if (item.Scope == "roblox:aura") await SendRobloxAsync(config, a, e, ct); lock (_gate) { if (item.Epoch != _epoch || !Authorized()) return; if (item.Scope == "minigames:battle") { if (!_battle.Apply(BattleLiveAdapter.Identity(e.User), e.User.Nickname, e.User.AvatarUrl ?? "", new BattleCommand(a.Action, a.Value, a.DurationMs / 1000d, a.Item, a.Team == 0 ? -1 : a.Team - 1, a.BattleCooldownMs / 1000d, a.Quantity))) return; } else if (item.Scope != "roblox:aura") _worlds[item.Scope].Apply(a, e.User); var rule = rules.FirstOrDefault(r => r.Actions.Any(x => x.Id == a.Id)); var icon = string.IsNullOrWhiteSpace(e.Gift?.ImageUrl) ? rule?.TriggerImageUrl : e.Gift.ImageUrl; string eventArt = string.IsNullOrWhiteSpace(a.PreviewImageUrl) && item.Scope == "minigames:battle" ? "/modules/art/" + a.Action.Replace('.', '-') + ".svg" : a.PreviewImageUrl; _notice = new { id = ++_noticeId, eventId = e.Id, eventType = e.Type.ToString(), user = e.User.Nickname, avatar = e.User.AvatarUrl, gift = e.Gift?.Name, icon, count = e.Gift == null ? 0 : Math.Max(1, e.Gift.DeltaAmount), coins = e.Gift?.Coins ?? 0, action = a.Action, actionIcon = eventArt, effect = a.Name, itemLabel = a.Item, value = a.Value, sound = a.AudioUrl, audioVolume = a.AudioVolume, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; if (_notices.Count >= 64) _notices.Dequeue(); _notices.Enqueue(_notice); } }
                // Cancellation is silent; any other failure becomes the status and the worker
                // moves on to the next item.
                try { await _engine.ProcessAsync(item.Event, rules, Dispatch, ct); } catch (OperationCanceledException) { } catch (Exception ex) { lock (_gate) _status = "Falha no módulo: " + ex.Message; }
            } } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Value is multiplied by gift coins when Option is coins, e.g. 5 with a 30-coin gift sends
    /// 150, capped at 100000; seconds uses integer division, so 500 ms becomes 0 and is clamped up
    /// to 1.
    /// </summary>
    private async Task SendRobloxAsync(InteractiveModuleConfig c, RuleActionDefinition a, LiveEvent e, CancellationToken ct)
    {
        var data = JsonSerializer.Serialize(new { schemaVersion = 1, commandId = Guid.NewGuid().ToString("N"), scope = "roblox:aura", issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), actor = string.IsNullOrWhiteSpace(e.User.Id) ? e.User.UniqueId : e.User.Id, actorName = SafeName(e.User.Nickname), action = a.Action, item = a.Item, option = a.Option, coinTier = e.Gift?.Coins ?? 0, value = Math.Clamp(a.Value * (a.Option == "coins" ? Math.Max(1, e.Gift?.Coins ?? 1) : 1), 0, 100000), quantity = Math.Clamp(a.Quantity, 1, 100), seconds = Math.Clamp(a.DurationMs / 1000, 1, 120) }, Json);
        // Payloads over 950 UTF-8 bytes are rejected before any request is made.
        if (System.Text.Encoding.UTF8.GetByteCount(data) > 950) throw new ArgumentException("Ação Roblox excede o tamanho permitido.");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://apis.roblox.com/cloud/v2/universes/{c.UniverseId}:publishMessage");
        request.Headers.Add("x-api-key", _key); request.Content = JsonContent.Create(new { topic = c.Topic, message = data });
        using var response = await _http.SendAsync(request, ct); if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Roblox HTTP {(int)response.StatusCode}; confira permissões, Universe ID e limite de envio.");
        // Waiting 1.6 seconds on the session token spaces out consecutive publishes when
        // dispatches are awaited in turn, and ends early on session change.
        lock (_gate) _status = "Enviado ao Open Cloud (entrega no jogo não confirmada)"; await Task.Delay(1600, ct);
    }
    /// <summary>
    /// Empty or null names become Viewer; longer names are cut to 32 characters.
    /// </summary>
    private static string SafeName(string? s) => string.IsNullOrEmpty(s) ? "Viewer" : s[..Math.Min(s.Length, 32)];
    private async Task ClockAsync()
    {
        // Ticks about every 33 ms; last is updated every tick even when idle, so the battle never
        // receives a large delta after a pause.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(33)); var watch = System.Diagnostics.Stopwatch.StartNew(); double last = watch.Elapsed.TotalSeconds;
        // The battle steps by measured elapsed time, other minigames by a fixed 0.033 s per tick
        // regardless of jitter.
        try { while (await timer.WaitForNextTickAsync(_lifetime.Token)) { double now = watch.Elapsed.TotalSeconds, delta = now - last; last = now; lock (_gate) if (Authorized() && _active.StartsWith("minigames:")) { if (_active == "minigames:battle") { _battle.Step(delta); continue; } _worlds[_active].Step(0.033); } } } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Builds overlay state; display settings are always returned, but live entities, notices and
    /// rules only while the scope is active and authorized.
    /// </summary>
    public object Snapshot(string scope)
    {
        lock (_gate)
        {
            if (scope == "minigames:battle")
            {
                bool on = Authorized() && _active == scope; var cfg = _configs[scope];
                return JsonSerializer.SerializeToElement(new { scope, running = on, epoch = _epoch, revision = _battle.Revision, battle = on ? _battle.Snapshot() : null, display = new { showNames = cfg.ShowNames, sound = cfg.Sound, volume = cfg.Volume, showActionNotice = cfg.ShowActionNotice, noticePosition = cfg.NoticePosition, noticeX = cfg.NoticeX, noticeY = cfg.NoticeY, noticeScale = cfg.NoticeScale, noticeOpacity = cfg.NoticeOpacity, noticeDurationMs = cfg.NoticeDurationMs }, notices = on ? _notices.ToArray() : Array.Empty<object>() }, Json);
            }
            // Unknown scopes, including gta5:koth, get an error object instead of a JsonElement.
            if (!_worlds.TryGetValue(scope, out var world)) return new { error = "Módulo desconhecido" };
            var actors = Authorized() && _active == scope ? world.Actors.Select(a => new { a.Id,a.Name,a.Avatar,a.OwnerId,a.ParentId,a.Returning,a.X,a.Y,a.Angle,a.Mass,a.VisualRadius,a.Shield,a.Boost,a.Magnet,a.Slow,a.Toxic,a.Phase,a.Frenzy,a.Dash,a.Age,a.Damage,a.Score,a.Kills,a.Color,a.Impact,a.ImpactX,a.ImpactY, trail = DisplayTrail(a.Trail) }).ToArray() : [];
            // Arena edges are scaled around the frame centre (540, 960) of a 1080-wide frame:
            // margin 40 at scale 0.5 gives left 290 and right 770. Rules use Take(0) when not
            // running, so none are listed.
            return JsonSerializer.SerializeToElement(new { scope, running = _active == scope && Authorized(), cfg = new { arenaScene = world.Config.ArenaScene, sceneBrightness = world.Config.SceneBrightness, showJoinNotice = world.Config.ShowJoinNotice, joinNoticeDurationMs = world.Config.JoinNoticeDurationMs, theme = world.Config.Theme, showLeaderboard = world.Config.ShowLeaderboard, leaderboardScale = world.Config.LeaderboardScale, noticePosition = world.Config.NoticePosition, noticeTheme = world.Config.NoticeTheme, noticeAnimation = world.Config.NoticeAnimation, noticeScale = world.Config.NoticeScale, noticeOpacity = world.Config.NoticeOpacity, noticeDurationMs = world.Config.NoticeDurationMs, noticeX = world.Config.NoticeX, noticeY = world.Config.NoticeY, showNoticeAvatar = world.Config.ShowNoticeAvatar, showNoticeAction = world.Config.ShowNoticeAction, showNames = world.Config.ShowNames, sound = world.Config.Sound, volume = world.Config.Volume, musicUrl = world.Config.MusicUrl, showEventLegend = world.Config.ShowEventLegend, showActionNotice = world.Config.ShowActionNotice, giftHighlightCoins = world.Config.GiftHighlightCoins, showEffects = world.Config.ShowEffects, showContactEffects = world.Config.ShowContactEffects, effectIntensity = world.Config.EffectIntensity, legendPosition = world.Config.LegendPosition, legendLimit = world.Config.LegendLimit, snakeStyle = world.Config.SnakeStyle, unlimitedCellSize = world.Config.UnlimitedCellSize, cellGrowthScale = world.Config.CellGrowthScale, arenaTop = world.Config.ArenaTop, arenaBottom = world.Config.ArenaBottom, arenaMargin = world.Config.ArenaMargin, maxCellRadius = world.Config.MaxCellRadius, maxSnakeRadius = world.Config.MaxSnakeRadius, collisionDamage = world.Config.CollisionDamage, scale=world.WorldScale, left=540 + (world.Config.ArenaMargin - 540) * world.WorldScale, right=540 + (1080 - world.Config.ArenaMargin - 540) * world.WorldScale, top=960 + (world.Config.ArenaTop - 960) * world.WorldScale, bottom=960 + (world.Config.ArenaBottom - 960) * world.WorldScale }, epoch = _epoch, revision = world.Revision, players = actors, foods = Authorized() && _active == scope ? world.Foods : [], hazards = Authorized() && _active == scope ? world.Clouds : [], notice = _active == scope && Authorized() ? _notice : null, notices = _active == scope && Authorized() ? _notices.ToArray() : [], rules = world.Config.Rules.Take(Authorized() && _active == scope ? Math.Max(0, TriggerLimit()) : 0).Where(r => r.Enabled).Select(r => new { r.Name, r.Trigger, actions = r.Actions.Take(Math.Max(0, ActionLimit())).Select(a => new { a.Name, a.Action, a.Value, a.PreviewImageUrl, a.Item }) }) }, Json);
        }
    }
    /// <summary>
    /// Downsamples trails to 64 evenly spaced points, keeping first and last; 127 points map index
    /// i to round(i*126/63) = 2i.
    /// </summary>
    private static object[] DisplayTrail(IReadOnlyList<MinigameWorld.Point> trail)
    {
        if (trail.Count <= 64) return [.. trail.Cast<object>()];
        var sample = new object[64];
        for (int i = 0; i < 64; i++) sample[i] = trail[(int)Math.Round(i * (trail.Count - 1d) / 63.0)];
        return sample;
    }
    /// <summary>
    /// Cancels, completes the channel and awaits both loops before disposing the tokens, semaphore
    /// and client they still use.
    /// </summary>
    public async ValueTask DisposeAsync() { _lifetime.Cancel(); _session.Cancel(); _queue.Writer.TryComplete(); if (_worker is not null) await _worker; if (_clock is not null) await _clock; _session.Dispose(); _lifetime.Dispose(); _mutation.Dispose(); _http.Dispose(); }
}
