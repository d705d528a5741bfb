// Part of the stand-in for the TikTokLiveSharp library (see TikTokLiveClient.cs): the client settings its callers set.
namespace TikTokLiveSharp.Client.Config;

/// <summary>Settings for <see cref="TikTokLiveSharp.Client.TikTokLiveClient"/>.</summary>
public sealed class ClientSettings
{
    /// <summary>Accepted for compatibility; the local feed is plain text lines.</summary>
    public bool EnableCompression { get; set; }

    /// <summary>Accepted for compatibility; the local feed has no separate room-info request.</summary>
    public bool SkipRoomInfo { get; set; }

    /// <summary>
    /// Seconds allowed for the handshake: connecting to the feed and receiving its first line.
    /// Zero, negative or NaN means the default of 10 seconds.
    /// </summary>
    public float Timeout { get; set; } = 10f;

    /// <summary>Accepted for compatibility; every line the feed sends is handled.</summary>
    public bool HandleExistingMessagesOnConnect { get; set; }
}
