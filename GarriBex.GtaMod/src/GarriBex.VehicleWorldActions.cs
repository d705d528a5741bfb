/*
 * Carries out vehicle, world and run actions for a ramp course and tracks the player's climb up
 * it. Vehicle actions act on the player's current vehicle. Most temporary actions make a change
 * now and register a TimedEffect due at Game.GameTime plus a clamped duration, whose callback
 * undoes that change. UpdateProgress projects the player onto the ramp's forward and right axes to
 * set progress, checkpoints, the runtime phase, the finish-platform hold that ends in
 * CompleteVictory, and the falls that lead to a respawn. The draw methods read the hold and
 * victory timers that UpdateProgress and CompleteVictory set. The rest builds the interaction feed
 * text and loads and cycles the animation shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Pushes the player's vehicle in a chosen direction and returns at once when there is no
    /// vehicle; the spin and flip actions use the same path with default spin values.
    /// </summary>
    private void ApplyVehicleForce(string action, Dictionary<string, object> p)
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (!Exists(vehicle)) return;
        string direction = GetString(p, "direction", "above").ToLowerInvariant();
        if (direction == "random")
        {
            string[] options = new string[] { "front", "back", "left", "right", "above" };
            direction = options[random.Next(options.Length)];
        }
        // If "force" is absent, "z" is read, and 14 is used if that is absent too; the result is
        // clamped to 0..80, so 120 becomes 80 and -5 becomes 0.
        float force = Math.Max(0f, Math.Min(80f, GetFloat(p, "force", GetFloat(p, "z", 14f))));
        float spin = Math.Max(-50f, Math.Min(50f, GetFloat(p, "spin", 0f)));
        // The directions follow the vehicle's own axes, and any other value, "above" included,
        // gives world up.
        Vector3 impulse = direction == "front" ? vehicle.ForwardVector :
                          direction == "back" ? -vehicle.ForwardVector :
                          direction == "left" ? -vehicle.RightVector :
                          direction == "right" ? vehicle.RightVector : new Vector3(0f, 0f, 1f);
        // A spin below 0.1 in size would do almost nothing, so the spin action replaces it with
        // 18.
        if (action == "vehicle.player.spin" && Math.Abs(spin) < .1f) spin = 18f;
        if (action == "vehicle.player.flip")
        {
            // The flip adds 0.55 of lift before scaling, so "front" with force 14 gives the
            // forward vector times 14 plus 7.7 upward.
            impulse = impulse + new Vector3(0f, 0f, .55f);
            if (Math.Abs(spin) < .1f) spin = 28f;
        }
        Vector3 finalImpulse = impulse * force;
        try
        {
            // Spin goes in the second rotation slot, and only the flip also gets half the spin in
            // the third slot. If the call throws, the impulse is added straight to the velocity
            // and the spin is lost.
            Function.Call((Hash)0xC5F68BE9613E2D18, vehicle.Handle, 1, finalImpulse.X, finalImpulse.Y, finalImpulse.Z, 0f, spin, action == "vehicle.player.flip" ? spin * .5f : 0f, 0,
                          false, true, true, false, true);
        }
        catch { vehicle.Velocity = vehicle.Velocity + finalImpulse; }
    }

    /// <summary>
    /// Grip level comes from force (0..100, default 35). Below 70, reduced grip is switched on, and
    /// below 30 a second native is also called with 3. For example, 50 gives reduced grip only, 20
    /// gives both, and 80 sets reduced grip off. In every case the timed callback sets both back,
    /// to false and 0.
    /// </summary>
    private void VehicleGrip(Dictionary<string, object> p)
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        if (!Exists(v)) return;
        float force = Math.Max(0f, Math.Min(100f, GetFloat(p, "force", 35f)));
        int duration = Clamp(GetInt(p, "durationMs", 6000), 500, 60000);
        bool low = force < 70f;
        Function.Call(Hash.SET_VEHICLE_REDUCE_GRIP, v.Handle, low);
        if (force < 30f)
        {
            try { Function.Call((Hash)0x6DEE944E1EE90CFB, v.Handle, 3); } catch { }
        }
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
        {
            try { if (Exists(v)) { Function.Call(Hash.SET_VEHICLE_REDUCE_GRIP, v.Handle, false); Function.Call((Hash)0x6DEE944E1EE90CFB, v.Handle, 0); } } catch { }
        }));
    }

    private void ExplodeVehicle()
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        // Only a null check is made here, not Exists.
        if (v != null) Function.Call((Hash)0xBA71116ADF5B514C, v.Handle, true, false);
    }

    private void EngineOff(Dictionary<string, object> p)
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        if (v == null) return;
        int duration = Clamp(GetInt(p, "durationMs", 7000), 500, 30000);
        // The native is called with false now, and the timed callback calls it with true, in both
        // cases only if the vehicle still exists at that time.
        Function.Call((Hash)0x2497C4717C8B881E, v.Handle, false, true, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
        {
            try { if (Exists(v)) Function.Call((Hash)0x2497C4717C8B881E, v.Handle, true, true, false); } catch { }
        }));
    }

    private void BurstTires()
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        if (v == null) return;
        // Indices 0 to 7 are tried one by one, each in its own try, so an index the vehicle lacks
        // does not stop the others.
        for (int i = 0; i < 8; i++)
        {
            try { Function.Call(Hash.SET_VEHICLE_TYRE_BURST, v.Handle, i, true, 1000f); } catch { }
        }
    }

    private void VehicleInvincible(Dictionary<string, object> p)
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        if (v == null) return;
        int duration = Clamp(GetInt(p, "durationMs", 7000), 500, 60000);
        Function.Call((Hash)0x3882114BDE571AD4, v.Handle, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
        {
            // The restore goes back to the vehicleGodMode setting rather than to false, so a
            // standing invincibility setting survives this effect.
            try { if (Exists(v)) Function.Call((Hash)0x3882114BDE571AD4, v.Handle, vehicleGodMode); } catch { }
        }));
    }

    private void VehicleLowGrip(Dictionary<string, object> p)
    {
        Vehicle v = Game.Player.Character.CurrentVehicle;
        if (v == null) return;
        int duration = Clamp(GetInt(p, "durationMs", 7000), 500, 30000);
        Function.Call(Hash.SET_VEHICLE_REDUCE_GRIP, v.Handle, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
        {
            try { if (Exists(v)) Function.Call(Hash.SET_VEHICLE_REDUCE_GRIP, v.Handle, false); } catch { }
        }));
    }

    private void Blackout(Dictionary<string, object> p)
    {
        // The duration is clamped to 500..30000 ms; the callback sets the lights state back to
        // false.
        int duration = Clamp(GetInt(p, "durationMs", 6000), 500, 30000);
        Function.Call(Hash.SET_ARTIFICIAL_LIGHTS_STATE, true);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () => { try { Function.Call(Hash.SET_ARTIFICIAL_LIGHTS_STATE, false); } catch { } }));
    }

    private void TimeScale(Dictionary<string, object> p)
    {
        // The scale is clamped to 0.1..1, so this can only slow the game down; the restore always
        // sets 1.
        float scale = Math.Max(0.1f, Math.Min(1f, GetFloat(p, "scale", 0.45f)));
        int duration = Clamp(GetInt(p, "durationMs", 6000), 500, 30000);
        Function.Call(Hash.SET_TIME_SCALE, scale);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () => { try { Function.Call(Hash.SET_TIME_SCALE, 1f); } catch { } }));
    }

    private void CameraShake(Dictionary<string, object> p)
    {
        // The style string goes to the native unchecked; intensity is clamped to 0.05..2 and the
        // shake stops after 250..15000 ms.
        float intensity = Math.Max(0.05f, Math.Min(2f, GetFloat(p, "intensity", 0.7f)));
        int duration = Clamp(GetInt(p, "durationMs", 3000), 250, 15000);
        Function.Call(Hash.SHAKE_GAMEPLAY_CAM, GetString(p, "style", "ROAD_VIBRATION_SHAKE"), intensity);
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () => { try { Function.Call(Hash.STOP_GAMEPLAY_CAM_SHAKING, true); } catch { } }));
    }

    private void SetWeather(Dictionary<string, object> p)
    {
        // The weather name is uppercased but not checked against any list.
        string weather = GetString(p, "weather", "CLEAR").ToUpperInvariant();
        Function.Call(Hash.SET_WEATHER_TYPE_NOW_PERSIST, weather);
    }

    private void SetTime(Dictionary<string, object> p)
    {
        // The hour is clamped to 0..23, so 25 becomes 23; minutes and seconds are always set to 0.
        int hour = Clamp(GetInt(p, "hour", 12), 0, 23);
        Function.Call(Hash.SET_CLOCK_TIME, hour, 0, 0);
    }

    /// <summary>
    /// timedDifficultyBase holds the level to return to, and timedDifficultyCount counts the timed
    /// changes that have not expired yet.
    /// </summary>
    private string timedDifficultyBase;
    private int timedDifficultyCount;

    /// <summary>
    /// A duration of 0 or less makes the change permanent. Example: from NORMAL, a timed HARD for 5
    /// s and then a timed EXTREME for 3 s; at 3 s the count drops to 1 and EXTREME stays; at 5 s it
    /// reaches 0 and NORMAL returns.
    /// </summary>
    private void SetDifficulty(Dictionary<string, object> p)
    {
        string previous = difficulty;
        difficulty = GetString(p, "level", "NORMAL").ToUpperInvariant();
        int duration = GetInt(p, "durationMs", 0);
        if (duration > 0)
        {
            // When all overlapping timed changes have expired, the level from before the first of
            // them returns.
            if (timedDifficultyCount == 0) timedDifficultyBase = previous;
            timedDifficultyCount++;
            AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
            {
                timedDifficultyCount--;
                if (timedDifficultyCount <= 0) { timedDifficultyCount = 0; difficulty = timedDifficultyBase; }
            }));
        }
        else if (timedDifficultyCount > 0) timedDifficultyBase = difficulty;
    }

    /// <summary>
    /// Maps the level to a speed multiplier; any unknown level gives 1.
    /// </summary>
    private float DifficultySpeed()
    {
        if (difficulty == "EASY") return .8f;
        if (difficulty == "HARD") return 1.2f;
        if (difficulty == "EXTREME") return 1.45f;
        if (difficulty == "CHAOS") return 1.7f;
        return 1f;
    }

    private void MoveBarriers(Dictionary<string, object> p)
    {
        // The amount is clamped to -10..10 m. A positive amount moves each barrier toward the
        // ramp's centre line and a negative one moves it outward.
        float amount = Math.Max(-10f, Math.Min(10f, GetFloat(p, "amount", 3f)));
        int duration = Clamp(GetInt(p, "durationMs", 8000), 500, 30000);
        // Each barrier's shift is saved, so the timed restore takes back only the shift made by
        // this effect, even when other moves overlap.
        List<Tuple<Prop, Vector3>> shifts = new List<Tuple<Prop, Vector3>>();
        foreach (Prop barrier in movableBarriers)
        {
            if (!Exists(barrier)) continue;
            Vector3 rel = barrier.Position - rampBase;
            // A barrier left of centre (negative dot product with the right axis) moves along
            // +right, and one right of centre moves along -right; a barrier exactly on the line
            // counts as right.
            float side = (rel.X * RightVector().X + rel.Y * RightVector().Y) < 0f ? 1f : -1f;
            Vector3 shift = RightVector() * (side * amount);
            shifts.Add(Tuple.Create(barrier, shift));
            // The prop is unfrozen so it can be moved, then frozen again so it stays at the new
            // spot.
            Function.Call(Hash.FREEZE_ENTITY_POSITION, barrier.Handle, false);
            barrier.Position = barrier.Position + shift;
            Function.Call(Hash.FREEZE_ENTITY_POSITION, barrier.Handle, true);
        }
        AddTimedEffect(new TimedEffect(Game.GameTime + duration, () =>
        {
            foreach (Tuple<Prop, Vector3> item in shifts)
            {
                if (!Exists(item.Item1)) continue;
                Function.Call(Hash.FREEZE_ENTITY_POSITION, item.Item1.Handle, false);
                item.Item1.Position = item.Item1.Position - item.Item2;
                Function.Call(Hash.FREEZE_ENTITY_POSITION, item.Item1.Handle, true);
            }
        }));
    }

    /// <summary>
    /// A zero finishPoint means no finish is set, and zero comes back. Otherwise the centre is 2.5
    /// m below the finish and half the platform depth back along the ramp: 5 rows at a 4 m step
    /// give 8 m.
    /// </summary>
    private Vector3 FinishPlatformCenter()
    {
        if (finishPoint == Vector3.Zero) return Vector3.Zero;
        float platformForwardOffset = Math.Max(0f, (finishPlatformRows - 1) * SurfaceRowStep() * .5f);
        return finishPoint - new Vector3(0f, 0f, 2.5f) - ForwardVector() * platformForwardOffset;
    }

    /// <summary>
    /// Checks a box in the ramp's frame around the platform centre: 0.55 of the platform's depth
    /// along (at least 3 m), 0.55 of its width across (at least 4 m), and a height from 0.8 m below
    /// to 4.2 m above the top. Any exception counts as not on the platform.
    /// </summary>
    private bool PlayerIsOnFinishPlatform()
    {
        try
        {
            if (finishPoint == Vector3.Zero) return false;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return false;
            Vector3 center = FinishPlatformCenter();
            Vector3 rel = player.Position - center;
            float along = rel.X * ForwardVector().X + rel.Y * ForwardVector().Y;
            float side = rel.X * RightVector().X + rel.Y * RightVector().Y;
            float alongLimit = Math.Max(3f, finishPlatformRows * SurfaceRowStep() * .55f);
            float sideLimit = Math.Max(4f, finishPlatformColumns * FloorLaneSpacing() * .55f);
            // The platform top is taken as the centre plus half of measuredContainerHeight.
            float topZ = center.Z + measuredContainerHeight * .5f;
            return Math.Abs(along) <= alongLimit && Math.Abs(side) <= sideLimit && player.Position.Z >= topZ - .8f && player.Position.Z <= topZ + 4.2f;
        }
        catch { return false; }
    }

    /// <summary>
    /// Ends the run. It clears the hold timer, sets progress to 100, adds one win but never past
    /// winTarget, shows the overlay for 7 s and runs victory effects for 30 s.
    /// </summary>
    private void CompleteVictory()
    {
        finishHoldStartedAt = 0;
        finishCountdownLastSecond = -1;
        progress = 100f; state = "VICTORY";
        wins = Clamp(wins + 1, 0, winTarget); menuDirty = true; RequestRuntimeSave("victory");
        victoryOverlayUntil = Game.GameTime + 7000;
        victoryFxUntil = Game.GameTime + 30000;
        lastVictoryFxAt = 0;
        moneyRainStarted = false;
        try { Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "scr_xs_celebration"); celebrationFxAssetRequested = true; } catch { }
        SendEvent("VICTORY", Tr("Player stayed 5 seconds at the top", "Player permaneceu 5 segundos no topo", "El jugador permaneció 5 segundos en la cima", "Le joueur est resté 5 secondes au sommet"));
        QueueNotification("~g~GARRIBEX:~w~ " + Tr("victory confirmed at the top!", "vitória confirmada no topo!", "¡victoria confirmada en la cima!", "victoire confirmée au sommet !"));
    }

    /// <summary>
    /// Runs only while state is "RUNNING". With rampSegments 21 and rampSpacing 5, the travel is
    /// 100 m, so standing 50 m along gives 50% and checkpoint 5.
    /// </summary>
    private void UpdateProgress()
    {
        if (state != "RUNNING") return;
        Ped player = Game.Player.Character;
        Vector3 rel = player.Position - rampBase;
        float along = rel.X * ForwardVector().X + rel.Y * ForwardVector().Y;
        float side = rel.X * RightVector().X + rel.Y * RightVector().Y;
        // The floor of 1 keeps the division finite when there is only one segment.
        float rampTravel = Math.Max(1f, (rampSegments - 1) * rampSpacing);
        float realProgress = along / rampTravel * 100f;
        // Progress is capped at 99.4 so that only CompleteVictory can reach 100.
        progress = Math.Max(0f, Math.Min(99.4f, realProgress));
        int expectedCheckpoint = (int)(progress / 10f);
        // lastCheckpoint only ever rises, so sliding back down keeps the best checkpoint reached.
        if (expectedCheckpoint > lastCheckpoint) lastCheckpoint = expectedCheckpoint;

        // The hold timer starts when the player first stands on the platform. It fires the victory
        // after FinishHoldDurationMs and resets as soon as the player steps off.
        if (PlayerIsOnFinishPlatform())
        {
            if (finishHoldStartedAt <= 0)
            {
                finishHoldStartedAt = Game.GameTime;
                finishCountdownLastSecond = 5;
            }
            if (Game.GameTime - finishHoldStartedAt >= FinishHoldDurationMs)
            {
                CompleteVictory();
                return;
            }
            progress = Math.Max(progress, 99.4f);
        }
        else if (finishHoldStartedAt > 0)
        {
            finishHoldStartedAt = 0;
            finishCountdownLastSecond = -1;
        }

        // The horizontal distance along the ramp is turned into a distance on its sloped surface.
        // At 30°, cos is 0.866, so 50 m along gives about 57.7 m. The 0.05 floor keeps steep
        // angles from blowing up the division.
        float cosAngle = Math.Max(.05f, (float)Math.Cos(rampAngleDegrees * Math.PI / 180.0));
        float surfaceDistance = along / cosAngle;
        UpdateRuntimePhase(surfaceDistance);
        float safeSurface = Math.Max(0f, Math.Min(rampLengthMeters, surfaceDistance));
        float surfaceZ = RampSurfacePoint(safeSurface, 0f).Z;
        // A fall through a vehicle-track gap counts once the player is 2.6 m below the surface,
        // which is stricter than the general fall height.
        bool missedVehicleLane = UsesVehicleTrackGaps() && surfaceDistance >= 0f && surfaceDistance <= rampLengthMeters && IsVehicleTrackGap(surfaceDistance, 0f) && player.Position.Z < surfaceZ - 2.6f;
        // A loss is counted when autoRespawn is on and the player falls through a gap, drops
        // fallRecoveryHeightMeters below the surface, strays sideways past max(55, 3 × rampWidth),
        // or is more than 35 m behind the base.
        if (autoRespawn && (missedVehicleLane || player.Position.Z < surfaceZ - fallRecoveryHeightMeters || Math.Abs(side) > Math.Max(55f, rampWidth * 3f) || along < -35f))
        {
            finishHoldStartedAt = 0;
            finishCountdownLastSecond = -1;
            losses = Clamp(losses + 1, 0, 9999);
            menuDirty = true;
            RequestRuntimeSave("loss");
            if (resetToStartOnFall) RespawnStart();
            else RespawnCheckpoint();
        }
    }

    /// <summary>
    /// Picks the first enabled phase whose [Start, End) range holds the distance. Past the ramp's
    /// end it falls back to the last phase, and it gives -1 when phases are off or none match.
    /// </summary>
    private void UpdateRuntimePhase(float surfaceDistance)
    {
        if (!phaseModeEnabled || trackPhases.Count == 0) { currentRuntimePhase = -1; return; }
        int newPhase = -1;
        for (int i = 0; i < trackPhases.Count; i++)
        {
            TrackPhaseRuntime phase = trackPhases[i];
            if (phase.Enabled && surfaceDistance >= phase.Start && surfaceDistance < phase.End) { newPhase = i; break; }
        }
        if (newPhase < 0 && surfaceDistance >= rampLengthMeters) newPhase = trackPhases.Count - 1;
        // The event and the notification are sent only when the phase actually changes, not on
        // every update.
        if (newPhase == currentRuntimePhase) return;
        currentRuntimePhase = newPhase;
        // activePhaseIndex never goes below 0, even while currentRuntimePhase is -1.
        activePhaseIndex = Math.Max(0, newPhase);
        if (newPhase >= 0)
        {
            TrackPhaseRuntime phase = trackPhases[newPhase];
            SendEvent("KOTH_PHASE_CHANGED", phase.Name + " • " + phase.Length.ToString("0", CultureInfo.InvariantCulture) + " m");
            QueueNotification("~b~KOTH:~w~ " + phase.Name);
        }
    }

    private void DrawFinishCountdownMaybe()
    {
        if (state != "RUNNING" || finishHoldStartedAt <= 0) return;
        int elapsed = Game.GameTime - finishHoldStartedAt;
        // The remaining time is rounded up and never shown below 1. With a 5000 ms hold and 1200
        // ms elapsed, it shows ceil(3.8) = 4.
        int seconds = Math.Max(1, (int)Math.Ceiling((FinishHoldDurationMs - elapsed) / 1000.0));
        finishCountdownLastSecond = seconds;
        DrawPanelRect(.5f, .44f, .33f, .19f, 5, 9, 20, 218);
        DrawPanelRect(.5f, .352f, .33f, .008f, 119, 83, 235, 255);
        DrawCenteredText(Tr("HOLD THE TOP", "SEGURE O TOPO", "MANTÉN LA CIMA", "TENEZ LE SOMMET"), .5f, .382f, .38f, 214, 203, 255, 255);
        DrawCenteredText(seconds.ToString(CultureInfo.InvariantCulture), .5f, .425f, 1.2f, 255, 255, 255, 255);
        DrawCenteredText(Tr("STAY ON THE PLATFORM", "NÃO SAIA DA PLATAFORMA", "NO SALGAS DE LA PLATAFORMA", "RESTEZ SUR LA PLATEFORME"), .5f, .515f, .27f, 132, 239, 202, 245);
    }

    private void DrawVictoryOverlayMaybe()
    {
        if (Game.GameTime >= victoryOverlayUntil || state != "VICTORY") return;
        int remaining = victoryOverlayUntil - Game.GameTime;
        // The panel fades over the last 900 ms, so with 450 ms left alpha is 127.
        int alpha = remaining < 900 ? Clamp((int)(remaining / 900f * 255f), 0, 255) : 255;
        DrawPanelRect(.5f, .44f, .62f, .245f, 5, 8, 18, 222);
        DrawPanelRect(.5f, .326f, .62f, .01f, 250, 195, 67, alpha);
        DrawCenteredText("★  " + Tr("WINNER", "VENCEDOR", "GANADOR", "GAGNANT") + "  ★", .5f, .355f, .62f, 255, 218, 112, alpha);
        DrawCenteredText("GARRIBEX KOTH", .5f, .425f, .42f, 255, 255, 255, alpha);
        DrawCenteredText(Tr("TOP CONFIRMED FOR 5 SECONDS", "TOPO CONFIRMADO POR 5 SEGUNDOS", "CIMA CONFIRMADA DURANTE 5 SEGUNDOS", "SOMMET CONFIRMÉ PENDANT 5 SECONDES"), .5f, .482f, .29f, 172, 240, 216, alpha);
        DrawCenteredText("WINS  " + wins.ToString() + " / " + winTarget.ToString(), .5f, .532f, .32f, 210, 196, 255, alpha);
    }

    private void EnsureParachuteMaybe()
    {
        // Runs at most once every 850 ms and gives a parachute only when the player has none.
        if (!keepParachute || Game.GameTime - lastParachuteAt < 850) return;
        lastParachuteAt = Game.GameTime;
        try
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            uint hash = (uint)Game.GenerateHash("GADGET_PARACHUTE");
            if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, player.Handle, hash, false))
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, player.Handle, hash, 1, false, false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Clears all run and victory timers before teleporting, so no hold or overlay carries over
    /// into the new run.
    /// </summary>
    private void RespawnStart()
    {
        lastCheckpoint = 0; progress = 0f;
        finishHoldStartedAt = 0; finishCountdownLastSecond = -1; victoryOverlayUntil = 0; victoryFxUntil = 0;
        TeleportPlayer(playerStart); state = "RUNNING"; PrepareKothPlayer();
        SendEvent("RESPAWN_START", "Player voltou ao 0%");
    }

    private void RespawnCheckpoint()
    {
        // Checkpoints are tenths of the ramp, mapped to segment indices by integer division; with
        // 21 segments, checkpoint 3 gives segment 6. The loop below steps back one row at a time
        // while the point lies in a vehicle-track gap, and stops at 0.
        int index = Math.Min(rampSegments - 1, lastCheckpoint * (rampSegments - 1) / 10);
        float cosAngle = Math.Max(.05f, (float)Math.Cos(rampAngleDegrees * Math.PI / 180.0));
        float checkpointDistance = index * rampSpacing / cosAngle;
        while (checkpointDistance > 0f && IsVehicleTrackGap(checkpointDistance, SurfaceRowStep() * .6f)) checkpointDistance = Math.Max(0f, checkpointDistance - SurfaceRowStep());
        TeleportPlayer(RampSurfacePoint(checkpointDistance, 3f)); state = "RUNNING"; PrepareKothPlayer();
        SendEvent("RESPAWN_CHECKPOINT", "Player voltou ao checkpoint " + lastCheckpoint.ToString());
    }

    /// <summary>
    /// Builds the short label shown in the feed. The quantity is at least 1, and an empty model
    /// shows the word for random.
    /// </summary>
    private string FriendlyAction(string action, Dictionary<string, object> p)
    {
        string model = GetString(p, "model", "");
        int qty = Math.Max(1, GetInt(p, "quantity", 1));
        string random = Tr("random", "aleatório", "aleatorio", "aléatoire");
        if (action == "vehicle.spawn") return Tr("VEHICLE", "VEÍCULO", "VEHÍCULO", "VÉHICULE") + " " + (model.Length > 0 ? model : random) + " x" + qty;
        if (action == "animal.spawn") return Tr("ANIMAL", "ANIMAL", "ANIMAL", "ANIMAL") + " " + (model.Length > 0 ? model : random) + " x" + qty;
        if (action == "prop.spawn") return Tr("OBJECT", "OBJETO", "OBJETO", "OBJET") + " " + (model.Length > 0 ? model : random) + " x" + qty;
        if (action == "npc.spawn") return "NPC " + (model.Length > 0 ? model : random) + " x" + qty;
        if (action.StartsWith("projectile.")) return Tr("PROJECTILE", "PROJÉTIL", "PROYECTIL", "PROJECTILE") + " x" + qty;
        if (action == "player.progress.rollback") return Tr("ROLL BACK", "VOLTAR PROGRESSO", "RETROCEDER", "RECULER");
        if (action == "player.superJump") return Tr("SUPER JUMP", "SUPER PULO", "SUPER SALTO", "SUPER SAUT");
        if (action == "player.speed") return Tr("SPEED", "VELOCIDADE", "VELOCIDAD", "VITESSE");
        if (action == "player.fire") return Tr("FIRE", "FOGO", "FUEGO", "FEU");
        if (action == "player.ragdoll") return Tr("KNOCK DOWN", "DERRUBAR", "DERRIBAR", "FAIRE TOMBER");
        if (action == "player.model.set") return Tr("TRANSFORM", "TRANSFORMAÇÃO", "TRANSFORMACIÓN", "TRANSFORMATION");
        if (action == "vehicle.player.explode") return Tr("EXPLODE VEHICLE", "EXPLODIR VEÍCULO", "EXPLOTAR VEHÍCULO", "FAIRE EXPLOSER VÉHICULE");
        if (action == "vehicle.player.boost") return "TURBO";
        if (action == "ramp.difficulty") return Tr("DIFFICULTY ", "DIFICULDADE ", "DIFICULTAD ", "DIFFICULTÉ ") + GetString(p, "level", difficulty);
        if (action == "ramp.rebuild") return Tr("REBUILD RAMP", "RECRIAR RAMPA", "RECREAR RAMPA", "RECONSTRUIRE RAMPE");
        if (action == "player.respawnStart") return Tr("RETURN 0%", "VOLTAR 0%", "VOLVER 0%", "RETOUR 0%");
        // Any other action drops its prefixes and is uppercased, so "world.blackout" becomes
        // "BLACKOUT".
        return action.Replace("player.", "").Replace("vehicle.", "").Replace("world.", "").ToUpperInvariant();
    }

    private void AddInteractionFeedback(string user, string nickname, string eventType, string gift, int amount, string action, Dictionary<string, object> p)
    {
        // The display name falls back from nickname to "@user" to "viewer". A like event with no
        // gift shows its count, as in "12 likes".
        string who = !string.IsNullOrWhiteSpace(nickname) ? nickname : (!string.IsNullOrWhiteSpace(user) ? "@" + user : "viewer");
        string what = !string.IsNullOrWhiteSpace(gift) ? gift : (eventType == "Like" ? amount.ToString() + " likes" : eventType);
        string line = who + " • " + what + " → " + FriendlyAction(action, p);
        // The line is cut to 92 characters. The feed keeps the newest line first and holds at most
        // 4 lines.
        if (line.Length > 92) line = line.Substring(0, 92);
        interactionFeed.Insert(0, line);
        while (interactionFeed.Count > 4) interactionFeed.RemoveAt(interactionFeed.Count - 1);
        lastInteraction = line;
        AddScreenFeed(liveActionScreen, who + " • " + FriendlyAction(action, p), DisplayConfig("action"), 190, 145, 255);
        // The pop-up notification is rate-limited to one per 900 ms, but the feed and the screen
        // list still get every line.
        if (showInteractionMessages && Game.GameTime - lastInteractionNotificationAt > 900)
        {
            lastInteractionNotificationAt = Game.GameTime;
            QueueNotification("~b~GarriBex~w~  " + line);
        }
    }
    /// <summary>
    /// Per-shortcut settings use indexed key names such as "Animation0Key". A key text that does
    /// not parse as a Keys value leaves the current key as it is.
    /// </summary>
    private void LoadAnimationShortcuts()
    {
        selectedAnimationShortcutIndex = Clamp(I("AnimationSelectedIndex", selectedAnimationShortcutIndex), 0, animationShortcuts.Count - 1);
        Keys cancel;
        if (Enum.TryParse(S("AnimationCancelKey", animationCancelKey.ToString()), true, out cancel)) animationCancelKey = cancel;
        for (int i = 0; i < animationShortcuts.Count; i++)
        {
            AnimationShortcut shortcut = animationShortcuts[i];
            shortcut.Preset = S("Animation" + i.ToString() + "Preset", shortcut.Preset).Trim().ToUpperInvariant();
            shortcut.Enabled = B("Animation" + i.ToString() + "Enabled", shortcut.Enabled);
            Keys key;
            if (Enum.TryParse(S("Animation" + i.ToString() + "Key", shortcut.Key.ToString()), true, out key)) shortcut.Key = key;
        }
    }

    private AnimationShortcut CurrentAnimationShortcut()
    {
        // The stored index is clamped before use, so a bad loaded value cannot index outside the
        // list.
        selectedAnimationShortcutIndex = Clamp(selectedAnimationShortcutIndex, 0, animationShortcuts.Count - 1);
        return animationShortcuts[selectedAnimationShortcutIndex];
    }

    private void CycleAnimationPreset(int delta)
    {
        AnimationShortcut shortcut = CurrentAnimationShortcut();
        // A preset not in the list counts as index 0. Adding the array length keeps the result
        // non-negative: with 6 presets, index 0 and delta -1 give 5.
        int index = Array.IndexOf(AnimationPresets, shortcut.Preset);
        if (index < 0) index = 0;
        index = (index + delta + AnimationPresets.Length) % AnimationPresets.Length;
        shortcut.Preset = AnimationPresets[index];
        MarkMenuSettingChanged();
    }

    private void CycleAnimationKey(int delta)
    {
        AnimationShortcut shortcut = CurrentAnimationShortcut();
        // Cycles the key the same way as the preset: an unknown key counts as index 0 and the
        // index wraps in both directions.
        int index = Array.IndexOf(AnimationKeys, shortcut.Key);
        if (index < 0) index = 0;
        index = (index + delta + AnimationKeys.Length) % AnimationKeys.Length;
        shortcut.Key = AnimationKeys[index];
        MarkMenuSettingChanged();
    }

    private void StopPlayerAnimation()
    {
        // activeAnimationKey is cleared even if clearing the tasks throws.
        try { Function.Call(Hash.CLEAR_PED_TASKS, Game.Player.Character.Handle); } catch { }
        activeAnimationKey = Keys.None;
    }
}
