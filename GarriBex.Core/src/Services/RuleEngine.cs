/*
 * Matches live events against enabled rules, counts progress toward each rule's threshold, and
 * runs the actions of rules that fire through a caller-supplied executor. ProcessAsync first drops
 * events whose non-blank Id was already seen. Under one lock it then updates counters,
 * once-per-stream marks and cooldowns, and collects the rules to run; the actions themselves run
 * after the lock is released. State keys are the rule id, or "ruleId:userId" for per-user rules,
 * and ResetRuleState splits keys on that form. Old dedupe entries and expired cooldowns are swept
 * after processing, at most once per 30 seconds.
 */
using System.Collections.Concurrent;
using System.Threading;
using GarriBex.Core.Models;

namespace GarriBex.Core.Services;

public sealed class RuleEngine
{
    /// <summary>
    /// Holds counted progress per key that has not yet become a firing; after a firing only the
    /// remainder below the threshold stays.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _counters = new();
    /// <summary>
    /// Time at which each cooldown key may fire again; a missing or past entry means the key is
    /// ready.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _cooldowns = new();
    /// <summary>
    /// Event ids already seen, with the time they arrived; CleanupDedupe drops entries older than
    /// 10 minutes, after which the same id is accepted again.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _dedupe = new();
    /// <summary>
    /// Keys of once-per-stream rules that have already fired; only the key's presence matters, and
    /// it lasts until a reset.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _oncePerStream = new();
    private readonly object _stateGate = new();
    /// <summary>
    /// Environment.TickCount64 value before which CleanupDedupe does nothing; it starts at 0, so
    /// the first call sweeps.
    /// </summary>
    private long _nextHousekeepingAt;

    /// <summary>
    /// Returns one RuleExecution per fired rule, in rule order, or an empty list for a duplicate
    /// event. Cancellation throws from the action phase after counters and cooldowns are already
    /// updated.
    /// </summary>
    public async Task<IReadOnlyList<RuleExecution>> ProcessAsync(
        LiveEvent evt,
        IReadOnlyCollection<EventRule> rules,
        Func<RuleActionDefinition, LiveEvent, Task> actionExecutor,
        CancellationToken cancellationToken = default)
    {
        // A duplicate id returns before any state change, and also skips the housekeeping at the
        // end.
        if (!TryAcceptEvent(evt))
        {
            return Array.Empty<RuleExecution>();
        }

        var executions = new List<RuleExecution>();
        var plannedRules = new List<(EventRule rule, int times)>();

        lock (_stateGate)
        {
            foreach (var rule in rules.Where(r => r.Enabled))
            {
                if (!MatchesTrigger(rule, evt) || !MatchesAudience(rule, evt.User))
                {
                    continue;
                }

                var counterKey = CounterKey(rule, evt);
                var increment = IncrementFor(rule, evt);
                // CoinRange and Timer rules fire on every match, so their threshold is 1; for
                // other triggers, a zero or negative Threshold is raised to 1 so the division
                // below always has a positive divisor.
                var threshold = rule.Trigger == RuleTriggerType.CoinRange || rule.Trigger == RuleTriggerType.Timer
                    ? 1
                    : Math.Max(1, rule.Threshold);

                // Example: threshold 10, counter at 7, gift delta 25 gives total 32, so times is 3
                // and 2 stays in the counter. Firings above the cap of 500 are not carried over.
                var total = _counters.AddOrUpdate(counterKey, increment, (_, old) => old + increment);
                var times = (int)Math.Min(500, total / threshold);
                if (times <= 0)
                {
                    continue;
                }
                // Keeping the remainder carries partial progress into the next matching event.
                _counters[counterKey] = total % threshold;

                // The checks below run after the counter was reduced, so an event blocked here
                // still uses up its counted progress.
                if (rule.OncePerStream)
                {
                    var onceKey = rule.PerUser ? $"{rule.Id}:{evt.User.Id}" : rule.Id;
                    // TryAdd tests and marks in one step, so the rule can pass this check only
                    // once per key until a reset.
                    if (!_oncePerStream.TryAdd(onceKey, 1))
                    {
                        continue;
                    }
                }

                var cooldownKey = CooldownKey(rule, evt);
                // A rule with CooldownMs 0 writes no entry, so it is never blocked here unless an
                // older entry remains.
                if (_cooldowns.TryGetValue(cooldownKey, out var readyAt) && readyAt > DateTimeOffset.UtcNow)
                {
                    continue;
                }

                if (rule.CooldownMs > 0)
                {
                    // The ready time is set when the rule is planned, not when its actions finish;
                    // for example, 5000 allows the next firing 5 seconds from now.
                    _cooldowns[cooldownKey] = DateTimeOffset.UtcNow.AddMilliseconds(rule.CooldownMs);
                }

                executions.Add(new RuleExecution
                {
                    Rule = rule,
                    SourceEvent = evt,
                    Times = times
                });
                plannedRules.Add((rule, times));
            }
        }

        // Rules run one after another; every action of a rule completes before the next rule's
        // actions start.
        foreach (var plan in plannedRules)
        {
            var parallel = new List<Task>();
            foreach (var action in plan.rule.Actions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (action.Parallel)
                {
                    parallel.Add(ExecuteActionPlanAsync(action, evt, plan.times, actionExecutor, cancellationToken));
                }
                else
                {
                    // A sequential action first waits for all parallel actions started before it,
                    // so parallel runs form groups that sequential steps separate. Its task is
                    // created only after that wait, so it starts once the group has finished.
                    if (parallel.Count > 0)
                    {
                        await Task.WhenAll(parallel).ConfigureAwait(false);
                        parallel.Clear();
                    }

                    await ExecuteActionPlanAsync(action, evt, plan.times, actionExecutor, cancellationToken).ConfigureAwait(false);
                }
            }

            // Awaits the trailing parallel group so that it also finishes before the next rule
            // begins.
            if (parallel.Count > 0)
            {
                await Task.WhenAll(parallel).ConfigureAwait(false);
            }
        }

        CleanupDedupe();
        return executions;
    }

