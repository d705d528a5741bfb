/*
 * Projects world positions to screen space to draw podium rank cards, floating labels and entity
 * tags, and runs a spawn pipeline for vehicles, animals, props, NPCs and ramp obstacles. The
 * Spawn* entry points and SpawnTemporaryRamp hand requests to ScheduleSpawnBatch, which adds timed
 * PendingSpawn items to pendingSpawns. ProcessPendingSpawns drains that list under a budget
 * through TrySpawnOne, which places each entity on the ramp course or near the player. NPCs
 * spawned as team 2 are added to rampRunnerBrains, which UpdateRampRunnerBrains steers between
 * lanes. RampWavePulse records the ramp segment props in a window in activeWaveNodes, and
 * StopRampWave moves them back to their recorded positions.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Globalization;

public partial class GarriBex : Script
{
    /// <summary>
    /// Runs only in the VICTORY state and pairs podiumPeds[i] with podiumSlots[i], stopping at the
    /// shorter list. Slots 0–2 map to the top likers and slots 3–5 to the top gifters.
    /// </summary>
    private void DrawPodiumLabelsMaybe()
    {
        if (state != "VICTORY" || podiumPeds.Count == 0) return;
        for (int i = 0; i < podiumPeds.Count && i < podiumSlots.Count; i++)
        {
            Ped ped = podiumPeds[i];
            if (ped == null || !ped.Exists()) continue;
            int slot = podiumSlots[i];
            bool likes = slot < 3;
            // Example: slot 4 gives likes false and rank (4 % 3) + 1 = 2, so the row is
            // topGifters[1].
            int rank = (slot % 3) + 1;
            LiveRank row = likes ? topLikers[rank - 1] : topGifters[rank - 1];
            // A blank or whitespace nickname falls back to the username.
            string user = !string.IsNullOrWhiteSpace(row.Nickname) ? row.Nickname : row.Username;
            DrawWorldRankCard(ped.Position + new Vector3(0f, 0f, 1.1f), user, row.Amount, rank, likes);
            if (likes)
            {
                // The pulse swings between 0 and 0.16 above the base height, with a period of
                // about 2π / 0.004 ≈ 1571 ms. The rank * 370 ms phase shift keeps the three hearts
                // from bobbing in step.
                float pulse = 0.08f + ((float)(Math.Sin((Game.GameTime + (rank * 370)) * 0.004) * 0.08));
                DrawWorldLabel(ped.Position + new Vector3(0f, 0f, 1.85f + pulse), "♥", 238, 92, 137);
            }
        }
    }


    /// <summary>
    /// Draws nothing when the projection native reports the point as off-screen. The card is
    /// centred on the projected point, with a thin accent bar at its left edge, and any exception
    /// is swallowed so a bad frame cannot break drawing.
    /// </summary>
    private void DrawWorldRankCard(Vector3 pos, string user, long amount, int rank, bool likes)
    {
        try
        {
            using (OutputArgument xa = new OutputArgument())
            using (OutputArgument ya = new OutputArgument())
            {
                if (!Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, xa, ya)) return;
                float x = xa.GetResult<float>();
                float y = ya.GetResult<float>();
                float width = 0.094f;
                float height = 0.046f;
                // Rank 1 uses gold (244,190,56) on both boards. Other ranks use pink (222,93,122)
                // for likes and blue (156,93,236) for gifts.
                int accentR = rank == 1 ? 244 : (likes ? 222 : 156);
                int accentG = rank == 1 ? 190 : 93;
                int accentB = rank == 1 ? 56 : (likes ? 122 : 236);
                DrawPanelRect(x, y, width, height, 7, 11, 20, 150);
                DrawPanelRect(x - width * 0.5f + 0.003f, y, 0.004f, height, accentR, accentG, accentB, 190);
                string icon = rank == 1 ? "★" : (likes ? "♥" : "◆");
                DrawPanelText(icon + " #" + rank.ToString() + " " + (likes ? "LIKES" : "GIFTS"), x - width * 0.5f + 0.010f, y - 0.017f, 0.21f, accentR, accentG, accentB, 205);
                // A null user shows as "viewer". The invariant culture keeps group separators and
                // locale digits out of the amount.
                DrawPanelText((user ?? "viewer") + " · " + amount.ToString(CultureInfo.InvariantCulture), x - width * 0.5f + 0.010f, y + 0.003f, 0.235f, 245, 248, 252, 195);
            }
        }
        catch { }
    }

    private void DrawWorldLabel(Vector3 pos, string text, int r, int g, int b)
    {
        try
        {
            using (OutputArgument xa = new OutputArgument())
            using (OutputArgument ya = new OutputArgument())
            {
                if (!Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, xa, ya)) return;
                float x = xa.GetResult<float>();
                float y = ya.GetResult<float>();
                string[] lines = text.Split(new char[] { '\n' });
                for (int i = 0; i < lines.Length; i++)
                {
                    DrawPanelText(lines[i], x - 0.04f, y + (i * 0.024f), 0.27f, r, g, b, 245);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The label is cleaned of line breaks and defaults to "viewer" when empty. The text scale is
    /// clamped to 0.12–0.80, and cardScale expresses it relative to a 0.30 baseline so the card
    /// grows with the text.
    /// </summary>
    private void DrawWorldEntityTag(Vector3 pos, string text, int r, int g, int b, ViewerLabelStyle style)
    {
        try
        {
            using (OutputArgument xa = new OutputArgument())
            using (OutputArgument ya = new OutputArgument())
            {
                if (!Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, xa, ya)) return;
                float x = xa.GetResult<float>();
                float y = ya.GetResult<float>();
                string label = (text ?? "viewer").Replace("\r", " ").Replace("\n", " ").Trim();
                if (label.Length == 0) label = "viewer";
                float textScale = Math.Max(0.12f, Math.Min(0.80f, style.Scale));
                float cardScale = textScale / 0.30f;
                // Width grows by 0.0039 per character. Example: "viewer" (6 chars) at scale 0.30
                // with width scale 1 gives (0.062 + 0.0234) * 1 * 1 = 0.0854, inside the
                // 0.045–0.28 clamp. Width and height multipliers below 0.45 count as 0.45.
                float width = Math.Max(0.045f, Math.Min(0.28f, ((0.062f + (label.Length * 0.0039f)) * cardScale) * Math.Max(0.45f, style.CardWidthScale)));
                float height = 0.034f * cardScale * Math.Max(0.45f, style.CardHeightScale);
                // The background and accent bar are drawn only when ShowCard is set and the
                // background alpha is positive. The text is drawn in every case.
                if (style.ShowCard && style.BackgroundAlpha > 0)
                {
                    DrawPanelRect(x, y, width, height, 4, 8, 16, style.BackgroundAlpha);
                    DrawPanelRect(x - width * 0.5f + 0.003f, y, 0.005f, height, r, g, b, Math.Min(255, style.TextAlpha));
                }
                DrawPanelTextStyledEffect(label, x - width * 0.5f + 0.010f, y - (0.010f * cardScale), textScale, r, g, b, style.TextAlpha, style.Font, style.TextEffect);
            }
        }
        catch { }
    }

    /// <summary>
    /// Each spawn entry point only tags its kind and defers to the shared batch scheduler, so
    /// nothing is created on the calling frame.
    /// </summary>
    private void SpawnVehicles(Dictionary<string, object> p)
    {
        ScheduleSpawnBatch("vehicle", p);
    }

    private void SpawnAnimals(Dictionary<string, object> p)
    {
        ScheduleSpawnBatch("animal", p);
    }

    private void SpawnProps(Dictionary<string, object> p)
    {
        ScheduleSpawnBatch("prop", p);
    }

    private void SpawnNpcs(Dictionary<string, object> p)
    {
        ScheduleSpawnBatch("npc", p);
    }

    /// <summary>
    /// Fills in the model and a 15000 ms lifetime only when absent, and writes these defaults into
    /// the caller's dictionary. An explicit left, right or above placement overrides any given
    /// zone. Other placements keep an existing zone or use "center".
    /// </summary>
    private void SpawnTemporaryRamp(Dictionary<string, object> p)
    {
        if (!p.ContainsKey("model")) p["model"] = "prop_mp_ramp_03";
        if (!p.ContainsKey("durationMs")) p["durationMs"] = 15000;
        string placement = GetString(p, "placement", "front").ToLowerInvariant();
        if (placement == "left") p["zone"] = "attack-left";
        else if (placement == "right") p["zone"] = "attack-right";
        else if (placement == "above") p["zone"] = "attack-air";
        else if (!p.ContainsKey("zone")) p["zone"] = "center";
        // Scheduled as "obstacle", which TrySpawnOne creates as a prop with a fixed orientation
        // and zero velocity.
        ScheduleSpawnBatch("obstacle", p);
    }

    /// <summary>
    /// Clamps quantity to 1–5000, burst size to 1–100 and rate to 0.1–120 per second. A
    /// spawnRatePerSecond key wins over spawnIntervalMs, which is clamped to 0–5000 ms. With
    /// neither key, the interval comes from the default rate.
    /// </summary>
    private void ScheduleSpawnBatch(string kind, Dictionary<string, object> p)
    {
        int quantity = Clamp(GetInt(p, "quantity", 1), 1, 5000);
        int burst = Clamp(GetInt(p, "spawnBurstSize", spawnBurstSize), 1, 100);
        float ratePerSecond = Math.Max(0.1f, Math.Min(120f, GetFloat(p, "spawnRatePerSecond", spawnRatePerSecond)));
        int derivedIntervalMs = (int)Math.Round(1000f / ratePerSecond);
        int interval = p.ContainsKey("spawnRatePerSecond") ? derivedIntervalMs
            : (p.ContainsKey("spawnIntervalMs") ? Clamp(GetInt(p, "spawnIntervalMs", derivedIntervalMs), 0, 5000) : derivedIntervalMs);
        int allowed = quantity;
        // With the guard on, only as many items as fit under pendingSpawnSafetyLimit are queued.
        // The rest are counted in droppedSpawnRequests and discarded. The notice is throttled to
        // one per 3000 ms.
        if (entitySafetyGuard)
        {
            int freeQueueSlots = Math.Max(0, pendingSpawnSafetyLimit - pendingSpawns.Count);
            allowed = Math.Min(quantity, freeQueueSlots);
            int omitted = quantity - allowed;
            if (omitted > 0)
            {
                droppedSpawnRequests += omitted;
                if ((Game.GameTime - lastSpawnGuardNoticeAt) > 3000)
                {
                    lastSpawnGuardNoticeAt = Game.GameTime;
                    QueueNotification("~y~GarriBex:~w~ " + Tr(
                        "spawn safety queue active; excessive requests were deferred/dropped.",
                        "proteção da fila de spawn ativa; excesso de pedidos foi descartado.",
                        "protección de cola de spawn activa; se descartó el exceso.",
                        "protection de file de spawn active ; l’excès a été ignoré."));
                }
            }
        }
        // Items are grouped into bursts that share a due time. Example: quantity 7, burst 3 and
        // rate 4/s give a 250 ms interval, so indices 0–2 are due now, 3–5 at +250 ms and 6 at
        // +500 ms.
        for (int i = 0; i < allowed; i++)
        {
            int burstOffset = i / burst;
            // Each item gets its own dictionary with the batch's entries, so later edits to one
            // item's parameters do not reach the others.
            pendingSpawns.Add(new PendingSpawn(kind, new Dictionary<string, object>(p), i, Game.GameTime + (burstOffset * interval)));
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts an unvisited index, which also means the newest
    /// items are tried first. Items not yet due cost no budget; every attempt, successful or not,
    /// costs one.
    /// </summary>
    private void ProcessPendingSpawns()
    {
        int budget = Clamp(spawnFrameBudget, 1, 100);
        for (int i = pendingSpawns.Count - 1; i >= 0 && budget > 0; i--)
        {
            PendingSpawn item = pendingSpawns[i];
            if (Game.GameTime < item.DueAt) continue;
            if (TrySpawnOne(item.Kind, item.Params, item.Index)) pendingSpawns.RemoveAt(i);
            else
            {
                // A false result means the model is still loading. The item is retried 90 ms later
                // and dropped after the tenth failed attempt.
                item.Attempts++;
                if (item.Attempts >= 10) pendingSpawns.RemoveAt(i);
                else item.DueAt = Game.GameTime + 90;
            }
            budget--;
        }
    }

    /// <summary>
    /// Returns false only while the model is not yet loaded. An invalid or missing model, a
    /// finished spawn and an exception all return true so the queue discards the item.
    /// </summary>
    private bool TrySpawnOne(string kind, Dictionary<string, object> p, int index)
    {
        string defaultModel = kind == "vehicle" ? "panto" : (kind == "animal" ? "a_c_mtlion" : (kind == "npc" ? "s_m_y_blackops_01" : (kind == "obstacle" ? "prop_mp_ramp_03" : "prop_barrel_02a")));
        string modelName = GetString(p, "model", defaultModel);
        Model model = new Model(modelName);

        if (!model.IsValid || !model.IsInCdImage) return true;
        // Request(0) does not wait, so the first calls for an uncached model usually return false
        // and rely on the queue's retries.
        model.Request(0);
        if (!model.IsLoaded) return false;

        try
        {
            string anchor = GetString(p, "spawnAnchor", "auto").ToLowerInvariant();
            // With "auto", NPCs spawn around the player, animals and obstacles in front of the
            // player, and vehicles and other props on the ramp course through ResolveRampSpawn.
            if (anchor == "auto") anchor = kind == "npc" ? "player" : ((kind == "animal" || kind == "obstacle") ? "front" : "script");
            Vector3 spawnPos = anchor == "script" ? ResolveRampSpawn(p, GetString(p, "zone", "random"), index)
                : PlayerRelativeSpawn(anchor, ClampF(GetFloat(p, "spawnDistanceMeters", 10f), 1f, 150f), ClampF(GetFloat(p, "spawnHeightMeters", (kind == "npc" || kind == "animal") ? 1.1f : (kind == "obstacle" ? 0.15f : 3f)), 0f, 35f), index);
            int dur = GetInt(p, "durationMs", 0);
            // A positive durationMs is clamped to 1 s–1 h. Zero or negative falls back to
            // liveEntityLifetimeMs.
            long lifetime = dur > 0 ? Clamp(dur, 1000, 3600000) : liveEntityLifetimeMs;

            string direction = GetString(p, "spawnDirection", spawnDefaultDirection).Trim().ToLowerInvariant();
            if (direction != "downhill" && direction != "uphill" && direction != "stationary" && direction != "random") direction = spawnDefaultDirection;
            bool randomDirection = direction == "random";
            // "random" picks one of the three real directions and also turns on the lateral and
            // vertical jitter branches below.
            if (randomDirection) direction = new[] { "downhill", "uphill", "stationary" }[random.Next(3)];
            float speed = Math.Max(0f, Math.Min(80f, GetFloat(p, "speed", spawnDefaultSpeed)));
            float speedVar = Math.Max(0f, Math.Min(80f, GetFloat(p, "spawnSpeedVariance", spawnSpeedVariance)));
            // Example: speed 10 with variance 4 gives a uniform 6–14, floored at 0, then
            // multiplied by DifficultySpeed().
            float effectiveSpeed = Math.Max(0f, (speed + ((float)(random.NextDouble() * 2.0 - 1.0) * speedVar))) * DifficultySpeed();
            // Downhill moves against the surface forward vector and uphill along it.
            Vector3 velocity = direction == "stationary" ? Vector3.Zero
                : SurfaceForwardVector() * (direction == "uphill" ? effectiveSpeed : -effectiveSpeed);
            float lateralVar = Math.Max(0f, Math.Min(40f, GetFloat(p, "spawnLateralVelocityVariance", spawnLateralVelocityVariance)));
            float verticalVar = Math.Max(0f, Math.Min(40f, GetFloat(p, "spawnVerticalVelocityVariance", spawnVerticalVelocityVariance)));
            if (randomDirection || lateralVar > 0f)
            {
                velocity += SurfaceRightVector() * ((float)(random.NextDouble() * 2.0 - 1.0) * lateralVar);
            }
            if (randomDirection || verticalVar > 0f)
            {
                velocity += new Vector3(0f, 0f, (float)(random.NextDouble() * 2.0 - 1.0) * verticalVar);
            }

            string orientation = GetString(p, "spawnOrientation", spawnOrientation).Trim().ToLowerInvariant();
            float yawOffset = GetFloat(p, "spawnYawDegrees", spawnYawDegrees);
            float pitchOffset = GetFloat(p, "spawnPitchDegrees", spawnPitchDegrees);
            float angleVar = Math.Max(0f, Math.Min(180f, GetFloat(p, "spawnAngleVarianceDegrees", spawnAngleVarianceDegrees)));
            float angleJitter = (float)(random.NextDouble() * 2.0 - 1.0) * angleVar;
            // The base heading follows the ramp and turns 180° for downhill. "player" copies the
            // player's heading, "fixed" ignores direction, "random" adds the full jitter, and any
            // other value keeps the direction heading with 35% of the jitter.
            float heading = NormalizeHeading(rampHeading + (direction == "downhill" ? 180f : 0f));
            if (orientation == "player") { try { heading = Game.Player.Character.Heading; } catch { } }
            else if (orientation == "fixed") heading = NormalizeHeading(rampHeading + yawOffset);
            else if (orientation == "random") heading = NormalizeHeading(rampHeading + yawOffset + angleJitter);
            else heading = NormalizeHeading(heading + yawOffset + (angleVar > 0f ? angleJitter * 0.35f : 0f));
            float useHeading = heading;
            // The negated ramp angle tilts the entity to lie along the slope, plus the pitch
            // offset and, in random mode, 45% of the jitter. It is applied as the first rotation
            // component, with the heading as the third.
            float useRoll = -rampAngleDegrees + pitchOffset + (orientation == "random" ? angleJitter * 0.45f : 0f);

            if (kind == "vehicle")
            {
                Vehicle v = World.CreateVehicle(model, spawnPos, useHeading);
                if (v != null)
                {
                    try { v.Rotation = new Vector3(useRoll, 0f, useHeading); } catch { }
                    v.Velocity = velocity; Track(v, "vehicle", lifetime, SpawnSourceLabel(p, index), SpawnSourceEvent(p)); ConfigureSpawnPresentation(v, p, false);
                }
            }
            else if (kind == "animal")
            {
                Ped ped = World.CreatePed(model, spawnPos, useHeading);
                if (ped != null)
                {
                    Track(ped, "animal", lifetime, SpawnSourceLabel(p, index), SpawnSourceEvent(p)); ConfigureSpawnPresentation(ped, p, false);
                    string behavior = GetString(p, "behavior", "aggressive");
                    // Aggressive animals attack the player and "flee" animals run from the player.
                    // Any other behavior value leaves the ped without a task.
                    if (behavior == "aggressive")
                    {
                        Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, Game.Player.Character.Handle, 0, 16);
                    }
                    else if (behavior == "flee")
                    {
                        Function.Call(Hash.TASK_SMART_FLEE_PED, ped.Handle, Game.Player.Character.Handle, 100.0f, -1, false, false);
                    }
                }
            }
            else if (kind == "npc")
            {
                Ped ped = World.CreatePed(model, spawnPos, useHeading);
                if (ped != null)
                {
                    // Health is clamped to 100–2000 (default 250) and applied to both max and
                    // current health. Armor is clamped to 0–100. The weapon name is uppercased
                    // before hashing so case does not change the hash.
                    int hp = Clamp(GetInt(p, "health", 250), 100, 2000);
                    ped.MaxHealth = hp; ped.Health = hp; ped.Armor = Clamp(GetInt(p, "armor", 50), 0, 100);
                    string wName = GetString(p, "weapon", "WEAPON_CARBINERIFLE").ToUpperInvariant();
                    int wHash = Game.GenerateHash(wName);
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, wHash, 9999, false, true);
                    ApplySafeWeaponComponents(ped, wName, wHash);
                    Function.Call(Hash.SET_PED_COMBAT_ABILITY, ped.Handle, 2);
                    Function.Call(Hash.SET_PED_COMBAT_RANGE, ped.Handle, 2);
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 46, true);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);

                    // Team 1 follows 2.5 m behind the player. Team 2 becomes a ramp runner heading
                    // for the last ramp row and is handed to UpdateRampRunnerBrains. Any other
                    // team attacks the player.
                    int team = Clamp(GetInt(p, "team", 0), 0, 2);
                    if (team == 1)
                    {
                        Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, ped.Handle, Game.Player.Character.Handle, 0f, -2.5f, 0f, 4.5f, -1, 1.5f, true);
                    }
                    else if (team == 2)
                    {
                        float runnerSpeed = Math.Max(1f, Math.Min(12f, GetFloat(p, "speed", 5.5f)));
                        Vector3 startPoint = RampSurfacePoint(Math.Max(1f, (rampSegments - 1) * SurfaceRowStep()), 2f);
                        Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, ped.Handle, startPoint.X, startPoint.Y, startPoint.Z, runnerSpeed, -1, rampHeading, 1.0f);
                        // The avoidance radius is clamped to 2–20 m and the runner speed to 1–12.
                        rampRunnerBrains.Add(new RampRunnerBrain(ped, runnerSpeed, Math.Max(2f, Math.Min(20f, GetFloat(p, "avoidanceRadius", 8f)))));
                    }
                    else
                    {
                        Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, Game.Player.Character.Handle, 0, 16);
                    }

                    Track(ped, "npc", lifetime, SpawnSourceLabel(p, index), SpawnSourceEvent(p)); ConfigureSpawnPresentation(ped, p, false);
                }
            }
            else
            {
                // Obstacles drop the direction-based heading, jitter and velocity so they sit
                // still and aligned with the ramp. obstacleStatic defaults to true.
                if (kind == "obstacle")
                {
                    useHeading = NormalizeHeading(rampHeading + yawOffset);
                    useRoll = -rampAngleDegrees + pitchOffset;
                    velocity = Vector3.Zero;
                }
                Prop prop = World.CreateProp(model, spawnPos, false, false);
                if (prop != null)
                {
                    try { prop.Rotation = new Vector3(useRoll, 0f, useHeading); } catch { }
                    // Obstacles are tracked under the "prop" kind, like other props.
                    prop.Velocity = velocity; Track(prop, "prop", lifetime, SpawnSourceLabel(p, index), SpawnSourceEvent(p));
                    ConfigureSpawnPresentation(prop, p, kind == "obstacle" && GetBool(p, "obstacleStatic", true));
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported as SPAWN_ERROR and still return true, so a failing item is not
            // retried.
            SendEvent("SPAWN_ERROR", SafeMessage(ex.Message));
            return true;
        }
        finally
        {
            // Runs on every path that reached the try block, releasing the model after each spawn
            // attempt.
            try { model.MarkAsNoLongerNeeded(); } catch { }
        }
    }

    /// <summary>
    /// Projects the player's offset from rampBase onto the forward axis and divides by the course
    /// length, (rampSegments - 1) * row step with a floor of 1. Example: 50 m along a 200 m course
    /// gives 25. If anything throws, the stored progress is returned.
    /// </summary>
    private float CurrentRampProgressPercent()
    {
        try
        {
            Vector3 local = Game.Player.Character.Position - rampBase;
            Vector3 axis = SurfaceForwardVector();
            float along = (local.X * axis.X) + (local.Y * axis.Y) + (local.Z * axis.Z);
            float totalLength = Math.Max(1f, (rampSegments - 1) * SurfaceRowStep());
            return Math.Max(0f, Math.Min(100f, (along / totalLength) * 100f));
        }
        catch { return progress; }
    }

    private Vector3 ResolveRampSpawn(Dictionary<string, object> p, string zone, int index)
    {
        float playerPercent = CurrentRampProgressPercent();
        // The ahead offset is clamped to -15..45 percent. "behind" forces it negative with a
        // magnitude of at least 3. Example: the player at 30% with ahead 10 aims at 40%, clamped
        // to 1–98%.
        float ahead = Math.Max(-15f, Math.Min(45f, GetFloat(p, "spawnAheadPercent", spawnAheadPercent)));
        if (zone == "behind") ahead = -Math.Max(3f, Math.Abs(ahead));
        // The backend can intentionally request a section either above or below
        // the player, provided it remains within the present course.
        float percent = Math.Max(1f, Math.Min(98f, playerPercent + ahead));
        float totalLength = Math.Max(1f, (rampSegments - 1) * SurfaceRowStep());
        float height = Math.Max(1f, Math.Min(35f, GetFloat(p, "spawnHeightMeters", spawnHeightMeters)));
        // When following the player, the player's own sideways offset on the ramp becomes the
        // starting lateral position.
        bool followPlayer = GetBool(p, "spawnFollowPlayer", spawnFollowPlayer);
        float playerLateral = GetFloat(p, "spawnLateralOffsetMeters", 0f);
        float lateralSpread = Math.Max(0f, Math.Min(30f, spawnLateralSpreadMeters));
        if (followPlayer)
        {
            try
            {
                Vector3 playerLocal = Game.Player.Character.Position - rampBase;
                Vector3 right = SurfaceRightVector();
                playerLateral += (playerLocal.X * right.X) + (playerLocal.Y * right.Y) + (playerLocal.Z * right.Z);
            }
            catch { }
        }
        float jitter = Math.Max(0f, Math.Min(30f, GetFloat(p, "spawnLateralJitterMeters", spawnLateralJitterMeters)));
        float longitudinalJitter = Math.Max(0f, Math.Min(30f, GetFloat(p, "spawnLongitudinalJitterMeters", spawnLongitudinalJitterMeters)));
        playerLateral += (float)(random.NextDouble() * 2.0 - 1.0) * jitter;
        // Keep a deterministic five-column spread so batches do not overlap.
        float indexOffset = (index % 5 - 2) * lateralSpread;
        // Three-position obstacles align with the attack halves of the road:
        // left section, centre columns, and right section.
        float attackOffset = Math.Max(1f, FloorHalfCenterSpan() * 0.72f);
        // Left and right zones shift by 72% of the half span. Air raises the height by at least 5
        // m using the default spawnHeightMeters, not the request's. Random adds a spread up to
        // min(attackOffset, 1.5 × spread). The column offset from index % 5 − 2 then adds −2..2
        // spreads, so index 7 lands in the centre column.
        if (zone == "attack-left" || zone == "left") playerLateral -= attackOffset;
        else if (zone == "attack-right" || zone == "right") playerLateral += attackOffset;
        else if (zone == "attack-air" || zone == "air") height += Math.Max(5f, spawnHeightMeters * 0.75f);
        else if (zone == "random") playerLateral += (float)(random.NextDouble() * 2.0 - 1.0) * Math.Min(attackOffset, lateralSpread * 1.5f);
        playerLateral += indexOffset;
        // Keeps the lateral position within ±92% of the half span (at least 1 m), whatever jitter
        // or offsets preceded it.
        playerLateral = Math.Max(-Math.Max(1f, FloorHalfCenterSpan() * 0.92f), Math.Min(Math.Max(1f, FloorHalfCenterSpan() * 0.92f), playerLateral));
        float longitudinal = (float)(random.NextDouble() * 2.0 - 1.0) * longitudinalJitter;
        int burstSize = Clamp(GetInt(p, "spawnBurstSize", spawnBurstSize), 1, 100);
        // Raises each item 0.12 m per position in a cycle of min(burst, 12). Example: burst 5,
        // index 3 gives 0.36 m, and index 5 returns to 0.
        float stagger = ((index % Math.Min(burstSize, 12)) * 0.12f);
        // The along-course distance is clamped to the course, so longitudinal jitter cannot push
        // the spawn past either end.
        Vector3 onSurface = RampSurfacePoint(Math.Max(0f, Math.Min(totalLength, totalLength * (percent / 100f) + longitudinal)), 0f);
        return SurfaceOffset(onSurface, playerLateral, 0f, height + stagger);
    }

    private void SpawnProjectile(string action, Dictionary<string, object> p)
    {
        QueueDirectedProjectiles(action, p);
    }

    /// <summary>
    /// Throttled to one update per 350 ms, and drops runners that no longer exist or are dead. Each
    /// tracked vehicle within the avoidance radius pushes the target lane 2.4 m toward the side
    /// away from it. The push starts from the stored lane, so pushes accumulate across updates
    /// until the lane clamp.
    /// </summary>
    private void UpdateRampRunnerBrains()
    {
        if ((Game.GameTime - lastRampRunnerUpdateAt) < 350) return;
        lastRampRunnerUpdateAt = Game.GameTime;
        float totalLength = Math.Max(1f, (rampSegments - 1) * SurfaceRowStep());
        Vector3 axis = SurfaceForwardVector();
        Vector3 right = SurfaceRightVector();
        for (int i = rampRunnerBrains.Count - 1; i >= 0; i--)
        {
            RampRunnerBrain brain = rampRunnerBrains[i];
            Ped ped = brain == null ? null : brain.Ped;
            if (!Exists(ped) || Function.Call<bool>(Hash.IS_ENTITY_DEAD, ped.Handle, false))
            {
                rampRunnerBrains.RemoveAt(i);
                continue;
            }
            Vector3 localPos = ped.Position - rampBase;
            float along = (localPos.X * axis.X) + (localPos.Y * axis.Y) + (localPos.Z * axis.Z);
            float movedDistance = (ped.Position - brain.LastPosition).Length();
            // A runner counts as stuck when it moved under 0.55 m since the last update. Three
            // stuck updates in a row mirror its lane, or send it to ±3.2 m when it is near the
            // centre.
            brain.StuckTicks = movedDistance < 0.55f ? brain.StuckTicks + 1 : 0;
            brain.LastPosition = ped.Position;
            float targetLane = brain.Lane;
            for (int j = 0; j < tracked.Count; j++)
            {
                TrackedEntity obstacle = tracked[j];
                if (obstacle == null || obstacle.Kind != "vehicle" || !Exists(obstacle.Entity)) continue;
                Vector3 delta = obstacle.Entity.Position - ped.Position;
                if (delta.Length() > brain.AvoidanceRadius) continue;
                Vector3 side = right;
                float sideScore = ((delta.X * side.X) + (delta.Y * side.Y) + (delta.Z * side.Z));
                targetLane += sideScore >= 0f ? -2.4f : 2.4f;
            }
            if (brain.StuckTicks >= 3)
            {
                targetLane = Math.Abs(targetLane) < 0.5f ? (random.Next(2) == 0 ? -3.2f : 3.2f) : -targetLane;
                try { Function.Call((Hash)0x0AE4086104E067B1, ped.Handle, true); } catch { }
                brain.StuckTicks = 0;
            }
            // Lanes are limited to 72% of the half span, at least 1.5 m. The goal sits max(15,
            // speed × 4) ahead, so speed 5.5 aims 22 m ahead, clamped to 2 m and the course end.
            float laneLimit = Math.Max(1.5f, FloorHalfCenterSpan() * 0.72f);
            brain.Lane = Math.Max(-laneLimit, Math.Min(laneLimit, targetLane));
            float goal = Math.Min(totalLength, Math.Max(2f, along + Math.Max(15f, brain.Speed * 4f)));
            Vector3 target = TrackSurfaceOffset(goal, brain.Lane, 1.1f);
            // If the AI falls through a sparse section of missing track geometry,
            // recover it onto the course so fun spawns do not become off-map or
            // physically inconsistent.
            if (ped.Position.Z < RampSurfacePoint(Math.Max(0f, Math.Min(totalLength, along)), 0f).Z - 3f)
            {
                // Triggered when the ped is over 3 m below the surface at its position. It is
                // moved 4 m back along the course at its lane, 1.4 m up.
                ped.Position = TrackSurfaceOffset(Math.Max(1f, along - 4f), brain.Lane, 1.4f);
                brain.StuckTicks = 0;
            }
            // The task is reissued on each 350 ms update with a 1400 ms timeout, so a runner keeps
            // moving between updates.
            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, ped.Handle, target.X, target.Y, target.Z, brain.Speed, 1400, rampHeading, 1.0f);
        }
    }

    /// <summary>
    /// Moves every recorded segment that still exists back to the position saved when the wave
    /// began, then clears the wave state. RampWavePulse relies on this so a new wave never records
    /// already displaced props.
    /// </summary>
    private void StopRampWave()
    {
        foreach (RampSectionNode node in activeWaveNodes)
        {
            if (!Exists(node.Prop)) continue;
            try { node.Prop.Position = node.Base; } catch { }
        }
        activeWaveNodes.Clear();
        waveUntil = 0;
        wavePersistent = false;
    }

    private void RampWavePulse(Dictionary<string, object> p)
    {
        // The previous wave is stopped before the rampBuilding check, so a pulse during building
        // still cancels the running wave.
        StopRampWave();
        if (rampBuilding) return;
        // centerPercent takes effect only with centerMode "fixed"; otherwise the next line
        // replaces it with the player's progress. Percent is converted with rampLengthMeters, not
        // the segment-based length.
        waveCenter = Math.Max(0f, Math.Min(100f, GetFloat(p, "centerPercent", CurrentRampProgressPercent()))) / 100f * rampLengthMeters;
        if (GetString(p, "centerMode", "player") != "fixed") waveCenter = CurrentRampProgressPercent() / 100f * rampLengthMeters;
        waveHalfWidth = ClampF(GetFloat(p, "widthMeters", 220f) / 2f, 10f, 150f);
        waveShape = GetString(p, "waveShape", "sine");
        waveDirection = GetString(p, "waveDirection", "downhill");
        wavePlacement = GetString(p, "placement", "full");
        // Amplitude is capped at 0.18 / frequency. Example: waveCount 2 gives frequency 0.11, so
        // the default 2.4 m is cut to about 1.64 m. Duration is clamped to 0.5–120 s.
        waveFrequency = Clamp(GetInt(p, "waveCount", 2), 1, 12) * 0.055f;
        waveAmplitude = Math.Min(Math.Max(0f, Math.Min(8f, GetFloat(p, "amplitude", 2.4f))), 0.18f / waveFrequency);
        waveSpeed = Math.Max(0.1f, Math.Min(8f, GetFloat(p, "speed", 1.2f)));
        waveStartedAt = Game.GameTime;
        waveUntil = Game.GameTime + Clamp(GetInt(p, "durationMs", 8000), 500, 120000);
        wavePersistent = GetBool(p, "persistent", false);
        waveFromPreset = GetBool(p, "preset", false);
        Vector3 axis = SurfaceForwardVector(), right = SurfaceRightVector();
        // Records segments within the half width of the centre along the course whose sideways
        // offset matches the placement. Each one is saved with its current position so
        // StopRampWave can restore it.
        foreach (Prop segment in rampProps)
        {
            if (!Exists(segment)) continue;
            Vector3 local = segment.Position - rampBase;
            float along = (local.X * axis.X) + (local.Y * axis.Y) + (local.Z * axis.Z);
            float across = (local.X * right.X) + (local.Y * right.Y) + (local.Z * right.Z);
            if (Math.Abs(along - waveCenter) <= waveHalfWidth && PlacementMatches(wavePlacement, across))
                activeWaveNodes.Add(new RampSectionNode(segment, segment.Position, along, across));
        }
        // A window covering more than 900 segments cancels the wave entirely and restores the
        // recorded props.
        if (activeWaveNodes.Count > 900) StopRampWave();
    }

}
