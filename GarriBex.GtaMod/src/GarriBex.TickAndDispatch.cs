/*
 * Runs the mod's per-tick loop and turns queued external commands into game actions. It also reads
 * and writes the flat key/value config. OnTick drains the UI and studio queues and checks for an
 * active network session every 500 ms; while blocked, it fails every pending command and stops
 * there. Otherwise it handles live messages and up to maxActionsPerTick commands, then runs either
 * the automatic-mode path or the KOTH update and draw chain. ProcessCommands passes each command
 * to ExecuteAction, which applies license, lease and mode gates before dispatching by name; the
 * outcome is reported as ACTION_RESULT. SetRampMode, StartGame and ResetGame manage the state
 * string and the ramp build flags that OnTick's BuildRampBatch call consumes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    /// <summary>
    /// Overrides each entry in screenDisplays with config keys shaped
    /// Display_&lt;Id&gt;_&lt;Field&gt;, clamping position and scale so a hand-edited value can't
    /// push a display off screen. For example, Display_hud_X=1.5 becomes 0.96. It reads through I,
    /// F and B, so config must already be loaded.
    /// </summary>
    private void LoadScreenDisplayConfig()
    {
        // Math.Max keeps the upper bound at 0 when screenDisplays is empty, so the clamp range
        // never inverts.
        selectedDisplayIndex = Clamp(I("DisplaySelectedIndex", selectedDisplayIndex), 0, Math.Max(0, screenDisplays.Count - 1));
        for (int i = 0; i < screenDisplays.Count; i++)
        {
            ScreenDisplayConfig d = screenDisplays[i];
            string p = "Display_" + d.Id + "_";
            d.Enabled = B(p + "Enabled", d.Enabled);
            d.X = Math.Max(0.04f, Math.Min(0.96f, F(p + "X", d.X)));
            d.Y = Math.Max(0.05f, Math.Min(0.94f, F(p + "Y", d.Y)));
            d.Scale = Math.Max(0.55f, Math.Min(1.80f, F(p + "Scale", d.Scale)));
            // Displays whose DurationMs is zero or less keep that value and skip the lookup. The
            // others land in 1000–30000 ms, so a stored 500 becomes 1000.
            if (d.DurationMs > 0) d.DurationMs = Clamp(I(p + "DurationMs", d.DurationMs), 1000, 30000);
        }
        // The hud and interaction entries are mirrored into the standalone fields other drawing
        // code reads. If either entry is missing, its fields keep their current values.
        ScreenDisplayConfig hud = DisplayConfig("hud");
        if (hud != null) { showHud = hud.Enabled; hudX = hud.X; hudY = hud.Y; }
        ScreenDisplayConfig feed = DisplayConfig("interaction");
        if (feed != null) { showInteractionMessages = feed.Enabled; notificationX = feed.X; notificationY = feed.Y; }
    }
    /// <summary>
    /// Writes the five per-display keys in the same Display_&lt;Id&gt;_ form that
    /// LoadScreenDisplayConfig reads back. A null display writes nothing.
    /// </summary>
    private void SaveScreenDisplay(List<string> lines, ScreenDisplayConfig d)
    {
        if (d == null) return;
        string p = "Display_" + d.Id + "_";
        AddCfg(lines, p + "Enabled", d.Enabled); AddCfg(lines, p + "X", d.X); AddCfg(lines, p + "Y", d.Y); AddCfg(lines, p + "Scale", d.Scale); AddCfg(lines, p + "DurationMs", d.DurationMs);
    }

    /// <summary>
    /// Rebuilds rampObstacles from ObstacleCount (clamped to 0–48) and the keys Obstacle0 to
    /// ObstacleN-1, each a pipe-separated record in SerializeObstacle's field order. Blank entries,
    /// records with fewer than 14 fields and records whose numbers or booleans fail to parse are
    /// all skipped silently. List positions therefore need not match key numbers.
    /// </summary>
    private void LoadObstaclesFromConfig()
    {
        // Cleared first, so a config with no obstacles leaves the list empty rather than keeping
        // earlier entries.
        rampObstacles.Clear();
        int count = Clamp(I("ObstacleCount", 0), 0, 48);
        for (int i = 0; i < count; i++)
        {
            string raw = S("Obstacle" + i, "");
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string[] p = raw.Split('|');
            if (p.Length < 14) continue;
            try
            {
                RampObstacle o = new RampObstacle();
                o.Id = p[0];
                o.Name = p[1];
                o.Model = p[2];
                o.Kind = p[3];
                o.Progress = float.Parse(p[4], CultureInfo.InvariantCulture);
                o.Lateral = float.Parse(p[5], CultureInfo.InvariantCulture);
                o.Height = float.Parse(p[6], CultureInfo.InvariantCulture);
                o.Pitch = float.Parse(p[7], CultureInfo.InvariantCulture);
                o.Yaw = float.Parse(p[8], CultureInfo.InvariantCulture);
                o.Roll = float.Parse(p[9], CultureInfo.InvariantCulture);
                o.Moving = bool.Parse(p[10]);
                o.MoveDistance = float.Parse(p[11], CultureInfo.InvariantCulture);
                o.MovePeriod = int.Parse(p[12], CultureInfo.InvariantCulture);
                o.Enabled = bool.Parse(p[13]);
                // The fifteenth field is optional; a 14-field record gets the axis "up".
                o.MoveAxis = p.Length > 14 ? p[14] : "up";
                NormalizeObstacle(o);
                rampObstacles.Add(o);
            }
            catch { }
        }
        // Keeps the selection inside the possibly shorter list; with zero obstacles it becomes 0.
        selectedObstacleIndex = Clamp(selectedObstacleIndex, 0, Math.Max(0, rampObstacles.Count - 1));
    }

    /// <summary>
    /// Produces one line that LoadObstaclesFromConfig can read back. Text fields have '|' replaced
    /// by '/' and line breaks by spaces, so a name "A|B" round-trips as "A/B" and cannot split the
    /// record or the config line. Floats use the round-trip "R" format in invariant culture, so the
    /// exact value reloads under any locale. Booleans are written as True/False, which bool.Parse
    /// accepts.
    /// </summary>
    private string SerializeObstacle(RampObstacle o)
    {
        string safe(string v) { return (v ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }
        string[] p = new string[] {
            safe(o.Id), safe(o.Name), safe(o.Model), safe(o.Kind),
            o.Progress.ToString("R", CultureInfo.InvariantCulture), o.Lateral.ToString("R", CultureInfo.InvariantCulture), o.Height.ToString("R", CultureInfo.InvariantCulture),
            o.Pitch.ToString("R", CultureInfo.InvariantCulture), o.Yaw.ToString("R", CultureInfo.InvariantCulture), o.Roll.ToString("R", CultureInfo.InvariantCulture),
            o.Moving.ToString(), o.MoveDistance.ToString("R", CultureInfo.InvariantCulture), o.MovePeriod.ToString(CultureInfo.InvariantCulture), o.Enabled.ToString(),
            safe(o.MoveAxis)
        };
        return string.Join("|", p);
    }

    private string S(string k, string d) { string v; return config.TryGetValue(k, out v) ? v : d; }
    private int I(string k, int d) { int v; return int.TryParse(S(k, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }
    private float F(string k, float d) { float v; return float.TryParse(S(k, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }
    private bool B(string k, bool d) { bool v; return bool.TryParse(S(k, ""), out v) ? v : d; }

    /// <summary>
    /// Matches the trimmed value case-insensitively against a fixed list and returns the list's own
    /// spelling. Null, empty or unknown values become prop_mp_ramp_02.
    /// </summary>
    private string NormalizeRampPropModel(string value)
    {
        value = (value ?? "").Trim();
        string[] allowed = new string[] { "prop_mp_ramp_01", "prop_mp_ramp_02", "prop_mp_ramp_03", "container", "prop_ramp_01", "prop_jetski_ramp_01", "prop_skate_flatramp" };
        for (int i = 0; i < allowed.Length; i++)
        {
            if (string.Equals(value, allowed[i], StringComparison.OrdinalIgnoreCase)) return allowed[i];
        }
        return "prop_mp_ramp_02";
    }

    private string NormalizeViewerColorMode(string value)
    {
        // Trimmed and lower-cased; anything other than random or single becomes user, null
        // included.
        value = (value ?? "user").Trim().ToLowerInvariant();
        return value == "random" || value == "single" ? value : "user";
    }

    private string NormalizeViewerTextEffect(string value)
    {
        // Only none, shadow and glow are kept; null and every other value become outline.
        value = (value ?? "outline").Trim().ToLowerInvariant();
        return value == "none" || value == "shadow" || value == "glow" ? value : "outline";
    }

    /// <summary>
    /// Disables seven control actions in control group 0. OnTick calls this on every tick while
    /// menuOpen is set, so the block lasts as long as the menu is shown. Exceptions from the native
    /// calls are swallowed so the tick carries on.
    /// </summary>
    private void DisablePhoneWhileMenuOpen()
    {
        try
        {
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 27, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 172, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 173, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 174, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 175, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 176, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 177, true);
        }
        catch { }
    }

    /// <summary>
    /// The order of steps matters. Studio queues and policy are handled first, and the online check
    /// can cut the tick short. Commands run before the updates and draws, so any state they change
    /// is seen in the same tick. Any exception abandons the rest of the tick and is reported as
    /// MOD_ERROR.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            DrainUiNotifications();

            DrainStudioControl();
            EnforceStudioPolicy();

            if (menuOpen) DisablePhoneWhileMenuOpen();

            // The session query runs at most every 500 ms of game time, and lastOnlineCheckAt of 0
            // forces it on the first tick. onlineBlocked is true only when blockOnline is set and
            // a session is active.
            if (lastOnlineCheckAt == 0 || Game.GameTime - lastOnlineCheckAt >= 500)
            {
                lastOnlineCheckAt = Game.GameTime;
                onlineBlocked = blockOnline && Function.Call<bool>(Hash.NETWORK_IS_SESSION_ACTIVE);
            }

            // While blocked, a warning appears at most once per FinishHoldDurationMs. Every queued
            // command fails with an ACTION_RESULT error and live messages are discarded. Status is
            // still sent, but all gameplay and drawing is skipped, the menu included.
            if (onlineBlocked)
            {
                if (Game.GameTime - lastOnlineWarningAt > FinishHoldDurationMs)
                {
                    lastOnlineWarningAt = Game.GameTime;
                    QueueNotification("~r~GarriBex:~w~ " + Tr("blocked: GTA Online detected.", "bloqueado: GTA Online detectado.", "bloqueado: GTA Online detectado.", "bloqué : GTA Online détecté."));
                }
                RejectQueuedCommands("GarriBex bloqueado enquanto o GTA Online estiver ativo.");
                ClearLiveMessageQueue();
                SendStatusMaybe();
                return;
            }

            ProcessLiveMessages();

            // One build step runs per tick while building in KOTH, spreading the ramp over many
            // frames. SetRampMode and StartGame set rampBuilding and reset buildIndex.
            if (rampBuilding && activeMode == MODE_KOTH)
            {
                BuildRampBatch(1);
            }

            ProcessCommands();

            // Automatic modes take a shorter path: their own update and HUD plus the shared
            // overlays. It then returns before any KOTH spawning, physics or cleanup runs.
            if (IsAutomaticMode())
            {
                UpdateAutomaticModes();
                SendStatusMaybe();
                DrawAutomaticModeHudMaybe();
                DrawInteractionOverlayMaybe();
                DrawScreenDisplaysMaybe();
                DrawStartupOverlayMaybe();
                DrawModernNotificationMaybe();

                // Drawn after every other overlay, in both this path and the KOTH path.
                DrawGameMenuMaybe();
                return;
            }

            // KOTH and idle path: queued spawns are created first, then the entity, effect and
            // progress updates run, then status and the draw calls.
            ProcessPendingSpawns();

            UpdateDirectedProjectiles();
            UpdatePuffsAndPhysics();
            UpdateSpawnGhosts();
            UpdateMovingRampObstacles();
            UpdateRampRunnerBrains();
            UpdateDynamicWavePreset();
            UpdateEffects();
            ApplyPersistentGameplay();
            CleanupEntitiesMaybe();
            RunHealthWatchdogMaybe();
            UpdateProgress();
            UpdatePodiumMaybe();
            UpdatePodiumSparkEffectsMaybe();
            UpdateVictoryCelebrationEffectsMaybe();
            EnsureParachuteMaybe();
            SendStatusMaybe();
            DrawHudMaybe();
            DrawFinishCountdownMaybe();
            DrawVictoryOverlayMaybe();
            DrawInteractionOverlayMaybe();
            DrawScreenDisplaysMaybe();
            DrawPodiumLabelsMaybe();
            DrawSpawnLabelsMaybe();
            DrawStartupOverlayMaybe();
            DrawModernNotificationMaybe();

            DrawGameMenuMaybe();
        }
        catch (Exception ex)
        {
            // Throttled so a fault repeating every tick sends one MOD_ERROR per 3 s. Failures
            // inside that window are not reported.
            if (Game.GameTime - lastModErrorAt > 3000)
            {
                lastModErrorAt = Game.GameTime;
                SendEvent("MOD_ERROR", ex.Message);
            }
        }
    }

    /// <summary>
    /// Takes at most maxActionsPerTick commands per tick and leaves the rest for later ticks. Each
    /// dequeued command gets exactly one ACTION_RESULT with its requestId: success once
    /// ExecuteAction returns, or failure with the exception message. The source fields are copied
    /// into params under underscore-prefixed keys, so handlers can read who triggered the action.
    /// </summary>
    private void ProcessCommands()
    {
        int processed = 0;
        Dictionary<string, object> command;
        while (processed++ < maxActionsPerTick && commandQueue.TryDequeue(out command))
        {
            // Read before the try so the failure result can still echo the id. A missing id is
            // sent as an empty string.
            string requestId = GetString(command, "requestId", "");
            try
            {
                string action = GetString(command, "action", "");
                Dictionary<string, object> p = GetDict(command, "params");
                p["_sourceUser"] = GetString(command, "sourceUser", "");
                p["_sourceNickname"] = GetString(command, "sourceNickname", "");
                p["_sourceGift"] = GetString(command, "sourceGift", "");
                p["_sourceEvent"] = GetString(command, "sourceEvent", "");
                p["_sourceAmount"] = GetInt(command, "sourceAmount", 1);
                ExecuteAction(action, p);
                // Feedback is added only for actions that succeeded, since a throw jumps straight
                // to the catch.
                if (ShouldShowActionFeedback(action)) AddInteractionFeedback(GetString(command, "sourceUser", ""), GetString(command, "sourceNickname", ""), GetString(command, "sourceEvent", ""), GetString(command, "sourceGift", ""), GetInt(command, "sourceAmount", 1), action, p);
                Send(new Dictionary<string, object> { {"type", "ACTION_RESULT"}, {"requestId", requestId}, {"success", true} });
            }
            catch (Exception ex)
            {
                Send(new Dictionary<string, object> { {"type", "ACTION_RESULT"}, {"requestId", requestId}, {"success", false}, {"error", ex.Message} });
            }
        }
    }

    /// <summary>
    /// Null messages are ignored. After each add, the oldest messages are dropped until at most
    /// LiveMessageQueueLimit remain. For example, with a limit of 100 and 100 queued, adding one
    /// discards the oldest.
    /// </summary>
    private void EnqueueLiveMessage(Dictionary<string, object> message)
    {
        if (message == null) return;
        liveMessageQueue.Enqueue(message);
        while (liveMessageQueue.Count > LiveMessageQueueLimit)
        {
            Dictionary<string, object> discarded;
            liveMessageQueue.TryDequeue(out discarded);
        }
    }

    /// <summary>
    /// Handles at most 64 messages per tick. LIVE_CONTEXT and LIVE_EVENT are applied; any other
    /// type is dequeued and dropped.
    /// </summary>
    private void ProcessLiveMessages()
    {
        Dictionary<string, object> message;
        int processed = 0;
        while (processed++ < 64 && liveMessageQueue.TryDequeue(out message))
        {
            string type = GetString(message, "type", "");
            if (type == "LIVE_CONTEXT") ApplyLiveContext(message);
            else if (type == "LIVE_EVENT") ApplyLiveDisplayEvent(message);
        }
    }

    private void ClearLiveMessageQueue()
    {
        Dictionary<string, object> discarded;
        while (liveMessageQueue.TryDequeue(out discarded)) { }
    }

    /// <summary>
    /// Empties the command queue and answers each command with a failed ACTION_RESULT carrying the
    /// given error, so every requestId still gets a result.
    /// </summary>
    private void RejectQueuedCommands(string error)
    {
        Dictionary<string, object> command;
        while (commandQueue.TryDequeue(out command))
        {
            string requestId = GetString(command, "requestId", "");
            Send(new Dictionary<string, object> { {"type", "ACTION_RESULT"}, {"requestId", requestId}, {"success", false}, {"error", error} });
        }
    }

    /// <summary>
    /// Dispatches one command by name through fixed gates. license.entitlements always runs. Apart
    /// from ping, language and mode.stop, everything needs a valid studio lease, and the listed
    /// premium actions also need premiumActionsEntitled. Mode and global actions come next, then
    /// KOTH actions. Throwing is how a rejection reaches the ACTION_RESULT sent by ProcessCommands.
    /// </summary>
    private void ExecuteAction(string action, Dictionary<string, object> p)
    {
        if (action == "license.entitlements") { ApplyLicenseEntitlements(p); return; }
        // Placed after the entitlement branch, so a license update is applied even without a valid
        // lease.
        if (action != "system.ping" && action != "system.language" && action != "mode.stop" && !StudioLeaseValid()) throw new Exception("Autorização online do Studio expirada.");
        if (!premiumActionsEntitled && (action == "npc.rampRunner" || action == "projectile.missile" || action == "projectile.barrage" || action == "projectile.vehicleHoming" || action == "projectile.footHoming" || action == "ramp.wave.pulse" || action == "ramp.gap.toggle" || action == "ramp.section.toggle" || action == "vehicle.player.push" || action == "vehicle.player.spin" || action == "vehicle.player.flip" || action == "vehicle.player.grip" || action == "player.model.set" || action == "world.blackout" || action == "world.timescale")) throw new Exception("Ação bloqueada pelo plano da conta.");
        if (action == "hud.live.config") { ApplyLiveHudConfig(p); return; }
        if (action == "mode.config") { ApplyModeConfig(p); return; }
        if (action == "mode.start") { StartGameplayMode(GetString(p, "mode", MODE_NONE)); return; }
        if (action == "mode.stop") { StopActiveGameplayMode(false); return; }
        if (action == "mode.clear")
        {
            if (IsAutomaticMode()) ClearModeEntities();
            else if (activeMode == MODE_KOTH) ClearTracked();
            return;
        }
        // Orbit and syndicate actions are queued only while their mode is active. Otherwise they
        // return without error and do nothing.
        if (action.StartsWith("mode.orbit.", StringComparison.OrdinalIgnoreCase)) { if (activeMode == MODE_ORBIT) QueueModeAction(action, p); return; }
        if (action.StartsWith("mode.syndicate.", StringComparison.OrdinalIgnoreCase)) { if (activeMode == MODE_SYNDICATE) QueueModeAction(action, p); return; }
        bool globalActionWhileKothDisabled = action == "system.ping" || action == "system.language" || action == "license.entitlements" || action == "hud.live.config" || action == "skins.registry" || action == "ramp.liveTune" || action == "ramp.saveConfig" || action == "ramp.rebuild" || action.StartsWith("score.", StringComparison.OrdinalIgnoreCase);
        if (action == "system.ping") { SendEvent("IPC_TEST", "Studio <-> GTA OK"); QueueNotification("~g~GarriBex IPC:~w~ " + Tr("direct connection OK.", "conexão direta OK.", "conexión directa OK.", "connexion directe OK.")); return; }
        if (action == "system.language") { SetUiLanguage(GetString(p, "language", "en"), true); return; }
        if (action == "skins.registry") { ApplySkinRegistry(p); return; }
        if (action == "ramp.liveTune") { ApplyLiveRampTune(p); return; }
        if (action == "ramp.saveConfig") { RequestRuntimeSave("studio"); return; }
        if (action.StartsWith("score.", StringComparison.OrdinalIgnoreCase)) { ApplyScoreAction(action, p); return; }
        if (action == "ramp.rebuild") { ReloadConfigAndRebuild(); return; }
        // Any other mode, automatic ones included, returns here silently, as does KOTH with the
        // ramp off. Unknown names therefore raise an error only while KOTH is active with
        // rampModeEnabled.
        if (activeMode == MODE_NONE) return;
        if (activeMode != MODE_KOTH || !rampModeEnabled) return;
        // While the ramp is preparing or tuning, only game.reset and game.clear get through. Every
        // other action throws, so the studio receives a failed result.
        if ((state == "PREPARING" || state == "TUNING") && action != "game.reset" && action != "game.clear")
        {
            throw new Exception("A rampa ainda está sendo preparada. Aguarde o estado IDLE/RUNNING.");
        }

        if (action == "vehicle.spawn") { SpawnVehicles(p); return; }
        if (action == "animal.spawn") { SpawnAnimals(p); return; }
        if (action == "prop.spawn") { SpawnProps(p); return; }
        // npc.rampRunner reuses the NPC spawner with team forced to 2 and behavior set to runner,
        // overwriting any values sent in params.
        if (action == "npc.spawn" || action == "npc.rampRunner") { if (action == "npc.rampRunner") { p["team"] = 2; p["behavior"] = "runner"; } SpawnNpcs(p); return; }
        if (action == "ramp.spawnTemporary" || action == "ramp.obstacle.spawn") { SpawnTemporaryRamp(p); return; }
        if (action == "ramp.wave.pulse") { RampWavePulse(p); return; }
        if (action == "ramp.gap.toggle" || action == "ramp.section.toggle") { ToggleRampSection(action, p); return; }
        if (action.StartsWith("projectile.", StringComparison.OrdinalIgnoreCase)) { SpawnProjectile(action, p); return; }

        if (action == "player.ragdoll") { Ragdoll(p); return; }
        if (action == "player.launch") { LaunchPlayer(p); return; }
        if (action == "player.heal") { Heal(p); return; }
        if (action == "player.armor") { Armor(p); return; }
        if (action == "player.damage") { DamagePlayer(p); return; }
        if (action == "player.fire") { FirePlayer(p); return; }
        if (action == "player.freeze") { FreezePlayer(p); return; }
        if (action == "player.invisible") { InvisiblePlayer(p); return; }
        if (action == "player.lowGravity") { LowGravityPlayer(p); return; }
        if (action == "player.speed") { PlayerSpeed(p); return; }
        if (action == "player.superJump") { SuperJump(p); return; }
        if (action == "player.noRagdoll") { NoRagdollPlayer(p); return; }
        if (action == "player.parachute") { GiveParachute(); return; }
        if (action == "player.invincible") { PlayerInvincible(p); return; }
        if (action == "player.model.set") { SetPlayerModel(p); return; }
        if (action == "player.respawnCheckpoint") { RespawnCheckpoint(); return; }
        if (action == "player.progress.rollback") { RollbackProgress(p); return; }
        if (action == "player.weapon.give") { GiveWeapon(p); return; }
        if (action == "player.weapon.removeAll") { Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Game.Player.Character.Handle, true); return; }
        if (action == "vehicle.player.repair") { RepairVehicle(); return; }
        if (action == "vehicle.player.boost") { BoostVehicle(p); return; }
        if (action == "vehicle.player.stop") { StopVehicle(); return; }
        if (action == "vehicle.player.launch") { LaunchVehicle(p); return; }
        if (action == "vehicle.player.push" || action == "vehicle.player.spin" || action == "vehicle.player.flip") { ApplyVehicleForce(action, p); return; }
        if (action == "vehicle.player.grip") { VehicleGrip(p); return; }
        if (action == "vehicle.player.explode") { ExplodeVehicle(); return; }
        if (action == "vehicle.player.engineOff") { EngineOff(p); return; }
        if (action == "vehicle.player.tiresBurst") { BurstTires(); return; }
        if (action == "vehicle.player.invincible") { VehicleInvincible(p); return; }
        if (action == "vehicle.player.lowGrip") { VehicleLowGrip(p); return; }
        if (action == "world.weather") { SetWeather(p); return; }
        if (action == "world.time") { SetTime(p); return; }
        if (action == "world.blackout") { Blackout(p); return; }
        if (action == "world.timescale") { TimeScale(p); return; }
        if (action == "camera.shake") { CameraShake(p); return; }
        if (action == "ramp.difficulty") { SetDifficulty(p); return; }
        if (action == "ramp.moveBarrier") { MoveBarriers(p); return; }
        if (action == "player.respawnStart") { RespawnStart(); return; }
        if (action == "game.start") { StartGame(); return; }
        if (action == "game.reset") { ResetGame(true); return; }
        // Pause and resume only assign the state string; game.resume sets RUNNING from any current
        // state, IDLE included.
        if (action == "game.pause") { state = "PAUSED"; return; }
        if (action == "game.resume") { state = "RUNNING"; return; }
        if (action == "game.clear") { ClearTracked(); return; }

        if (!globalActionWhileKothDisabled)
        {
            // The message is localized through Tr and ends with the action name.
            throw new Exception(Tr("Unsupported action: ", "Ação não suportada: ", "Acción no compatible: ", "Action non prise en charge : ") + action);
        }
    }


    /// <summary>
    /// Applies a score command while keeping 1 ≤ winTarget ≤ 99, 0 ≤ losses ≤ 9999 and 0 ≤ wins ≤
    /// winTarget. It then marks the menu dirty, requests a save and shows the new score. An unknown
    /// score.* name throws before any of that runs.
    /// </summary>
    private void ApplyScoreAction(string action, Dictionary<string, object> p)
    {
        if (action == "score.adjust")
        {
            // Wins are clamped against the old target, then again after the target moves. For
            // example, wins 8, target 10, winsDelta +5 and targetDelta -4 give wins 10, target 6,
            // then wins 6.
            wins = Clamp(wins + GetInt(p, "winsDelta", 0), 0, winTarget);
            losses = Clamp(losses + GetInt(p, "lossesDelta", 0), 0, 9999);
            winTarget = Clamp(winTarget + GetInt(p, "targetDelta", 0), 1, 99);
            wins = Clamp(wins, 0, winTarget);
        }
        else if (action == "score.set")
        {
            // Only the keys present are applied. Target goes first so wins is clamped against the
            // new value: target 5 with wins 7 stores wins 5.
            if (p.ContainsKey("target")) winTarget = Clamp(GetInt(p, "target", winTarget), 1, 99);
            if (p.ContainsKey("wins")) wins = Clamp(GetInt(p, "wins", wins), 0, winTarget);
            if (p.ContainsKey("losses")) losses = Clamp(GetInt(p, "losses", losses), 0, 9999);
            wins = Clamp(wins, 0, winTarget);
        }
        else if (action == "score.target")
        {
            // Uses target if given, else value, else keeps the current target; the result is
            // clamped to 1–99.
            winTarget = Clamp(GetInt(p, "target", GetInt(p, "value", winTarget)), 1, 99);
            wins = Clamp(wins, 0, winTarget);
        }
        else if (action == "score.reset") { wins = 0; losses = 0; }
        else if (action == "score.resetAll") { wins = 0; losses = 0; winTarget = 10; }
        else throw new Exception(Tr("Unsupported score command.", "Comando de placar não suportado.", "Comando de marcador no compatible.", "Commande de score non prise en charge."));
        menuDirty = true; RequestRuntimeSave("score"); QueueNotification("~g~GarriBex:~w~ " + Tr("score updated: ", "placar atualizado: ", "marcador actualizado: ", "score mis à jour : ") + wins + "W / " + losses + "L • " + Tr("target ", "meta ", "meta ", "objectif ") + winTarget);
    }

    /// <summary>
    /// Turns KOTH on or off. Enabling stops any automatic mode and saves the player's spot on the
    /// off-to-on switch. It then starts a ramp build when no ramp props exist or one is already
    /// running; otherwise, with startWhenReady, it starts the game at once. Disabling tears
    /// everything down and returns the player to the saved spot.
    /// </summary>
    private void SetRampMode(bool enabled, bool startWhenReady)
    {
        if (enabled)
        {
            // KOTH and the automatic modes are exclusive; an automatic mode is stopped here.
            if (activeMode != MODE_KOTH && activeMode != MODE_NONE) StopActiveGameplayMode(true);
            activeMode = MODE_KOTH;
            // Saved only when KOTH was off, so enabling again keeps the first saved position.
            if (!rampModeEnabled)
            {
                try
                {
                    Ped p = Game.Player.Character;
                    if (p != null && p.Exists())
                    {
                        preKothReturnPosition = p.Position;
                        preKothReturnHeading = p.Heading;
                        hasPreKothReturn = true;
                    }
                }
                catch { }
            }
            rampModeEnabled = true;
            // If a build is already running, only startAfterBuild is updated. buildIndex and state
            // are left alone, so that build carries on rather than restarting.
            if (rampProps.Count == 0 || rampBuilding)
            {
                ReleaseLiveTuneAnchor();
                liveRampUpdate = false;
                startAfterBuild = startWhenReady;
                if (!rampBuilding)
                {
                    rampBuilding = true;
                    buildIndex = 0;
                    state = "PREPARING";
                }
                QueueNotification("~b~GARRIBEX~w~ • " + Tr("KOTH enabled. Building ramp...", "KOTH ativado. Preparando pista...", "KOTH activado. Preparando rampa...", "KOTH activé. Construction de la rampe..."));
            }
            else if (startWhenReady)
            {
                StartGame();
            }
        }
        else
        {
            // Clears activeMode only if KOTH owns it, leaving any other mode as it was.
            if (activeMode == MODE_KOTH) activeMode = MODE_NONE;
            rampModeEnabled = false;
            startAfterBuild = false;
            liveRampUpdate = false;
            rampBuilding = false;
            buildIndex = 0;
            ReleaseLiveTuneAnchor();
            ClearTracked();
            RestoreAndClearEffects();
            DeleteRamp();
            lastCheckpoint = 0;
            progress = 0f;
            state = "IDLE";
            liveInteractionScreen.Clear();
            liveChatScreen.Clear();
            liveJoinScreen.Clear();
            liveActionScreen.Clear();
            kothPlayerVehicle = null;
            RestoreKothPlayerModel();
            // Runs after the ramp is deleted. It moves the player's vehicle, or the player on
            // foot, back to the spot saved on enable.
            RestorePreKothPosition();
            QueueNotification("~y~GARRIBEX~w~ • " + Tr("KOTH disabled and entities removed.", "KOTH desativado e entidades removidas.", "KOTH desactivado y entidades eliminadas.", "KOTH désactivé et entités supprimées."));
            SendEvent("KOTH_DISABLED", "Modo KOTH desativado; rampa e spawns removidos");
        }
    }

    /// <summary>
    /// Flips KOTH; turning it on also asks for the game to start once the ramp is ready.
    /// </summary>
    private void ToggleRampMode()
    {
        SetRampMode(!rampModeEnabled, true);
    }

    /// <summary>
    /// Moves the current vehicle if the player is in one, otherwise the ped, and zeroes velocity so
    /// no momentum carries over. hasPreKothReturn is cleared even when the move throws. If no
    /// player ped exists, the early return keeps it set, so a later call can still use the saved
    /// spot.
    /// </summary>
    private void RestorePreKothPosition()
    {
        if (!hasPreKothReturn) return;
        try
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            Vehicle oldVehicle = player.CurrentVehicle;
            if (oldVehicle != null && oldVehicle.Exists())
            {
                oldVehicle.Position = preKothReturnPosition;
                oldVehicle.Heading = preKothReturnHeading;
                oldVehicle.Velocity = Vector3.Zero;
            }
            else
            {
                player.Position = preKothReturnPosition;
                player.Heading = preKothReturnHeading;
                player.Velocity = Vector3.Zero;
            }
        }
        catch { }
        hasPreKothReturn = false;
    }

    /// <summary>
    /// Starts a KOTH round. With KOTH off it only shows a hint. If the ramp is missing or still
    /// building, it sets startAfterBuild, begins a build at index 0 if none is running, and
    /// returns. Otherwise it clears tracked entities, resets checkpoint, progress and difficulty,
    /// teleports to playerStart, prepares the player and sets RUNNING.
    /// </summary>
    private void StartGame()
    {
        if (!rampModeEnabled)
        {
            QueueNotification("~y~GarriBex:~w~ " + Tr("enable KOTH with F5 or F11.", "ative o KOTH com F5 ou pelo F11.", "activa KOTH con F5 o F11.", "activez KOTH avec F5 ou F11."));
            return;
        }
        if (rampBuilding || rampProps.Count == 0)
        {
            startAfterBuild = true;
            if (!rampBuilding) { rampBuilding = true; buildIndex = 0; state = "PREPARING"; }
            return;
        }

        startAfterBuild = false;
        ClearTracked();
        lastCheckpoint = 0;
        progress = 0f;
        difficulty = "NORMAL";
        TeleportPlayer(playerStart);
        PrepareKothPlayer();
        state = "RUNNING";
        SendEvent("GAME_STARTED", "GarriBex KOTH iniciado");
    }

    /// <summary>
    /// Ends the round without leaving KOTH. It clears entities and effects, resets the counters,
    /// and sets PREPARING if a build is running, otherwise IDLE. The player is teleported only when
    /// asked and ramp props exist.
    /// </summary>
    private void ResetGame(bool teleport)
    {
        startAfterBuild = false;
        ClearTracked();
        RestoreAndClearEffects();
        lastCheckpoint = 0;
        progress = 0f;
        difficulty = "NORMAL";
        state = rampBuilding ? "PREPARING" : "IDLE";
        if (teleport && rampProps.Count > 0)
        {
            TeleportPlayer(playerStart);
            PrepareKothPlayer();
        }
        SendEvent("GAME_RESET", "Partida resetada");
    }
}