    /// <summary>
    /// DelayMs applies once per plan, before any repetition. For repeats, RepeatCount 2, ruleTimes
    /// 3 and a RepeatMultiplier gift with delta 5 give 30 runs, and 2 × 3 × 100 = 600 is clamped to
    /// 500.
    /// </summary>
    private static async Task ExecuteActionPlanAsync(
        RuleActionDefinition action,
        LiveEvent evt,
        int ruleTimes,
        Func<RuleActionDefinition, LiveEvent, Task> executor,
        CancellationToken ct)
    {
        if (action.DelayMs > 0)
        {
            await Task.Delay(action.DelayMs, ct).ConfigureAwait(false);
        }

        var giftRepeatFactor = action.RepeatMultiplier && evt.Gift is not null ? Math.Max(1, evt.Gift.DeltaAmount) : 1;
        var repeats = Math.Max(1, action.RepeatCount) * Math.Max(1, ruleTimes) * giftRepeatFactor;
        repeats = Math.Clamp(repeats, 1, 500);

        // Gift scaling of the quantity is separate from repeat scaling; with both flags and delta
        // 5, there are five times the runs, each with five times the quantity.
        var giftFactor = action.GiftMultiplier && evt.Gift is not null ? Math.Max(1, evt.Gift.DeltaAmount) : 1;

        for (var i = 0; i < repeats; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Each repetition rolls on its own, so Chance 0.25 runs roughly a quarter of the
            // repetitions.
            if (action.Chance >= 1 || Random.Shared.NextDouble() <= action.Chance)
            {
                var payload = CloneForExecution(action, giftFactor);
                await executor(payload, evt).ConfigureAwait(false);
            }

            // No wait follows the last repetition.
            if (action.IntervalMs > 0 && i + 1 < repeats)
            {
                await Task.Delay(action.IntervalMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds the one-shot definition handed to the executor. RepeatCount, IntervalMs and DelayMs
    /// are reset and Chance is set to 1 because the loop above has already applied them. Quantity
    /// is multiplied by the gift factor and clamped to 1–500; for example, 30 × 20 becomes 500.
    /// </summary>
    private static RuleActionDefinition CloneForExecution(RuleActionDefinition a, int giftFactor)
    {
        return new RuleActionDefinition
        {
            Id = a.Id,
            Name = a.Name,
            Action = a.Action,
            Item = a.Item,
            Quantity = Math.Clamp(a.Quantity * giftFactor, 1, 500),
            RepeatCount = 1,
            IntervalMs = 0,
            Zone = a.Zone,
            DelayMs = 0,
            DurationMs = a.DurationMs,
            BattleCooldownMs = a.BattleCooldownMs,
            Chance = 1,
            Value = a.Value,
            Parallel = a.Parallel,
            Option = a.Option,
            Team = a.Team,
            TargetMode = a.TargetMode,
            Placement = a.Placement,
            SpinPower = a.SpinPower,
            Radius = a.Radius,
            WaveAmplitude = a.WaveAmplitude,
            WaveSpeed = a.WaveSpeed,
            WaveCount = a.WaveCount,
            Persistent = a.Persistent,
            PreviewImageUrl = a.PreviewImageUrl,
            AudioUrl = a.AudioUrl,
            AudioVolume = a.AudioVolume,
            AudioFadeInMs = a.AudioFadeInMs,
            AudioFadeOutMs = a.AudioFadeOutMs,
            AudioLoop = a.AudioLoop,
            AudioDuck = a.AudioDuck,
            MediaUrl = a.MediaUrl,
            MediaDurationMs = a.MediaDurationMs,
            MediaEnabled = a.MediaEnabled,
            GiftMultiplier = a.GiftMultiplier,
            RepeatMultiplier = a.RepeatMultiplier,
            SpawnAheadPercent = a.SpawnAheadPercent,
            SpawnHeightMeters = a.SpawnHeightMeters,
            SpawnLateralOffsetMeters = a.SpawnLateralOffsetMeters,
            SpawnSpeed = a.SpawnSpeed,
            SpawnIntervalMs = a.SpawnIntervalMs,
            SpawnDirection = a.SpawnDirection,
            SpawnFollowPlayer = a.SpawnFollowPlayer,
            SpawnRatePerSecond = a.SpawnRatePerSecond,
            SpawnBurstSize = a.SpawnBurstSize,
            SpawnSpeedVariance = a.SpawnSpeedVariance,
            SpawnLateralVelocityVariance = a.SpawnLateralVelocityVariance,
            SpawnVerticalVelocityVariance = a.SpawnVerticalVelocityVariance,
            SpawnOrientation = a.SpawnOrientation,
            SpawnYawDegrees = a.SpawnYawDegrees,
            SpawnPitchDegrees = a.SpawnPitchDegrees,
            SpawnAngleVarianceDegrees = a.SpawnAngleVarianceDegrees,
            SpawnLongitudinalJitterMeters = a.SpawnLongitudinalJitterMeters,
            SpawnLateralJitterMeters = a.SpawnLateralJitterMeters,
            SpawnAnchor = a.SpawnAnchor,
            SpawnDistanceMeters = a.SpawnDistanceMeters,
            EffectStyle = a.EffectStyle,
            EffectScale = a.EffectScale,
            DespawnEffect = a.DespawnEffect,
            ObstacleStatic = a.ObstacleStatic,
            WaveCenterMode = a.WaveCenterMode,
            WaveWidthMeters = a.WaveWidthMeters,
            WaveShape = a.WaveShape,
            WaveDirection = a.WaveDirection,
            ProjectileSpreadMeters = a.ProjectileSpreadMeters,
            ProjectileIntervalMs = a.ProjectileIntervalMs,
            ProjectileHomingStrength = a.ProjectileHomingStrength
        };
    }

    /// <summary>
    /// Also clears the dedupe map, so event ids seen earlier are accepted again.
    /// </summary>
    public void ResetCounters()
    {
        lock (_stateGate)
        {
            _counters.Clear();
            _cooldowns.Clear();
            _dedupe.Clear();
            _oncePerStream.Clear();
        }
    }

    /// <summary>
    /// Matches ids, ignoring case, against the part of each key before the first ':'; for example,
    /// "abc:42" belongs to rule "abc". Dedupe entries are left alone, and blank ids are ignored.
    /// </summary>
    public void ResetRuleState(IEnumerable<string> ruleIds)
    {
        var ids = ruleIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
        {
            return;
        }

        lock (_stateGate)
        {
            // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this loop
            // is allowed.
            foreach (var key in _counters.Keys.Where(key => BelongsToRule(key, ids)))
            {
                _counters.TryRemove(key, out _);
            }

            foreach (var key in _cooldowns.Keys.Where(key => BelongsToRule(key, ids)))
            {
                _cooldowns.TryRemove(key, out _);
            }

            foreach (var key in _oncePerStream.Keys.Where(key => BelongsToRule(key, ids)))
            {
                _oncePerStream.TryRemove(key, out _);
            }
        }
    }

    private static bool BelongsToRule(string key, HashSet<string> candidates)
    {
        var separator = key.IndexOf(':');
        var ruleKey = separator < 0 ? key : key[..separator];
        return candidates.Contains(ruleKey);
    }

    /// <summary>
    /// Events with a blank Id are always accepted. Otherwise TryAdd lets only one of several
    /// concurrent calls with the same id through.
    /// </summary>
    private bool TryAcceptEvent(LiveEvent evt)
    {
        if (string.IsNullOrWhiteSpace(evt.Id))
        {
            return true;
        }

        return _dedupe.TryAdd(evt.Id, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A Comment rule with a blank TriggerKey matches any comment. A Timer event with a blank
    /// RawType matches every Timer rule. CoinRange bounds are inclusive.
    /// </summary>
    private static bool MatchesTrigger(EventRule rule, LiveEvent evt) =>
        rule.Trigger switch
        {
            RuleTriggerType.Gift => evt.Type == LiveEventType.Gift && GiftMatches(rule, evt),
            RuleTriggerType.Likes => evt.Type == LiveEventType.Like,
            RuleTriggerType.Follow => evt.Type == LiveEventType.Follow,
            RuleTriggerType.Share => evt.Type == LiveEventType.Share,
            RuleTriggerType.Comment => evt.Type == LiveEventType.Comment &&
                                        (string.IsNullOrWhiteSpace(rule.TriggerKey) || evt.Comment?.Contains(rule.TriggerKey, StringComparison.OrdinalIgnoreCase) == true),
            RuleTriggerType.Subscribe => evt.Type == LiveEventType.Subscribe,
            RuleTriggerType.Join => evt.Type == LiveEventType.Join,
            RuleTriggerType.CoinRange => evt.Type == LiveEventType.Gift && evt.Gift is not null && evt.Gift.Coins >= rule.CoinMin && evt.Gift.Coins <= rule.CoinMax,
            RuleTriggerType.Timer => evt.Type == LiveEventType.Timer && (string.IsNullOrWhiteSpace(evt.RawType) || string.Equals(evt.RawType, rule.Id, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };

    /// <summary>
    /// Guest means neither follower nor subscriber. Username ignores case and leading '@' on both
    /// sides. Filter values not listed match everyone.
    /// </summary>
    private static bool MatchesAudience(EventRule rule, LiveUser user) =>
        rule.AudienceFilter switch
        {
            AudienceFilterType.Anyone => true,
            AudienceFilterType.Guest => !user.IsFollower && !user.IsSubscriber,
            AudienceFilterType.Follower => user.IsFollower,
            AudienceFilterType.Friend => user.IsFriend,
            AudienceFilterType.Subscriber => user.IsSubscriber,
            AudienceFilterType.Username => string.Equals(
                user.UniqueId.TrimStart('@'),
                rule.AudienceUsername.Trim().TrimStart('@'),
                StringComparison.OrdinalIgnoreCase),
            _ => true
        };

    /// <summary>
    /// A blank TriggerKey matches any gift; otherwise the gift id or name must equal the key, or
    /// the name must equal the label, ignoring case.
    /// </summary>
    private static bool GiftMatches(EventRule rule, LiveEvent evt)
    {
        if (evt.Gift is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(rule.TriggerKey))
        {
            return true;
        }

        return string.Equals(evt.Gift.Id, rule.TriggerKey, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(evt.Gift.Name, rule.TriggerKey, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(evt.Gift.Name, rule.TriggerLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A gift counts its DeltaAmount when positive, otherwise its Amount, and at least 1; for
    /// example, delta 0 and amount 3 count 3. Every other trigger except Likes counts 1.
    /// </summary>
    private static long IncrementFor(EventRule rule, LiveEvent evt) =>
        rule.Trigger switch
        {
            RuleTriggerType.Gift => Math.Max(1, evt.Gift is null ? 1 : evt.Gift.DeltaAmount > 0 ? evt.Gift.DeltaAmount : evt.Gift.Amount),
            RuleTriggerType.Likes => Math.Max(1, evt.Likes),
            _ => 1
        };

    /// <summary>
    /// Same key form as CooldownKey and the once-per-stream key, which is what BelongsToRule relies
    /// on.
    /// </summary>
    private static string CounterKey(EventRule rule, LiveEvent evt) =>
        !rule.PerUser ? rule.Id : $"{rule.Id}:{evt.User.Id}";

    private static string CooldownKey(EventRule rule, LiveEvent evt) =>
        !rule.PerUser ? rule.Id : $"{rule.Id}:{evt.User.Id}";

    private void CleanupDedupe()
    {
        var now = Environment.TickCount64;
        var scheduled = Volatile.Read(ref _nextHousekeepingAt);
        // CompareExchange lets only the caller that still sees the scheduled value sweep, and it
        // pushes the next sweep 30 seconds out.
        if (now < scheduled ||
            Interlocked.CompareExchange(ref _nextHousekeepingAt, now + 30_000, scheduled) != scheduled)
        {
            return;
        }

        var current = DateTimeOffset.UtcNow;
        var cutoff = current.AddMinutes(-10);
        // Runs outside the lock; ConcurrentDictionary enumeration tolerates removals during the
        // loop.
        foreach (var item in _dedupe)
        {
            if (item.Value < cutoff) _dedupe.TryRemove(item.Key, out _);
        }
        foreach (var item in _cooldowns)
        {
            if (item.Value <= current) _cooldowns.TryRemove(item.Key, out _);
        }
    }
}
