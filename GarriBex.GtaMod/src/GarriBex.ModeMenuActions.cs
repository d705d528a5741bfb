/*
 * Applies F11 menu input to the settings and actions of the two gameplay modes, orbit and
 * syndicate. Each menu entry is addressed by a category index and an item index.
 * ChangeAutomaticMenuItem steps a setting by a signed delta, clamping or cycling it, and calls
 * MarkMenuSettingChanged only when it recognises the entry. ActivateAutomaticMenuItem handles
 * selection: it queues spawn, heal, repair or cleanup actions, with parameters from F11ModeParams
 * tagged as coming from the menu. Any entry that is not an action goes back to
 * ChangeAutomaticMenuItem with a delta of +1.
 */
using System.Collections.Generic;
using System.Media;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{

    /// <summary>
    /// Each branch multiplies delta by that setting's own step and clamps the result, so repeated
    /// presses stop at the bound. For example, orbitHealth at 1975 with delta +1 becomes 2000, and
    /// one more press gives 2025, which is clamped back to 2000. Toggles flip whatever the sign of
    /// delta. Any category and item pair not listed returns early, so nothing is marked as changed.
    /// </summary>
    private void ChangeAutomaticMenuItem(int c, int i, int delta)
    {
        // If neither orbit nor syndicate is active, the final else returns before
        // MarkMenuSettingChanged.
        if (activeMode == MODE_ORBIT)
        {
            // Orbit category 1 holds fighter and arena settings. Items 4 and 5 are absent because
            // they are actions handled in ActivateAutomaticMenuItem, so they reach the final else
            // return here.
            if (c == 1)
            {
                // Spawn radius moves in 0.5 steps between 3 and 40. For example, 39.8 plus 0.5
                // gives 40.3, which is clamped to 40. The preset, spawn-mode and pattern items
                // cycle through fixed string lists in CycleStringValue.
                if (i == 0) orbitMaxFighters = Clamp(orbitMaxFighters + delta, 2, 128); else if (i == 1) orbitHealth = Clamp(orbitHealth + delta * 25, 100, 2000); else if (i == 2) orbitArmor = Clamp(orbitArmor + delta * 10, 0, 1000); else if (i == 3) orbitSpawnRadius = ClampF(orbitSpawnRadius + delta * 0.5f, 3f, 40f);
                else if (i == 6) orbitArenaPreset = CycleStringValue(orbitArenaPreset, delta, "current", "lsia", "maze", "sandy", "zancudo", "custom");
                else if (i == 7) orbitTeleportToArena = !orbitTeleportToArena;
                else if (i == 8) orbitArenaRadius = ClampF(orbitArenaRadius + delta * 2f, 8f, 150f);
                else if (i == 9) orbitSpawnMode = CycleStringValue(orbitSpawnMode, delta, "solo", "squad", "mixed");
                else if (i == 10) orbitSpawnPattern = CycleStringValue(orbitSpawnPattern, delta, "ring", "scatter", "cardinal", "teams");
                else if (i == 11) orbitSquadSize = Clamp(orbitSquadSize + delta, 2, 12);
                else if (i == 12) orbitAggression = Clamp(orbitAggression + delta * 5, 0, 100);
                else if (i == 13) orbitCoverChance = Clamp(orbitCoverChance + delta * 5, 0, 100);
                else if (i == 14) orbitFlankChance = Clamp(orbitFlankChance + delta * 5, 0, 100);
                else if (i == 15) orbitRetreatHealthPercent = Clamp(orbitRetreatHealthPercent + delta * 5, 5, 90);
                else if (i == 16) orbitCombatRange = ClampF(orbitCombatRange + delta * 5f, 10f, 300f);
                else if (i == 17) orbitAllowMelee = !orbitAllowMelee;
                else return;
            }
            else if (c == 2)
            {
                // Orbit category 2 covers the camera, HUD and nameplates. HUD side ignores delta
                // and swaps between "left" and "right". Scale and opacity move in 0.05 steps, and
                // the font index stays within 0 to 7.
                if (i == 0) orbitCameraRadius = ClampF(orbitCameraRadius + delta, 7f, 80f); else if (i == 1) orbitCameraHeight = ClampF(orbitCameraHeight + delta * 0.5f, 1f, 40f); else if (i == 2) orbitCameraSpeed = ClampF(orbitCameraSpeed + delta, 1f, 80f);
                else if (i == 3) orbitCameraMode = CycleModeCamera(orbitCameraMode, delta, true);
                else if (i == 4) orbitShowHud = !orbitShowHud;
                else if (i == 5) orbitHudSide = orbitHudSide == "left" ? "right" : "left";
                else if (i == 6) orbitHudScale = ClampF(orbitHudScale + delta * 0.05f, 0.6f, 1.4f);
                else if (i == 7) orbitHudOpacity = ClampF(orbitHudOpacity + delta * 0.05f, 0.25f, 1.0f);
                else if (i == 8) orbitShowNameplates = !orbitShowNameplates;
                else if (i == 9) orbitNameplateScale = ClampF(orbitNameplateScale + delta * 0.05f, 0.55f, 1.4f);
                else if (i == 10) orbitNameplateOpacity = ClampF(orbitNameplateOpacity + delta * 0.05f, 0.25f, 1.0f);
                else if (i == 11) orbitNameplateDistance = ClampF(orbitNameplateDistance + delta * 5f, 20f, 250f);
                else if (i == 12) orbitHudFont = Clamp(orbitHudFont + delta, 0, 7);
                else if (i == 13) orbitHudAccent = CycleHudAccent(orbitHudAccent, delta);
                else if (i == 14) orbitNameplateShowCard = !orbitNameplateShowCard;
                else if (i == 15) orbitNameplateShowHealth = !orbitNameplateShowHealth;
                else if (i == 16) orbitNameplateShowWeapon = !orbitNameplateShowWeapon;
                else if (i == 17) orbitNameplateShowTeam = !orbitNameplateShowTeam;
                else return;
            }
            else if (c == 3)
            {
                // Both delays move in 500 ms steps within 500 to 30000 ms. Item 5 of this category
                // is the celebration trigger in ActivateAutomaticMenuItem, so it returns here
                // without marking a change.
                if (i == 0) orbitDeadCleanupMs = Clamp(orbitDeadCleanupMs + delta * 500, 500, 30000); else if (i == 1) orbitVictoryDelayMs = Clamp(orbitVictoryDelayMs + delta * 500, 500, 30000);
                else if (i == 2) orbitCelebrationEnabled = !orbitCelebrationEnabled;
                else if (i == 3) orbitVictoryAudioVolume = ClampF(orbitVictoryAudioVolume + delta * 0.05f, 0f, 1f);
                else return;
            }
            else return;
        }
        else if (activeMode == MODE_SYNDICATE)
        {
            // Syndicate category 2 has no settings here because all of its items are actions. It
            // falls to the outer else return when called from ActivateAutomaticMenuItem.
            if (c == 1)
            {
                // Escape speed uses the current normal speed as its lower bound. For example, with
                // normal at 20 and escape at 18, a +1 press gives 19, which is raised to 20. The
                // bound is only applied when escape speed itself is stepped. Boarding wait moves
                // in 500 ms steps between 1000 and 20000.
                if (i == 0) syndicateMaxMembers = Clamp(syndicateMaxMembers + delta, 1, 128); else if (i == 1) syndicateHealth = Clamp(syndicateHealth + delta * 25, 100, 2000); else if (i == 2) syndicateArmor = Clamp(syndicateArmor + delta * 10, 0, 1000); else if (i == 3) syndicateNormalSpeed = ClampF(syndicateNormalSpeed + delta, 4f, 50f); else if (i == 4) syndicateEscapeSpeed = ClampF(syndicateEscapeSpeed + delta, syndicateNormalSpeed, 80f); else if (i == 5) syndicateFormationRadius = ClampF(syndicateFormationRadius + delta * 0.5f, 1f, 20f); else if (i == 6) syndicateBoardingWaitMs = Clamp(syndicateBoardingWaitMs + delta * 500, 1000, 20000);
                else if (i == 7) CycleSyndicatePlayerRole(delta);
                else if (i == 8) syndicatePlayerAlliesFollow = !syndicatePlayerAlliesFollow;
                else if (i == 9) syndicatePlayerAlliesProtect = !syndicatePlayerAlliesProtect;
                else if (i == 10) syndicatePlayerAutoBoard = !syndicatePlayerAutoBoard;
                else if (i == 11) syndicatePlayerProtectionRadius = ClampF(syndicatePlayerProtectionRadius + delta * 5f, 20f, 250f);
                else if (i == 12) syndicateMemberSpawnMode = CycleStringValue(syndicateMemberSpawnMode, delta, "solo", "group", "mixed");
                else if (i == 13) syndicateMemberGroupSize = Clamp(syndicateMemberGroupSize + delta, 2, 12);
                else if (i == 14) syndicateSpawnWithVehicle = CycleStringValue(syndicateSpawnWithVehicle, delta, "never", "auto", "always");
                else if (i == 15) syndicatePatrolStyle = CycleStringValue(syndicatePatrolStyle, delta, "patrol", "territory", "convoy", "aggressive");
                else if (i == 16) syndicateGangCombatAbility = Clamp(syndicateGangCombatAbility + delta, 0, 2);
                else if (i == 17) syndicateUseCover = !syndicateUseCover;
                else if (i == 18) syndicateUseDriveBy = !syndicateUseDriveBy;
                else if (i == 19) syndicateKeepFormationInCombat = !syndicateKeepFormationInCombat;
                else if (i == 20) syndicateVehicleOccupancy = Clamp(syndicateVehicleOccupancy + delta, 1, 8);
                else if (i == 21) syndicateRegroupEnabled = !syndicateRegroupEnabled;
                else if (i == 22) syndicateAutoStartForces = !syndicateAutoStartForces;
                else if (i == 23) syndicateInitialGangSize = Clamp(syndicateInitialGangSize + delta, 1, 12);
                else if (i == 24) syndicateGangSpawnSeparation = ClampF(syndicateGangSpawnSeparation + delta * 50f, 300f, 3000f);
                else if (i == 25) syndicateEncounterDistance = ClampF(syndicateEncounterDistance + delta * 5f, 25f, 250f);
                else if (i == 26) syndicateVehicleStuckTimeoutMs = Clamp(syndicateVehicleStuckTimeoutMs + delta * 500, 3000, 20000);
                else if (i == 27) { syndicateShowFactionBlips = !syndicateShowFactionBlips; RefreshSyndicateBlips(true); }
                else return;
            }
            else if (c == 3)
            {
                // Police items 1 to 4 are actions in ActivateAutomaticMenuItem and fall through to
                // return. Dispatch delay steps by 100 ms between 100 and 10000, and the helicopter
                // threshold can be set to 0.
                if (i == 0) syndicateMaxPolice = Clamp(syndicateMaxPolice + delta, 0, 64);
                else if (i == 5) syndicatePoliceSpawnMode = CycleStringValue(syndicatePoliceSpawnMode, delta, "foot", "vehicle", "mixed");
                else if (i == 6) syndicatePoliceGroupSize = Clamp(syndicatePoliceGroupSize + delta, 1, 8);
                else if (i == 7) syndicateDispatchDelayMs = Clamp(syndicateDispatchDelayMs + delta * 100, 100, 10000);
                else if (i == 8) syndicateHelicopterSupportThreshold = Clamp(syndicateHelicopterSupportThreshold + delta, 0, 32);
                else if (i == 9) syndicatePoliceCombatAbility = Clamp(syndicatePoliceCombatAbility + delta, 0, 2);
                else if (i == 10) syndicatePoliceUseVehicles = !syndicatePoliceUseVehicles;
                else if (i == 11) syndicateInitialPoliceSize = Clamp(syndicateInitialPoliceSize + delta, 1, 12);
                else if (i == 12) syndicatePoliceSpawnDistance = ClampF(syndicatePoliceSpawnDistance + delta * 50f, 500f, 3000f);
                else if (i == 13) syndicatePoliceAlwaysVehicle = !syndicatePoliceAlwaysVehicle;
                else if (i == 14) syndicatePoliceSirenEnabled = !syndicatePoliceSirenEnabled;
                else return;
            }
            else if (c == 4)
            {
                // Syndicate category 4 mirrors the orbit camera and HUD category with
                // syndicate-specific bounds. It adds the camera switch interval (500 ms steps,
                // 1500 to 30000), whether police are included, and smoothness (0.05 to 1).
                if (i == 0) syndicateCameraRadius = ClampF(syndicateCameraRadius + delta, 8f, 100f); else if (i == 1) syndicateCameraHeight = ClampF(syndicateCameraHeight + delta * 0.5f, 2f, 50f); else if (i == 2) syndicateCameraSpeed = ClampF(syndicateCameraSpeed + delta, 1f, 60f);
                else if (i == 3) syndicateCameraMode = CycleModeCamera(syndicateCameraMode, delta, false);
                else if (i == 4) syndicateShowHud = !syndicateShowHud;
                else if (i == 5) syndicateHudSide = syndicateHudSide == "left" ? "right" : "left";
                else if (i == 6) syndicateHudScale = ClampF(syndicateHudScale + delta * 0.05f, 0.6f, 1.4f);
                else if (i == 7) syndicateHudOpacity = ClampF(syndicateHudOpacity + delta * 0.05f, 0.25f, 1.0f);
                else if (i == 8) syndicateShowNameplates = !syndicateShowNameplates;
                else if (i == 9) syndicateNameplateScale = ClampF(syndicateNameplateScale + delta * 0.05f, 0.55f, 1.4f);
                else if (i == 10) syndicateNameplateOpacity = ClampF(syndicateNameplateOpacity + delta * 0.05f, 0.25f, 1.0f);
                else if (i == 11) syndicateNameplateDistance = ClampF(syndicateNameplateDistance + delta * 5f, 20f, 250f);
                else if (i == 12) syndicateHudFont = Clamp(syndicateHudFont + delta, 0, 7);
                else if (i == 13) syndicateHudAccent = CycleHudAccent(syndicateHudAccent, delta);
                else if (i == 14) syndicateNameplateShowCard = !syndicateNameplateShowCard;
                else if (i == 15) syndicateNameplateShowHealth = !syndicateNameplateShowHealth;
                else if (i == 16) syndicateNameplateShowWeapon = !syndicateNameplateShowWeapon;
                else if (i == 17) syndicateNameplateShowTeam = !syndicateNameplateShowTeam;
                else if (i == 18) syndicateCameraSwitchMs = Clamp(syndicateCameraSwitchMs + delta * 500, 1500, 30000);
                else if (i == 19) syndicateCameraIncludePolice = !syndicateCameraIncludePolice;
                else if (i == 20) syndicateCameraSmoothness = ClampF(syndicateCameraSmoothness + delta * 0.05f, 0.05f, 1f);
                else return;
            }
            else return;
        }
        else return;

        // Reached only when a branch above matched, so unrecognised entries never flag the menu as
        // changed.
        MarkMenuSettingChanged();
    }

    /// <summary>
    /// Builds the parameter bag that QueueModeAction receives for menu-triggered actions. Callers
    /// add extra keys such as "amount" or "team" to the returned dictionary before queuing it.
    /// </summary>
    private Dictionary<string, object> F11ModeParams(string model, string weapon)
    {
        Dictionary<string, object> p = new Dictionary<string, object>();
        // Blank or whitespace model and weapon are left out entirely rather than stored as empty
        // strings, so the action sees no key at all. The two source keys are always set, so every
        // request built here is tagged as coming from the F11 menu.
        if (!string.IsNullOrWhiteSpace(model)) p["model"] = model;
        if (!string.IsNullOrWhiteSpace(weapon)) p["weapon"] = weapon;
        p["_sourceUser"] = "f11";
        p["_sourceNickname"] = "F11 TEST";
        return p;
    }

    /// <summary>
    /// Action entries are matched first. Anything else is passed to ChangeAutomaticMenuItem with
    /// delta +1, so selecting a setting flips a toggle, advances a cycle or steps a number upward.
    /// An entry that matches neither an action nor a setting does nothing.
    /// </summary>
    private void ActivateAutomaticMenuItem(int c, int i)
    {
        if (activeMode == MODE_ORBIT)
        {
            // Orbit category 1 item 4 queues one fighter with the default model and weapon, and
            // item 5 clears the mode's entities. Category 4 item 2 requests a save and clears
            // menuDirty, and item 3 calls StopActiveGameplayMode with false.
            if (c == 1 && i == 4) QueueModeAction("mode.orbit.fighter", F11ModeParams(orbitDefaultModel, orbitDefaultWeapon));
            else if (c == 1 && i == 5) ClearModeEntities();
            else if (c == 3 && i == 5)
            {
                // orbitVictoryOwner is overwritten even when no fighter is alive. A blank result
                // skips BeginOrbitCelebration, so the celebration is started only when an owner is
                // found.
                orbitVictoryOwner = FirstAliveOwner(orbitFighters);
                if (!string.IsNullOrWhiteSpace(orbitVictoryOwner)) BeginOrbitCelebration(orbitVictoryOwner);
            }
            else if (c == 4 && i == 2) { RequestRuntimeSave("F11-modes"); menuDirty = false; }
            else if (c == 4 && i == 3) StopActiveGameplayMode(false);
            else ChangeAutomaticMenuItem(c, i, 1);
        }
        else if (activeMode == MODE_SYNDICATE)
        {
            // Syndicate category 2 holds only actions. Items 0 to 4 queue a member, a vehicle, a
            // weapon, a heal of amount 100 and a repair. Items 5 to 8 set the player role to
            // gang1, gang2, police or neutral, then reapply participation, refresh blips and mark
            // the change. Items 9 and 10 add one member to team 1 or team 2, using gang2's model
            // and weapon for team 2. Category 3 queues one police unit, a ramp obstacle, a single
            // vehicle removal or an entity clear. Category 5 repeats the save and stop pair.
            if (c == 2 && i == 0) QueueModeAction("mode.syndicate.member", F11ModeParams(syndicateDefaultModel, syndicateDefaultWeapon));
            else if (c == 2 && i == 1) QueueModeAction("mode.syndicate.vehicle", F11ModeParams(syndicateDefaultVehicle, ""));
            else if (c == 2 && i == 2) QueueModeAction("mode.syndicate.weapon", F11ModeParams("", syndicateDefaultWeapon));
            else if (c == 2 && i == 3) { Dictionary<string, object> heal = F11ModeParams("", ""); heal["amount"] = 100; QueueModeAction("mode.syndicate.heal", heal); }
            else if (c == 2 && i == 4) QueueModeAction("mode.syndicate.repair", F11ModeParams("", ""));
            else if (c == 2 && i >= 5 && i <= 8) { syndicatePlayerRole = i == 5 ? "gang1" : i == 6 ? "gang2" : i == 7 ? "police" : "neutral"; ApplySyndicatePlayerParticipation(); RefreshSyndicateBlips(true); MarkMenuSettingChanged(); }
            else if (c == 2 && (i == 9 || i == 10)) { Dictionary<string, object> fill = F11ModeParams(i == 10 ? syndicateGang2Model : syndicateDefaultModel, i == 10 ? syndicateGang2Weapon : syndicateDefaultWeapon); fill["team"] = i == 10 ? 2 : 1; QueueModeAction("mode.syndicate.member", fill); }
            else if (c == 3 && i == 1) { Dictionary<string, object> policeParams = F11ModeParams(syndicatePoliceModel, ""); policeParams["amount"] = 1; QueueModeAction("mode.syndicate.police", policeParams); }
            else if (c == 3 && i == 2) QueueModeAction("mode.syndicate.obstacle", F11ModeParams("prop_mp_ramp_02", ""));
            else if (c == 3 && i == 3) { Dictionary<string, object> removeCar = F11ModeParams("", ""); removeCar["amount"] = 1; QueueModeAction("mode.syndicate.removeVehicle", removeCar); }
            else if (c == 3 && i == 4) ClearModeEntities();
            else if (c == 5 && i == 2) { RequestRuntimeSave("F11-modes"); menuDirty = false; }
            else if (c == 5 && i == 3) StopActiveGameplayMode(false);
            else ChangeAutomaticMenuItem(c, i, 1);
        }
        else if (activeMode == MODE_NONE && c == 1 && i == 1)
        {
            // With no mode active, category 1 item 1 leaves the category view and resets both
            // indices, so the menu reopens at its first top-level entry.
            menuInCategory = false; menuCategoryIndex = 0; menuIndex = 0;
        }
    }
}
