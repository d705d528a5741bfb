/*
 * Holds one automation rule: where it applies (platform, game, mode), what fires it (trigger kind
 * and key, threshold, coin range, audience), its repeat limits (cooldown, per user, once per
 * stream), the actions it runs and how its card looks on the overlay. RuleExecution pairs a fired
 * rule with the event behind it and a repeat count. Every member is a settable property with a
 * default, so a new instance is already a complete rule. Nothing in these classes checks ranges or
 * keeps CoinMin at or below CoinMax.
 */
namespace GarriBex.Core.Models;

/// <summary>
/// A live trigger and the actions it runs. The Overlay* fields style the rule's card on the OBS
/// overlay; their defaults are the ones the overlay page falls back to.
/// </summary>
public sealed class EventRule
{
    /// <summary>
    /// Each new rule gets a fresh GUID as 32 hex digits without hyphens. A deserialized rule keeps
    /// the id from its JSON, and a copy made by a JSON round trip keeps the same id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Nova automação";
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    public string GameId { get; set; } = PlatformIds.GtaV;
    /// <summary>Game mode the rule belongs to; callers treat null as "koth".</summary>
    public string? ModeScope { get; set; } = GameModeIds.Koth;
    public string PlatformId { get; set; } = PlatformIds.GarriBex;
    public RuleTriggerType Trigger { get; set; } = RuleTriggerType.Gift;
    public string TriggerKey { get; set; } = "";
    public string TriggerLabel { get; set; } = "";
    public string TriggerImageUrl { get; set; } = "";
    public int TriggerCoinValue { get; set; }
    /// <summary>Count that fires the rule (likes, gifts...); seconds between runs for timer rules.</summary>
    public int Threshold { get; set; } = 1;
    public int CoinMin { get; set; } = 1;
    public int CoinMax { get; set; } = 99999;
    public AudienceFilterType AudienceFilter { get; set; } = AudienceFilterType.Anyone;
    public string AudienceUsername { get; set; } = "";
    public int CooldownMs { get; set; }
    public bool PerUser { get; set; }
    public bool OncePerStream { get; set; }
    /// <summary>
    /// Starts empty, but JSON can set it to null, so OverlayRulePolicy reads it as r.Actions ?? [].
    /// When that policy strips premium actions, it gives a JSON copy of the rule a new list and
    /// leaves this one unchanged.
    /// </summary>
    public List<RuleActionDefinition> Actions { get; set; } = new();

    public string OverlayPreset { get; set; } = "neon";
    public string OverlayAnimation { get; set; } = "pop";
    public string OverlayLayout { get; set; } = "media";
    public int OverlayWidth { get; set; } = 560;
    public int OverlayHeight { get; set; } = 360;
    public double OverlayOpacity { get; set; } = .96;
    public int OverlayRadius { get; set; } = 30;
    public double OverlayTriggerScale { get; set; } = 1.15;
    public double OverlayActionScale { get; set; } = 1;
    public double OverlayQuantityScale { get; set; } = 1.15;
    public int OverlayFontSize { get; set; } = 28;
    public string OverlayFontFamily { get; set; } = "Inter";
    public double OverlayImageX { get; set; }
    public double OverlayImageY { get; set; }
    public double OverlayTextX { get; set; }
    public double OverlayTextY { get; set; }
    public double OverlayTriggerX { get; set; } = -38;
    public double OverlayTriggerY { get; set; } = -30;
    public double OverlayQuantityX { get; set; } = 36;
    public double OverlayQuantityY { get; set; } = 34;
    public string OverlayImageFit { get; set; } = "cover";
    public string OverlayBackgroundMode { get; set; } = "action";
    public string OverlayBackgroundImageUrl { get; set; } = "";
    public double OverlayBackgroundX { get; set; }
    public double OverlayBackgroundY { get; set; }
    public double OverlayBackgroundScale { get; set; } = 1;
    public string OverlayDecorImageUrl { get; set; } = "";
    public double OverlayDecorX { get; set; }
    public double OverlayDecorY { get; set; }
    public double OverlayDecorScale { get; set; } = 1;
    public string OverlayBackgroundColor { get; set; } = "#0b1221";
    public string OverlayTextColor { get; set; } = "#fff";
    public string OverlayAccentColor { get; set; } = "#26e0b8";
    public double OverlayShade { get; set; } = .42;
    public double OverlayBlur { get; set; }
    public bool OverlayShowName { get; set; } = true;
}

/// <summary>A rule that an event fired, and how many times.</summary>
public sealed class RuleExecution
{
    /// <summary>
    /// Defaults to a new rule and a new event, so a fresh execution holds no null references here;
    /// Times starts at 1.
    /// </summary>
    public EventRule Rule { get; set; } = new();
    public LiveEvent SourceEvent { get; set; } = new();
    public int Times { get; set; } = 1;
}
