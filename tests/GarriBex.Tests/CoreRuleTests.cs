/*
 * Drives RuleEngine, ActionMapper and EntitlementPolicy directly, with no network or database.
 * Each test builds EventRule objects, feeds a LiveEvent to ProcessAsync, and checks what reaches
 * the send callback or the returned executions. The Gift helper supplies one rose gift from a
 * single viewer, with DeltaAmount equal to Amount, so rules keyed on "Rose" match it.
 */
using System.Text.Json;
using GarriBex.Core.Models;
using GarriBex.Core.Services;

namespace GarriBex.Tests;

public class CoreRuleTests
{
    private static LiveEvent Gift(string userId = "u1", int coins = 1, int amount = 1) => new()
    {
        Type = LiveEventType.Gift,
        User = new LiveUser { Id = userId, UniqueId = "ana", Nickname = "Ana" },
        Gift = new LiveGift { Id = "5655", Name = "Rose", Coins = coins, Amount = amount, DeltaAmount = amount }
    };

    [Fact]
    public async Task Gift_matches_rule_and_becomes_the_action_message_the_mod_reads()
    {
        var rule = new EventRule { Trigger = RuleTriggerType.Gift, TriggerKey = "Rose", Actions = [new RuleActionDefinition { Action = "vehicle.spawn", Item = "panto", Quantity = 2 }] };
        var sent = new List<string>();
        // The callback receives each action the engine dispatches. It serializes the game message
        // with Web defaults, which gives camelCase names, so the JSON is read back as "type",
        // "action" and "params".
        var executions = await new RuleEngine().ProcessAsync(Gift(), [rule], (action, _) =>
        {
            sent.Add(JsonSerializer.Serialize(ActionMapper.ToGameMessage(action), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            return Task.CompletedTask;
        });

        Assert.Same(rule, Assert.Single(executions).Rule);
        using var json = JsonDocument.Parse(Assert.Single(sent));
        var root = json.RootElement;
        Assert.Equal("ACTION", root.GetProperty("type").GetString());
        Assert.Equal("vehicle.spawn", root.GetProperty("action").GetString());
        Assert.Equal(2, root.GetProperty("params").GetProperty("quantity").GetInt32());
    }

    [Fact]
    public void Free_plan_allows_three_triggers_and_a_paid_plan_all()
    {
        // SortOrder equals the index, so list order and sort order agree: r0 to r2 are the first
        // three rules and r3 is the fourth.
        var rules = Enumerable.Range(0, 5).Select(i => new EventRule { Id = "r" + i, SortOrder = i }).ToList();
        // Plan "standard" resolves to the free limit and "pro" to a paid one. The asserts expect
        // r2 to pass and r3 to be refused under the free limit, while r4 passes under the paid
        // one.
        var free = EntitlementPolicy.ResolveTriggerLimit(new LicenseInfo { Plan = "standard" });
        var paid = EntitlementPolicy.ResolveTriggerLimit(new LicenseInfo { Plan = "pro" });

        Assert.True(EntitlementPolicy.IsTriggerAllowed(rules, "r2", free));
        Assert.False(EntitlementPolicy.IsTriggerAllowed(rules, "r3", free));
        Assert.True(EntitlementPolicy.IsTriggerAllowed(rules, "r4", paid));
    }

    [Fact]
    public async Task Audience_filter_and_cooldown_refuse_events()
    {
        var engine = new RuleEngine();
        // The gift's user is built with no follower data, and the test expects the Follower filter
        // to refuse it.
        var followers = new EventRule { Trigger = RuleTriggerType.Gift, AudienceFilter = AudienceFilterType.Follower, Actions = [new RuleActionDefinition()] };
        Assert.Empty(await engine.ProcessAsync(Gift(), [followers], (_, _) => Task.CompletedTask));

        // One engine instance serves both calls, so the 60-second cooldown started by the first
        // execution still holds for the second, identical gift.
        var cooled = new EventRule { Trigger = RuleTriggerType.Gift, CooldownMs = 60000, Actions = [new RuleActionDefinition()] };
        Assert.Single(await engine.ProcessAsync(Gift(), [cooled], (_, _) => Task.CompletedTask));
        Assert.Empty(await engine.ProcessAsync(Gift(), [cooled], (_, _) => Task.CompletedTask));
    }

    [Fact]
    public async Task Timer_event_fires_only_its_own_timer_rule()
    {
        var timer = new EventRule { Trigger = RuleTriggerType.Timer, Threshold = 5, Actions = [new RuleActionDefinition()] };
        var other = new EventRule { Trigger = RuleTriggerType.Timer, Threshold = 60, Actions = [new RuleActionDefinition()] };
        // RawType carries the rule's Id, which ties the tick to one timer rule. The other timer
        // rule, with a different Threshold, must not fire.
        var tick = new LiveEvent { Type = LiveEventType.Timer, RawType = timer.Id, User = new LiveUser { Id = "timer" } };

        var executions = await new RuleEngine().ProcessAsync(tick, [timer, other], (_, _) => Task.CompletedTask);

        Assert.Same(timer, Assert.Single(executions).Rule);
    }

    [Fact]
    public async Task Sequential_action_waits_for_the_parallel_group_and_each_copy_keeps_its_settings()
    {
        var spawn = new RuleActionDefinition { Action = "vehicle.spawn", Parallel = true, DelayMs = 300 };
        var wave = new RuleActionDefinition { Action = "ramp.wave.pulse", WaveShape = "ripple", ProjectileIntervalMs = 600 };
        var rule = new EventRule { Trigger = RuleTriggerType.Gift, Actions = [spawn, wave] };
        var sent = new List<RuleActionDefinition>();

        await new RuleEngine().ProcessAsync(Gift(), [rule], (action, _) =>
        {
            // The lock guards the list in case parallel actions call back at the same time.
            lock (sent) sent.Add(action);
            return Task.CompletedTask;
        });

        // The spawn's delay holds the sequential wave back, so the spawn goes out first.
        Assert.Equal(["vehicle.spawn", "ramp.wave.pulse"], sent.Select(x => x.Action));
        // The dispatched wave must still carry its own WaveShape and ProjectileIntervalMs.
        Assert.Equal("ripple", sent[1].WaveShape);
        Assert.Equal(600, sent[1].ProjectileIntervalMs);
    }
}
