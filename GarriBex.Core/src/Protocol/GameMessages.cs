/*
 * Shapes the messages of the mod bridge: the ACTION request and its ACTION_RESULT reply, matched
 * by RequestId; the STATUS snapshot read back from the mod; and the LIVE_CONTEXT and LIVE_EVENT
 * pushes that feed its HUD. The sent classes carry their tag in a Type property with a fixed
 * default. The reply and status classes have no Type property, so a tag in that JSON is not read
 * into them.
 */
namespace GarriBex.Protocol;

// Line-delimited JSON exchanged with the GTA V mod over the loopback game bridge, written with the
// Web defaults (camelCase keys) that the mod reads.

/// <summary>An action for the mod to run; the mod answers with ACTION_RESULT under the same RequestId.</summary>
public sealed class GameActionMessage
{
    public string Type { get; set; } = "ACTION";
    /// <summary>
    /// Generated per instance as 32 hex digits with no hyphens, so sending the same object again
    /// sends the same id.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public string Action { get; set; } = "";
    /// <summary>
    /// Values are written by their runtime type. The Web defaults turn property names into
    /// camelCase but leave dictionary keys as given, so each key must already be spelled the way
    /// the mod reads it.
    /// </summary>
    public Dictionary<string, object?> Params { get; set; } = new();
    public string SourceUser { get; set; } = "";
    public string SourceNickname { get; set; } = "";
    public string SourceEvent { get; set; } = "";
    public string SourceGift { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so a message built without an amount still reports one.
    /// </summary>
    public int SourceAmount { get; set; } = 1;
}

/// <summary>
/// A reply with no success key reads as false. A reply with no requestId reads as an empty string,
/// which never matches an id generated by GameActionMessage.
/// </summary>
public sealed class GameActionResult
{
    public string RequestId { get; set; } = "";
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>The last STATUS the mod reported.</summary>
public sealed class GameStatusMessage
{
    /// <summary>
    /// Every field has a default, so a STATUS with missing keys still deserializes: Connected
    /// false, State "IDLE", Difficulty "NORMAL", ActiveMode "none", numbers zero and other strings
    /// empty.
    /// </summary>
    public bool Connected { get; set; }
    public string State { get; set; } = "IDLE";
    public string Difficulty { get; set; } = "NORMAL";
    public double Progress { get; set; }
    public int Vehicles { get; set; }
    public int Animals { get; set; }
    public int Props { get; set; }
    public bool OnlineBlocked { get; set; }
    public bool MenuOpen { get; set; }
    public int RampSegments { get; set; }
    public double RampLength { get; set; }
    public double RampAngle { get; set; }
    public double RampWidth { get; set; }
    public int FloorColumns { get; set; }
    public int SideWallRows { get; set; }
    public double StuntRampAngle { get; set; }
    public double ContainerLength { get; set; }
    public double ContainerWidth { get; set; }
    public double ContainerHeight { get; set; }
    public double RowSpacing { get; set; }
    public double SeamOverlap { get; set; }
    public string Streamer { get; set; } = "";
    public long LiveLikes { get; set; }
    public int LiveViewers { get; set; }
    public string LastInteraction { get; set; } = "";
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int WinTarget { get; set; }
    public int PendingSpawns { get; set; }
    public int CommandQueue { get; set; }
    public int SaveQueue { get; set; }
    public int ActiveEffects { get; set; }
    public long DroppedSpawnRequests { get; set; }
    public long EmergencyEntityPrunes { get; set; }
    public int EntityCleanupIntervalMs { get; set; }
    public bool EntitySafetyGuard { get; set; }
    public string BridgeState { get; set; } = "";
    public string BridgeError { get; set; } = "";
    public string LastSaveError { get; set; } = "";
    public int SkinCount { get; set; }
    public string SelectedSkin { get; set; } = "";
    public string CurrentSkinModel { get; set; } = "";
    public string ActiveMode { get; set; } = "none";
    public int OrbitFighters { get; set; }
    public int OrbitAlive { get; set; }
    public int SyndicateMembers { get; set; }
    public int SyndicateVehicles { get; set; }
    public int SyndicatePolice { get; set; }
    public int ModePendingSpawns { get; set; }
    public bool PremiumModes { get; set; }
    public bool PremiumSkins { get; set; }
    public string LicensePlan { get; set; } = "";
}

/// <summary>The live's totals and rankings for the mod's HUD.</summary>
public sealed class LiveContextMessage
{
    public string Type { get; set; } = "LIVE_CONTEXT";
    public string Streamer { get; set; } = "";
    public long TotalLikes { get; set; }
    public int Viewers { get; set; }
    public string LastInteraction { get; set; } = "";
    public List<LiveRankEntry> TopLikers { get; set; } = new();
    public List<LiveRankEntry> TopGifters { get; set; } = new();
}

/// <summary>
/// Used inside LIVE_CONTEXT's TopLikers and TopGifters lists and carries no Type tag of its own.
/// </summary>
public sealed class LiveRankEntry
{
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public long Amount { get; set; }
}

/// <summary>One live event for the mod's on-screen feeds; EventType is a LiveEventType name.</summary>
public sealed class LiveDisplayEventMessage
{
    public string Type { get; set; } = "LIVE_EVENT";
    public string EventType { get; set; } = "";
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Comment { get; set; } = "";
    public string GiftName { get; set; } = "";
    public int Amount { get; set; } = 1;
    public int Coins { get; set; }
    /// <summary>
    /// A plain count of milliseconds since the Unix epoch. DateTimeOffset.ToUnixTimeMilliseconds
    /// produces it from a timestamp such as LiveEvent.Timestamp; if it is never set, it stays 0.
    /// </summary>
    public long TimestampUnixMs { get; set; }
}
