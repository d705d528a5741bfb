/*
 * Connects to a TikTok LIVE through TikTokLiveClient, turns its callbacks into LiveEvent objects,
 * and delivers them to EventReceived subscribers through a bounded channel that a single dispatch
 * loop reads. ConnectAsync and DisconnectAsync hold the _lifecycle semaphore and call
 * ConnectAttemptAsync and DisconnectCoreAsync, which build and tear down each session: its client,
 * linked token source, channel, dispatch task and run task. Every client callback first checks
 * that its sender is the current _client, so a client that is being torn down cannot publish into
 * a newer session. Payload fields are read by reflection over several candidate member names, with
 * fallbacks for counts, users, images and gift costs. Gift streaks are tracked per viewer and gift
 * so that only the newly added amount is reported, and the gift catalog is read from the client
 * and refreshed when it is older than ten minutes.
 */
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Logging;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using TikTokLiveSharp.Client;
using TikTokLiveSharp.Client.Config;
using TikTokLiveSharp.Events;
namespace GarriBex.Infrastructure.Live;
/// <summary>
/// Counters are touched from client callback threads, the dispatch task and priority enqueue tasks,
/// so they are read and written only through Interlocked or Volatile.
/// </summary>
public sealed class TikTokLiveService:ILiveService,IAsyncDisposable
{
    /// <summary>
    /// Capacity of each session's channel. When it is full, TryWrite in Emit fails, non-priority
    /// events are dropped, and priority events are moved to awaited writes.
    /// </summary>
    private const int EventQueueCapacity = 8192;
    /// <summary>
    /// Initial and maximum count of _priorityEnqueueSlots, which bounds how many
    /// EnqueuePriorityAsync calls can wait for channel space at the same time.
    /// </summary>
    private const int PriorityEnqueueConcurrency = 256;
    /// <summary>
    /// Current session's client. Callbacks compare their sender with this reference, and
    /// DisconnectCoreAsync clears it early so late callbacks from an old client are ignored.
    /// </summary>
    private TikTokLiveClient? _client;
    /// <summary>
    /// Linked to the caller's token in ConnectAttemptAsync; cancelling it ends RunAsync, the
    /// dispatch loop, pending priority writes and catalog refresh delays for that session.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    /// <summary>
    /// Completed by OnConnected, OnDisconnected or the run task, whichever comes first;
    /// ConnectAttemptAsync awaits it to decide whether the attempt succeeded.
    /// </summary>
    private TaskCompletionSource<bool>? _connectTcs;
    private Channel<LiveEvent>? _eventChannel;
    private Task? _dispatchTask;
    /// <summary>
    /// Received, dispatched and dropped counters are all reset at the start of every connect
    /// attempt, so they describe only the current attempt.
    /// </summary>
    private long _receivedEvents;
    private long _dispatchedEvents;
    private long _droppedEvents;
    /// <summary>
    /// Increased after a successful TryWrite or before a priority WriteAsync, and decreased when
    /// the dispatch loop reads an event. The reader can decrement before the writer's increment
    /// lands, so the raw value can briefly go below zero; PendingEvents clamps it.
    /// </summary>
    private int _pendingEvents;
    /// <summary>
    /// Number of EnqueuePriorityAsync calls that have not yet finished;
    /// WaitForPriorityEnqueuesAsync polls it during teardown.
    /// </summary>
    private int _priorityEnqueueInFlight;
    /// <summary>
    /// UTC ticks of the last stored or claimed catalog refresh. Zero means none yet, so the first
    /// gift always queues a refresh.
    /// </summary>
    private long _lastGiftCatalogRefreshTicks;
    /// <summary>
    /// Key is "viewerKey:giftId"; the value is the last cumulative amount seen for that streak and
    /// when it was seen.
    /// </summary>
    private readonly ConcurrentDictionary<string,(int Total,DateTimeOffset LastSeen)> _giftStreaks=new();
    private readonly SemaphoreSlim _priorityEnqueueSlots=new(PriorityEnqueueConcurrency,PriorityEnqueueConcurrency);
    /// <summary>
    /// Guards replacement of _availableGifts and the copy made by AvailableGifts.
    /// </summary>
    private readonly object _giftCatalogGate=new();
    private IReadOnlyList<ObservedGift> _availableGifts=Array.Empty<ObservedGift>();
    // Serializa connect/disconnect para impedir dois RunAsync + dois handlers concorrentes.
    // A operação lenta (WaitAsync da conexão) contém o próprio
    // ct do chamador e tem timeout de 22s.
    private readonly SemaphoreSlim _lifecycle=new(1,1);

    // Estado de conexão consultável pelo ViewModel.
    public string? LastConnectionError{get;private set;}
    // Estado em etapas da UI durante o processo automático de detecção/confirmação.
    public string ConnectionStage{get;private set;}="idle";
    // Quantas tentativas foram feitas na conexão atual (1, ou 2 com alternativo).
    public int ConnectionAttempts{get;private set;}
    /// <summary>
    /// Set in ConnectAttemptAsync to the trimmed name without a leading '@'; it is also used in the
    /// messages built by OnConnected and OnDisconnected.
    /// </summary>
    public string Username{get;private set;}="";

