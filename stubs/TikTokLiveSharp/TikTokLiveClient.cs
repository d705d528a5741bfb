// Stand-in for the TikTokLiveSharp library, written for this project from its callers
// (GarriBex.Infrastructure's TikTokLiveService and TikTokConnectionPolicy). No package registry
// serves the real library. This client does not talk to TikTok's servers: it reads events from a
// local feed, a TCP server named by the TIKTOKLIVE_FEED environment variable (host:port), which
// sends one JSON object per line.
//
// Protocol:
//   1. The client connects and sends the host id (the @user, without '@') as one line.
//   2. The feed's first non-blank line is the answer:
//        {"type":"offline"}                -> RunAsync throws LiveNotFoundException (host not live)
//        {"type":"live","roomId":"123"}    -> connected (roomId optional, sets RoomID)
//        any event line                    -> connected, then the event is handled
//      Nothing within ClientSettings.Timeout seconds -> TimeoutException.
//   3. OnConnected(true) is raised, then each line raises its event:
//        {"type":"chat","user":{"uniqueId":"ana","nickname":"Ana","userId":"1"},"comment":"oi"}
//        {"type":"like","user":{...},"count":5,"total":120}
//        {"type":"gift","user":{...},"gift":{"id":"5655","name":"Rose","diamondCount":1,
//                 "imageUrl":"https://..."},"amount":3,"repeatEnd":false}
//        {"type":"follow"|"share"|"subscribe"|"join","user":{...}}
//        {"type":"roomUpdate","viewers":42}
//        {"type":"gifts","gifts":[{gift},...]}   adds to AvailableGifts, raises no event
//        {"type":"liveEnded"} (or "offline")     raises OnLiveEnded, then the run ends
//      User objects may also carry "profilePictureUrl", "isFollower", "isFriend", "isSubscriber".
//      Blank, malformed and unknown lines are skipped.
//   4. When the feed closes, after liveEnded, or on Stop(), OnDisconnected(true) is raised and
//      RunAsync returns. Cancelling the token passed to RunAsync ends it with
//      OperationCanceledException.
//
// Failures before the connection is confirmed (TIKTOKLIVE_FEED unset or not a host:port,
// connection refused, feed closed without answering, connection lost later) throw
// HttpRequestException; a first line that is not JSON throws InvalidDataException. Their messages
// never include the host id or port, since TikTokConnectionPolicy reads "429"/"rate" in a message
// as throttling.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TikTokLiveSharp.Client.Config;
using TikTokLiveSharp.Errors;
using TikTokLiveSharp.Events;

namespace TikTokLiveSharp.Client;

/// <summary>Signature of every <see cref="TikTokLiveClient"/> event.</summary>
public delegate void TikTokEventHandler<in TEventArgs>(TikTokLiveClient sender, TEventArgs e);

/// <summary>Connects to one host's LIVE (through the local feed) and raises its events.</summary>
public sealed class TikTokLiveClient
{
    /// <summary>Environment variable naming the feed as host:port.</summary>
    public const string FeedVariable = "TIKTOKLIVE_FEED";

    private const float DefaultTimeoutSeconds = 10f;

    private readonly ClientSettings _settings;
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _giftGate = new();
    private readonly Dictionary<string, Gift> _giftCatalog = new(StringComparer.OrdinalIgnoreCase);
    private int _runStarted;

    public TikTokLiveClient(string hostId, string? roomId = null, ClientSettings? settings = null)
    {
        HostId = (hostId ?? "").Trim().TrimStart('@');
        RoomID = roomId ?? "";
        _settings = settings ?? new ClientSettings();
    }

    /// <summary>The host's @user, without '@'.</summary>
    public string HostId { get; }

    /// <summary>The room id given to the constructor, or the one the feed's "live" answer named; empty when unknown.</summary>
    public string RoomID { get; private set; }

    /// <summary>
    /// Gifts known so far (from "gifts" lines and from gifts sent), keyed by id, or by name when
    /// the id is missing. Each read returns a new copy.
    /// </summary>
    public IReadOnlyDictionary<string, Gift> AvailableGifts
    {
        get { lock (_giftGate) return new Dictionary<string, Gift>(_giftCatalog, StringComparer.OrdinalIgnoreCase); }
    }

