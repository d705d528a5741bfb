// Part of the stand-in for the TikTokLiveSharp library (see TikTokLiveClient.cs): the error a host that is not live raises.
namespace TikTokLiveSharp.Errors;

/// <summary>The host is not live: the feed answered the handshake with an "offline" line.</summary>
public sealed class LiveNotFoundException : Exception
{
    public LiveNotFoundException(string message) : base(message) { }
}