    /// <summary>
    /// Tries a plain connection by username first. If that fails and TikTokConnectionPolicy allows
    /// a retry, it resolves a room id and connects again with that id and SkipRoomInfo set. Any
    /// failure tears the session down and is rethrown as an InvalidOperationException with a
    /// friendly message.
    /// </summary>
    public async Task ConnectAsync(string username,CancellationToken ct=default)
    {
        username=TikTokConnectionPolicy.NormalizeUsername(username);
        // A zero timeout makes a second caller fail at once instead of queuing behind a running
        // connect or disconnect. This throw happens before the try block, so a failed acquire
        // never releases the semaphore.
        if(!await _lifecycle.WaitAsync(0,ct))
            throw new InvalidOperationException("Aguarde a tentativa de conexão atual.");
        // Stays false when the IsConnected check rejects the call, so the catch block rethrows
        // without tearing down the live session that is already running.
        var started=false;
        try
        {
            if(IsConnected)
                throw new InvalidOperationException("Desconecte a LIVE atual antes de trocar de conta.");
            started=true;
            // Clears a leftover session whose run task ended by itself, for example after
            // OnDisconnected, before a new attempt starts.
            if(_runTask!=null)
                await DisconnectCoreAsync();
            LastConnectionError=null;
            ConnectionAttempts=1;
            ConnectionStage="connecting";
            try
            {
                // Etapa 1: conexão simples pelo @usuário.
                await ConnectAttemptAsync(username,"",skipMetadata:false,ct);
            }
            catch(Exception first) when(!ct.IsCancellationRequested&&TikTokConnectionPolicy.CanRetryRoom(first))
            {
                // Etapa 2: se o TikTok exigir roomId, obtém um ID válido e confirma como ID explícito.
                var discoveredRoomId=_client?.RoomID;
                ConnectionStage="resolving";
                await DisconnectCoreAsync();
                try
                {
                    // A resolver result takes priority; when it returns null, the id that the
                    // failed client reported is kept.
                    var resolved=await new TikTokRoomResolver().ResolveAsync(username,ct);
                    discoveredRoomId=resolved??discoveredRoomId;
                }
                catch(Exception resolveEx)when(!ct.IsCancellationRequested)
                {
                    // A resolver failure is only logged; whether to retry depends solely on
                    // whether some valid room id is still available.
                    AppLogger.Info("TikTok.Resolve","Consulta alternativa indisponível: "+resolveEx.GetType().Name);
                }
                // Rethrows the first attempt's exception, not the resolver's, and it reaches the
                // outer catch like any other failure.
                if(!TikTokRoomResolver.IsRoomId(discoveredRoomId))
                    throw;
                ConnectionAttempts=2;
                ConnectionStage="confirming";
                // The second attempt passes the explicit room id and skips room metadata; if it
                // fails, its own exception goes to the outer catch.
                await ConnectAttemptAsync(username,discoveredRoomId,skipMetadata:true,ct);
            }
            ConnectionStage="connected";
        }
        catch(Exception ex)
        {
            if(!started)throw;
            // Tears down whatever partial session exists, whichever attempt failed.
            await DisconnectCoreAsync();
            // When the caller cancelled, the stage returns to idle with no stored error and the
            // original exception is rethrown unchanged on the next line.
            ConnectionStage=ct.IsCancellationRequested?"idle":"failed";
            LastConnectionError=ct.IsCancellationRequested?null:TikTokConnectionPolicy.Explain(ex);
            if(ct.IsCancellationRequested)throw;
            AppLogger.Error("TikTok.Connect","Conexão não confirmada após "+ConnectionAttempts+" tentativa(s).",TikTokConnectionPolicy.Unwrap(ex));
            // Mensagem amigável + inner original para o diagnóstico técnico na UI.
            throw new InvalidOperationException(LastConnectionError,TikTokConnectionPolicy.Unwrap(ex));
        }
        finally
        {
            // Reached on every path after a successful acquire, including the early rejection when
            // already connected.
            _lifecycle.Release();
        }
    }
    /// <summary>
    /// Unlike ConnectAsync, this waits for the lock, so a disconnect requested during a connect
    /// attempt runs after that attempt finishes. It always ends in the idle stage.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            await DisconnectCoreAsync();
            ConnectionStage="idle";
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    // Desconexão sem tomar o lock: deve ser chamada apenas com _lifecycle já adquirido
    // (usada internamente por ConnectAsync/DisconnectAsync). Aguarda o RunAsync terminar
    // antes de liberar o estado da sessão.
    private async Task DisconnectCoreAsync()
    {
        // Snapshots are taken first so the same objects are cancelled, stopped and awaited even
        // though the fields are cleared below.
        var client=_client;
        var cts=_cts;
        var run=_runTask;
        // Must run before _client is nulled, because DetachClientHandlers reads _client to find
        // the client to unsubscribe from.
        DetachClientHandlers();
        _client=null;
        // Cancelling ends RunAsync and the dispatch loop's ReadAllAsync, and cancels priority
        // writes that are waiting for space.
        cts?.Cancel();
        // Completing the writer makes later TryWrite calls fail and makes writers blocked on a
        // full channel fail with ChannelClosedException.
        _eventChannel?.Writer.TryComplete();
        if(client!=null)
        {
            // Stop gets two seconds; a timeout or exception is ignored so that teardown always
            // continues.
            try{await client.Stop().WaitAsync(TimeSpan.FromSeconds(2));}catch{}
        }
        if(run!=null)
        {
            // Waiting for the run task lets its catch and finally blocks finish before the session
            // fields are reset; a timeout is ignored.
            try{await run.WaitAsync(TimeSpan.FromSeconds(3));}catch{/* cancel/timeout */}
        }
        // Priority writes are given up to one second to settle before the dispatch task is awaited
        // and the channel is dropped.
        await WaitForPriorityEnqueuesAsync(TimeSpan.FromSeconds(1));
        if(_dispatchTask!=null)
        {
            try{await _dispatchTask.WaitAsync(TimeSpan.FromSeconds(2));}catch{/* cancel/timeout */}
        }
        _runTask=null;
        _dispatchTask=null;
        _eventChannel=null;
        _connectTcs=null;
        IsConnected=false;
        // Events still in the abandoned channel are never dispatched, so the pending count is
        // reset instead of drained.
        Interlocked.Exchange(ref _pendingEvents,0);
        // _cts só é disposto depois que RunAsync terminou (ou imediatamente se já terminou),
        // para não haver ObjectDisposedException nos callbacks em corrida.
        if(run==null || run.IsCompleted)
            cts?.Dispose();
        else
            _=run.ContinueWith(_=>cts?.Dispose(),TaskScheduler.Default);
        // Clears the field only if it still holds the token source that was snapshotted at the
        // start.
        if(ReferenceEquals(_cts,cts))
            _cts=null;
        // Raised on every call, even when there was no active session.
        ConnectionChanged?.Invoke(false,null);
    }
    // Aguarda enfileiramentos prioritários que ficaram "em voo" entre a leitura do canal
    // (cancelado no Stop) e Enqueue: sem isso, um seguimento/assinatura/curtida grande podia
    // aparecer depois da desconexão e notificar a UI antiga.
    private async Task WaitForPriorityEnqueuesAsync(TimeSpan timeout)
    {
        // Polls every 20 ms until no priority write is in flight or the timeout passes; a timeout
        // simply returns without an error.
        var deadline=DateTime.UtcNow+timeout;
        while(Volatile.Read(ref _priorityEnqueueInFlight)>0&&DateTime.UtcNow<deadline)
            await Task.Delay(20);
    }
    /// <summary>
    /// Unsubscribes every handler added in ConnectAttemptAsync from the current client; an
    /// exception here is logged and swallowed so teardown can go on.
    /// </summary>
    private void DetachClientHandlers()
    {
        var client=_client;
        if(client==null)return;
        try
        {
            client.OnConnected-=OnConnected;
            client.OnDisconnected-=OnDisconnected;
            client.OnRoomUpdate-=OnRoomUpdate;
            client.OnLiveEnded-=OnLiveEnded;
            client.OnJoin-=OnJoin;
            client.OnChatMessage-=OnChat;
            client.OnFollow-=OnFollow;
            client.OnShare-=OnShare;
            client.OnSubscribe-=OnSubscribe;
            client.OnLike-=OnLike;
            client.OnGiftMessage-=OnGift;
        }
        catch(Exception ex)
        {
            AppLogger.Info("TikTok","Falha não crítica removendo handlers da LIVE: "+ex.Message);
        }
    }
    public bool IsConnected{get;private set;}
    /// <summary>
    /// The counters reset at each connect attempt. ReceivedEvents counts every Emit call, including
    /// events that were later dropped.
    /// </summary>
    public long ReceivedEvents=>Interlocked.Read(ref _receivedEvents);
    public long DispatchedEvents=>Interlocked.Read(ref _dispatchedEvents);
    public long DroppedEvents=>Interlocked.Read(ref _droppedEvents);
    public int PendingEvents=>Math.Max(0,Volatile.Read(ref _pendingEvents));
    /// <summary>
    /// Returns a new array taken under the lock, so callers never hold the stored list itself.
    /// </summary>
    public IReadOnlyList<ObservedGift> AvailableGifts{get{lock(_giftCatalogGate)return _availableGifts.ToArray();}}
    /// <summary>
    /// Handlers run one at a time on the dispatch task, and each is awaited before the next handler
    /// or event starts.
    /// </summary>
    public event Func<LiveEvent,Task>? EventReceived;
    /// <summary>
    /// Raised by RefreshGiftCatalogAsync only when a non-empty catalog was read; each handler is
    /// awaited and its exception is logged on its own.
    /// </summary>
    public event Func<IReadOnlyList<ObservedGift>,Task>? GiftCatalogReceived;
    public event Action<bool,string?>? ConnectionChanged;

