/*
 * Prepares the player for a KOTH round and supplies the vector geometry and prop placement used to
 * build the ramp track. PrepareKothPlayer branches on gameplayMode: "onfoot" removes the owned
 * vehicle, swaps the player model and hands out a weapon, while other modes restore the saved
 * model and reuse, reset or respawn the tracked player vehicle. The geometry helpers all derive
 * from rampHeading and rampAngleDegrees, so a ramp point or axis is rebuilt from the same forward,
 * right and surface vectors every time. The floor and wall prop creators take those axes, orient
 * each model's bounding-box center onto the requested point and register the prop in rampProps
 * against a fixed entity budget.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
    {
        /// <summary>
        /// Health and armor are set twice, because ApplyKothOnFootModel can replace the player's
        /// ped and the new ped would not keep values set on the old one. Armor is capped at 100, so
        /// a playerArmor of 150 still gives 100.
        /// </summary>
        void PrepareKothPlayer() {
            Ped ped = Game.Player.Character;
            if (ped == null || !ped.Exists()) return;
            try {
                ped.MaxHealth = playerHealth;
                ped.Health = playerHealth;
                ped.Armor = Math.Min(100, playerArmor);
            } catch { }
            if (gameplayMode == "onfoot") {
                RemoveKothOwnedVehicle();
                try { if (ped.IsInVehicle()) Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, ped.Handle, 0, 16); } catch { }
                ApplyKothOnFootModel();
                ped = Game.Player.Character;
                if (ped == null || !ped.Exists()) return;
                try {
                    ped.MaxHealth = playerHealth;
                    ped.Health = playerHealth;
                    ped.Armor = Math.Min(100, playerArmor);
                } catch { }
                ApplyKothOnFootWeapon(ped);
                return;
            }
            // In vehicle mode the on-foot model swap is undone before seating, so the ped used
            // below is fetched again afterwards.
            RestoreKothPlayerModel();
            ped = Game.Player.Character;
            if (ped == null || !ped.Exists()) return;
            Vehicle current = null;
            try { current = ped.CurrentVehicle; } catch { }
            // Nothing is done when the player already sits in a driveable copy of the tracked
            // vehicle.
            if (IsDriveableVehicle(current) && SameEntity(current, kothPlayerVehicle)) return;
            // An existing driveable vehicle is moved back to the start and stopped instead of
            // being respawned. Seat index -1 is the driver seat, and the player is only seated
            // when auto-seat is on or the round is running.
            if (IsDriveableVehicle(kothPlayerVehicle)) {
                try {
                    kothPlayerVehicle.Position = playerStart;
                    kothPlayerVehicle.Heading = rampHeading;
                    kothPlayerVehicle.Velocity = Vector3.Zero;
                    if (playerAutoSeat || state == "RUNNING") Function.Call(Hash.SET_PED_INTO_VEHICLE, ped.Handle, kothPlayerVehicle.Handle, -1);
                } catch { }
                return;
            }
            // Past this point the tracked vehicle is missing or wrecked, so it is deleted and the
            // candidates are tried in order: the configured model first, then three fixed
            // fallbacks, stopping at the first that spawns driveable.
            RemoveKothOwnedVehicle();
            string[] candidates = new string[] { playerVehicleModel, "sultan", "buffalo", "panto" };
            for (int i = 0; i < candidates.Length; i++) {
                if (TryCreateKothPlayerVehicle(candidates[i], ped)) return;
            }
            QueueNotification("~r~GarriBex:~w~ " + Tr("could not create a valid KOTH vehicle; retrying automatically.", "não foi possível criar um veículo KOTH válido; nova tentativa automática.", "no se pudo crear un vehículo KOTH válido; reintentando automáticamente.", "impossible de créer un véhicule KOTH valide ; nouvelle tentative automatique."));
        }

        /// <summary>
        /// Counts a vehicle as usable only if it exists, is not dead and the game reports it
        /// driveable; any exception from a stale handle gives false.
        /// </summary>
        bool IsDriveableVehicle(Vehicle vehicle) {
            try { return vehicle != null && vehicle.Exists() && !vehicle.IsDead && Function.Call<bool>(Hash.IS_VEHICLE_DRIVEABLE, vehicle.Handle, false); }
            catch { return false; }
        }

        /// <summary>
        /// Spawns one candidate at playerStart facing rampHeading and returns false on any failure,
        /// so the caller can move on to the next model. A spawned vehicle that is not driveable is
        /// deleted before returning false. The finally block releases the model on every exit from
        /// the try, including the early return when loading does not finish within 300 ms.
        /// </summary>
        bool TryCreateKothPlayerVehicle(string modelName, Ped ped) {
            Model model = new Model(modelName);
            if (!model.IsValid || !model.IsInCdImage) return false;
            try {
                model.Request(300);
                if (!model.IsLoaded) return false;
                Vehicle spawned = World.CreateVehicle(model, playerStart, rampHeading);
                if (!IsDriveableVehicle(spawned)) { if (spawned != null) DeleteEntity(spawned); return false; }
                // The field is set before the placement calls, so a later exception still leaves
                // kothPlayerVehicle pointing at the new vehicle while the method returns false.
                kothPlayerVehicle = spawned;
                spawned.Position = playerStart;
                spawned.Heading = rampHeading;
                spawned.Velocity = Vector3.Zero;
                try { Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, spawned.Handle); } catch { }
                if (playerAutoSeat || state == "RUNNING") Function.Call(Hash.SET_PED_INTO_VEHICLE, ped.Handle, spawned.Handle, -1);
                Track(spawned, "playerVehicle", long.MaxValue, "PLAYER", "KOTH");
                return true;
            } catch { return false; }
            finally { try { model.MarkAsNoLongerNeeded(); } catch { } }
        }

        /// <summary>
        /// The field is cleared before deletion, so later code never sees a vehicle that is being
        /// removed. Tracking entries are walked backwards so RemoveAt does not shift entries that
        /// have not been checked yet.
        /// </summary>
        void RemoveKothOwnedVehicle() {
            Vehicle target = kothPlayerVehicle;
            kothPlayerVehicle = null;
            if (target == null) return;
            for (int i = tracked.Count - 1; i >= 0; i--) if (tracked[i] != null && tracked[i].Entity == target) tracked.RemoveAt(i);
            DeleteEntity(target);
        }
        /// <summary>
        /// "selected" and "current" resolve to the active custom skin's model, or to player_zero
        /// when there is none. The model is loaded for up to 600 ms, and nothing changes if it is
        /// invalid, fails to load or is already worn.
        /// </summary>
        void ApplyKothOnFootModel() {
            try {
                Ped current = Game.Player.Character;
                if (current == null || !current.Exists()) return;
                string requested = onFootPlayerModel;
                if (requested == "selected" || requested == "current") {
                    CustomSkinRuntime skin = CurrentCustomSkin();
                    requested = skin != null ? skin.Model : "player_zero";
                }
                Model model = new Model(requested);
                if (!model.IsValid || !model.IsInCdImage) return;
                model.Request(600);
                if (!model.IsLoaded) return;
                if (current.Model.Hash == model.Hash) { model.MarkAsNoLongerNeeded(); return; }
                // The model to restore is saved only on the first swap, so repeated calls keep the
                // model the player had before any KOTH change.
                if (!kothPlayerRestoreModelCaptured) { kothPlayerRestoreModelHash = current.Model.Hash; kothPlayerRestoreModelCaptured = true; }
                Vector3 pos = current.Position;
                float heading = current.Heading;
                // ChangeModel creates a new character, so the saved position and heading are
                // copied onto the ped fetched again afterwards.
                Game.Player.ChangeModel(model);
                model.MarkAsNoLongerNeeded();
                Ped changed = Game.Player.Character;
                if (changed != null && changed.Exists()) { changed.Position = pos; changed.Heading = heading; }
            } catch { }
        }

        /// <summary>
        /// The captured flag is cleared before restoring, so a restore that throws is not retried
        /// and a later swap captures afresh.
        /// </summary>
        void RestoreKothPlayerModel() {
            if (!kothPlayerRestoreModelCaptured) return;
            int target = kothPlayerRestoreModelHash;
            kothPlayerRestoreModelCaptured = false;
            try { RestorePlayerModel(target); } catch { }
        }
        /// <summary>
        /// Gives the configured weapon and falls back to the carbine rifle when the ped does not
        /// end up owning it. The ammo count is then set explicitly, optional components are added,
        /// and the weapon is equipped last.
        /// </summary>
        void ApplyKothOnFootWeapon(Ped ped) {
            try {
                string weapon = SafeWeaponName(onFootWeapon, "WEAPON_CARBINERIFLE");
                int hash = Game.GenerateHash(weapon);
                Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, hash, onFootWeaponAmmo, false, true);
                bool owned = false;
                // The ownership check takes the hash as unsigned, so the signed hash is
                // reinterpreted with unchecked instead of risking an overflow error.
                try { owned = Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, unchecked((uint)hash), false); } catch { }
                if (!owned) {
                    weapon = "WEAPON_CARBINERIFLE";
                    hash = Game.GenerateHash(weapon);
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, hash, onFootWeaponAmmo, false, true);
                }
                Function.Call(Hash.SET_PED_AMMO, ped.Handle, hash, onFootWeaponAmmo);
                if (onFootWeaponMaxComponents) ApplySafeWeaponComponents(ped, weapon, hash);
                int tints = 0;
                try { tints = Function.Call<int>(Hash.GET_WEAPON_TINT_COUNT, hash); } catch { }
                if (tints > 0) {
                    // A negative tint setting selects the last tint, and larger values are clamped
                    // to it: with 8 tints, -1 gives 7 and 12 gives 7, while 3 stays 3.
                    int tint = onFootWeaponTint < 0 ? tints - 1 : Math.Min(onFootWeaponTint, tints - 1);
                    Function.Call(Hash.SET_PED_WEAPON_TINT_INDEX, ped.Handle, hash, Math.Max(0, tint));
                }
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, hash, true);
            } catch { }
        }


        /// <summary>
        /// Picks a component list by weapon name, with every unlisted weapon getting the carbine
        /// list. Each component is given only if the weapon accepts it, and each has its own try so
        /// one failure does not stop the others.
        /// </summary>
        void ApplySafeWeaponComponents(Ped ped, string weapon, int weaponHash) {
            string[] components;
            if (weapon == "WEAPON_PISTOL") components = new string[] { "COMPONENT_PISTOL_CLIP_02", "COMPONENT_AT_PI_FLSH", "COMPONENT_AT_PI_SUPP_02" };
            else if (weapon == "WEAPON_SMG") components = new string[] { "COMPONENT_SMG_CLIP_02", "COMPONENT_AT_AR_FLSH", "COMPONENT_AT_SCOPE_MACRO_02", "COMPONENT_AT_PI_SUPP" };
            else if (weapon == "WEAPON_PUMPSHOTGUN") components = new string[] { "COMPONENT_AT_AR_FLSH", "COMPONENT_AT_SR_SUPP" };
            else if (weapon == "WEAPON_SNIPERRIFLE") components = new string[] { "COMPONENT_AT_SCOPE_MAX", "COMPONENT_AT_AR_SUPP_02" };
            else components = new string[] { "COMPONENT_CARBINERIFLE_CLIP_02", "COMPONENT_AT_AR_FLSH", "COMPONENT_AT_SCOPE_MEDIUM", "COMPONENT_AT_AR_SUPP", "COMPONENT_AT_AR_AFGRIP" };
            for (int i = 0; i < components.Length; i++) {
                try {
                    int componentHash = Game.GenerateHash(components[i]);
                    if (Function.Call<bool>(Hash.DOES_WEAPON_TAKE_WEAPON_COMPONENT, weaponHash, componentHash)) Function.Call(Hash.GIVE_WEAPON_COMPONENT_TO_PED, ped.Handle, weaponHash, componentHash);
                } catch { }
            }
        }
        /// <summary>
        /// When the player is in a vehicle the vehicle is moved instead, which keeps the player
        /// seated.
        /// </summary>
        void TeleportPlayer(Vector3 pos) {
            Ped ped = Game.Player.Character;
            Vehicle v = ped.CurrentVehicle;
            if (v != null) { v.Position = pos; v.Heading = rampHeading; v.Velocity = Vector3.Zero; return; }
            ped.Position = pos; ped.Heading = rampHeading; ped.Velocity = Vector3.Zero;
        }

        Vector3 ForwardVector() {
            // Heading is degrees counter-clockwise from +Y: heading 0 gives forward (0,1,0),
            // heading 90 gives (-1,0,0).
            double r = rampHeading * Math.PI / 180.0;
            return new Vector3((float)(-Math.Sin(r)), (float)Math.Cos(r), 0);
        }

        /// <summary>
        /// Points to the right of ForwardVector on the ground plane: heading 0 gives (1,0,0) and
        /// heading 90 gives (0,1,0).
        /// </summary>
        Vector3 RightVector() {
            double r = rampHeading * Math.PI / 180.0;
            return new Vector3((float)Math.Cos(r), (float)Math.Sin(r), 0);
        }

        Vector3 SurfaceRightVector() {
            return Unit(RightVector());
        }

        /// <summary>
        /// Tilts the horizontal forward upward by rampAngleDegrees and stays unit length, because
        /// the horizontal part is already unit length. At heading 0 and 30 degrees it gives about
        /// (0, 0.866, 0.5).
        /// </summary>
        Vector3 SurfaceForwardVector() {
            double r = rampAngleDegrees * Math.PI / 180.0;
            return ForwardVector() * (float)Math.Cos(r) + new Vector3(0f, 0f, (float)Math.Sin(r));
        }

        /// <summary>
        /// The ramp's normal, at right angles to SurfaceForwardVector; for heading 0 and 30 degrees
        /// it is about (0, -0.5, 0.866).
        /// </summary>
        Vector3 SurfaceUpVector() {
            double r = rampAngleDegrees * Math.PI / 180.0;
            return ForwardVector() * (float)(-Math.Sin(r)) + new Vector3(0f, 0f, (float)Math.Cos(r));
        }

        /// <summary>
        /// Waves are only used on vehicle track courses, and an amplitude of 0.01 m or less counts
        /// as flat.
        /// </summary>
        bool UsesVehicleTrackCurve() {
            return gameplayMode == "vehicle" && courseMode == "track" && vehicleTrackWaveAmplitudeMeters > 0.01f;
        }

        /// <summary>
        /// Gaps apply when a fixed gap count is set or when phase mode has at least one "gap"
        /// section.
        /// </summary>
        bool UsesVehicleTrackGaps() {
            return gameplayMode == "vehicle" && courseMode == "track" && (vehicleTrackGapCount > 0 || (phaseModeEnabled && trackSections.Exists(x => x.Mode == "gap")));
        }

        /// <summary>
        /// The gap percent is clamped to 8 to 92 percent of the ramp length. Start 30, spacing 20
        /// and index 2 give 70 percent, so a 100 m ramp has its center at 70 m.
        /// </summary>
        float VehicleTrackGapCenter(int index) {
            float pct = vehicleTrackGapStartPercent + index * vehicleTrackGapSpacingPercent;
            return rampLengthMeters * Math.Max(0.08f, Math.Min(0.92f, pct / 100.0f));
        }

        /// <summary>
        /// A distance is in a gap if its track section is a gap, or if it lies within half the gap
        /// length plus a non-negative margin of a fixed gap center. The loop stops at the first gap
        /// whose raw percent passes 92, so clamped gaps are not stacked at the far end.
        /// </summary>
        bool IsVehicleTrackGap(float surfaceDistance, float extraMargin = 0f) {
            if (!UsesVehicleTrackGaps()) return false;
            TrackSectionRuntime section = TrackSectionAt(surfaceDistance);
            if (section != null && section.Mode == "gap") return true;
            float half = vehicleTrackGapLengthMeters * 0.5f + Math.Max(0f, extraMargin);
            for (int i = 0; i < vehicleTrackGapCount; i++) {
                if (vehicleTrackGapStartPercent + i * vehicleTrackGapSpacingPercent > 92f) break;
                if (Math.Abs(surfaceDistance - VehicleTrackGapCenter(i)) <= half) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the vertical offset of the wave at a distance along the surface. A section's own
        /// Wave overrides the global amplitude, and sin squared of pi t fades the wave to zero at
        /// both ends of the track. The wavelength is at least 36 m: at a quarter wavelength the
        /// phase is pi/2, so the default profile gives the full amplitude, while "speed" uses a
        /// longer, flatter wave peaking at 0.62 of it.
        /// </summary>
        float TrackCurveHeight(float surfaceDistance) {
            if (!UsesVehicleTrackCurve()) return 0f;
            TrackSectionRuntime section = TrackSectionAt(surfaceDistance);
            float amp = section != null && section.Wave > 0.01f ? section.Wave : vehicleTrackWaveAmplitudeMeters;
            float totalDistance = Math.Max(1f, rampSegments * SurfaceRowStep());
            float t = Math.Max(0f, Math.Min(1f, surfaceDistance / totalDistance));
            float edge = (float)Math.Pow(Math.Sin(Math.PI * t), 2.0);
            float wave = Math.Max(36f, vehicleTrackWaveLengthMeters);
            float phase = (float)(surfaceDistance / wave * Math.PI * 2.0);
            float shape = (float)Math.Sin(phase);
            if (vehicleTrackProfile == "speed") shape = (float)Math.Sin(phase * 0.72f) * 0.62f;
            else if (vehicleTrackProfile == "technical") shape = (float)(Math.Sin(phase) * 0.72 + Math.Sin(phase * 1.85 + 0.7) * 0.28);
            return shape * amp * edge;
        }

        /// <summary>
        /// Adds the wave's slope to the straight surface direction, using a central difference over
        /// plus and minus 0.35 m, and then normalizes.
        /// </summary>
        Vector3 SurfaceForwardAt(float surfaceDistance) {
            if (!UsesVehicleTrackCurve()) return Unit(SurfaceForwardVector());
            float h = 0.35f;
            Vector3 planar = SurfaceForwardVector();
            float z = (TrackCurveHeight(surfaceDistance + h) - TrackCurveHeight(surfaceDistance - h)) / (h * 2f);
            return Unit(planar + new Vector3(0f, 0f, z));
        }

        /// <summary>
        /// Crossing right with forward gives the normal. It is flipped when Z comes out negative,
        /// so up never points below the horizon.
        /// </summary>
        Vector3 SurfaceUpAt(float surfaceDistance) {
            Vector3 up = Unit(Cross(SurfaceRightVector(), SurfaceForwardAt(surfaceDistance)));
            if (up.Z < 0f) up = up * -1f;
            return up;
        }

        /// <summary>
        /// Builds a point as the straight slope point plus the wave height, added vertically, plus
        /// an offset along the local normal.
        /// </summary>
        Vector3 RampSurfacePoint(float surfaceDistance, float normalOffset = 0f) {
            return rampBase + SurfaceForwardVector() * surfaceDistance + new Vector3(0f, 0f, TrackCurveHeight(surfaceDistance)) + SurfaceUpAt(surfaceDistance) * normalOffset;
        }

        Vector3 TrackSurfaceOffset(float surfaceDistance, float right, float normal) {
            return RampSurfacePoint(surfaceDistance) + SurfaceRightVector() * right + SurfaceUpAt(surfaceDistance) * normal;
        }

        /// <summary>
        /// Turns a horizontal distance into a distance along the slope by dividing by cos of the
        /// ramp angle: 10 m at 30 degrees becomes about 11.55 m. The 0.001 floor keeps a 90 degree
        /// ramp from dividing by zero.
        /// </summary>
        Vector3 RampPoint(float horizontalDistance, float zOffset = 0f) {
            float surfaceDistance = horizontalDistance / Math.Max(0.001f, (float)Math.Cos(rampAngleDegrees * Math.PI / 180.0));
            return RampSurfacePoint(surfaceDistance, zOffset);
        }

        Vector3 Offset(Vector3 center, float right, float forward, float up) {
            return center + RightVector() * right + ForwardVector() * forward + new Vector3(0f, 0f, up);
        }

        Vector3 SurfaceOffset(Vector3 center, float right, float along, float normal) {
            return center + SurfaceRightVector() * right + SurfaceForwardVector() * along + SurfaceUpVector() * normal;
        }

        /// <summary>
        /// Wraps any heading into 0 to 360, so -30 becomes 330 and 725 becomes 5.
        /// </summary>
        float NormalizeHeading(float h) {
            while (h < 0f) h += 360f;
            while (h >= 360f) h -= 360f;
            return h;
        }

        /// <summary>
        /// Models whose long axis is X get an extra 90 degrees so their length lines up with the
        /// ramp.
        /// </summary>
        float FloorYaw() {
            return NormalizeHeading(rampHeading + (measuredLongAxisIsX ? 90f : 0f) + containerYawOffsetDegrees);
        }

        /// <summary>
        /// Spacing between lane centers is the container width less the overlap plus the gap, never
        /// below 0.25 m.
        /// </summary>
        float FloorLaneSpacing() {
            return Math.Max(0.25f, measuredContainerWidth - laneOverlapMeters + laneGapMeters);
        }

        /// <summary>
        /// Distance from the track center to the outermost lane center: spacing 2.5 with 4 columns
        /// gives 3.75.
        /// </summary>
        float FloorHalfCenterSpan() {
            return FloorLaneSpacing() * (floorColumns - 1) * 0.5f;
        }

        float FloorOuterEdge() {
            return FloorHalfCenterSpan() + measuredContainerWidth * 0.5f;
        }

        /// <summary>
        /// Rows overlap at seams by seamOverlapMeters, and the step is never below 0.5 m.
        /// </summary>
        float SurfaceRowStep() {
            return Math.Max(0.5f, measuredContainerLength - seamOverlapMeters);
        }

        /// <summary>
        /// The slope's first row is centered on rampBase, so its lower edge lies half a container
        /// length back along the surface.
        /// </summary>
        Vector3 StartSlopeLowerEdge() {
            return rampBase - SurfaceForwardVector() * (measuredContainerLength * 0.5f);
        }

        Vector3 StartSlopeLowerTopEdge() {
            return StartSlopeLowerEdge() + SurfaceUpVector() * (measuredContainerHeight * 0.5f);
        }

        /// <summary>
        /// Same construction as the ramp surface axes, but tilted by startPlatformAngleDegrees.
        /// </summary>
        Vector3 StartPlatformForwardVector() {
            double r = startPlatformAngleDegrees * Math.PI / 180.0;
            return Unit(ForwardVector() * (float)Math.Cos(r) + new Vector3(0f, 0f, (float)Math.Sin(r)));
        }

        Vector3 StartPlatformUpVector() {
            double r = startPlatformAngleDegrees * Math.PI / 180.0;
            return Unit(new Vector3(0f, 0f, (float)Math.Cos(r)) - ForwardVector() * (float)Math.Sin(r));
        }

        /// <summary>
        /// Moves back from the slope's lower top edge along the platform's own axes. The platform's
        /// top face then meets that edge, extended by startTransitionOverlapMeters.
        /// </summary>
        Vector3 StartSafePlatformCenter() {
            Vector3 topEdge = StartSlopeLowerTopEdge();
            Vector3 f = StartPlatformForwardVector();
            Vector3 u = StartPlatformUpVector();
            return topEdge - f * (measuredContainerLength * 0.5f - startTransitionOverlapMeters) - u * (measuredContainerHeight * 0.5f);
        }

        Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// A near-zero vector returns straight up instead of dividing by zero, so callers always
        /// get a usable direction.
        /// </summary>
        Vector3 Unit(Vector3 v) {
            float len = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            return len < 0.0001f ? new Vector3(0f, 0f, 1f) : v * (1f / len);
        }

        /// <summary>
        /// A distance of -1 makes SurfaceAxesAt use the straight slope and skip the wave.
        /// </summary>
        void SurfaceAxes(out Vector3 longDir, out Vector3 crossDir, out Vector3 surfaceUp) {
            SurfaceAxesAt(-1f, out longDir, out crossDir, out surfaceUp);
        }

        /// <summary>
        /// Rotates the forward and right surface axes inside the surface plane by
        /// containerYawOffsetDegrees. If the resulting normal points down, cross and up are both
        /// negated, which keeps cross times long equal to up.
        /// </summary>
        void SurfaceAxesAt(float surfaceDistance, out Vector3 longDir, out Vector3 crossDir, out Vector3 surfaceUp) {
            Vector3 sf = surfaceDistance < 0f ? Unit(SurfaceForwardVector()) : SurfaceForwardAt(surfaceDistance);
            Vector3 sr = SurfaceRightVector();
            double yawOffsetRadians = containerYawOffsetDegrees * Math.PI / 180.0;
            float yawCos = (float)Math.Cos(yawOffsetRadians);
            float yawSin = (float)Math.Sin(yawOffsetRadians);
            longDir = Unit(sf * yawCos + sr * yawSin);
            crossDir = Unit(sr * yawCos - sf * yawSin);
            surfaceUp = Unit(Cross(crossDir, longDir));
            if (surfaceUp.Z < 0f) { crossDir = crossDir * -1f; surfaceUp = surfaceUp * -1f; }
        }

        float Dot(Vector3 a, Vector3 b) {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// Orthonormalizes the basis. Up loses its component along forward, and right is rebuilt
        /// from forward and up, so the right vector passed in does not affect the result. The
        /// position is then set as the entity origin.
        /// </summary>
        void SetEntityBasis(Entity entity, Vector3 position, Vector3 entityForward, Vector3 entityRight, Vector3 entityUp) {
            entityForward = Unit(entityForward);
            entityUp = Unit(entityUp - entityForward * Dot(entityUp, entityForward));
            entityRight = Unit(Cross(entityForward, entityUp));
            entityUp = Unit(Cross(entityRight, entityForward));
            entity.Quaternion = Quaternion.LookRotation(entityForward, entityUp);
            entity.PositionNoOffset = position;
        }


        /// <summary>
        /// Caches the center of each model's bounding box by model hash. On failure it returns zero
        /// without caching, so a later call tries again.
        /// </summary>
        Vector3 ModelLocalCenter(Model model) {
            Vector3 cached;
            if (modelLocalCenterCache.TryGetValue(model.Hash, out cached)) return cached;
            try {
                using (OutputArgument min = new OutputArgument(), max = new OutputArgument()) {
                    Function.Call(Hash.GET_MODEL_DIMENSIONS, model.Hash, min, max);
                    Vector3 minV = min.GetResult<Vector3>();
                    Vector3 maxV = max.GetResult<Vector3>();
                    cached = (minV + maxV) * 0.5f;
                    modelLocalCenterCache[model.Hash] = cached;
                    return cached;
                }
            } catch {
                return Vector3.Zero;
            }
        }

        /// <summary>
        /// Works like SetEntityBasis, but shifts the origin by the rotated bounding-box center so
        /// the model's visual center lands on geometricCenter. A local center of (0,0,1.3) with up
        /// along Z puts the origin 1.3 m below the target point.
        /// </summary>
        void SetEntityBasisCentered(Entity entity, Model model, Vector3 geometricCenter, Vector3 entityForward, Vector3 entityRight, Vector3 entityUp) {
            entityForward = Unit(entityForward);
            entityUp = Unit(entityUp - entityForward * Dot(entityUp, entityForward));
            entityRight = Unit(Cross(entityForward, entityUp));
            entityUp = Unit(Cross(entityRight, entityForward));
            entity.Quaternion = Quaternion.LookRotation(entityForward, entityUp);
            Vector3 localCenter = ModelLocalCenter(model);
            Vector3 worldOffset = entityRight * localCenter.X + entityForward * localCenter.Y + entityUp * localCenter.Z;
            entity.PositionNoOffset = geometricCenter - worldOffset;
        }

        /// <summary>
        /// Null becomes "single" before trimming, and any unrecognized value also falls back to
        /// "single".
        /// </summary>
        string NormalizeColorMode(string value) {
            value = (value ?? "single").Trim().ToLowerInvariant();
            if (value == "checker" || value == "rows" || value == "columns") return value;
            return "single";
        }

        /// <summary>
        /// Checker mode uses the secondary model when segment plus column is odd, so segment 2 and
        /// column 1 give secondary.
        /// </summary>
        bool UseSecondaryContainer(int segment, int column) {
            if (containerColorMode == "checker") return ((segment + column) & 1) == 1;
            if (containerColorMode == "rows") return (segment & 1) == 1;
            if (containerColorMode == "columns") return (column & 1) == 1;
            return false;
        }

        /// <summary>
        /// Compares a loaded model's bounding box with the measured container. Axes are swapped
        /// when the long axis is X, with tolerances of 0.18 m on length and height and 0.12 m on
        /// width. An unloaded model or an error gives false.
        /// </summary>
        bool RampModelFitsPrimaryCell(Model model) {
            try {
                if (!model.IsValid || !model.IsInCdImage || !model.IsLoaded) return false;
                using (OutputArgument min = new OutputArgument(), max = new OutputArgument()) {
                    Function.Call(Hash.GET_MODEL_DIMENSIONS, model.Hash, min, max);
                    Vector3 minV = min.GetResult<Vector3>();
                    Vector3 maxV = max.GetResult<Vector3>();
                    float sizeX = Math.Abs(maxV.X - minV.X);
                    float sizeY = Math.Abs(maxV.Y - minV.Y);
                    float sizeZ = Math.Abs(maxV.Z - minV.Z);
                    float runtimeLength = measuredLongAxisIsX ? sizeX : sizeY;
                    float runtimeWidth = measuredLongAxisIsX ? sizeY : sizeX;
                    return Math.Abs(runtimeLength - measuredContainerLength) <= 0.18f
                        && Math.Abs(runtimeWidth - measuredContainerWidth) <= 0.12f
                        && Math.Abs(sizeZ - measuredContainerHeight) <= 0.18f;
                }
            } catch {
                return false;
            }
        }

        Model SelectRampModel(Model primary, Model secondary, bool secondaryUsable, int segment, int column) {
            if (!secondaryUsable || !UseSecondaryContainer(segment, column)) return primary;
            return secondary;
        }

        /// <summary>
        /// Refuses creation once rampProps reaches the budget. The notice event is sent at most
        /// once per 3000 ms of game time, so building in a loop does not flood events.
        /// </summary>
        bool CanCreateRampEntity() {
            if (rampProps.Count < rampEntityBudget) return true;
            if (Game.GameTime - lastSpawnGuardNoticeAt > 3000) {
                lastSpawnGuardNoticeAt = Game.GameTime;
                SendEvent("RAMP_ENTITY_BUDGET", "Budget de entidades da pista atingido; criação adicional foi bloqueada com segurança.");
            }
            return false;
        }

        /// <summary>
        /// Spawns a frozen floor prop lying on the ramp surface, with a LOD distance of 260. For
        /// X-long models, forward is the negated cross axis and right is the long axis, which puts
        /// the model's X along the track.
        /// </summary>
        Prop CreateRampFloorProp(Model model, Vector3 pos, bool barrier, float surfaceDistance = -1f) {
            if (!CanCreateRampEntity() || !model.IsValid || !model.IsInCdImage || !model.IsLoaded) return null;
            Prop p = World.CreateProp(model, pos, false, false);
            if (p == null) return null;
            Vector3 longDir; Vector3 crossDir; Vector3 surfaceUp;
            SurfaceAxesAt(surfaceDistance, out longDir, out crossDir, out surfaceUp);
            Vector3 entityForward = measuredLongAxisIsX ? crossDir * -1f : longDir;
            Vector3 entityRight = measuredLongAxisIsX ? longDir : crossDir;
            SetEntityBasisCentered(p, model, pos, entityForward, entityRight, surfaceUp);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            try { Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 260); } catch { }
            rampProps.Add(p);
            // Barrier props are added to movableBarriers only when the running prop count is a
            // multiple of 18.
            if (barrier && rampProps.Count % 18 == 0) movableBarriers.Add(p);
            return p;
        }

        /// <summary>
        /// Stands a prop along one side of the track. side below zero picks the negative cross
        /// direction. leanDir starts at the surface normal and tilts toward that side by
        /// leanDegrees, so 0 degrees points straight up off the surface and 90 degrees points
        /// sideways.
        /// </summary>
        Prop CreateRampWallProp(Model model, Vector3 pos, int side, float leanDegrees, bool barrier, float surfaceDistance = -1f) {
            if (!CanCreateRampEntity() || !model.IsValid || !model.IsInCdImage || !model.IsLoaded) return null;
            Prop p = World.CreateProp(model, pos, false, false);
            if (p == null) return null;
            Vector3 longDir; Vector3 crossDir; Vector3 surfaceUp;
            SurfaceAxesAt(surfaceDistance, out longDir, out crossDir, out surfaceUp);
            Vector3 sideDir = crossDir * (side < 0 ? -1f : 1f);
            double leanRad = leanDegrees * Math.PI / 180.0;
            Vector3 leanDir = Unit(surfaceUp * (float)Math.Cos(leanRad) + sideDir * (float)Math.Sin(leanRad));
            Vector3 entityForward, entityRight, entityUp;
            // For X-long models the negated lean direction becomes forward. Otherwise it becomes
            // right, with forward along the track, and up is then derived from the cross product.
            if (measuredLongAxisIsX) {
                entityRight = longDir;
                entityForward = leanDir * -1f;
                entityUp = Unit(Cross(entityRight, entityForward));
            } else {
                entityForward = longDir;
                entityRight = leanDir;
                entityUp = Unit(Cross(entityRight, entityForward));
            }
            SetEntityBasisCentered(p, model, pos, entityForward, entityRight, entityUp);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            try { Function.Call(Hash.SET_ENTITY_LOD_DIST, p.Handle, 260); } catch { }
            rampProps.Add(p);
            if (barrier && rampProps.Count % 18 == 0) movableBarriers.Add(p);
            return p;
        }
    }
