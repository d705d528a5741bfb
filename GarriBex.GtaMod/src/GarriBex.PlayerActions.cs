/*
 * Carries out the player, vehicle and ramp actions of the script. Most actions read a parameter
 * dictionary through GetInt, GetFloat or GetString with defaults, clamp the values, apply a native
 * call, and then register a TimedEffect that undoes the change at Game.GameTime plus the duration.
 * Persistent toggles such as godMode, noRagdoll, the run multiplier and vehicle god mode are
 * re-applied periodically by ApplyPersistentGameplay and reset by RestorePersistentGameplay. Ramp
 * waves animate props stored in activeWaveNodes, and section toggles record hide deadlines per
 * prop handle in hiddenSectionExpiry. Model swaps and the custom skin list share the
 * selectedCustomSkinIndex and the customSkinRestore fields.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Globalization;

public partial class GarriBex : Script
{
    /// <summary>
    /// Runs in three stages each time it is called: it stops a wave that should end, animates the
    /// active wave nodes, and then may start a new preset wave once the dynamic interval has
    /// passed.
    /// </summary>
    private void UpdateDynamicWavePreset()
    {
        // A wave is stopped while the ramp is being built, when it came from a preset and dynamic
        // waves are now off, or when a non-persistent wave has reached waveUntil.
        if (rampBuilding || (waveFromPreset && !dynamicWaveEnabled) || (!wavePersistent && Game.GameTime >= waveUntil))
        {
            if (activeWaveNodes.Count > 0) StopRampWave();
        }
        // Limits animation to at most one update per 50 ms of game time.
        if (activeWaveNodes.Count > 0 && Game.GameTime - waveLastTick >= 50)
        {
            waveLastTick = Game.GameTime;
            float elapsedSeconds = (Game.GameTime - waveStartedAt) / 1000f;
            // Fades in over the first 350 ms and, for non-persistent waves, fades out over the
            // last 350 ms. For example, 100 ms after the start gives 100/350 ≈ 0.29, and 175 ms
            // before waveUntil gives 0.5. A persistent wave uses 1 on the fade-out side.
            float fade = Math.Min(1f, Math.Min((Game.GameTime - waveStartedAt) / 350f, wavePersistent ? 1f : (waveUntil - Game.GameTime) / 350f));
            Vector3 up = SurfaceUpVector();
            foreach (RampSectionNode node in activeWaveNodes)
            {
                if (!Exists(node.Prop)) continue;
                // Triangular falloff: the weight is 1 at waveCenter and reaches 0 at waveHalfWidth
                // away. With a half width of 20, a node 10 m from the centre gets 0.5.
                float weight = Math.Max(0f, 1f - Math.Abs(node.Along - waveCenter) / waveHalfWidth);
                // The spatial term spreads the sine along the ramp and the time term moves it.
                // "uphill" flips the sign of the time term, which reverses the direction of
                // travel.
                double phase = (node.Along - waveCenter) * waveFrequency + (elapsedSeconds * waveSpeed * 3.2f) * (waveDirection == "uphill" ? -1 : 1);
                double shapedSine = Math.Sin(phase);
                // "pulse" squares the sine, so the result is never negative and props only rise.
                // "triangle" uses asin to turn it into a linear zigzag between -1 and 1. "ripple"
                // adds a second harmonic, and its magnitude stays within 0.85.
                if (waveShape == "pulse") shapedSine *= shapedSine;
                else if (waveShape == "triangle") shapedSine = (2d / Math.PI) * Math.Asin(shapedSine);
                else if (waveShape == "ripple") shapedSine = 0.70d * shapedSine + 0.15d * Math.Sin(phase * 2d);
                float offset = (float)shapedSine * waveAmplitude * weight * Math.Max(0f, fade);
                // The offset is applied to node.Base, the position captured when the node was
                // made, so displacements do not build up from tick to tick. Failures on a single
                // prop are ignored.
                try { node.Prop.Position = node.Base + (up * offset); } catch { }
            }
        }
        // A preset wave is only started when no persistent wave is set, dynamic waves are enabled,
        // the player is entitled, the state is RUNNING, the ramp is not being built and
        // dynamicWaveIntervalMs has passed.
        if (wavePersistent || !dynamicWaveEnabled || !gameplayEntitled || state != "RUNNING" || rampBuilding || Game.GameTime - lastDynamicWaveAt < dynamicWaveIntervalMs) return;
        lastDynamicWaveAt = Game.GameTime;
        Dictionary<string, object> wave = new Dictionary<string, object>();
        // Places the wave 8 percentage points ahead of current progress, for example 40% becomes
        // 48%.
        wave["centerPercent"] = CurrentRampProgressPercent() + 8f;
        wave["centerMode"] = "fixed";
        wave["amplitude"] = dynamicWaveAmplitudeMeters;
        wave["speed"] = dynamicWaveSpeed;
        wave["waveCount"] = dynamicWaveCount;
        // Sets the duration to the interval minus 250 ms, capped at 8000 and raised to at least
        // 1200. An interval of 5000 gives 4750, 1000 gives 1200 and 20000 gives 8000.
        wave["durationMs"] = Math.Max(1200, Math.Min(dynamicWaveIntervalMs - 250, 8000));
        wave["preset"] = true;
        RampWavePulse(wave);
    }

    /// <summary>
    /// Classifies a lateral offset against a lane band equal to 32% of FloorHalfCenterSpan, with a
    /// minimum of 1 m. With a span of 10 the band is 3.2, so -4 counts as "left". Any placement
    /// other than left, right or center, such as "full", matches every offset.
    /// </summary>
    private bool PlacementMatches(string placement, float lateral)
    {
        float laneBand = Math.Max(1f, FloorHalfCenterSpan() * 0.32f);
        if (placement == "left") return lateral < -laneBand;
        if (placement == "right") return lateral > laneBand;
        return placement != "center" || Math.Abs(lateral) <= laneBand;
    }

    /// <summary>
    /// Hides ramp props around a point along the ramp by turning off their collision and setting
    /// their alpha to 0. A timed effect restores them after the duration.
    /// </summary>
    private void ToggleRampSection(string action, Dictionary<string, object> p)
    {
        // Converts centerPercent, clamped to 0..100 and defaulting to current progress, into
        // metres along the ramp.
        float along = Math.Max(0f, Math.Min(100f, GetFloat(p, "centerPercent", CurrentRampProgressPercent()))) / 100f * rampLengthMeters;
        // Gap toggles default to a 5 m radius and other sections to 12 m; both are clamped to
        // 1.5..100.
        float radius = Math.Max(1.5f, Math.Min(100f, GetFloat(p, "radius", action == "ramp.gap.toggle" ? 5f : 12f)));
        int duration = Clamp(GetInt(p, "durationMs", 8000), 500, 120000);
        string placement = GetString(p, "placement", action == "ramp.gap.toggle" ? "full" : "center").ToLowerInvariant();
        Vector3 forward = SurfaceForwardVector();
        Vector3 right = SurfaceRightVector();
        // Any centerMode other than "fixed" ignores centerPercent and measures from the player
        // instead: current progress plus spawnDistanceMeters (1..150), capped at the ramp length.
        // With a 500 m ramp at 20% this gives 100 + 10 = 110 m.
        if (GetString(p, "centerMode", "player") != "fixed")
            along = Math.Min(rampLengthMeters, (CurrentRampProgressPercent() / 100f) * rampLengthMeters + ClampF(GetFloat(p, "spawnDistanceMeters", 10f), 1f, 150f));
        List<RampSectionNode> nodes = new List<RampSectionNode>();
        // Stops scanning once 520 nodes have been collected.
        for (int index = 0; index < rampProps.Count && nodes.Count < 520; index++)
        {
            Prop item = rampProps[index];
            if (!Exists(item)) continue;
            Vector3 offset = item.Position - rampBase;
            // propAlong is the prop's distance along the ramp and lateral its sideways offset, both
            // dot products of its offset from rampBase.
            float propAlong = offset.X * forward.X + offset.Y * forward.Y + offset.Z * forward.Z;
            float lateral = offset.X * right.X + offset.Y * right.Y + offset.Z * right.Z;
            // Keeps a prop only if it lies within radius of the target along the ramp and its
            // lateral offset fits the requested placement.
            if (Math.Abs(propAlong - along) > radius || !PlacementMatches(placement, lateral)) continue;
            nodes.Add(new RampSectionNode(item, item.Position, propAlong, lateral));
            int existingExpiry;
            // TryGetValue leaves 0 when the handle is absent. Storing the later of the old and new
            // deadlines means overlapping toggles extend the hiding instead of shortening it.
            hiddenSectionExpiry.TryGetValue(item.Handle, out existingExpiry);
            hiddenSectionExpiry[item.Handle] = Math.Max(existingExpiry, Game.GameTime + duration);
            try
            {
                Function.Call(Hash.SET_ENTITY_COLLISION, item.Handle, false, false);
                Function.Call(Hash.SET_ENTITY_ALPHA, item.Handle, 0, false);
            }
            catch { }
        }
        // On expiry, a prop is restored only if its recorded deadline has passed or it has no
        // entry. Props still covered by a later, longer toggle stay hidden until that toggle
        // expires.
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            for (int restoreIndex = 0; restoreIndex < nodes.Count; restoreIndex++) { Prop restored = nodes[restoreIndex].Prop; if (Exists(restored)) { int expiry; if (!hiddenSectionExpiry.TryGetValue(restored.Handle, out expiry) || Game.GameTime >= expiry) { hiddenSectionExpiry.Remove(restored.Handle); try { Function.Call(Hash.RESET_ENTITY_ALPHA, restored.Handle); Function.Call(Hash.SET_ENTITY_COLLISION, restored.Handle, true, true); } catch { } } } }
        }));
    }

    /// <summary>
    /// Moves the player back by a percentage of the track and resets progress, the checkpoint and
    /// the state to match.
    /// </summary>
    private void RollbackProgress(Dictionary<string, object> p)
    {
        // The rollback amount is clamped to 1..100 and defaults to 15; the target is never below
        // 0.
        float percent = Math.Max(1f, Math.Min(100f, GetFloat(p, "percent", 15f)));
        float target = Math.Max(0f, CurrentRampProgressPercent() - percent);
        // Maps the target percent to a distance along the surface of (rampSegments - 1) × row
        // step, with a minimum of 1. With 101 segments and a 2 m step the length is 200 m, so a
        // 30% target gives 60 m.
        float from = Math.Max(1f, (rampSegments - 1) * SurfaceRowStep()) * target / 100f;
        // Steps back one row at a time while the point lies over a vehicle track gap, stopping at
        // 0, so the player is not placed above a gap.
        for (; from > 0f && IsVehicleTrackGap(from, SurfaceRowStep() * 0.6f); from = Math.Max(0f, from - SurfaceRowStep())) { }
        TeleportPlayer(RampSurfacePoint(from, 3f));
        progress = target;
        // The checkpoint index is the tens digit of the target, clamped to 0..10; 37.5 gives 3.
        lastCheckpoint = Math.Max(0, Math.Min(10, (int)Math.Floor(target / 10f)));
        // The state is forced to RUNNING whatever it was before the rollback.
        state = "RUNNING";
        PrepareKothPlayer();
        SendEvent("PROGRESS_ROLLBACK", "Player voltou " + percent.ToString("0", CultureInfo.InvariantCulture) + "% da pista");
    }

    private void Ragdoll(Dictionary<string, object> p)
    {
        // Does nothing while the persistent noRagdoll toggle is on.
        if (noRagdoll) return;
        int duration = Clamp(GetInt(p, "durationMs", 1500), 250, 10000);
        Ped ped = Game.Player.Character;
        // The clamped duration is passed as both ragdoll time arguments.
        Function.Call(Hash.SET_PED_TO_RAGDOLL, ped.Handle, duration, duration, 0, false, false, false);
    }

    private void LaunchPlayer(Dictionary<string, object> p)
    {
        // Pushes the vehicle when the player is in one, otherwise the ped.
        Entity target = Game.Player.Character.CurrentVehicle;
        if (target == null) target = Game.Player.Character;
        string launchDirection = GetString(p, "direction", "above");
        // "front" and "back" follow the surface forward vector and "left" and "right" follow the
        // surface right vector. Any other value, including the default "above", pushes straight up
        // along world Z.
        Vector3 push = launchDirection == "front" ? SurfaceForwardVector() : launchDirection == "back" ? -SurfaceForwardVector() : launchDirection == "left" ? -SurfaceRightVector() : launchDirection == "right" ? SurfaceRightVector() : new Vector3(0f, 0f, 1f);
        // Reads "force", falling back to "z" and then to 18, clamps it to 0..80 and adds the
        // result to the existing velocity rather than replacing it.
        target.Velocity += push * ClampF(GetFloat(p, "force", GetFloat(p, "z", 18f)), 0f, 80f);
        QueuePuff(target.Position, GetString(p, "effectStyle", MODE_NONE), GetFloat(p, "effectScale", 1f), "smoke");
    }

    private void Heal(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        // The amount is clamped to 1..200 and health never goes above MaxHealth.
        ped.Health = Math.Min(ped.MaxHealth, ped.Health + Clamp(GetInt(p, "amount", 50), 1, 200));
    }

    private void Armor(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        // The amount is clamped to 1..100 and armour is capped at 100.
        ped.Armor = Math.Min(100, ped.Armor + Clamp(GetInt(p, "amount", 50), 1, 100));
    }

    private void DamagePlayer(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        int amount = Clamp(GetInt(p, "amount", 25), 1, 199);
        // Health never drops below 1, so this action alone cannot kill the player.
        ped.Health = Math.Max(1, ped.Health - amount);
    }

    private void FirePlayer(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        int duration = Clamp(GetInt(p, "durationMs", 6000), 500, 30000);
        Function.Call(Hash.START_ENTITY_FIRE, ped.Handle);
        // The player ped is looked up again at expiry rather than captured, so the call targets
        // the current ped even if the character was replaced in the meantime.
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            try { Function.Call(Hash.STOP_ENTITY_FIRE, Game.Player.Character.Handle); } catch { }
        }));
    }

    private void FreezePlayer(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        int duration = Clamp(GetInt(p, "durationMs", 6000), 250, 30000);
        Function.Call(Hash.FREEZE_ENTITY_POSITION, ped.Handle, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            try { Function.Call(Hash.FREEZE_ENTITY_POSITION, Game.Player.Character.Handle, false); } catch { }
        }));
    }

    private void InvisiblePlayer(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        int duration = Clamp(GetInt(p, "durationMs", 6000), 250, 30000);
        Function.Call(Hash.SET_ENTITY_VISIBLE, ped.Handle, false, false);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            try { Function.Call(Hash.SET_ENTITY_VISIBLE, Game.Player.Character.Handle, true, false); } catch { }
        }));
    }

    private void LowGravityPlayer(Dictionary<string, object> p)
    {
        Ped ped = Game.Player.Character;
        int duration = Clamp(GetInt(p, "durationMs", 6000), 500, 30000);
        Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, ped.Handle, false);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            try { Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, Game.Player.Character.Handle, true); } catch { }
        }));
    }

    private void PlayerSpeed(Dictionary<string, object> p)
    {
        // Only stores the temporary multiplier (0.2..1.49) and its deadline; ApplyRunSpeed
        // combines them with the persistent multiplier.
        temporaryRunMultiplier = Math.Max(0.2f, Math.Min(1.49f, GetFloat(p, "multiplier", 1.35f)));
        temporaryRunUntil = Game.GameTime + Clamp(GetInt(p, "durationMs", 8000), 500, 60000);
        ApplyRunSpeed();
    }

    private void SuperJump(Dictionary<string, object> p)
    {
        int duration = Clamp(GetInt(p, "durationMs", 8000), 500, 60000);
        bool jumping = false;
        // The second delegate holds the repeated work. SET_SUPER_JUMP_THIS_FRAME only covers the
        // frame it is called in, so there is nothing to undo and the expiry delegate is empty.
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate() { }, delegate()
        {
            try
            {
                Function.Call(Hash.SET_SUPER_JUMP_THIS_FRAME, Game.Player.Handle);
                Ped ped = Game.Player.Character;
                bool airborne = Function.Call<bool>(Hash.IS_PED_JUMPING, ped.Handle);
                // The captured jumping flag detects the change from not jumping to jumping, so one
                // sparks puff is emitted per jump rather than every frame in the air.
                if (airborne && !jumping) QueuePuff(ped.Position - new Vector3(0f, 0f, 0.8f), GetString(p, "effectStyle", "auto"), GetFloat(p, "effectScale", 1f), "sparks");
                jumping = airborne;
            }
            catch { }
        }));
    }

    private void PlayerInvincible(Dictionary<string, object> p)
    {
        int duration = Clamp(GetInt(p, "durationMs", 8000), 500, 60000);
        Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            // On expiry, invincibility is set back to godMode rather than false, so persistent god
            // mode survives.
            try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, godMode); } catch { }
        }));
    }

    private void NoRagdollPlayer(Dictionary<string, object> p)
    {
        int duration = Clamp(GetInt(p, "durationMs", 8000), 500, 60000);
        Ped ped = Game.Player.Character;
        Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped.Handle, false);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            // Restores ragdoll to !noRagdoll, so the persistent no-ragdoll setting is kept.
            try { Function.Call(Hash.SET_PED_CAN_RAGDOLL, Game.Player.Character.Handle, !noRagdoll); } catch { }
        }));
    }

    private void GiveParachute()
    {
        try
        {
            Ped ped = Game.Player.Character;
            // The weapon hash is derived from its name; any failure in giving the parachute is
            // ignored.
            uint parachuteHash = (uint)Game.GenerateHash("GADGET_PARACHUTE");
            Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, parachuteHash, 1, false, false);
        }
        catch { }
    }

    /// <summary>
    /// The effective multiplier is the persistent runSpeedMultiplier times the temporary one,
    /// clamped to 0.2..1.49. For example, 1.2 × 1.35 = 1.62, which becomes 1.49.
    /// </summary>
    private void ApplyRunSpeed()
    {
        float temporary = Game.GameTime < temporaryRunUntil ? temporaryRunMultiplier : 1f;
        // Once the deadline passes, the stored temporary multiplier is reset to 1.
        if (Game.GameTime >= temporaryRunUntil) temporaryRunMultiplier = 1f;
        float effective = Math.Max(0.2f, Math.Min(1.49f, runSpeedMultiplier * temporary));
        try { Function.Call(Hash.SET_RUN_SPRINT_MULTIPLIER_FOR_PLAYER, Game.Player.Handle, effective); } catch { }
    }

    private void ApplyPersistentGameplay()
    {
        // Super jump lasts only one frame, so it is re-applied on every call before the throttle.
        try { if (permanentSuperJump) Function.Call(Hash.SET_SUPER_JUMP_THIS_FRAME, Game.Player.Handle); } catch { }
        // The remaining toggles are re-applied only when STUDIO_LEASE_GRACE_SECONDS of game time
        // has passed since lastPersistentGameplayAt.
        if (Game.GameTime - lastPersistentGameplayAt < STUDIO_LEASE_GRACE_SECONDS) return;
        lastPersistentGameplayAt = Game.GameTime;
        // These calls only switch features on; switching them off is left to
        // RestorePersistentGameplay.
        if (godMode) try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true); } catch { }
        if (noRagdoll) try { Function.Call(Hash.SET_PED_CAN_RAGDOLL, Game.Player.Character.Handle, false); } catch { }
        ApplyRunSpeed();
        if (vehicleGodMode)
        {
            try
            {
                Vehicle current = Game.Player.Character.CurrentVehicle;
                if (current != null) Function.Call(Hash.SET_ENTITY_INVINCIBLE, current.Handle, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Resets every persistent feature to the game default without checking the toggles. Each call
    /// has its own try, so one failure does not skip the rest.
    /// </summary>
    private void RestorePersistentGameplay()
    {
        try { Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false); } catch { }
        try { Function.Call(Hash.SET_PED_CAN_RAGDOLL, Game.Player.Character.Handle, true); } catch { }
        try { Function.Call(Hash.SET_RUN_SPRINT_MULTIPLIER_FOR_PLAYER, Game.Player.Handle, 1f); } catch { }
        try
        {
            Vehicle current = Game.Player.Character.CurrentVehicle;
            if (current != null) Function.Call(Hash.SET_ENTITY_INVINCIBLE, current.Handle, false);
        }
        catch { }
    }

    /// <summary>
    /// Swaps the player model and returns false if the name is empty, the model does not load
    /// within 12000 ms, or the game rejects it. A duration of 0 keeps the model with no timed
    /// restore.
    /// </summary>
    private bool SetPlayerModel(Dictionary<string, object> p)
    {
        string modelName = GetString(p, "model", "");
        if (modelName.Length == 0) return false;
        int duration = Clamp(GetInt(p, "durationMs", 12000), 0, 120000);
        Ped ped = Game.Player.Character;
        int previousHash = ped.Model.Hash;
        // Position and heading are captured before ChangeModel so they can be put back on the new
        // ped afterwards.
        Vector3 position = ped.Position;
        float heading = ped.Heading;
        Model model = new Model(modelName);
        model.Request(12000);
        if (!model.IsLoaded)
        {
            QueueNotification("~r~GarriBex:~w~ " + Tr("model is not installed/registered in GTA or could not be loaded: ", "o modelo não está instalado/registrado no GTA ou não pôde ser carregado: ", "el modelo no está instalado/registrado en GTA o no pudo cargarse: ", "le modèle n’est pas installé/enregistré dans GTA ou n’a pas pu être chargé : ") + modelName);
            return false;
        }
        Game.Player.ChangeModel(model);
        model.MarkAsNoLongerNeeded();
        // The change is confirmed by comparing the new ped's model hash; a mismatch or an
        // exception returns false.
        try { if (Game.Player.Character == null || Game.Player.Character.Model.Hash != model.Hash) { QueueNotification("~r~GarriBex:~w~ " + Tr("GTA rejected the custom player model: ", "o GTA rejeitou o modelo personalizado do player: ", "GTA rechazó el modelo personalizado del jugador: ", "GTA a refusé le modèle joueur personnalisé : ") + modelName); return false; } } catch { return false; }
        try { Game.Player.Character.Position = position; Game.Player.Character.Heading = heading; } catch { }
        // The timed effect restores the model hash captured before the swap.
        if (duration > 0) AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate() { try { RestorePlayerModel(previousHash); } catch { } }));
        return true;
    }
    /// <summary>
    /// Returns quietly when the model does not load within 8000 ms, leaving the current model in
    /// place.
    /// </summary>
    private void RestorePlayerModel(int modelHash)
    {
        Ped ped = Game.Player.Character;
        Vector3 position = ped.Position;
        float heading = ped.Heading;
        Model model = new Model(modelHash);
        model.Request(8000);
        if (!model.IsLoaded) return;
        Game.Player.ChangeModel(model);
        model.MarkAsNoLongerNeeded();
        Game.Player.Character.Position = position;
        Game.Player.Character.Heading = heading;
    }

    private void LoadCustomSkinsFromConfig()
    {
        customSkins.Clear();
        // SkinCount is clamped to 0..LiveMessageQueueLimit. Entries are read from the
        // Skin{index}Name and Skin{index}Model keys.
        int count = Clamp(I("SkinCount", 0), 0, LiveMessageQueueLimit);
        for (int index = 0; index < count; index++)
        {
            string name = S("Skin" + index.ToString() + "Name", "").Trim();
            string model = S("Skin" + index.ToString() + "Model", "").Trim();
            // Entries without a model are skipped; an empty name falls back to the model string.
            if (model.Length == 0) continue;
            customSkins.Add(new CustomSkinRuntime(name.Length == 0 ? model : name, model));
        }
        // Keeps the selected index in range, or 0 when the list is empty.
        selectedCustomSkinIndex = customSkins.Count == 0 ? 0 : Clamp(selectedCustomSkinIndex, 0, customSkins.Count - 1);
    }

    private void ApplySkinRegistry(Dictionary<string, object> p)
    {
        int count = Clamp(GetInt(p, "count", 0), 0, LiveMessageQueueLimit);
        // Throws before the list is cleared, so a refused registry leaves the current skins
        // unchanged. A count of 0 clears the list even without entitlement.
        if (!premiumSkinsEntitled && count > 0) throw new Exception("GarriBex Skins exige Premium/Plus ativo na conta.");
        customSkins.Clear();
        for (int index = 0; index < count; index++)
        {
            string name = GetString(p, "skin" + index.ToString() + "Name", "").Trim();
            string model = GetString(p, "skin" + index.ToString() + "Model", "").Trim();
            if (model.Length == 0) continue;
            customSkins.Add(new CustomSkinRuntime(name.Length == 0 ? model : name, model));
        }
        selectedCustomSkinIndex = customSkins.Count == 0 ? 0 : Clamp(selectedCustomSkinIndex, 0, customSkins.Count - 1);
        // The new list is saved under the "skins-registry" reason after the selection index has
        // been clamped.
        RequestRuntimeSave("skins-registry");
        QueueNotification("~g~GarriBex:~w~ " + customSkins.Count.ToString() + " " + Tr("custom skin(s) synchronized.", "skin(s) personalizada(s) sincronizada(s).", "skin(s) personalizada(s) sincronizada(s).", "skin(s) personnalisée(s) synchronisée(s)."));
    }

    private CustomSkinRuntime CurrentCustomSkin()
    {
        // Returns null for an empty list and clamps the stored index before using it.
        return customSkins.Count == 0 ? null : customSkins[Clamp(selectedCustomSkinIndex, 0, customSkins.Count - 1)];
    }

    private void ApplySelectedCustomSkin()
    {
        if (!premiumSkinsEntitled) { QueueNotification("~y~Premium/Plus:~w~ " + Tr("custom skins are locked for this account.", "skins personalizadas estão bloqueadas para esta conta.", "las skins personalizadas están bloqueadas para esta cuenta.", "les skins personnalisés sont verrouillés pour ce compte.")); return; }
        CustomSkinRuntime skin = CurrentCustomSkin();
        if (skin == null)
        {
            QueueNotification("~y~GarriBex:~w~ " + Tr("no custom skins registered in Studio.", "nenhuma skin personalizada registrada no Studio.", "no hay skins personalizadas registradas en Studio.", "aucun skin personnalisé enregistré dans Studio."));
            return;
        }
        // Captures the original model hash only once, so after several skin swaps a restore still
        // returns to the model worn before the first custom skin.
        try { if (!customSkinRestoreCaptured) { customSkinRestoreHash = Game.Player.Character.Model.Hash; customSkinRestoreCaptured = true; } } catch { }
        Dictionary<string, object> p = new Dictionary<string, object>();
        p["model"] = skin.Model;
        // A duration of 0 makes the skin permanent with no timed restore.
        p["durationMs"] = 0;
        if (SetPlayerModel(p)) QueueNotification("~g~GarriBex:~w~ " + Tr("skin applied: ", "skin aplicada: ", "skin aplicada: ", "skin appliqué : ") + skin.Name);
        else QueueNotification("~y~GarriBex:~w~ " + Tr("This model is not available in garribexskins. Close GTA and rebuild the DLC in GarriBex Studio, then test again.", "Este model não está disponível no garribexskins. Feche o GTA e reconstrua o DLC pelo GarriBex Studio, depois teste novamente.", "Este modelo no está disponible en garribexskins. Cierra GTA y reconstruye el DLC desde GarriBex Studio, luego vuelve a probarlo.", "Ce modèle n’est pas disponible dans garribexskins. Fermez GTA et reconstruisez le DLC dans GarriBex Studio, puis réessayez."));
    }

    private void RestoreCustomSkin()
    {
        if (!customSkinRestoreCaptured) { QueueNotification("~y~GarriBex:~w~ " + Tr("there is no captured player skin to restore.", "não há skin anterior capturada para restaurar.", "no hay una skin anterior capturada para restaurar.", "aucun skin précédent capturé à restaurer.")); return; }
        RestorePlayerModel(customSkinRestoreHash);
        // The flag is cleared after the restore call, so the next applied skin captures the
        // current model again.
        customSkinRestoreCaptured = false;
        QueueNotification("~g~GarriBex:~w~ " + Tr("previous player restored.", "player anterior restaurado.", "jugador anterior restaurado.", "joueur précédent restauré."));
    }

    private void GiveWeapon(Dictionary<string, object> p)
    {
        string model = GetString(p, "model", "WEAPON_PISTOL");
        int ammo = Clamp(GetInt(p, "ammo", 120), 1, 9999);
        int duration = Clamp(GetInt(p, "durationMs", 0), 0, 120000);
        int hash = Game.GenerateHash(model);
        Ped ped = Game.Player.Character;
        bool hadWeapon = false;
        // Records whether the ped already had the weapon, so the timed removal only takes away
        // weapons this action added.
        try { hadWeapon = Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, hash, false); } catch { }
        Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, hash, ammo, false, true);
        if (duration > 0 && !hadWeapon) AddTimedEffect(new TimedEffect(Game.GameTime + duration, delegate()
        {
            try { Function.Call(Hash.REMOVE_WEAPON_FROM_PED, Game.Player.Character.Handle, hash); } catch { }
        }));
    }

    private void RepairVehicle()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle != null)
        {
            // Fixes both the vehicle's damage state and its body deformation.
            Function.Call(Hash.SET_VEHICLE_FIXED, vehicle.Handle);
            Function.Call(Hash.SET_VEHICLE_DEFORMATION_FIXED, vehicle.Handle);
        }
    }

    private void BoostVehicle(Dictionary<string, object> p)
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null) return;
        // The multiplier is clamped to 1..4, so a boost never slows the vehicle.
        float multiplier = Math.Max(1f, Math.Min(4f, GetFloat(p, "multiplier", 1.6f)));
        Vector3 velocity = vehicle.Velocity;
        // Below 2 m/s the boost starts from 12 m/s along the vehicle's forward vector, so it
        // always has a direction. With the default multiplier of 1.6 this gives 19.2 m/s.
        if (velocity.Length() < 2f) velocity = vehicle.ForwardVector * 12f;
        vehicle.Velocity = velocity * multiplier;
    }

    private void StopVehicle()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle != null)
        {
            vehicle.Velocity = Vector3.Zero;
        }
    }

    private void LaunchVehicle(Dictionary<string, object> p)
    {
        // Forwards the parameters to ApplyVehicleForce under the "vehicle.player.launch" action
        // name.
        ApplyVehicleForce("vehicle.player.launch", p);
    }
}
