/*
 * Runs a small HTTP/1.1 server on the loopback address that feeds a browser-source overlay. Live
 * events and settings pushed in through the public methods are folded into one shared OverlayState
 * under a single lock. Each request to /api/state gets a cloned snapshot of that state, plus the
 * stored editor JSON and custom CSS. Each state-changing method ends by calling Touch, which bumps
 * a revision counter and raises Changed after the lock is released. StartAsync must run before
 * anything is served: it binds the listener and hands accepting to a background loop that serves
 * one request per connection, up to 32 at a time. Besides state, the server returns the overlay
 * page itself, allowlisted module scripts and media, and files from a few fixed folders, and it
 * grants cross-origin access to module state only to a short list of origins.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Infrastructure.Overlay;

/// <summary>
/// Owns both the live overlay state and the listener; the background loop runs until its token is
/// cancelled or the listener is stopped, and DisposeAsync does both.
/// </summary>
public sealed class OverlayServer : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, which the overlay page reads (state.topGifters,
    /// r.overlayWidth). The string enum converter writes enums such as rule triggers and event
    /// types as names, which the page lower-cases and compares with words like gift or comment.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// Minimum gap between rebuilds of the top-gifter, top-liker and recent-viewer lists. Events
    /// arriving inside the window leave those lists as they were until a later event or snapshot
    /// falls outside it.
    /// </summary>
    private static readonly TimeSpan DerivedRefreshInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// How often stale viewers are swept out of the recent-viewer map. The sweep runs from
    /// AddLiveEvent and Snapshot, not on a timer of its own.
    /// </summary>
    private static readonly TimeSpan ViewerPruneInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A viewer whose last event timestamp is more than this far behind the sweep time is dropped,
    /// so one who last interacted 21 minutes ago disappears at the next sweep.
    /// </summary>
    private static readonly TimeSpan ViewerRetention = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Supplies the upload folder for assets and the folder served under /catalog-cache/.
    /// </summary>
    private readonly GarriBex.Infrastructure.Paths.AppPaths _paths;
    /// <summary>
    /// Already clamped by the constructor; BaseUrl and Url are built from it.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// Linked to the token given to StartAsync, so cancelling either that token or calling
    /// DisposeAsync stops the accept loop; its token is also passed to every request handler.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Bound to IPAddress.Loopback, so only clients on this machine can connect.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Non-null once a start has succeeded. StartAsync uses it as its already-started guard, and it
    /// stays set even after the loop has ended on an error.
    /// </summary>
    private Task? _serverWorker;
    /// <summary>
    /// 0 until DisposeAsync first runs, then 1; swapped atomically so a second dispose call returns
    /// at once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Incremented by Touch on every change and copied into each snapshot. The overlay page puts it
    /// into the render key for single-widget views, so those redraw whenever any state changes.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Per-user running coin totals keyed by user id, or by unique id when the id is blank,
    /// compared without regard to case; the source for State.TopGifters.
    /// </summary>
    private readonly ConcurrentDictionary<string, OverlayRank> _giftCoins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-user running like totals with the same keys; the source for State.TopLikers.
    /// </summary>
    private readonly ConcurrentDictionary<string, OverlayRank> _likeTotals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest interaction per user, pruned after ViewerRetention; the source for
    /// State.RecentViewers.
    /// </summary>
    private readonly ConcurrentDictionary<string, OverlayViewer> _recentViewers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards State, the dictionaries that feed it, the editor JSON, the custom CSS, the BRL rate
    /// and both refresh timestamps. Every public mutator takes it and calls Touch only after
    /// leaving it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Caps concurrent request handlers at 32. The accept loop takes a slot without waiting and
    /// closes the connection outright when none is free.
    /// </summary>
    private readonly SemaphoreSlim _clientSlots = new(32, 32);
    /// <summary>
    /// BRL per coin, clamped to 0–100 by SetGiftBrlRate and multiplied by the session coin total
    /// whenever either of them changes.
    /// </summary>
    private double _giftBrlPerCoinEstimate;
    /// <summary>
    /// Only ever holds text that JsonDocument has parsed, or "{}", so /api/state can embed it as a
    /// JSON element rather than a string.
    /// </summary>
    private string _editorJson = "{}";
    private string _customCss = "";
    /// <summary>
    /// MinValue makes the first refresh after a start or SetStreamer run immediately, because any
    /// real time minus MinValue exceeds the interval.
    /// </summary>
    private DateTimeOffset _lastDerivedRefreshAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Same MinValue rule for the viewer sweep: the first call after a reset always prunes.
    /// </summary>
    private DateTimeOffset _lastViewerPruneAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Changed in place under _stateLock. Snapshot copies its lists under that lock before they are
    /// serialized.
    /// </summary>
    public OverlayState State { get; } = new();
    /// <summary>
    /// Set after the listener starts; cleared if the accept loop fails or on dispose.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Holds the message from a failed start or a crashed accept loop; cleared again by a
    /// successful start.
    /// </summary>
    public string? StartError { get; private set; }
    public string PublicKey => "local";
    /// <summary>
    /// Read under _stateLock, the same lock SetLocalConfiguration writes under.
    /// </summary>
    public string CustomCss { get { lock (_stateLock) return _customCss; } }
    public string EditorJson { get { lock (_stateLock) return _editorJson; } }
    public string BaseUrl => $"http://127.0.0.1:{_port}";
    /// <summary>
    /// The address a browser source loads; /overlay/, /overlay and / all return the same page.
    /// </summary>
    public string Url => BaseUrl + "/overlay/";
    /// <summary>
    /// Raised synchronously on whichever thread made the change, including the accept-loop thread
    /// after a failure, so a slow handler delays that caller.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Applied to State.Rules on every snapshot. While it is unset the served state has an empty
    /// rule list, so no rule cards appear.
    /// </summary>
    public Func<IEnumerable<EventRule>, List<EventRule>>? FilterRules { get; set; }
    /// <summary>
    /// Asked only for actions whose Item is set; a null or blank result keeps the action's existing
    /// preview URL.
    /// </summary>
    public Func<RuleActionDefinition, string>? ResolveActionImage { get; set; }
    /// <summary>
    /// Answers /modules/state/{channel}. When it is unset or returns null, the response is
    /// {"status":"Unavailable"}.
    /// </summary>
    public Func<string, object?>? ModuleSnapshot { get; set; }

    /// <summary>
    /// Changes no state but bumps the revision and raises Changed. Because FilterRules runs on
    /// every snapshot, the next /api/state poll already reflects a new policy.
    /// </summary>
    public void NotifyPolicyChanged() => Touch();

    /// <summary>
    /// The port is clamped into 1025–65535, so 80 becomes 1025 and 70000 becomes 65535. Nothing is
    /// bound until StartAsync runs.
    /// </summary>
    public OverlayServer(GarriBex.Infrastructure.Paths.AppPaths paths, int port = 32146) { _paths = paths; _port = Math.Clamp(port, 1025, 65535); }
    /// <summary>
    /// Built once and shared by every JSON response this server writes.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Binds synchronously and returns a completed task, while the accept loop runs on the thread
    /// pool. A second call after a successful start does nothing. A call after a failed start tries
    /// again, because the worker is still null.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        if (_serverWorker is not null) return Task.CompletedTask;
        // A fresh linked source per attempt, so disposing the server or cancelling the caller's
        // token both end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Loopback only. If the port is already in use, Start throws and the catch below
            // records StartError instead of letting the exception out.
            _listener = new TcpListener(IPAddress.Loopback, _port);
            // Backlog of 64 connections waiting to be accepted; this is separate from the 32
            // handler slots.
            _listener.Start(64);
            IsRunning = true; StartError = null;
            // Started with CancellationToken.None so the task always runs; if the caller's token
            // is already cancelled, the loop sees it at once and exits.
            _serverWorker = Task.Run(() => ServerLoopAsync(_cts.Token), CancellationToken.None);
            AppLogger.Info("Overlay", "Overlay local iniciado em " + Url);
        }
        catch (Exception ex) { IsRunning = false; StartError = $"Não foi possível iniciar o overlay local na porta {_port}: {ex.Message}"; AppLogger.Error("Overlay", StartError, ex); }
        // Raised after success and after failure alike, so listeners can read IsRunning and
        // StartError either way.
        Changed?.Invoke();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Starts only when nothing is running and no worker exists. After the accept loop has crashed
    /// the worker is still set, so this returns false without restarting.
    /// </summary>
    public async Task<bool> EnsureReadyAsync(CancellationToken ct = default)
    {
        if (!IsRunning && _serverWorker is null) await StartAsync(ct);
        return IsRunning;
    }
    public void SetLocalConfiguration(string customCss, string? editorJson)
    {
        lock (_stateLock)
        {
            // A null CSS value becomes empty; the CSS is stored even when the editor JSON below is
            // rejected.
            _customCss = customCss ?? "";
            // A null or blank editor argument leaves the previous editor JSON untouched rather
            // than clearing it.
            if (!string.IsNullOrWhiteSpace(editorJson))
            {
                // Parsed only to check it and then discarded. Malformed text replaces any earlier
                // editor JSON with "{}" rather than keeping the old value.
                try { using var _ = JsonDocument.Parse(editorJson); _editorJson = editorJson; }
                catch { _editorJson = "{}"; }
            }
        }
        // Called outside the lock, like every Touch call, so Changed handlers run without holding
        // _stateLock.
        Touch();
    }
    /// <summary>
    /// Everything is kept in memory through SetLocalConfiguration. The result is always success,
    /// and nothing here writes to disk.
    /// </summary>
    public Task<(bool Success, string Message)> SaveConfigurationAsync(string customCss, string? editorJson = null, CancellationToken ct = default)
    {
        SetLocalConfiguration(customCss ?? "", editorJson);
        return Task.FromResult((true, "Overlay salvo localmente. A fonte localhost já está atualizada."));
    }
    /// <summary>
    /// Copies a local file into the overlay asset folder and returns its absolute loopback URL,
    /// which the /assets/ route serves back. Returns null when the file does not exist, and throws
    /// InvalidOperationException for a disallowed extension or a file over 50 MB.
    /// </summary>
    public async Task<string?> UploadAssetAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath)) return null;
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        // The extension check ignores case, so photo.PNG passes as .png.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase){ ".png",".jpg",".jpeg",".webp",".gif",".mp4",".webm",".wav",".mp3",".ogg" };
        if (!allowed.Contains(ext)) throw new InvalidOperationException("Use PNG/JPG/WEBP/GIF, MP4/WEBM ou WAV/MP3/OGG.");
        // 50 MB here is 52,428,800 bytes; a file of exactly that size is accepted.
        var info = new FileInfo(filePath); if (info.Length > 50L * 1024 * 1024) throw new InvalidOperationException("O arquivo deve ter no máximo 50 MB.");
        // Creates the asset folder when it is missing and does nothing when it exists.
        Directory.CreateDirectory(_paths.OverlayAssets);
        // Any character that is not a letter, digit, hyphen or underscore becomes an underscore,
        // so "My Clip!.mp4" yields the base My_Clip_. Non-ASCII letters are kept, and the URL
        // escaping below covers them.
        string safeBase = new string(Path.GetFileNameWithoutExtension(filePath).Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        // Only reached when the base is empty, for example a file named .png, whose name without
        // the extension has no characters.
        if (string.IsNullOrWhiteSpace(safeBase)) safeBase = "asset";
        // A UTC timestamp to the millisecond plus a dashless GUID keeps names unique even when the
        // same file is uploaded twice; the timestamp prefix also orders uploads by time.
        string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}_{safeBase}{ext}";
        string local = Path.Combine(_paths.OverlayAssets, name);
        // Copies with the caller's token. File.Create overwrites an existing file, though the
        // unique name makes a clash unlikely.
        await using (var input = File.OpenRead(filePath)) await using (var output = File.Create(local)) await input.CopyToAsync(output, ct);
        // The name is percent-escaped here and unescaped again by the /assets/ handler before the
        // file lookup.
        return BaseUrl + "/assets/" + Uri.EscapeDataString(name);
    }
    /// <summary>
    /// Starts a new session: every counter, feed, ranking and alert is cleared and the session
    /// clock restarts. Rules, widgets, progress and the BRL rate are left as they were.
    /// </summary>
    public void SetStreamer(string? streamer)
    {
        lock (_stateLock)
        {
            State.Streamer = streamer;
            // The sessionTimer widget on the page counts up from this instant.
            State.SessionStartedAt = DateTimeOffset.UtcNow;
            State.Viewers = 0; State.Likes = 0; State.GiftCoins = 0; State.GiftBrlEstimate = 0;
            State.LastEvent = null; State.Feed.Clear(); State.TopGifters.Clear(); State.TopLikers.Clear();
            State.RecentViewers.Clear(); State.Alert = null; State.Media = null; State.ActionFeed.Clear();
            _giftCoins.Clear(); _likeTotals.Clear(); _recentViewers.Clear();
            // Reset so the first event of the new session rebuilds the rankings and prunes at
            // once.
            _lastDerivedRefreshAt = DateTimeOffset.MinValue; _lastViewerPruneAt = DateTimeOffset.MinValue;
        }
        Touch();
    }
    /// <summary>
    /// The list is stored by reference, not copied, and a null becomes an empty list.
    /// </summary>
    public void SetRules(List<EventRule> rules) { lock (_stateLock) { State.Rules = rules ?? new(); } Touch(); }
    public void SetWidgets(List<OverlayWidgetConfig> widgets) { lock (_stateLock) { State.Widgets = widgets ?? new(); } Touch(); }
    /// <summary>
    /// Progress is stored without rounding or clamping; the page rounds it to a whole percent.
    /// </summary>
    public void SetProgress(double progress, string? state) { lock (_stateLock) { State.Progress = progress; State.GameState = state; } Touch(); }
    /// <summary>
    /// Clamps the rate into 0–100 and recomputes the estimate at once. With 1,200 coins so far and
    /// a rate of 0.05, the estimate becomes 60.
    /// </summary>
    public void SetGiftBrlRate(double rate) { lock (_stateLock) { _giftBrlPerCoinEstimate = Math.Clamp(rate, 0, 100); State.GiftBrlEstimate = State.GiftCoins * _giftBrlPerCoinEstimate; } Touch(); }
    /// <summary>
    /// Folds one live event into the counters, rankings, viewer map and feed under the lock, then
    /// signals the change. One event can count toward several of these, for example a gift that
    /// also reports a viewer count.
    /// </summary>
    public void AddLiveEvent(LiveEvent evt)
    {
        lock (_stateLock)
        {
            // Users are keyed by Id, or by UniqueId when Id is blank. An event with both blank
            // still updates the totals but adds no ranking or viewer entry.
            string key = string.IsNullOrWhiteSpace(evt.User.Id) ? evt.User.UniqueId : evt.User.Id;
            // Overwrites the user's entry, so only the latest interaction type and timestamp are
            // kept. LastSeenAt is the event's own timestamp, so an event stamped long ago can be
            // pruned at the next sweep.
            if (!string.IsNullOrWhiteSpace(key))
                _recentViewers[key] = new OverlayViewer { Id = key, Username = evt.User.UniqueId, Nickname = evt.User.Nickname, AvatarUrl = evt.User.AvatarUrl, LastInteraction = evt.Type.ToString(), LastSeenAt = evt.Timestamp };
            // A ViewerCount event overwrites the viewer count even when it carries 0. Other events
            // only update it when they report a positive count.
            if (evt.Type == LiveEventType.ViewerCount || evt.ViewerCount > 0) State.Viewers = Math.Max(0, evt.ViewerCount);
            // Any Like event, or any other event carrying likes, enters this block; a negative
            // like count adds nothing to the total.
            if (evt.Type == LiveEventType.Like || evt.Likes > 0)
            {
                State.Likes += Math.Max(0, evt.Likes);
                // The ranking keeps a running sum but takes name and avatar from the newest event:
                // 15 likes then 10 likes give Amount 25 under the latest nickname.
                if (!string.IsNullOrWhiteSpace(key) && evt.Likes > 0)
                    _likeTotals.AddOrUpdate(key, _ => RankFrom(evt, evt.Likes), (_, old) => RankFrom(evt, old.Amount + evt.Likes));
            }
            if (evt.Type == LiveEventType.Gift && evt.Gift is not null)
            {
                // A DeltaAmount below 1 counts as one gift, so a combo update carrying 0 still
                // counts once.
                int count = Math.Max(1, evt.Gift.DeltaAmount);
                // Coin value times count, in 64-bit arithmetic because the cast comes before the
                // multiply: 5 coins × 3 adds 15, and negative coin values add nothing.
                long coins = (long)Math.Max(0, evt.Gift.Coins) * count;
                State.GiftCoins += coins;
                // Recomputed from the whole total each time instead of being accumulated, so it
                // always equals the current total times the current rate.
                State.GiftBrlEstimate = State.GiftCoins * _giftBrlPerCoinEstimate;
                // Gifts worth zero coins create no ranking entry.
                if (!string.IsNullOrWhiteSpace(key) && coins > 0)
                    _giftCoins.AddOrUpdate(key, _ => RankFrom(evt, coins), (_, old) => RankFrom(evt, old.Amount + coins));
            }
            // Newest first, so LastEvent and Feed[0] are the same event.
            State.LastEvent = evt; State.Feed.Insert(0, evt);
            // Keeps the 200 newest: at 201 entries, the single oldest one at index 200 is removed.
            if (State.Feed.Count > 200) State.Feed.RemoveRange(200, State.Feed.Count - 200);
            // Runs inside the lock because it reads the dictionaries and replaces State lists that
            // Snapshot copies.
            RefreshDerivedStateMaybe(DateTimeOffset.UtcNow);
        }
        Touch();
    }
    /// <summary>
    /// Does two throttled jobs under the caller's lock: sweeping stale viewers every 30 seconds,
    /// and rebuilding the top lists at most every 250 ms. With force set, both run regardless of
    /// the timestamps. For example, events at 0 ms and 100 ms rebuild only once, and a snapshot at
    /// 300 ms rebuilds again.
    /// </summary>
    private void RefreshDerivedStateMaybe(DateTimeOffset now, bool force = false)
    {
        // Presence expiry must run even when no overlay dashboard is polling /api/state.
        if (force || now - _lastViewerPruneAt >= ViewerPruneInterval)
        {
            // Keys are copied into an array first, so the dictionary is not changed while it is
            // being enumerated.
            foreach (var stale in _recentViewers.Where(x => now - x.Value.LastSeenAt > ViewerRetention).Select(x => x.Key).ToArray())
                _recentViewers.TryRemove(stale, out _);
            _lastViewerPruneAt = now;
        }

        // Rankings and snapshot clones are refreshed at a capped frequency so
        // chat/gift bursts do not allocate and sort on every event.
        if (!force && now - _lastDerivedRefreshAt < DerivedRefreshInterval) return;

        // Top 10 by total. The clones detach the published entries from the objects stored in the
        // dictionary.
        State.TopGifters = _giftCoins.Values.OrderByDescending(x => x.Amount).Take(10).Select(CloneRank).ToList();
        State.TopLikers = _likeTotals.Values.OrderByDescending(x => x.Amount).Take(10).Select(CloneRank).ToList();
        // The 20 most recently seen viewers, newest first.
        State.RecentViewers = _recentViewers.Values.OrderByDescending(x => x.LastSeenAt).Take(20).Select(CloneViewer).ToList();
        _lastDerivedRefreshAt = now;
    }

    /// <summary>
    /// Builds a fresh rank object each time, so AddOrUpdate replaces the stored value rather than
    /// changing it. The amount passed in is already the new total.
    /// </summary>
    private static OverlayRank RankFrom(LiveEvent evt, long amount) => new() { Username = evt.User.UniqueId, Nickname = evt.User.Nickname, AvatarUrl = evt.User.AvatarUrl, Amount = amount };
    private static OverlayRank CloneRank(OverlayRank x) => new() { Username = x.Username, Nickname = x.Nickname, AvatarUrl = x.AvatarUrl, Amount = x.Amount };
    private static OverlayViewer CloneViewer(OverlayViewer v) => new() { Id = v.Id, Username = v.Username, Nickname = v.Nickname, AvatarUrl = v.AvatarUrl, LastInteraction = v.LastInteraction, LastSeenAt = v.LastSeenAt };
    /// <summary>
    /// Puts an arbitrary payload on the overlay state. A kind of media, in any letter case,
    /// replaces State.Media; every other kind replaces State.Alert. Each message gets a new id and
    /// a UTC timestamp. The returned task is already complete.
    /// </summary>
    public Task BroadcastCustomAsync(string kind, object payload)
    {
        lock (_stateLock)
        {
            var message = new { Id = Guid.NewGuid().ToString("N"), Kind = kind, Payload = payload, At = DateTimeOffset.UtcNow };
            if (string.Equals(kind, "media", StringComparison.OrdinalIgnoreCase)) State.Media = message;
            else State.Alert = message;
        }
        Touch(); return Task.CompletedTask;
    }

    /// <summary>
    /// Records a fired rule in the action feed and makes it the current alert.
    /// </summary>
    public void ShowRuleExecution(RuleExecution execution)
    {
        lock (_stateLock)
        {
            var user = execution.SourceEvent.User;
            // Up to four action labels, each the action's Name or, when that is blank, its raw
            // action id; blank labels are dropped.
            var actions = execution.Rule.Actions.Select(a => string.IsNullOrWhiteSpace(a.Name) ? a.Action : a.Name).Where(x => !string.IsNullOrWhiteSpace(x)).Take(4).ToArray();
            // Two actions named Boost and Flip show as "Boost + Flip". With no usable label, the
            // rule name is shown; a Times value below 1 is shown as 1.
            State.ActionFeed.Insert(0, new() { Username = user.UniqueId, Nickname = user.Nickname, Action = actions.Length == 0 ? execution.Rule.Name : string.Join(" + ", actions), Quantity = Math.Max(1, execution.Times), At = DateTimeOffset.UtcNow });
            // Keeps the 60 newest entries.
            if (State.ActionFeed.Count > 60) State.ActionFeed.RemoveRange(60, State.ActionFeed.Count - 60);
            // Replaces whatever alert was current, including one set by BroadcastCustomAsync;
            // Times is passed through here without the floor of 1.
            State.Alert = new { Id = Guid.NewGuid().ToString("N"), Kind = "rule", At = DateTimeOffset.UtcNow, Source = execution.SourceEvent.User, Gift = execution.SourceEvent.Gift, Likes = execution.SourceEvent.Likes, Rule = new { execution.Rule.Name, execution.Rule.Trigger, execution.Rule.TriggerLabel, execution.Rule.Threshold, execution.Rule.TriggerImageUrl, execution.Rule.Actions, Times = execution.Times } };
        }
        Touch();
    }
    /// <summary>
    /// The increment is atomic because Touch runs outside _stateLock; Changed is raised on the
    /// caller's thread.
    /// </summary>
    private void Touch() { Interlocked.Increment(ref _revision); Changed?.Invoke(); }
    /// <summary>
    /// Builds the object serialized for /api/state. Scalars are copied, lists are copied into new
    /// lists, and rankings and viewers are cloned, all under the lock, so serialization afterwards
    /// cannot see a list change mid-write. Rules go through PresentationRules on every call.
    /// </summary>
    private OverlayState Snapshot()
    {
        lock (_stateLock)
        {
            // Lets polling alone keep the rankings current and expire viewers when no events
            // arrive.
            RefreshDerivedStateMaybe(DateTimeOffset.UtcNow);
            // Revision is read with Interlocked to pair with the increment in Touch.
            return new OverlayState
            {
                Streamer=State.Streamer,Viewers=State.Viewers,Likes=State.Likes,GiftCoins=State.GiftCoins,GiftBrlEstimate=State.GiftBrlEstimate,Progress=State.Progress,GameState=State.GameState,LastEvent=State.LastEvent,Alert=State.Alert,Media=State.Media,SessionStartedAt=State.SessionStartedAt,
                Feed=State.Feed.ToList(),Rules=PresentationRules(),Widgets=State.Widgets.ToList(),TopGifters=State.TopGifters.Select(CloneRank).ToList(),TopLikers=State.TopLikers.Select(CloneRank).ToList(),RecentViewers=State.RecentViewers.Select(CloneViewer).ToList(),ActionFeed=State.ActionFeed.ToList(),Revision=Interlocked.Read(ref _revision),UpdatedAt=DateTimeOffset.UtcNow
            };
        }
    }
    /// <summary>
    /// Returns the rules the overlay may show, with image URLs a browser can load. The list is
    /// whatever FilterRules returns, or empty when it is unset, and its rules and actions are
    /// rewritten in place.
    /// </summary>
    private List<EventRule> PresentationRules()
    {
        // FilterRules receives State.Rules itself. The image URLs below are written onto the rules
        // it returns, so rule objects it passes through unchanged from State.Rules carry the
        // rewritten URLs afterwards.
        var rules = FilterRules?.Invoke(State.Rules) ?? [];
        foreach (var rule in rules)
        {
            // Trigger, background and decor images all go through the same URL mapping.
            rule.TriggerImageUrl = BrowserImageUrl(rule.TriggerImageUrl);
            rule.OverlayBackgroundImageUrl = BrowserImageUrl(rule.OverlayBackgroundImageUrl);
            rule.OverlayDecorImageUrl = BrowserImageUrl(rule.OverlayDecorImageUrl);
            foreach (var action in rule.Actions)
            {
                // Only actions with an Item consult ResolveActionImage; a missing delegate or a
                // null result also yields an empty string.
                string resolved = string.IsNullOrWhiteSpace(action.Item) ? "" : ResolveActionImage?.Invoke(action) ?? "";
                // Falls back to the stored preview when nothing was resolved, then maps whichever
                // one is used to a browser URL.
                string preview = string.IsNullOrWhiteSpace(resolved) ? action.PreviewImageUrl : resolved;
                action.PreviewImageUrl = BrowserImageUrl(preview);
            }
        }
        return rules;
    }
    /// <summary>
    /// Maps app-internal image addresses to routes this server serves. Anything else, including
    /// ordinary http URLs, comes back trimmed but otherwise unchanged, and null becomes empty.
    /// </summary>
    private static string BrowserImageUrl(string? value)
    {
        string url = (value ?? "").Trim();
        // URLs on the catalog host keep only their path, under /catalog-cache, which serves the
        // CatalogImages folder: an absolute URL there with path /cars/a.png becomes
        // /catalog-cache/cars/a.png, and any query or fragment is dropped.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Host == "catalog.garribex.local") return "/catalog-cache" + parsed.AbsolutePath;
        // Application pack URIs under Assets/Catalog become /catalog/ plus the rest of the path,
        // served from WebUI/catalog, so ".../Assets/Catalog/adder.png" becomes /catalog/adder.png.
        if (url.StartsWith("pack://application:,,,/Assets/Catalog/", StringComparison.OrdinalIgnoreCase)) return "/catalog/" + url["pack://application:,,,/Assets/Catalog/".Length..];
        return url;
    }
    /// <summary>
    /// Accepts connections until cancelled and gives each one to its own pool task. Cancellation
    /// and a stopped listener end the loop quietly. Any other failure marks the server stopped,
    /// records StartError and raises Changed.
    /// </summary>
    private async Task ServerLoopAsync(CancellationToken ct)
    {
        // Wait(0) never blocks: with 32 handlers busy, the new connection is closed at once. The
        // slot is released in finally, so a failing handler still frees it. Task.Run gets
        // CancellationToken.None so the task, and with it the release, always runs once a slot has
        // been taken.
        try { while (!ct.IsCancellationRequested && _listener is not null) { var client = await _listener.AcceptTcpClientAsync(ct); if (!_clientSlots.Wait(0)) { client.Dispose(); continue; } _ = Task.Run(async () => { try { await HandleClientAsync(client, ct); } finally { _clientSlots.Release(); } }, CancellationToken.None); } }
        catch (OperationCanceledException) { } catch (ObjectDisposedException) { }
        catch (Exception ex) { IsRunning = false; StartError = "Servidor local de overlay parou: " + ex.Message; AppLogger.Error("Overlay", StartError, ex); Changed?.Invoke(); }
    }
    /// <summary>
    /// Serves exactly one request per connection and closes it; every response says Connection:
    /// close. Only the request line and headers are read. Routes are tried in a fixed order: module
    /// state with its origin check, OPTIONS elsewhere, allowlisted module files, the overlay page,
    /// health, state, the static folders, then 404. Errors are logged at info level and the
    /// connection is dropped.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            // Disables Nagle's algorithm so the small header write is sent without waiting for
            // more data.
            client.NoDelay = true;
            try
            {
                using var stream = client.GetStream();
                // ASCII with a 4 KB buffer for the request line and headers; leaveOpen lets the
                // response be written to the same stream afterwards.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                var first = await reader.ReadLineAsync(ct);
                // An empty or missing request line closes the connection without any response.
                if (string.IsNullOrWhiteSpace(first)) return;
                string? origin = null;
                // Reads headers until the blank line; a null at end of stream also ends the loop
                // because it fails the pattern. Only Origin is kept, and a repeated Origin header
                // overrides the earlier one.
                while (await reader.ReadLineAsync(ct) is { Length: > 0 } header)
                {
                    if (header.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                        origin = header[7..].Trim();
                }
                // Method and target come from the request line; the HTTP version is ignored.
                var parts = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Anything other than GET, HEAD or OPTIONS, or a request line with no target, gets
                // 405.
                if (parts.Length < 2 || (parts[0] is not ("GET" or "HEAD" or "OPTIONS")))
                {
                    // head is worked out inline because it has not been set yet, so a malformed
                    // HEAD line still gets headers only.
                    await WriteTextAsync(stream, 405, "text/plain; charset=utf-8", "Method Not Allowed", ct, head: parts.Length > 0 && parts[0] == "HEAD"); return;
                }
                // The query string is dropped before routing, so /api/state?x=1 routes as
                // /api/state.
                var requestTarget = parts[1].Split('?', 2)[0];
                bool head = parts[0] == "HEAD";
                // Module state is the only route with an origin check and a CORS preflight, and it
                // is matched before the OPTIONS rejection below.
                if (requestTarget.StartsWith("/modules/state/", StringComparison.Ordinal))
                {
                    // A request whose Origin fails TryGetAllowedModuleOrigin gets 403, sent with
                    // the reason text Error because WriteBytesAsync names only 200, 404 and 405.
                    if (!TryGetAllowedModuleOrigin(origin, out var allowedOrigin))
                    {
                        await WriteTextAsync(stream, 403, "text/plain; charset=utf-8", "Origin not allowed", ct, head);
                        return;
                    }
                    // Reached only after the origin check, so a preflight from a refused origin
                    // has already received 403.
                    if (parts[0] == "OPTIONS")
                    {
                        // The preflight gets 204 with the allowed origin echoed back and the
                        // private-network grant.
                        await WriteModulePreflightAsync(stream, allowedOrigin, ct);
                        return;
                    }
                    // The channel is the rest of the path, percent-decoded, so
                    // /modules/state/a%20b asks for channel "a b".
                    string channel = Uri.UnescapeDataString(requestTarget["/modules/state/".Length..]);
                    // The JSON carries the matched origin, or * for requests without an Origin,
                    // plus the private-network header, and is sent with no-store.
                    await WriteJsonAsync(stream, 200, ModuleSnapshot?.Invoke(channel) ?? new { status = "Unavailable" }, ct, head, allowedOrigin, allowPrivateNetwork: true); return;
                }
                // OPTIONS on any other route gets 404 with a body, since no other route answers a
                // preflight.
                if (parts[0] == "OPTIONS")
                {
                    await WriteTextAsync(stream, 404, "text/plain; charset=utf-8", "Not Found", ct, false);
                    return;
                }
                // Module files are served only when the exact relative path is listed or matches
                // one of the patterns; any other /modules/ path falls through the remaining checks
                // to the final 404.
                if (requestTarget.StartsWith("/modules/", StringComparison.Ordinal))
                {
                    string relative = requestTarget["/modules/".Length..];
                    // Script and page files are read as text and sent through WriteTextAsync with
                    // no-store caching, so changes on disk show on the next load. A listed file
                    // missing on disk falls through to 404.
                    if (relative is "game.html" or "game3d.js" or "game.js" or "game-presentation.js" or "vendor/GLTFLoader.js" or "battle.html" or "battle3d.js" or "battle-detail.js" or "battle-render.js" or "battle-client.js" or "battle-camera.js" or "battle-podium.js" or "battle-assets.js" or "battle-environments.js" or "battle-presentation.js" or "battle-jamal-motion.js" or "battle-ocean.js" or "battle-dance.js" or "battle-audio.js" or "vendor/RoundedBoxGeometry.js" or "battle-weapons.js" or "battle-rig-utils.js" or "vendor/HDRLoader.js" or "battle-pbr.js" or "vendor/SkeletonUtils.js" or "vendor/BufferGeometryUtils.js" or "vendor/three.module.min.js" or "vendor/three.core.min.js")
                    {
                        string path = Path.Combine(AppContext.BaseDirectory, "WebUI", "modules", relative);
                        if (File.Exists(path))
                        {
                            // Only .js and .html names are listed, so the extension alone picks
                            // the content type.
                            string contentType = relative.EndsWith(".js") ? "text/javascript; charset=utf-8" : "text/html; charset=utf-8";
                            await WriteTextAsync(stream, 200, contentType, await File.ReadAllTextAsync(path, ct), ct, head); return;
                        }
                    }
                    // Audio, model, license and texture files go through WriteFileAsync, which
                    // streams the bytes with a five-minute cache. The pattern admits names like
                    // art/battle-pbr-metal_plate-normal.jpg.
                    if (relative is "audio/battle-pistol.wav" or "audio/battle-sniper.wav" or "audio/battle-assault.wav" or "audio/battle-shotgun.wav" or "models/weapon-pistol.glb" or "models/weapon-sniper.glb" or "models/ASSET-LICENSES.md" or "audio/battle-smg.wav" or "audio/LICENSE.md" or "audio/manifest.json" or "art/battle-podium-r835.png" or "models/weapon-smg.glb" or "models/weapon-shotgun.glb" or "models/weapon-assault.glb" or "models/soldier-quaternius.glb" or "art/battle-industrial-sunset.hdr" || Regex.IsMatch(relative, "^art/battle-pbr-(concrete_floor_02|large_sandstone_blocks|green_metal_rust|metal_plate|brown_planks_03)-(color|normal|rough)\\.jpg$"))
                    {
                        // WriteFileAsync still applies its own containment check to the relative
                        // path.
                        await WriteFileAsync(stream, Path.Combine(AppContext.BaseDirectory, "WebUI", "modules"), relative, ct, head); return;
                    }
                    // A second pattern covers the listed files under art/; the ^ and $ anchors
                    // mean the whole relative path must match.
                    if (Regex.IsMatch(relative, "^art/(battle-(hero\\.png|textures-r833\\.png|arenas-r833\\.png|heart\\.svg|taptap\\.svg|turret\\.svg|surfaces-r832\\.png|maps-r832\\.png|weapon-(pistol|shotgun|smg|assault|sniper|turret)\\.svg|materials\\.png|soldiers\\.png|dock\\.svg|desert\\.svg|neon\\.svg|join\\.svg|energy\\.svg|tower\\.svg|flag\\.svg|weapon\\.svg|heal\\.svg|armor\\.svg|ammo\\.svg|speed\\.svg|maxhealth\\.svg|upgrade\\.svg|shield\\.svg|radar\\.svg|vote\\.svg|supply\\.svg|regen\\.svg|magnet\\.svg|grenade\\.svg|weapon-grenade\\.svg)|mini-(spawn|mass|speed|shield|magnet|food|burst|slow|toxic|split|pulse|regroup|phase|molt|frenzy|dash|cells|snakes|battle)\\.svg|scene-(garden|orbital)\\.png|overlay-(cosmic|glass|gold)\\.png|rose\\.webp)$"))
                    {
                        await WriteFileAsync(stream, Path.Combine(AppContext.BaseDirectory, "WebUI", "modules"), relative, ct, head); return;
                    }
                }

                // The bare root, /overlay and /overlay/ all return the same inline page.
                if (requestTarget == "/" || requestTarget == "/overlay" || requestTarget == "/overlay/")
                {
                    // The page fetches /api/state every 500 ms without caching and re-renders the
                    // last payload every 250 ms for timers and carousels. Query parameters pick
                    // language, context, module, scene, a single rule or a single widget, and
                    // preview=1 adds a dark background and an empty-state message. Settings come
                    // from editor.contexts for the current context, then contexts.live, then the
                    // editor root. A render rebuilds the DOM only when its key changes; rule views
                    // leave the revision out of the key, while single-widget views include it.
                    await WriteTextAsync(stream, 200, "text/html; charset=utf-8", """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,maximum-scale=1">
<title>GarriBex Local Overlay</title>
<style>
:root{color-scheme:dark;--gap:18px;--cardW:560px;--cardH:360px;--fitScale:1;--globalAccent:#26e0b8;--globalText:#fff;--globalBg:transparent;--globalOpacity:1;--globalBlur:0px}
*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Inter,"Segoe UI",Arial,sans-serif;color:#fff}html[data-preview="true"],html[data-preview="true"] body{background:#050914}body{display:grid;place-items:center}.stage{width:100vw;height:100vh;position:relative;overflow:hidden;background:var(--globalBg);opacity:var(--globalOpacity);backdrop-filter:blur(var(--globalBlur))}.rules{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;gap:var(--gap);padding:24px;overflow:hidden}.rules.grid,.rules.wrap{display:grid;grid-template-columns:repeat(var(--cols,4),max-content);grid-template-rows:repeat(var(--rows,1),max-content);align-content:center;justify-content:center;justify-items:center}.rules.flow-column{grid-auto-flow:column}.rules.flow-row{grid-auto-flow:row}.rules.vertical,.rules.list{display:flex;flex-direction:column;overflow:hidden}.rules.horizontal{flex-wrap:nowrap}.rule-slot{position:relative;flex:0 0 auto;width:var(--slotW,var(--w,var(--cardW)));height:var(--slotH,var(--h,var(--cardH)));overflow:visible}.rule-slot>.rule{position:absolute;left:50%;top:50%;translate:-50% -50%;transform-origin:center;scale:var(--fitScale)}.rule-track{display:flex;gap:var(--gap);width:max-content;align-items:center}.rule-track .rule-slot{--fitScale:1;width:var(--w,var(--cardW));height:var(--h,var(--cardH))}.rule-track.marquee{animation:rlMarquee var(--slideDuration,25s) linear infinite;will-change:transform}.rule-track.marquee.reverse{animation-direction:reverse}.rule-track.pingpong{animation:rlPingPong var(--slideDuration,18s) ease-in-out infinite alternate;will-change:transform}.rule-track.coverflow{perspective:1400px;align-items:center;animation:rlCoverflow var(--slideDuration,24s) ease-in-out infinite alternate;will-change:transform}.rule-track.coverflow .rule{transform:perspective(1000px) rotateY(-8deg) scale(.94);transition:transform .45s ease,filter .45s ease}.rule-track.coverflow .rule-slot:nth-child(2n) .rule{transform:perspective(1000px) rotateY(8deg) scale(1.02)}@keyframes rlMarquee{from{transform:translate3d(0,0,0)}to{transform:translate3d(calc(-50% - var(--gap)/2),0,0)}}@keyframes rlPingPong{from{transform:translate3d(12%,0,0)}to{transform:translate3d(-12%,0,0)}}@keyframes rlCoverflow{from{transform:translate3d(8%,0,0)}to{transform:translate3d(-8%,0,0)}}
.rule{position:relative;flex:0 0 auto;width:var(--w,var(--cardW));height:var(--h,var(--cardH));border-radius:var(--r,30px);opacity:var(--o,.96);overflow:hidden;border:1px solid color-mix(in srgb,var(--accent,#26e0b8) 35%,rgba(255,255,255,.18));background:var(--bg,#0b1221);box-shadow:0 28px 90px rgba(0,0,0,.45),0 0 42px color-mix(in srgb,var(--accent,#26e0b8) 18%,transparent);isolation:isolate;font-family:var(--font,Inter,"Segoe UI",sans-serif);color:var(--text,#fff)}
.rule.theme-glass{background:color-mix(in srgb,var(--bg,#0b1221) 68%,transparent);backdrop-filter:blur(18px);border-color:rgba(255,255,255,.24)}.rule.theme-minimal{background:transparent;border-color:color-mix(in srgb,var(--accent,#26e0b8) 24%,transparent);box-shadow:none}.rule.theme-cyan{box-shadow:0 28px 90px rgba(0,0,0,.42),0 0 48px rgba(34,211,238,.22)}.rule.theme-violet{box-shadow:0 28px 90px rgba(0,0,0,.42),0 0 48px rgba(139,92,246,.25)}.rule.theme-gold{box-shadow:0 28px 90px rgba(0,0,0,.42),0 0 48px rgba(245,185,55,.24)}.rule.theme-rose{box-shadow:0 28px 90px rgba(0,0,0,.42),0 0 48px rgba(244,63,94,.22)}.rule.theme-graphite{box-shadow:0 28px 90px rgba(0,0,0,.52);filter:saturate(.72)}.rule.anim-none{animation:none!important}
.rule.anim-pop{animation:pop .48s cubic-bezier(.2,.9,.2,1)}.rule.anim-slide{animation:slide .5s cubic-bezier(.2,.85,.2,1)}.rule.anim-fade{animation:fade .45s ease}.rule.anim-zoom{animation:zoom .52s cubic-bezier(.2,.9,.2,1)}.rule.anim-bounce{animation:bounce .62s cubic-bezier(.2,.9,.2,1)}.rule.anim-flip{animation:flip .62s cubic-bezier(.2,.9,.2,1)}.rule.anim-float{animation:floatIn .8s cubic-bezier(.16,1,.3,1)}@keyframes pop{from{opacity:0;transform:scale(.78)}to{opacity:var(--o,.96);transform:scale(1)}}@keyframes slide{from{opacity:0;transform:translateY(55px)}to{opacity:var(--o,.96);transform:none}}@keyframes fade{from{opacity:0}to{opacity:var(--o,.96)}}@keyframes zoom{from{opacity:0;transform:scale(1.18)}to{opacity:var(--o,.96);transform:scale(1)}}@keyframes bounce{0%{opacity:0;transform:scale(.68)}65%{opacity:var(--o,.96);transform:scale(1.07)}100%{transform:scale(1)}}@keyframes flip{from{opacity:0;transform:perspective(800px) rotateY(-78deg) scale(.86)}to{opacity:var(--o,.96);transform:none}}@keyframes floatIn{from{opacity:0;transform:translate3d(0,34px,0) scale(.94)}to{opacity:var(--o,.96);transform:none}}
.bg{position:absolute;inset:0;z-index:0;background:var(--bg,#0b1221)}.bg img,.bg video{width:100%;height:100%;object-fit:var(--fit,cover);transform:translate(var(--bgX,var(--imgX,0)),var(--bgY,var(--imgY,0))) scale(var(--bgScale,var(--actionScale,1)));filter:blur(var(--blur,0px));transform-origin:center}.action-art-bg{position:absolute;inset:0;background-image:linear-gradient(180deg,rgba(3,7,13,.02),rgba(3,7,13,.24)),var(--action-art);background-position:center,var(--action-x) var(--action-y);background-size:100% 100%,500% 500%;background-repeat:no-repeat;filter:saturate(1.08) contrast(1.04);transform:scale(1.01)}.decor{position:absolute;z-index:2;left:50%;top:50%;width:36%;height:36%;object-fit:contain;pointer-events:none;transform:translate(calc(-50% + var(--decorX,0px)),calc(-50% + var(--decorY,0px))) scale(var(--decorScale,1));filter:drop-shadow(0 14px 28px rgba(0,0,0,.42))}.gradient{position:absolute;inset:0;background:radial-gradient(circle at 18% 15%,color-mix(in srgb,var(--accent,#26e0b8) 48%,transparent),transparent 35%),linear-gradient(145deg,color-mix(in srgb,var(--bg,#0b1221) 82%,#4f46e5),var(--bg,#0b1221))}.shade{position:absolute;inset:0;z-index:1;background:linear-gradient(180deg,rgba(0,0,0,.08),rgba(0,0,0,var(--shade,.42)) 72%,rgba(0,0,0,.7))}.trigger{position:absolute;z-index:3;left:14%;top:24%;transform:translate(var(--triggerX,-38px),var(--triggerY,-30px)) scale(var(--triggerScale,1.15));transform-origin:center;display:grid;place-items:center;width:88px;height:88px;border-radius:25px;background:rgba(5,10,17,.38);border:1px solid rgba(255,255,255,.2);backdrop-filter:blur(12px);filter:drop-shadow(0 12px 26px rgba(0,0,0,.5));font-size:44px;font-weight:900}.trigger.like-trigger{background:radial-gradient(circle at 32% 22%,#ff95aa 0 8%,transparent 9%),linear-gradient(145deg,#ff315c,#d60f42);border-color:rgba(255,177,193,.55);box-shadow:0 15px 38px rgba(226,19,70,.4);color:#fff;text-shadow:0 3px 14px rgba(80,0,20,.72)}.trigger img{width:100%;height:100%;object-fit:contain}.trigger svg{width:52px;height:52px}.qty{position:absolute;z-index:3;right:8%;bottom:12%;transform:translate(var(--qtyX,36px),var(--qtyY,34px)) scale(var(--qtyScale,1.15));transform-origin:center;font-size:max(32px,calc(var(--fontSize,28px)*1.55));font-weight:1000;letter-spacing:-.07em;color:#07110e;background:linear-gradient(135deg,#d5fff2,var(--accent,#26e0b8));padding:9px 15px;border-radius:16px;box-shadow:0 16px 42px rgba(0,0,0,.35)}.copy{position:absolute;z-index:3;left:7%;bottom:9%;max-width:70%;transform:translate(var(--textX,0),var(--textY,0));text-align:left;text-shadow:0 2px 14px rgba(0,0,0,.82)}.copy small{display:block;font-size:max(10px,calc(var(--fontSize,28px)*.42));font-weight:900;letter-spacing:.15em;text-transform:uppercase;color:color-mix(in srgb,var(--text,#fff) 72%,var(--accent,#26e0b8))}.copy b{display:block;margin-top:6px;font-size:max(19px,var(--fontSize,28px));line-height:1.04;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.accent{position:absolute;z-index:4;left:0;right:0;bottom:0;height:5px;background:linear-gradient(90deg,var(--accent,#26e0b8),color-mix(in srgb,var(--accent,#26e0b8) 50%,#7c6cff));box-shadow:0 0 28px color-mix(in srgb,var(--accent,#26e0b8) 55%,transparent)}.rule.layout-minimal .copy{display:none}.rule.layout-text .trigger{display:none}
.widget-image{position:absolute;left:50%;top:50%;max-width:72%;max-height:72%;object-fit:contain;transform-origin:center;pointer-events:none;z-index:0;filter:drop-shadow(0 12px 28px rgba(0,0,0,.42))}.widget{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%) scale(var(--scale,1));width:min(var(--ww,1100px),calc(100vw - 48px));height:min(var(--wh,210px),calc(100vh - 48px));padding:24px 28px;border-radius:var(--wr,30px);background:rgba(10,17,28,.88);border:1px solid rgba(255,255,255,.14);box-shadow:0 26px 80px rgba(0,0,0,.45);font-size:var(--wf,28px);display:flex;flex-direction:column;gap:12px;overflow:hidden}.widget h3{position:relative;z-index:1;margin:0;font-size:.55em;letter-spacing:.14em;text-transform:uppercase;color:var(--widgetAccent,#8fa3bd)}.metric{position:relative;z-index:1;font-size:2.1em;font-weight:1000}.rows{position:relative;z-index:1;display:grid;grid-template-columns:repeat(var(--itemCols,1),minmax(0,1fr));grid-template-rows:repeat(var(--itemRows,1),minmax(0,1fr));grid-auto-flow:column;gap:8px;flex:1;min-height:0}.row{display:flex;align-items:center;justify-content:space-between;gap:18px;min-width:0;min-height:0;padding:clamp(4px,1vh,9px) 12px;border-radius:12px;background:rgba(255,255,255,.055);overflow:hidden}.row span,.row b{overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.empty{position:absolute;inset:0;display:grid;place-items:center;font-size:28px;font-weight:800;color:rgba(255,255,255,.42)}
@media(max-width:900px){.rules{padding:10px}.widget{width:calc(100vw - 20px);height:min(var(--wh,210px),calc(100vh - 20px));padding:14px}.row{padding:4px 7px;gap:8px}}
.stage[data-motion-paused="true"] .rule-track,.stage[data-motion-paused="true"] .rule{animation-play-state:paused!important}
</style>
<style id="custom-css"></style>
</head>
<body>
<div class="stage" id="stage"><div class="rules" id="root"></div></div>
<script>
(()=>{'use strict';
const q=new URLSearchParams(location.search),root=document.getElementById('root'),stage=document.getElementById('stage'),cssEl=document.getElementById('custom-css');if(document.documentElement)document.documentElement.dataset.preview=q.get('preview')==='1'?'true':'false';
const lang=(q.get('lang')||'en').toLowerCase(),context=(q.get('context')||'live').toLowerCase(),sourceModule=(q.get('module')||'gta5:koth').toLowerCase();
const TXT={en:{empty:'No active overlay events',likes:'Likes',viewers:'Viewers',coins:'Coins',progress:'Progress',chat:'Chat',joins:'Recent joins',actions:'Triggered actions',gifts:'Top gifters',topLikes:'Top likes',session:'LIVE time'},pt:{empty:'Nenhum evento de overlay ativo',likes:'Curtidas',viewers:'Espectadores',coins:'Moedas',progress:'Progresso',chat:'Chat',joins:'Entradas recentes',actions:'Ações disparadas',gifts:'Top presenteadores',topLikes:'Top curtidas',session:'Tempo da LIVE'},es:{empty:'No hay eventos de overlay activos',likes:'Me gusta',viewers:'Espectadores',coins:'Monedas',progress:'Progreso',chat:'Chat',joins:'Entradas recientes',actions:'Acciones activadas',gifts:'Top regalos',topLikes:'Top me gusta',session:'Tiempo LIVE'},fr:{empty:'Aucun événement overlay actif',likes:'Likes',viewers:'Spectateurs',coins:'Pièces',progress:'Progression',chat:'Chat',joins:'Entrées récentes',actions:'Actions déclenchées',gifts:'Top cadeaux',topLikes:'Top likes',session:'Durée LIVE'}}[lang]||null;
const t=TXT||{empty:'No active overlay events',likes:'Likes',viewers:'Viewers',coins:'Coins',progress:'Progress',chat:'Chat',joins:'Recent joins',actions:'Triggered actions',gifts:'Top gifters',topLikes:'Top likes',session:'LIVE time'};
let payload=null,lastRenderKey='',lastOneIndex=-1;
const esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
const num=n=>new Intl.NumberFormat(lang==='pt'?'pt-BR':lang==='es'?'es-ES':lang==='fr'?'fr-FR':'en-US',{notation:Math.abs(Number(n||0))>9999?'compact':'standard',maximumFractionDigits:1}).format(Number(n||0));
function cfg(){const d={layout:'grid',columns:2,rows:5,gap:18,cardWidth:480,cardHeight:280,cardRadius:30,cardOpacity:.96,animate:true,showNames:true,stageScale:1,autoSlide:false,slideSpeed:42,slideDirection:'left',displayMode:'all',slideIntervalMs:3500,backgroundColor:'transparent',globalAccent:'#26e0b8',globalText:'#ffffff',globalOpacity:1,globalBlur:0,scenes:[],widgets:[],customCss:''},raw=payload?.editor||{},selected=raw.contexts?.[context]||raw.contexts?.live||raw;return Object.assign(d,selected||{})}
const ACTION_ART={
  'vehicle.spawn':['a',0,0],'animal.spawn':['a',1,0],'prop.spawn':['a',2,0],'npc.spawn':['a',3,0],'npc.rampRunner':['a',4,0],
  'projectile.rocket':['a',0,1],'projectile.missile':['a',1,1],'projectile.bomb':['a',2,1],'projectile.barrage':['a',3,1],'projectile.vehicleHoming':['a',1,1],'projectile.footHoming':['a',0,1],
  'ramp.spawnTemporary':['a',4,1],'ramp.obstacle.spawn':['a',0,2],'world.timescale':['a',1,2],'player.launch':['a',2,2],'player.fire':['a',3,2],'player.freeze':['a',4,2],
  'player.invisible':['a',0,3],'player.lowGravity':['a',1,3],'player.superJump':['a',2,3],'player.invincible':['a',3,3],'player.noRagdoll':['a',3,3],'player.heal':['a',4,3],'player.armor':['a',4,3],
  'player.progress.rollback':['a',0,4],'player.weapon.give':['a',1,4],'vehicle.player.boost':['a',2,4],'vehicle.player.launch':['a',3,4],'vehicle.player.push':['a',3,4],'vehicle.player.spin':['a',4,4],
  'vehicle.player.lowGrip':['b',0,0],'vehicle.player.grip':['b',0,0],'vehicle.player.flip':['b',1,0],'vehicle.player.engineOff':['b',2,0],'vehicle.player.tiresBurst':['b',3,0],'vehicle.player.explode':['b',4,0],
  'vehicle.player.repair':['b',0,1],'world.weather':['b',1,1],'world.blackout':['b',2,1],'camera.shake':['b',3,1],'ramp.difficulty':['b',4,1],
  'ramp.moveBarrier':['b',0,2],'ramp.wave.pulse':['b',1,2],'ramp.gap.toggle':['b',2,2],'ramp.section.toggle':['b',3,2],'player.respawnCheckpoint':['b',4,2],
  'game.start':['b',0,3],'game.reset':['b',1,3],'game.pause':['b',2,3],'game.resume':['b',2,3],'game.clear':['b',3,3],'overlay.show':['b',4,3],
  'delay':['b',0,4],'player.respawnStart':['b',2,3],'ramp.rebuild':['b',1,3]
};
function actionUsesItem(a){return /^(vehicle\.spawn|animal\.spawn|prop\.spawn|npc\.|player\.(weapon\.give|model\.set)|ramp\.(spawnTemporary|obstacle\.spawn))/.test(String(a?.action||''))}
function browserImage(value){let v=String(value||'').trim();if(v.startsWith('https://catalog.garribex.local/'))v='/catalog-cache/'+v.split('https://catalog.garribex.local/')[1];if(v.startsWith('pack://application:,,,/Assets/Catalog/'))v='/catalog/'+v.split('/Assets/Catalog/')[1];if(v.startsWith('catalog/'))v='/'+v;return /^(https?:\/\/|data:image\/|\/[^/])/i.test(v)?v:''}
function actionImages(a={}){const m=String(a.item||'').toLowerCase(),urls=[browserImage(a.previewImageUrl),browserImage(a.preview)];if(actionUsesItem(a)&&m){urls.push('/catalog/'+encodeURIComponent(m)+'.png','/catalog/'+encodeURIComponent(m)+'.webp');if(a.action.startsWith('vehicle.spawn'))urls.push('https://docs-backend.fivem.net/vehicles/'+encodeURIComponent(m)+'.webp');if(a.action.startsWith('npc.')||a.action.startsWith('animal.')||a.action==='player.model.set')urls.push('https://docs-backend.fivem.net/peds/'+encodeURIComponent(m)+'.webp');if(a.action==='player.weapon.give')urls.push('https://cdn.jsdelivr.net/gh/Stuyk/gtav-image-archive@master/weapons/'+encodeURIComponent(m)+'.webp')}return [...new Set(urls.filter(Boolean))]}
function actionImage(a){return actionImages(a)[0]||''}
function nextImage(el){let urls=[];try{urls=JSON.parse(el.dataset.fallbacks||'[]')}catch{}if(urls.length){el.src=urls.shift();el.dataset.fallbacks=JSON.stringify(urls)}else el.remove()}
function actionArt(a){const id=String(a?.action||''),m=ACTION_ART[id]||(id.startsWith('vehicle')?['a',0,0]:id.startsWith('npc')?['a',3,0]:id.startsWith('projectile')?['a',0,1]:id.startsWith('ramp')?['b',4,1]:id.startsWith('world')?['b',1,1]:['b',4,3]);const x=(m[1]*25).toFixed(3)+'%',y=(m[2]*25).toFixed(3)+'%',url=`/action-art/koth-actions-atlas-${m[0]}.png`;return`<div class="action-art-bg" style="--action-art:url('${url}');--action-x:${x};--action-y:${y}"></div>`}
function triggerGlyph(r){const k=String(r.trigger||'').toLowerCase();if(k==='like'||k==='likes')return'♥';if(k==='follow')return'👤';if(k==='share')return'↗';if(k==='subscribe')return'★';if(k==='comment')return'💬';if(k==='join')return'+';if(k==='timer')return'◷';if(k==='coinrange')return'◉';return'🎁'}
function triggerSvg(type){const a='viewBox="0 0 40 40" aria-hidden="true"',k=String(type||'gift').toLowerCase();if(k==='follow')return`<svg ${a}><circle cx="16" cy="13" r="6" fill="none" stroke="#fff" stroke-width="2.4"/><path d="M5.5 35c.8-8 4.3-12 10.5-12 4 0 7 1.8 8.8 5.3" fill="none" stroke="#fff" stroke-width="2.4" stroke-linecap="round"/><circle cx="30" cy="27" r="7" fill="#fe2c55"/><path d="M30 23.5v7M26.5 27h7" stroke="#fff" stroke-width="2.2" stroke-linecap="round"/></svg>`;if(k==='join')return`<svg ${a}><path d="M8 5.5h15v29H8M18 20h17m-6-6 6 6-6 6" fill="none" stroke="#fff" stroke-width="2.5" stroke-linecap="round" stroke-linejoin="round"/><circle cx="15.5" cy="20" r="1.5" fill="#fe2c55"/></svg>`;if(k==='subscribe')return`<svg ${a}><path d="M20 4.7 24.7 9l6.3-.4.4 6.3 4.3 4.7-4.3 4.7-.4 6.3-6.3-.4-4.7 4.3-4.7-4.3-6.3.4-.4-6.3-4.3-4.7 4.3-4.7.4-6.3 6.3.4z" fill="#111827" stroke="#25f4ee" stroke-width="2"/><path d="m20 10.2 2.8 5.7 6.3.9-4.6 4.4 1.1 6.3-5.6-3-5.6 3 1.1-6.3-4.6-4.4 6.3-.9z" fill="#fff"/></svg>`;if(k==='share')return`<svg ${a}><path d="M10 30.5c4.2-9.6 10.7-14.3 21.8-14.3M25.5 8l8 8.2-8 8.2M8 18.5v14h19" fill="none" stroke="#25f4ee" stroke-width="2.8" stroke-linecap="round" stroke-linejoin="round"/></svg>`;if(k==='comment')return`<svg ${a}><path d="M6 7.5h28v21H17L8 35v-6.5H6z" fill="none" stroke="#fff" stroke-width="2.3"/><circle cx="13" cy="18" r="2" fill="#25f4ee"/><circle cx="20" cy="18" r="2" fill="#fff"/><circle cx="27" cy="18" r="2" fill="#fe2c55"/></svg>`;if(k==='timer')return`<svg ${a}><circle cx="20" cy="22" r="12" fill="none" stroke="#fff" stroke-width="2.4"/><path d="M15 5h10M20 10v12l7 4" fill="none" stroke="#25f4ee" stroke-width="2.6" stroke-linecap="round"/></svg>`;return`<svg ${a}><path d="M6 15.5h28v7H6M10 22.5V35h20V22.5M20 15.5V35" fill="none" stroke="#25f4ee" stroke-width="2.6"/><path d="M20 15c-7.6.1-10.7-1.4-10.7-4.6 0-2.7 3.1-4.1 5.4-2.6C17 9.3 18.8 12 20 15Zm0 0c7.6.1 10.7-1.4 10.7-4.6 0-2.7-3.1-4.1-5.4-2.6C23 9.3 21.2 12 20 15Z" fill="none" stroke="#fff" stroke-width="2.2"/></svg>`}
function triggerVisual(r){const gift=String(r.trigger||'').toLowerCase()==='gift',url=gift?browserImage(r.triggerImageUrl):'';return url?`<img style="position:absolute;inset:0" src="${esc(url)}" onerror="this.parentElement.innerHTML=triggerSvg('gift')">`:triggerSvg(r.trigger)}
function bg(r,a){const mode=r.overlayBackgroundMode||'action',gift=String(r.trigger||'').toLowerCase()==='gift';if(mode==='gradient')return'<div class="gradient"></div>';if(mode==='solid')return'';const urls=mode==='custom'?[browserImage(r.overlayBackgroundImageUrl),...actionImages(a)]:mode==='trigger'&&gift?[browserImage(r.triggerImageUrl),...actionImages(a)]:actionImages(a),clean=[...new Set(urls.filter(Boolean))],img=clean.shift();return actionArt(a)+(img?`<img src="${esc(img)}" data-fallbacks="${esc(JSON.stringify(clean))}" onerror="nextImage(this)">`:'')}
function card(r){const a=(r.actions||[])[0]||{},qty=Math.max(1,Number(a.quantity||1)),show=r.overlayShowName!==false,isLike=['like','likes'].includes(String(r.trigger||'').toLowerCase()),c={w:Number(r.overlayWidth||560),h:Number(r.overlayHeight||360),o:Number(r.overlayOpacity??.96),radius:Number(r.overlayRadius||30),font:Number(r.overlayFontSize||28),tr:Number(r.overlayTriggerScale||1.15),ac:Number(r.overlayActionScale||1),qs:Number(r.overlayQuantityScale||1.15),ix:Number(r.overlayImageX||0),iy:Number(r.overlayImageY||0),bgx:Number(r.overlayBackgroundX||0),bgy:Number(r.overlayBackgroundY||0),bgs:Number(r.overlayBackgroundScale||1),dx:Number(r.overlayDecorX||0),dy:Number(r.overlayDecorY||0),ds:Number(r.overlayDecorScale||1),tx:Number(r.overlayTextX||0),ty:Number(r.overlayTextY||0),trx:Number(r.overlayTriggerX??-38),tryy:Number(r.overlayTriggerY??-30),qx:Number(r.overlayQuantityX??36),qy:Number(r.overlayQuantityY??34),shade:Number(r.overlayShade??.42),blur:Number(r.overlayBlur||0),bg:r.overlayBackgroundColor||'#0b1221',text:r.overlayTextColor||'#fff',accent:r.overlayAccentColor||'#26e0b8',fit:r.overlayImageFit||'cover',fontFamily:r.overlayFontFamily||'Inter, Segoe UI, sans-serif'};const style=`--w:${c.w}px;--h:${c.h}px;--o:${c.o};--r:${c.radius}px;--fontSize:${c.font}px;--triggerScale:${c.tr};--actionScale:${c.ac};--qtyScale:${c.qs};--imgX:${c.ix}px;--imgY:${c.iy}px;--bgX:${c.bgx}px;--bgY:${c.bgy}px;--bgScale:${c.bgs};--decorX:${c.dx}px;--decorY:${c.dy}px;--decorScale:${c.ds};--textX:${c.tx}px;--textY:${c.ty}px;--triggerX:${c.trx}px;--triggerY:${c.tryy}px;--qtyX:${c.qx}px;--qtyY:${c.qy}px;--shade:${c.shade};--blur:${c.blur}px;--bg:${esc(c.bg)};--text:${esc(c.text)};--accent:${esc(c.accent)};--fit:${esc(c.fit)};--font:${esc(c.fontFamily)}`;const decor=r.overlayDecorImageUrl?`<img class="decor" src="${esc(r.overlayDecorImageUrl)}" onerror="this.remove()">`:'';return`<div class="rule-slot" style="--w:${c.w}px;--h:${c.h}px"><article class="rule theme-${esc(r.overlayPreset||'neon')} layout-${esc(r.overlayLayout||'media')} anim-${esc(r.overlayAnimation||'pop')}" style="${style}"><div class="bg">${bg(r,a)}</div><div class="shade"></div>${decor}<div class="trigger ${isLike?'like-trigger':''}">${triggerVisual(r)}</div><div class="qty">×${qty}</div><div class="copy"><small>${esc(r.triggerLabel||r.triggerKey||r.trigger||'EVENT')}</small>${show?`<b>${esc(a.name||a.item||r.name||'Action')}</b>`:''}</div><div class="accent"></div></article></div>`}
function sceneRules(rules,c){const id=q.get('scene');if(!id)return rules;const s=(c.scenes||[]).find(x=>String(x.id)===id);if(!s)return [];if(Array.isArray(s.ruleIds))return rules.filter(r=>s.ruleIds.includes(r.id));if(Array.isArray(s.triggerTypes))return rules.filter(r=>s.triggerTypes.map(String).map(x=>x.toLowerCase()).includes(String(r.trigger).toLowerCase()));return []}
function selectedRules(state,c){if(!['live','koth'].includes(context)||String(c.triggerContext||'koth').toLowerCase()!=='koth'||String(c.sourceModule||'gta5:koth').toLowerCase()!==sourceModule)return [];const eventWidget=(c.widgets||[]).find(x=>x.id==='eventRules')||(state.widgets||[]).find(x=>x.id==='eventRules');if(eventWidget?.enabled===false)return [];let rules=(state.rules||[]).filter(r=>{const game=String(r.gameId||'gta5').toLowerCase(),scope=String(r.modeScope||'koth').toLowerCase(),key=`${game}:${scope}`;return r.enabled===true&&r.effectiveEnabled!==false&&!r.planLocked&&(key===sourceModule||(game===sourceModule.split(':')[0]&&['all','global'].includes(scope)))});if(c.triggerSelectionMode==='selected')rules=rules.filter(r=>(c.selectedTriggerIds||[]).includes(r.id));rules=sceneRules(rules,c);const only=q.get('rule');if(only)rules=rules.filter(r=>r.id===only);return rules}
function expandActions(rules){return rules.flatMap(r=>(r.actions||[]).filter(a=>!a.planLocked).map(a=>({...r,actions:[a]})))}
function widget(state,id,c){const w=(c.widgets||[]).find(x=>x.id===id)||(state.widgets||[]).find(x=>x.id===id),items=(state.feed||[]),rows=a=>{const list=a.slice(0,30),cols=list.length>5?Math.ceil(list.length/5):1,itemRows=Math.max(1,Math.ceil(list.length/cols));return`<div class="rows" style="--itemCols:${cols};--itemRows:${itemRows}">${list.map(x=>`<div class="row"><span>${esc(x.name||x.nickname||x.username||x.user?.nickname||x.user?.uniqueId||'')}</span><b>${esc(x.value??x.amount??x.comment??'')}</b></div>`).join('')}</div>`};if(!w||w.enabled===false)return'';let title=w.name||id,body='';if(id==='likes'){title=w.name||t.likes;body=`<div class="metric">♥ ${num(state.likes)}</div>`}else if(id==='viewers'){title=w.name||t.viewers;body=`<div class="metric">◉ ${num(state.viewers)}</div>`}else if(id==='giftValue'){title=w.name||t.coins;body=`<div class="metric">◆ ${num(state.giftCoins)}</div>`}else if(id==='progress'){title=w.name||t.progress;body=`<div class="metric">${Math.round(Number(state.progress||0))}%</div>`}else if(id==='topCoins'){title=w.name||t.gifts;body=rows((state.topGifters||[]).slice(0,w.maxItems||5).map(x=>({name:x.nickname||x.username,value:num(x.amount)})))}else if(id==='topLikes'){title=w.name||t.topLikes;body=rows((state.topLikers||[]).slice(0,w.maxItems||5).map(x=>({name:x.nickname||x.username,value:num(x.amount)})))}else if(id==='actionFeed'){title=w.name||t.actions;body=rows((state.actionFeed||[]).slice(0,w.maxItems||6).map(x=>({name:x.nickname||x.username,value:(x.action||'')+(x.quantity>1?' ×'+x.quantity:'')})))}else if(id==='chatPanel'){title=w.name||t.chat;body=rows(items.filter(x=>String(x.type).toLowerCase()==='comment').slice(0,w.maxItems||10).map(x=>({name:x.user?.nickname||x.user?.uniqueId,value:x.comment||''})))}else if(id==='joinFeed'){title=w.name||t.joins;body=rows(items.filter(x=>String(x.type).toLowerCase()==='join').slice(0,w.maxItems||5).map(x=>({name:x.user?.nickname||x.user?.uniqueId,value:'+'})))}else if(w.kind==='customText'||w.kind==='custom'){title=w.name||'Text';body=`<div class="metric" style="transform:translate(${Number(w.textX||0)}px,${Number(w.textY||0)}px)">${esc(w.text||w.name||'')}</div>`}else if(id==='eventRules'){return mainRules(state,c)}else if(id==='sessionTimer'){title=w.name||t.session;const start=state.sessionStartedAt?new Date(state.sessionStartedAt):null,sec=start?Math.max(0,(Date.now()-start.getTime())/1000):0;body=`<div class="metric">${String(Math.floor(sec/3600)).padStart(2,'0')}:${String(Math.floor(sec%3600/60)).padStart(2,'0')}:${String(Math.floor(sec%60)).padStart(2,'0')}</div>`}else{body=rows(items.slice(0,w.maxItems||8).map(x=>({name:x.user?.nickname||x.user?.uniqueId,value:x.gift?.name||x.comment||x.type||''})))}const image=w.imageUrl?`<img class="widget-image" src="${esc(w.imageUrl)}" onerror="this.remove()" style="transform:translate(calc(-50% + ${Number(w.imageX||0)}px),calc(-50% + ${Number(w.imageY||0)}px)) scale(${Number(w.imageScale||1)})">`:'';return`<section class="widget" style="left:${Number(w.x??50)}%;top:${Number(w.y??50)}%;--scale:${w.scale||1};--ww:${w.width||1100}px;--wh:${w.height||210}px;--wr:${w.borderRadius||30}px;--wf:${w.fontSize||28}px;--widgetAccent:${esc(w.accentColor||'#26e0b8')};opacity:${w.opacity??.94};background:${esc(w.backgroundColor||'#0b1221')};color:${esc(w.textColor||'#fff')};border-color:${esc(w.accentColor||'#26e0b8')};font-family:${esc(w.fontFamily||'Inter, Segoe UI, sans-serif')}">${image}<h3>${esc(title)}</h3>${body}</section>`}
function fitRules(rules,c,cols,rows,flow='row'){const gap=Math.max(0,Number(c.gap??18)),pad=2*Math.max(0,Math.min(160,Number(c.safePadding??24))),maxW=Math.max(...rules.map(r=>Math.max(260,Number(r.overlayWidth||c.cardWidth||560)))),maxH=Math.max(...rules.map(r=>Math.max(180,Number(r.overlayHeight||c.cardHeight||360)))),fitW=(innerWidth-pad-gap*Math.max(0,cols-1))/(maxW*cols),fitH=(innerHeight-pad-gap*Math.max(0,rows-1))/(maxH*rows),manual=Math.max(.25,Math.min(1,Number(c.stageScale||1))),scale=Math.max(.08,Math.min(1,manual,fitW,fitH));root.className=`rules grid fitted flow-${flow}`;root.style.setProperty('padding',(pad/2)+'px');root.style.setProperty('--cols',String(cols));root.style.setProperty('--rows',String(rows));root.style.setProperty('--gap',gap+'px');root.style.setProperty('--fitScale',String(scale));root.style.setProperty('--slotW',(maxW*scale)+'px');root.style.setProperty('--slotH',(maxH*scale)+'px')}
function mainRules(state,c){let rules=expandActions(selectedRules(state,c));const only=q.get('rule');if(!rules.length)return q.get('preview')==='1'?`<div class="empty">${esc(t.empty)}</div>`:'';const mode=only?'all':c.displayMode;if(mode==='one'||mode==='carousel'){const interval=Math.max(800,Number(c.slideIntervalMs||3500)),idx=c.motionPaused?Math.max(0,lastOneIndex)%rules.length:Math.floor(Date.now()/interval)%rules.length;lastOneIndex=idx;fitRules([rules[idx]],c,1,1);return card(rules[idx])}const cls=['grid','horizontal','vertical','list'].includes(c.layout)?c.layout:'horizontal';if(cls==='horizontal'&&rules.length>1){const html=rules.map(card).join(''),speed=Math.max(10,Number(c.slideSpeed||42)),duration=Math.max(8,(rules.length*Math.max(300,Number(c.cardWidth||560)))/speed),motion=String(c.motionPreset||(c.autoSlide?'loop':'static'));if(motion==='loop'||c.autoSlide){root.className='rules horizontal';root.style.setProperty('--fitScale','1');root.style.setProperty('--gap',Math.max(0,Number(c.gap??18))+'px');return`<div class="rule-track marquee ${c.slideDirection==='right'?'reverse':''}" style="--slideDuration:${duration}s">${html}${html}</div>`}if(motion==='pingpong'){root.className='rules horizontal';root.style.setProperty('--fitScale','1');return`<div class="rule-track pingpong" style="--slideDuration:${Math.max(9,duration*.75)}s">${html}</div>`}if(motion==='coverflow'){root.className='rules horizontal';root.style.setProperty('--fitScale','1');return`<div class="rule-track coverflow" style="--slideDuration:${Math.max(12,duration)}s">${html}</div>`}}const byColumn=c.gridFlow==='column',rows=byColumn?Math.min(rules.length,Math.max(1,Number(c.rows||5))):Math.ceil(rules.length/(cls==='vertical'||cls==='list'?1:Math.max(1,Number(c.columns||2)))),cols=byColumn?Math.ceil(rules.length/rows):(cls==='vertical'||cls==='list'?1:Math.min(rules.length,Math.max(1,Number(c.columns||2))));fitRules(rules,c,cols,rows,byColumn?'column':'row');return rules.map(card).join('')}
function render(p,force=false){if(!p)return;payload=p;const c=cfg(),state=p.state||{},wid=q.get('widget'),rotating=['one','carousel'].includes(c.displayMode)&&!c.motionPaused&&!q.has('rule')&&!wid,tick=rotating?Math.floor(Date.now()/Math.max(800,Number(c.slideIntervalMs||3500))):0;const compactRules=(state.rules||[]).map(r=>({id:r.id,platformId:r.platformId,gameId:r.gameId,enabled:r.enabled,effectiveEnabled:r.effectiveEnabled,planLocked:r.planLocked,modeScope:r.modeScope,trigger:r.trigger,triggerKey:r.triggerKey,triggerLabel:r.triggerLabel,threshold:r.threshold,triggerImageUrl:r.triggerImageUrl,overlayPreset:r.overlayPreset,overlayAnimation:r.overlayAnimation,overlayLayout:r.overlayLayout,overlayWidth:r.overlayWidth,overlayHeight:r.overlayHeight,overlayOpacity:r.overlayOpacity,overlayRadius:r.overlayRadius,overlayTriggerScale:r.overlayTriggerScale,overlayActionScale:r.overlayActionScale,overlayQuantityScale:r.overlayQuantityScale,overlayFontSize:r.overlayFontSize,overlayFontFamily:r.overlayFontFamily,overlayImageX:r.overlayImageX,overlayImageY:r.overlayImageY,overlayTextX:r.overlayTextX,overlayTextY:r.overlayTextY,overlayTriggerX:r.overlayTriggerX,overlayTriggerY:r.overlayTriggerY,overlayQuantityX:r.overlayQuantityX,overlayQuantityY:r.overlayQuantityY,overlayImageFit:r.overlayImageFit,overlayBackgroundMode:r.overlayBackgroundMode,overlayBackgroundImageUrl:r.overlayBackgroundImageUrl,overlayBackgroundX:r.overlayBackgroundX,overlayBackgroundY:r.overlayBackgroundY,overlayBackgroundScale:r.overlayBackgroundScale,overlayDecorImageUrl:r.overlayDecorImageUrl,overlayDecorX:r.overlayDecorX,overlayDecorY:r.overlayDecorY,overlayDecorScale:r.overlayDecorScale,overlayBackgroundColor:r.overlayBackgroundColor,overlayTextColor:r.overlayTextColor,overlayAccentColor:r.overlayAccentColor,overlayShade:r.overlayShade,overlayBlur:r.overlayBlur,overlayShowName:r.overlayShowName,actions:(r.actions||[]).map(a=>({id:a.id,planLocked:a.planLocked,action:a.action,item:a.item,name:a.name,quantity:a.quantity,preview:a.preview,previewImageUrl:a.previewImageUrl}))}));const liveWidget=!!wid&&wid!=='eventRules',css=String(c.customCss??p.customCss??'');const key=liveWidget?`widget|${wid}|${Number(state.revision||0)}|${JSON.stringify(c)}|${css}|${wid==='sessionTimer'?Math.floor(Date.now()/1000):''}`:`rules|${JSON.stringify(compactRules)}|${JSON.stringify(c)}|${css}|${location.search}|${tick}`;if(!force&&key===lastRenderKey)return;lastRenderKey=key;cssEl.textContent=css;stage.style.setProperty('--globalBg',c.backgroundColor||'transparent');stage.style.setProperty('--globalAccent',c.globalAccent||'#26e0b8');stage.style.setProperty('--globalText',c.globalText||'#fff');stage.style.setProperty('--globalOpacity',String(c.globalOpacity??1));stage.style.setProperty('--globalBlur',Number(c.globalBlur||0)+'px');root.className='rules '+(c.layout||'horizontal');stage.dataset.motionPaused=c.motionPaused?'true':'false';root.innerHTML=wid?widget(state,wid,c):mainRules(state,c)}
window.nextImage=nextImage;window.triggerSvg=triggerSvg;async function poll(){try{const r=await fetch('/api/state',{cache:'no-store'});if(r.ok)render(await r.json())}catch{}finally{setTimeout(poll,500)}}poll();setInterval(()=>{if(payload)render(payload)},250);addEventListener('resize',()=>{lastRenderKey='';if(payload)render(payload,true)});
})();
</script>
</body>
</html>
""", ct, head); return;
                }
                // Health check: returns ok, the app name, a fixed version string and the overlay
                // URL.
                if (requestTarget == "/health")
                {
                    await WriteJsonAsync(stream, 200, new { ok = true, app = "GarriBex Local Overlay", version = "5.5.17", url = Url }, ct, head); return;
                }
                // Returns the state snapshot together with the editor configuration as a real JSON
                // object rather than a string, the custom CSS, and a marker that this server
                // produced the response.
                if (requestTarget == "/api/state")
                {
                    JsonElement editor;
                    string css;
                    lock (_stateLock)
                    {
                        try
                        {
                            // _editorJson is normally valid already; the catch covers anything
                            // else and serves an empty object.
                            using var document = JsonDocument.Parse(_editorJson);
                            // Clone copies the element out of the document, so it stays valid
                            // after the using statement disposes the document.
                            editor = document.RootElement.Clone();
                        }
                        catch
                        {
                            editor = JsonDocument.Parse("{}").RootElement.Clone();
                        }
                        css = _customCss;
                    }
                    // Snapshot takes _stateLock again by itself; it runs after the lock above has
                    // been released.
                    await WriteJsonAsync(stream, 200, new { state = Snapshot(), editor, customCss = css, own = true, version = "5.5.17" }, ct, head);
                    return;
                }
                // Serves uploaded files from the asset folder, percent-decoding the name after
                // /assets/ to undo the escaping done by UploadAssetAsync.
                if (requestTarget.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
                {
                    // 8 is the length of "/assets/"; the prefix match ignores case, so /ASSETS/
                    // works too.
                    await WriteFileAsync(stream, _paths.OverlayAssets, Uri.UnescapeDataString(requestTarget[8..]), ct, head);
                    return;
                }
                if (requestTarget.StartsWith("/catalog-cache/", StringComparison.OrdinalIgnoreCase))
                {
                    // 15 is the length of "/catalog-cache/".
                    await WriteFileAsync(stream, _paths.CatalogImages, Uri.UnescapeDataString(requestTarget[15..]), ct, head);
                    return;
                }
                if (requestTarget.StartsWith("/catalog/", StringComparison.OrdinalIgnoreCase))
                {
                    // 9 is the length of "/catalog/"; files come from WebUI/catalog next to the
                    // app binaries.
                    await WriteFileAsync(stream, Path.Combine(AppContext.BaseDirectory, "WebUI", "catalog"), Uri.UnescapeDataString(requestTarget[9..]), ct, head);
                    return;
                }
                if (requestTarget.StartsWith("/action-art/", StringComparison.OrdinalIgnoreCase))
                {
                    // 12 is the length of "/action-art/"; the page loads its action atlas images
                    // from here.
                    await WriteFileAsync(stream, Path.Combine(AppContext.BaseDirectory, "WebUI", "action-art"), Uri.UnescapeDataString(requestTarget[12..]), ct, head);
                    return;
                }
                if (requestTarget.StartsWith("/gifts/", StringComparison.OrdinalIgnoreCase))
                {
                    // 7 is the length of "/gifts/".
                    await WriteFileAsync(stream, Path.Combine(AppContext.BaseDirectory, "WebUI", "gifts"), Uri.UnescapeDataString(requestTarget[7..]), ct, head);
                    return;
                }

                // Also reached by /modules/ paths that matched no allowlist.
                await WriteTextAsync(stream, 404, "text/plain; charset=utf-8", "Not Found", ct, head);
            }
            catch (Exception ex) { AppLogger.Info("Overlay", "Falha atendendo Browser Source local: " + ex.Message); }
        }
    }
    /// <summary>
    /// Streams one file from under root, or answers 404 when the path leaves root, contains a
    /// colon, or does not exist. The header is written before the body, with Content-Length taken
    /// from the file size, a five-minute public cache and CORS open to every origin.
    /// </summary>
    private static async Task WriteFileAsync(NetworkStream stream, string root, string relative, CancellationToken ct, bool head)
    {
        // GetFullPath collapses . and .. segments, so root plus ../x resolves to a sibling of
        // root. A rooted relative path makes Combine return it unchanged, so it also lands outside
        // root.
        string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root) + Path.DirectorySeparatorChar, relative));
        // Appending the separator stops a sibling folder whose name begins with root's name from
        // passing the prefix test.
        string safeRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        // The prefix test ignores case. Any colon in the relative path is refused, which also
        // rules out drive-qualified paths; a path outside root gets the same 404 as a missing
        // file.
        if (!full.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase) || relative.Contains(':')) { await WriteTextAsync(stream, 404, "text/plain", "Not Found", ct, head); return; }
        if (!File.Exists(full)) { await WriteTextAsync(stream, 404, "text/plain", "Not Found", ct, head); return; }
        var info = new FileInfo(full);
        // Sent in one write before any body bytes.
        string header = $"HTTP/1.1 200 OK\r\nContent-Type: {Mime(Path.GetExtension(full))}\r\nContent-Length: {info.Length}\r\nCache-Control: public, max-age=300\r\nAccess-Control-Allow-Origin: *\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
        // HEAD requests and empty files get headers only; an empty file still reports
        // Content-Length 0.
        if (head || info.Length == 0) return;
        // FileShare.Read lets other readers open the file at the same time; the 64 KB buffer
        // matches the copy chunk size below.
        await using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await file.CopyToAsync(stream, 64 * 1024, ct);
    }
    /// <summary>
    /// Maps by lower-cased extension. Anything unlisted, including .js, .json and .hdr, is sent as
    /// application/octet-stream; scripts reach the browser through the text route with their own
    /// content type.
    /// </summary>
    private static string Mime(string ext) => ext.ToLowerInvariant() switch { ".glb" => "model/gltf-binary", ".md" => "text/plain; charset=utf-8", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif", ".svg" => "image/svg+xml", ".mp4" => "video/mp4", ".webm" => "video/webm", ".wav" => "audio/wav", ".mp3" => "audio/mpeg", ".ogg" => "audio/ogg", _ => "application/octet-stream" };
    /// <summary>
    /// Decides whether a module-state request may proceed and which value to echo in
    /// Access-Control-Allow-Origin. The origin must be a bare scheme, host and port: any user info,
    /// a path other than /, a query or a fragment is refused.
    /// </summary>
    private static bool TryGetAllowedModuleOrigin(string? origin, out string allowedOrigin)
    {
        // Requests without an Origin are allowed. Only the site's own HTTPS
        // origins and loopback pages are granted CORS/PNA access to loopback state.
        allowedOrigin = "*";
        // A request without an Origin header passes, and its response uses *.
        if (string.IsNullOrWhiteSpace(origin)) return true;
        // A value that is not an absolute URI, such as the literal null, is refused.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            return false;

        // IdnHost is the ASCII form of the host, so an internationalized spelling is compared in
        // its punycode form.
        string host = uri.IdnHost;
        // HTTPS on the default port for a host in the fixed list; the same host on another port or
        // over plain HTTP is refused.
        bool secureProduction = uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && new[] { "studio.example", "www.studio.example", "preview-site.example" }
                .Contains(host, StringComparer.OrdinalIgnoreCase);
        bool loopbackPreview = uri.Scheme == Uri.UriSchemeHttp
            && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)));
        if (!secureProduction && !loopbackPreview) return false;

        allowedOrigin = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }
    /// <summary>
    /// Answers the CORS preflight for module state; browsers may cache the grant for up to 600
    /// seconds, and Vary: Origin keeps grants for different origins apart.
    /// </summary>
    private static async Task WriteModulePreflightAsync(NetworkStream stream, string origin, CancellationToken ct)
    {
        string header = "HTTP/1.1 204 No Content\r\nAccess-Control-Allow-Origin: " + origin
            + "\r\nAccess-Control-Allow-Methods: GET, HEAD, OPTIONS"
            + "\r\nAccess-Control-Allow-Headers: content-type"
            + "\r\nAccess-Control-Allow-Private-Network: true"
            + "\r\nAccess-Control-Max-Age: 600\r\nVary: Origin\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
    }
    /// <summary>
    /// Serializes with the shared web options and is never cached; the CORS origin defaults to *
    /// unless a module-state origin is passed in.
    /// </summary>
    private static Task WriteJsonAsync(NetworkStream stream, int status, object value, CancellationToken ct, bool head, string? accessControlOrigin = null, bool allowPrivateNetwork = false) => WriteBytesAsync(stream, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), ct, head, "no-store", accessControlOrigin, allowPrivateNetwork);
    /// <summary>
    /// Text responses are UTF-8 encoded and use the default no-store cache and * CORS origin.
    /// </summary>
    private static Task WriteTextAsync(NetworkStream stream, int status, string contentType, string text, CancellationToken ct, bool head) => WriteBytesAsync(stream, status, contentType, Encoding.UTF8.GetBytes(text), ct, head);
    /// <summary>
    /// Writes a complete one-shot response: the status line, headers with the full body length,
    /// then the body unless this is HEAD.
    /// </summary>
    private static async Task WriteBytesAsync(NetworkStream stream, int status, string contentType, byte[] body, CancellationToken ct, bool head, string cache = "no-store", string? accessControlOrigin = null, bool allowPrivateNetwork = false)
    {
        // Only 200, 404 and 405 have their own reason phrase; 403 and every other status are sent
        // with Error.
        string reason = status switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        string privateNetworkHeader = allowPrivateNetwork ? "Access-Control-Allow-Private-Network: true\r\n" : "";
        // Content-Length is the full body size even for HEAD, matching what a GET would send; the
        // private-network header is added only when requested.
        string header = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nCache-Control: {cache}\r\nAccess-Control-Allow-Origin: {accessControlOrigin ?? "*"}\r\n{privateNetworkHeader}X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
        // The body is skipped for HEAD and for empty bodies.
        if (!head && body.Length > 0) await stream.WriteAsync(body, ct);
    }
    /// <summary>
    /// Stops the server once: cancels the token, stops the listener to unblock
    /// AcceptTcpClientAsync, waits for the accept loop, then disposes the token source. Request
    /// handlers already running are not awaited here; they see the cancelled token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller continues past this line.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        // Exceptions from the loop are swallowed here; the loop logs any failure it catches
        // itself.
        if (_serverWorker is not null) try { await _serverWorker; } catch { }
        // Disposed after the accept loop has finished using its token.
        _cts?.Dispose();
        // The loop's cancellation path leaves IsRunning untouched, so it is cleared here.
        IsRunning = false;
    }
}
