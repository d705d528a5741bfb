/*
 * Shared identifiers and enums for live-stream events, audience filters and rule triggers, with
 * platform and game-mode ids kept as string constants.
 */
using System.Text.Json.Serialization;

namespace GarriBex.Core.Models;

public static class PlatformIds
{
    public const string GarriBex = "garribex";
    public const string GtaV = "gta5";
    public const string Roblox = "roblox";
}

public static class GameModeIds
{
    public const string None = "none";
    public const string Koth = "koth";
    public const string OrbitClash = "orbit";
    public const string StreetSyndicate = "syndicate";
}

public enum AudienceFilterType { Anyone, Guest, Follower, Friend, Username, Subscriber }

/// <summary>
/// Stream lifecycle kinds such as Connected, Disconnected and LiveEnded sit alongside viewer
/// actions.
/// </summary>
public enum LiveEventType
{
    Gift, Like, Follow, Share, Comment, Join,
    Subscribe, Timer, ViewerCount, Connected, Disconnected, LiveEnded, Leave,
    DeadFan, EmbeddedUiEvent, Unknown
}

public enum RuleTriggerType
{
    Gift, Likes, Comment, Follow, Share, Join, Subscribe, CoinRange, Timer,
    DeadFans, ControlPanelEvent
}
