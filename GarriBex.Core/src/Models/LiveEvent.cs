namespace GarriBex.Core.Models;

/// <summary>
/// One event of a live (gift, like, comment, follow, share, join...) as the live service, the
/// timers and the tests produce it; the overlay reads it as camelCase JSON.
/// </summary>
public sealed class LiveEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public LiveEventType Type { get; set; }
    /// <summary>Source type name; timer events carry the id of the rule that fired them.</summary>
    public string RawType { get; set; } = "";
    public LiveUser User { get; set; } = new();
    public LiveGift? Gift { get; set; }
    public string? Comment { get; set; }
    public int Likes { get; set; }
    public long TotalLikes { get; set; }
    public int ViewerCount { get; set; }
    public int InteractionCount { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class LiveUser
{
    public string Id { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public bool IsFollower { get; set; }
    public bool IsFriend { get; set; }
    public bool IsSubscriber { get; set; }
}

public sealed class LiveGift
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ImageUrl { get; set; }
    /// <summary>Running count of a streak; DeltaAmount is what this event adds to it.</summary>
    public int Amount { get; set; } = 1;
    public int DeltaAmount { get; set; } = 1;
    public int Coins { get; set; }
    public bool Streaking { get; set; }
}

/// <summary>A gift seen in a live event or in the live's gift catalog.</summary>
public sealed class ObservedGift
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ImageUrl { get; set; }
    public int Coins { get; set; }
    /// <summary>"live_event" or "live_catalog".</summary>
    public string Source { get; set; } = "live_event";
    public bool Available { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}
