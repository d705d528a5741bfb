/*
 * Turns mode-specific viewer actions into timed spawn requests on the shared modeSpawnQueue, then
 * drains that queue a few entries per call to create peds and vehicles for the orbit and syndicate
 * modes. QueueModeAction picks a kind and quantity, QueueModeSpawns expands and caps the count and
 * staggers due times, and ProcessModeSpawns hands each due request to a TrySpawn method. A spawner
 * returns true to consume its request and false to have it retried later. Spawners read and extend
 * the shared mode lists, and a member spawn can push a transport vehicle request onto the same
 * queue.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    /// <summary>
    /// Matches the action string and hands off to a spawn or stat method; unknown actions do
    /// nothing. Fighter, member, vehicle and police actions return early unless their mode is
    /// active, but obstacle, remove and the Apply/Repair calls are not gated here.
    /// </summary>
    private void QueueModeAction(string action, Dictionary<string, object> p)
    {
        if (action == "mode.orbit.fighter")
        {
            if (activeMode != MODE_ORBIT) return;
            QueueModeSpawns(MODE_ORBIT, p, Clamp(GetInt(p, "quantity", 1), 1, 100));
        }
        else if (action == "mode.orbit.heal") ApplyOrbitStat(p, false);
        else if (action == "mode.orbit.armor") ApplyOrbitStat(p, true);
        else if (action == "mode.orbit.weapon") ApplyOrbitWeapon(p);
        else if (action == "mode.orbit.accuracy") ApplyOrbitAccuracy(p);
        else if (action == "mode.syndicate.member")
        {
            if (activeMode != MODE_SYNDICATE) return;
            QueueModeSpawns("syndicateMember", p, Clamp(GetInt(p, "quantity", 1), 1, 100));
        }
        else if (action == "mode.syndicate.vehicle")
        {
            if (activeMode != MODE_SYNDICATE) return;
            // Only team 2 uses the gang-2 vehicle as default; any other team value, including the
            // missing default 0, uses syndicateDefaultVehicle.
            string defaultVehicle = GetInt(p, "team", 0) == 2 ? syndicateGang2Vehicle : syndicateDefaultVehicle;
            string vehicle = SafeModeModel(GetString(p, "model", defaultVehicle), defaultVehicle);
            int requested = Clamp(GetInt(p, "quantity", 1), 1, 20);

            // The queued count is raised to cover every alive member not already seated. Example:
            // 4-seat model, two live 4-seat vehicles (8 seats), 13 alive members gives ceil(5 / 4)
            // = 2, so a request for 1 becomes 2.
            int seats = Math.Max(1, GetVehicleSeatCapacity(vehicle));
            int occupied = 0;
            for (int i = 0; i < syndicateVehicles.Count; i++)
                if (Exists(syndicateVehicles[i].Vehicle)) occupied += Math.Max(1, GetVehicleSeatCapacity(syndicateVehicles[i].Model));
            int aliveMembers = CountAlive(syndicateMembers);
            int needed = (int)Math.Ceiling(Math.Max(0, aliveMembers - occupied) / (float)seats);

            // The params are copied so that overwriting "model" leaves the caller's dictionary
            // unchanged.
            Dictionary<string, object> vehicleParams =
                new Dictionary<string, object>(p);
            vehicleParams["model"] = vehicle;
            QueueModeSpawns("syndicateVehicle", vehicleParams, Math.Max(requested, needed));
            syndicateBoardingStartedAt = Game.GameTime;
        }
        else if (action == "mode.syndicate.armedVehicle" || action == "mode.syndicate.aircraft")
        {
            if (activeMode != MODE_SYNDICATE) return;
            Dictionary<string, object> vehicleParams =
                new Dictionary<string, object>(p);
            // The vehicleClass tag lets TrySpawnSyndicateVehicle drop the request at spawn time if
            // that category has been disabled in the meantime.
            vehicleParams["vehicleClass"] = action == "mode.syndicate.aircraft" ? "air" : "armed";
            string fallback = action == "mode.syndicate.aircraft" ? PickModelFromPool(syndicateAircraftPool, syndicateDefaultVehicle) : PickModelFromPool(syndicateArmedVehiclePool, syndicateDefaultVehicle);
            vehicleParams["model"] = SafeModeModel(GetString(p, "model", fallback), fallback);
            QueueModeSpawns("syndicateVehicle", vehicleParams, Clamp(GetInt(p, "quantity", 1), 1, 20));
            syndicateBoardingStartedAt = Game.GameTime;
        }
        else if (action == "mode.syndicate.weapon") ApplySyndicateWeapon(p);
        else if (action == "mode.syndicate.heal") ApplySyndicateStat(p, false);
        else if (action == "mode.syndicate.armor") ApplySyndicateStat(p, true);
        else if (action == "mode.syndicate.repair") RepairSyndicateVehicles();
        else if (action == "mode.syndicate.police")
        {
            if (activeMode != MODE_SYNDICATE) return;
            QueueModeSpawns("police", p, Clamp(GetInt(p, "quantity", 1), 1, 32));
        }
        else if (action == "mode.syndicate.policeVehicle")
        {
            if (activeMode != MODE_SYNDICATE) return;
            QueueModeSpawns("policeVehicle", p, Clamp(GetInt(p, "quantity", 1), 1, 16));
        }
        else if (action == "mode.syndicate.obstacle") QueueModeSpawns("obstacle", p, Clamp(GetInt(p, "quantity", 1), 1, 12));
        else if (action == "mode.syndicate.removeVehicle") RemoveSyndicateVehicles(Clamp(GetInt(p, "quantity", 1), 1, 20));
    }

    /// <summary>
    /// One unit of quantity can expand into several requests. Example with a size of 5: "squad" or
    /// "group" turns quantity 2 into 10, while "mixed" uses max(2, (5 + 1) / 2) = 3 per unit,
    /// giving 6.
    /// </summary>
    private void QueueModeSpawns(string kind, Dictionary<string, object> p, int quantity) {
        int expanded = quantity;
        if (kind == MODE_ORBIT && (orbitSpawnMode == "squad" || orbitSpawnMode == "group"))
            expanded = quantity * orbitSquadSize;
        else if (kind == MODE_ORBIT && orbitSpawnMode == "mixed")
            expanded = quantity * Math.Max(2, (orbitSquadSize + 1) / 2);
        else if (kind == "syndicateMember" && (syndicateMemberSpawnMode == "squad" || syndicateMemberSpawnMode == "group"))
            expanded = quantity * syndicateMemberGroupSize;
        else if (kind == "syndicateMember" && syndicateMemberSpawnMode == "mixed")
            expanded = quantity * Math.Max(2, (syndicateMemberGroupSize + 1) / 2);
        else if (kind == "police" && (syndicatePoliceSpawnMode == "vehicle" || syndicatePoliceSpawnMode == "mixed"))
            expanded = quantity * syndicatePoliceGroupSize;

        // The expanded count is clamped to LiveMessageQueueLimit, then to the free room below 1024
        // queued entries, and any overflow is counted. Example: 1020 queued and 10 wanted gives 4
        // queued and 6 added to droppedSpawnRequests.
        quantity = Clamp(expanded, 1, LiveMessageQueueLimit);
        int queueCapacity = Math.Max(0, 1024 - modeSpawnQueue.Count);
        int allowed = Math.Min(quantity, queueCapacity);
        if (allowed < quantity) droppedSpawnRequests += (quantity - allowed);

        // The owner is taken from the "_source" keys first, then from plain "user" and "nickname".
        // A blank nickname falls back to the user, and then to "viewer".
        string user = GetString(p, "_sourceUser", GetString(p, "user", "viewer"));
        string nickname = GetString(p, "_sourceNickname", GetString(p, "nickname", user));
        if (string.IsNullOrWhiteSpace(nickname)) nickname = user;
        if (string.IsNullOrWhiteSpace(nickname)) nickname = "viewer";
        // Request i falls due at now + i * delay. For police, the dispatch delay is split across
        // the group size with a floor of 90 ms, so 600 ms over a group of 4 spaces them 150 ms
        // apart.
        int delay = kind == MODE_ORBIT ? orbitSpawnDelayMs
            : kind == "police" ? Math.Max(90, syndicateDispatchDelayMs / Math.Max(1, syndicatePoliceGroupSize))
            : 90;
        for (int i = 0; i < allowed; i++)
            modeSpawnQueue.Add(new ModeSpawnRequest(kind, new Dictionary<string, object>(p), user, nickname, Game.GameTime + (i * delay)));
    }

    private void ProcessModeSpawns()
    {
        // When no automatic mode is running, every pending request is discarded instead of being
        // kept for later.
        if (!IsAutomaticMode())
        {
            modeSpawnQueue.Clear();
            return;
        }
        int processed = 0;
        // The loop walks backward so that RemoveAt(i) never shifts an entry that has not been
        // visited yet. At most two due entries are handled per call, and entries that are not yet
        // due do not count toward that limit.
        for (int i = modeSpawnQueue.Count - 1; i >= 0 && processed < 2; i--)
        {
            ModeSpawnRequest q = modeSpawnQueue[i];
            if (Game.GameTime < q.DueAt) continue;
            bool ok = false;
            try
            {
                // A kind whose mode is no longer active falls through to ok = true and is removed
                // without spawning. An exception is reported as MODE_SPAWN_ERROR and also removes
                // the request, so a throwing request is never retried.
                if (q.Kind == MODE_ORBIT && activeMode == MODE_ORBIT) ok = TrySpawnOrbitFighter(q);
                else if (q.Kind == "syndicateMember" && activeMode == MODE_SYNDICATE) ok = TrySpawnSyndicateMember(q);
                else if (q.Kind == "syndicateVehicle" && activeMode == MODE_SYNDICATE) ok = TrySpawnSyndicateVehicle(q, false);
                else if (q.Kind == "police" && activeMode == MODE_SYNDICATE) ok = TrySpawnPolice(q);
                else if (q.Kind == "policeVehicle" && activeMode == MODE_SYNDICATE) ok = TrySpawnSyndicateVehicle(q, true);
                else if (q.Kind == "obstacle" && activeMode == MODE_SYNDICATE) ok = TrySpawnSyndicateObstacle(q);
                else ok = true;
            }
            catch (Exception ex) { SendEvent("MODE_SPAWN_ERROR", SafeMessage(ex.Message)); ok = true; }
            if (ok) modeSpawnQueue.RemoveAt(i);
            else
            {
                // A failed attempt is retried 90 ms later. The request is removed on its 30th
                // failure.
                q.Attempts++;
                if (q.Attempts >= 30) modeSpawnQueue.RemoveAt(i);
                else q.DueAt = Game.GameTime + 90;
            }
            processed++;
        }
    }

    /// <summary>
    /// Returns false without requesting when the model name is invalid or not in the game's CD
    /// image. Otherwise it requests the model with a 60 timeout and reports whether it has loaded;
    /// a false result makes the caller's request retry.
    /// </summary>
    private bool TryLoadModeModel(string name, out Model model)
    {
        model = new Model(name);
        if (!model.IsValid || !model.IsInCdImage) return false;
        model.Request(60);
        return model.IsLoaded;
    }

    private Vector3 NextOrbitSpawnPosition(out float heading) {
        // The counter advances on every call, so the "cardinal" and "teams" placements depend on
        // how many fighters have been spawned so far.
        int sequence = orbitSpawnSequence++;
        float angle;
        float spawnRadius;
        if (orbitSpawnPattern == "cardinal") {
            // Sequences 0 to 3 land at 0, 90, 180 and 270 degrees, and then the cycle repeats,
            // with a radius of at least 3.
            angle = (sequence % 4) * ((float)Math.PI / 2f);
            spawnRadius = Math.Max(3f, orbitSpawnRadius);
        } else if (orbitSpawnPattern == "teams") {
            // Blocks of orbitSquadSize consecutive spawns share a side, alternating between angle
            // 0 and pi, with up to ±0.325 radians of jitter. With a squad size of 3, sequences 0
            // to 2 go to one side and 3 to 5 to the opposite side.
            angle = ((sequence / Math.Max(1, orbitSquadSize)) % 2 == 0 ? 0f : (float)Math.PI) + (((float)random.NextDouble() - 0.5f) * 0.65f);
            spawnRadius = Math.Max(3f, orbitSpawnRadius * 0.82f);
        } else {
            angle = (float)(random.NextDouble() * Math.PI * 2.0);
            // "scatter" can place a fighter anywhere from the center out to max(2, radius). Any
            // other pattern keeps it between 2 and 2 + max(1, radius - 2) from the center.
            spawnRadius = orbitSpawnPattern == "scatter"
                ? (float)random.NextDouble() * Math.Max(2f, orbitSpawnRadius)
                : 2f + ((float)random.NextDouble() * Math.Max(1f, orbitSpawnRadius - 2f));
        }
        // A heading h faces (-sin h, cos h), so adding 90 degrees points the fighter back toward
        // the center.
        heading = NormalizeHeading(angle * 180f / (float)Math.PI + 90f);
        // The spawn point is lifted 1 unit above modeCenter's height.
        return modeCenter + new Vector3((float)Math.Cos(angle) * spawnRadius, (float)Math.Sin(angle) * spawnRadius, 1f);
    }

    private bool TrySpawnOrbitFighter(ModeSpawnRequest q)
    {
        CleanupModeLists();
        // A full roster or a null ped returns true, so the request is consumed rather than
        // retried; only a model that fails to load returns false.
        if (CountAlive(orbitFighters) >= orbitMaxFighters) return true;
        string model = SafeModeModel(GetString(q.Params, "model", orbitDefaultModel), orbitDefaultModel);
        Model loaded;
        if (!TryLoadModeModel(model, out loaded)) return false;
        try
        {
            float heading;
            Vector3 position = NextOrbitSpawnPosition(out heading);
            Ped ped = World.CreatePed(loaded, position, heading);
            if (ped == null) return true;
            ConfigureModePed(ped, GetInt(q.Params, "health", orbitHealth), orbitArmor, SafeWeaponName(GetString(q.Params, "weapon", orbitDefaultWeapon), orbitDefaultWeapon), orbitAccuracy, orbitCombatAbility);
            try
            {
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 5, orbitAllowMelee);
                // Aggression of 70 or more maps to movement 3, 35 to 69 maps to 2, and lower
                // values map to 1. Combat range of 120 or more maps to 2, 55 to 119 maps to 1, and
                // lower values map to 0.
                Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, orbitAggression >= 70 ? 3 : orbitAggression >= 35 ? 2 : 1);
                Function.Call(Hash.SET_PED_COMBAT_RANGE, ped.Handle, orbitCombatRange >= 120f ? 2 : orbitCombatRange >= 55f ? 1 : 0);
            }
            catch { }
            orbitFighters.Add(new ModePed(ped, q.User, q.Nickname, model, false, 0));
            // The multiple-owner flag latches to true once two distinct owners are alive. The
            // victory and celebration state is cleared because a new fighter reopens the round.
            orbitHadMultipleOwners = DistinctAliveOwners(orbitFighters) > 1 || orbitHadMultipleOwners;
            orbitVictoryCandidateAt = 0;
            orbitVictoryOwner = "";
            orbitCelebrationUntil = 0;
            orbitAudioPlayed = false;
            return true;
        }
        finally { try { loaded.MarkAsNoLongerNeeded(); } catch { } }
    }

    private bool TrySpawnSyndicateMember(ModeSpawnRequest q)
    {
        CleanupModeLists();
        if (CountAlive(syndicateMembers) >= syndicateMaxMembers) return true;
        int team = ResolveSyndicateTeam(q);
        string defaultModel = team == 2 ? syndicateGang2Model : syndicateDefaultModel;
        string defaultWeapon = team == 2 ? syndicateGang2Weapon : syndicateDefaultWeapon;
        string model = SafeModeModel(GetString(q.Params, "model", defaultModel), defaultModel);
        Model loaded;
        if (!TryLoadModeModel(model, out loaded)) return false;
        try
        {
            // Placement spirals out from the team's spawn center by the team's current alive
            // count. Each index turns by a fixed angle step, and the radius cycles through five
            // rings: index 0 sits at 2.5, index 4 at 8.1, and index 5 back at 2.5.
            int teamIndex = CountAliveTeam(team);
            float angle = teamIndex * 2.399963229728653f;
            float radius = 2.5f + ((teamIndex % 5) * 1.4f);
            Vector3 position = ResolveTeamSpawnCenter(team) + new Vector3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 1f);
            float heading = HeadingToward(position, ResolveEnemyTeamCenter(team));
            // Collision is requested at the spawn point before the ped is created there.
            try { Function.Call(Hash.REQUEST_COLLISION_AT_COORD, position.X, position.Y, position.Z); } catch { }
            Ped ped = World.CreatePed(loaded, position, heading);
            if (ped == null) return true;
            string weapon = SafeWeaponName(GetString(q.Params, "weapon", defaultWeapon), defaultWeapon);
            ConfigureModePed(ped, GetInt(q.Params, "health", syndicateHealth), syndicateArmor, weapon, syndicateGangAccuracy, syndicateGangCombatAbility);
            try
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
                Function.Call(Hash.SET_ENTITY_LOAD_COLLISION_FLAG, ped.Handle, true, 1);
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, team == 2 ? syndicateGang2RelationshipGroup : syndicateGang1RelationshipGroup);
                Function.Call(Hash.SET_PED_KEEP_TASK, ped.Handle, true);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            }
            catch { }
            ModePed member = new ModePed(ped, q.User, q.Nickname, model, false, team);
            member.LastPosition = ped.Position;
            member.LastProgressAt = Game.GameTime;
            syndicateMembers.Add(member);
            EnsureSyndicateBlip(member);
            if (IsPlayerAlly(member)) AttachAllyToPlayerGroup(member);
            // Seats only count for live, non-abandoned vehicles of the same team, each capped at
            // syndicateVehicleOccupancy. Example: occupancy 4, one 8-seat van and 9 alive members
            // leaves 5 waiting, so "auto" asks for transport; "always" asks whenever 1 or more are
            // waiting.
            int occupied = 0;
            for (int i = 0; i < syndicateVehicles.Count; i++) if (syndicateVehicles[i].Team == team && Exists(syndicateVehicles[i].Vehicle) && !syndicateVehicles[i].Abandoned) occupied += Math.Min(syndicateVehicleOccupancy, GetVehicleSeatCapacity(syndicateVehicles[i]));
            int membersWaiting = Math.Max(0, CountAliveTeam(team) - occupied);
            bool needsTransport = (syndicateSpawnWithVehicle == "always" && membersWaiting > 0) || (syndicateSpawnWithVehicle == "auto" && membersWaiting >= syndicateVehicleOccupancy);
            // Only one syndicateVehicle request is kept pending at a time, whatever its team.
            bool alreadyQueued = HasQueuedKind("syndicateVehicle");
            if (needsTransport && !alreadyQueued) {
                Dictionary<string, object> vehicleParams = new Dictionary<string, object>(q.Params);
                vehicleParams["model"] = team == 2 ? syndicateGang2Vehicle : syndicateDefaultVehicle;
                vehicleParams["team"] = team;
                // This request is added directly, so it skips the capacity caps and drop counting
                // in QueueModeSpawns, and it falls due STUDIO_LEASE_GRACE_SECONDS after the
                // current game time.
                modeSpawnQueue.Add(new ModeSpawnRequest("syndicateVehicle", vehicleParams, q.User, q.Nickname, Game.GameTime + STUDIO_LEASE_GRACE_SECONDS));
            }
            return true;
        }
        finally { try { loaded.MarkAsNoLongerNeeded(); } catch { } }
    }

    private void ConfigureModePed(Ped ped, int health, int armor, string weapon, int accuracy = 40, int ability = 2)
    {
        // Health is clamped to 100–2000 and used for both max and current health. Armor is clamped
        // to 1000, but at most 100 is applied to the ped.
        health = Clamp(health, 100, 2000);
        armor = Clamp(armor, 0, 1000);
        try { ped.MaxHealth = health; ped.Health = health; ped.Armor = Math.Min(100, armor); } catch { }
        try
        {
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, ped.Handle, Clamp(ability, 0, 2));
            Function.Call(Hash.SET_PED_ACCURACY, ped.Handle, Clamp(accuracy, 0, 100));
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 5, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 46, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped.Handle, true);
        }
        catch { }
        GiveModePedWeapon(ped, weapon, 240);
    }

    private void GiveModePedWeapon(Ped ped, string weapon, int ammo)
    {
        if (!Exists(ped)) return;
        // Falls back to WEAPON_PISTOL and gives 240 rounds when called from ConfigureModePed.
        string resolved = SafeWeaponName(weapon, "WEAPON_PISTOL");
        try { Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, Game.GenerateHash(resolved), Clamp(ammo, 1, 9999), false, true); } catch { }
    }

    /// <summary>
    /// Returns the seat count for the named model, at least 1, or 4 if the native call throws.
    /// </summary>
    private int GetVehicleSeatCapacity(string modelName) {
        try {
            int modelHash = Game.GenerateHash(modelName);
            return Math.Max(1, Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, modelHash));
        } catch { return 4; }
    }

    /// <summary>
    /// A null vehicle counts as 1 seat. A live vehicle is measured by its current entity model, and
    /// otherwise the stored model name is used.
    /// </summary>
    private int GetVehicleSeatCapacity(ModeVehicle vehicle) {
        if (vehicle == null) return 1;
        try {
            if (Exists(vehicle.Vehicle)) {
                int liveModel = Function.Call<int>(Hash.GET_ENTITY_MODEL, vehicle.Vehicle.Handle);
                return Math.Max(1, Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, liveModel));
            }
        } catch {}
        return GetVehicleSeatCapacity(vehicle.Model);
    }

    private bool TrySpawnSyndicateVehicle(ModeSpawnRequest q, bool police)
    {
        // Police vehicles use team 0 and skip pool picking, so an empty model falls back to
        // syndicatePoliceVehicle through SafeModeModel.
        int team = police ? 0 : ResolveSyndicateTeam(q);
        string defaultModel = police ? syndicatePoliceVehicle : team == 2 ? syndicateGang2Vehicle : syndicateDefaultVehicle;
        string configuredModel = GetString(q.Params, "model", "").Trim();
        string vehicleClass = GetString(q.Params, "vehicleClass", "").Trim().ToLowerInvariant();
        // A disabled aircraft or armed class returns true, which drops the request instead of
        // retrying it.
        if (!police && vehicleClass == "air" && !syndicateEnableAircraft) return true;
        if (!police && vehicleClass == "armed" && !syndicateEnableArmedVehicles) return true;
        if (string.IsNullOrWhiteSpace(configuredModel)) {
            if (!police && vehicleClass == "air" && syndicateEnableAircraft) configuredModel = PickModelFromPool(syndicateAircraftPool, defaultModel);
            else if (!police && vehicleClass == "armed" && syndicateEnableArmedVehicles) configuredModel = PickModelFromPool(syndicateArmedVehiclePool, defaultModel);
            else if (!police) configuredModel = PickModelFromPool(syndicateVehiclePool, defaultModel);
        }
        string model = SafeModeModel(configuredModel, defaultModel);
        Model loaded;
        if (!TryLoadModeModel(model, out loaded)) return false;
        try
        {
            // The slot index is the current size of the target list, so each new vehicle takes the
            // next formation slot.
            int index = police ? syndicatePoliceVehicles.Count : syndicateVehicles.Count;

            Vector3 center = police
                ? ResolvePoliceSpawnCenter()
                : ResolveTeamSpawnCenter(team);

            Vector3 enemyCenter = police
                ? ResolveClosestGangCenter(center)
                : ResolveEnemyTeamCenter(team);

            // Calcula o heading do centro de spawn até o grupo adversário.
            float heading = HeadingToward(center, enemyCenter);

            Vector3 forward = HeadingForward(heading);
            // side is forward rotated 90 degrees in the ground plane.
            Vector3 side = new Vector3(forward.Y, -forward.X, 0f);

            // Cada veículo fica um pouco recuado em relação ao centro, alternando os lados.
            Vector3 desired = center
                - (forward * (8f + ((index % 5) * 7f)))
                + (side * ((index % 2 == 0 ? -1f : 1f) * (4f + ((index / 2) % 3) * 3f)));

            bool aircraft = IsAircraftModel(model);
            float vehicleHeading = heading;
            Vector3 spawnPosition = desired;

            // Aircraft skip the road search and spawn 22, 27 or 32 units above their slot, cycling
            // with the index. Ground vehicles need a road node close enough to the slot, or the
            // request is retried.
            if (aircraft && syndicateEnableAircraft)
            {
                spawnPosition = desired + new Vector3(0f, 0f, 22f + (index % 3) * 5f);
            }
            else if (!FindRoadSpawn(desired, out spawnPosition, out vehicleHeading))
            {
                return false;
            }

            try
            {
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, spawnPosition.X, spawnPosition.Y, spawnPosition.Z);
            }
            catch { }

            Vehicle vehicle = World.CreateVehicle(loaded, spawnPosition, vehicleHeading);
            // A null vehicle consumes the request without adding anything to a list.
            if (vehicle == null) return true;

            try
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
                Function.Call(Hash.SET_ENTITY_LOAD_COLLISION_FLAG, vehicle.Handle, true, 1);

                // Garante que ele saia com o motor ligado para acompanhar imediatamente.
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, vehicle.Handle, true, true, false);

                if (police && syndicatePoliceSirenEnabled) {
                    Function.Call(Hash.SET_VEHICLE_SIREN, vehicle.Handle, true);
                    Function.Call(Hash.SET_VEHICLE_HAS_MUTED_SIRENS, vehicle.Handle, false);
                }

                if (aircraft) {
                    // Aircraft are created with a forward speed of 18 rather than from rest.
                    Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, vehicle.Handle, 18f);
                }
            }
            catch { }

            // Police vehicles are owned by the fixed "POLICE" identity rather than by the viewer
            // who asked for them.
            ModeVehicle live = new ModeVehicle(vehicle, model, police, police ? "POLICE" : q.User, police ? "POLÍCIA" : q.Nickname, team);
            live.LastPosition = vehicle.Position;
            live.LastProgressAt = Game.GameTime;

            if (police) syndicatePoliceVehicles.Add(live);
            else syndicateVehicles.Add(live);

            syndicateBoardingStartedAt = Game.GameTime;
            return true;
        }
        finally
        {
            try { loaded.MarkAsNoLongerNeeded(); } catch { }
        }
    }

    /// <summary>
    /// Returns true for helicopter or plane models, and false if the native check throws.
    /// </summary>
    private bool IsAircraftModel(string modelName) {
        int hash = Game.GenerateHash(modelName);
        try { return Function.Call<bool>(Hash.IS_THIS_MODEL_A_HELI, hash) || Function.Call<bool>(Hash.IS_THIS_MODEL_A_PLANE, hash); }
        catch { return false; }
    }

    private bool FindRoadSpawn(Vector3 desired, out Vector3 position, out float heading)
    {
        if (!FindRoadSpawnUnbounded(desired, out position, out heading)) return false;
        // A rua encontrada deve estar perto do centro do grupo; não aceitar uma rua distante no mapa.
        return (position - desired).Length() <= syndicateRoadSpawnRadius;
    }

    /// <summary>
    /// When no node is found, the out values stay at the desired point and the player's heading, or
    /// 0 if there is no player character. The node search takes the first closest vehicle node
    /// around the desired point and returns its position and heading.
    /// </summary>
    private bool FindRoadSpawnUnbounded(Vector3 desired, out Vector3 position, out float heading)
    {
        position = desired;
        heading = Game.Player.Character == null ? 0f : Game.Player.Character.Heading;
        try
        {
            using (OutputArgument pos = new OutputArgument())
            using (OutputArgument head = new OutputArgument())
            using (OutputArgument lanes = new OutputArgument())
            {
                if (Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING, desired.X, desired.Y, desired.Z, 1, pos, head, lanes, 1, 3f, 0f))
                {
                    position = pos.GetResult<Vector3>();
                    heading = head.GetResult<float>();
                    return true;
                }
            }
        }
        catch { }
        return false;
    }
}
