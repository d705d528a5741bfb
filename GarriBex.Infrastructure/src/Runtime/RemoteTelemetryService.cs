/*
 * Buffers live-stream events and game-action outcomes as records in a concurrent queue and uploads
 * them in batches to the cloud ingest endpoint. Both enqueue methods stamp the device id on each
 * record and cap the queue at 1500 records, dropping the oldest. Start launches one background
 * worker. While the user is authenticated, the worker takes up to 25 records every 750 ms and
 * posts them with the bearer token. A failed batch goes back into the queue, followed by a pause.
 * Status and Changed report progress, and DisposeAsync cancels the worker and waits for it, only
 * once.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Auth;
using GarriBex.Protocol;

namespace GarriBex.Infrastructure.Runtime;

public sealed class RemoteTelemetryService : IAsyncDisposable
{
    /// <summary>
    /// Each record becomes one element of the posted events array; Kind is "live_event" or
    /// "game_action", and the action fields are filled only for game actions.
    /// </summary>
    private sealed class TelemetryRecord
    {
        public string Kind { get; set; } = "live_event";
        public string EventId { get; set; } = "";
        public string EventType { get; set; } = "";
        public string Streamer { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Username { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string AvatarUrl { get; set; }
        public string GiftId { get; set; }
        public string GiftName { get; set; }
        public string GiftImageUrl { get; set; }
        public int Amount { get; set; }
        public int Coins { get; set; }
        public int Likes { get; set; }
        public string Comment { get; set; }
        public string Action { get; set; }
        public string ActionItem { get; set; }
        public string RequestId { get; set; }
        public bool? Success { get; set; }
        public string Error { get; set; }
        public long LatencyMs { get; set; }
        public DateTimeOffset OccurredAt { get; set; }
    }

    private readonly HttpClient _http;
    private readonly AuthApiClient _auth;
    private readonly string _deviceId;
    private readonly ConcurrentQueue<TelemetryRecord> _queue = new();
    private CancellationTokenSource _cts;
    private Task _worker;
    /// <summary>
    /// Set from 0 to 1 with Interlocked.Exchange, so that only the first DisposeAsync call does any
    /// work.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Counts the records discarded by TrimQueue; it is read atomically through Interlocked.Read.
    /// </summary>
    private long _droppedCount;

    public string Status { get; private set; } = "Aguardando";
    public int PendingCount => _queue.Count;
    public long DroppedCount => Interlocked.Read(ref _droppedCount);
    /// <summary>
    /// Raised on the enqueuing caller's thread and also on the worker's thread, so subscribers
    /// cannot assume a particular thread.
    /// </summary>
    public event Action Changed;

    public RemoteTelemetryService(HttpClient http, AuthApiClient auth, string deviceId)
    {
        _http = http;
        _auth = auth;
        _deviceId = deviceId;
    }

    public void Start(CancellationToken ct = default)
    {
        // A second call returns without linking a new token, even after the worker has ended.
        if (_worker != null) return;
        // The linked source lets either the caller's token or DisposeAsync stop the worker.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _worker = Task.Run(() => WorkerAsync(_cts.Token));
    }

    public void EnqueueLiveEvent(LiveEvent evt, string streamer)
    {
        // Amount takes the gift's delta when a gift is present; otherwise it takes
        // InteractionCount clamped at zero. For example, no gift with an InteractionCount of -3
        // gives 0.
        Enqueue(new TelemetryRecord
        {
            Kind = "live_event",
            EventId = evt.Id,
            EventType = evt.Type.ToString(),
            Streamer = NormalizeStreamer(streamer),
            Username = evt.User.UniqueId,
            Nickname = evt.User.Nickname,
            AvatarUrl = evt.User.AvatarUrl,
            GiftId = evt.Gift?.Id,
            GiftName = evt.Gift?.Name,
            GiftImageUrl = evt.Gift?.ImageUrl,
            Amount = evt.Gift?.DeltaAmount ?? Math.Max(0, evt.InteractionCount),
            Coins = evt.Gift?.Coins ?? 0,
            Likes = evt.Likes,
            Comment = evt.Comment,
            OccurredAt = evt.Timestamp
        });
    }

    public void EnqueueAction(LiveEvent evt, string streamer, RuleActionDefinition action, GameActionResult result, long latencyMs)
    {
        // Action records are stamped with the current UTC time instead of the event timestamp, and
        // they leave out the avatar and gift image.
        Enqueue(new TelemetryRecord
        {
            Kind = "game_action",
            EventId = evt.Id,
            EventType = evt.Type.ToString(),
            Streamer = NormalizeStreamer(streamer),
            Username = evt.User.UniqueId,
            Nickname = evt.User.Nickname,
            GiftId = evt.Gift?.Id,
            GiftName = evt.Gift?.Name,
            Amount = evt.Gift?.DeltaAmount ?? Math.Max(0, evt.InteractionCount),
            Coins = evt.Gift?.Coins ?? 0,
            Likes = evt.Likes,
            Comment = evt.Comment,
            Action = action.Action,
            ActionItem = action.Item,
            RequestId = result.RequestId,
            Success = result.Success,
            Error = result.Error,
            LatencyMs = latencyMs,
            OccurredAt = DateTimeOffset.UtcNow
        });
    }

    private void Enqueue(TelemetryRecord record)
    {
        record.DeviceId = _deviceId;
        _queue.Enqueue(record);
        TrimQueue();
        Changed?.Invoke();
    }

    private void TrimQueue()
    {
        // Removes records from the head, which are the oldest, until at most 1500 remain; for
        // example, 1502 queued records lose two and the dropped counter rises by 2.
        while (_queue.Count > 1500 && _queue.TryDequeue(out _))
            Interlocked.Increment(ref _droppedCount);
    }

    private async Task WorkerAsync(CancellationToken ct)
    {
        // When ct is cancelled, WaitForNextTickAsync throws OperationCanceledException, which the
        // first catch below absorbs.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(750));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // While signed out nothing is sent, so records keep building up and are subject to
                // the 1500-record cap.
                if (_queue.IsEmpty || !_auth.IsAuthenticated || string.IsNullOrWhiteSpace(_auth.AccessToken)) continue;
                var batch = new List<TelemetryRecord>(25);
                while (batch.Count < 25 && _queue.TryDequeue(out var record)) batch.Add(record);
                if (batch.Count == 0) continue;
                bool sent = await SendBatchAsync(batch, ct);
                if (!sent)
                {
                    // Failed records are re-added at the tail, behind anything queued meanwhile,
                    // so their order changes and the trim may now drop newer records first.
                    foreach (var item in batch) _queue.Enqueue(item);
                    TrimQueue();
                    Status = "GarriBex Cloud temporariamente indisponível";
                    Changed?.Invoke();
                    // This 2.5 s wait comes on top of the timer period; cancellation during the
                    // wait leaves the loop.
                    try { await Task.Delay(2500, ct); } catch (OperationCanceledException) { break; }
                    continue;
                }
                Status = $"Sincronizado · {_queue.Count} pendente(s)";
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logging.AppLogger.Error("Telemetry", "Worker remoto encerrou com erro.", ex); }
    }

    private async Task<bool> SendBatchAsync(List<TelemetryRecord> batch, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _auth.BaseUrl + "/api/v1/events/ingest.php");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.AccessToken);
            req.Content = JsonContent.Create(new { events = batch });
            using var res = await _http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode) return true;
            var body = await res.Content.ReadAsStringAsync(ct);
            // The response body is cut to 400 characters so that a large error page cannot flood
            // the log.
            Logging.AppLogger.Info("Telemetry", $"GarriBex Cloud recusou lote HTTP {(int)res.StatusCode}: {body[..Math.Min(body.Length, 400)]}");
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.AppLogger.Info("Telemetry", "Falha temporária enviando lote: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Logging.AppLogger.Error("Telemetry", "Falha enviando lote remoto.", ex);
            return false;
        }
    }

    private static string NormalizeStreamer(string value) => (value ?? "").Trim().TrimStart('@');

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts?.Cancel();
        if (_worker != null)
        {
            // Awaiting the worker before disposing the token source ensures the loop no longer
            // uses it; the worker's exceptions are ignored here.
            try { await _worker; } catch { }
        }
        _cts?.Dispose();
    }
}