    /// <summary>
    /// Builds one session in a fixed order: reset the counters, then create the token source, the
    /// channel and its dispatch task, then the client with its handlers, the confirmation source
    /// and the run task. It then waits up to 22 seconds for confirmation. An empty roomId is passed
    /// on the first attempt.
    /// </summary>
    private async Task ConnectAttemptAsync(string username,string? roomId,bool skipMetadata,CancellationToken ct)
    {
        // Se uma conexão anterior terminou sozinha, limpa o estado antes de abrir outra.
        // Se RunAsync ainda está vivo, recusa sobrescrever _client/_cts/_runTask.
        if(_runTask!=null&&_runTask.IsCompleted)
            await DisconnectCoreAsync();
        if(IsConnected || (_runTask!=null&&!_runTask.IsCompleted))
            throw new InvalidOperationException("Já existe uma conexão TikTok em andamento.");
        Username=username.Trim().TrimStart('@');
        if(string.IsNullOrWhiteSpace(Username))throw new ArgumentException("Informe o @usuário do TikTok.");
        // Resetting here means a room-id retry also starts its counters and gift streaks from
        // zero.
        Interlocked.Exchange(ref _receivedEvents,0);
        Interlocked.Exchange(ref _dispatchedEvents,0);
        Interlocked.Exchange(ref _droppedEvents,0);
        Interlocked.Exchange(ref _pendingEvents,0);
        _giftStreaks.Clear();

        // Linked to the caller's token, so cancelling the ConnectAsync token ends the whole
        // session, not only the wait for confirmation.
        _cts=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One reader, the dispatch loop, and many writers: callbacks and priority tasks. Wait mode
        // makes TryWrite return false on a full channel instead of discarding queued items, and it
        // lets WriteAsync wait for space.
        _eventChannel=Channel.CreateBounded<LiveEvent>(new BoundedChannelOptions(EventQueueCapacity)
        {
            SingleReader=true,
            SingleWriter=false,
            AllowSynchronousContinuations=false,
            FullMode=BoundedChannelFullMode.Wait
        });
        // The reader and the token are captured locally so the loop keeps using this session's
        // objects after the fields are cleared; Task.Run gets None so the loop always starts and
        // ends through its own catch.
        var reader=_eventChannel.Reader;
        var dispatchToken=_cts.Token;
        _dispatchTask=Task.Run(()=>DispatchLoopAsync(reader,dispatchToken),CancellationToken.None);
        _client=new TikTokLiveClient(Username,roomId,new ClientSettings
        {
            EnableCompression=false,
            SkipRoomInfo=skipMetadata,
            Timeout=10f,
            HandleExistingMessagesOnConnect=false
        });
        _client.OnConnected+=OnConnected;_client.OnDisconnected+=OnDisconnected;_client.OnRoomUpdate+=OnRoomUpdate;_client.OnLiveEnded+=OnLiveEnded;
        _client.OnJoin+=OnJoin;_client.OnChatMessage+=OnChat;_client.OnFollow+=OnFollow;
        _client.OnShare+=OnShare;_client.OnSubscribe+=OnSubscribe;_client.OnLike+=OnLike;_client.OnGiftMessage+=OnGift;
        // RunContinuationsAsynchronously keeps the awaiting connect path from running inline on
        // the client's callback thread when the result is set.
        _connectTcs=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Locals pin this session's client, token source and confirmation source, so the run task
        // never acts on a newer session's fields.
        var client=_client;
        var lifetime=_cts;
        var connected=_connectTcs;
        _runTask=Task.Run(async()=>
        {
            try{await client.RunAsync(lifetime.Token);}
            catch(OperationCanceledException)
            {
                // Desconexão ou cancelamento esperado.
                connected.TrySetCanceled();
            }
            catch(Exception ex)
            {
                AppLogger.Error("TikTok","Conexão LIVE encerrada com erro.",ex);
                connected.TrySetException(ex);
                // Only the session that is still current may change the UI state or raise
                // ConnectionChanged; an old client's failure is only logged.
                if(ReferenceEquals(_client,client))
                {
                    // Estado da UI (LastConnectionError) só muda enquanto esta sessão é a atual.
                    ConnectionStage="failed";
                    LastConnectionError=TikTokConnectionPolicy.Explain(ex);
                    ConnectionChanged?.Invoke(false,LastConnectionError);
                }
            }
            finally
            {
                if(ReferenceEquals(_client,client)) IsConnected=false;
                // If RunAsync returns normally before any connected signal, the wait fails with a
                // clear error instead of running out the 22 seconds.
                if(!connected.Task.IsCompleted)
                    connected.TrySetException(new InvalidOperationException("O TikTok encerrou a tentativa antes de confirmar a LIVE."));
            }
        },CancellationToken.None);
        // A timeout throws TimeoutException and caller cancellation throws
        // OperationCanceledException; both go to ConnectAsync's catch blocks.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(22),ct);
        // OnConnected can set the result and OnDisconnected can clear IsConnected before this line
        // runs; this check reports that case as a failure.
        if(!IsConnected)throw new InvalidOperationException("O TikTok encerrou a conexão durante a confirmação.");
    }

