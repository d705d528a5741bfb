/*
 * Contract for a live connection to a username: connecting, disconnecting and refreshing the gift
 * catalog, events for live events, gift catalogs and connection changes, and counters for
 * received, dispatched, dropped and pending events.
 */
using GarriBex.Core.Models;

namespace GarriBex.Infrastructure.Live;

public interface ILiveService : IAsyncDisposable
{
    event Func<LiveEvent, Task>? EventReceived;
    event Func<IReadOnlyList<ObservedGift>, Task>? GiftCatalogReceived;
    event Action<bool, string?>? ConnectionChanged;
    bool IsConnected { get; }
    string? Username { get; }
    long ReceivedEvents { get; }
    long DispatchedEvents { get; }
    long DroppedEvents { get; }
    int PendingEvents { get; }
    IReadOnlyList<ObservedGift> AvailableGifts { get; }
    Task ConnectAsync(string username, CancellationToken ct = default);
    Task DisconnectAsync();
    Task RefreshGiftCatalogAsync(CancellationToken ct = default);
}
