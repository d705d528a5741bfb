/*
 * Runs a loopback-only TCP server that accepts one game mod connection at a time and exchanges
 * newline-delimited JSON with it. StartAsync opens the listener and starts AcceptLoopAsync. That
 * loop passes each accepted client to HandleClientAsync, which checks a HELLO line (type, protocol
 * version, token) and then feeds every further line to HandleInbound. ACTION_RESULT lines complete
 * the TaskCompletionSource that SendActionAsync stored in _pending under its request id; STATUS
 * lines replace Status; EVENT lines raise ModEvent. All outgoing writes share _writer under
 * _sendLock, and pausing, disposing or losing the client fails every pending action so no caller
 * waits forever.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GarriBex.Infrastructure.Logging;
using GarriBex.Protocol;

namespace GarriBex.Infrastructure.Bridge;

/// <summary>
/// Servidor local (somente loopback) que aceita a conexão do mod GTA e troca mensagens JSON por linha.
/// Pausar apenas solta a porta e desconecta o mod; não encerra o aplicativo.
/// </summary>
public sealed class GameBridgeServer : IAsyncDisposable
{
    /// <summary>
    /// Compared by plain string equality with the mod's protocolVersion field; any other value, or
    /// a missing one, gets a REJECTED reply.
    /// </summary>
    private const string ProtocolVersion = "8";
    /// <summary>
    /// Web defaults serialize with camelCase property names and read names case-insensitively, for
    /// both outgoing messages and the handshake replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _host;
    private readonly int _port;
    private readonly string _token;
    /// <summary>
    /// One permit, so only one WriteLineAsync runs at a time and lines from concurrent senders
    /// cannot interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Keyed by request id. SendActionAsync adds entries; HandleInbound removes them on a result,
    /// FailPending removes them on disconnect, and SendActionAsync's finally removes whatever is
    /// left.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<GameActionResult>> _pending = new();
    private TcpListener? _listener;
    private TcpClient? _client;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// 0 while usable, 1 once disposed; DisposeAsync swaps it with Interlocked.Exchange so its
    /// cleanup runs once.
    /// </summary>
    private int _disposed;

    public bool IsConnected { get; private set; }
    /// <summary>Indica se a escuta do socket local foi pausada.</summary>
    public bool IsPaused { get; private set; }
    /// <summary>
    /// True only while not paused, a listener exists and the accept loop task has not finished, so
    /// it turns false as soon as the loop exits.
    /// </summary>
    public bool IsListening => !IsPaused && _listener is not null && _acceptLoop is { IsCompleted: false };
    public string Host => _host;
    public int Port => _port;
    public string Endpoint => $"{_host}:{_port}";
    public string? StartError { get; private set; }
    public string? LastHandshakeError { get; private set; }
    public string? ConnectedModVersion { get; private set; }
    public GameStatusMessage Status { get; private set; } = new();
    public event Action<bool>? ConnectionChanged;
    public event Action<GameStatusMessage>? StatusChanged;
    public event Action<string>? ModEvent;

    public GameBridgeServer(string host, int port, BridgeIdentity identity)
    {
        _host = NormalizeLoopbackHost(host);
        // Keeps the port out of the privileged range: 80 becomes 1025 and 70000 becomes 65535.
        _port = Math.Clamp(port, 1025, 65535);
        _token = identity.Token;
    }

    private static string NormalizeLoopbackHost(string? value)
    {
        var raw = (value ?? "").Trim();
        if (string.Equals(raw, "localhost", StringComparison.OrdinalIgnoreCase))
            return "127.0.0.1";
        if (IPAddress.TryParse(raw, out var address) && IPAddress.IsLoopback(address))
            return address.AddressFamily == AddressFamily.InterNetworkV6 ? "::1" : "127.0.0.1";
        return "127.0.0.1";
    }

    /// <summary>Inicia a escuta. Reutilizar esta instância mantém o mesmo token.</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        if (_disposed != 0) throw new ObjectDisposedException(nameof(GameBridgeServer));
        // A running accept loop is kept as is and only the paused flag is cleared, so a second
        // listener is never opened on the same port.
        if (_acceptLoop is { IsCompleted: false })
        {
            IsPaused = false;
            return Task.CompletedTask;
        }

        // The previous source is disposed before a fresh one is linked to the caller's token,
        // because a source cancelled by PauseAsync cannot be reused.
        try { _cts?.Dispose(); } catch { }
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IsPaused = false;
        StartError = null;
        LastHandshakeError = null;

        var ip = _host == "::1" ? IPAddress.IPv6Loopback : IPAddress.Loopback;
        _listener = new TcpListener(ip, _port);
        _listener.Server.NoDelay = true;
        // Exclusive use stops another socket from binding the same port while this one holds it.
        _listener.Server.ExclusiveAddressUse = true;
        try
        {
            // A backlog of 1 fits the single-client design, since the next connection is accepted
            // only after the current one ends.
            _listener.Start(1);
        }
        catch (SocketException ex)
        {
            // Clearing the listener keeps IsListening false; the message stays in StartError for
            // display and is rethrown to the caller.
            _listener = null;
            StartError = $"Não foi possível abrir {_host}:{_port}. Feche outra instância do GarriBex ou altere a porta.";
            AppLogger.Error("Bridge", StartError, ex);
            throw new InvalidOperationException(StartError, ex);
        }

        // Task.Run gets CancellationToken.None so the loop always starts; stopping is done through
        // _cts, which the loop observes.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token), CancellationToken.None);
        AppLogger.Info("Bridge", $"Game Bridge local iniciado em {_host}:{_port} (loopback somente).");
        return Task.CompletedTask;
    }

    /// <summary>Pausa libera a porta TCP sem matar o programa e limpa sessões do mod.</summary>
    public async Task PauseAsync()
    {
        if (_disposed != 0) throw new ObjectDisposedException(nameof(GameBridgeServer));
        // IsListening is always false while paused, so this returns early once the server is
        // paused and no mod is connected.
        if (IsPaused && !IsListening && !IsConnected) return;

        IsPaused = true;
        var loop = _acceptLoop;
        var listener = _listener;
        var client = _client;
        // Fields are cleared before the objects are shut down, so the accept loop sees IsPaused in
        // its exception filters and finds no listener on its next pass.
        _acceptLoop = null;
        _listener = null;
        _client = null;
        _writer = null;

        // Cancelling, disposing the client and stopping the listener unblock any pending read or
        // accept; awaiting the loop afterwards lets its finally run before the state below is
        // reset.
        try { _cts?.Cancel(); } catch { }
        try { client?.Dispose(); } catch { }
        try { listener?.Stop(); } catch { }
        if (loop is not null)
        {
            try { await loop; } catch { }
        }

        ConnectedModVersion = null;
        StartError = "Game Bridge pausado pelo usuário.";
        LastHandshakeError = null;
        SetConnected(false);
        FailPending("Game Bridge desconectado pelo usuário.");
        AppLogger.Info("Bridge", "Game Bridge pausado pelo usuário; porta loopback liberada.");
    }

    public async Task ResumeAsync(CancellationToken ct = default)
    {
        if (_disposed != 0) throw new ObjectDisposedException(nameof(GameBridgeServer));
        if (!IsPaused && IsListening) return;
        IsPaused = false;
        await StartAsync(ct);
        AppLogger.Info("Bridge", "Game Bridge reativado; aguardando conexão do mod GTA.");
    }

    /// <summary>
    /// Handles clients one after another: a new accept starts only after HandleClientAsync returns
    /// for the current client.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                if (_listener is null) break;
                client = await _listener.AcceptTcpClientAsync(ct);
                client.NoDelay = true;
                client.ReceiveBufferSize = 64 * 1024;
                client.SendBufferSize = 64 * 1024;
                _client = client;
                await HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (ct.IsCancellationRequested || IsPaused) { break; }
            catch (SocketException) when (ct.IsCancellationRequested || IsPaused) { break; }
            catch (Exception ex)
            {
                StartError = $"Falha no bridge local {_host}:{_port}: {ex.Message}";
                AppLogger.Error("Bridge", StartError, ex);
                // The delay throttles retries after an unexpected error; a cancellation during the
                // delay ends the loop.
                try { await Task.Delay(750, ct); } catch (OperationCanceledException) { break; }
            }
            finally
            {
                // _client is cleared only if it still refers to this client, so a reference set
                // elsewhere in the meantime is not lost.
                if (ReferenceEquals(_client, client)) _client = null;
                try { client?.Dispose(); } catch { }
                // Runs after every client, whether rejected, disconnected or failed, so senders
                // see no writer and waiting actions return failures.
                _writer = null;
                SetConnected(false);
                FailPending("GTA/mod desconectado.");
            }
        }
    }

    /// <summary>
    /// Handshake: a REJECTED, REKEY or READY reply is written; only after READY does the connection
    /// stay open for messages.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        // No BOM is written, and AutoFlush sends each line immediately instead of leaving it in
        // the 4096-byte buffer.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };

        var hello = await reader.ReadLineAsync(ct);
        // Null means the client closed the stream before sending anything.
        if (hello is null) return;
        // Malformed JSON throws here; the accept loop logs it and waits 750 ms before accepting
        // again.
        using var helloDoc = JsonDocument.Parse(hello);
        var root = helloDoc.RootElement;
        var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
        var token = root.TryGetProperty("token", out var k) ? k.GetString() : null;
        var version = root.TryGetProperty("modVersion", out var v) ? v.GetString() : null;
        var protocol = root.TryGetProperty("protocolVersion", out var ptv) ? ptv.GetString() : null;
        // Recorded before validation, so the version is visible even for a rejected mod.
        ConnectedModVersion = version;
        if (type != "HELLO")
        {
            LastHandshakeError = "Handshake local inválido.";
            await writer.WriteLineAsync("{\"type\":\"REJECTED\",\"reason\":\"hello\"}");
            return;
        }
        if (protocol != ProtocolVersion)
        {
            LastHandshakeError = $"Protocolo incompatível: mod {protocol ?? "?"}, Studio {ProtocolVersion}.";
            await writer.WriteLineAsync("{\"type\":\"REJECTED\",\"reason\":\"protocol\"}");
            return;
        }
        // The token is compared ordinally. A mismatch is answered with REKEY carrying this
        // server's token and endpoint, and the connection then closes, so the mod must reconnect
        // to be accepted.
        if (!string.Equals(token, _token, StringComparison.Ordinal))
        {
            LastHandshakeError = "Token local diferente; sincronização automática enviada ao mod.";
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "REKEY", token = _token, protocolVersion = ProtocolVersion, transport = "tcp-loopback", endpoint = Endpoint }, JsonOptions));
            return;
        }

        await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "READY", protocolVersion = ProtocolVersion, transport = "tcp-loopback", endpoint = Endpoint }, JsonOptions));
        // The writer is published only after READY has been sent, which is the point where the
        // send methods start accepting messages.
        _writer = writer;
        SetConnected(true);
        StartError = null;
        LastHandshakeError = null;

        string? line;
        // Reads until cancellation, socket disconnect or end of stream; each line is handled
        // inline on this task, so a slow handler delays further reads.
        while (!ct.IsCancellationRequested && client.Connected && (line = await reader.ReadLineAsync(ct)) is not null)
            HandleInbound(line);
    }

    /// <summary>
    /// Fires ConnectionChanged only on a real change, so repeated false calls from cleanup paths do
    /// not raise duplicate events.
    /// </summary>
    private void SetConnected(bool value)
    {
        if (IsConnected == value) return;
        IsConnected = value;
        ConnectionChanged?.Invoke(value);
    }

    /// <summary>
    /// Iterates a snapshot. TryRemove ensures each source is completed once, even if HandleInbound
    /// removes the same entry concurrently. Callers receive Success = false rather than an
    /// exception.
    /// </summary>
    private void FailPending(string error)
    {
        foreach (var item in _pending.ToArray())
        {
            if (_pending.TryRemove(item.Key, out var tcs))
                tcs.TrySetResult(new GameActionResult { RequestId = item.Key, Success = false, Error = error });
        }
    }

    private void HandleInbound(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == "ACTION_RESULT")
            {
                // A missing requestId becomes "", and results for ids no longer pending, such as
                // late replies after a timeout, are dropped.
                var requestId = root.TryGetProperty("requestId", out var id) ? id.GetString() ?? "" : "";
                var result = new GameActionResult
                {
                    RequestId = requestId,
                    Success = root.TryGetProperty("success", out var ok) && ok.GetBoolean(),
                    Error = root.TryGetProperty("error", out var err) ? err.GetString() : null
                };
                if (_pending.TryRemove(requestId, out var tcs)) tcs.TrySetResult(result);
                return;
            }

            if (type == "STATUS")
            {
                // Fields are read from a nested "status" object when present, otherwise from the
                // root itself.
                var status = root.TryGetProperty("status", out var nested) ? nested : root;
                // State falls back from "state" to "gameState" to "IDLE"; Props falls back to
                // "entities"; the flags are true only for a JSON true literal, so the string
                // "true" reads as false.
                Status = new GameStatusMessage
                {
                    Connected = true,
                    State = status.TryGetProperty("state", out var state) ? state.GetString() ?? "IDLE" : (status.TryGetProperty("gameState", out var gameState) ? gameState.GetString() ?? "IDLE" : "IDLE"),
                    Difficulty = status.TryGetProperty("difficulty", out var difficulty) ? difficulty.GetString() ?? "NORMAL" : "NORMAL",
                    Progress = status.TryGetProperty("progress", out var p) && p.TryGetDouble(out var pd) ? pd : 0,
                    Vehicles = ReadInt(status, "vehicles"),
                    Animals = ReadInt(status, "animals"),
                    Props = status.TryGetProperty("props", out _) ? ReadInt(status, "props") : ReadInt(status, "entities"),
                    OnlineBlocked = status.TryGetProperty("onlineBlocked", out var blocked) && blocked.ValueKind == JsonValueKind.True,
                    MenuOpen = status.TryGetProperty("menuOpen", out var menuOpen) && menuOpen.ValueKind == JsonValueKind.True,
                    RampSegments = ReadInt(status, "rampSegments"),
                    RampLength = ReadDouble(status, "rampLength"),
                    RampAngle = ReadDouble(status, "rampAngle"),
                    RampWidth = ReadDouble(status, "rampWidth"),
                    FloorColumns = ReadInt(status, "floorColumns"),
                    SideWallRows = ReadInt(status, "sideWallRows"),
                    StuntRampAngle = ReadDouble(status, "stuntRampAngle"),
                    ContainerLength = ReadDouble(status, "containerLength"),
                    ContainerWidth = ReadDouble(status, "containerWidth"),
                    ContainerHeight = ReadDouble(status, "containerHeight"),
                    RowSpacing = ReadDouble(status, "rowSpacing"),
                    SeamOverlap = ReadDouble(status, "seamOverlap"),
                    Streamer = status.TryGetProperty("streamer", out var st) ? st.GetString() ?? "" : "",
                    LiveLikes = ReadLong(status, "liveLikes"),
                    LiveViewers = ReadInt(status, "liveViewers"),
                    LastInteraction = status.TryGetProperty("lastInteraction", out var last) ? last.GetString() ?? "" : "",
                    Wins = ReadInt(status, "wins"), Losses = ReadInt(status, "losses"), WinTarget = ReadInt(status, "winTarget"),
                    PendingSpawns = ReadInt(status, "pendingSpawns"), CommandQueue = ReadInt(status, "commandQueue"), SaveQueue = ReadInt(status, "saveQueue"),
                    ActiveEffects = ReadInt(status, "activeEffects"), DroppedSpawnRequests = ReadLong(status, "droppedSpawnRequests"), EmergencyEntityPrunes = ReadLong(status, "emergencyEntityPrunes"),
                    EntityCleanupIntervalMs = ReadInt(status, "entityCleanupIntervalMs"), EntitySafetyGuard = status.TryGetProperty("entitySafetyGuard", out var guard) && guard.ValueKind == JsonValueKind.True,
                    BridgeState = status.TryGetProperty("bridgeState", out var bs) ? bs.GetString() ?? "" : "",
                    BridgeError = status.TryGetProperty("bridgeError", out var be) ? be.GetString() ?? "" : "",
                    LastSaveError = status.TryGetProperty("lastSaveError", out var se) ? se.GetString() ?? "" : "", SkinCount = ReadInt(status, "skinCount"),
                    SelectedSkin = status.TryGetProperty("selectedSkin", out var ss) ? ss.GetString() ?? "" : "",
                    CurrentSkinModel = status.TryGetProperty("currentSkinModel", out var sm) ? sm.GetString() ?? "" : "",
                    ActiveMode = status.TryGetProperty("activeMode", out var am) ? am.GetString() ?? "none" : "none",
                    OrbitFighters = ReadInt(status, "orbitFighters"), OrbitAlive = ReadInt(status, "orbitAlive"),
                    SyndicateMembers = ReadInt(status, "syndicateMembers"), SyndicateVehicles = ReadInt(status, "syndicateVehicles"), SyndicatePolice = ReadInt(status, "syndicatePolice"), ModePendingSpawns = ReadInt(status, "modePendingSpawns"),
                    PremiumModes = status.TryGetProperty("premiumModes", out var pm) && pm.ValueKind == JsonValueKind.True,
                    PremiumSkins = status.TryGetProperty("premiumSkins", out var ps) && ps.ValueKind == JsonValueKind.True,
                    LicensePlan = status.TryGetProperty("licensePlan", out var lp) ? lp.GetString() ?? "" : ""
                };
                // Status is replaced as a whole object, so handlers holding an earlier instance
                // keep a consistent snapshot.
                StatusChanged?.Invoke(Status);
                return;
            }

            if (type == "EVENT")
            {
                var evt = root.TryGetProperty("event", out var nested) ? nested : root;
                // Uses the message field of a nested "event" object or of the root, and otherwise
                // forwards the raw line.
                ModEvent?.Invoke(evt.TryGetProperty("message", out var m) ? m.GetString() ?? line : line);
            }
        }
        catch (Exception ex) { AppLogger.Error("Bridge", "Mensagem inválida recebida do mod.", ex); }
    }

    /// <summary>
    /// A missing property reads as 0.
    /// </summary>
    private static double ReadDouble(JsonElement e, string property) => e.TryGetProperty(property, out var v) && v.TryGetDouble(out var d) ? d : 0d;
    /// <summary>
    /// Integers are taken directly, and fractional numbers are truncated and clamped: 12.7 gives
    /// 12, and 1e20 gives long.MaxValue. A missing property reads as 0.
    /// </summary>
    private static long ReadLong(JsonElement e, string property) => e.TryGetProperty(property, out var v)
        ? v.TryGetInt64(out var l) ? l : v.TryGetDouble(out var d) ? d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)d : 0L
        : 0L;
    /// <summary>
    /// Tries int, then long with clamping, then double with clamping: 3000000000 gives
    /// int.MaxValue, and 2.9 gives 2.
    /// </summary>
    private static int ReadInt(JsonElement e, string property) => e.TryGetProperty(property, out var v)
        ? v.TryGetInt32(out var i) ? i : v.TryGetInt64(out var l) ? l > int.MaxValue ? int.MaxValue : l < int.MinValue ? int.MinValue : (int)l : v.TryGetDouble(out var d) ? (int)Math.Clamp(d, int.MinValue, int.MaxValue) : 0
        : 0;

    /// <summary>Envia o contexto da live para o mod.</summary>
    public async Task<bool> SendLiveContextAsync(LiveContextMessage message, CancellationToken ct = default)
    {
        // Checked again after taking the lock, because the client may disconnect while this call
        // waits for its turn.
        if (!IsConnected || _writer is null) return false;
        try
        {
            await _sendLock.WaitAsync(ct);
            try
            {
                if (!IsConnected || _writer is null) return false;
                await _writer.WriteLineAsync(JsonSerializer.Serialize(message, JsonOptions));
                return true;
            }
            finally { _sendLock.Release(); }
        }
        catch { SetConnected(false); return false; }
    }

    /// <summary>
    /// Same locking and failure handling as SendLiveContextAsync, for display event messages.
    /// </summary>
    public async Task<bool> SendLiveEventAsync(LiveDisplayEventMessage message, CancellationToken ct = default)
    {
        if (!IsConnected || _writer is null) return false;
        try
        {
            await _sendLock.WaitAsync(ct);
            try
            {
                if (!IsConnected || _writer is null) return false;
                await _writer.WriteLineAsync(JsonSerializer.Serialize(message, JsonOptions));
                return true;
            }
            finally { _sendLock.Release(); }
        }
        catch { SetConnected(false); return false; }
    }

    /// <summary>
    /// Writes the action, then waits for the matching ACTION_RESULT. Every outcome, including not
    /// connected, timeout, cancellation and errors, is returned as a GameActionResult rather than
    /// thrown.
    /// </summary>
    public async Task<GameActionResult> SendActionAsync(GameActionMessage message, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!IsConnected || _writer is null)
            return new GameActionResult { RequestId = message.RequestId, Success = false, Error = $"GTA não conectado em {Endpoint}." };

        // Continuations run asynchronously, so completing this source from the read loop does not
        // run the caller's code on the reader task.
        var tcs = new TaskCompletionSource<GameActionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives immediately finds its entry.
        _pending[message.RequestId] = tcs;
        try
        {
            await _sendLock.WaitAsync(ct);
            try { await _writer.WriteLineAsync(JsonSerializer.Serialize(message, JsonOptions)); }
            finally { _sendLock.Release(); }
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout, 5 seconds by default, starts only after the write completes, so time
            // spent waiting for the lock is not counted.
            timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(5));
            return await tcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException) { return new GameActionResult { RequestId = message.RequestId, Success = false, Error = ct.IsCancellationRequested ? "Operação cancelada." : "Timeout aguardando o mod." }; }
        catch (Exception ex) { return new GameActionResult { RequestId = message.RequestId, Success = false, Error = ex.Message }; }
        finally { _pending.TryRemove(message.RequestId, out _); }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts?.Cancel();
        try { _client?.Dispose(); } catch { }
        try { _listener?.Stop(); } catch { }
        // Awaiting the loop lets its finally run before pending actions are failed and the token
        // source and lock are disposed.
        if (_acceptLoop is not null) { try { await _acceptLoop; } catch { } }
        FailPending("GarriBex Studio encerrado.");
        _cts?.Dispose();
        _sendLock.Dispose();
    }
}
