// Part of the stand-in for the TikTokLiveSharp library (see TikTokLiveClient.cs): the event types the local feed raises.
namespace TikTokLiveSharp.Events;

/// <summary>A viewer, as carried by the "user" object of a feed line.</summary>
public sealed class User
{
    public string? UserId { get; init; }
    public string? UniqueId { get; init; }
    public string? Nickname { get; init; }
    public string? ProfilePictureUrl { get; init; }
    public bool IsFollower { get; init; }
    public bool IsFriend { get; init; }
    public bool IsSubscriber { get; init; }
}

/// <summary>A gift type, as carried by the "gift" object of a feed line.</summary>
public sealed class Gift
{
    public string? Id { get; init; }
    public string? Name { get; init; }
    public int DiamondCount { get; init; }
    public string? ImageUrl { get; init; }
}

/// <summary>A chat comment ("chat" line).</summary>
public sealed class Chat
{
    public User? Sender { get; init; }
    public string? Message { get; init; }
}

/// <summary>A batch of likes ("like" line): <see cref="Count"/> new likes, <see cref="Total"/> for the LIVE so far.</summary>
public sealed class Like
{
    public User? Sender { get; init; }
    public int Count { get; init; }
    public long Total { get; init; }
}

/// <summary>
/// A gift sent ("gift" line). During a streak the feed repeats the running total in
/// <see cref="Amount"/>; <see cref="RepeatEnd"/> marks the last message of the streak.
/// </summary>
public sealed class GiftMessage
{
    public User? User { get; init; }
    public Gift? Gift { get; init; }
    public int Amount { get; init; }
    public bool RepeatEnd { get; init; }
}

/// <summary>A viewer joined ("join" line).</summary>
public sealed class Join
{
    public User? User { get; init; }
}

/// <summary>A viewer followed the host ("follow" line).</summary>
public sealed class Follow
{
    public User? User { get; init; }
}

/// <summary>A viewer shared the LIVE ("share" line).</summary>
public sealed class Share
{
    public User? User { get; init; }
}

/// <summary>A viewer subscribed ("subscribe" line).</summary>
public sealed class Subscribe
{
    public User? User { get; init; }
}

/// <summary>Room statistics ("roomUpdate" line).</summary>
public sealed class RoomUpdate
{
    public long NumberOfViewers { get; init; }
}

/// <summary>The LIVE ended ("liveEnded" line, or "offline" after the handshake).</summary>
public sealed class ControlMessage
{
}