    /// <summary>
    /// Reads events in order and awaits every EventReceived handler in turn. With no subscribers,
    /// the event still counts as dispatched. A handler exception skips the remaining handlers for
    /// that event and leaves it uncounted, but the loop moves on to the next event.
    /// </summary>
    private async Task DispatchLoopAsync(ChannelReader<LiveEvent> reader,CancellationToken ct)
    {
        try
        {
            // Ends normally when the writer is completed and the channel is drained, or throws
            // OperationCanceledException when the session token is cancelled.
            await foreach(var evt in reader.ReadAllAsync(ct))
            {
                Interlocked.Decrement(ref _pendingEvents);
                var handlers=EventReceived;
                if(handlers==null)
                {
                    Interlocked.Increment(ref _dispatchedEvents);
                    continue;
                }
                try
                {
                    foreach(var handler in handlers.GetInvocationList())
                        await ((Func<LiveEvent,Task>)handler)(evt);
                    Interlocked.Increment(ref _dispatchedEvents);
                }
                catch(Exception ex)
                {
                    // Uma falha de handler não pode derrubar todo o loop e perder mensagens seguintes.
                    AppLogger.Error("TikTok.Dispatch",$"Falha entregando evento {evt.Type}.",ex);
                }
            }
        }
        catch(OperationCanceledException){}
    }

    /// <summary>
    /// A true value confirms the attempt, emits a Connected event and starts a background catalog
    /// read. A false value fails the pending attempt with a message naming the account.
    /// </summary>
    private void OnConnected(TikTokLiveClient sender,bool e)
    {
        // Ignora eventos de um cliente antigo que ainda esteja desmontando.
        if(!ReferenceEquals(sender,_client))return;
        IsConnected=e;
        if(e)
            _connectTcs?.TrySetResult(true);
        else
            _connectTcs?.TrySetException(new InvalidOperationException("O TikTok recusou a conexão com @"+Username+". Confirme o usuário e se a LIVE está ativa."));
        AppLogger.Info("TikTok",e?"Conectado a @"+Username+".":"Evento de conexão retornou falso.");
        ConnectionChanged?.Invoke(e,e?null:"TikTok retornou conexão=false.");
        if(e)Emit(new LiveEvent{Type=LiveEventType.Connected,RawType="connected",InteractionCount=0});
        // Runs in the background with the session token, so connect confirmation never waits for
        // the catalog.
        if(e)_=Task.Run(()=>RefreshGiftCatalogAsync(_cts?.Token??CancellationToken.None));
    }

    /// <summary>
    /// Reads the catalog up to four times, waiting 0, 450, 1250 and 2500 ms before each read, which
    /// is about 4.2 seconds at most, and stops at the first non-empty result. An empty result keeps
    /// the previous catalog and notifies no one. Cancellation of a delay propagates to the caller.
    /// </summary>
    public async Task RefreshGiftCatalogAsync(CancellationToken ct=default)
    {
        var client=_client;
        if(client is null)return;
        IReadOnlyList<ObservedGift> catalog=Array.Empty<ObservedGift>();
        // O painel da LIVE pode chegar alguns instantes após o introMessage/evento de conexão.
        // Tentativas curtas e limitadas evitam corrida sem travar a inicialização.
        foreach(var delay in new[]{0,450,1250,2500})
        {
            if(delay>0)await Task.Delay(delay,ct);
            // The catalog member is looked up by reflection on the client under three alternative
            // names.
            catalog=ReadGiftCatalog(GetMember(client,"AvailableGifts","DisplayedGifts","Gifts"));
            if(catalog.Count>0)break;
        }
        if(catalog.Count==0)
        {
            AppLogger.Info("TikTok.Gifts","O conector não disponibilizou um painel de presentes nesta LIVE; o cache observado foi preservado.");
            return;
        }
        lock(_giftCatalogGate)_availableGifts=catalog;
        // Also marks the refresh time, so the gift path does not queue another refresh for ten
        // minutes.
        Interlocked.Exchange(ref _lastGiftCatalogRefreshTicks,DateTimeOffset.UtcNow.UtcTicks);
        AppLogger.Info("TikTok.Gifts",$"Painel LIVE recebido sem truncamento: {catalog.Count} presentes.");
        var handlers=GiftCatalogReceived;
        if(handlers is null)return;
        foreach(var handler in handlers.GetInvocationList())
        {
            try{await((Func<IReadOnlyList<ObservedGift>,Task>)handler)(catalog);}
            catch(Exception ex){AppLogger.Error("TikTok.Gifts","Falha não crítica ao persistir painel de presentes.",ex);}
        }
    }

    /// <summary>
    /// Builds one ObservedGift per id, comparing ids without regard to case, so "a1" and "A1"
    /// collapse into one gift and the later entry wins. Entries with no name are skipped, an entry
    /// with no id uses its name as the id, and the result is sorted by name using current-culture
    /// order.
    /// </summary>
    private static IReadOnlyList<ObservedGift> ReadGiftCatalog(object? raw)
    {
        if(raw is null)return Array.Empty<ObservedGift>();
        var now=DateTimeOffset.UtcNow;
        var results=new Dictionary<string,ObservedGift>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in EnumerateGiftValues(raw))
        {
            // Os aliases extras protegem contra normalização diferente entre versões do conector.
            var detailContainer=GetMember(entry,"Value","Gift","Data")??entry;
            var name=FirstText(GetString(detailContainer,"Name","GiftName","Title","DisplayName"));
            var id=FirstText(GetString(detailContainer,"Id","ID","GiftId","GiftID"),name);
            if(string.IsNullOrWhiteSpace(id)||string.IsNullOrWhiteSpace(name))continue;
            var icon=FirstText(
                FindUrl(GetMember(detailContainer,"Icon","Image","Picture","GiftImage")),
                GetString(detailContainer,"ImageUrl","IconUrl","PictureUrl","WebpUrl","Url","Uri"),
                FindUrl(detailContainer));
            // The first cost member found is used, and a negative or unreadable value becomes 0.
            var diamonds=Math.Max(0,GetInt(detailContainer,0,"Diamond_Count","DiamondCount","DiamondCost","Diamonds","Cost","Coins","Price"));
            results[id]=new ObservedGift{Id=id,Name=name,ImageUrl=icon,Coins=diamonds,Source="live_catalog",Available=true,FirstSeenAt=now,LastSeenAt=now};
        }
        return results.Values.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Dictionaries yield their non-null values. Objects that expose a Values member recurse into
    /// it. Other enumerables yield their non-null items. A string yields nothing even though it is
    /// enumerable, and so does any other non-enumerable object.
    /// </summary>
    private static IEnumerable<object> EnumerateGiftValues(object raw)
    {
        if(raw is string)yield break;
        if(raw is IDictionary dictionary)
        {
            foreach(DictionaryEntry entry in dictionary)
                if(entry.Value is not null)yield return entry.Value;
            yield break;
        }
        var values=GetMember(raw,"Values");
        // The ReferenceEquals guard stops endless recursion when Values returns the object itself.
        if(values is not null && !ReferenceEquals(values,raw))
        {
            foreach(var item in EnumerateGiftValues(values))yield return item;
            yield break;
        }
        if(raw is IEnumerable enumerable)foreach(var item in enumerable)if(item is not null)yield return item;
    }

