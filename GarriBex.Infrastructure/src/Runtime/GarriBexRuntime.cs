/*
 * Coordinates one live session: it turns incoming live events into session statistics, overlay
 * updates, stored history and rule-driven actions sent to the game bridge. Incoming events enter
 * through HandleLiveEventAsync. It updates counters, broadcasts the event, persists it, then
 * matches cached rules and runs their actions through the rule engine. A timer worker produces
 * synthetic Timer events, and a context worker pushes debounced aggregate stats to the bridge.
 * Rule reloads and module toggles swap a cancellation source under _ruleVersionGate, which cancels
 * actions still running for the previous rule set. StartAsync must run before the workers exist,
 * and DisposeAsync stops them before tearing down components.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Live;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Protocol;

namespace GarriBex.Infrastructure.Runtime;

public sealed class GarriBexRuntime : IAsyncDisposable
{
    private readonly AppDatabase _db;
    private readonly ILiveService _live;
    private readonly GameBridgeServer _bridge;
    private readonly OverlayServer _overlay;
    private readonly RuleEngine _ruleEngine;
    private readonly RemoteTelemetryService _telemetry;
    /// <summary>
    /// Caps rule processing at 24 events at once; further events wait here after their statistics
    /// and broadcasts are already done.
    /// </summary>
    private readonly SemaphoreSlim _eventConcurrency = new(24, 24);
    /// <summary>
    /// Serialises connect and disconnect. Connect fails fast if the gate is taken, while disconnect
    /// waits for it.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// Binary wake-up signal for the context worker. A maximum of 1 makes any number of signals
    /// between wake-ups collapse into one push.
    /// </summary>
    private readonly SemaphoreSlim _liveContextSignal = new(0, 1);
    private readonly ConcurrentQueue<LiveEvent> _recent = new();
    /// <summary>
    /// Next due time per timer rule id. An entry is created on the first tick a rule is seen and is
    /// rewritten each time the rule fires.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _timerDue = new();
    private readonly ConcurrentDictionary<string, long> _eventCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _ruleHitCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _ruleVersionGate = new();
    /// <summary>
    /// Token shared by every rule execution started under the current rule set. It is replaced and
    /// cancelled whenever rules or the external-module flag change, so in-flight actions from the
    /// old set stop at their next action.
    /// </summary>
    private CancellationTokenSource _ruleVersionCts = new();
    private List<EventRule> _ruleCache = new();
    private CancellationTokenSource? _runtimeCts;
    private Task? _timerWorker;
    private Task? _liveContextWorker;
    private string _sessionId = "";
    /// <summary>
    /// Set to 1 by each event and reset to 0 by the context worker just before it pushes;
    /// Interlocked access keeps the flag consistent across threads.
    /// </summary>
    private int _liveContextDirty;
    private long _sessionLikes;
    private int _sessionViewers;
    private int _sessionPeakViewers;
    private long _sessionGiftEvents;
    private long _sessionGiftItems;
    private long _sessionGiftCoins;
    private string _lastInteraction = "";
    private bool _externalModuleActive;

    public event Action<LiveEvent>? LiveEventReceived;
    public event Action<RuleActionDefinition, LiveEvent>? ActionExecuting;
    public event Action? StateChanged;
    public Func<RuleActionDefinition, bool>? ActionAllowed { get; set; }
    public Func<EventRule, bool>? RuleAllowed { get; set; }
    public bool ExternalModuleActive
    {
        get => _externalModuleActive;
        set
        {
            // The flag change and the token swap happen under the same lock that
            // HandleLiveEventAsync uses to snapshot rules. An event therefore sees either the old
            // flag with the old token or the new flag with the new token.
            lock (_ruleVersionGate)
            {
                if (_externalModuleActive == value)
                {
                    return;
                }
                _externalModuleActive = value;
                var previous = _ruleVersionCts;
                _ruleVersionCts = new CancellationTokenSource();
                previous.Cancel();
                previous.Dispose();
            }
        }
    }
    /// <summary>
    /// Returns the list instance current at the time of the call; a reload replaces the list rather
    /// than mutating it.
    /// </summary>
    public IReadOnlyList<EventRule> Rules => _ruleCache;
    public ILiveService Live => _live;
    public GameBridgeServer Bridge => _bridge;
    public OverlayServer Overlay => _overlay;
    public string CurrentSessionId => _sessionId;
    public long SessionLikes => Interlocked.Read(ref _sessionLikes);
    public int SessionViewers => Volatile.Read(ref _sessionViewers);
    public long SessionGiftEvents => Interlocked.Read(ref _sessionGiftEvents);
    public long SessionGiftItems => Interlocked.Read(ref _sessionGiftItems);
    public long SessionGiftCoins => Interlocked.Read(ref _sessionGiftCoins);
    public int SessionPeakViewers => Volatile.Read(ref _sessionPeakViewers);
    /// <summary>
    /// Both count properties return a copy, so callers can enumerate it without racing concurrent
    /// updates.
    /// </summary>
    public IReadOnlyDictionary<string, long> SessionEventCounts => new Dictionary<string, long>(_eventCounts, StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, long> RuleHitCounts => new Dictionary<string, long>(_ruleHitCounts, StringComparer.OrdinalIgnoreCase);

    public GarriBexRuntime(AppDatabase db, ILiveService live, GameBridgeServer bridge, OverlayServer overlay, RuleEngine ruleEngine, RemoteTelemetryService telemetry)
    {
        _db = db;
        _live = live;
        _bridge = bridge;
        _overlay = overlay;
        _ruleEngine = ruleEngine;
        _telemetry = telemetry;
        // Every live event, connect and disconnect events included, goes through the same handler
        // as simulated and timer events.
        _live.EventReceived += HandleLiveEventAsync;
        _live.ConnectionChanged += (_, _) => StateChanged?.Invoke();
        _bridge.ConnectionChanged += _ => StateChanged?.Invoke();
        _bridge.StatusChanged += s =>
        {
            // Bridge status progress is mirrored to the overlay before listeners are told the
            // state changed.
            _overlay.SetProgress(s.Progress, s.State);
            StateChanged?.Invoke();
        };
    }

    /// <summary>
    /// Loads rules, widgets, the gift rate and overlay settings before starting the servers, so the
    /// overlay has its configuration when clients first connect. Workers start last, on a token
    /// linked to ct, and Task.Run is given CancellationToken.None so the workers always start and
    /// exit through their own loops.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _ruleCache = await _db.GetRulesAsync();
        var widgets = OverlayDefaults.Normalize(await _db.GetOverlayWidgetsAsync());
        _overlay.SetRules(_ruleCache);
        _overlay.SetWidgets(widgets);
        _overlay.SetGiftBrlRate(await LoadGiftBrlRateAsync());
        // Missing settings fall back to an empty stylesheet and an empty JSON object.
        _overlay.SetLocalConfiguration(await _db.GetSettingAsync("overlay_css") ?? "", await _db.GetSettingAsync("overlay_editor") ?? "{}");
        await _bridge.StartAsync(ct);
        await _overlay.StartAsync(ct);
        _runtimeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _timerWorker = Task.Run(() => TimerLoopAsync(_runtimeCts.Token), CancellationToken.None);
        _liveContextWorker = Task.Run(() => LiveContextLoopAsync(_runtimeCts.Token), CancellationToken.None);
    }

    /// <summary>
    /// The database read happens outside the lock; only the cache swap and the token swap are done
    /// together.
    /// </summary>
    public async Task ReloadRulesAsync()
    {
        var fresh = await _db.GetRulesAsync();
        CancellationTokenSource oldRuleVersion;
        string[] changedRuleIds;
        lock (_ruleVersionGate)
        {
            // Uses the union of old and new ids so that deleted, added and edited rules all get
            // their engine state reset. For example, old {A,B} and new {B,C} reset A, B and C.
            changedRuleIds = _ruleCache.Select(r => r.Id).Concat(fresh.Select(r => r.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _ruleCache = fresh;
            oldRuleVersion = _ruleVersionCts;
            _ruleVersionCts = new CancellationTokenSource();
        }
        // Cancelling after leaving the lock lets executions holding the old token abort without
        // blocking other threads on _ruleVersionGate.
        try { oldRuleVersion.Cancel(); } catch { }
        oldRuleVersion.Dispose();
        _ruleEngine.ResetRuleState(changedRuleIds);
        _overlay.SetRules(fresh);
        // Drops schedules for rules that are gone, disabled or no longer Timer. Surviving timers
        // keep their due time, and this id check is case-sensitive.
        foreach (var id in _timerDue.Keys.Where(id => !fresh.Any(r => r.Id == id && r.Enabled && r.Trigger == RuleTriggerType.Timer))) _timerDue.TryRemove(id, out _);
        StateChanged?.Invoke();
    }

    public async Task ConnectLiveAsync(string username, CancellationToken ct = default)
    {
        var streamer = TikTokConnectionPolicy.NormalizeUsername(username);
        // A zero timeout means a second concurrent connect throws at once instead of queuing.
        if (!await _connectionGate.WaitAsync(0, ct))
        {
            throw new InvalidOperationException("Uma conexão LIVE já está em andamento.");
        }
        try
        {
            if (_live.IsConnected) throw new InvalidOperationException("Desconecte a LIVE atual antes de trocar de conta.");
            if (string.IsNullOrWhiteSpace(streamer)) throw new InvalidOperationException("Configure o @TikTok antes de conectar.");
            // A session left open, for example after the stream dropped without a disconnect, is
            // closed before its counters are reset.
            if (!string.IsNullOrWhiteSpace(_sessionId)) await FinalizeLiveSessionAsync();
            // Counters are reset before the new session id exists, so the previous session is
            // stored with its own totals.
            _sessionLikes = 0;
            _sessionViewers = 0;
            _sessionPeakViewers = 0;
            _sessionGiftEvents = 0;
            _sessionGiftItems = 0;
            _sessionGiftCoins = 0;
            _lastInteraction = "Conectando";
            _eventCounts.Clear();
            _ruleHitCounts.Clear();
            _overlay.SetGiftBrlRate(await LoadGiftBrlRateAsync());
            while (_recent.TryDequeue(out _)) { }
            _sessionId = Guid.NewGuid().ToString("N");
            _ruleEngine.ResetCounters();
            _timerDue.Clear();
            _overlay.SetStreamer(streamer);
            // The session row is written before connecting, so events arriving during the connect
            // can already reference _sessionId.
            await _db.StartLiveSessionAsync(_sessionId, streamer, DateTimeOffset.UtcNow);
            try
            {
                await _live.ConnectAsync(streamer, ct);
            }
            catch
            {
                // Closes the just-created session row so a failed connect does not leave an open
                // session, then rethrows to the caller.
                await FinalizeLiveSessionAsync();
                throw;
            }
            // Sends the freshly zeroed context right away instead of waiting for the first event
            // to trigger the context worker.
            await PushLiveContextAsync(ct);
            StateChanged?.Invoke();
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    public async Task DisconnectLiveAsync()
    {
        // Waits for the gate instead of failing fast, so a disconnect queues behind an in-progress
        // connect.
        await _connectionGate.WaitAsync();
        try
        {
            await _live.DisconnectAsync();
        }
        finally
        {
            // The session is finalised and the gate released even if DisconnectAsync throws; the
            // nested finally guarantees the release.
            try
            {
                await FinalizeLiveSessionAsync();
                StateChanged?.Invoke();
            }
            finally
            {
                _connectionGate.Release();
            }
        }
    }

    /// <summary>
    /// Clears the id before the awaited write, so a second caller, such as a LiveEnded event racing
    /// a manual disconnect, finds it empty and returns. Database errors are logged and not
    /// rethrown, which lets callers keep going.
    /// </summary>
    private async Task FinalizeLiveSessionAsync()
    {
        var sessionId = _sessionId;
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        _sessionId = "";
        try
        {
            await _db.EndLiveSessionAsync(sessionId, Interlocked.Read(ref _sessionLikes), Volatile.Read(ref _sessionPeakViewers), DateTimeOffset.UtcNow);
        }
        catch (Exception ex) { AppLogger.Error("Runtime", "Falha finalizando histórico da LIVE.", ex); }
    }

    private async Task TimerLoopAsync(CancellationToken ct)
    {
        // Polls every 250 ms and only fires while connected. Due times stay frozen while
        // disconnected, and ConnectLiveAsync clears them.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(250, ct);
                if (!_live.IsConnected) continue;
                var now = DateTimeOffset.UtcNow;
                foreach (var rule in _ruleCache.Where(r => r.Enabled && r.Trigger == RuleTriggerType.Timer))
                {
                    // Threshold is the interval in seconds, clamped to 1 second through 1 day; a
                    // threshold of 0 fires every second.
                    var seconds = Math.Clamp(rule.Threshold, 1, 86400);
                    // On first sight a rule is scheduled one interval ahead rather than fired at
                    // once. With threshold 30 and first sight at t, it fires on the first tick at
                    // or after t+30 and is rescheduled to that tick plus 30.
                    if (_timerDue.GetOrAdd(rule.Id, _ => now.AddSeconds(seconds)) > now) continue;
                    _timerDue[rule.Id] = now.AddSeconds(seconds);
                    // Awaited in sequence, so one slow timer rule delays the others due on the
                    // same tick. RawType carries the rule id.
                    await HandleLiveEventAsync(new LiveEvent { Type = LiveEventType.Timer, RawType = rule.Id, User = new LiveUser { Id = "timer", UniqueId = "timer", Nickname = "Temporizador" } });
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLogger.Error("Runtime", "Falha no temporizador de regras.", ex); }
        }
    }

    private async Task HandleLiveEventAsync(LiveEvent evt)
    {
        // Statistics are updated first, so the context push signalled below and any state
        // listeners already see this event's values.
        UpdateLiveContext(evt);
        var interactionUnits = InteractionUnits(evt);
        if (interactionUnits > 0)
        {
            // Counts units rather than events: a Like with Likes 15 adds 15, and a gift with
            // DeltaAmount 3 adds 3. Events with 0 units leave the dictionary untouched.
            _eventCounts.AddOrUpdate(evt.Type.ToString(), interactionUnits, (_, old) => old + interactionUnits);
        }

        _overlay.AddLiveEvent(evt);
        LiveEventReceived?.Invoke(evt);
        _recent.Enqueue(evt);
        while (_recent.Count > 500) _recent.TryDequeue(out _);
        SignalLiveContext();
        // System-style events such as timer ticks, viewer counts and connection changes are not
        // shown in the game as viewer activity.
        if (evt.Type is not LiveEventType.Timer and not LiveEventType.ViewerCount and not LiveEventType.Connected and not LiveEventType.Disconnected and not LiveEventType.LiveEnded)
        {
            // Amount follows the same rule as the action source amount: likes for Like,
            // InteractionCount for Share, otherwise the gift delta, else the gift amount, else
            // InteractionCount, never below 1. A gift with DeltaAmount 0 and Amount 5 sends 5.
            await _bridge.SendLiveEventAsync(new LiveDisplayEventMessage
            {
                EventType = evt.Type.ToString(),
                Username = string.IsNullOrWhiteSpace(evt.User.UniqueId) ? evt.User.Nickname ?? "" : evt.User.UniqueId,
                Nickname = DisplayUser(evt.User),
                Comment = evt.Comment ?? "",
                GiftName = evt.Gift?.Name ?? "",
                Amount = evt.Type == LiveEventType.Like ? Math.Max(1, evt.Likes) : evt.Type == LiveEventType.Share ? Math.Max(1, evt.InteractionCount) : Math.Max(1, evt.Gift is not null ? (evt.Gift.DeltaAmount > 0 ? evt.Gift.DeltaAmount : evt.Gift.Amount) : evt.InteractionCount),
                Coins = Math.Max(0, evt.Gift?.Coins ?? 0),
                TimestampUnixMs = evt.Timestamp.ToUnixTimeMilliseconds()
            });
        }

        // Events outside a session are stored with a null session id; storage failures are logged
        // so they do not stop rule processing.
        try { await _db.AddLiveEventAsync(evt, string.IsNullOrWhiteSpace(_sessionId) ? null : _sessionId); }
        catch (Exception ex) { AppLogger.Error("Runtime", "Falha salvando evento no cache local.", ex); }
        _telemetry.EnqueueLiveEvent(evt, _live.Username);
        if (evt.Gift is not null)
        {
            // Every gift seen is recorded as available, with both seen timestamps set from this
            // event.
            await _db.UpsertGiftAsync(new ObservedGift
            {
                Id = evt.Gift.Id,
                Name = evt.Gift.Name,
                ImageUrl = evt.Gift.ImageUrl,
                Coins = evt.Gift.Coins,
                Source = "live_event",
                Available = true,
                FirstSeenAt = evt.Timestamp,
                LastSeenAt = evt.Timestamp
            });
        }

        // End and disconnect events close the session and skip rule matching; ViewerCount and
        // Connected only refresh state.
        if (evt.Type is LiveEventType.Disconnected or LiveEventType.LiveEnded)
        {
            await FinalizeLiveSessionAsync();
            StateChanged?.Invoke();
            return;
        }
        if (evt.Type is LiveEventType.ViewerCount or LiveEventType.Connected)
        {
            StateChanged?.Invoke();
            return;
        }
        // Acquired only after the early returns, so system events never take a slot; the finally
        // below releases it on every path that reaches this point.
        await _eventConcurrency.WaitAsync();
        CancellationToken ruleVersionToken = CancellationToken.None;
        try
        {
            var activeMode = (_bridge.Status.ActiveMode ?? "none").Trim().ToLowerInvariant();
            List<EventRule> matching;
            // The token and the filtered rule list are taken together, so a concurrent reload
            // cancels exactly the executions that used the replaced list. When an external module
            // is active the list is empty and no rules run.
            lock (_ruleVersionGate)
            {
                ruleVersionToken = _ruleVersionCts.Token;
                matching = _ruleCache
                    .Where(r => !ExternalModuleActive && RuleMatchesMode(r, activeMode) && (RuleAllowed?.Invoke(r) ?? true))
                    .ToList();
            }
            var executions = await _ruleEngine.ProcessAsync(evt, matching, async (action, source) =>
            {
                // Checked before each action, so a multi-action rule stops between actions once
                // rules change.
                ruleVersionToken.ThrowIfCancellationRequested();
                if (ActionAllowed is not null && !ActionAllowed(action))
                {
                    AppLogger.Info("License", $"Ação Premium bloqueada pela licença: {action.Action}.");
                    // A blocked action is still recorded in history, as a failure.
                    await _db.AddHistoryAsync(source, action.Action, false);
                    return;
                }
                ActionExecuting?.Invoke(action, source);
                // Media plays for any action type that has it enabled, before and independently of
                // the action-specific handling below.
                if (action.MediaEnabled && !string.IsNullOrWhiteSpace(action.MediaUrl))
                    await _overlay.BroadcastCustomAsync("media", new
                    {
                        user = source.User,
                        gift = source.Gift,
                        mediaUrl = action.MediaUrl,
                        mediaDurationMs = action.MediaDurationMs,
                        ruleName = action.Name,
                        message = action.Item
                    });
                if (action.Action == "overlay.show")
                {
                    await _overlay.BroadcastCustomAsync("alert", new
                    {
                        user = source.User,
                        gift = source.Gift,
                        text = action.Item,
                        durationMs = action.DurationMs
                    });
                    await _db.AddHistoryAsync(source, action.Action, true);
                    _telemetry.EnqueueAction(source, _live.Username, action, new GameActionResult { RequestId = "overlay", Success = true }, 0);
                    return;
                }
                // A delay action sends nothing to the bridge and writes no history.
                if (action.Action == "delay") return;
                var msg = ActionMapper.ToGameMessage(action);
                // Actions the mapper cannot translate are skipped without any history entry.
                if (msg is null) return;
                msg.SourceUser = string.IsNullOrWhiteSpace(source.User.UniqueId) ? source.User.Nickname : source.User.UniqueId;
                msg.SourceNickname = DisplayUser(source.User);
                msg.SourceEvent = source.Type.ToString();
                msg.SourceGift = source.Gift?.Name ?? "";
                msg.SourceAmount = source.Type == LiveEventType.Like ? Math.Max(1, source.Likes) : source.Type == LiveEventType.Share ? Math.Max(1, source.InteractionCount) : Math.Max(1, source.Gift is not null ? (source.Gift.DeltaAmount > 0 ? source.Gift.DeltaAmount : source.Gift.Amount) : source.InteractionCount);
                // Times only the bridge round trip; the elapsed milliseconds go to telemetry with
                // the result.
                var sw = Stopwatch.StartNew();
                var gameResult = await _bridge.SendActionAsync(msg);
                sw.Stop();
                await _db.AddHistoryAsync(source, action.Action, gameResult.Success);
                _telemetry.EnqueueAction(source, _live.Username, action, gameResult, sw.ElapsedMilliseconds);
            }, ruleVersionToken);
            // If rules changed during processing, hit counts and execution overlays for the stale
            // run are dropped and the cancellation is logged below.
            ruleVersionToken.ThrowIfCancellationRequested();
            if (executions.Count > 0)
            {
                foreach (var execution in executions)
                {
                    // Counts each rule at least once per execution, even when Times is 0.
                    _ruleHitCounts.AddOrUpdate(execution.Rule.Id, Math.Max(1, execution.Times), (_, old) => old + Math.Max(1, execution.Times));
                    _overlay.ShowRuleExecution(execution);
                }
                StateChanged?.Invoke();
            }
        }
        catch (OperationCanceledException) when (ruleVersionToken.IsCancellationRequested)
        {
            AppLogger.Info("Runtime", $"Execução antiga de {evt.Type} cancelada após atualização da automação.");
        }
        catch (Exception ex) { AppLogger.Error("Runtime", $"Falha processando evento {evt.Type}.", ex); }
        finally { _eventConcurrency.Release(); }
    }

    private void UpdateLiveContext(LiveEvent evt)
    {
        if (evt.Type == LiveEventType.Like)
        {
            // Adds the delta, then adopts the platform's running total when it is higher. With a
            // session at 100, Likes 5 and TotalLikes 300, the value goes to 105 and then to 300.
            var current = Interlocked.Add(ref _sessionLikes, Math.Max(0, evt.Likes));
            if (evt.TotalLikes > current) Interlocked.Exchange(ref _sessionLikes, evt.TotalLikes);
        }
        if (evt.Type == LiveEventType.Gift && evt.Gift is not null)
        {
            // Quantity prefers DeltaAmount, then Amount, with a minimum of 1.
            var quantity = Math.Max(1, evt.Gift.DeltaAmount > 0 ? evt.Gift.DeltaAmount : evt.Gift.Amount);
            Interlocked.Increment(ref _sessionGiftEvents);
            Interlocked.Add(ref _sessionGiftItems, quantity);
            // Coins are multiplied in long arithmetic: Coins 10 with quantity 3 adds 3 items and
            // 30 coins.
            Interlocked.Add(ref _sessionGiftCoins, Math.Max(0, evt.Gift.Coins) * (long)quantity);
        }
        // Events with no viewer count leave viewers unchanged, except ViewerCount, which may set it
        // to 0. The peak read/write pair is not atomic; concurrent updates can leave a lower peak.
        if (evt.ViewerCount > 0 || evt.Type == LiveEventType.ViewerCount)
        {
            var viewers = Math.Max(0, evt.ViewerCount);
            Volatile.Write(ref _sessionViewers, viewers);
            if (viewers > Volatile.Read(ref _sessionPeakViewers)) Volatile.Write(ref _sessionPeakViewers, viewers);
        }
        var user = DisplayUser(evt.User);
        _lastInteraction = evt.Type switch
        {
            LiveEventType.Gift when evt.Gift is not null => $"{user} • {evt.Gift.Name} x{Math.Max(1, evt.Gift.DeltaAmount > 0 ? evt.Gift.DeltaAmount : evt.Gift.Amount)}",
            LiveEventType.Like => $"{user} • +{Math.Max(0, evt.Likes)} curtidas",
            LiveEventType.Follow => $"{user} seguiu",
            LiveEventType.Share => $"{user} compartilhou",
            LiveEventType.Comment => $"{user}: {evt.Comment}",
            LiveEventType.Subscribe => $"{user} virou Super Fã",
            LiveEventType.Join => $"{user} entrou",
            LiveEventType.Timer => "Temporizador executado",
            LiveEventType.ViewerCount => $"{_sessionViewers} espectadores",
            LiveEventType.Connected => "LIVE conectada",
            LiveEventType.Disconnected => "LIVE desconectada",
            LiveEventType.LiveEnded => "LIVE encerrada",
            _ => evt.Type.ToString()
        };
        // Keeps the text pushed to the game at 96 characters at most.
        if (_lastInteraction.Length > 96) _lastInteraction = _lastInteraction[..96];
    }

    /// <summary>
    /// Follow, Share, Comment, Join and Subscribe count at least 1 each, and Timer counts 1.
    /// Connection and viewer events count 0, so they never appear in SessionEventCounts.
    /// </summary>
    private static long InteractionUnits(LiveEvent evt)
        => evt.Type switch
        {
            LiveEventType.Like => Math.Max(0, evt.Likes),
            LiveEventType.Gift when evt.Gift is not null => Math.Max(1, evt.Gift.DeltaAmount > 0 ? evt.Gift.DeltaAmount : evt.Gift.Amount),
            LiveEventType.Follow or LiveEventType.Share or LiveEventType.Comment or LiveEventType.Join or LiveEventType.Subscribe => Math.Max(1, evt.InteractionCount),
            LiveEventType.Timer => 1,
            _ => 0
        };

    /// <summary>
    /// Prefers the nickname, then the unique id with exactly one leading @, then a fixed
    /// placeholder.
    /// </summary>
    private static string DisplayUser(LiveUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.Nickname)) return user.Nickname.Trim();
        if (!string.IsNullOrWhiteSpace(user.UniqueId)) return "@" + user.UniqueId.Trim().TrimStart('@');
        return "Usuário TikTok";
    }

    /// <summary>
    /// Parses with the invariant culture, so "0.05" works whatever the OS locale is. The result is
    /// clamped to 0..100, and a missing or unparsable setting yields 0.
    /// </summary>
    private async Task<double> LoadGiftBrlRateAsync()
        => double.TryParse(await _db.GetSettingAsync("gift_brl_per_coin_estimate"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate)
            ? Math.Clamp(rate, 0, 100)
            : 0;

    /// <summary>
    /// Rankings are limited to the top 3 entries the overlay currently holds.
    /// </summary>
    private Task<bool> PushLiveContextAsync(CancellationToken ct = default)
        => _bridge.SendLiveContextAsync(new LiveContextMessage
        {
            Streamer = _live.Username,
            TotalLikes = Interlocked.Read(ref _sessionLikes),
            Viewers = Volatile.Read(ref _sessionViewers),
            LastInteraction = _lastInteraction,
            TopLikers = _overlay.State.TopLikers.Take(3).Select(x => new LiveRankEntry { Username = x.Username, Nickname = x.Nickname, Amount = x.Amount }).ToList(),
            TopGifters = _overlay.State.TopGifters.Take(3).Select(x => new LiveRankEntry { Username = x.Username, Nickname = x.Nickname, Amount = x.Amount }).ToList()
        }, ct);

    private void SignalLiveContext()
    {
        // The flag is set before the signal, so the worker sees it as dirty after waking.
        Interlocked.Exchange(ref _liveContextDirty, 1);
        try
        {
            // The count check avoids most over-releases; the catch covers the race where two
            // threads both see 0.
            if (_liveContextSignal.CurrentCount == 0) _liveContextSignal.Release();
        }
        catch (SemaphoreFullException) { }
    }

    private async Task LiveContextLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _liveContextSignal.WaitAsync(ct);
                // The 180 ms debounce lets a burst of events collapse into a single push.
                await Task.Delay(180, ct);
                // Clearing the flag before pushing means an event that arrives during the push
                // sets it again rather than being lost.
                if (Interlocked.Exchange(ref _liveContextDirty, 0) == 0) continue;
                await PushLiveContextAsync(ct);
                if (Volatile.Read(ref _liveContextDirty) != 0)
                {
                    // Re-arms the signal when events arrived mid-push, so they are sent on the
                    // next pass.
                    try { if (_liveContextSignal.CurrentCount == 0) _liveContextSignal.Release(); }
                    catch (SemaphoreFullException) { }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                AppLogger.Error("Runtime.LiveContext", "Falha atualizando contexto agregado no GTA.", ex);
                // Backs off 500 ms after a failure. The flag was already cleared, so the failed
                // state is resent only after the next event.
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Simulated events take the full path, including persistence, telemetry and rule execution.
    /// </summary>
    public Task SimulateAsync(LiveEvent evt) => HandleLiveEventAsync(evt);
    /// <summary>
    /// Returns a snapshot ordered newest first.
    /// </summary>
    public IReadOnlyList<LiveEvent> RecentEvents() => _recent.ToArray().Reverse().ToArray();
    /// <summary>
    /// A null scope counts as "koth". Global rules always match; other rules match only when the
    /// active mode is one of the three known modes and equals their scope, so with mode "none" only
    /// global rules run.
    /// </summary>
    private static bool RuleMatchesMode(EventRule rule, string activeMode)
    {
        var scope = (rule.ModeScope ?? "koth").Trim().ToLowerInvariant();
        if (scope == "global") return true;
        var active = activeMode is "koth" or "orbit" or "syndicate";
        if (!active) return false;
        return string.Equals(scope, activeMode, StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        // Workers are stopped before the components they call are disposed.
        _runtimeCts?.Cancel();
        try { _ruleVersionCts.Cancel(); } catch { }
        if (_timerWorker is not null) { try { await _timerWorker; } catch { } }
        // Extra wake-up for the context worker; the cancelled token already ends its wait, and a
        // full semaphore throws here and is ignored.
        try { _liveContextSignal.Release(); } catch { }
        if (_liveContextWorker is not null) { try { await _liveContextWorker; } catch { } }
        // Closes any open session while the database is still usable.
        try { await FinalizeLiveSessionAsync(); } catch { }
        await _live.DisposeAsync();
        await _bridge.DisposeAsync();
        await _overlay.DisposeAsync();
        // Semaphores and token sources are disposed last, after both workers have finished using
        // them.
        _eventConcurrency.Dispose();
        _liveContextSignal.Dispose();
        _runtimeCts?.Dispose();
        _ruleVersionCts.Dispose();
    }
}
