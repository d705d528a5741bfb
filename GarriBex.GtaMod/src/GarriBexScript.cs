/*
 * Runs the syndicate mode's gang-versus-police logic through native game calls. It seats police
 * officers in cruisers and tasks the drivers to chase a target. It applies requested weapons,
 * health, armor and repairs to gang members, picks teams and spawn centres, steers the spectator
 * camera focus and keeps map blips current. All methods share the partial class's lists
 * syndicateMembers, syndicatePolice, syndicateVehicles and syndicatePoliceVehicles, plus
 * timestamps compared against Game.GameTime. Most native calls sit in empty catch blocks, so an
 * entity that has vanished skips one step instead of aborting the whole pass. CleanupModeLists
 * prunes missing or long-dead entries, and ClearModeEntities deletes everything and resets the
 * mode's state fields.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    #region Syndicate / GTA online mode

    /// <summary>
    /// For each usable police vehicle it first fills free seats with officers on foot, then retasks
    /// the driver at most once per syndicateNavigationRetaskMs. The chase target is picked in this
    /// order: the player's car when the player is on team 0 and driving, then the gang vehicle,
    /// then the gang ped's position, otherwise a wander task.
    /// </summary>
    private void AssignPoliceSeatsAndChase()
    {
        Vehicle gangVehicle = null;
        // The player's own car counts as the gang vehicle only when the player belongs to a gang
        // team above 0. Otherwise the first syndicate vehicle with a driver is used.
        if (PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() > 0)
            gangVehicle = Game.Player.Character.CurrentVehicle;
        if (!Exists(gangVehicle))
            gangVehicle = FirstGangVehicleWithDriver();

        ModePed firstGangMember = FirstAlive(syndicateMembers);
        // With no living gang member, a gang-team player becomes the foot target. Otherwise the
        // first living member is the target, or null.
        Ped gangPed = (firstGangMember == null && PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() > 0)
            ? Game.Player.Character
            : (firstGangMember == null ? null : firstGangMember.Ped);
        // When this is true (team 0 player on foot), seat filling is skipped for every vehicle in
        // this pass.
        bool playerIndependent = PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() == 0 && !Exists(Game.Player.Character.CurrentVehicle);

        for (int i = 0; i < syndicatePoliceVehicles.Count; i++)
        {
            ModeVehicle pv = syndicatePoliceVehicles[i];
            Vehicle veh = pv.Vehicle;
            if (!Exists(veh) || pv.Abandoned)
                continue;

            // The seat count is capped by both the configured occupancy and the model's capacity.
            // For example, occupancy 4 on a 2-seat model gives 2.
            int occupancy = Math.Min(syndicateVehicleOccupancy, GetVehicleSeatCapacity(pv.Model));

            if (!playerIndependent)
            {
                // Seat indices start at -1, the driver seat, so an occupancy of 2 checks seats -1
                // and 0.
                for (int seat = -1; seat < occupancy - 1; seat++)
                {
                    bool seatFree = false;
                    try { seatFree = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, veh, seat, false); } catch { }
                    if (seatFree)
                    {
                        ModePed officer = FirstPoliceOnFoot();
                        // Only the first officer on foot is considered. If there is none, or that
                        // officer started boarding less than syndicateBoardingWaitMs ago, filling
                        // stops for this vehicle, so a walking officer is not sent to a second
                        // seat.
                        if (officer == null || (officer.BoardingStartedAt > 0 && Game.GameTime - officer.BoardingStartedAt < syndicateBoardingWaitMs))
                            break;
                        try
                        {
                            // The officer is marked as assigned and timestamped only if the task
                            // call does not throw.
                            Function.Call(Hash.TASK_ENTER_VEHICLE, officer.Ped, veh, syndicateBoardingWaitMs, seat, 2.5f, 1, 0);
                            officer.AssignedVehicle = veh.Handle;
                            officer.BoardingStartedAt = Game.GameTime;
                        }
                        catch { }
                    }
                }
            }

            int driver = 0;
            // A result of 0 means no driver, and such a vehicle gets no siren or driving task.
            try { driver = Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, veh, -1, false); } catch { }
            // When RecoverOrAbandonStuckVehicle returns true, the vehicle is skipped for this
            // pass.
            if (driver == 0 || RecoverOrAbandonStuckVehicle(pv, driver))
                continue;

            bool hasTarget = Exists(gangVehicle) || gangPed != null;
            // The siren follows whether any target exists and is set on every pass, before the
            // retask throttle below.
            try { if (syndicatePoliceSirenEnabled) Function.Call(Hash.SET_VEHICLE_SIREN, veh, hasTarget); } catch { }
            // LastTaskAt is written only after a task call succeeds, so a call that throws is
            // retried on the next pass instead of waiting a full interval.
            if (Game.GameTime - pv.LastTaskAt < syndicateNavigationRetaskMs)
                continue;

            if (PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() == 0 && Exists(Game.Player.Character.CurrentVehicle))
            {
                try
                {
                    // The follow distance never drops below 7 units, even when
                    // syndicateConvoySpacing is smaller.
                    Function.Call(Hash.TASK_VEHICLE_FOLLOW, driver, veh, Game.Player.Character.CurrentVehicle, syndicateNormalSpeed, 786603, Math.Max(7.0f, syndicateConvoySpacing));
                    pv.LastTaskAt = Game.GameTime;
                } catch { }
            }
            else if (Exists(gangVehicle))
            {
                try { Function.Call((Hash)0x3C08A8E30363B353, driver, gangVehicle); pv.LastTaskAt = Game.GameTime; } catch { }
            }
            else if (gangPed != null)
            {
                // The destination is a snapshot of the ped's current position, refreshed only when
                // the retask interval next allows.
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, veh, gangPed.Position.X, gangPed.Position.Y, gangPed.Position.Z, syndicateEscapeSpeed, 786468, 10.0f); pv.LastTaskAt = Game.GameTime; } catch { }
            }
            else
            {
                try { Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, veh, syndicateNormalSpeed, 786603); pv.LastTaskAt = Game.GameTime; } catch { }
            }
        }
    }

    /// <summary>
    /// Returns the first living officer in list order who is not in any vehicle. If the vehicle
    /// check throws, the officer counts as on foot.
    /// </summary>
    private ModePed FirstPoliceOnFoot()
    {
        for (int i = 0; i < syndicatePolice.Count; i++)
        {
            ModePed p = syndicatePolice[i];
            if (!ModePedAlive(p))
                continue;
            bool inVehicle = false;
            try { inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, p.Ped, false); } catch { }
            if (!inVehicle)
                return p;
        }
        return null;
    }

    /// <summary>
    /// Scans the same seat range as AssignPoliceSeatsAndChase and reports the first free seat,
    /// which is -1 when the driver seat is empty. On false, vehicle is null and seat is -2.
    /// </summary>
    private bool FindPoliceDispatchSeat(out Vehicle vehicle, out int seat)
    {
        vehicle = null; seat = -2;
        for (int i = 0; i < syndicatePoliceVehicles.Count; i++)
        {
            ModeVehicle pv = syndicatePoliceVehicles[i];
            if (!Exists(pv.Vehicle) || pv.Abandoned)
                continue;
            int occupancy = Math.Min(syndicateVehicleOccupancy, GetVehicleSeatCapacity(pv.Model));
            for (int s = -1; s < occupancy - 1; s++)
            {
                bool seatFree = false;
                try { seatFree = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, pv.Vehicle, s, false); } catch { }
                if (!seatFree)
                    continue;
                vehicle = pv.Vehicle;
                seat = s;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first syndicate vehicle, in list order, whose driver seat holds a ped.
    /// </summary>
    private Vehicle FirstGangVehicleWithDriver()
    {
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            Vehicle v = syndicateVehicles[i].Vehicle;
            if (!Exists(v))
                continue;
            try { if (Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, v, -1, false) != 0) return v; } catch { }
        }
        return null;
    }

    /// <summary>
    /// The weapon name is read from "model", then "weapon", then the default, and SafeWeaponName
    /// falls back to the default. Team 0 means every living member. The team is clamped to 0..2, so
    /// 5 becomes 2. Ammo defaults to 180 and is clamped to 1..9999.
    /// </summary>
    private void ApplySyndicateWeapon(Dictionary<string,object> p)
    {
        if (activeMode != MODE_SYNDICATE)
            return;
        string weapon = SafeWeaponName(GetString(p, "model", GetString(p, "weapon", syndicateDefaultWeapon)), syndicateDefaultWeapon);
        int ammo = Clamp(GetInt(p, "ammo", 180), 1, 9999);
        int team = Clamp(GetInt(p, "team", 0), 0, 2);
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed m = syndicateMembers[i];
            if (ModePedAlive(m) && (team <= 0 || m.Team == team))
                GiveModePedWeapon(m.Ped, weapon, ammo);
        }
    }

    /// <summary>
    /// The armor flag picks armor or health. The amount defaults to 50, is clamped to 1..1000, and
    /// the result is capped at 100 armor or MaxHealth. For example, health 150 of 200 plus 80 ends
    /// at 200.
    /// </summary>
    private void ApplySyndicateStat(Dictionary<string,object> p, bool armor)
    {
        if (activeMode != MODE_SYNDICATE)
            return;
        int amount = Clamp(GetInt(p, "amount", 50), 1, 1000);
        int team = Clamp(GetInt(p, "team", 0), 0, 2);
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed m = syndicateMembers[i];
            if (!ModePedAlive(m) || (team > 0 && m.Team != team))
                continue;
            try
            {
                if (armor) m.Ped.Armor = Math.Min(100, m.Ped.Armor + amount);
                else m.Ped.Health = Math.Min(m.Ped.MaxHealth, m.Ped.Health + amount);
            }
            catch { }
        }
    }

    private void RepairSyndicateVehicles()
    {
        if (activeMode != MODE_SYNDICATE)
            return;
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            Vehicle v = syndicateVehicles[i].Vehicle;
            if (!Exists(v)) continue;
            // Restores the body, the deformation and full engine health on each existing gang
            // vehicle.
            try { Function.Call(Hash.SET_VEHICLE_FIXED, v); Function.Call(Hash.SET_VEHICLE_DEFORMATION_FIXED, v); Function.Call(Hash.SET_VEHICLE_ENGINE_HEALTH, v, 1000.0f); } catch { }
        }
    }

    /// <summary>
    /// Removes up to count vehicles from the end of the list, stopping early if the list empties.
    /// Members still inside a vehicle are ordered out and moved beside it before it is deleted.
    /// </summary>
    private void RemoveSyndicateVehicles(int count)
    {
        if (activeMode != MODE_SYNDICATE)
            return;
        for (int i = 0; i < count && syndicateVehicles.Count > 0; i++)
        {
            int last = syndicateVehicles.Count - 1;
            Vehicle veh = syndicateVehicles[last].Vehicle;
            Vector3 fallbackPos = Exists(veh) ? veh.Position : ResolveSyndicateCenter();
            if (Exists(veh))
            {
                for (int j = 0; j < syndicateMembers.Count; j++)
                {
                    ModePed m = syndicateMembers[j];
                    if (!ModePedAlive(m)) continue;
                    int occ = 0; try { occ = Function.Call<int>(Hash.GET_VEHICLE_PED_IS_IN, m.Ped, false); } catch { }
                    if (occ != veh.Handle) continue;
                    // The offset spreads evacuees by member index: X is j%3-1 and Y is ±1, both 1
                    // unit up. For example, j=4 gives (0, -1, 1).
                    try { Function.Call(Hash.TASK_LEAVE_VEHICLE, m.Ped, veh, 16); m.Ped.Position = fallbackPos + new Vector3(j % 3 - 1, (j % 2 ) * 2 - 1, 1.0f); } catch { }
                }
            }
            SafeDelete(veh);
            syndicateVehicles.RemoveAt(last);
        }
        syndicateBoardingStartedAt = Game.GameTime;
    }

    /// <summary>
    /// Uses the heading of the first driven gang vehicle, then of the first living member, then of
    /// the player.
    /// </summary>
    private float LeadSyndicateHeading()
    {
        Vehicle v = FirstGangVehicleWithDriver();
        if (Exists(v)) return v.Heading;
        ModePed m = FirstAlive(syndicateMembers);
        if (m == null) return Game.Player.Character.Heading;
        return m.Ped.Heading;
    }

    /// <summary>
    /// Single-gang mode always returns 1. An explicit team of 1 or 2 wins. Otherwise a
    /// case-insensitive hash of the user (or of the nickname when the user is blank) gives the same
    /// team on every request. With no id at all, the team with fewer living members gets the ped,
    /// and a tie goes to team 1.
    /// </summary>
    private int ResolveSyndicateTeam(ModeSpawnRequest q)
    {
        if (!syndicateTwoGangs)
            return 1;
        int explicitTeam = GetInt(q.Params, "team", 0);
        if (explicitTeam == 1 || explicitTeam == 2)
            return explicitTeam;
        string stableId = string.IsNullOrWhiteSpace(q.User) ? q.Nickname : q.User;
        if (string.IsNullOrWhiteSpace(stableId))
        {
            int c1 = CountAliveTeam(1), c2 = CountAliveTeam(2);
            return c1 <= c2 ? 1 : 2;
        }
        int hash = 17;
        for (int i = 0; i < stableId.Length; i++)
            hash = unchecked(hash * 31 + char.ToLowerInvariant(stableId[i]));
        // Masking the sign bit keeps the modulo non-negative, so the result is always 1 or 2.
        return ((hash & int.MaxValue) % 2) + 1;
    }

    private int CountAliveTeam(int team)
    {
        int count = 0;
        for (int i = 0; i < syndicateMembers.Count; i++)
            if (ModePedAlive(syndicateMembers[i]) && syndicateMembers[i].Team == team)
                count++;
        return count;
    }

    private ModePed FirstAliveTeam(int team)
    {
        for (int i = 0; i < syndicateMembers.Count; i++)
            if (ModePedAlive(syndicateMembers[i]) && syndicateMembers[i].Team == team)
                return syndicateMembers[i];
        return null;
    }

    /// <summary>
    /// Averages the positions of the team's usable vehicles. If there are none, it averages the
    /// living members. If there are none of those either, it returns the stored anchor, and any
    /// team other than 2 gets the gang 1 anchor. For example, vehicles at (0,0,0) and (10,20,0)
    /// give (5,10,0).
    /// </summary>
    private Vector3 ResolveTeamSpawnCenter(int team)
    {
        if (!syndicateAnchorsReady)
            BuildSyndicateSpawnAnchors();
        Vector3 sum = Vector3.Zero;
        int count = 0;
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            ModeVehicle mv = syndicateVehicles[i];
            if (mv.Team != team || !Exists(mv.Vehicle) || mv.Abandoned) continue;
            sum += mv.Vehicle.Position;
            count++;
        }
        if (count == 0)
        {
            for (int i = 0; i < syndicateMembers.Count; i++)
            {
                ModePed m = syndicateMembers[i];
                if (!ModePedAlive(m) || m.Team != team) continue;
                sum += m.Ped.Position;
                count++;
            }
        }
        if (count <= 0)
            return team == 2 ? syndicateGang2Anchor : syndicateGang1Anchor;
        return sum * (1.0f / count);
    }

    /// <summary>
    /// Any team other than 1 maps to team 1's centre.
    /// </summary>
    private Vector3 ResolveEnemyTeamCenter(int team)
    {
        return ResolveTeamSpawnCenter(team == 1 ? 2 : 1);
    }

    /// <summary>
    /// If only one team has living members, its centre is returned. If both or neither do, the
    /// closer centre wins, and a tie goes to team 1.
    /// </summary>
    private Vector3 ResolveClosestGangCenter(Vector3 from)
    {
        bool has1 = CountAliveTeam(1) > 0, has2 = CountAliveTeam(2) > 0;
        Vector3 g1 = ResolveTeamSpawnCenter(1), g2 = ResolveTeamSpawnCenter(2);
        if (has1 && !has2) return g1;
        if (has2 && !has1) return g2;
        return (g1 - from).Length() <= (g2 - from).Length() ? g1 : g2;
    }

    /// <summary>
    /// Uses the first usable police vehicle, then the first living officer, then the police anchor.
    /// </summary>
    private Vector3 ResolvePoliceSpawnCenter()
    {
        if (!syndicateAnchorsReady)
            BuildSyndicateSpawnAnchors();
        for (int i = 0; i < syndicatePoliceVehicles.Count; i++)
            if (Exists(syndicatePoliceVehicles[i].Vehicle) && !syndicatePoliceVehicles[i].Abandoned)
                return syndicatePoliceVehicles[i].Vehicle.Position;
        ModePed p = FirstAlive(syndicatePolice);
        if (p == null) return syndicatePoliceAnchor;
        return p.Ped.Position;
    }

    /// <summary>
    /// 0 degrees points along +Y. A delta of (1,0) gives atan2(-1,0) = -90 before NormalizeHeading.
    /// Deltas under 0.01 return 0 because their angle is meaningless.
    /// </summary>
    private float HeadingToward(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        if (delta.Length() < 0.01f)
            return 0.0f;
        return NormalizeHeading((float)(Math.Atan2(-delta.X, delta.Y) * 180.0 / Math.PI));
    }

    private ModePed NearestEnemyGangPed(Vector3 from, int team)
    {
        ModePed best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed m = syndicateMembers[i];
            if (!ModePedAlive(m) || m.Team == team) continue;
            float d = (m.Ped.Position - from).Length();
            if (d < bestDist)
            {
                bestDist = d;
                best = m;
            }
        }
        return best;
    }

    /// <summary>
    /// Starts from the nearest enemy gang member, and a living officer replaces it only when
    /// strictly closer.
    /// </summary>
    private ModePed NearestGangThreat(Vector3 from, int team)
    {
        ModePed best = NearestEnemyGangPed(from, team);
        float bestDist = best == null ? float.MaxValue : (best.Ped.Position - from).Length();
        for (int i = 0; i < syndicatePolice.Count; i++)
        {
            ModePed cop = syndicatePolice[i];
            if (!ModePedAlive(cop)) continue;
            float d = (cop.Ped.Position - from).Length();
            if (d < bestDist)
            {
                bestDist = d;
                best = cop;
            }
        }
        return best;
    }

    /// <summary>
    /// The focus is picked in this order. First, the midpoint of the closest pair of opposing gang
    /// members under 160 units apart. Next, if police are included, the midpoint of the first
    /// officer whose nearest gang member is within max(220, twice syndicateEncounterDistance).
    /// After that, a cycle over team and police centres. Last, modeCenter.
    /// </summary>
    private Vector3 ResolveSyndicateActionFocus(int now)
    {
        ModePed bestA = null, bestB = null;
        float bestDist = 160.0f;
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed a = syndicateMembers[i];
            if (!ModePedAlive(a)) continue;
            // Each pair is measured from both sides, and the loop over members makes the cost
            // quadratic.
            ModePed b = NearestEnemyGangPed(a.Ped.Position, a.Team);
            if (b == null) continue;
            float d = (a.Ped.Position - b.Ped.Position).Length();
            if (d < bestDist)
            {
                bestDist = d; bestA = a; bestB = b;
            }
        }
        if (bestA != null && bestB != null)
        {
            syndicateCameraFocus = (bestA.Ped.Position + bestB.Ped.Position) * 0.5f;
            syndicateCameraFocusAt = now;
            return syndicateCameraFocus;
        }
        if (syndicateCameraIncludePolice)
        {
            for (int p = 0; p < syndicatePolice.Count; p++)
            {
                ModePed cop = syndicatePolice[p];
                if (!ModePedAlive(cop)) continue;
                ModePed suspect = NearestAliveModePed(cop.Ped.Position, syndicateMembers, null);
                if (suspect == null) continue;
                float d = (suspect.Ped.Position - cop.Ped.Position).Length();
                if (d < Math.Max(220.0f, syndicateEncounterDistance * 2.0f))
                {
                    syndicateCameraFocus = (cop.Ped.Position + suspect.Ped.Position) * 0.5f;
                    syndicateCameraFocusAt = now;
                    return syndicateCameraFocus;
                }
            }
        }
        // A new cycle anchor is chosen only after syndicateCameraSwitchMs has passed since the
        // last focus change. Until then, the previous focus is kept.
        if (syndicateCameraFocusAt == 0 || now - syndicateCameraFocusAt >= syndicateCameraSwitchMs)
        {
            List<Vector3> anchors = new List<Vector3>();
            if (CountAliveTeam(1) > 0) anchors.Add(ResolveTeamSpawnCenter(1));
            if (CountAliveTeam(2) > 0) anchors.Add(ResolveTeamSpawnCenter(2));
            if (syndicateCameraIncludePolice && (CountAlive(syndicatePolice) > 0 || CountValidModeVehicles(syndicatePoliceVehicles) > 0)) anchors.Add(ResolvePoliceSpawnCenter());
            if (anchors.Count > 0)
            {
                // The index is incremented before use, so with two anchors and the cycle at 0 the
                // first pick is index 1.
                syndicateCameraCycle = (syndicateCameraCycle + 1) % anchors.Count;
                syndicateCameraFocus = anchors[syndicateCameraCycle];
                syndicateCameraFocusAt = now;
            }
            else
            {
                // syndicateCameraFocusAt is not updated here, so the next call tries the anchors
                // again.
                syndicateCameraFocus = modeCenter;
            }
        }
        // A zero vector is treated as unset and replaced by modeCenter.
        return syndicateCameraFocus == Vector3.Zero ? modeCenter : syndicateCameraFocus;
    }

    /// <summary>
    /// Inverse of HeadingToward: heading 0 gives (0,1,0) and heading 90 gives (-1,0,0).
    /// </summary>
    private static Vector3 HeadingForward(float heading)
    {
        float r = heading * (float)Math.PI / 180.0f;
        return new Vector3(-(float)Math.Sin(r), (float)Math.Cos(r), 0.0f);
    }

    /// <summary>
    /// Only living player allies join the player's group, and they are pinned so they never leave
    /// it.
    /// </summary>
    private void AttachAllyToPlayerGroup(ModePed ally)
    {
        if (!ModePedAlive(ally) || !IsPlayerAlly(ally))
            return;
        try
        {
            int group = Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle);
            Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, ally.Ped, group);
            Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, ally.Ped, true);
        }
        catch { }
    }

    /// <summary>
    /// A blip is created only when member.Blip is 0, and colour, scale and range are re-applied on
    /// every call. Any failure resets the handle to 0 so a later refresh retries. Police colouring
    /// takes precedence over team colouring.
    /// </summary>
    private void EnsureSyndicateBlip(ModePed member)
    {
        if (member == null || !ModePedAlive(member) || !syndicateShowFactionBlips)
            return;
        try
        {
            if (member.Blip == 0) member.Blip = Function.Call<int>(Hash.ADD_BLIP_FOR_ENTITY, member.Ped);
            if (member.Blip != 0)
            {
                int colour = member.Police ? 3 : (member.Team == 2 ? 2 : 27);
                Function.Call(Hash.SET_BLIP_COLOUR, member.Blip, colour);
                Function.Call(Hash.SET_BLIP_SCALE, member.Blip, 0.72f);
                Function.Call(Hash.SET_BLIP_AS_SHORT_RANGE, member.Blip, false);
            }
        }
        catch { member.Blip = 0; }
    }

    private void RemoveSyndicateBlip(ModePed member)
    {
        if (member == null || member.Blip == 0)
            return;
        try { Function.Call(Hash.REMOVE_BLIP, member.Blip); } catch { }
        member.Blip = 0;
    }

    /// <summary>
    /// Runs at most every 1500 ms unless force is set. When faction blips are turned off, it
    /// removes existing blips instead.
    /// </summary>
    private void RefreshSyndicateBlips(bool force = false)
    {
        if (!force && Game.GameTime - lastSyndicateBlipRefreshAt < 1500)
            return;
        lastSyndicateBlipRefreshAt = Game.GameTime;
        for (int i = 0; i < syndicateMembers.Count; i++)
            if (syndicateShowFactionBlips) EnsureSyndicateBlip(syndicateMembers[i]); else RemoveSyndicateBlip(syndicateMembers[i]);
        for (int i = 0; i < syndicatePolice.Count; i++)
            if (syndicateShowFactionBlips) EnsureSyndicateBlip(syndicatePolice[i]); else RemoveSyndicateBlip(syndicatePolice[i]);
    }

    /// <summary>
    /// Dead gang members are removed after 4000 ms and dead police after 3000 ms. Vehicles and
    /// props are only dropped from their lists once they no longer exist; nothing is deleted for
    /// them here.
    /// </summary>
    private void CleanupModeLists()
    {
        CleanupPedList(orbitFighters, orbitDeadCleanupMs);
        CleanupPedList(syndicateMembers, 4000);
        CleanupPedList(syndicatePolice, 3000);
        for (int i = syndicateVehicles.Count - 1; i >= 0; i--) if (!Exists(syndicateVehicles[i].Vehicle)) syndicateVehicles.RemoveAt(i);
        for (int i = syndicatePoliceVehicles.Count - 1; i >= 0; i--) if (!Exists(syndicatePoliceVehicles[i].Vehicle)) syndicatePoliceVehicles.RemoveAt(i);
        for (int i = modeProps.Count - 1; i >= 0; i--) if (!Exists(modeProps[i])) modeProps.RemoveAt(i);
    }

    private void CleanupPedList(List<ModePed> list, int delay)
    {
        // Iterates backwards so that RemoveAt does not shift unvisited entries.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            ModePed m = list[i];
            if (!Exists(m.Ped)) { RemoveSyndicateBlip(m); list.RemoveAt(i); continue; }
            // A failed health read counts as dead. DeadAt is stamped the first time the ped is
            // seen dead, and the ped is deleted once delay has elapsed from that stamp.
            bool dead = false; try { dead = m.Ped.IsDead || m.Ped.Health <= 0; } catch { dead = true; }
            if (dead)
            {
                if (m.DeadAt == 0) m.DeadAt = Game.GameTime;
                if (Game.GameTime - m.DeadAt >= delay)
                {
                    RemoveSyndicateBlip(m);
                    SafeDelete(m.Ped);
                    list.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Setting syndicateAnchorsReady to false makes the next team or police centre lookup rebuild
    /// the spawn anchors.
    /// </summary>
    private void ClearModeEntities()
    {
        modeSpawnQueue.Clear();
        DeletePedList(orbitFighters);
        DeletePedList(syndicateMembers);
        DeletePedList(syndicatePolice);
        DeleteVehicleList(syndicateVehicles);
        DeleteVehicleList(syndicatePoliceVehicles);
        for (int i = modeProps.Count - 1; i >= 0; i--) SafeDelete(modeProps[i]);
        modeProps.Clear();
        orbitHadMultipleOwners = false;
        orbitVictoryCandidateAt = 0;
        orbitVictoryOwner = "";
        orbitCelebrationUntil = 0;
        orbitAudioPlayed = false;
        syndicateBoardingStartedAt = 0;
        syndicateWalkTaskAt = 0;
        syndicateCameraFocus = Vector3.Zero;
        syndicateCameraRenderedFocus = Vector3.Zero;
        syndicateCameraFocusAt = 0;
        syndicateCameraCycle = 0;
        syndicateHelicopterDispatched = false;
        syndicateAnchorsReady = false;
        lastSyndicateBlipRefreshAt = 0;
    }

    private void DeletePedList(List<ModePed> list)
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            RemoveSyndicateBlip(list[i]);
            SafeDelete(list[i].Ped);
        }
        list.Clear();
    }

    private void DeleteVehicleList(List<ModeVehicle> list)
    {
        for (int i = list.Count - 1; i >= 0; i--) SafeDelete(list[i].Vehicle);
        list.Clear();
    }

    private void SafeDelete(Entity e)
    {
        try { if (Exists(e)) e.Delete(); } catch { }
    }

    /// <summary>
    /// Null, missing, or any exception while reading the ped all count as not alive.
    /// </summary>
    private bool ModePedAlive(ModePed m)
    {
        try { return m != null && Exists(m.Ped) && !m.Ped.IsDead && m.Ped.Health > 0; }
        catch { return false; }
    }

    private int CountAlive(List<ModePed> list)
    {
        int count = 0;
        for (int i = 0; i < list.Count; i++) if (ModePedAlive(list[i])) count++;
        return count;
    }

    private ModePed FirstAlive(List<ModePed> list)
    {
        for (int i = 0; i < list.Count; i++) if (ModePedAlive(list[i])) return list[i];
        return null;
    }

    /// <summary>
    /// Returns an empty string when nobody in the list is alive.
    /// </summary>
    private string FirstAliveOwner(List<ModePed> list)
    {
        ModePed m = FirstAlive(list);
        return m == null ? "" : m.User;
    }

    /// <summary>
    /// Maps an owner id to the nickname of a living orbit fighter with the same owner
    /// (case-insensitive). If there is no match, the id itself is returned.
    /// </summary>
    private string DisplayOwner(string owner)
    {
        for (int i = 0; i < orbitFighters.Count; i++)
            if (ModePedAlive(orbitFighters[i]) && SameOwner(orbitFighters[i].User, owner)) return orbitFighters[i].Nickname;
        return owner;
    }

    /// <summary>
    /// Null counts as empty, so null and "" match.
    /// </summary>
    private bool SameOwner(string a, string b)
    {
        return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private int DistinctAliveOwners(List<ModePed> list)
    {
        HashSet<string> owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Members without a user are counted by nickname, and the set ignores case, so "Ann" and
        // "ann" count once.
        for (int i = 0; i < list.Count; i++) if (ModePedAlive(list[i])) owners.Add(string.IsNullOrWhiteSpace(list[i].User) ? list[i].Nickname : list[i].User);
        return owners.Count;
    }

    private bool HasQueuedKind(string kind)
    {
        // Kinds are compared with ordinal, case-sensitive equality.
        for (int i = 0; i < modeSpawnQueue.Count; i++) if (modeSpawnQueue[i].Kind == kind) return true;
        return false;
    }

    /// <summary>
    /// A null or blank excludedOwner turns off the exclusion. On equal distances, the earlier list
    /// entry is kept.
    /// </summary>
    private ModePed NearestAliveModePed(Vector3 from, List<ModePed> list, string excludedOwner)
    {
        ModePed best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < list.Count; i++)
        {
            ModePed m = list[i];
            if (!ModePedAlive(m)) continue;
            if (!string.IsNullOrWhiteSpace(excludedOwner) && SameOwner(m.User, excludedOwner)) continue;
            float d = (m.Ped.Position - from).Length();
            if (d < bestDist) { bestDist = d; best = m; }
        }
        return best;
    }

    #endregion
}