    /// <summary>
    /// Emits a Disconnected event only if the session had been confirmed, so a failed attempt
    /// produces no such event.
    /// </summary>
    private void OnDisconnected(TikTokLiveClient sender,bool e)
    {
        if(!ReferenceEquals(sender,_client))return;
        var wasConnected=IsConnected;
        IsConnected=false;
        ConnectionStage="idle";
        // A connect attempt that is still waiting fails at once instead of running out its
        // 22-second wait.
        if(_connectTcs is{} pending && !pending.Task.IsCompleted)
            _connectTcs.TrySetException(new InvalidOperationException("A conexão com @"+Username+" foi encerrada antes de ficar pronta."));
        ConnectionChanged?.Invoke(false,null);
        if(wasConnected)Emit(new LiveEvent{Type=LiveEventType.Disconnected,RawType="disconnected",InteractionCount=0});
    }
    private void OnRoomUpdate(TikTokLiveClient sender,RoomUpdate e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // The typed NumberOfViewers value is used only when no listed member can be read or
        // converted; the count is clamped to zero or more.
        Emit(new LiveEvent{Type=LiveEventType.ViewerCount,ViewerCount=Math.Max(0,GetInt(e,ClampToInt(e.NumberOfViewers),"NumberOfViewers","ViewerCount","Viewers","MemberCount","UserCount")),RawType="roomUpdate",InteractionCount=0});
    }
    private void OnLiveEnded(TikTokLiveClient sender,ControlMessage e)
    {
        if(!ReferenceEquals(sender,_client))return;
        Emit(new LiveEvent{Type=LiveEventType.LiveEnded,RawType="liveEnded",InteractionCount=0});
    }
    private void OnJoin(TikTokLiveClient sender,Join e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // Joins report a viewer count of 0 when the payload carries none.
        var viewers=Math.Max(0,GetInt(e,0,"ViewerCount","NumberOfViewers","MemberCount","UserCount"));
        Emit(new LiveEvent{Type=LiveEventType.Join,User=UserFromCandidates(e.User,e),ViewerCount=viewers,InteractionCount=1,RawType="join"});
    }
    private void OnChat(TikTokLiveClient sender,Chat e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // The comment text falls back to the reflected message members, then to an empty string.
        Emit(new LiveEvent{Type=LiveEventType.Comment,User=UserFromCandidates(e.Sender,GetMember(e,"User","Author","FromUser"),e),Comment=e.Message??GetString(e,"Message","Content","Comment","Text")??"",InteractionCount=1,RawType="chat"});
    }
    private void OnFollow(TikTokLiveClient sender,Follow e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // Follow, share and subscribe events count at least one interaction even when the
        // reflected count is 0 or negative.
        Emit(new LiveEvent{Type=LiveEventType.Follow,User=UserFromCandidates(e.User,GetMember(e,"Sender","Author"),e),InteractionCount=Math.Max(1,GetInt(e,1,"FollowCount","Count","Amount")),RawType="follow"});
    }
    private void OnShare(TikTokLiveClient sender,Share e)
    {
        if(!ReferenceEquals(sender,_client))return;
        Emit(new LiveEvent{Type=LiveEventType.Share,User=UserFromCandidates(e.User,GetMember(e,"Sender","Author"),e),InteractionCount=Math.Max(1,GetInt(e,1,"Amount","Count","ShareCount","RepeatCount")),RawType="share"});
    }
    private void OnSubscribe(TikTokLiveClient sender,Subscribe e)
    {
        if(!ReferenceEquals(sender,_client))return;
        Emit(new LiveEvent{Type=LiveEventType.Subscribe,User=UserFromCandidates(e.User,GetMember(e,"Sender","Author"),e),InteractionCount=Math.Max(1,GetInt(e,1,"Count","Amount")),RawType="subscribe"});
    }
    private void OnLike(TikTokLiveClient sender,Like e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // Looks for a per-event like count on the event itself first. If that gives 0 or less, it
        // looks in a nested Like, Data or Info container, where the default is 1. With nothing
        // found, Likes becomes 1.
        var delta=GetInt(e,0,"Count","Likes","LikeCount","CountOfLikes","LikeCountDelta","Delta","CountDelta");
        if(delta<=0)
        {
            // O envelope real não é necessariamente o campo Like à primeira vista;
            // aceita variações comuns.
            var likeContainer=GetMember(e,"Like","Data","Info");
            delta=GetInt(likeContainer,1,"Count","Likes","LikeCount","CountOfLikes","Delta");
        }
        // The running total is read as a long and clamped to zero or more; it is 0 when absent.
        var total=Math.Max(0L,GetLong(e,0,"Total","TotalLikes","LikeTotal","TotalLikeCount"));
        Emit(new LiveEvent{Type=LiveEventType.Like,User=UserFromCandidates(e.Sender,GetMember(e,"User","Author"),e),Likes=Math.Max(1,delta),TotalLikes=total,InteractionCount=Math.Max(1,delta),RawType="like"});
    }
    /// <summary>
    /// Reports only the amount added since the last event of the same streak. For example, a viewer
    /// sending one gift with amounts 1, 3 and 5, then an end event with 5, emits deltas 1, 2 and 2;
    /// the end event gives delta 0, removes the entry and emits nothing. An amount lower than the
    /// stored total, or a gap longer than 12 seconds, counts in full.
    /// </summary>
    private void OnGift(TikTokLiveClient sender,GiftMessage e)
    {
        if(!ReferenceEquals(sender,_client))return;
        // Runs on every gift, but it queues work only when the catalog is stale.
        QueueGiftCatalogRefreshIfStale();
        var gift=e.Gift??GetMember(e,"Gift","GiftInfo","GiftDetails");
        var user=UserFromCandidates(e.User,GetMember(e,"Sender","FromUser","Author"),e);
        // The final literal cannot be blank, so the result is never null, which is why the
        // null-forgiving operator is used.
        var name=FirstText(GetString(gift,"Name","GiftName","Title","DisplayName"),GetString(e,"GiftName","Name"),"Presente TikTok")!;
        // When no id can be read, the gift name serves as the id for the streak key and the event.
        var giftId=FirstText(GetString(gift,"Id","GiftId","ID","GiftID"),GetString(e,"GiftId","GiftID"),name)!;
        var amount=Math.Max(1,ClampToInt(e.Amount));
        // The larger of the typed Amount and the first readable reflected count is used, and never
        // less than 1.
        amount=Math.Max(amount,Math.Max(1,GetInt(e,amount,"Amount","RepeatCount","Count","RepeatCountValue","ComboCount")));
        var repeatEnd=GetBool(e,false,"RepeatEnd","IsRepeatEnd","StreakEnd");
        // A payload with no streak flag is treated as streaking when the amount is above 1 and the
        // streak has not ended.
        var streaking=GetBool(e,false,"Streaking","IsStreaking","IsRepeat")||(!repeatEnd&&amount>1);
        var key=ViewerKey(user)+":"+giftId;
        var deltaAmount=amount;
        // A delta is computed only within a 12-second window and only when the amount did not
        // fall; otherwise the whole amount is the delta.
        if(_giftStreaks.TryGetValue(key,out var previous)&&DateTimeOffset.UtcNow-previous.LastSeen<TimeSpan.FromSeconds(12)&&amount>=previous.Total)
            deltaAmount=Math.Max(0,amount-previous.Total);
        // The total is stored while the streak is running, even when the delta is zero, so a
        // repeated event with the same total is swallowed; a streak end clears it.
        if(repeatEnd)_giftStreaks.TryRemove(key,out _);
        else _giftStreaks[key]=(amount,DateTimeOffset.UtcNow);
        // Cleanup runs even when the event is swallowed, so idle streak entries still expire.
        if(deltaAmount==0){CleanupStreaks();return;}
        var image=FirstText(
            GetString(gift,"ImageUrl","PictureUrl","IconUrl","WebpUrl","Url","Uri"),
            FindUrl(GetMember(gift,"Image","Icon","Picture","ImageUrl","IconUrl")),
            FindUrl(gift));
        // The cost is read from the gift object first and then from a nested info object; it stays
        // 0 when neither has one.
        var diamondCost=Math.Max(0,GetInt(gift,0,"DiamondCost","DiamondCount","Diamonds","Cost","CoinValue","Coins","Price","Diamond"));
        if(diamondCost<=0)
        {
            var giftInfo=GetMember(gift,"Info","GiftInfo","GiftDetails");
            diamondCost=Math.Max(0,GetInt(giftInfo,0,"DiamondCost","DiamondCount","Diamonds","Cost","CoinValue","Coins","Price"));
        }
        Emit(new LiveEvent{Type=LiveEventType.Gift,User=user,Gift=new LiveGift{Id=giftId,Name=name,ImageUrl=image,Amount=amount,DeltaAmount=deltaAmount,Streaking=streaking,Coins=diamondCost},InteractionCount=Math.Max(1,deltaAmount),RawType="gift"});
        CleanupStreaks();
    }

