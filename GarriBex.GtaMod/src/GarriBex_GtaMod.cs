/*
 * Turns an account entitlement payload into permission flags and checks string settings against
 * fixed allowlists. It also runs the start and stop of gameplay modes. StartGameplayMode accepts
 * only KOTH, and only after the online, lease and entitlement checks pass; it then stops any
 * running mode and turns on protection and ramp mode. StopActiveGameplayMode undoes either the
 * KOTH ramp state or the automatic-mode entities, camera, relationship group and hidden spectator.
 * For the Syndicate mode, relationship groups and road-snapped anchors are built first. Spawn
 * requests then go into modeSpawnQueue with staggered due times, while the scripted camera circles
 * a smoothed focus point each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Rebuilds every permission flag from the payload p. The KOTH, gameplay and premium-action
    /// flags also need "authorized" to be true, while the premium mode and skin flags are read
    /// directly. After the flags are set, any revoked feature is torn down at once.
    /// </summary>
    private void ApplyLicenseEntitlements(Dictionary<string, object> p)
    {
        studioAuthorized = GetBool(p, "authorized", false);
        kothEntitled = studioAuthorized && GetBool(p, MODE_KOTH, false);
        // An explicit "_leaseExpiresUtc" tick value wins. Otherwise the lease runs from now plus
        // leaseSeconds, clamped to 5..1200 with a default of 30. For example, 3000 gives now+1200
        // s and 2 gives now+5 s.
        studioLeaseUntil = GetLong(p, "_leaseExpiresUtc", DateTime.UtcNow.AddSeconds(Math.Max(5, Math.Min(1200, GetInt(p, "leaseSeconds", 30)))).Ticks);
        // Cleared on every payload, so the grace-notice flag starts fresh for the lease just
        // applied.
        studioLeaseGraceNotified = false;
        gameplayEntitled = studioAuthorized && GetBool(p, "gameplay", false);
        premiumActionsEntitled = studioAuthorized && GetBool(p, "premiumActions", false);
        premiumModesEntitled = GetBool(p, "premiumModes", false);
        premiumSkinsEntitled = GetBool(p, "premiumSkins", false);
        entitlementPlan = GetString(p, "plan", "standard");
        string normalizedPlan = (entitlementPlan ?? "standard").Trim().ToLowerInvariant();
        // When policyVersion is missing or below 2, the plans premium, plus, premium_plus and
        // premiumplus grant both premium flags even if the explicit fields say false. From version
        // 2 on, only the explicit fields count.
        if ((normalizedPlan == "premium" || normalizedPlan == "plus" || normalizedPlan == "premium_plus" || normalizedPlan == "premiumplus") && GetInt(p, "policyVersion", 0) < 2)
        {
            premiumModesEntitled = true;
            premiumSkinsEntitled = true;
        }
        // Revocation takes effect at once. The silent stop suppresses the generic stop notice so
        // that only this specific message is queued.
        if (!premiumModesEntitled && IsAutomaticMode())
        {
            StopActiveGameplayMode(true);
            QueueNotification("~y~GARRIBEX~w~ • " + Tr("Premium mode stopped: account permission is not active.", "modo Premium encerrado: a conta não possui permissão ativa.", "modo Premium detenido: la cuenta no tiene permiso activo.", "mode Premium arrêté : le compte n'a pas l'autorisation active."));
        }
        if (!premiumSkinsEntitled)
        {
            // The original skin is restored only if one was captured. Emptying the list and
            // resetting the index to 0 leaves no stale selection pointing past the end.
            if (customSkinRestoreCaptured) RestoreCustomSkin();
            customSkins.Clear();
            selectedCustomSkinIndex = 0;
        }
        // Runs last so the policy check sees the flags just written.
        EnforceStudioPolicy();
    }

    /// <summary>
    /// The min bound is applied after the max bound, so with min greater than max the result is
    /// min.
    /// </summary>
    private static float ClampF(float v, float min, float max)
    {
        return Math.Max(min, Math.Min(max, v));
    }

    /// <summary>
    /// Accepts 1 to 80 characters after trimming, each a letter, digit or underscore. Unicode
    /// letters also pass char.IsLetterOrDigit. For example, " adder " gives "adder" and "a-b" gives
    /// the fallback. The fallback itself is returned unchecked.
    /// </summary>
    private static string SafeModeModel(string value, string fallback)
    {
        string clean = (value ?? "").Trim();
        if (clean.Length == 0 || clean.Length > 80) return fallback;
        for (int i = 0; i < clean.Length; i++)
        {
            char ch = clean[i];
            if (!char.IsLetterOrDigit(ch) && ch != '_') return fallback;
        }
        return clean;
    }


    /// <summary>
    /// Upper-cases the value and checks only the length and the "WEAPON_" prefix. For example,
    /// "weapon_pistol" gives "WEAPON_PISTOL" and "pistol" gives the fallback.
    /// </summary>
    private static string SafeWeaponName(string value, string fallback)
    {
        string clean = (value ?? "").Trim().ToUpperInvariant();
        if (clean.Length == 0 || clean.Length > 80) return fallback;
        if (!clean.StartsWith("WEAPON_", StringComparison.Ordinal)) return fallback;
        return clean;
    }

    /// <summary>
    /// Returns the trimmed lower-case form, so callers can compare against "left" or "right"
    /// directly.
    /// </summary>
    private static string SafeHudSide(string value, string fallback)
    {
        string v = (value ?? "").Trim().ToLowerInvariant();
        if (v != "left" && v != "right") return fallback;
        return v;
    }

    /// <summary>
    /// Only the five listed accent names survive; any other value, including null, yields the
    /// fallback.
    /// </summary>
    private static string SafeHudAccent(string value, string fallback)
    {
        string v = (value ?? "").Trim().ToLowerInvariant();
        if (v != "violet" && v != "cyan" && v != "gold" && v != "rose" && v != "green") return fallback;
        return v;
    }

    /// <summary>
    /// Null and every unknown value collapse to "neutral", which PlayerSyndicateTeam maps to -1.
    /// </summary>
    private static string SafeSyndicatePlayerRole(string value)
    {
        string clean = (value ?? "neutral").Trim().ToLowerInvariant();
        return clean == "gang1" || clean == "gang2" || clean == "police" ? clean : "neutral";
    }

    /// <summary>
    /// "current" is the catch-all, and ResolveOrbitArenaCenter treats it as keeping the caller's
    /// position.
    /// </summary>
    private static string SafeOrbitArenaPreset(string value)
    {
        string clean = (value ?? "current").Trim().ToLowerInvariant();
        return clean == "lsia" || clean == "maze" || clean == "sandy" || clean == "zancudo" || clean == "custom" ? clean : "current";
    }

    /// <summary>
    /// A null value is replaced by the fallback before normalizing. An unrecognized value returns
    /// the fallback as given, not trimmed or lower-cased.
    /// </summary>
    private static string SafeSpawnMode(string value, string fallback)
    {
        string clean = (value ?? fallback).Trim().ToLowerInvariant();
        return clean == "solo" || clean == "group" || clean == "squad" || clean == "mixed" ? clean : fallback;
    }

    /// <summary>
    /// Any value other than scatter, cardinal or teams, null included, becomes "ring".
    /// </summary>
    private static string SafeOrbitSpawnPattern(string value)
    {
        string clean = (value ?? "ring").Trim().ToLowerInvariant();
        return clean == "scatter" || clean == "cardinal" || clean == "teams" ? clean : "ring";
    }

    /// <summary>
    /// Only "never" and "always" are kept; everything else maps to "auto".
    /// </summary>
    private static string SafeVehicleSpawnMode(string value)
    {
        string clean = (value ?? "auto").Trim().ToLowerInvariant();
        return clean == "never" || clean == "always" ? clean : "auto";
    }

    /// <summary>
    /// "vehicle" is the default for null or unknown values; only "foot" and "mixed" override it.
    /// </summary>
    private static string SafePoliceSpawnMode(string value)
    {
        string clean = (value ?? "vehicle").Trim().ToLowerInvariant();
        return clean == "foot" || clean == "mixed" ? clean : "vehicle";
    }

    /// <summary>
    /// Unknown styles, null included, fall back to "aggressive".
    /// </summary>
    private static string SafePatrolStyle(string value)
    {
        string clean = (value ?? "aggressive").Trim().ToLowerInvariant();
        return clean == "patrol" || clean == "territory" || clean == "convoy" ? clean : "aggressive";
    }

    /// <summary>
    /// Named presets map to fixed world coordinates, and "custom" uses the configured center
    /// fields. Any other preset returns the caller's current position unchanged.
    /// </summary>
    private Vector3 ResolveOrbitArenaCenter(Vector3 current)
    {
        if (orbitArenaPreset == "lsia") return new Vector3(-1034f, -2733f, 20f);
        if (orbitArenaPreset == "maze") return new Vector3(-75f, -818f, 326f);
        if (orbitArenaPreset == "sandy") return new Vector3(1744f, 3270f, 41f);
        if (orbitArenaPreset == "zancudo") return new Vector3(-2356f, 3252f, 32f);
        if (orbitArenaPreset == "custom") return new Vector3(orbitArenaCenterX, orbitArenaCenterY, orbitArenaCenterZ);
        return current;
    }

    private bool PlayerParticipatesInSyndicate()
    {
        return activeMode == MODE_SYNDICATE && syndicatePlayerRole != "neutral";
    }

    /// <summary>
    /// Police is team 0 and not "no team". Only -1 means the player is not fighting, so callers
    /// must test for -1 rather than 0.
    /// </summary>
    private int PlayerSyndicateTeam()
    {
        if (syndicatePlayerRole == "gang1") return 1;
        if (syndicatePlayerRole == "gang2") return 2;
        if (syndicatePlayerRole == "police") return 0;
        return -1;
    }

    /// <summary>
    /// The orbit preset falls back to the MODE_ORBIT constant's value, and every other mode falls
    /// back to "action". UpdateModeCamera applies no multiplier to either default.
    /// </summary>
    private static string SafeCameraMode(string value, bool orbit)
    {
        string clean = (value ?? "").Trim().ToLowerInvariant();
        if (orbit)
        {
            return clean == "close" || clean == "top" || clean == "cinematic" ? clean : MODE_ORBIT;
        }
        return clean == "convoy" || clean == "close" || clean == "high" ? clean : "action";
    }

    /// <summary>
    /// Rejects the whole input when it is empty or longer than 800 characters. Each entry goes
    /// through SafeModeModel with an empty fallback, so bad entries are dropped, and
    /// case-insensitive duplicates keep their first spelling. Collection stops at 40 accepted
    /// models. For example, "adder, ADDER, bad-name, zentorno" gives "adder,zentorno".
    /// </summary>
    private static string SafeCsvModels(string value, string fallback)
    {
        string raw = (value ?? "").Trim();
        if (raw.Length == 0 || raw.Length > 800) return fallback;
        var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        for (int i = 0; i < parts.Length && result.Count < 40; i++)
        {
            string model = SafeModeModel(parts[i].Trim(), "");
            if (!string.IsNullOrWhiteSpace(model) && !result.Contains(model, StringComparer.OrdinalIgnoreCase)) result.Add(model);
        }
        return result.Count == 0 ? fallback : string.Join(",", result);
    }

    /// <summary>
    /// Picks one entry uniformly at random. An invalid pick yields the fallback rather than another
    /// entry, and an empty pool returns the fallback directly.
    /// </summary>
    private string PickModelFromPool(string csv, string fallback)
    {
        string[] parts = (csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return fallback;
        return SafeModeModel(parts[random.Next(parts.Length)].Trim(), fallback);
    }

    /// <summary>
    /// The same sanitized text is used for both the on-screen notice and the MODE_START_REJECTED
    /// event.
    /// </summary>
    private void RejectGameplayModeStart(string reason)
    {
        string safeReason = SafeMessage(reason);
        QueueNotification("~r~GARRIBEX~w~ • " + safeReason);
        SendEvent("MODE_START_REJECTED", safeReason);
    }

    /// <summary>
    /// Sets the script's godMode and noRagdoll flags together with native invincibility and ragdoll
    /// suppression. Health is raised to at least max(100, playerHealth) but never lowered. Errors
    /// are swallowed so the start can continue.
    /// </summary>
    private void ApplyKothStartProtection()
    {
        godMode = true;
        noRagdoll = true;
        try
        {
            Ped player = Game.Player.Character;
            Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true);
            if (player != null && player.Exists())
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, true);
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, player.Handle, false);
                player.Health = Math.Max(player.Health, Math.Max(100, playerHealth));
            }
        }
        catch { }
    }

    /// <summary>
    /// The checks run in order: mode name, online block, lease, then entitlement. Each failure
    /// sends one rejection and returns before any state changes.
    /// </summary>
    private void StartGameplayMode(string requested)
    {
        string clean = (requested ?? "").Trim().ToLowerInvariant();
        if (clean != MODE_KOTH)
        {
            RejectGameplayModeStart("Esta edição do GarriBex executa somente KOTH.");
            return;
        }
        if (onlineBlocked)
        {
            RejectGameplayModeStart("O KOTH é bloqueado no GTA Online.");
            return;
        }
        if (!StudioLeaseValid())
        {
            RejectGameplayModeStart("Conecte o Studio a uma conta online para iniciar o KOTH.");
            return;
        }
        if (!kothEntitled)
        {
            RejectGameplayModeStart("Seu plano não inclui acesso ao KOTH.");
            return;
        }
        try
        {
            // EnforceStudioPolicy can change the lease or the entitlement, so both are checked
            // again right after it.
            EnforceStudioPolicy();
            if (!StudioLeaseValid() || !kothEntitled)
            {
                RejectGameplayModeStart("A autorização do Studio expirou. Conecte novamente para iniciar.");
                return;
            }
            // Both branches stop the current mode. Starting KOTH while KOTH runs restarts it
            // instead of toggling it off; ToggleKothMode handles the toggle.
            if (activeMode == clean)
            {
                StopActiveGameplayMode(false);
            }
            else if (activeMode != MODE_NONE)
            {
                StopActiveGameplayMode(false);
            }
            // activeMode is set before protection and ramp mode, so a later StopActiveGameplayMode
            // takes the KOTH branch and turns ramp mode back off.
            activeMode = MODE_KOTH;
            ApplyKothStartProtection();
            RequestRuntimeSave("f5-protection");
            SetRampMode(true, true);
            state = "PREPARING";
            QueueNotification("~b~GARRIBEX~w~ • KOTH ~g~PROTEGIDO");
        }
        catch (Exception ex)
        {
            // Rollback resets the mode, the state and startAfterBuild. Ramp mode is disabled
            // inside its own try, so a second failure cannot hide the rejection message.
            activeMode = MODE_NONE;
            state = "IDLE";
            startAfterBuild = false;
            try { if (rampModeEnabled) SetRampMode(false, false); } catch { }
            RejectGameplayModeStart("Não foi possível iniciar o KOTH: " + SafeMessage(ex.Message));
        }
    }

    /// <summary>
    /// previous is captured before activeMode is cleared, so the notice and the MODE_STOPPED event
    /// can report which mode ended. The KOTH branch leaves state untouched. With no mode running,
    /// the else branch still runs its cleanup and sets IDLE, but no notice or event is sent.
    /// </summary>
    private void StopActiveGameplayMode(bool silent)
    {
        string previous = activeMode;
        if (previous == MODE_KOTH)
        {
            activeMode = MODE_NONE;
            if (rampModeEnabled) SetRampMode(false, false);
        }
        else
        {
            ClearModeEntities();
            StopModeCamera();
            if (previous == MODE_SYNDICATE) RestoreSyndicatePlayerRelationship();
            RestoreAutomaticSpectator();
            activeMode = MODE_NONE;
            state = "IDLE";
        }
        CloseModeAudio();
        if (!silent && previous != MODE_NONE) QueueNotification("~y~GARRIBEX~w~ • " + Tr("mode stopped; LIVE gameplay is idle.", "modo encerrado; gameplay da LIVE está inativo.", "modo detenido; gameplay LIVE inactivo.", "mode arrêté ; gameplay LIVE inactif."));
        // Sent even when silent is true; silent suppresses only the on-screen notice.
        if (previous != MODE_NONE) SendEvent("MODE_STOPPED", previous);
    }

    /// <summary>
    /// Stops KOTH if it is running and otherwise starts it. A direct StartGameplayMode call would
    /// restart it instead.
    /// </summary>
    private void ToggleKothMode()
    {
        if (activeMode == MODE_KOTH)
        {
            StopActiveGameplayMode(false);
            return;
        }
        StartGameplayMode(MODE_KOTH);
    }

    /// <summary>
    /// Saves the position and heading for RestoreAutomaticSpectator. When hidePlayer is true it
    /// also makes the player invincible, invisible, frozen and without collision. With no player
    /// character nothing is recorded and both flags keep their old values.
    /// </summary>
    private void CaptureAutomaticSpectator(bool hidePlayer)
    {
        try
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            preAutoModePosition = player.Position;
            preAutoModeHeading = player.Heading;
            autoSpectatorCaptured = true;
            autoSpectatorHidden = hidePlayer;
            if (hidePlayer)
            {
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, true);
                Function.Call(Hash.SET_ENTITY_VISIBLE, player.Handle, false, false);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, player.Handle, true);
                Function.Call(Hash.SET_ENTITY_COLLISION, player.Handle, false, false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Undoes the hiding only if it was applied, then moves the player back with zero velocity.
    /// Both flags are cleared even when the natives throw or there is no player, so the next
    /// capture starts fresh.
    /// </summary>
    private void RestoreAutomaticSpectator()
    {
        try
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            if (autoSpectatorHidden)
            {
                Function.Call(Hash.FREEZE_ENTITY_POSITION, player.Handle, false);
                Function.Call(Hash.SET_ENTITY_COLLISION, player.Handle, true, true);
                Function.Call(Hash.SET_ENTITY_VISIBLE, player.Handle, true, false);
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, false);
            }
            if (autoSpectatorCaptured)
            {
                player.Position = preAutoModePosition;
                player.Heading = preAutoModeHeading;
                player.Velocity = Vector3.Zero;
            }
        }
        catch { }
        autoSpectatorCaptured = false;
        autoSpectatorHidden = false;
    }

    /// <summary>
    /// anchorsReady is cleared first so nothing reads half-built anchors. A zero rendered focus
    /// makes UpdateModeCamera snap to the first focus instead of easing in from the origin.
    /// </summary>
    private void InitializeSyndicateScenario()
    {
        syndicateAnchorsReady = false;
        syndicateCameraRenderedFocus = Vector3.Zero;
        SetupSyndicateRelationships();
        BuildSyndicateSpawnAnchors();
    }

    /// <summary>
    /// Value 0 makes each group friendly to its own members, and value 5 marks the pairs as
    /// hostile. A failure part-way leaves the pairs set so far in place.
    /// </summary>
    private void SetupSyndicateRelationships()
    {
        try
        {
            syndicateGang1RelationshipGroup = CreateRelationshipGroup("GARRIBEX_GANG1");
            syndicateGang2RelationshipGroup = CreateRelationshipGroup("GARRIBEX_GANG2");
            syndicatePoliceRelationshipGroup = CreateRelationshipGroup("GARRIBEX_POLICE");
            SetRelationship(0, syndicateGang1RelationshipGroup, syndicateGang1RelationshipGroup);
            SetRelationship(0, syndicateGang2RelationshipGroup, syndicateGang2RelationshipGroup);
            SetRelationship(0, syndicatePoliceRelationshipGroup, syndicatePoliceRelationshipGroup);
            // GTA uses uni-directional relationship entries; set both directions so
            // Gang 1, Gang 2 and Police engage visibly as a true three-way battle.
            SetRelationship(5, syndicateGang1RelationshipGroup, syndicateGang2RelationshipGroup);
            SetRelationship(5, syndicateGang2RelationshipGroup, syndicateGang1RelationshipGroup);
            SetRelationship(5, syndicatePoliceRelationshipGroup, syndicateGang1RelationshipGroup);
            SetRelationship(5, syndicateGang1RelationshipGroup, syndicatePoliceRelationshipGroup);
            SetRelationship(5, syndicatePoliceRelationshipGroup, syndicateGang2RelationshipGroup);
            SetRelationship(5, syndicateGang2RelationshipGroup, syndicatePoliceRelationshipGroup);
        }
        catch { }
    }

    /// <summary>
    /// ADD_RELATIONSHIP_GROUP writes the group hash into the output argument. When it returns 0 or
    /// throws, the hash of the name is used instead, so the result is non-zero in practice.
    /// </summary>
    private int CreateRelationshipGroup(string name)
    {
        try
        {
            using (OutputArgument result = new OutputArgument())
            {
                Function.Call(Hash.ADD_RELATIONSHIP_GROUP, name, result);
                int group = result.GetResult<int>();
                return group != 0 ? group : Game.GenerateHash(name);
            }
        }
        catch { return Game.GenerateHash(name); }
    }

    private void SetRelationship(int value, int from, int to)
    {
        // A group value of 0 is treated as unset, so pairs with a failed group are skipped.
        if (from == 0 || to == 0) return;
        try { Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, value, from, to); } catch { }
    }

    /// <summary>
    /// forward comes from the player's heading, or 0 with no character. lateral is forward turned
    /// in the XY plane: (x,y) becomes (y,-x), so (0,1) gives (1,0). With a neutral or police
    /// player, the gangs sit half the separation to either side; a separation of 120 puts each 60 m
    /// off center. With a gang player, that gang spawns 28 m to the side and the rival spawns a
    /// full separation ahead or behind.
    /// </summary>
    private void BuildSyndicateSpawnAnchors()
    {
        Vector3 center = modeCenter;
        Vector3 forward = HeadingForward(Game.Player.Character == null ? 0f : Game.Player.Character.Heading);
        Vector3 lateral = new Vector3(forward.Y, -forward.X, 0f);
        float lateralOffset = syndicateGangSpawnSeparation * 0.5f;
        if (syndicatePlayerRole == "gang1")
        {
            syndicateGang1Anchor = RoadAnchor(center - lateral * 28f);
            syndicateGang2Anchor = RoadAnchor(center + forward * syndicateGangSpawnSeparation);
        }
        else if (syndicatePlayerRole == "gang2")
        {
            syndicateGang2Anchor = RoadAnchor(center + lateral * 28f);
            syndicateGang1Anchor = RoadAnchor(center - forward * syndicateGangSpawnSeparation);
        }
        else
        {
            syndicateGang1Anchor = RoadAnchor(center - lateral * lateralOffset);
            syndicateGang2Anchor = RoadAnchor(center + lateral * lateralOffset);
        }
        // A police player's own side spawns close behind at 32 m. Otherwise the police come from
        // the configured distance behind the center.
        syndicatePoliceAnchor = syndicatePlayerRole == "police" ? RoadAnchor(center - forward * 32f) : RoadAnchor(center - forward * syndicatePoliceSpawnDistance);
        syndicateAnchorsReady = true;
    }

    /// <summary>
    /// The heading from the road search is discarded. When no road is found, the desired point is
    /// used unchanged.
    /// </summary>
    private Vector3 RoadAnchor(Vector3 desired)
    {
        Vector3 found;
        float heading;
        return FindRoadSpawnUnbounded(desired, out found, out heading) ? found : desired;
    }

    /// <summary>
    /// A neutral player becomes a hidden spectator under the orbiting camera. A fighting player
    /// gets the scripted camera removed, the spectator capture undone and visibility and collision
    /// restored. That player then joins their team's relationship group with its weapon, and armor
    /// is raised toward syndicateArmor, capped at 100 and never lowered.
    /// </summary>
    private void ApplySyndicatePlayerParticipation()
    {
        if (activeMode != MODE_SYNDICATE) return;
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists()) return;
        if (syndicatePlayerRole == "neutral")
        {
            RestoreSyndicatePlayerRelationship();
            if (!autoSpectatorHidden) CaptureAutomaticSpectator(true);
            EnsureModeCamera();
            return;
        }
        StopModeCamera();
        if (autoSpectatorHidden || autoSpectatorCaptured) RestoreAutomaticSpectator();
        try
        {
            Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Handle, false, 0);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, player.Handle, false);
            Function.Call(Hash.SET_ENTITY_COLLISION, player.Handle, true, true);
            Function.Call(Hash.SET_ENTITY_VISIBLE, player.Handle, true, false);
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, false);
            // The original group is captured only once, so repeated calls cannot overwrite it with
            // a syndicate group. RestoreSyndicatePlayerRelationship relies on that saved value.
            if (!syndicatePlayerRelationshipCaptured)
            {
                syndicatePlayerRelationshipGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player.Handle);
                syndicatePlayerRelationshipCaptured = true;
            }
            // Team -1 cannot reach this point because neutral returned earlier, so any team other
            // than 1 or 2 here is police.
            int group = PlayerSyndicateTeam() == 1 ? syndicateGang1RelationshipGroup : PlayerSyndicateTeam() == 2 ? syndicateGang2RelationshipGroup : syndicatePoliceRelationshipGroup;
            if (group != 0) Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, player.Handle, group);
            string weapon = PlayerSyndicateTeam() == 2 ? syndicateGang2Weapon : PlayerSyndicateTeam() == 0 ? syndicatePoliceWeapon : syndicateDefaultWeapon;
            GiveModePedWeapon(player, weapon, 360);
            player.Armor = Math.Max(player.Armor, Math.Min(100, syndicateArmor));
        }
        catch { }
        EnsurePlayerLeaderSupport();
        QueueNotification("~g~STREET SYNDICATE~w~ • " + SyndicatePlayerRoleName() + " • PLAYER LIBERADO");
    }

    /// <summary>
    /// Keeps the player's side from being empty. If no member is alive and none is queued, a full
    /// initial squad is queued to arrive 150 ms from now.
    /// </summary>
    private void EnsurePlayerLeaderSupport()
    {
        if (activeMode != MODE_SYNDICATE || syndicatePlayerRole == "neutral") return;
        int team = PlayerSyndicateTeam();
        if (team == 0)
        {
            if (CountAlive(syndicatePolice) == 0 && !HasQueuedKind("police")) QueueInitialPolice(syndicateInitialPoliceSize, Game.GameTime + 150);
        }
        else if (CountAliveTeam(team) == 0 && !HasQueuedSyndicateTeam(team))
        {
            QueueInitialGang(team, syndicateInitialGangSize, Game.GameTime + 150);
        }
    }

    private bool HasQueuedSyndicateTeam(int team)
    {
        for (int i = 0; i < modeSpawnQueue.Count; i++)
        {
            // Only member requests count, so a queued gang vehicle alone does not block a new
            // squad. Police requests use other kinds, so the "team" default of 0 never matches
            // them.
            if (modeSpawnQueue[i].Kind == "syndicateMember" && GetInt(modeSpawnQueue[i].Params, "team", 0) == team) return true;
        }
        return false;
    }

    private void RestoreSyndicatePlayerRelationship()
    {
        // Without a captured group there is nothing to restore. Both fields are cleared afterwards
        // even if the native call fails.
        if (!syndicatePlayerRelationshipCaptured) return;
        try
        {
            Ped player = Game.Player.Character;
            if (player != null && player.Exists()) Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, player.Handle, syndicatePlayerRelationshipGroup);
        }
        catch { }
        syndicatePlayerRelationshipCaptured = false;
        syndicatePlayerRelationshipGroup = 0;
    }

    /// <summary>
    /// Stagger relative to now: gang 1 at +250 ms, gang 2 at +430 ms, police at +700 ms. Within
    /// each side, the members arrive after their vehicle.
    /// </summary>
    private void BootstrapSyndicateForces()
    {
        int due = Game.GameTime + 250;
        QueueInitialGang(1, syndicateInitialGangSize, due);
        if (syndicateTwoGangs) QueueInitialGang(2, syndicateInitialGangSize, due + 180);
        QueueInitialPolice(syndicateInitialPoliceSize, due + 450);
    }


    /// <summary>
    /// Any team other than 2 uses the default model, weapon and vehicle. The vehicle request is due
    /// at due and the members at due+400+i*90. For example, due 1000 and count 3 give the vehicle
    /// at 1000 and members at 1400, 1490 and 1580.
    /// </summary>
    private void QueueInitialGang(int team, int count, int due)
    {
        string model = team == 2 ? syndicateGang2Model : syndicateDefaultModel;
        string weapon = team == 2 ? syndicateGang2Weapon : syndicateDefaultWeapon;
        string vehicleModel = team == 2 ? syndicateGang2Vehicle : syndicateDefaultVehicle;
        for (int i = 0; i < count; i++)
        {
            modeSpawnQueue.Add(new ModeSpawnRequest("syndicateMember", new Dictionary<string, object> { { "team", team }, { "model", model }, { "weapon", weapon } }, "SYSTEM_GANG_" + team, "GANGUE " + team, due + 400 + (i * 90)));
        }
        modeSpawnQueue.Add(new ModeSpawnRequest("syndicateVehicle", new Dictionary<string, object> { { "team", team }, { "model", vehicleModel } }, "SYSTEM_GANG_" + team, "GANGUE " + team, due));
    }

    /// <summary>
    /// Police members are due at due+450+i*100, and the police vehicle request is due first at due.
    /// </summary>
    private void QueueInitialPolice(int count, int due)
    {
        for (int i = 0; i < count; i++)
        {
            modeSpawnQueue.Add(new ModeSpawnRequest("police", new Dictionary<string, object> { { "model", syndicatePoliceModel }, { "weapon", syndicatePoliceWeapon } }, "POLICE", "POLÍCIA", due + 450 + (i * 100)));
        }
        modeSpawnQueue.Add(new ModeSpawnRequest("policeVehicle", new Dictionary<string, object> { { "model", syndicatePoliceVehicle } }, "POLICE", "POLÍCIA", due));
    }

    /// <summary>
    /// A handle of 0 means no camera. The camera is created once and then reused, and script-camera
    /// rendering eases in over 500 ms.
    /// </summary>
    private void EnsureModeCamera()
    {
        if (modeCameraHandle != 0) return;
        try
        {
            modeCameraHandle = Function.Call<int>(Hash.CREATE_CAM, "DEFAULT_SCRIPTED_CAMERA", true);
            if (modeCameraHandle != 0)
            {
                Function.Call(Hash.SET_CAM_FOV, modeCameraHandle, 52f);
                Function.Call(Hash.SET_CAM_ACTIVE, modeCameraHandle, true);
                Function.Call(Hash.RENDER_SCRIPT_CAMS, true, false, 500, true, false);
            }
        }
        catch { modeCameraHandle = 0; }
    }

    /// <summary>
    /// Rendering is switched off even without a handle. The handle is zeroed even if destroying the
    /// camera throws, so EnsureModeCamera will build a new one.
    /// </summary>
    private void StopModeCamera()
    {
        try { Function.Call(Hash.RENDER_SCRIPT_CAMS, false, false, 500, true, false); } catch { }
        try { if (modeCameraHandle != 0) Function.Call(Hash.DESTROY_CAM, modeCameraHandle, false); } catch { }
        modeCameraHandle = 0;
    }

    /// <summary>
    /// dt is 0.016 s on the first tick, otherwise the elapsed seconds clamped to 0.001..0.1. For
    /// example, a 33 ms frame gives 0.033 and a 500 ms stall gives 0.1, which stops the camera from
    /// jumping.
    /// </summary>
    private void UpdateModeCamera()
    {
        if (!IsAutomaticMode()) return;
        EnsureModeCamera();
        if (modeCameraHandle == 0) return;
        int now = Game.GameTime;
        float dt = lastModeCameraTick == 0 ? 0.016f : Math.Max(0.001f, Math.Min(0.1f, (now - lastModeCameraTick) / 1000f));
        lastModeCameraTick = now;
        Vector3 focus = modeCenter;
        if (activeMode == MODE_SYNDICATE)
        {
            modeCenter = ResolveSyndicateCenter();
            focus = syndicatePreferActionCamera ? ResolveSyndicateActionFocus(now) : modeCenter;
            if (syndicateCameraRenderedFocus == Vector3.Zero) syndicateCameraRenderedFocus = focus;
            // The smoothing is scaled by frame rate, with a blend of 1-(1-s)^max(1, dt*60). With
            // s=0.1 at 60 fps the exponent is 1 and the blend is 0.1; at 30 fps the exponent is 2
            // and the blend is 0.19, so the speed of the chase stays about the same. The blend is
            // clamped to 0.01..1.
            float blend = 1f - (float)Math.Pow(1f - syndicateCameraSmoothness, Math.Max(1f, dt * 60f));
            syndicateCameraRenderedFocus += (focus - syndicateCameraRenderedFocus) * ClampF(blend, 0.01f, 1f);
            focus = syndicateCameraRenderedFocus;
        }
        // Every mode other than orbit uses the syndicate camera settings.
        float radius = activeMode == MODE_ORBIT ? orbitCameraRadius : syndicateCameraRadius;
        float height = activeMode == MODE_ORBIT ? orbitCameraHeight : syndicateCameraHeight;
        float speed = activeMode == MODE_ORBIT ? orbitCameraSpeed : syndicateCameraSpeed;
        string preset = activeMode == MODE_ORBIT ? orbitCameraMode : syndicateCameraMode;
        float fov = activeMode == MODE_ORBIT ? orbitCameraFov : syndicateCameraFov;
        // Presets scale the base values. For example, with radius 30 and height 10, "top" gives
        // radius max(2, 5.4)=5.4 and height max(24, 18)=24, a near-overhead view. Only "cinematic"
        // also slows the rotation.
        if (preset == "close") { radius *= 0.62f; height *= 0.72f; }
        else if (preset == "top") { radius = Math.Max(2f, radius * 0.18f); height = Math.Max(height * 2.4f, 18f); }
        else if (preset == "high") { radius *= 1.15f; height *= 1.80f; }
        else if (preset == "cinematic") { radius *= 0.88f; height *= 1.15f; speed *= 0.58f; }
        // The angle advances by speed degrees per second times dt, and NormalizeHeading wraps it.
        modeCameraAngle = NormalizeHeading(modeCameraAngle + (speed * dt));
        float rad = modeCameraAngle * 3.14159265f / 180f;
        // The camera sits on a circle of the given radius around the focus in the XY plane, raised
        // by height. It aims 1.2 m above the focus.
        Vector3 position = focus + new Vector3((float)Math.Cos(rad) * radius, (float)Math.Sin(rad) * radius, height);
        try
        {
            Function.Call(Hash.SET_CAM_FOV, modeCameraHandle, fov);
            Function.Call(Hash.SET_CAM_COORD, modeCameraHandle, position.X, position.Y, position.Z);
            Function.Call(Hash.POINT_CAM_AT_COORD, modeCameraHandle, focus.X, focus.Y, focus.Z + 1.20f);
        }
        catch { }
    }

    /// <summary>
    /// Averages the positions of the existing vehicles. If none exist it averages the living
    /// members, and if neither exists it keeps the current modeCenter. For example, vehicles at
    /// (0,0) and (10,20) give (5,10).
    /// </summary>
    private Vector3 ResolveSyndicateCenter()
    {
        Vector3 sum = Vector3.Zero; int count = 0;
        for (int i = 0; i < syndicateVehicles.Count; i++)
        {
            Vehicle vehicle = syndicateVehicles[i].Vehicle;
            if (Exists(vehicle)) { sum += vehicle.Position; count++; }
        }
        if (count == 0)
        {
            for (int i = 0; i < syndicateMembers.Count; i++)
            {
                Ped ped = syndicateMembers[i].Ped;
                if (Exists(ped) && !ped.IsDead) { sum += ped.Position; count++; }
            }
        }
        return count > 0 ? sum * (1f / count) : modeCenter;
    }
}
