/*
 * Keeps the local database profile and its cloud copy in step, publishing a status text and
 * last-sync time that the Changed event announces after each step. A single-slot semaphore makes
 * initial load, push and pull run one at a time. A push requested within two seconds of a
 * successful push is handed to a background loop instead. That loop waits 600 ms, pushes, and
 * repeats while further requests arrived during the push, merging a burst into few uploads.
 */
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Infrastructure.Runtime;

public sealed class CloudSyncService
{
    private readonly AppDatabase _db;
    private readonly CloudApiClient _cloud;
    /// <summary>
    /// Count 1 lets only one of InitializeFromCloudAsync, PushAsync and PullAsync run at once; each
    /// releases it in finally, so a thrown call does not keep it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// UTC time of the last successful push; MinValue makes the first QueuePushAsync push directly.
    /// </summary>
    private DateTimeOffset _lastPush = DateTimeOffset.MinValue;
    private readonly object _latestPushLock = new();
    /// <summary>
    /// The running merge loop, or null when none runs; it and _pushDirty are read and written only
    /// under _latestPushLock.
    /// </summary>
    private Task? _latestPush;
    private bool _pushDirty;

    public Task QueueLatestPushAsync()
    {
        lock (_latestPushLock)
        {
            _pushDirty = true;
            // Starts a loop only when none is running, so callers during a burst all receive the
            // same task.
            _latestPush ??= Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(600);
                    // Cleared before pushing so that a request arriving mid-push sets it again and
                    // forces another round at the check below.
                    lock (_latestPushLock) { _pushDirty = false; }
                    // The result is ignored; a failed push is not retried unless a new request
                    // arrives.
                    await PushAsync();
                    lock (_latestPushLock)
                    {
                        if (_pushDirty) continue;
                        // Nulling inside the same lock as the flag check means a later caller
                        // either sets the flag for this loop or starts a fresh one.
                        _latestPush = null;
                        break;
                    }
                }
            });
            return _latestPush;
        }
    }

    public DateTimeOffset? LastSyncAt { get; private set; }

    public string Status { get; private set; } = "Aguardando";

    public event Action? Changed;

    public CloudSyncService(AppDatabase db, CloudApiClient cloud)
    {
        _db = db;
        _cloud = cloud;
    }

    public async Task InitializeFromCloudAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Status = "Sincronizando com a nuvem GarriBex...";
            Changed?.Invoke();

            var data = await _cloud.GetCloudProfileAsync(ct);

            // An existing cloud profile overwrites local data; otherwise the local profile is
            // uploaded as the first cloud copy.
            if (data?.Exists == true && data.Profile is not null)
            {
                await _db.ImportCloudProfileAsync(data.Profile.Data);
                Status = $"Nuvem carregada · v{data.Profile.Version}";
            }
            else
            {
                var local = await _db.ExportCloudProfileAsync();
                var push = await _cloud.SaveCloudProfileAsync(local, ct);

                Status = push?.Success == true
                    ? "Perfil inicial salvo na nuvem"
                    : "Nuvem indisponível; usando cache local";
            }

            LastSyncAt = DateTimeOffset.Now;
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, leaving local data as it was.
            Status = "Nuvem indisponível; usando cache local";
            AppLogger.Error("Cloud", "Inicialização cloud falhou.", ex);
            Changed?.Invoke();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> PushAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Status = "Salvando na nuvem...";
            Changed?.Invoke();

            var data = await _db.ExportCloudProfileAsync();
            var response = await _cloud.SaveCloudProfileAsync(data, ct);

            if (response?.Success == true)
            {
                // Stored in UTC for the two-second comparison in QueuePushAsync, while LastSyncAt
                // uses local time.
                _lastPush = DateTimeOffset.UtcNow;
                LastSyncAt = DateTimeOffset.Now;
                Status = $"Sincronizado · v{response.Version}";
                Changed?.Invoke();
                return true;
            }

            Status = "Não foi possível salvar na nuvem";
            Changed?.Invoke();
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cloud", "Push falhou.", ex);
            Status = "Falha de sincronização";
            Changed?.Invoke();
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task QueuePushAsync()
    {
        // Any request within 2 seconds of the last successful push is handed to the merged push,
        // which uploads the latest data shortly after, so it is not lost.
        if (DateTimeOffset.UtcNow - _lastPush < TimeSpan.FromSeconds(2))
        {
            _ = QueueLatestPushAsync();
            return;
        }

        // With no recent push, for example one 5 seconds ago, the upload runs now and is awaited.
        await PushAsync();
    }

    public async Task<bool> PullAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Status = "Baixando configurações...";
            Changed?.Invoke();

            var data = await _cloud.GetCloudProfileAsync(ct);

            // Without a cloud profile it returns false and leaves local data untouched.
            if (data?.Exists != true || data.Profile is null)
            {
                Status = "Nenhum backup encontrado";
                Changed?.Invoke();
                return false;
            }

            await _db.ImportCloudProfileAsync(data.Profile.Data);
            LastSyncAt = DateTimeOffset.Now;
            Status = $"Restaurado · v{data.Profile.Version}";
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cloud", "Pull falhou.", ex);
            Status = "Falha ao restaurar";
            Changed?.Invoke();
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }
}
