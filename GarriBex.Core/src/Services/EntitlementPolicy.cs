/*
 * Decides what a license or plan name permits: how many triggers and actions may run, and whether
 * premium features and premium actions are unlocked. The limit resolvers turn a license, or a
 * fallback plan string, into a count, with int.MaxValue meaning unlimited. The Is*Allowed checks
 * then apply that count to rules that OrderedRules has filtered and sorted, so the same rule order
 * decides which entries fall inside the limit.
 */
using GarriBex.Core.Models;

namespace GarriBex.Core.Services;

public static class EntitlementPolicy
{
    public const int FreeActionLimit = 3;
    public const int FreeTriggerLimit = 3;

    public static int ResolveTriggerLimit(LicenseInfo? license, string? userPlan = null)
    {
        // An explicit license limit wins over the plan. A negative value means unlimited, and any
        // other value is clamped, so 50000 becomes 10000.
        if (license?.TriggerLimit is { } limit) return limit < 0 ? int.MaxValue : Math.Clamp(limit, 0, 10000);
        // Only free plans are capped. A "pro" plan is neither free nor premium, so it gets
        // int.MaxValue here.
        return IsFreePlan(license?.Plan ?? userPlan) ? FreeTriggerLimit : int.MaxValue;
    }

    /// <summary>
    /// A legacy license (PolicyVersion below 2) can gain a feature through a premium plan name, but
    /// only when the caller passes legacyPremium.
    /// </summary>
    public static bool HasFeature(LicenseInfo? license, string feature, bool legacyPremium = false) =>
        license?.Active == true && (license.Features.Contains(feature, StringComparer.OrdinalIgnoreCase) ||
                                    (license.PolicyVersion < 2 && legacyPremium && IsPremiumPlan(license.Plan)));

    /// <summary>
    /// Rules scoped to "orbit" or "syndicate" are dropped before ordering, so they never use up a
    /// slot. A null ModeScope is kept. Sorting by Id breaks SortOrder ties, which keeps the order
    /// stable.
    /// </summary>
    public static IEnumerable<EventRule> OrderedRules(IEnumerable<EventRule> rules) =>
        rules.Where(r => !string.Equals(r.ModeScope, "orbit", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(r.ModeScope, "syndicate", StringComparison.OrdinalIgnoreCase))
             .OrderBy(r => r.SortOrder).ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The id must match exactly one rule, so a duplicate id is denied. With limit 3 and rules
    /// sorted A, B, C, D, D is refused, and a negative limit refuses every rule.
    /// </summary>
    public static bool IsTriggerAllowed(IEnumerable<EventRule> rules, string id, int limit)
    {
        var ordered = OrderedRules(rules).ToArray();
        return !string.IsNullOrWhiteSpace(id) && ordered.Count(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) == 1 &&
               ordered.Take(Math.Max(0, limit)).Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts whole rules: with limit 2, every action in the first two rules passes, however many
    /// there are.
    /// </summary>
    public static bool IsActionInAllowedTrigger(IEnumerable<EventRule> rules, string actionId, int limit)
    {
        var ordered = OrderedRules(rules).ToArray();
        return !string.IsNullOrWhiteSpace(actionId) &&
               ordered.SelectMany(r => r.Actions ?? new()).Count(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase)) == 1 &&
               ordered.Take(Math.Max(0, limit)).SelectMany(r => r.Actions ?? new()).Any(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
    }

    private static readonly HashSet<string> PremiumActionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "npc.rampRunner", "projectile.missile", "projectile.barrage", "projectile.vehicleHoming",
        "projectile.footHoming", "ramp.wave.pulse", "ramp.gap.toggle", "ramp.section.toggle",
        "vehicle.player.push", "vehicle.player.spin", "vehicle.player.flip", "vehicle.player.grip",
        "player.model.set", "world.blackout", "world.timescale"
    };
    public static IReadOnlySet<string> PremiumActions => PremiumActionIds;
    public static bool IsPremiumAction(string? actionId) => !string.IsNullOrWhiteSpace(actionId) && PremiumActionIds.Contains(actionId.Trim());
    public static bool IsFreePlan(string? plan) => !string.Equals((plan ?? string.Empty).Trim(), "pro", StringComparison.OrdinalIgnoreCase) && !IsPremiumPlan(plan);
    public static bool IsPremiumPlan(string? plan)
    {
        var value = (plan ?? string.Empty).Trim();
        return value.Equals("premium", StringComparison.OrdinalIgnoreCase) || value.Equals("plus", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("premium_plus", StringComparison.OrdinalIgnoreCase) || value.Equals("premiumplus", StringComparison.OrdinalIgnoreCase);
    }

    public static int ResolveActionLimit(LicenseInfo? license, string? userPlan = null)
    {
        // Unlike triggers, a zero or negative ActionLimit does not mean unlimited. It falls
        // through to the plan check.
        if (license?.ActionLimit > 0) return license.ActionLimit;
        return IsFreePlan(license?.Plan ?? userPlan) ? FreeActionLimit : int.MaxValue;
    }

    public static bool HasPremiumActions(LicenseInfo? license, string? userPlan = null)
    {
        if (license?.Active != true) return false;
        // From PolicyVersion 2 on, only the explicit "premium_actions" feature counts, and the
        // plan name is ignored.
        if (license.PolicyVersion >= 2) return HasFeature(license, "premium_actions");
        if (!license.Features.Contains("premium_actions", StringComparer.OrdinalIgnoreCase) &&
            !license.Features.Contains("premium", StringComparer.OrdinalIgnoreCase))
            return IsPremiumPlan(string.IsNullOrWhiteSpace(license.Plan) ? userPlan : license.Plan);
        return true;
    }

    public static bool IsConfiguredActionAllowed(IEnumerable<EventRule> rules, string actionId, int limit)
    {
        // An unlimited limit returns true before the id is checked, so even a blank id passes.
        if (limit == int.MaxValue) return true;
        // Counts action positions across the rules in order, not rules: with limit 3 and rules
        // holding 2 and 2 actions, the second action of the second rule is refused.
        var actions = OrderedRules(rules).SelectMany(r => r.Actions ?? new()).ToArray();
        return !string.IsNullOrWhiteSpace(actionId) && actions.Count(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase)) == 1 &&
               actions.Take(Math.Max(0, limit)).Any(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
    }
}
