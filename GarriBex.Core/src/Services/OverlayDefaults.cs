using GarriBex.Core.Models;

namespace GarriBex.Core.Services;

/// <summary>The overlay's default panels and the repair of a saved panel list.</summary>
public static class OverlayDefaults
{
    private static readonly (string Id, string Name, int MaxItems)[] Builtins =
    [
        ("eventRules", "Gatilhos", 8), ("eventFeed", "Eventos", 8), ("chatPanel", "Chat", 10),
        ("lastGift", "Último presente", 1), ("joinFeed", "Entradas", 5), ("actionFeed", "Ações", 6),
        ("progress", "Progresso", 1), ("likes", "Curtidas", 1), ("viewers", "Espectadores", 1),
        ("giftValue", "Moedas", 1), ("topCoins", "Top presentes", 5), ("topLikes", "Top curtidas", 5),
        ("topOneGifts", "Top 1 presentes", 1), ("topOneLikes", "Top 1 curtidas", 1),
        ("recentFollowers", "Novos seguidores", 5), ("giftTicker", "Presentes", 8),
        ("viewerList", "Espectadores recentes", 8), ("sessionTimer", "Tempo de LIVE", 1)
    ];

    /// <summary>
    /// Null gives the default panels. Otherwise panels without an id or with a repeated id are
    /// dropped, values are clamped, and every default panel that is missing is appended.
    /// </summary>
    public static List<OverlayWidgetConfig> Normalize(List<OverlayWidgetConfig>? widgets)
    {
        var result = new List<OverlayWidgetConfig>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var widget in widgets ?? [])
        {
            if (widget is null || string.IsNullOrWhiteSpace(widget.Id) || !seen.Add(widget.Id.Trim())) continue;
            widget.Id = widget.Id.Trim();
            widget.Name ??= "";
            widget.Kind = string.IsNullOrWhiteSpace(widget.Kind) ? "builtin" : widget.Kind.Trim();
            widget.Scale = Math.Clamp(double.IsFinite(widget.Scale) ? widget.Scale : 1, .1, 5);
            widget.Width = Math.Clamp(widget.Width, 40, 3840);
            widget.Height = Math.Clamp(widget.Height, 20, 2160);
            widget.Opacity = Math.Clamp(double.IsFinite(widget.Opacity) ? widget.Opacity : 1, 0, 1);
            widget.FontSize = Math.Clamp(widget.FontSize, 8, 160);
            widget.BorderRadius = Math.Clamp(widget.BorderRadius, 0, 200);
            widget.MaxItems = Math.Clamp(widget.MaxItems, 1, 50);
            result.Add(widget);
        }
        foreach (var (id, name, maxItems) in Builtins)
        {
            if (seen.Add(id))
                result.Add(new OverlayWidgetConfig { Id = id, Name = name, MaxItems = maxItems, Enabled = id == "eventRules", X = 50, Y = 50 });
        }
        return result;
    }
}

/// <summary>Which rules the OBS overlay may show for the current licence.</summary>
public static class OverlayRulePolicy
{
    /// <summary>
    /// Nothing without an authorized licence; otherwise the enabled rules within the plan's
    /// trigger limit, without the premium actions the plan does not include.
    /// </summary>
    public static List<EventRule> Filter(IEnumerable<EventRule> rules, bool authorized, int triggerLimit, bool hasPremiumActions)
    {
        if (!authorized) return [];
        var all = rules.ToList();
        return EntitlementPolicy.OrderedRules(all)
            .Where(r => r.Enabled && EntitlementPolicy.IsTriggerAllowed(all, r.Id, triggerLimit))
            .Select(r => hasPremiumActions || !(r.Actions ?? []).Any(a => EntitlementPolicy.IsPremiumAction(a.Action))
                ? r
                : CopyWithout(r, (r.Actions ?? []).Where(a => !EntitlementPolicy.IsPremiumAction(a.Action)).ToList()))
            .ToList();
    }

    private static EventRule CopyWithout(EventRule rule, List<RuleActionDefinition> actions)
    {
        var copy = System.Text.Json.JsonSerializer.Deserialize<EventRule>(System.Text.Json.JsonSerializer.Serialize(rule))!;
        copy.Actions = actions;
        return copy;
    }
}
