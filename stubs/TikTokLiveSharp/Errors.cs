namespace TikTokLiveSharp.Errors;

/// <summary>The host is not live: the feed answered the handshake with an "offline" line.</summary>
public sealed class LiveNotFoundException : Exception
{
    public LiveNotFoundException(string message) : base(message) { }
    public LiveNotFoundException(string message, Exception? inner) : base(message, inner) { }
}