    public event TikTokEventHandler<bool>? OnConnected;
    public event TikTokEventHandler<bool>? OnDisconnected;
    public event TikTokEventHandler<RoomUpdate>? OnRoomUpdate;
    public event TikTokEventHandler<ControlMessage>? OnLiveEnded;
    public event TikTokEventHandler<Join>? OnJoin;
    public event TikTokEventHandler<Chat>? OnChatMessage;
    public event TikTokEventHandler<Follow>? OnFollow;
    public event TikTokEventHandler<Share>? OnShare;
    public event TikTokEventHandler<Subscribe>? OnSubscribe;
    public event TikTokEventHandler<Like>? OnLike;
    public event TikTokEventHandler<GiftMessage>? OnGiftMessage;

    /// <summary>
    /// Connects to the feed and raises events until the feed closes, the LIVE ends, Stop() is
    /// called or <paramref name="cancellationToken"/> is cancelled. Can be called once per client.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _runStarted, 1) != 0)
            throw new InvalidOperationException("RunAsync can be called only once per TikTokLiveClient.");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            await RunCoreAsync(run.Token, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _finished.TrySetResult();
        }
    }

    /// <summary>Ends a running RunAsync; the task completes when it has returned.</summary>
    public Task Stop()
    {
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        return Volatile.Read(ref _runStarted) != 0 ? _finished.Task : Task.CompletedTask;
    }

    private async Task RunCoreAsync(CancellationToken run, CancellationToken caller)
    {
        var (host, port) = ReadFeedAddress();
        var timeout = TimeSpan.FromSeconds(
            float.IsFinite(_settings.Timeout) && _settings.Timeout > 0 ? _settings.Timeout : DefaultTimeoutSeconds);

        using var tcp = new TcpClient();
        // Disposing the socket unblocks any pending read when the run is stopped or cancelled.
        using var closeOnStop = run.Register(() => tcp.Dispose());
        StreamReader reader;
        JsonDocument? first;
        string firstType;
        using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(run))
        {
            handshake.CancelAfter(timeout);
            try
            {
                await tcp.ConnectAsync(host, port, handshake.Token).ConfigureAwait(false);
                var stream = tcp.GetStream();
                var hello = Encoding.UTF8.GetBytes(HostId + "\n");
                await stream.WriteAsync(hello, handshake.Token).ConfigureAwait(false);
                reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                (first, firstType) = await ReadAnswerAsync(reader, handshake.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or SocketException)
            {
                caller.ThrowIfCancellationRequested();
                if (run.IsCancellationRequested) return; // Stop() during the handshake.
                if (handshake.IsCancellationRequested)
                    throw new TimeoutException(
                        $"The live feed did not answer within {timeout.TotalSeconds:0.#} s.", ex);
                var code = (ex as SocketException ?? ex.InnerException as SocketException)?.SocketErrorCode;
                throw new HttpRequestException(
                    "Could not reach the live feed named by " + FeedVariable +
                    (code is null ? "." : " (" + code + ")."),
                    ex);
            }
        }

        using (reader)
        {
            if (first is null)
                throw new HttpRequestException("The live feed closed the connection before answering.");
            if (IsType(firstType, "offline"))
            {
                first.Dispose();
                throw new LiveNotFoundException("LiveStream for HostID could not be found");
            }

            // A "live" answer may name the room; it is known before OnConnected is raised.
            if (IsType(firstType, "live") && FeedJson.Str(first.RootElement, "roomId") is { Length: > 0 } roomId)
                RoomID = roomId;
            try
            {
                Raise(OnConnected, true);
                var keepReading = true;
                using (first)
                    keepReading = Handle(firstType, first.RootElement);
                while (keepReading)
                {
                    string? line;
                    try
                    {
                        line = await reader.ReadLineAsync(run).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or SocketException)
                    {
                        caller.ThrowIfCancellationRequested();
                        if (run.IsCancellationRequested) return; // Stop().
                        throw new HttpRequestException("The connection to the live feed was lost.", ex);
                    }
                    if (line is null) return; // The feed closed.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (!FeedJson.TryParse(line, out var document, out var type))
                    {
                        Trace.TraceWarning("TikTokLiveSharp stand-in: skipped a feed line that is not a JSON object with a \"type\".");
                        continue;
                    }
                    using (document)
                        keepReading = Handle(type, document!.RootElement);
                }
            }
            finally
            {
                Raise(OnDisconnected, true);
            }
        }
    }

    /// <summary>Reads the first non-blank line; (null, "") when the feed closes first.</summary>
    private static async Task<(JsonDocument?, string)> ReadAnswerAsync(StreamReader reader, CancellationToken ct)
    {
        while (true)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) return (null, "");
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (FeedJson.TryParse(line, out var document, out var type)) return (document, type);
            throw new InvalidDataException("The live feed's first line is not a JSON object with a \"type\".");
        }
    }

    /// <summary>Raises the event for one line; false when the line ends the LIVE.</summary>
    private bool Handle(string type, JsonElement line)
    {
        switch (type.ToLowerInvariant())
        {
            case "chat":
                Raise(OnChatMessage, new Chat { Sender = FeedJson.ReadUser(line), Message = FeedJson.Str(line, "comment") });
                break;
            case "like":
                Raise(OnLike, new Like
                {
                    Sender = FeedJson.ReadUser(line),
                    Count = FeedJson.Int(line, "count", 1),
                    Total = FeedJson.Long(line, "total", 0),
                });
                break;
            case "gift":
                var gift = FeedJson.ReadGift(FeedJson.Prop(line, "gift"));
                Remember(gift);
                Raise(OnGiftMessage, new GiftMessage
                {
                    User = FeedJson.ReadUser(line),
                    Gift = gift,
                    Amount = FeedJson.Int(line, "amount", 1),
                    RepeatEnd = FeedJson.Bool(line, "repeatEnd", false),
                });
                break;
            case "follow":
                Raise(OnFollow, new Follow { User = FeedJson.ReadUser(line) });
                break;
            case "share":
                Raise(OnShare, new Share { User = FeedJson.ReadUser(line) });
                break;
            case "subscribe":
                Raise(OnSubscribe, new Subscribe { User = FeedJson.ReadUser(line) });
                break;
            case "join":
                Raise(OnJoin, new Join { User = FeedJson.ReadUser(line) });
                break;
            case "roomupdate":
                Raise(OnRoomUpdate, new RoomUpdate { NumberOfViewers = FeedJson.Long(line, "viewers", 0) });
                break;
            case "gifts":
                if (FeedJson.Prop(line, "gifts") is { ValueKind: JsonValueKind.Array } list)
                    foreach (var entry in list.EnumerateArray())
                        Remember(FeedJson.ReadGift(entry));
                break;
            case "live":
                if (FeedJson.Str(line, "roomId") is { Length: > 0 } roomId) RoomID = roomId;
                break;
            case "liveended":
            case "offline":
                Raise(OnLiveEnded, new ControlMessage());
                return false;
            default:
                Trace.TraceWarning("TikTokLiveSharp stand-in: skipped a feed line of unknown type.");
                break;
        }
        return true;
    }

    private void Remember(Gift? gift)
    {
        if (gift is null || string.IsNullOrWhiteSpace(gift.Name)) return;
        var key = string.IsNullOrWhiteSpace(gift.Id) ? gift.Name : gift.Id;
        lock (_giftGate) _giftCatalog[key] = gift;
    }

    /// <summary>A throwing subscriber is traced and does not end the run.</summary>
    private void Raise<T>(TikTokEventHandler<T>? handlers, T arg)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((TikTokEventHandler<T>)handler)(this, arg); }
            catch (Exception ex) { Trace.TraceError("TikTokLiveSharp stand-in: an event handler threw: " + ex); }
        }
    }

    private static bool IsType(string type, string expected) =>
        string.Equals(type, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads TIKTOKLIVE_FEED as host:port or [v6]:port.</summary>
    private static (string Host, int Port) ReadFeedAddress()
    {
        var value = Environment.GetEnvironmentVariable(FeedVariable)?.Trim();
        if (string.IsNullOrEmpty(value))
            throw new HttpRequestException(
                "No live feed configured: set " + FeedVariable + " to host:port of a local feed.");

        string host;
        string portText;
        if (value.StartsWith('['))
        {
            var close = value.IndexOf("]:", StringComparison.Ordinal);
            host = close > 1 ? value[1..close] : "";
            portText = close > 1 ? value[(close + 2)..] : "";
        }
        else
        {
            var colon = value.LastIndexOf(':');
            host = colon > 0 ? value[..colon] : "";
            portText = colon > 0 ? value[(colon + 1)..] : "";
        }
        if (!int.TryParse(portText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535 || host.Length == 0)
            throw new HttpRequestException(FeedVariable + " must be host:port, for example 127.0.0.1:40000.");
        return (host, port);
    }
}
