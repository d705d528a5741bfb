/*
 * Runs the automatic game modes: each tick drains queued spawn requests, switches a spectator
 * camera on or off depending on whether the player takes part, and then drives either an arena
 * fight between owner-tagged fighters or a street gang mode with police pursuit. Police and prop
 * spawns are built from queued requests whose string-keyed parameters override configured
 * defaults, and police may queue a vehicle request of their own before they can appear. The arena
 * update retasks fighters on a timer, then watches how many owners still have living fighters to
 * pick a winner, start a celebration and play a victory track through MCI commands. Owner-filtered
 * commands adjust health, armor, weapons and accuracy of arena fighters, while the street mode
 * keeps player-allied peds following, escorting or defending the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    /// <summary>
    /// Returns false when the ped cannot be made yet (a vehicle is required but none has a free
    /// seat, or the model did not load), and true once the request is settled: the police cap is
    /// reached, the ped is created, or CreatePed returned null.
    /// </summary>
    private bool TrySpawnPolice(ModeSpawnRequest q)
    {
        CleanupModeLists();

        // Only living police count toward the cap, so dead officers free up slots for new spawns.
        if (CountAlive(syndicatePolice) >= syndicateMaxPolice)
            return true;

        Vehicle dispatchVehicle = null;
        // -2 marks "no seat found"; -1 is the driver seat, so the ped is put in a vehicle below
        // only when a real seat was returned.
        int dispatchSeat = -2;
        // With vehicles enabled and the mode not "foot", a ped must ride only if the
        // always-vehicle flag is set or the mode is "vehicle"; any other mode lets it fall back to
        // spawning on foot when no seat is found.
        bool useVehicle = syndicatePoliceUseVehicles && syndicatePoliceSpawnMode != "foot" && (syndicatePoliceAlwaysVehicle || syndicatePoliceSpawnMode == "vehicle");

        // The seat lookup also runs when a vehicle is optional, so optional spawns still board a
        // free seat if there is one.
        if (syndicatePoliceUseVehicles && syndicatePoliceSpawnMode != "foot")
            FindPoliceDispatchSeat(out dispatchVehicle, out dispatchSeat);

        if (useVehicle && !Exists(dispatchVehicle))
        {
            // The queued-kind check keeps a waiting police request from stacking duplicate vehicle
            // requests on every attempt.
            if (!HasQueuedKind("policeVehicle"))
            {
                Dictionary<string, object> vehicleParams = new Dictionary<string, object>();
                vehicleParams["model"] = syndicatePoliceVehicle;
                modeSpawnQueue.Add(new ModeSpawnRequest("policeVehicle", vehicleParams, "POLICE", "POLÍCIA", Game.GameTime));
            }
            return false;
        }

        // A model given in the request overrides the configured police model, and SafeModeModel
        // falls back to the configured one.
        string model = SafeModeModel(GetString(q.Params, "model", syndicatePoliceModel), syndicatePoliceModel);
        Model loaded;

        if (!TryLoadModeModel(model, out loaded))
            return false;

        try
        {
            // Slot is the list count before this ped is added, placing peds on rings of 3, 4.5, 6
            // and 7.5 m; slot 4 wraps back to 3 m.
            int slot = syndicatePolice.Count;
            float angle = (float)(random.NextDouble() * Math.PI * 2.0);
            float distance = 3.0f + (slot % 4) * 1.5f;

            // Spawning around the dispatch vehicle keeps the ped next to the car it is seated in
            // further down.
            Vector3 center = (Exists(dispatchVehicle) ? dispatchVehicle.Position : ResolvePoliceSpawnCenter());
            // The extra 1 on Z puts the spawn point above ground level rather than on it.
            Vector3 spawn = center + new Vector3((float)Math.Cos(angle) * distance, (float)Math.Sin(angle) * distance, 1f);

            // Asks the game to load collision at the spawn point before the ped is placed there;
            // any failure is ignored.
            try { Function.Call(Hash.REQUEST_COLLISION_AT_COORD, spawn.X, spawn.Y, spawn.Z); } catch { }
            Ped ped = World.CreatePed(loaded, spawn, HeadingToward(spawn, ResolveClosestGangCenter(spawn)));
            // A null ped still returns true, so a failed creation counts as handled rather than as
            // "not yet".
            if (ped == null)
                return true;

            string weapon = SafeWeaponName(GetString(q.Params, "weapon", syndicatePoliceWeapon), syndicatePoliceWeapon);
            // Police health is at least 220 even when the shared syndicate health is set lower.
            ConfigureModePed(ped, Math.Max(220, syndicateHealth), 100, weapon, syndicatePoliceAccuracy, syndicatePoliceCombatAbility);

            // Marking the ped as a mission entity keeps the game from removing it as an ambient
            // ped, and keep-task plus blocked events make it hold assigned tasks instead of
            // reacting to ambient events.
            try
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
                Function.Call(Hash.SET_ENTITY_LOAD_COLLISION_FLAG, ped.Handle, true, 1);
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, syndicatePoliceRelationshipGroup);
                Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, true);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            }
            catch { }

            // LastPosition and LastProgressAt start at the spawn point and time, so any later
            // progress comparison starts from the moment of spawning.
            ModePed modePed = new ModePed(ped, "POLICE", "POLÍCIA", model, true, 0);
            modePed.LastPosition = ped.Position;
            modePed.LastProgressAt = Game.GameTime;

            syndicatePolice.Add(modePed);
            EnsureSyndicateBlip(modePed);

            // The seat check accepts -1 (driver) and rejects the -2 "no seat" value;
            // AssignedVehicle is set only if seating did not throw.
            if (Exists(dispatchVehicle) && dispatchSeat >= -1)
            {
                try
                {
                    Function.Call(Hash.SET_PED_INTO_VEHICLE, ped.Handle, dispatchVehicle.Handle, dispatchSeat);
                    modePed.AssignedVehicle = dispatchVehicle.Handle;
                }
                catch { }
            }

            if (IsPlayerAlly(modePed)) AttachAllyToPlayerGroup(modePed);

            // New police go straight at the closest living syndicate member; when none is alive
            // they get no combat task here.
            ModePed attackTarget = NearestAliveModePed(ped.Position, syndicateMembers, null);
            if (attackTarget != null)
            {
                try
                {
                    Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, attackTarget.Ped.Handle, 0, 16);
                }
                catch { }
            }

            // A follow-up vehicle is queued when the mode is "vehicle" or living police outnumber
            // seats, e.g. 2 vehicles × 4 occupancy = 8 < 9 alive; it is delayed by the dispatch
            // delay and skipped if one is already queued.
            if (syndicatePoliceUseVehicles &&
                syndicatePoliceSpawnMode != "foot" &&
                (syndicatePoliceSpawnMode == "vehicle" || syndicatePoliceVehicles.Count * syndicateVehicleOccupancy < CountAlive(syndicatePolice)) &&
                !HasQueuedKind("policeVehicle"))
            {
                Dictionary<string, object> vehicleParams = new Dictionary<string, object>();
                vehicleParams["model"] = syndicatePoliceVehicle;
                modeSpawnQueue.Add(new ModeSpawnRequest("policeVehicle", vehicleParams, "POLICE", "POLÍCIA", Game.GameTime + syndicateDispatchDelayMs));
            }

            return true;
        }
        finally
        {
            // The model is released in finally, so every path after a successful load frees it,
            // including the null-ped return.
            try { loaded.MarkAsNoLongerNeeded(); }
            catch { }
        }
    }

    /// <summary>
    /// Places a ramp-style prop ahead of the syndicate on its lead heading, 18, 24 or 30 m out
    /// cycling with prop count (e.g. 4 props → 4 % 3 = 1 → 24 m); returns false only when the model
    /// fails to load, and true even if CreateProp gave null.
    /// </summary>
    private bool TrySpawnSyndicateObstacle(ModeSpawnRequest q)
    {
        string model = SafeModeModel(GetString(q.Params, "model", "prop_mp_ramp_02"), "prop_mp_ramp_02");
        Model loaded;
        if (!TryLoadModeModel(model, out loaded))
            return false;

        try
        {
            Vector3 center = ResolveSyndicateCenter();
            float heading = LeadSyndicateHeading();
            Vector3 pos = center + HeadingForward(heading) * (18f + (modeProps.Count % 3) * 6f);

            Prop prop = World.CreateProp(loaded, pos, false, true);
            if (prop != null)
            {
                prop.Heading = heading;
                modeProps.Add(prop);
            }

            return true;
        }
        finally
        {
            try { loaded.MarkAsNoLongerNeeded(); }
            catch { }
        }
    }

    // =========================
    // AUTOMATIC / COOPERATIVE MODES
    // =========================

    private void UpdateAutomaticModes()
    {
        // Both camera handling and the mode update are skipped unless an automatic mode is active.
        if (!IsAutomaticMode()) return;

        // Queued spawns are processed before the mode update, so peds created this tick are
        // already in the lists the update walks.
        ProcessModeSpawns();

        // The spectator camera is used only while the player is not in the syndicate; it is
        // stopped once the player takes part.
        if (PlayerParticipatesInSyndicate())
        {
            if (modeCameraHandle != 0) StopModeCamera();
        }
        else
        {
            EnsureModeCamera();
            UpdateModeCamera();
        }

        if (activeMode == MODE_ORBIT)
        {
            UpdateOrbitClash();
        }
        else if (activeMode == MODE_SYNDICATE)
        {
            UpdateStreetSyndicate();
        }

        // A close time of 0 means no pending close; PlayOrbitVictoryAudio sets it 30 s after
        // playback starts.
        if (modeAudioCloseAt > 0 && Game.GameTime >= modeAudioCloseAt)
        {
            CloseModeAudio();
            modeAudioCloseAt = 0;
        }
    }

    private void UpdateOrbitClash()
    {
        CleanupModeLists();

        int now = Game.GameTime;
        // Fighter retasking runs at most once per brain interval, while the victory check below
        // runs on every call.
        if (now - lastOrbitBrainAt >= orbitBrainIntervalMs)
        {
            lastOrbitBrainAt = now;

            for (int i = 0; i < orbitFighters.Count; i++)
            {
                ModePed c = orbitFighters[i];
                if (!ModePedAlive(c)) continue;

                float distanceFromCenter = (c.Ped.Position - modeCenter).Length();
                try
                {
                    // Fighters beyond radius + margin walk back to a random point on an inner
                    // ring, e.g. radius 30, margin 5, tactical 20 → leave past 35 m, return to 30
                    // − 5 − 5 = 20 m (never less than 2 m).
                    if (distanceFromCenter > orbitArenaRadius + orbitReturnMargin)
                    {
                        float returnAngle = (float)(random.NextDouble() * Math.PI * 2.0);
                        float returnDistance = Math.Max(2f, orbitArenaRadius - orbitReturnMargin - (orbitTacticalRadius * 0.25f));
                        Vector3 returnPos = modeCenter + new Vector3((float)Math.Cos(returnAngle) * returnDistance, (float)Math.Sin(returnAngle) * returnDistance, 0f);
                        Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, c.Ped.Handle, returnPos.X, returnPos.Y, returnPos.Z, 3.1f, -1, c.Ped.Heading, 1.0f);
                        continue;
                    }

                    // The fighter's own owner is passed as the exclusion argument of the
                    // nearest-enemy search; branches below run in order: chase, retreat, flank,
                    // plain combat.
                    ModePed enemy = NearestAliveModePed(c.Ped.Position, orbitFighters, c.User);
                    if (enemy != null)
                    {
                        float enemyDistance = (enemy.Ped.Position - c.Ped.Position).Length();

                        if (enemyDistance > orbitCombatRange)
                        {
                            Vector3 p = enemy.Ped.Position;
                            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, c.Ped.Handle, p.X, p.Y, p.Z, 2.8f, 2200, c.Ped.Heading, 1.0f);
                        }
                        else if (orbitUseCover && c.Ped.MaxHealth > 0 && c.Ped.Health < Math.Max(40, (int)(c.Ped.MaxHealth * (orbitRetreatHealthPercent / 100f))))
                        {
                            // Retreat happens when health is below the larger of 40 and the
                            // retreat percent of max health, e.g. max 200 at 35% → 70;
                            // cover-seeking and running away are then split by cover chance.
                            if (random.Next(100) < orbitCoverChance)
                            {
                                Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, c.Ped.Handle, enemy.Ped.Handle, 2800, false);
                            }
                            else
                            {
                                Vector3 away = c.Ped.Position - enemy.Ped.Position;
                                // When the two peds almost overlap, the direction from the enemy
                                // to the arena center replaces the unusable short vector, and
                                // normalizing only non-tiny vectors avoids dividing by near zero.
                                if (away.Length() < 0.5f) away = modeCenter - enemy.Ped.Position;
                                if (away.Length() > 0.01f) away.Normalize();
                                // The run-away point lies from the center in the away direction at
                                // min(tactical radius, max(4, radius − margin)) metres, keeping it
                                // inside the arena.
                                Vector3 coverPos = modeCenter + away * Math.Min(orbitTacticalRadius, Math.Max(4f, orbitArenaRadius - orbitReturnMargin));
                                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, c.Ped.Handle, coverPos.X, coverPos.Y, coverPos.Z, 3.5f, 2200, c.Ped.Heading, 1.0f);
                            }
                        }
                        else if (random.Next(100) < orbitFlankChance)
                        {
                            Vector3 forward = enemy.Ped.Position - c.Ped.Position;
                            if (forward.Length() > 0.01f) forward.Normalize();
                            // (forward.Y, −forward.X) is the horizontal perpendicular to the enemy
                            // direction; a coin flip picks the left or right side.
                            Vector3 side = new Vector3(forward.Y, -forward.X, 0f) * (random.Next(2) == 0 ? -1f : 1f);
                            // Flank distance is 55% of the tactical radius capped at 12 m, e.g.
                            // tactical 20 → 11 m beside the enemy.
                            Vector3 flankPos = enemy.Ped.Position + side * Math.Min(orbitTacticalRadius * 0.55f, 12f);
                            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, c.Ped.Handle, flankPos.X, flankPos.Y, flankPos.Z, 3.2f, 1600, c.Ped.Heading, 1.0f);
                        }
                        else
                        {
                            Function.Call(Hash.TASK_COMBAT_PED, c.Ped.Handle, enemy.Ped.Handle, 0, 16);
                        }
                    }
                }
                catch { }
            }
        }

        // A win needs an earlier phase with several owners, exactly one owner left with living
        // fighters, and no arena spawn still queued.
        int remainingOwners = DistinctAliveOwners(orbitFighters);
        int aliveFighters = CountAlive(orbitFighters);
        if (remainingOwners > 1) orbitHadMultipleOwners = true;

        if (orbitHadMultipleOwners && remainingOwners == 1 && aliveFighters > 0 && !HasQueuedKind(MODE_ORBIT))
        {
            string winner = FirstAliveOwner(orbitFighters);
            // A different winner restarts the delay timer and clears celebration and audio state.
            if (orbitVictoryOwner != winner)
            {
                orbitVictoryOwner = winner;
                orbitVictoryCandidateAt = now;
                orbitCelebrationUntil = 0;
                orbitAudioPlayed = false;
            }

            // Celebrate only after the configured sustained victory delay.
            if (orbitVictoryCandidateAt > 0 && now - orbitVictoryCandidateAt >= orbitVictoryDelayMs && orbitCelebrationUntil == 0)
            {
                BeginOrbitCelebration(winner);
            }
        }
        else if (remainingOwners != 1)
        {
            // With zero or several owners the candidate is dropped; a single owner held back only
            // by a queued spawn keeps its timer.
            orbitVictoryCandidateAt = 0;
            orbitVictoryOwner = "";
            orbitCelebrationUntil = 0;
            orbitAudioPlayed = false;
        }
    }

    private void BeginOrbitCelebration(string owner)
    {
        // A nonzero celebration time also stops the update from starting this celebration again
        // for the same winner.
        orbitCelebrationUntil = Game.GameTime + 12000;

        if (orbitCelebrationEnabled)
        {
            string[] scenarios = new string[] { "WORLD_HUMAN_CHEERING", "WORLD_HUMAN_PARTYING", "WORLD_HUMAN_MUSICIAN", "WORLD_HUMAN_DRINKING" };

            for (int i = 0; i < orbitFighters.Count; i++)
            {
                ModePed f = orbitFighters[i];
                if (!ModePedAlive(f)) continue;
                if (!SameOwner(f.User, owner)) continue;

                try
                {
                    // Tasks are cleared immediately first so combat tasks do not override the
                    // scenario started next.
                    Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, f.Ped.Handle);
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, f.Ped.Handle, scenarios[random.Next(scenarios.Length)], 0, true);
                }
                catch { }
            }
        }

        // Audio, notification and event run even when the celebration animations are turned off.
        PlayOrbitVictoryAudio();
        QueueNotification("~g~ORBIT CLASH~w~ • " + Tr("winner: ", "vencedor: ", "ganador: ", "vainqueur : ") + DisplayOwner(owner));
        SendEvent("ORBIT_WINNER", owner);
    }

    private void ApplyOrbitStat(Dictionary<string, object> p, bool armor)
    {
        if (activeMode != MODE_ORBIT) return;

        // The sending user comes from "_sourceUser", then "user"; a blank user applies the change
        // to every living fighter.
        string user = GetString(p, "_sourceUser", GetString(p, "user", ""));
        int amount = Clamp(GetInt(p, "amount", 50), 1, 1000);

        for (int i = 0; i < orbitFighters.Count; i++)
        {
            ModePed f = orbitFighters[i];
            if (!ModePedAlive(f)) continue;
            if (!string.IsNullOrWhiteSpace(user) && !SameOwner(f.User, user)) continue;

            try
            {
                // Armor is capped at 100 and health at max health, e.g. health 150, max 200,
                // amount 80 → 200.
                if (armor) f.Ped.Armor = Math.Min(100, f.Ped.Armor + amount);
                else f.Ped.Health = Math.Min(f.Ped.MaxHealth, f.Ped.Health + amount);
            }
            catch { }
        }
    }

    private void ApplyOrbitWeapon(Dictionary<string, object> p)
    {
        if (activeMode != MODE_ORBIT) return;

        string user = GetString(p, "_sourceUser", GetString(p, "user", ""));
        // The weapon is looked up under "model", then "weapon", then the arena default.
        string weapon = SafeWeaponName(GetString(p, "model", GetString(p, "weapon", orbitDefaultWeapon)), orbitDefaultWeapon);
        int ammo = Clamp(GetInt(p, "ammo", 180), 1, 9999);

        for (int i = 0; i < orbitFighters.Count; i++)
        {
            ModePed f = orbitFighters[i];
            if (!ModePedAlive(f)) continue;
            if (!string.IsNullOrWhiteSpace(user) && !SameOwner(f.User, user)) continue;
            GiveModePedWeapon(f.Ped, weapon, ammo);
        }
    }

    private void ApplyOrbitAccuracy(Dictionary<string, object> p)
    {
        if (activeMode != MODE_ORBIT) return;

        string user = GetString(p, "_sourceUser", GetString(p, "user", ""));
        // Without an amount, the configured arena accuracy is used, clamped to 0–100.
        int accuracy = Clamp(GetInt(p, "amount", orbitAccuracy), 0, 100);

        for (int i = 0; i < orbitFighters.Count; i++)
        {
            ModePed f = orbitFighters[i];
            if (!ModePedAlive(f)) continue;
            if (!string.IsNullOrWhiteSpace(user) && !SameOwner(f.User, user)) continue;

            try { Function.Call(Hash.SET_PED_ACCURACY, f.Ped.Handle, accuracy); }
            catch { }
        }
    }

    private void PlayOrbitVictoryAudio()
    {
        // The flag is set before the open is tried, so a failed open is not retried until the
        // update clears the flag for a new or reset winner.
        if (orbitAudioPlayed) return;

        string track = PickOrbitVictoryTrack();
        if (string.IsNullOrWhiteSpace(track) || !File.Exists(track)) return;

        orbitAudioPlayed = true;

        try
        {
            CloseModeAudio();

            // Quote characters in the path are doubled before the path is wrapped in quotes in the
            // MCI command string.
            string escaped = track.Replace("\"", "\"\"");
            StringBuilder caption = new StringBuilder(128);
            int openResult = mciSendString("open \"" + escaped + "\" type waveaudio alias " + modeAudioAlias, caption, caption.Capacity, IntPtr.Zero);
            if (openResult == 0)
            {
                // Volume is scaled from 0–1 to the 0–1000 range used in the setaudio command, e.g.
                // 0.65 → 650.
                int volume = (int)Math.Round(ClampF(orbitVictoryAudioVolume, 0f, 1f) * 1000f);
                mciSendString("setaudio " + modeAudioAlias + " volume to " + volume, caption, caption.Capacity, IntPtr.Zero);
                mciSendString("play " + modeAudioAlias, caption, caption.Capacity, IntPtr.Zero);
                modeAudioCloseAt = Game.GameTime + 30000;
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the candidate list from the '|'-separated playlist (trimmed, existing files,
    /// case-insensitive duplicates removed), then appends the single audio path if it is new;
    /// returns an empty string when none exist.
    /// </summary>
    private string PickOrbitVictoryTrack()
    {
        List<string> tracks = new List<string>();

        if (!string.IsNullOrWhiteSpace(orbitVictoryPlaylist))
        {
            foreach (string raw in orbitVictoryPlaylist.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = raw.Trim();
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p) && !tracks.Contains(p, StringComparer.OrdinalIgnoreCase)) tracks.Add(p);
            }
        }

        if (!string.IsNullOrWhiteSpace(orbitVictoryAudioPath) && File.Exists(orbitVictoryAudioPath) && !tracks.Contains(orbitVictoryAudioPath, StringComparer.OrdinalIgnoreCase))
            tracks.Add(orbitVictoryAudioPath);

        if (tracks.Count == 0) return "";
        if (orbitShuffleVictoryPlaylist) return tracks[random.Next(tracks.Count)];

        // Non-shuffled picks go round-robin; the index is brought back into range first, so a
        // shorter list still works, e.g. 3 tracks and index 5 → plays 2, next index 0.
        orbitPlaylistIndex = Math.Abs(orbitPlaylistIndex) % tracks.Count;
        string selected = tracks[orbitPlaylistIndex];
        orbitPlaylistIndex = (orbitPlaylistIndex + 1) % tracks.Count;
        return selected;
    }

    private void CloseModeAudio()
    {
        try
        {
            StringBuilder caption = new StringBuilder(32);
            // Stop and close are both sent on the shared alias and their results are not checked,
            // so this runs before each new open and from the close timer even if nothing is
            // playing.
            mciSendString("stop " + modeAudioAlias, caption, caption.Capacity, IntPtr.Zero);
            mciSendString("close " + modeAudioAlias, caption, caption.Capacity, IntPtr.Zero);
        }
        catch { }
    }

    private void UpdateStreetSyndicate()
    {
        CleanupModeLists();

        int now = Game.GameTime;
        // The whole street update is throttled to the brain interval, unlike the arena mode whose
        // victory check runs every call.
        if (now - lastSyndicateBrainAt < syndicateBrainIntervalMs) return;
        lastSyndicateBrainAt = now;

        RefreshSyndicateBlips(false);
        AdoptDrivenAmbientVehicles();
        UpdateGangConflictAndRegroup();

        // Vehicle handling replaces the walking formation only while at least one syndicate
        // vehicle is tracked.
        if (syndicateVehicles.Count > 0) UpdateSyndicateVehicles();
        else UpdateSyndicateWalkingFormation();

        if (syndicateStealVehiclesWhenStranded)
            TryStealNearbyVehiclesForStragglers();

        UpdatePolicePursuit();

        // A helicopter is requested once when living police reach the threshold; a threshold of 0
        // disables it, and the dispatched flag is not cleared in this method.
        if (syndicateEnableAircraft && !syndicateHelicopterDispatched && syndicateHelicopterSupportThreshold > 0 && CountAlive(syndicatePolice) >= syndicateHelicopterSupportThreshold)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["model"] = "polmav";
            p["vehicleClass"] = "air";
            modeSpawnQueue.Add(new ModeSpawnRequest("policeVehicle", p, "POLICE", "SUPORTE AÉREO", Game.GameTime + syndicateDispatchDelayMs));
            syndicateHelicopterDispatched = true;
        }
    }

    private bool IsPlayerAlly(ModePed member)
    {
        // With a player team set, allies are non-police members of that team; with team 0, the
        // police are the player's allies.
        if (member == null || !PlayerParticipatesInSyndicate()) return false;
        int playerTeam = PlayerSyndicateTeam();
        if (playerTeam != 0) return !member.Police && member.Team == playerTeam;
        return member.Police;
    }

    /// <summary>
    /// Returns the closest hostile ped within the protection radius of the player, or null;
    /// non-police allies skip members of their own team and also consider police.
    /// </summary>
    private Entity PlayerCombatThreat(Vector3 origin, bool policeAlly, int team)
    {
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return null;

        ModePed closest = null;
        float best = syndicatePlayerProtectionRadius;

        List<ModePed> enemyPeds = policeAlly ? syndicateMembers : syndicateMembers;
        for (int i = 0; i < enemyPeds.Count; i++)
        {
            ModePed runner = enemyPeds[i];
            if (!ModePedAlive(runner)) continue;
            if (!policeAlly && runner.Team == team) continue;
            float d = (runner.Ped.Position - player.Position).Length();
            if (d < best) { best = d; closest = runner; }
        }

        if (!policeAlly)
        {
            for (int i = 0; i < syndicatePolice.Count; i++)
            {
                ModePed cop = syndicatePolice[i];
                if (!ModePedAlive(cop)) continue;
                float d = (cop.Ped.Position - player.Position).Length();
                if (d < best) { best = d; closest = cop; }
            }
        }

        return closest == null ? null : closest.Ped;
    }

    /// <summary>
    /// Keeps a player ally with the player: drivers follow or return, on-foot allies first fight
    /// threats, then trail the player in formation.
    /// </summary>
    private void FollowAndProtectPlayer(ModePed ally, int slot)
    {
        Ped player = Game.Player.Character;
        if (!ModePedAlive(ally) || player == null || !player.Exists()) return;

        AttachAllyToPlayerGroup(ally);

        Vehicle allyVehicle = null;
        try { allyVehicle = ally.Ped.CurrentVehicle; } catch { }

        if (Exists(allyVehicle))
        {
            int driver = 0;
            try { driver = Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, allyVehicle.Handle, -1, false); } catch { }
            // Only the ped in the driver seat is retasked, and at most once per navigation retask
            // interval; passengers get no task here.
            if (driver == ally.Ped.Handle && Game.GameTime - ally.LastTaskAt >= syndicateNavigationRetaskMs)
            {
                Vehicle playerCurrentVehicle = player.CurrentVehicle;
                try
                {
                    if (Exists(playerCurrentVehicle))
                    {
                        // Convoy driver: stays in its own car and follows the human driver.
                        Function.Call(Hash.TASK_VEHICLE_FOLLOW, driver, allyVehicle.Handle, playerCurrentVehicle.Handle, syndicateNormalSpeed, 786603, Math.Max(7f, syndicateConvoySpacing));
                    }
                    else if ((ally.Ped.Position - player.Position).Length() > 18f)
                    {
                        // Player is on foot: convoy drives back to the player.
                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, allyVehicle.Handle, player.Position.X, player.Position.Y, player.Position.Z, syndicateNormalSpeed, 786603, 7f);
                    }
                    else
                    {
                        // When the player is on foot within 18 m, the driver gets out instead of
                        // driving.
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, ally.Ped.Handle, allyVehicle.Handle, 0);
                    }
                    ally.LastTaskAt = Game.GameTime;
                }
                catch { }
            }
            // Allies inside a vehicle always return here, so the threat check and follow logic
            // below apply only on foot.
            return;
        }

        // Defending the player takes precedence over following; a found threat ends the call.
        if (syndicatePlayerAlliesProtect)
        {
            Entity threat = PlayerCombatThreat(ally.Ped.Position, ally.Police, ally.Team);
            if (threat != null)
            {
                try { Function.Call(Hash.TASK_COMBAT_PED, ally.Ped.Handle, threat.Handle, 0, 16); }
                catch { }
                return;
            }
        }

        if (!syndicatePlayerAlliesFollow) return;
        // No follow task is issued while the ally is already within max(5, 1.5 × formation radius)
        // of the player.
        if ((ally.Ped.Position - player.Position).Length() < Math.Max(5f, syndicateFormationRadius * 1.5f)) return;

        // Offsets form a small grid behind the player, e.g. radius 4, slot 5 → side (2 − 1) × 3 =
        // 3 m, rear −2.5 − 1 × 2.2 = −4.7 m.
        float sideOffset = ((slot % 3) - 1) * syndicateFormationRadius * 0.75f;
        float rearOffset = -2.5f - ((slot % 4) * syndicateFormationRadius * 0.55f);
        try { Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, ally.Ped.Handle, player.Handle, sideOffset, rearOffset, 0.0f, 3.25f, -1, 2.0f, true); }
        catch { }
    }
}
