namespace GarriBex.Core.Models;

/// <summary>Totals of one recorded live session, as the history lists it.</summary>
public sealed class LiveSessionSummary
{
    public string Id { get; set; } = "";
    public string Streamer { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public long TotalLikes { get; set; }
    public int PeakViewers { get; set; }
    public int GiftEvents { get; set; }
    public int GiftItems { get; set; }
    public long GiftCoins { get; set; }
    public int UniqueUsers { get; set; }
    public int TotalEvents { get; set; }
}

public sealed class LiveSessionDetails
{
    public LiveSessionSummary Session { get; set; } = new();
    public List<LiveSessionUserStat> Users { get; set; } = new();
    public List<LiveEvent> Events { get; set; } = new();
}

public sealed class LiveSessionUserStat
{
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public long Likes { get; set; }
    public int Gifts { get; set; }
    public long GiftCoins { get; set; }
    public int Events { get; set; }
}

/// <summary>The in-game live HUD panels, keyed by the mod's display ids (chat, join, topLikes...).</summary>
public sealed class LiveHudSettings
{
    public Dictionary<string, LiveHudItem> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the panels the defaults know, fills the missing ones from them and clamps each
    /// value to the ranges the mod applies.
    /// </summary>
    public void Normalize(LiveHudSettings defaults)
    {
        var items = new Dictionary<string, LiveHudItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, fallback) in defaults.Items)
        {
            var item = Items?.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)).Value ?? fallback;
            item.Side = string.Equals(item.Side?.Trim(), "right", StringComparison.OrdinalIgnoreCase) ? "right" : "left";
            item.Y = double.IsFinite(item.Y) ? Math.Clamp(item.Y, .06, .92) : fallback.Y;
            item.Scale = double.IsFinite(item.Scale) ? Math.Clamp(item.Scale, .55, 1.4) : fallback.Scale;
            item.DurationMs = Math.Clamp(item.DurationMs, 0, 30000);
            items[key] = item;
        }
        Items = items;
    }
}

public sealed class LiveHudItem
{
    public bool Enabled { get; set; }
    public string Side { get; set; } = "left";
    public double Y { get; set; }
    public double Scale { get; set; } = 1;
    public int DurationMs { get; set; }
}