    /// <summary>
    /// Compare-and-swap lets only one caller claim a refresh. If two gifts arrive together and both
    /// read 0, the first swap stores now and the second sees a changed value and returns. The claim
    /// stands even if the refresh finds an empty catalog, so the next try waits ten minutes.
    /// </summary>
    private void QueueGiftCatalogRefreshIfStale()
    {
        var tenMinutes=TimeSpan.FromMinutes(10).Ticks;
        var now=DateTimeOffset.UtcNow.UtcTicks;
        var previous=Interlocked.Read(ref _lastGiftCatalogRefreshTicks);
        if(previous>0&&now-previous<tenMinutes)return;
        // Evita uma refresh task por evento quando uma LIVE muda o painel várias vezes seguidas.
        if(Interlocked.CompareExchange(ref _lastGiftCatalogRefreshTicks,now,previous)!=previous)return;
        _=Task.Run(()=>RefreshGiftCatalogAsync(_cts?.Token??CancellationToken.None));
    }
    /// <summary>
    /// Stamps, identifies and normalizes the event, then tries a non-blocking write. When the
    /// channel is full, priority types go to a bounded set of awaited writes and the rest are
    /// counted as dropped.
    /// </summary>
    private void Emit(LiveEvent evt)
    {
        evt.Timestamp=DateTimeOffset.UtcNow;
        evt.Id=CreateEventId(evt);
        evt.User=NormalizeUser(evt.User);
        if(evt.InteractionCount<0)evt.InteractionCount=0;
        Interlocked.Increment(ref _receivedEvents);
        var writer=_eventChannel?.Writer;
        // A null writer means there is no session, so the event is counted as dropped.
        if(writer is null)
        {
            Interlocked.Increment(ref _droppedEvents);
            return;
        }
        // In Wait mode, TryWrite succeeds only when there is space, so a queued event is never
        // displaced.
        if(writer.TryWrite(evt))
        {
            Interlocked.Increment(ref _pendingEvents);
            return;
        }
        // Comentário e curtida custam pouquíssimo para o app e servem como termômetro
        // de qualidade da LIVE. Quando a fila estiver muito acima da taxa de processamento,
        // é preferível degradar gráficos/acúmulo a consumir memória crescendo sem limite.
        if(IsPriorityEvent(evt.Type))
        {
            // Eventos prioritários não podem cair silenciosamente: seguimento/assinatura podem
            // disparar diversas ações e precisam aguardar espaço. Para não criar mil Tasks em
            // rajada enquanto o consumidor está parado, o acesso a esse
            // caminho fica limitado a 256 enfileiramentos simultâneos. Se o limite for atingido,
            // descarta com registro em vez de acumular processos pendentes.
            if(_priorityEnqueueSlots.Wait(0))
            {
                // The in-flight count rises before the task starts, so a teardown that begins
                // right after still waits for this write.
                Interlocked.Increment(ref _priorityEnqueueInFlight);
                _=EnqueuePriorityAsync(writer,evt,_cts?.Token??CancellationToken.None);
            }
            else
            {
                Interlocked.Increment(ref _droppedEvents);
                // Logs only when the dropped count is 1 modulo 32: at 1, 33, 65 and so on, to keep
                // the log small.
                if((Interlocked.Read(ref _droppedEvents)&31)==1)
                    AppLogger.Info("TikTok.Queue",$"Proteção de fila prioritária atingida ({PriorityEnqueueConcurrency}); {evt.Type} descartado para evitar acúmulo de Tasks.");
            }
            return;
        }
        Interlocked.Increment(ref _droppedEvents);
        // The same throttle for ordinary drops, modulo 128: at 1, 129, 257 and so on.
        if((Interlocked.Read(ref _droppedEvents)&127)==1)
            AppLogger.Info("TikTok.Queue",$"Fila de eventos cheia ({EventQueueCapacity}); {evt.Type} descartado para proteger memória.");
    }
    /// <summary>
    /// These six event types take the awaited write path when the channel is full; comments, likes,
    /// joins, shares and viewer counts do not.
    /// </summary>
    private static bool IsPriorityEvent(LiveEventType type)=>type is LiveEventType.Gift or LiveEventType.Follow or LiveEventType.Subscribe or LiveEventType.Connected or LiveEventType.Disconnected or LiveEventType.LiveEnded;
    /// <summary>
    /// The caller in Emit has already taken a slot and raised the in-flight count; the finally
    /// block gives both back. Cancellation and channel closure during teardown only undo the
    /// pending count, while any other failure is also counted as dropped.
    /// </summary>
    private async Task EnqueuePriorityAsync(ChannelWriter<LiveEvent> writer,LiveEvent evt,CancellationToken ct)
    {
        Interlocked.Increment(ref _pendingEvents);
        try
        {
            await writer.WriteAsync(evt,ct);
        }
        catch(OperationCanceledException)
        {
            Interlocked.Decrement(ref _pendingEvents);
        }
        catch(ChannelClosedException)
        {
            Interlocked.Decrement(ref _pendingEvents);
        }
        catch(Exception ex)
        {
            Interlocked.Decrement(ref _pendingEvents);
            Interlocked.Increment(ref _droppedEvents);
            AppLogger.Error("TikTok.Queue",$"Falha preservando evento prioritário {evt.Type}.",ex);
        }
        finally
        {
            Interlocked.Decrement(ref _priorityEnqueueInFlight);
            _priorityEnqueueSlots.Release();
        }
    }

