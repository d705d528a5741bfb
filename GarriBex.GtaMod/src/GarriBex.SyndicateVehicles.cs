/*
 * Runs the per-tick AI for gang members, their vehicles and police officers in the syndicate mode,
 * all reading the shared syndicateMembers, syndicateVehicles, syndicatePolice and
 * syndicatePoliceVehicles lists. On-foot members protect the player when allied, fight or approach
 * the nearest rival within the search radius, or regroup behind their team's first alive member.
 * Vehicles first get seats filled, then wait out a boarding delay, then pass a stuck check
 * (reverse-and-turn recovery, then optional abandonment) before being tasked to follow the player,
 * fetch a straggler, chase an enemy or wander. Members left on foot can take nearby untracked
 * vehicles, and untracked vehicles they drive are adopted into syndicateVehicles. Per-entity
 * LastTaskAt and BoardingStartedAt timestamps compared with Game.GameTime throttle retasking, and
 * each native call sits in an empty catch so a failed call only skips that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Handles each on-foot, non-allied member in one pass: fight or approach a nearby rival,
    /// otherwise regroup. Allied members are passed to FollowAndProtectPlayer with their list
    /// index, and members in any vehicle are left alone here.
    /// </summary>
    private void UpdateGangConflictAndRegroup()
    {
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member)) continue;
            if (IsPlayerAlly(member))
            {
                FollowAndProtectPlayer(member, i);
                continue;
            }

            bool inVehicle = false;
            try
            {
                inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, member.Ped.Handle, false);
            }
            catch
            {
            }
            // Members in vehicles are driven by UpdateSyndicateVehicles and
            // TaskVehicleOccupantsCombat, so no on-foot task is issued that would replace those
            // tasks.
            if (inVehicle)
            {
                continue;
            }

            // The nearest threat is engaged only inside syndicateGangSearchRadius; a farther or
            // missing threat falls through to the regroup logic below.
            ModePed enemy = NearestGangThreat(member.Ped.Position, member.Team);
            if (enemy != null && (enemy.Ped.Position - member.Ped.Position).Length() <= syndicateGangSearchRadius)
            {
                try
                {
                    if ((enemy.Ped.Position - member.Ped.Position).Length() <= syndicateEncounterDistance)
                    {
                        // Seeks cover instead of fighting when health is under 35% of max, e.g.
                        // max 200 and health 69 gives 69 < 70, so cover for 2600 ms; a
                        // non-positive max health always picks combat.
                        if (syndicateUseCover && member.Ped.MaxHealth > 0 && member.Ped.Health < member.Ped.MaxHealth * 0.35f)
                        {
                            Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, member.Ped.Handle, enemy.Ped.Handle, 2600, false);
                        }
                        else
                        {
                            Function.Call(Hash.TASK_COMBAT_PED, member.Ped.Handle, enemy.Ped.Handle, 0, 16);
                        }
                    }
                    else if (Game.GameTime - member.LastTaskAt >= syndicateNavigationRetaskMs)
                    {
                        Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, member.Ped.Handle, enemy.Ped.Position.X, enemy.Ped.Position.Y, enemy.Ped.Position.Z, 3.2f, syndicateNavigationRetaskMs + 900, HeadingToward(member.Ped.Position, enemy.Ped.Position), 2f);
                        member.LastTaskAt = Game.GameTime;
                    }
                }
                catch
                {
                }
                // A member with a rival in range never regroups this tick, even when the native
                // call above threw.
                continue;
            }

            // The team's first alive member is the regroup anchor; the anchor itself and disabled
            // regrouping are skipped.
            ModePed anchor = FirstAliveTeam(member.Team);
            if (!syndicateRegroupEnabled || anchor == null || anchor == member)
            {
                continue;
            }
            if ((anchor.Ped.Position - member.Ped.Position).Length() > syndicateRegroupDistance)
            {
                try
                {
                    // Formation offset from the list index: lateral (i % 3 - 1) * 2 gives -2, 0 or
                    // 2 m, and rearward -3 - (i % 4) * 1.5 gives -3 to -7.5 m, e.g. i = 5 gives
                    // (2, -4.5). This follow task is issued on every call while the member is
                    // beyond syndicateRegroupDistance, with no LastTaskAt check.
                    Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, member.Ped.Handle, anchor.Ped.Handle, (i % 3 - 1) * 2f, -3f - (i % 4 * 1.5f), 0f, 3f, -1, 2f, true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Moves each AI team's anchor, whom the regroup follow tasks trail. The anchor walks at the
    /// nearest enemy gang ped if one exists, otherwise it is re-sent on a patrol every 15 seconds.
    /// The team the player belongs to is skipped.
    /// </summary>
    private void UpdateSyndicateWalkingFormation()
    {
        // Teams are numbered from 1, so one gang means only team 1 and two gangs means teams 1 and
        // 2.
        int teamCount = syndicateTwoGangs ? 2 : 1;
        for (int team = 1; team <= teamCount; team++)
        {
            if (PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() == team)
            {
                continue;
            }
            ModePed anchor = FirstAliveTeam(team);
            if (anchor == null)
            {
                continue;
            }
            ModePed enemy = NearestEnemyGangPed(anchor.Ped.Position, team);
            if (enemy != null)
            {
                try
                {
                    // With an enemy present this untimed walk (timeout -1) is reissued on every
                    // call, without the 15 second gate used for patrols.
                    Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, anchor.Ped.Handle, enemy.Ped.Position.X, enemy.Ped.Position.Y, enemy.Ped.Position.Z, 2.7f, -1, anchor.Ped.Heading, 1f);
                }
                catch
                {
                }
                continue;
            }
            // One shared syndicateWalkTaskAt gates patrols for both teams, so each team is
            // retasked in the same call, e.g. a stamp at 10000 allows the next patrol once
            // GameTime exceeds 25000.
            if (syndicateWalkTaskAt == 0 || Game.GameTime - syndicateWalkTaskAt > 15000)
            {
                try
                {
                    // "territory" walks the anchor to modeCenter; any other style wanders, passing
                    // 6 as the wander task's float argument for "patrol" and 10 otherwise.
                    if (syndicatePatrolStyle == "territory")
                    {
                        Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, anchor.Ped.Handle, modeCenter.X, modeCenter.Y, modeCenter.Z, 2.1f, -1, anchor.Ped.Heading, 2f);
                    }
                    else
                    {
                        Function.Call(Hash.TASK_WANDER_STANDARD, anchor.Ped.Handle, syndicatePatrolStyle == "patrol" ? 6f : 10f, 10);
                    }
                }
                catch
                {
                }
            }
        }
        // The stamp is refreshed after the loop so both teams share the window, and it advances
        // even when no anchor was tasked.
        if (syndicateWalkTaskAt == 0 || Game.GameTime - syndicateWalkTaskAt > 15000)
        {
            syndicateWalkTaskAt = Game.GameTime;
        }
    }

    /// <summary>
    /// Fills seats on every call, then issues driving tasks to each live, non-abandoned, manned
    /// syndicate vehicle. The order is: stuck recovery, then following the player's vehicle for the
    /// player's team, then straggler pickup, enemy chase, or wandering.
    /// </summary>
    private void UpdateSyndicateVehicles()
    {
        AssignGangSeats();
        // Driving is held off for min(syndicateBoardingWaitMs, 2500) ms after boarding starts so
        // passengers can get in, e.g. a 4000 ms wait still starts driving after 2500 ms.
        if (Game.GameTime - syndicateBoardingStartedAt < Math.Min(syndicateBoardingWaitMs, 2500))
        {
            return;
        }

        // Any living officer or any tracked police vehicle makes enemy approaches use
        // syndicateEscapeSpeed and the alternate driving style.
        bool police = CountAlive(syndicatePolice) > 0 || syndicatePoliceVehicles.Count > 0;
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            ModeVehicle modeVehicle = syndicateVehicles[i];
            Vehicle vehicle = modeVehicle.Vehicle;
            if (!Exists(vehicle) || modeVehicle.Abandoned)
            {
                continue;
            }
            int driver = 0;
            try
            {
                // Seat -1 is the driver seat; a 0 handle means no driver, and such vehicles get no
                // task.
                driver = Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, vehicle.Handle, -1, false);
            }
            catch
            {
            }
            if (driver == 0)
            {
                continue;
            }
            // Stuck handling runs before any new task; when it returns true it has just reversed
            // or abandoned the vehicle, so nothing else is issued this call.
            if (RecoverOrAbandonStuckVehicle(modeVehicle, driver))
            {
                continue;
            }
            // The player's vehicle matters only when the player takes part in the mode.
            Vehicle playerVehicle = PlayerParticipatesInSyndicate() ? Game.Player.Character.CurrentVehicle : null;
            if (Exists(playerVehicle) && PlayerSyndicateTeam() == modeVehicle.Team)
            {
                if (Game.GameTime - modeVehicle.LastTaskAt < syndicateNavigationRetaskMs)
                {
                    continue;
                }
                try
                {
                    // Convoy spacing is clamped to at least 7, e.g. a configured 5 becomes 7, and
                    // the follow is reissued only after the retask interval.
                    Function.Call(Hash.TASK_VEHICLE_FOLLOW, driver, vehicle.Handle, playerVehicle.Handle, syndicateNormalSpeed, 786603, Math.Max(7f, syndicateConvoySpacing));
                    modeVehicle.LastTaskAt = Game.GameTime;
                }
                catch
                {
                }
                continue;
            }

            // A straggler found by FarthestOnFootStraggler takes priority over enemies for ground
            // vehicles, so the car goes back for members left behind.
            ModePed destination = syndicateRegroupEnabled ? FarthestOnFootStraggler(modeVehicle.Team, vehicle.Position) : null;
            ModePed enemy = NearestEnemyGangPed(vehicle.Position, modeVehicle.Team);
            float speed = police ? syndicateEscapeSpeed : syndicateNormalSpeed;
            // Between retasks the current drive task keeps running, but drive-by tasks for
            // passengers are still refreshed on every call while an enemy exists.
            if (Game.GameTime - modeVehicle.LastTaskAt < syndicateNavigationRetaskMs)
            {
                if (enemy != null && syndicateUseDriveBy)
                {
                    TaskVehicleOccupantsCombat(vehicle, modeVehicle.Team);
                }
                continue;
            }
            try
            {
                // Priority: straggler pickup for non-aircraft, aircraft chasing an enemy ped,
                // ground vehicles driving to the enemy's position (stop range 8, style switched
                // when police are present), else wandering at normal speed.
                if (destination != null && !IsAircraftModel(modeVehicle.Model))
                {
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, vehicle.Handle, destination.Ped.Position.X, destination.Ped.Position.Y, destination.Ped.Position.Z, syndicateNormalSpeed, 786603, 5f);
                }
                else if (enemy != null && IsAircraftModel(modeVehicle.Model))
                {
                    Function.Call(Hash.TASK_VEHICLE_CHASE, driver, enemy.Ped.Handle);
                }
                else if (enemy != null)
                {
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, vehicle.Handle, enemy.Ped.Position.X, enemy.Ped.Position.Y, enemy.Ped.Position.Z, speed, police ? 786468 : 786603, 8f);
                }
                else
                {
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, vehicle.Handle, syndicateNormalSpeed, 786603);
                }
                // LastTaskAt is stamped only when the native call succeeded, so a throwing call is
                // retried on the next call.
                modeVehicle.LastTaskAt = Game.GameTime;
            }
            catch
            {
            }
            if (enemy != null && syndicateUseDriveBy)
            {
                TaskVehicleOccupantsCombat(vehicle, modeVehicle.Team);
            }
        }
    }

    /// <summary>
    /// Returns true when it took control of the vehicle this call (recovery manoeuvre or
    /// abandonment), false otherwise. Progress means more than 3 m moved since LastPosition or a
    /// speed above 2; progress resets the baseline, the timer and RecoveryAttempts.
    /// </summary>
    private bool RecoverOrAbandonStuckVehicle(ModeVehicle mv, int driver)
    {
        if (mv == null || !Exists(mv.Vehicle) || driver == 0)
        {
            return false;
        }
        Vector3 pos = mv.Vehicle.Position;
        float moved = (pos - mv.LastPosition).Length();
        float speed = 0f;
        try
        {
            speed = Function.Call<float>(Hash.GET_ENTITY_SPEED, mv.Vehicle.Handle);
        }
        catch
        {
        }
        if (moved > 3f || speed > 2f)
        {
            mv.LastPosition = pos;
            mv.LastProgressAt = Game.GameTime;
            mv.RecoveryAttempts = 0;
            return false;
        }
        // On first observation only the baseline is recorded, so the stuck timeout counts from
        // now.
        if (mv.LastProgressAt == 0)
        {
            mv.LastProgressAt = Game.GameTime;
            mv.LastPosition = pos;
            return false;
        }
        if (Game.GameTime - mv.LastProgressAt < syndicateVehicleStuckTimeoutMs)
        {
            return false;
        }

        // Each attempt resets the timer and baseline, so the next attempt needs another full
        // syndicateVehicleStuckTimeoutMs without progress.
        mv.RecoveryAttempts++;
        mv.LastProgressAt = Game.GameTime;
        mv.LastPosition = pos;
        // Attempts alternate the turn: odd attempts add 38 degrees, even ones subtract 38, e.g.
        // with 2 allowed attempts the third timeout abandons the vehicle (when enabled). Each
        // attempt sets a backward speed of 4.5 and a 1300 ms temporary action 6.
        if (mv.RecoveryAttempts <= syndicateVehicleRecoveryAttempts)
        {
            try
            {
                Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, mv.Vehicle.Handle, -4.5f);
                mv.Vehicle.Heading = NormalizeHeading(mv.Vehicle.Heading + ((mv.RecoveryAttempts % 2 == 0 ? -38f : 38f)));
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver, mv.Vehicle.Handle, 6, 1300);
            }
            catch
            {
            }
            // Clearing LastTaskAt lets the next call reissue a driving task at once instead of
            // waiting for the retask interval.
            mv.LastTaskAt = 0;
            return true;
        }

        // With abandonment disabled the count keeps rising and the vehicle falls through to normal
        // tasking after every further timeout.
        if (!syndicateAbandonStuckVehicles)
        {
            return false;
        }
        // Abandoned vehicles are skipped by driving, seat assignment and TeamHasOpenVehicleSeat,
        // but IsSyndicateVehicleTracked still counts them, so stragglers will not steal them.
        mv.Abandoned = true;
        try
        {
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, mv.Vehicle.Handle, false, true, false);
        }
        catch
        {
        }
        EjectSyndicateOccupants(mv);
        QueueNotification("~y~STREET AI~w~ • veículo travado abandonado; equipe procurando outro carro");
        return true;
    }

    /// <summary>
    /// Picks the police or gang list from mv.Police and makes every live ped whose current vehicle
    /// handle equals this vehicle's leave it (flag 16). Their assignment and boarding timestamps
    /// are cleared so AssignGangSeats and the steal logic treat them as free at once.
    /// </summary>
    private void EjectSyndicateOccupants(ModeVehicle mv)
    {
        List<ModePed> pool = mv.Police ? syndicatePolice : syndicateMembers;
        for (int i = 0; i < pool.Count; i++)
        {
            ModePed member = pool[i];
            if (!ModePedAlive(member))
            {
                continue;
            }
            int current = 0;
            try
            {
                current = Function.Call<int>(Hash.GET_VEHICLE_PED_IS_IN, member.Ped.Handle, false);
            }
            catch
            {
            }
            if (current != mv.Vehicle.Handle)
            {
                continue;
            }
            try
            {
                Function.Call(Hash.TASK_LEAVE_VEHICLE, member.Ped.Handle, mv.Vehicle.Handle, 16);
            }
            catch
            {
            }
            member.AssignedVehicle = 0;
            member.BoardingStartedAt = 0;
            member.LastTaskAt = 0;
        }
    }

    /// <summary>
    /// Gives each passenger of this team in the vehicle a drive-by on its own nearest threat. The
    /// driver is skipped so the driving task stays intact. Range is at least 20, e.g. an encounter
    /// distance of 15 becomes 20.
    /// </summary>
    private void TaskVehicleOccupantsCombat(Vehicle vehicle, int team)
    {
        if (!Exists(vehicle))
        {
            return;
        }
        int driver = 0;
        try
        {
            driver = Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, vehicle.Handle, -1, false);
        }
        catch
        {
        }
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member) || member.Team != team || member.Ped.Handle == driver)
            {
                continue;
            }
            int inside = 0;
            try
            {
                inside = Function.Call<int>(Hash.GET_VEHICLE_PED_IS_IN, member.Ped.Handle, false);
            }
            catch
            {
            }
            if (inside != vehicle.Handle)
            {
                continue;
            }
            ModePed enemy = NearestGangThreat(member.Ped.Position, team);
            if (enemy == null)
            {
                continue;
            }
            try
            {
                Function.Call(Hash.TASK_VEHICLE_SHOOT_AT_PED, member.Ped.Handle, enemy.Ped.Handle, System.Math.Max(20f, syndicateEncounterDistance));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the on-foot team member farthest from the anchor, counting only members farther than
    /// syndicateRegroupDistance from it and within syndicateGangSearchRadius of the vehicle. The
    /// threshold starts at the regroup distance, so the anchor (distance 0) never qualifies, and
    /// null means nobody is stranded.
    /// </summary>
    private ModePed FarthestOnFootStraggler(int team, Vector3 vehiclePosition)
    {
        ModePed anchor = FirstAliveTeam(team);
        ModePed farthest = null;
        float farthestDistance = syndicateRegroupDistance;
        if (anchor == null)
        {
            return null;
        }
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member) || member.Team != team)
            {
                continue;
            }
            bool inVehicle = false;
            try
            {
                inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, member.Ped.Handle, false);
            }
            catch
            {
            }
            if (inVehicle)
            {
                continue;
            }
            float d = (member.Ped.Position - anchor.Ped.Position).Length();
            if (d > farthestDistance && (member.Ped.Position - vehiclePosition).Length() < syndicateGangSearchRadius)
            {
                farthestDistance = d;
                farthest = member;
            }
        }
        return farthest;
    }

    /// <summary>
    /// Sends on-foot members to the closest vehicle within 26 m when their team has no open seat or
    /// they are at least syndicateRegroupDistance from the anchor. Members still inside their
    /// boarding window are left alone.
    /// </summary>
    private void TryStealNearbyVehiclesForStragglers()
    {
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member))
            {
                continue;
            }
            bool inVehicle = false;
            try
            {
                inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, member.Ped.Handle, false);
            }
            catch
            {
            }
            if (inVehicle)
            {
                continue;
            }
            bool hasOpenSeat = TeamHasOpenVehicleSeat(member.Team);
            ModePed anchor = FirstAliveTeam(member.Team);
            // False when the team has no anchor or the member is the anchor, so the anchor only
            // steals when no team seat is open.
            bool farFromAnchor = anchor != null && anchor != member && (anchor.Ped.Position - member.Ped.Position).Length() >= syndicateRegroupDistance;
            if (hasOpenSeat && !farFromAnchor)
            {
                continue;
            }
            if (member.BoardingStartedAt > 0 && Game.GameTime - member.BoardingStartedAt < syndicateBoardingWaitMs)
            {
                continue;
            }
            try
            {
                int candidate = Function.Call<int>(Hash.GET_CLOSEST_VEHICLE, member.Ped.Position.X, member.Ped.Position.Y, member.Ped.Position.Z, 26f, 0, 70);
                if (candidate == 0)
                {
                    continue;
                }
                // Team and police vehicles are skipped, so a straggler never takes a vehicle the
                // mode already tracks, abandoned ones included.
                if (IsSyndicateVehicleTracked(candidate))
                {
                    continue;
                }
                // An occupied driver seat rules the vehicle out unless
                // syndicateStealOccupiedVehicles is set.
                bool driverSeatFree = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, candidate, -1, false);
                if (!driverSeatFree && !syndicateStealOccupiedVehicles)
                {
                    continue;
                }
                // Seat -1 is requested so the straggler drives; once seated,
                // AdoptDrivenAmbientVehicles starts tracking the vehicle.
                Function.Call(Hash.TASK_ENTER_VEHICLE, member.Ped.Handle, candidate, syndicateBoardingWaitMs, -1, 2.7f, 1, 0);
                member.AssignedVehicle = candidate;
                member.BoardingStartedAt = Game.GameTime;
                member.BoardingAttempts++;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// True on the first free seat of any live, non-abandoned team vehicle, checking seats -1 to
    /// cap - 2 where cap is min(occupancy, capacity), e.g. cap 4 checks seats -1, 0, 1 and 2.
    /// </summary>
    private bool TeamHasOpenVehicleSeat(int team)
    {
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            ModeVehicle mv = syndicateVehicles[i];
            if (mv.Team != team || !Exists(mv.Vehicle) || mv.Abandoned)
            {
                continue;
            }
            int cap = Math.Min(syndicateVehicleOccupancy, GetVehicleSeatCapacity(mv));
            for (int seat = -1; seat < cap - 1; seat++)
            {
                try
                {
                    if (Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, mv.Vehicle.Handle, seat, false))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Registers any untracked vehicle a member is driving as an ambient team vehicle so
    /// UpdateSyndicateVehicles tasks it. Passengers never trigger adoption.
    /// </summary>
    private void AdoptDrivenAmbientVehicles()
    {
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member))
            {
                continue;
            }
            Vehicle vehicle = null;
            try
            {
                vehicle = member.Ped.CurrentVehicle;
            }
            catch
            {
            }
            if (!Exists(vehicle) || IsSyndicateVehicleTracked(vehicle.Handle))
            {
                continue;
            }
            int driver = 0;
            try
            {
                driver = Function.Call<int>(Hash.GET_PED_IN_VEHICLE_SEAT, vehicle.Handle, -1, false);
            }
            catch
            {
            }
            if (driver != member.Ped.Handle)
            {
                continue;
            }
            ModeVehicle mv = new ModeVehicle(vehicle, "ambient", false, member.User, member.Nickname, member.Team);
            mv.Ambient = true;
            // The baseline and timestamp are seeded so stuck detection counts from adoption rather
            // than from zero.
            mv.LastPosition = vehicle.Position;
            mv.LastProgressAt = Game.GameTime;
            syndicateVehicles.Add(mv);
            member.BoardingStartedAt = 0;
            member.AssignedVehicle = vehicle.Handle;
            try
            {
                // The vehicle is marked as a mission entity and its engine is started.
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, vehicle.Handle, true, true, false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Matches a handle against both gang and police vehicle lists, ignoring vehicles that no
    /// longer exist; 0 is never tracked. Abandoned vehicles still count.
    /// </summary>
    private bool IsSyndicateVehicleTracked(int handle)
    {
        if (handle == 0)
        {
            return false;
        }
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            if (Exists(syndicateVehicles[i].Vehicle) && syndicateVehicles[i].Vehicle.Handle == handle)
            {
                return true;
            }
        }
        for (int i = 0; i < syndicatePoliceVehicles.Count; i++)
        {
            if (Exists(syndicatePoliceVehicles[i].Vehicle) && syndicatePoliceVehicles[i].Vehicle.Handle == handle)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For each on-foot member whose boarding window has ended, clears the old assignment and tries
    /// one new seat. Members of the player's team try the player's current vehicle first, then each
    /// team vehicle in list order, and stop at the first task issued.
    /// </summary>
    private void AssignGangSeats()
    {
        for (int i = 0; i < syndicateMembers.Count; i++)
        {
            ModePed member = syndicateMembers[i];
            if (!ModePedAlive(member))
            {
                continue;
            }
            bool inVehicle = false;
            try
            {
                inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, member.Ped.Handle, false);
            }
            catch
            {
            }
            if (inVehicle)
            {
                continue;
            }
            if (member.BoardingStartedAt > 0 && Game.GameTime - member.BoardingStartedAt < syndicateBoardingWaitMs)
            {
                continue;
            }
            member.AssignedVehicle = 0;
            member.BoardingStartedAt = 0;
            bool tasked = false;

            // Members of the player's gang try the player's current vehicle first (if enabled), then their team's vehicles.
            if (PlayerParticipatesInSyndicate() && syndicatePlayerAutoBoard && member.Team == PlayerSyndicateTeam())
            {
                Ped player = Game.Player.Character;
                Vehicle pv = player != null ? player.CurrentVehicle : null;
                if (Exists(pv))
                {
                    // Starting at seat 0 leaves the driver seat to the player, and capacity here
                    // is syndicateVehicleOccupancy without the seat-capacity clamp, e.g. 4 offers
                    // seats 0, 1 and 2.
                    tasked = TryTaskMemberEnterVehicle(member, pv, 0, syndicateVehicleOccupancy);
                }
            }
            for (int v = 0; v < syndicateVehicles.Count && !tasked; v++)
            {
                ModeVehicle mv = syndicateVehicles[v];
                if (mv.Team == member.Team && Exists(mv.Vehicle) && !mv.Abandoned)
                {
                    // Team vehicles start at seat -1 so a boarding member can become the driver.
                    tasked = TryTaskMemberEnterVehicle(member, mv.Vehicle, -1, Math.Min(syndicateVehicleOccupancy, GetVehicleSeatCapacity(mv)));
                }
            }
        }
    }

    /// <summary>
    /// Tasks the member into the first free seat from firstSeat to capacity - 2 and records the
    /// assignment. Capacity is raised to at least 1, e.g. capacity 1 with firstSeat -1 tries only
    /// the driver seat, while firstSeat 0 tries none. A throw while entering returns false without
    /// trying later seats.
    /// </summary>
    private bool TryTaskMemberEnterVehicle(ModePed member, Vehicle vehicle, int firstSeat, int capacity)
    {
        if (!ModePedAlive(member) || !Exists(vehicle))
        {
            return false;
        }
        capacity = Math.Max(1, capacity);
        for (int seat = firstSeat; seat < capacity - 1; seat++)
        {
            bool free = false;
            try
            {
                free = Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle.Handle, seat, false);
            }
            catch
            {
            }
            if (!free)
            {
                continue;
            }
            try
            {
                Function.Call(Hash.TASK_ENTER_VEHICLE, member.Ped.Handle, vehicle.Handle, syndicateBoardingWaitMs, seat, 2.5f, 1, 0);
                member.AssignedVehicle = vehicle.Handle;
                member.BoardingStartedAt = Game.GameTime;
                member.BoardingAttempts++;
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Tasks every live officer, then calls AssignPoliceSeatsAndChase for seats and vehicle chases.
    /// When the player is on team 0, officers escort the player; otherwise on-foot officers hunt
    /// gang members, or the player when none is found.
    /// </summary>
    private void UpdatePolicePursuit()
    {
        FirstAlive(syndicateMembers);
        Ped player = Game.Player.Character;
        // The player can be hunted only while taking part in the mode on a team above 0 and
        // existing in the world.
        bool playerHuntable = PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() > 0 && player != null && player.Exists();
        for (int i = 0; i < syndicatePolice.Count; i++)
        {
            ModePed officer = syndicatePolice[i];
            if (!ModePedAlive(officer))
            {
                continue;
            }
            bool inVehicle = false;
            try
            {
                inVehicle = Function.Call<bool>(Hash.IS_PED_IN_ANY_VEHICLE, officer.Ped.Handle, false);
            }
            catch
            {
            }

            if (PlayerParticipatesInSyndicate() && PlayerSyndicateTeam() == 0)
            {
                // An officer in a vehicle within 45 m of the on-foot player gets out, and does no
                // escorting until out.
                if (inVehicle && !Exists(player.CurrentVehicle) && (officer.Ped.Position - player.Position).Length() < 45f)
                {
                    try
                    {
                        Vehicle officerVehicle = officer.Ped.CurrentVehicle;
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, officer.Ped.Handle, officerVehicle.Handle, 0);
                    }
                    catch
                    {
                    }
                    continue;
                }
                FollowAndProtectPlayer(officer, i);
                continue;
            }
            if (!inVehicle)
            {
                ModePed target = NearestAliveModePed(officer.Ped.Position, syndicateMembers, null);
                // The nearest living gang member is preferred; the player is the fallback only
                // when no member is found and the player can be hunted.
                Ped chaseTarget = target == null && playerHuntable ? player : (target != null ? target.Ped : null);
                if (chaseTarget != null)
                {
                    try
                    {
                        if ((chaseTarget.Position - officer.Ped.Position).Length() <= syndicateEncounterDistance)
                        {
                            Function.Call(Hash.TASK_COMBAT_PED, officer.Ped.Handle, chaseTarget.Handle, 0, 16);
                        }
                        else if (Game.GameTime - officer.LastTaskAt >= syndicateNavigationRetaskMs)
                        {
                            // Same approach pattern as the gangs at speed 3.3: combat in encounter
                            // range, otherwise a walk reissued only after the retask interval.
                            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, officer.Ped.Handle, chaseTarget.Position.X, chaseTarget.Position.Y, chaseTarget.Position.Z, 3.3f, syndicateNavigationRetaskMs + 900, HeadingToward(officer.Ped.Position, chaseTarget.Position), 2f);
                            officer.LastTaskAt = Game.GameTime;
                        }
                    }
                    catch
                    {
                    }
                }
                else if (Game.GameTime - officer.LastTaskAt >= 10000)
                {
                    try
                    {
                        Function.Call(Hash.TASK_WANDER_STANDARD, officer.Ped.Handle, 6f, 10);
                        officer.LastTaskAt = Game.GameTime;
                    }
                    catch
                    {
                    }
                }
            }
        }
        AssignPoliceSeatsAndChase();
    }
}
