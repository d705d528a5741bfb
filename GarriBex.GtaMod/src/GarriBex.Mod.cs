/*
 * Keeps a loopback TCP link to the companion Studio app and applies what the Studio sends to the
 * running game script. IpcLoop connects, sends a HELLO line carrying the token, and then reads
 * newline-delimited JSON. A READY reply enables traffic, REKEY or REJECTED end the connection, and
 * ACTION and live messages are passed on to queues. Send writes replies under sendLock and shares
 * the connected flag, writer and bridgeState fields with the loop. The lease helpers compare UTC
 * ticks with studioLeaseUntil, EnforceStudioPolicy removes entitlements once the lease and its
 * grace period run out, and ApplyModeConfig copies a settings dictionary into clamped fields
 * through the Get* helpers. OnAborted tears down the bridge, the save thread and the game state in
 * a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Each pass of the outer loop is one whole connection: connect, handshake, read until the peer
    /// closes or a control message breaks out, clean up in finally, then wait 500 ms and retry. The
    /// loop ends only when stopping is set.
    /// </summary>
    private void IpcLoop()
    {
        while (!stopping)
        {
            try
            {
                // The status fields are reset at the start of every attempt, so bridgeState and
                // bridgeLastError describe this attempt and not a previous one.
                bridgeState = "CONNECTING_LOCALHOST";
                bridgeLastError = "";
                connected = false;
                bridgeClient = new TcpClient();
                bridgeClient.NoDelay = true;
                // BeginConnect plus a 1800 ms wait gives the connect step a time limit. On timeout
                // the client is closed to abandon the pending connect, and the IOException is
                // caught below, where the state becomes WAITING_STUDIO.
                IAsyncResult connectResult = bridgeClient.BeginConnect(bridgeHost, bridgePort, null, null);
                using (WaitHandle waitHandle = connectResult.AsyncWaitHandle) { if (!waitHandle.WaitOne(1800)) { try { bridgeClient.Close(); } catch { } throw new IOException("Timeout connecting to " + bridgeHost + ":" + bridgePort.ToString()); } }
                bridgeClient.EndConnect(connectResult);
                bridgeStream = bridgeClient.GetStream();
                // The last argument (leaveOpen true) means disposing the reader or writer does not
                // close the stream, so the socket is closed only by the client Close in finally.
                // BOM detection is off on the reader.
                reader = new StreamReader(bridgeStream, Encoding.UTF8, false, 4096, true);
                // UTF8Encoding(false) writes no byte-order mark, so the first byte the Studio
                // receives is the JSON itself. AutoFlush together with NoDelay sends each line as
                // soon as it is written.
                writer = new StreamWriter(bridgeStream, new UTF8Encoding(false), 4096, true) { AutoFlush = true };

                // HELLO is always the first line on a new connection. connected stays false until
                // READY arrives, so Send drops anything written before that point.
                writer.WriteLine(MiniJson.Stringify(new Dictionary<string,object>{{"type","HELLO"},{"token",token},{"protocolVersion",PROTOCOL_VERSION},{"modVersion",MOD_VERSION},{"transport","tcp-loopback"},{"host",bridgeHost},{"port",bridgePort}}));
                bridgeState = "AUTHENTICATING";
                string line;
                // Each line is one JSON message. ReadLine returns null when the peer closes the
                // stream, which ends this inner loop and passes control to finally.
                while (!stopping && bridgeClient != null && bridgeClient.Connected && (line = reader.ReadLine()) != null)
                {
                    // A line that does not parse to a JSON object is skipped without a reply.
                    Dictionary<string, object> msg = MiniJson.Parse(line) as Dictionary<string, object>; if (msg == null) continue;
                    string type = GetString(msg, "type", "");
                    if (type == "READY")
                    {
                        connected = true;
                        bridgeState = "LOCALHOST_READY";
                        bridgeLastError = "";
                        QueueNotification("~g~GarriBex:~w~ " + Tr("Studio connected at ", "Studio conectado em ", "Studio conectado en ", "Studio connecté sur ") + bridgeHost + ":" + bridgePort.ToString() + ".");
                    }
                    else if (type == "REKEY")
                    {
                        // The new token is trimmed and lowercased before the length check. For
                        // example, a 64-character token with spaces around it and uppercase
                        // letters is accepted and stored in lowercase.
                        string newToken = GetString(msg, "token", "").Trim().ToLowerInvariant();
                        if (newToken.Length == 64)
                        {
                            token = newToken;
                            config["Token"] = token;
                            RequestRuntimeSave("rekey");
                            bridgeState = "TOKEN_SYNCED";
                            bridgeLastError = "";
                            QueueNotification("~g~GarriBex:~w~ " + Tr("local token synchronized automatically.", "token local sincronizado automaticamente.", "token local sincronizado automáticamente.", "jeton local synchronisé automatiquement."));
                            // The break drops this connection on purpose. finally closes the
                            // socket, and the next pass sends HELLO with the new token.
                            break;
                        }
                        // A token of any other length counts as a rejection, and the old token is
                        // kept.
                        bridgeState = "REJECTED";
                        bridgeLastError = "invalid rekey";
                        break;
                    }
                    else if (type == "REJECTED")
                    {
                        connected = false;
                        bridgeState = "REJECTED";
                        // When the message has no reason, "auth" is used.
                        bridgeLastError = GetString(msg, "reason", "auth");
                        QueueNotification("~r~GarriBex " + Tr("bridge rejected:", "bridge rejeitado:", "bridge rechazado:", "bridge rejeté :") + "~w~ " + bridgeLastError + Tr(". Use Repair Mod in Studio.", ". Use Reparar Mod no Studio.", ". Usa Reparar Mod en Studio.", ". Utilisez Réparer le Mod dans Studio."));
                        // Because break does not throw, the REJECTED state survives the finally
                        // block. The outer loop still reconnects after 500 ms unless stopping is
                        // set.
                        break;
                    }
                    else if (type == "ACTION" && connected)
                    {
                        // ACTION messages are handled only after READY. ReceiveStudioControl gets
                        // the first chance at each message, and only messages it returns false for
                        // reach commandQueue.
                        if (!ReceiveStudioControl(msg))
                        {
                            // The queue is capped at 128 entries. An overflowing action gets a
                            // failed ACTION_RESULT that echoes its requestId, so the Studio learns
                            // the event was dropped. Send works here because connected is true at
                            // this point.
                            if (commandQueue.Count < 128) commandQueue.Enqueue(msg);
                            else Send(new Dictionary<string, object> { { "type", "ACTION_RESULT" }, { "requestId", GetString(msg, "requestId", "") }, { "success", false }, { "error", Tr("Action queue full; event dropped to protect GTA.", "Fila de ações cheia; evento descartado para proteger o GTA.", "Cola de acciones llena; evento descartado para proteger GTA.", "File d’actions pleine ; événement ignoré pour protéger GTA.") } });
                        }
                    }
                    else if (type == "LIVE_CONTEXT" && connected)
                    {
                        // LIVE_CONTEXT and LIVE_EVENT go through the same live queue, so they are
                        // handled in arrival order.
                        EnqueueLiveMessage(msg);
                    }
                    else if (type == "LIVE_EVENT" && connected)
                    {
                        EnqueueLiveMessage(msg);
                    }
                }
            }
            catch (Exception e)
            {
                // Do not write exception details to the public game log.
                bridgeLastError = e.Message;
                // Any exception, such as a connect timeout, a socket error or a failed read, lands
                // here and overwrites the state with WAITING_STUDIO. States set before a break are
                // not overwritten.
                bridgeState = "WAITING_STUDIO";
            }
            finally
            {
                // finally runs on every exit path. connected is cleared and all stream fields are
                // set to null before the sleep, and Send checks both connected and writer before
                // writing.
                connected = false;
                try { if (bridgeClient != null) bridgeClient.Close(); } catch { }
                bridgeClient = null; bridgeStream = null; reader = null; writer = null;
            }

            // The pause is skipped when stopping, so shutdown does not wait an extra 500 ms.
            if (!stopping) Thread.Sleep(500);
        }
    }
    private void ApplyLiveContext(Dictionary<string, object> msg)
    {
        liveStreamer = GetString(msg, "streamer", liveStreamer).Trim().TrimStart('@');
        liveLikes = Math.Max(0L, GetLong(msg, "totalLikes", liveLikes));
        liveViewers = Math.Max(0, GetInt(msg, "viewers", liveViewers));
        lastInteraction = GetString(msg, "lastInteraction", lastInteraction);
        LoadLiveRanks(msg, "topLikers", topLikers);
        LoadLiveRanks(msg, "topGifters", topGifters);
        // The 96-character cut runs after the merge, so it applies to both new and kept values.
        if (lastInteraction.Length > 96) lastInteraction = lastInteraction.Substring(0, 96);
    }
    /// <summary>
    /// The lock keeps lines from different threads from interleaving on the stream. When not
    /// connected, the message is silently discarded.
    /// </summary>
    private void Send(object obj)
    {
        try
        {
            // A failed write clears connected, so later Sends return quietly until IpcLoop sees
            // READY on a new connection.
            lock (sendLock) { if (!connected || writer == null) return; writer.WriteLine(MiniJson.Stringify(obj)); }
        }
        catch { connected = false; }
    }
    /// <summary>
    /// Gameplay is stopped and a save is requested while the state is still intact. Only then is
    /// stopping set, so both background loops can see it and exit. Each of the early steps has its
    /// own try block, so one failure does not skip the steps after it.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        try { StopActiveGameplayMode(true); } catch { }
        try { if (menuDirty) RequestRuntimeSave("shutdown"); } catch { }
        stopping = true;
        // saveSignal is set after stopping is true, so anything waiting on it wakes with stopping
        // already set. The Join then waits at most one second.
        try { saveSignal.Set(); } catch { }
        try { if (saveThread != null && saveThread.IsAlive) saveThread.Join(1000); } catch { }
        // Closing the client makes a blocked ReadLine in IpcLoop return or throw, so that loop can
        // reach its stopping check.
        try { if (bridgeClient != null) bridgeClient.Close(); } catch { }
        ClearLiveMessageQueue();
        ReleaseLiveTuneAnchor();
        RestoreAndClearEffects();
        RestorePersistentGameplay();
        ClearTracked();
        DeleteRamp();
        RestorePreKothPosition();
    }
    /// <summary>
    /// Returns a new empty dictionary instead of null when the key is missing or holds something
    /// other than an object, so callers can chain lookups without null checks.
    /// </summary>
    private static Dictionary<string, object> GetDict(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is Dictionary<string, object> ? (Dictionary<string, object>)v : new Dictionary<string, object>(); }
    /// <summary>
    /// A null dictionary, a missing key or a null value gives def. Anything else is converted with
    /// the invariant culture, so the number 1.5 becomes "1.5" and true becomes "True" in every
    /// locale.
    /// </summary>
    private static string GetString(Dictionary<string, object> d, string k, string def) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : def; }
    /// <summary>
    /// Convert.ToInt64 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5 gives 4.
    /// Overflow and format errors fall back to def instead of throwing.
    /// </summary>
    private static long GetLong(Dictionary<string, object> d, string k, long def) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { } } return def; }
    /// <summary>
    /// Values outside the int range throw OverflowException and give def; they do not wrap around.
    /// </summary>
    private static int GetInt(Dictionary<string, object> d, string k, int def) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { } } return def; }
    private static float GetFloat(Dictionary<string, object> d, string k, float def) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { } } return def; }
    /// <summary>
    /// Numbers convert to true when non-zero, and strings must read "true" or "false" in any letter
    /// case. Anything else that cannot be converted gives def.
    /// </summary>
    private static bool GetBool(Dictionary<string, object> d, string k, bool def) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { bool b; if (bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out b)) return b; } } return def; }
    /// <summary>
    /// When min is greater than max, min wins: Clamp(5, 10, 3) first computes Min(3, 5) = 3 and
    /// then Max(10, 3) = 10.
    /// </summary>
    private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }
    /// <summary>
    /// Ticks are 100-nanosecond units. The lease is valid only while authorized and while the
    /// current time is earlier than studioLeaseUntil.
    /// </summary>
    private bool StudioLeaseValid() { return studioAuthorized && DateTime.UtcNow.Ticks < studioLeaseUntil; }
    private bool StudioLeaseGraceActive()
    {
        if (!studioAuthorized || activeMode == MODE_NONE || studioLeaseUntil <= 0) return false;
        // 120 × 10,000,000 ticks adds 120 seconds after the lease expires. The grace period
        // applies only while a mode is running and a lease was ever set.
        long grace = studioLeaseUntil + 120L * 10000000L;
        return DateTime.UtcNow.Ticks < grace;
    }
    private int StudioLeaseRemainingSeconds()
    {
        if (studioLeaseUntil <= 0) return 0;
        long remaining = studioLeaseUntil - DateTime.UtcNow.Ticks;
        // Whole seconds, rounded down: 25,000,000 ticks left gives 2. An expired lease gives 0.
        return remaining > 0 ? (int)Math.Min(int.MaxValue, remaining / 10000000L) : 0;
    }
    private void EnforceStudioPolicy()
    {
        // If the lease has lapsed but the grace period is active, entitlements and the running
        // match are kept. The warning is shown once, guarded by studioLeaseGraceNotified.
        if (!StudioLeaseValid())
        {
            if (StudioLeaseGraceActive())
            {
                if (!studioLeaseGraceNotified)
                {
                    studioLeaseGraceNotified = true;
                    QueueNotification("~y~GARRIBEX~w~ • " + Tr("Studio sync interrupted; preserving this match briefly.", "sincronização do Studio interrompida; mantendo esta partida por alguns instantes.", "sincronización del Studio interrumpida; manteniendo esta partida por unos instantes.", "synchronisation Studio interrompue ; cette partie est conservée momentanément."));
                }
                return;
            }
            // Once the grace period ends, every entitlement flag is cleared and any active mode is
            // stopped with teardown.
            studioAuthorized = false;
            kothEntitled = false;
            gameplayEntitled = false;
            premiumActionsEntitled = false;
            premiumModesEntitled = false;
            premiumSkinsEntitled = false;
            if (activeMode != MODE_NONE) StopActiveGameplayMode(true);
        }
        // Even with a valid lease, an active mode is stopped when the KOTH entitlement is missing.
        if (!kothEntitled && activeMode != MODE_NONE) StopActiveGameplayMode(true);
        if (!gameplayEntitled)
        {
            // effectLoss is computed before the reset, so the ramp teardown below runs only when a
            // non-default setting is actually taken away. For example, gameplayMode "vehicle"
            // gives true.
            bool effectLoss = gameplayMode != "onfoot" || courseMode != "ramp" || phaseModeEnabled;
            // These defaults are forced again on every call while the gameplay entitlement is
            // missing, so settings changed elsewhere do not stay in effect.
            gameplayMode = "onfoot"; courseMode = "ramp"; phaseModeEnabled = false; dynamicWaveEnabled = false; vehicleTrackWaveAmplitudeMeters = 0f; vehicleTrackGapCount = 0;
            godMode = true; noRagdoll = true; permanentSuperJump = false; vehicleGodMode = false; runSpeedMultiplier = 1f;
            if (effectLoss)
            {
                StopRampWave();
                RemoveKothOwnedVehicle();
                // After the wave and the owned vehicle are removed, the ramp is rebuilt if ramp
                // mode is on, so it returns to its default shape.
                if (rampModeEnabled) BeginLiveRampUpdate();
            }
        }
    }
    private string ActiveModeDisplayName()
    {
        if (activeMode == MODE_KOTH) return "KOTH";
        if (activeMode == MODE_ORBIT) return "ORBIT CLASH";
        if (activeMode == MODE_SYNDICATE) return "STREET SYNDICATE";
        // Any unrecognised mode value also shows the localized "NONE".
        return Tr("NONE", "NENHUM", "NINGUNO", "AUCUN");
    }
    /// <summary>
    /// KOTH is not an automatic mode; only ORBIT and SYNDICATE are.
    /// </summary>
    private bool IsAutomaticMode() { return activeMode == MODE_ORBIT || activeMode == MODE_SYNDICATE; }
    /// <summary>
    /// Every key is read with its current field as the default, so a partial payload changes only
    /// the keys it contains. Values outside a range are clamped, not rejected: orbitMaxFighters 500
    /// becomes 128, and 1 becomes 2.
    /// </summary>
    private void ApplyModeConfig(Dictionary<string, object> p)
    {
        orbitDefaultModel = SafeModeModel(GetString(p, "orbitDefaultModel", orbitDefaultModel), orbitDefaultModel);
        orbitDefaultWeapon = SafeWeaponName(GetString(p, "orbitDefaultWeapon", orbitDefaultWeapon), orbitDefaultWeapon);
        orbitMaxFighters = Clamp(GetInt(p, "orbitMaxFighters", orbitMaxFighters), 2, 128);
        orbitHealth = Clamp(GetInt(p, "orbitHealth", orbitHealth), 100, 2000);
        orbitArmor = Clamp(GetInt(p, "orbitArmor", orbitArmor), 0, 1000);
        orbitSpawnRadius = ClampF(GetFloat(p, "orbitSpawnRadius", orbitSpawnRadius), 3.0f, 40.0f);
        orbitCameraRadius = ClampF(GetFloat(p, "orbitCameraRadius", orbitCameraRadius), 7.0f, 80.0f);
        orbitCameraHeight = ClampF(GetFloat(p, "orbitCameraHeight", orbitCameraHeight), 1.0f, 40.0f);
        orbitCameraSpeed = ClampF(GetFloat(p, "orbitCameraSpeed", orbitCameraSpeed), 1.0f, 80.0f);
        orbitCameraMode = SafeCameraMode(GetString(p, "orbitCameraMode", orbitCameraMode), true);
        orbitCameraFov = ClampF(GetFloat(p, "orbitCameraFov", orbitCameraFov), 25f, 90f);
        orbitAccuracy = Clamp(GetInt(p, "orbitAccuracy", orbitAccuracy), 0, 100);
        orbitCombatAbility = Clamp(GetInt(p, "orbitCombatAbility", orbitCombatAbility), 0, 2);
        orbitDeadCleanupMs = Clamp(GetInt(p, "orbitDeadCleanupMs", orbitDeadCleanupMs), 500, 30000);
        orbitVictoryDelayMs = Clamp(GetInt(p, "orbitVictoryDelayMs", orbitVictoryDelayMs), 500, 30000);
        orbitShowNameplates = GetBool(p, "orbitShowNameplates", orbitShowNameplates);
        orbitShowHud = GetBool(p, "orbitShowHud", orbitShowHud);
        orbitHudSide = SafeHudSide(GetString(p, "orbitHudSide", orbitHudSide), orbitHudSide);
        orbitHudScale = ClampF(GetFloat(p, "orbitHudScale", orbitHudScale), 0.6f, 1.4f);
        orbitHudOpacity = ClampF(GetFloat(p, "orbitHudOpacity", orbitHudOpacity), 0.25f, 1f);
        orbitNameplateScale = ClampF(GetFloat(p, "orbitNameplateScale", orbitNameplateScale), 0.55f, 1.4f);
        orbitNameplateOpacity = ClampF(GetFloat(p, "orbitNameplateOpacity", orbitNameplateOpacity), 0.25f, 1f);
        orbitNameplateDistance = ClampF(GetFloat(p, "orbitNameplateDistance", orbitNameplateDistance), 20f, 250f);
        orbitHudFont = Clamp(GetInt(p, "orbitHudFont", orbitHudFont), 0, 7);
        orbitHudAccent = SafeHudAccent(GetString(p, "orbitHudAccent", orbitHudAccent), orbitHudAccent);
        orbitNameplateShowCard = GetBool(p, "orbitNameplateShowCard", orbitNameplateShowCard);
        orbitNameplateShowHealth = GetBool(p, "orbitNameplateShowHealth", orbitNameplateShowHealth);
        orbitNameplateShowWeapon = GetBool(p, "orbitNameplateShowWeapon", orbitNameplateShowWeapon);
        orbitNameplateShowTeam = GetBool(p, "orbitNameplateShowTeam", orbitNameplateShowTeam);
        orbitCelebrationEnabled = GetBool(p, "orbitCelebrationEnabled", orbitCelebrationEnabled);
        orbitVictoryAudioPath = GetString(p, "orbitVictoryAudioPath", orbitVictoryAudioPath).Trim();
        orbitVictoryPlaylist = GetString(p, "orbitVictoryPlaylist", orbitVictoryPlaylist).Trim();
        orbitShuffleVictoryPlaylist = GetBool(p, "orbitShuffleVictoryPlaylist", orbitShuffleVictoryPlaylist);
        orbitVictoryAudioVolume = ClampF(GetFloat(p, "orbitVictoryAudioVolume", orbitVictoryAudioVolume), 0f, 1f);
        orbitArenaRadius = ClampF(GetFloat(p, "orbitArenaRadius", orbitArenaRadius), 8.0f, 150.0f);
        orbitReturnMargin = ClampF(GetFloat(p, "orbitReturnMargin", orbitReturnMargin), 1.0f, 30.0f);
        orbitTacticalRadius = ClampF(GetFloat(p, "orbitTacticalRadius", orbitTacticalRadius), 4.0f, 80.0f);
        orbitUseCover = GetBool(p, "orbitUseCover", orbitUseCover);
        orbitBrainIntervalMs = Clamp(GetInt(p, "orbitBrainIntervalMs", orbitBrainIntervalMs), 250, 3000);
        orbitArenaPreset = SafeOrbitArenaPreset(GetString(p, "orbitArenaPreset", orbitArenaPreset));
        orbitArenaCenterX = ClampF(GetFloat(p, "orbitArenaCenterX", orbitArenaCenterX), -10000f, 10000f);
        orbitArenaCenterY = ClampF(GetFloat(p, "orbitArenaCenterY", orbitArenaCenterY), -10000f, 10000f);
        orbitArenaCenterZ = ClampF(GetFloat(p, "orbitArenaCenterZ", orbitArenaCenterZ), -500f, 3000f);
        orbitTeleportToArena = GetBool(p, "orbitTeleportToArena", orbitTeleportToArena);
        // Unlike most Safe* calls here, the fallback is the fixed value "solo", not the current
        // field.
        orbitSpawnMode = SafeSpawnMode(GetString(p, "orbitSpawnMode", orbitSpawnMode), "solo");
        orbitSpawnPattern = SafeOrbitSpawnPattern(GetString(p, "orbitSpawnPattern", orbitSpawnPattern));
        orbitSquadSize = Clamp(GetInt(p, "orbitSquadSize", orbitSquadSize), 2, 12);
        orbitSpawnDelayMs = Clamp(GetInt(p, "orbitSpawnDelayMs", orbitSpawnDelayMs), 50, 1500);
        orbitAggression = Clamp(GetInt(p, "orbitAggression", orbitAggression), 0, 100);
        orbitCoverChance = Clamp(GetInt(p, "orbitCoverChance", orbitCoverChance), 0, 100);
        orbitFlankChance = Clamp(GetInt(p, "orbitFlankChance", orbitFlankChance), 0, 100);
        orbitRetreatHealthPercent = Clamp(GetInt(p, "orbitRetreatHealthPercent", orbitRetreatHealthPercent), 5, 90);
        orbitCombatRange = ClampF(GetFloat(p, "orbitCombatRange", orbitCombatRange), 10f, 300f);
        orbitAllowMelee = GetBool(p, "orbitAllowMelee", orbitAllowMelee);
        syndicatePlayerRole = SafeSyndicatePlayerRole(GetString(p, "syndicatePlayerRole", syndicatePlayerRole));
        syndicatePlayerAlliesFollow = GetBool(p, "syndicatePlayerAlliesFollow", syndicatePlayerAlliesFollow);
        syndicatePlayerAlliesProtect = GetBool(p, "syndicatePlayerAlliesProtect", syndicatePlayerAlliesProtect);
        syndicatePlayerAutoBoard = GetBool(p, "syndicatePlayerAutoBoard", syndicatePlayerAutoBoard);
        syndicatePlayerProtectionRadius = ClampF(GetFloat(p, "syndicatePlayerProtectionRadius", syndicatePlayerProtectionRadius), 20f, 250f);
        syndicateDefaultModel = SafeModeModel(GetString(p, "syndicateDefaultModel", syndicateDefaultModel), syndicateDefaultModel);
        syndicateDefaultWeapon = SafeWeaponName(GetString(p, "syndicateDefaultWeapon", syndicateDefaultWeapon), syndicateDefaultWeapon);
        syndicateDefaultVehicle = SafeModeModel(GetString(p, "syndicateDefaultVehicle", syndicateDefaultVehicle), syndicateDefaultVehicle);
        syndicatePoliceModel = SafeModeModel(GetString(p, "syndicatePoliceModel", syndicatePoliceModel), syndicatePoliceModel);
        syndicatePoliceVehicle = SafeModeModel(GetString(p, "syndicatePoliceVehicle", syndicatePoliceVehicle), syndicatePoliceVehicle);
        syndicatePoliceWeapon = SafeWeaponName(GetString(p, "syndicatePoliceWeapon", syndicatePoliceWeapon), syndicatePoliceWeapon);
        syndicateGangAccuracy = Clamp(GetInt(p, "syndicateGangAccuracy", syndicateGangAccuracy), 0, 100);
        syndicatePoliceAccuracy = Clamp(GetInt(p, "syndicatePoliceAccuracy", syndicatePoliceAccuracy), 0, 100);
        syndicateMaxMembers = Clamp(GetInt(p, "syndicateMaxMembers", syndicateMaxMembers), 1, 128);
        syndicateMaxPolice = Clamp(GetInt(p, "syndicateMaxPolice", syndicateMaxPolice), 0, 64);
        syndicateHealth = Clamp(GetInt(p, "syndicateHealth", syndicateHealth), 100, 2000);
        syndicateArmor = Clamp(GetInt(p, "syndicateArmor", syndicateArmor), 0, 1000);
        syndicateNormalSpeed = ClampF(GetFloat(p, "syndicateNormalSpeed", syndicateNormalSpeed), 4f, 50f);
        // The lower bound is syndicateNormalSpeed as clamped on the line above, so these two lines
        // must stay in this order to keep escape speed no lower than normal speed.
        syndicateEscapeSpeed = ClampF(GetFloat(p, "syndicateEscapeSpeed", syndicateEscapeSpeed), syndicateNormalSpeed, 80f);
        syndicateFormationRadius = ClampF(GetFloat(p, "syndicateFormationRadius", syndicateFormationRadius), 1f, 20f);
        syndicateConvoySpacing = ClampF(GetFloat(p, "syndicateConvoySpacing", syndicateConvoySpacing), 4f, 40f);
        syndicateBoardingWaitMs = Clamp(GetInt(p, "syndicateBoardingWaitMs", syndicateBoardingWaitMs), 1000, 20000);
        syndicateCameraRadius = ClampF(GetFloat(p, "syndicateCameraRadius", syndicateCameraRadius), 8f, 100f);
        syndicateCameraHeight = ClampF(GetFloat(p, "syndicateCameraHeight", syndicateCameraHeight), 2f, 50f);
        syndicateCameraSpeed = ClampF(GetFloat(p, "syndicateCameraSpeed", syndicateCameraSpeed), 1f, 60f);
        syndicateCameraMode = SafeCameraMode(GetString(p, "syndicateCameraMode", syndicateCameraMode), false);
        syndicateCameraFov = ClampF(GetFloat(p, "syndicateCameraFov", syndicateCameraFov), 25f, 90f);
        syndicateShowNameplates = GetBool(p, "syndicateShowNameplates", syndicateShowNameplates);
        syndicateShowHud = GetBool(p, "syndicateShowHud", syndicateShowHud);
        syndicateHudSide = SafeHudSide(GetString(p, "syndicateHudSide", syndicateHudSide), syndicateHudSide);
        syndicateHudScale = ClampF(GetFloat(p, "syndicateHudScale", syndicateHudScale), 0.6f, 1.4f);
        syndicateHudOpacity = ClampF(GetFloat(p, "syndicateHudOpacity", syndicateHudOpacity), 0.25f, 1f);
        syndicateNameplateScale = ClampF(GetFloat(p, "syndicateNameplateScale", syndicateNameplateScale), 0.55f, 1.4f);
        syndicateNameplateOpacity = ClampF(GetFloat(p, "syndicateNameplateOpacity", syndicateNameplateOpacity), 0.25f, 1f);
        syndicateNameplateDistance = ClampF(GetFloat(p, "syndicateNameplateDistance", syndicateNameplateDistance), 20f, 250f);
        syndicateHudFont = Clamp(GetInt(p, "syndicateHudFont", syndicateHudFont), 0, 7);
        syndicateHudAccent = SafeHudAccent(GetString(p, "syndicateHudAccent", syndicateHudAccent), syndicateHudAccent);
        syndicateNameplateShowCard = GetBool(p, "syndicateNameplateShowCard", syndicateNameplateShowCard);
        syndicateNameplateShowHealth = GetBool(p, "syndicateNameplateShowHealth", syndicateNameplateShowHealth);
        syndicateNameplateShowWeapon = GetBool(p, "syndicateNameplateShowWeapon", syndicateNameplateShowWeapon);
        syndicateNameplateShowTeam = GetBool(p, "syndicateNameplateShowTeam", syndicateNameplateShowTeam);
        syndicateGang2Model = SafeModeModel(GetString(p, "syndicateGang2Model", syndicateGang2Model), syndicateGang2Model);
        syndicateGang2Weapon = SafeWeaponName(GetString(p, "syndicateGang2Weapon", syndicateGang2Weapon), syndicateGang2Weapon);
        syndicateGang2Vehicle = SafeModeModel(GetString(p, "syndicateGang2Vehicle", syndicateGang2Vehicle), syndicateGang2Vehicle);
        syndicateVehiclePool = SafeCsvModels(GetString(p, "syndicateVehiclePool", syndicateVehiclePool), syndicateVehiclePool);
        syndicateArmedVehiclePool = SafeCsvModels(GetString(p, "syndicateArmedVehiclePool", syndicateArmedVehiclePool), syndicateArmedVehiclePool);
        syndicateAircraftPool = SafeCsvModels(GetString(p, "syndicateAircraftPool", syndicateAircraftPool), syndicateAircraftPool);
        syndicateGangSearchRadius = ClampF(GetFloat(p, "syndicateGangSearchRadius", syndicateGangSearchRadius), 200f, 5000f);
        syndicateRegroupDistance = ClampF(GetFloat(p, "syndicateRegroupDistance", syndicateRegroupDistance), 10f, 300f);
        syndicateRoadSpawnRadius = ClampF(GetFloat(p, "syndicateRoadSpawnRadius", syndicateRoadSpawnRadius), 20f, 300f);
        syndicateBrainIntervalMs = Clamp(GetInt(p, "syndicateBrainIntervalMs", syndicateBrainIntervalMs), 250, 4000);
        syndicateCameraSwitchMs = Clamp(GetInt(p, "syndicateCameraSwitchMs", syndicateCameraSwitchMs), 1500, 30000);
        syndicateTwoGangs = GetBool(p, "syndicateTwoGangs", syndicateTwoGangs);
        syndicateStealVehiclesWhenStranded = GetBool(p, "syndicateStealVehiclesWhenStranded", syndicateStealVehiclesWhenStranded);
        syndicatePreferActionCamera = GetBool(p, "syndicatePreferActionCamera", syndicatePreferActionCamera);
        syndicateEnableArmedVehicles = GetBool(p, "syndicateEnableArmedVehicles", syndicateEnableArmedVehicles);
        syndicateEnableAircraft = GetBool(p, "syndicateEnableAircraft", syndicateEnableAircraft);
        syndicatePoliceUseVehicles = GetBool(p, "syndicatePoliceUseVehicles", syndicatePoliceUseVehicles);
        syndicateRegroupEnabled = GetBool(p, "syndicateRegroupEnabled", syndicateRegroupEnabled);
        // The fallback here is the fixed value "group", the counterpart of "solo" for orbit
        // spawning.
        syndicateMemberSpawnMode = SafeSpawnMode(GetString(p, "syndicateMemberSpawnMode", syndicateMemberSpawnMode), "group");
        syndicateMemberGroupSize = Clamp(GetInt(p, "syndicateMemberGroupSize", syndicateMemberGroupSize), 2, 12);
        syndicateSpawnWithVehicle = SafeVehicleSpawnMode(GetString(p, "syndicateSpawnWithVehicle", syndicateSpawnWithVehicle));
        syndicatePoliceSpawnMode = SafePoliceSpawnMode(GetString(p, "syndicatePoliceSpawnMode", syndicatePoliceSpawnMode));
        syndicatePoliceGroupSize = Clamp(GetInt(p, "syndicatePoliceGroupSize", syndicatePoliceGroupSize), 1, 8);
        syndicatePatrolStyle = SafePatrolStyle(GetString(p, "syndicatePatrolStyle", syndicatePatrolStyle));
        syndicateVehicleOccupancy = Clamp(GetInt(p, "syndicateVehicleOccupancy", syndicateVehicleOccupancy), 1, 8);
        syndicateDispatchDelayMs = Clamp(GetInt(p, "syndicateDispatchDelayMs", syndicateDispatchDelayMs), 100, 10000);
        syndicateHelicopterSupportThreshold = Clamp(GetInt(p, "syndicateHelicopterSupportThreshold", syndicateHelicopterSupportThreshold), 0, 32);
        syndicateAutoStartForces = GetBool(p, "syndicateAutoStartForces", syndicateAutoStartForces);
        syndicateInitialGangSize = Clamp(GetInt(p, "syndicateInitialGangSize", syndicateInitialGangSize), 1, 12);
        syndicateInitialPoliceSize = Clamp(GetInt(p, "syndicateInitialPoliceSize", syndicateInitialPoliceSize), 1, 12);
        syndicateGangSpawnSeparation = ClampF(GetFloat(p, "syndicateGangSpawnSeparation", syndicateGangSpawnSeparation), 300f, 3000f);
        syndicatePoliceSpawnDistance = ClampF(GetFloat(p, "syndicatePoliceSpawnDistance", syndicatePoliceSpawnDistance), 500f, 3000f);
        syndicateEncounterDistance = ClampF(GetFloat(p, "syndicateEncounterDistance", syndicateEncounterDistance), 25f, 250f);
        // The upper bound is FinishHoldDurationMs rather than a literal. Because Clamp favours
        // min, a value below 750 for that constant would still give 750.
        syndicateNavigationRetaskMs = Clamp(GetInt(p, "syndicateNavigationRetaskMs", syndicateNavigationRetaskMs), 750, FinishHoldDurationMs);
        syndicateVehicleStuckTimeoutMs = Clamp(GetInt(p, "syndicateVehicleStuckTimeoutMs", syndicateVehicleStuckTimeoutMs), 3000, 20000);
        syndicateVehicleRecoveryAttempts = Clamp(GetInt(p, "syndicateVehicleRecoveryAttempts", syndicateVehicleRecoveryAttempts), 1, 4);
        syndicatePoliceAlwaysVehicle = GetBool(p, "syndicatePoliceAlwaysVehicle", syndicatePoliceAlwaysVehicle);
        syndicatePoliceSirenEnabled = GetBool(p, "syndicatePoliceSirenEnabled", syndicatePoliceSirenEnabled);
        syndicateStealOccupiedVehicles = GetBool(p, "syndicateStealOccupiedVehicles", syndicateStealOccupiedVehicles);
        syndicateAbandonStuckVehicles = GetBool(p, "syndicateAbandonStuckVehicles", syndicateAbandonStuckVehicles);
        syndicateShowFactionBlips = GetBool(p, "syndicateShowFactionBlips", syndicateShowFactionBlips);
        syndicateCameraIncludePolice = GetBool(p, "syndicateCameraIncludePolice", syndicateCameraIncludePolice);
        syndicateCameraSmoothness = ClampF(GetFloat(p, "syndicateCameraSmoothness", syndicateCameraSmoothness), 0.05f, 1f);
        syndicateGangCombatAbility = Clamp(GetInt(p, "syndicateGangCombatAbility", syndicateGangCombatAbility), 0, 2);
        syndicatePoliceCombatAbility = Clamp(GetInt(p, "syndicatePoliceCombatAbility", syndicatePoliceCombatAbility), 0, 2);
        syndicateUseCover = GetBool(p, "syndicateUseCover", syndicateUseCover);
        syndicateUseDriveBy = GetBool(p, "syndicateUseDriveBy", syndicateUseDriveBy);
        syndicateKeepFormationInCombat = GetBool(p, "syndicateKeepFormationInCombat", syndicateKeepFormationInCombat);
        // Only a running syndicate match is updated right away; for other modes the new values are
        // just stored in the fields.
        if (activeMode == MODE_SYNDICATE) { ApplySyndicatePlayerParticipation(); RefreshSyndicateBlips(true); }
    }
}