    /// <summary>
    /// Returns the first candidate that yields any of nickname, unique id or id. If none does, it
    /// logs the members of the first non-null candidate and returns a placeholder nickname.
    /// </summary>
    private static LiveUser UserFromCandidates(params object?[] candidates)
    {
        foreach(var candidate in candidates)
        {
            var user=UserFrom(candidate);
            if(HasIdentity(user))return user;
        }
        var source=candidates.FirstOrDefault(x=>x is not null);
        if(source is not null)AppLogger.Info("TikTok.Identity","Identidade não localizada em "+source.GetType().FullName+". Membros: "+DescribeShape(source));
        return new LiveUser{Nickname="Usuário TikTok"};
    }
    private static LiveUser UserFrom(object? user,int depth=0)
    {
        if(user is null||depth>4)return new LiveUser();
        var uniqueId=GetString(user,"UniqueId","UniqueID","UniqueIdString","UniqueIDString","Username","UserName","DisplayId","DisplayID","SecUid","SecUID");
        var nickname=GetString(user,"Nickname","NickName","DisplayName","DisplayNickname","Name");
        var idString=GetString(user,"IdString","UserId","UserID","Id","ID","Uid","UID","SecUid","SecUID");
        // Alguns objetos de LIVE (ex.: Subscribe) carregam dados na própria raiz
        // e o usuário dentro de encapsulamentos conhecidos.
        if(string.IsNullOrWhiteSpace(uniqueId)&&string.IsNullOrWhiteSpace(nickname)&&string.IsNullOrWhiteSpace(idString))
        {
            foreach(var name in new[]{"User","Sender","FromUser","UserInfo","Author","Owner","Data","Member"})
            {
                var inner=GetMember(user,name);
                if(inner is null||ReferenceEquals(inner,user))continue;
                var found=UserFrom(inner,depth+1);
                if(HasIdentity(found))return found;
            }
        }
        var uid=uniqueId?.Trim().TrimStart('@')??"";
        var nick=nickname?.Trim()??"";
        // The uid used here is already trimmed and stripped of '@', so it is a usable id fallback.
        var id=(idString??uid).Trim();
        if(string.IsNullOrWhiteSpace(nick))nick=uid;
        if(string.IsNullOrWhiteSpace(uid)&&nick.StartsWith("@",StringComparison.Ordinal))uid=nick.TrimStart('@');
        if(string.IsNullOrWhiteSpace(id))id=uid;
        // Avatar sources are tried from largest to smallest, then any URL-like member anywhere on
        // the object.
        var avatar=FirstText(
            FindUrl(GetMember(user,"AvatarLarge")),
            FindUrl(GetMember(user,"AvatarMedium")),
            FindUrl(GetMember(user,"AvatarThumbnail","AvatarThumb")),
            FindUrl(GetMember(user,"ProfilePicture","Avatar","ProfilePictureUrl")),
            FindUrl(user)
        );
        var subscriptionInfo=GetMember(user,"Subscribe_Info","SubscribeInfo","SubscriptionInfo");
        // IsFriend is also true when the reflected FollowStatus equals 2; the subscriber flag can
        // come from the user or its subscription info.
        return NormalizeUser(new LiveUser{Id=id,UniqueId=uid,Nickname=nick,AvatarUrl=avatar,IsFollower=GetBool(user,false,"IsFollower","Follower","FollowedByHost"),IsFriend=GetBool(user,false,"IsFriend","Friend")||GetInt(user,0,"FollowStatus")==2,IsSubscriber=GetBool(user,false,"IsSubscriber","Subscriber","IsSubscribing")||GetBool(subscriptionInfo,false,"IsSubscribe","IsSubscribed","Subscriber")});
    }
    /// <summary>
    /// Trims the fields and fills gaps: nickname from unique id, unique id from an '@' nickname,
    /// and id from unique id. Emit calls it again, so events built without UserFrom are shaped the
    /// same way.
    /// </summary>
    private static LiveUser NormalizeUser(LiveUser user)
    {
        user.Id=(user.Id??"").Trim();
        user.UniqueId=(user.UniqueId??"").Trim().TrimStart('@');
        user.Nickname=(user.Nickname??"").Trim();
        user.AvatarUrl=string.IsNullOrWhiteSpace(user.AvatarUrl)?null:user.AvatarUrl.Trim();
        if(string.IsNullOrWhiteSpace(user.Nickname)&&!string.IsNullOrWhiteSpace(user.UniqueId))user.Nickname=user.UniqueId;
        if(string.IsNullOrWhiteSpace(user.UniqueId)&&user.Nickname.StartsWith("@",StringComparison.Ordinal))user.UniqueId=user.Nickname.TrimStart('@');
        if(string.IsNullOrWhiteSpace(user.Id))user.Id=user.UniqueId;
        return user;
    }
    private static bool HasIdentity(LiveUser user)=>!string.IsNullOrWhiteSpace(user.Nickname)||!string.IsNullOrWhiteSpace(user.UniqueId)||!string.IsNullOrWhiteSpace(user.Id);
    /// <summary>
    /// Id is preferred so the streak key stays stable if the nickname changes; viewers with no
    /// identity at all share the "unknown" key.
    /// </summary>
    private static string ViewerKey(LiveUser user)=>FirstText(user.Id,user.UniqueId,user.Nickname,"unknown")??"unknown";
    /// <summary>
    /// Each name is tried as a property and then as a field, ignoring case and including non-public
    /// members. The first readable match returns its value even when that value is null, so later
    /// names are not tried. A getter exception moves on to the next lookup.
    /// </summary>
    private static object? GetMember(object? obj,params string[] names)
    {
        if(obj is null)return null;
        var type=obj.GetType();
        foreach(var name in names)
        {
            var prop=type.GetProperty(name,BindingFlags.Public|BindingFlags.Instance|BindingFlags.IgnoreCase|BindingFlags.NonPublic);
            if(prop is not null && prop.GetIndexParameters().Length==0)
            {
                try{return prop.GetValue(obj);}catch{}
            }
            var field=type.GetField(name,BindingFlags.Public|BindingFlags.Instance|BindingFlags.IgnoreCase|BindingFlags.NonPublic);
            if(field is not null)
            {
                try{return field.GetValue(obj);}catch{}
            }
        }
        return null;
    }
    /// <summary>
    /// Uses ToString on the value; a blank or whitespace result becomes null.
    /// </summary>
    private static string? GetString(object? obj,params string[] names){var value=GetMember(obj,names);if(value is null)return null;var text=value.ToString()?.Trim();return string.IsNullOrWhiteSpace(text)?null:text;}
    /// <summary>
    /// Large integers are clamped rather than wrapped: 3,000,000,000L gives int.MaxValue. Doubles
    /// and floats are clamped and then truncated, other types go through Convert, and a conversion
    /// error returns the fallback.
    /// </summary>
    private static int GetInt(object? obj,int fallback,params string[] names)
    {var value=GetMember(obj,names);if(value is null)return fallback;try{if(value is long l)return ClampToInt(l);if(value is ulong ul)return ul>int.MaxValue?int.MaxValue:(int)ul;if(value is uint ui)return ui>int.MaxValue?int.MaxValue:(int)ui;if(value is double d)return (int)Math.Clamp(d,int.MinValue,int.MaxValue);if(value is float f)return (int)Math.Clamp(f,int.MinValue,int.MaxValue);return Convert.ToInt32(value,System.Globalization.CultureInfo.InvariantCulture);}catch{return fallback;}}
    /// <summary>
    /// Converts with the invariant culture; a missing member or a failed conversion returns the
    /// fallback.
    /// </summary>
    private static long GetLong(object? obj,long fallback,params string[] names){var value=GetMember(obj,names);if(value is null)return fallback;try{return Convert.ToInt64(value,System.Globalization.CultureInfo.InvariantCulture);}catch{return fallback;}}
    private static int ClampToInt(long value)=>value>int.MaxValue?int.MaxValue:(value<int.MinValue?int.MinValue:(int)value);
    /// <summary>
    /// Strings must be "true" or "false" in any case; "1" fails both parses and returns the
    /// fallback, while a numeric 1 converts to true.
    /// </summary>
    private static bool GetBool(object? obj,bool fallback,params string[] names){var value=GetMember(obj,names);if(value is null)return fallback;try{if(value is string s && bool.TryParse(s,out var parsed))return parsed;return Convert.ToBoolean(value,System.Globalization.CultureInfo.InvariantCulture);}catch{return fallback;}}
    /// <summary>
    /// Depth-first search for an absolute http or https string. Enumerables are searched item by
    /// item; otherwise up to 50 public properties and 50 public fields whose names look URL-related
    /// are followed, down to depth 4.
    /// </summary>
    private static string? FindUrl(object? obj,int depth=0)
    {
        if(obj is null||depth>4)return null;
        if(obj is string text && Uri.TryCreate(text,UriKind.Absolute,out var uri)&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps))return text;
        if(obj is IEnumerable enumerable && obj is not string)
            foreach(var item in enumerable){var found=FindUrl(item,depth+1);if(found is not null)return found;}
        var type=obj.GetType();
        foreach(var prop in type.GetProperties(BindingFlags.Public|BindingFlags.Instance).Take(50))
        {if(!prop.CanRead||prop.GetIndexParameters().Length!=0||!RelevantUrlMember(prop.Name))continue;
            try{var found=FindUrl(prop.GetValue(obj),depth+1);if(found is not null)return found;}catch{}}
        foreach(var field in type.GetFields(BindingFlags.Public|BindingFlags.Instance).Take(50))
        {if(!RelevantUrlMember(field.Name))continue;
            try{var found=FindUrl(field.GetValue(obj),depth+1);if(found is not null)return found;}catch{}}
        return null;
    }
    /// <summary>
    /// Substring match without regard to case, so names such as AvatarThumb and ImageUrl both
    /// qualify.
    /// </summary>
    private static bool RelevantUrlMember(string name)=>name.Contains("url",StringComparison.OrdinalIgnoreCase)||name.Contains("uri",StringComparison.OrdinalIgnoreCase)||name.Contains("avatar",StringComparison.OrdinalIgnoreCase)||name.Contains("picture",StringComparison.OrdinalIgnoreCase)||name.Contains("image",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Used only for the identity log; lists up to 48 public names, fields first, prefixed with F:
    /// or P:.
    /// </summary>
    private static string DescribeShape(object obj)
    {
        try
        {
            var type=obj.GetType();
            var fields=type.GetFields(BindingFlags.Public|BindingFlags.Instance).Select(x=>"F:"+x.Name);
            var props=type.GetProperties(BindingFlags.Public|BindingFlags.Instance).Where(x=>x.GetIndexParameters().Length==0).Select(x=>"P:"+x.Name);
            return string.Join(",",fields.Concat(props).Take(48));
        }
        catch{return "indisponível";}
    }
    /// <summary>
    /// Returns the first non-blank value trimmed, or null when every value is blank or null.
    /// </summary>
    private static string? FirstText(params string?[] values){foreach(var value in values)if(!string.IsNullOrWhiteSpace(value))return value.Trim();return null;}
    /// <summary>
    /// Type and millisecond time keep ids readable; the GUID makes two events in the same
    /// millisecond distinct.
    /// </summary>
    private static string CreateEventId(LiveEvent evt)=>$"{evt.Type}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}:{Guid.NewGuid():N}";
    /// <summary>
    /// Removes streaks idle for more than 25 seconds. Entries between 12 and 25 seconds old remain
    /// but are ignored by the window check in OnGift. ConcurrentDictionary allows removal while it
    /// is being enumerated.
    /// </summary>
    private void CleanupStreaks()
    {
        var cutoff=DateTimeOffset.UtcNow.AddSeconds(-25);
        foreach(var item in _giftStreaks)if(item.Value.LastSeen<cutoff)_giftStreaks.TryRemove(item.Key,out _);
    }
    /// <summary>
    /// Waits for the lifecycle lock like any other disconnect, so disposing during a connect waits
    /// for that attempt to finish.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }
}
