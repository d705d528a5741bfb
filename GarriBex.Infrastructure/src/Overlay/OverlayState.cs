/*
 * Plain data classes with no behaviour. OverlayState is the whole snapshot, and OverlayRank,
 * OverlayViewer and OverlayActionFeedItem are the element types of its ranking, viewer and
 * action-feed lists. Every list and string starts non-null, so a fresh snapshot serializes with
 * empty arrays and strings instead of nulls.
 */
using GarriBex.Core.Models;

namespace GarriBex.Infrastructure.Overlay;

/// <summary>What the OBS overlay page polls from /api/state, as camelCase JSON.</summary>
public sealed class OverlayState
{
    public string Streamer { get; set; } = "";
    public int Viewers { get; set; }
    public long Likes { get; set; }
    public long GiftCoins { get; set; }
    /// <summary>
    /// A double, unlike the integer coin total above it, so it can hold a fractional amount.
    /// </summary>
    public double GiftBrlEstimate { get; set; }
    public double Progress { get; set; }
    public string? GameState { get; set; }
    public LiveEvent? LastEvent { get; set; }
    public object? Alert { get; set; }
    public object? Media { get; set; }
    public DateTimeOffset? SessionStartedAt { get; set; }
    /// <summary>
    /// All collections start empty, so readers can enumerate them without a null check unless a
    /// caller assigns null.
    /// </summary>
    public List<LiveEvent> Feed { get; set; } = new();
    public List<EventRule> Rules { get; set; } = new();
    public List<OverlayWidgetConfig> Widgets { get; set; } = new();
    public List<OverlayRank> TopGifters { get; set; } = new();
    public List<OverlayRank> TopLikers { get; set; } = new();
    public List<OverlayViewer> RecentViewers { get; set; } = new();
    public List<OverlayActionFeedItem> ActionFeed { get; set; } = new();
    public long Revision { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class OverlayRank
{
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public long Amount { get; set; }
}

public sealed class OverlayViewer
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public string LastInteraction { get; set; } = "";
    public DateTimeOffset LastSeenAt { get; set; }
}

/// <summary>A rule execution shown in the overlay's action feed.</summary>
public sealed class OverlayActionFeedItem
{
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so an item created without a quantity reads as a single execution.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public DateTimeOffset At { get; set; }
}
