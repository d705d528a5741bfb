/*
 * Builds and maintains the world props for a ramp run: obstacles on the track surface, a container
 * start platform with starter ramps and side guards, a finish platform with attack-zone points,
 * and a victory podium with peds, decor and particle effects. Build methods get positions from
 * shared surface helpers and request each model with a short timeout. When loading fails they fall
 * back to a stock ramp or an alternate model, and they release the model after spawning. Track
 * props are registered through CreateStaticProp into rampProps, while podium entities and effect
 * handles go into separate lists that ClearPodiumPeds empties. Per-tick updaters animate moving
 * obstacles, rebuild the podium when ranked counts change, and start queued effects only after
 * their asset reports loaded.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public partial class GarriBex : Script
{
    /// <summary>
    /// Strips semicolons, tildes, carets, commas and CR/LF characters and turns null into an empty
    /// string; for example "a;b,c\n" becomes "abc".
    /// </summary>
    private string SafeConfigToken(string value)
    {
        return (value ?? "")
            .Replace(";", "")
            .Replace("~", "")
            .Replace("^", "")
            .Replace(",", "")
            .Replace("\r", "")
            .Replace("\n", "");
    }

    /// <summary>
    /// Steps the current slot's kind through none, ramp and obstacle by delta, wrapping both ways.
    /// An unrecognized kind is treated as index 1 (ramp) before the step. Example: obstacle (2)
    /// with delta +1 gives (2+1+3)%3 = 0, none. Adding kinds.Length keeps the sum non-negative for
    /// deltas down to -3.
    /// </summary>
    private void CycleVehicleTrackSlotKind(int delta)
    {
        VehicleTrackSlot slot = CurrentVehicleTrackSlot();
        if (slot == null) return;
        string[] kinds = new string[] { MODE_NONE, "ramp", "obstacle" };
        int index = Array.IndexOf(kinds, slot.Kind);
        if (index < 0) index = 1;
        index = (index + delta + kinds.Length) % kinds.Length;
        slot.Kind = kinds[index];
        // Enabled follows the kind, so cycling to none also disables the slot.
        slot.Enabled = slot.Kind != MODE_NONE;
        // A kind change swaps in a matching model: a ramp gets prop_mp_ramp_02 unless its model
        // already has the prop_mp_ramp_ prefix, and an obstacle holding such a ramp model gets a
        // work barrier.
        if (slot.Kind == "ramp" && !slot.Model.StartsWith("prop_mp_ramp_", StringComparison.OrdinalIgnoreCase)) slot.Model = "prop_mp_ramp_02";
        if (slot.Kind == "obstacle" && slot.Model.StartsWith("prop_mp_ramp_", StringComparison.OrdinalIgnoreCase)) slot.Model = "prop_barrier_work06a";
        NormalizeVehicleTrackSlot(slot);
    }

    /// <summary>
    /// Steps the slot's model through a fixed list chosen by kind. Ramp uses ramp props, and any
    /// other kind, none included, uses barrier props. A model not in the list starts at index 0, so
    /// delta +1 lands on the second entry, such as prop_mp_ramp_02.
    /// </summary>
    private void CycleVehicleTrackSlotModel(int delta)
    {
        VehicleTrackSlot slot = CurrentVehicleTrackSlot();
        if (slot == null) return;
        string[] models = slot.Kind == "ramp"
            ? new string[] { "prop_mp_ramp_01", "prop_mp_ramp_02", "prop_mp_ramp_03", "prop_ramp_01", "prop_jetski_ramp_01", "prop_skate_flatramp" }
            : new string[] { "prop_barrier_work05", "prop_barrier_work06a", "prop_mp_barrier_02b", "prop_fnclink_03e", "prop_roadcone02a", "prop_rub_tyre_03" };
        int index = Array.IndexOf(models, slot.Model);
        if (index < 0) index = 0;
        index = (index + delta + models.Length) % models.Length;
        slot.Model = models[index];
        NormalizeVehicleTrackSlot(slot);
    }

    private void BuildCustomRampObstacles()
    {
        // Cleared first so that the moving list holds only the obstacles spawned by this build.
        movingRampObstacles.Clear();
        NormalizeObstacleCollection();
        foreach (RampObstacle ob in rampObstacles)
        {
            if (!ob.Enabled) continue;
            // Progress is a percent of the ramp length, passed through
            // ResolveObstacleSurfaceDistance; Progress 50 on a 200 m ramp requests 100 m.
            float dist = ResolveObstacleSurfaceDistance(rampLengthMeters * (ob.Progress / 100f));
            // The half span is the distance from centre to the floor's outer edge, minus 45% of
            // the container width (at least 0.35), floored at 0.5 m. Lateral is a percent of it.
            // Example: edge 6, width 2.5 gives an inset of 1.125 and halfSpan 4.875, so Lateral 40
            // gives 1.95 m.
            float halfSpan = Math.Max(0.5f, FloorOuterEdge() - Math.Max(0.35f, measuredContainerWidth * 0.45f));
            float lateral = halfSpan * (ob.Lateral / 100f);
            Vector3 pos = TrackSurfaceOffset(dist, lateral, ob.Height);
            string modelName = ob.Kind == "container" ? containerModel : ob.Model;
            Model model = new Model(modelName);
            // Invalid or missing models become the stock ramp before requesting. A request that
            // times out for another model gets one retry with the stock ramp, and if that also
            // fails the obstacle is skipped with an event.
            if (!model.IsValid || !model.IsInCdImage)
            {
                model = new Model("prop_mp_ramp_02");
                modelName = "prop_mp_ramp_02";
            }
            model.Request(220);
            if (!model.IsLoaded && modelName != "prop_mp_ramp_02")
            {
                model.MarkAsNoLongerNeeded();
                model = new Model("prop_mp_ramp_02");
                model.Request(220);
            }
            if (!model.IsLoaded)
            {
                SendEvent("RAMP_OBSTACLE_SKIPPED", ob.Name + " · modelo indisponível");
                continue;
            }
            Vector3 surfaceForward = SurfaceForwardAt(dist);
            // Surface pitch in degrees is atan2(z, horizontal length) of the forward vector;
            // forward (0, 0.966, 0.259) gives about 15°. The rotation X of -slope - Pitch tilts
            // the prop with the surface plus its own pitch, and yaw adds the obstacle's yaw to
            // FloorYaw.
            float slope = (float)(Math.Atan2(surfaceForward.Z, Math.Sqrt(surfaceForward.X * surfaceForward.X + surfaceForward.Y * surfaceForward.Y)) * 180.0 / Math.PI);
            Prop prop = CreateStaticProp(model, pos, new Vector3(-slope - ob.Pitch, ob.Roll, FloorYaw() + ob.Yaw), true);
            model.MarkAsNoLongerNeeded();
            // Only props that spawned and are marked Moving are animated. MoveAxis picks the
            // direction, and any other value keeps the surface normal.
            if (prop != null && ob.Moving)
            {
                Vector3 axis = SurfaceUpAt(dist);
                if (ob.MoveAxis == "down") axis = SurfaceUpAt(dist) * -1f;
                else if (ob.MoveAxis == "left") axis = SurfaceRightVector() * -1f;
                else if (ob.MoveAxis == "right") axis = SurfaceRightVector();
                else if (ob.MoveAxis == "forward") axis = surfaceForward;
                else if (ob.MoveAxis == "backward") axis = surfaceForward * -1f;
                // The spawn position is stored as the base that UpdateMovingRampObstacles
                // oscillates from along axis.
                movingRampObstacles.Add(new MovingRampObstacle(prop, pos, axis, ob.MoveDistance, ob.MovePeriod));
            }
        }
    }

    private void BuildVehicleTrackDetails()
    {
        // Runs only in curve mode with a detail level above zero.
        if (!UsesVehicleTrackCurve() || vehicleTrackDetailLevel <= 0) return;
        Model coneModel = new Model("prop_roadcone02a");
        coneModel.Request(80);
        if (coneModel.IsLoaded)
        {
            // Level 1 places 10 cones and any higher level places 18. They sit at fractions
            // i/(n+1) of the length, so 10 cones on 220 m fall every 20 m. Odd i goes left and
            // even i goes right, at 43% of rampWidth and 0.32 m up.
            int coneCount = vehicleTrackDetailLevel == 1 ? 10 : 18;
            for (int i = 1; i <= coneCount; i++)
            {
                float dist = rampLengthMeters * ((float)i / (coneCount + 1));
                float side = (i % 2 == 0) ? 1f : -1f;
                Vector3 pos = TrackSurfaceOffset(dist, side * (rampWidth * 0.43f), 0.32f);
                CreateStaticProp(coneModel, pos, new Vector3(0, 0, rampHeading), false);
            }
            coneModel.MarkAsNoLongerNeeded();
        }
        if (vehicleTrackObstacleDensity <= 0) return;
        // Density 1 caps the slots at 2, density 2 at 4, and higher densities at 12. The counter
        // rises only when a prop is built, so skipped slots don't use up the cap.
        int maxSlots = vehicleTrackObstacleDensity == 1 ? 2 : (vehicleTrackObstacleDensity == 2 ? 4 : 12);
        int built = 0;
        for (int i = 0; i < vehicleTrackSlots.Count && built < maxSlots; i++)
        {
            VehicleTrackSlot slot = vehicleTrackSlots[i];
            if (slot == null || !slot.Enabled || slot.Kind == MODE_NONE) continue;
            float dist = rampLengthMeters * (slot.Progress / 100f);
            // Slots within 60% of a row step of a track gap are skipped.
            if (IsVehicleTrackGap(dist, SurfaceRowStep() * 0.6f)) continue;
            string fallback = slot.Kind == "obstacle" ? "prop_barrier_work06a" : "prop_mp_ramp_02";
            Model model = new Model(string.IsNullOrWhiteSpace(slot.Model) ? fallback : slot.Model);
            model.Request(80);
            if (!model.IsLoaded)
            {
                model.MarkAsNoLongerNeeded();
                model = new Model(fallback);
                model.Request(80);
            }
            if (!model.IsLoaded) continue;
            // Slot Lateral is a percent of the same 43%-of-width band the cones use. Roll stays 0
            // and heading follows rampHeading, unlike custom obstacles.
            float lateral = rampWidth * 0.43f * (slot.Lateral / 100f);
            float pitch = slot.Pitch;
            Vector3 surfaceForward = SurfaceForwardAt(dist);
            float slope = (float)(Math.Atan2(surfaceForward.Z, Math.Sqrt(surfaceForward.X * surfaceForward.X + surfaceForward.Y * surfaceForward.Y)) * 180.0 / Math.PI);
            Vector3 pos = TrackSurfaceOffset(dist, lateral, slot.Height);
            CreateStaticProp(model, pos, new Vector3(-slope - pitch, 0, rampHeading), true);
            model.MarkAsNoLongerNeeded();
            built++;
        }
    }

    private void UpdateMovingRampObstacles()
    {
        // Walks backwards so that props that no longer exist can be removed in place.
        if (movingRampObstacles.Count == 0) return;
        long now = Game.GameTime;
        for (int i = movingRampObstacles.Count - 1; i >= 0; i--)
        {
            MovingRampObstacle ob = movingRampObstacles[i];
            if (ob.Prop == null || !ob.Prop.Exists()) { movingRampObstacles.RemoveAt(i); continue; }
            // cycle is the fraction of the period elapsed, and the offset (sin(2π·cycle)+1)/2 ×
            // Distance ranges from 0 to Distance. Period 4000 at time 5000 gives cycle 0.25, sin
            // 1, and the full Distance.
            float cycle = (float)((now % ob.Period) / (double)ob.Period);
            float distance = (float)((Math.Sin(cycle * Math.PI * 2.0) + 1.0) * 0.5 * ob.Distance);
            try
            {
                // Props stay frozen between ticks, so each move unfreezes, repositions and
                // refreezes. Errors are swallowed so that one prop can't stop the loop.
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ob.Prop.Handle, false);
                ob.Prop.Position = ob.Base + ob.Axis * distance;
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ob.Prop.Handle, true);
            }
            catch { }
        }
    }

    private void BuildStartProtection()
    {
        float slotSpacing = FloorLaneSpacing();
        // Columns come from floorColumns clamped to 3..10. The whole method returns before
        // spawning anything if the container model doesn't load.
        int columns = Math.Max(3, Math.Min(10, floorColumns));
        // Half the grid width: 5 columns at spacing 3 give span 6 and offsets -6, -3, 0, 3, 6.
        float span = (columns - 1) * slotSpacing * 0.5f;
        Model container = new Model(containerModel);
        container.Request(80);
        if (!container.IsLoaded) return;
        float rowDepth = SurfaceRowStep();
        Vector3 platformCenter = StartSafePlatformCenter();
        Vector3 platformForward = StartPlatformForwardVector();
        for (int row = 0; row < startPlatformRows; row++)
        {
            // Rows step backwards along the platform's forward vector from
            // StartSafePlatformCenter.
            Vector3 rowCenter = platformCenter - platformForward * (row * rowDepth);
            for (int col = 0; col < columns; col++)
            {
                Vector3 pPos = rowCenter + RightVector() * (-span + col * slotSpacing);
                CreateStartPlatformProp(container, pPos, false);
            }
        }

        // The value "container" maps to the configured container model. Other models that fail to
        // load get one retry with the stock ramp.
        string startModelName = startRampModel == "container" ? containerModel : startRampModel;
        Model starter = new Model(startModelName);
        starter.Request(80);
        if (!starter.IsLoaded && startModelName != "prop_mp_ramp_02")
        {
            starter.MarkAsNoLongerNeeded();
            starter = new Model("prop_mp_ramp_02");
            starter.Request(80);
        }
        if (starter.IsLoaded)
        {
            Vector3 upperTop = StartSlopeLowerTopEdge();
            // Starter columns are clamped to 1..min(5, floorColumns) and rows to 1..3. Each row
            // sits 2.65 m further back from the lower top edge, the first 0.42 m back, dropped
            // 0.12 m and pitched by -startProtectionAngleDegrees.
            int starterColumns = Clamp(startRampColumns, 1, Math.Min(5, floorColumns));
            int starterRows = Clamp(startRampRows, 1, 3);
            float starterSpan = (starterColumns - 1) * slotSpacing * 0.5f;
            for (int row = 0; row < starterRows; row++)
            {
                for (int col = 0; col < starterColumns; col++)
                {
                    Vector3 pPos = upperTop - ForwardVector() * (0.42f + row * 2.65f) + RightVector() * (-starterSpan + col * slotSpacing) - new Vector3(0f, 0f, 0.12f);
                    CreateStaticProp(starter, pPos, new Vector3(-startProtectionAngleDegrees, 0f, NormalizeHeading(rampHeading)), true);
                }
            }
            starter.MarkAsNoLongerNeeded();
        }

        if (startSideGuardsEnabled)
        {
            Model guardModel = new Model(startSideGuardModel);
            guardModel.Request(60);
            if (guardModel.IsLoaded)
            {
                float guardOffset = span + slotSpacing * 0.62f;
                OutputArgument dimMin = new OutputArgument();
                OutputArgument dimMax = new OutputArgument();
                // The model's bounding box decides which local axis is longer, and guardLength is
                // that extent, at least 1.2 m.
                Function.Call(Hash.GET_MODEL_DIMENSIONS, guardModel.Hash, dimMin, dimMax);
                Vector3 guardMin = dimMin.GetResult<Vector3>();
                Vector3 guardMax = dimMax.GetResult<Vector3>();
                bool longForward = (guardMax.X - guardMin.X) >= (guardMax.Y - guardMin.Y);
                float guardLength = Math.Max(1.2f, longForward ? (guardMax.X - guardMin.X) : (guardMax.Y - guardMin.Y));
                float guardSpan = Math.Max(rowDepth, startPlatformRows * rowDepth);
                // Enough guards cover the platform depth: 3 rows of 6 m is 18 m, and a 4 m guard
                // gives ceil(4.5) = 5 guards at a 3.6 m step. The count is clamped to 1..80.
                int count = Clamp((int)Math.Ceiling(guardSpan / guardLength), 1, 80);
                float step = guardSpan / count;
                // Whichever model axis is longer is paired with platformForward, so the guard's
                // long side runs along the platform depth in both cases.
                Vector3 guardForward = longForward ? -Unit(RightVector()) : platformForward;
                Vector3 guardRight = longForward ? platformForward : Unit(RightVector());
                // Lifts each guard by half the container height plus half its own height plus 3
                // cm, above the containers.
                Vector3 guardUpBase = StartPlatformUpVector() * (measuredContainerHeight * 0.5f + (guardMax.Z - guardMin.Z) * 0.5f + 0.03f);
                for (int i = 0; i < count; i++)
                {
                    // The first guard is centred half a step behind the front edge of the first
                    // row, and later ones step backwards.
                    Vector3 position = platformCenter + platformForward * (rowDepth * 0.5f - step * 0.5f - i * step) + guardUpBase;
                    foreach (int side in new int[] { -1, 1 })
                    {
                        Vector3 guardPosition = position + RightVector() * (side * guardOffset);
                        // Spawned with zero rotation, then oriented through SetEntityBasisCentered
                        // with the chosen basis.
                        Prop guard = CreateStaticProp(guardModel, guardPosition, Vector3.Zero, true);
                        if (Exists(guard)) SetEntityBasisCentered(guard, guardModel, guardPosition, guardForward, guardRight, StartPlatformUpVector());
                    }
                }
                guardModel.MarkAsNoLongerNeeded();
            }
        }
        container.MarkAsNoLongerNeeded();
    }

    private Prop CreateStaticProp(Model model, Vector3 pos, Vector3 rot, bool barrier)
    {
        // Returns null unless CanCreateRampEntity allows it and the model is valid and already
        // loaded. Loading and release stay with the caller.
        if (!CanCreateRampEntity() || !model.IsValid || !model.IsInCdImage || !model.IsLoaded) return null;
        Prop prop = World.CreateProp(model, pos, false, false);
        if (prop == null) return null;
        prop.Rotation = rot;
        Function.Call(Hash.FREEZE_ENTITY_POSITION, prop.Handle, true);
        // A native called by its numeric hash with argument 260; failures are ignored.
        try { Function.Call((Hash)6424377629148148579, prop.Handle, 260); } catch { }
        rampProps.Add(prop);
        // Counts all registered props, so a barrier prop joins movableBarriers only when it
        // happens to be the 18th, 36th and so on prop in rampProps.
        if (barrier && (rampProps.Count % 18) == 0) movableBarriers.Add(prop);
        return prop;
    }

    /// <summary>
    /// This overload requests and releases the model itself, returning null when it is invalid or
    /// doesn't load.
    /// </summary>
    private Prop CreateStaticProp(string modelName, Vector3 pos, Vector3 rot, bool barrier)
    {
        Model model = new Model(modelName);
        if (!model.IsValid || !model.IsInCdImage) return null;
        model.Request(80);
        if (!model.IsLoaded) return null;
        Prop prop = CreateStaticProp(model, pos, rot, barrier);
        model.MarkAsNoLongerNeeded();
        return prop;
    }

    private void BuildFinishPlatformAndAttackRamps()
    {
        Model container = new Model(containerModel);
        container.Request(80);
        if (!container.IsLoaded) return;
        Model alternateContainer = new Model(containerModelSecondary);
        // Alternate containers are used only when the color mode isn't "single", the model loads,
        // and RampModelFitsPrimaryCell accepts it.
        if (containerColorMode != "single" && alternateContainer.IsValid && alternateContainer.IsInCdImage) alternateContainer.Request(40);
        bool useAlternateContainers = containerColorMode != "single" && alternateContainer.IsValid && alternateContainer.IsInCdImage && alternateContainer.IsLoaded && RampModelFitsPrimaryCell(alternateContainer);

        int columns = Clamp(finishPlatformColumns, 3, 12);
        float spacing = FloorLaneSpacing();
        float span = (columns - 1) * spacing * 0.5f;
        float rowStep = SurfaceRowStep();
        // Starts at the last ramp row's surface point and moves half a container along the surface
        // and up to the container centre. It then moves forward half a container minus the overlap
        // and drops half the height.
        Vector3 platformPoint = RampSurfacePoint((rampSegments - 1) * rowStep, 0f)
            + SurfaceForwardVector() * (measuredContainerLength * 0.5f)
            + SurfaceUpVector() * (measuredContainerHeight * 0.5f)
            + ForwardVector() * (measuredContainerLength * 0.5f - finishTransitionOverlapMeters)
            - new Vector3(0f, 0f, measuredContainerHeight * 0.5f);
        for (int row = 0; row < finishPlatformRows; row++)
        {
            Vector3 rowCenter = platformPoint + ForwardVector() * (row * rowStep);
            for (int col = 0; col < columns; col++)
            {
                Vector3 pos = rowCenter + RightVector() * (-span + col * spacing);
                // The row index is offset by rampSegments so that the model pattern continues from
                // the ramp rows.
                CreateFlatLongitudinalProp(SelectRampModel(container, alternateContainer, useAlternateContainers, rampSegments + row, col), pos, false);
            }
        }
        Vector3 centerFinishBase = platformPoint + ForwardVector() * ((finishPlatformRows - 1) * rowStep);
        // finishPoint sits 2.5 m above the last row's centre. BuildPodiumPeds subtracts the same
        // 2.5 m, and Vector3.Zero serves as "no finish" in the podium and celebration methods.
        finishPoint = centerFinishBase + new Vector3(0, 0, 2.5f);
        // Three zones sit at 28%, 52% and 76% of the length, 8 m up, with the first and third
        // shifted 28% of the width left and right. The fourth is 3 m past the finish and 5 m up.
        attackZones[0] = RampSurfacePoint(rampLengthMeters * 0.28f, 8f) + SurfaceRightVector() * (-rampWidth * 0.28f);
        attackZones[1] = RampSurfacePoint(rampLengthMeters * 0.52f, 8f);
        attackZones[2] = RampSurfacePoint(rampLengthMeters * 0.76f, 8f) + SurfaceRightVector() * (rampWidth * 0.28f);
        attackZones[3] = finishPoint + ForwardVector() * 3.0f + new Vector3(0, 0, 5f);
        // The fifth trails the current progress position by 12 m, at least 25 m in, and 14 m up.
        // Progress 40 over 20 segments of 5 m gives 40 m, so it sits at 28 m.
        attackZones[4] = RampSurfacePoint(Math.Max(25f, progress / 100f * (rampSegments * rowStep)) - 12f, 14f);
        container.MarkAsNoLongerNeeded();
        if (containerColorMode != "single" && alternateContainer.IsValid) alternateContainer.MarkAsNoLongerNeeded();
    }

    private void LoadLiveRanks(Dictionary<string, object> msg, string key, List<LiveRank> target)
    {
        object raw;
        // target is left untouched when msg is null, the key is absent, or the value isn't a
        // List<object>.
        if (msg == null || !msg.TryGetValue(key, out raw) || !(raw is List<object>)) return;
        target.Clear();
        // Keeps the received order, skips items that aren't dictionaries, fills missing fields
        // with "" or 0, and stops at three entries.
        foreach (object item in (List<object>)raw)
        {
            Dictionary<string, object> row = item as Dictionary<string, object>;
            if (row == null) continue;
            target.Add(new LiveRank {
                Username = GetString(row, "username", ""),
                Nickname = GetString(row, "nickname", ""),
                Amount = GetLong(row, "amount", 0L)
            });
            if (target.Count >= 3) break;
        }
    }

    private void ClearPodiumPeds()
    {
        // Deletes peds and decor, then stops each stored effect handle through a native called by
        // hash with false.
        for (int i = podiumPeds.Count - 1; i >= 0; i--) DeleteEntity(podiumPeds[i]);
        podiumPeds.Clear();
        podiumSlots.Clear();
        for (int i = podiumDecorProps.Count - 1; i >= 0; i--) DeleteEntity(podiumDecorProps[i]);
        podiumDecorProps.Clear();
        for (int i = podiumFxHandles.Count - 1; i >= 0; i--)
        {
            try { Function.Call(unchecked((Hash)(-8109406742613235306L)), podiumFxHandles[i], false); } catch { }
        }
        podiumFxHandles.Clear();
        pendingPodiumSparks.Clear();
        // Resetting the asset flags and the built count lets the next build request assets again,
        // and makes UpdatePodiumMaybe rebuild.
        podiumFxAssetRequested = false;
        celebrationFxAssetRequested = false;
        moneyRainStarted = false;
        podiumBuiltForCount = -1;
    }

    /// <summary>
    /// -1 means no podium is built; otherwise it holds the ranked-entry count the podium was built
    /// for.
    /// </summary>
    private int podiumBuiltForCount = -1;

    private void UpdatePodiumMaybe()
    {
        // Tears the podium down outside VICTORY, without a finish point, or when both rank lists
        // are empty.
        if (state != "VICTORY" || finishPoint == Vector3.Zero || (topLikers.Count == 0 && topGifters.Count == 0))
        {
            if (podiumPeds.Count > 0 || podiumBuiltForCount >= 0) ClearPodiumPeds();
            return;
        }
        // A rebuild happens whenever the expected count of up to three per list differs from the
        // count the podium was last built for, e.g. 2 likers and 3 gifters expect 5.
        int expected = Math.Min(3, topLikers.Count) + Math.Min(3, topGifters.Count);
        if (podiumBuiltForCount != expected) { BuildPodiumPeds(); podiumBuiltForCount = expected; }
    }

    private string RandomPodiumPedModel()
    {
        string[] models = new string[] {
            "g_m_y_ballaeast_01", "g_m_y_famca_01", "g_m_y_lost_01", "g_m_y_mexgoon_01", "g_m_y_salvagoon_01",
            "a_m_y_hipster_01", "a_m_m_skater_01"
        };
        // Picks one of seven ped models with the shared random generator.
        return models[random.Next(models.Length)];
    }

    private void BuildPodiumPeds()
    {
        // Always clears first, so a rebuild replaces every ped, decor prop and effect.
        ClearPodiumPeds();
        if (finishPoint == Vector3.Zero) return;
        Vector3 b = finishPoint - new Vector3(0, 0, 2.5f);
        // The base sits 2.5 m below finishPoint and is pushed back by 35% of a row step, clamped
        // to 1..4 m. It is raised by half a container height plus podiumSurfaceOffsetMeters.
        float backOffset = Math.Min(4.0f, Math.Max(1.0f, SurfaceRowStep() * 0.35f));
        Vector3 podiumBase = b - ForwardVector() * backOffset + new Vector3(0f, 0f, measuredContainerHeight * 0.5f + podiumSurfaceOffsetMeters);
        // Slots 0-2 are likers and 3-5 gifters, ranks 1-3. Likers stand left at -4.4, -6.4, -2.4
        // and gifters right at 4.4, 2.4, 6.4, so rank 1 is the middle of each group.
        float[] offsets = new float[] { -4.4f, -6.4f, -2.4f };
        float[] moneyOffsets = new float[] { 4.4f, 2.4f, 6.4f };
        for (int slot = 0; slot < 6; slot++)
        {
            bool liker = slot < 3;
            int rank = (slot % 3) + 1;
            if (liker && rank > topLikers.Count) continue;
            if (!liker && rank > topGifters.Count) continue;
            float side = liker ? offsets[rank - 1] : moneyOffsets[rank - 1];
            Vector3 spawnPos = podiumBase + RightVector() * side;
            // Rank one gets a stage prop; if one spawns, the ped is raised 0.24 m onto it.
            bool rankStageSpawned = rank == 1 && SpawnRankOneStage(spawnPos - ForwardVector() * 0.08f);
            Model model = new Model(RandomPodiumPedModel());
            model.Request(60);
            // Falls back once to a fixed ped model when the random one doesn't load.
            if (!model.IsLoaded)
            {
                model = new Model("s_m_m_movprem_01");
                model.Request(60);
            }
            if (!model.IsLoaded) continue;
            Vector3 spawn = spawnPos + new Vector3(0f, 0f, rankStageSpawned ? 0.24f : 0f);
            // Faces FloorYaw + 180°.
            Ped p = World.CreatePed(model, spawn, FloorYaw() + 180f);
            model.MarkAsNoLongerNeeded();
            if (p == null) continue;
            p.IsInvincible = true;
            // A native called by its numeric hash with true.
            Function.Call(unchecked((Hash)(-6950556924876694540L)), p.Handle, true);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, true);
            try { Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p.Handle, "WORLD_HUMAN_CHEERING", 0, true); } catch { }
            podiumPeds.Add(p);
            // podiumSlots stays index-aligned with podiumPeds and records each ped's slot.
            podiumSlots.Add(slot);
        }
        BuildPodiumDecor(podiumBase);
    }

    private bool SpawnRankOneStage(Vector3 pos)
    {
        string[] stageModels = new string[] { "prop_podium_01", "prop_podium_02", "prop_pallet_02a" };
        // Tries the stage models in order, 6 cm lower, and stops at the first that spawns.
        for (int i = 0; i < stageModels.Length; i++) if (SpawnPodiumDecor(stageModels[i], pos - new Vector3(0f, 0f, 0.06f), FloorYaw())) return true;
        return false;
    }

    private bool SpawnPodiumDecor(string modelName, Vector3 pos, float heading = 0f)
    {
        // Returns false on any failure, exceptions included. Successes go into podiumDecorProps,
        // so ClearPodiumPeds removes them, not the track cleanup.
        try
        {
            Model model = new Model(modelName);
            if (!model.IsValid || !model.IsInCdImage) return false;
            // The request timeout is the STUDIO_LEASE_GRACE_SECONDS value.
            model.Request(STUDIO_LEASE_GRACE_SECONDS);
            if (!model.IsLoaded) return false;
            Prop prop = World.CreateProp(model, pos, false, false);
            model.MarkAsNoLongerNeeded();
            if (prop == null) return false;
            prop.Heading = heading;
            Function.Call(Hash.FREEZE_ENTITY_POSITION, prop.Handle, true);
            podiumDecorProps.Add(prop);
            return true;
        }
        catch { return false; }
    }

    private void SpawnPodiumTrophy(Vector3 pos, float heading)
    {
        string[] models = new string[] { "ch_prop_ch_trophy_racer_01a", "ch_prop_ch_trophy_brawler_01a", "m24_1_prop_m41_shield_trophy_01a", "m24_2_prop_m42_planetrophy_01a" };
        for (int i = 0; i < models.Length; i++)
        {
            if (SpawnPodiumDecor(models[i], pos, heading)) return;
        }
        // The cash pile is the last resort, and its result is ignored.
        SpawnPodiumDecor("prop_cash_pile_01", pos, heading);
    }

    private void BuildPodiumDecor(Vector3 basePos)
    {
        float[] prizeOffsets = new float[] { -4.4f, -6.4f, -2.4f };
        float[] moneyOffsets = new float[] { 4.4f, 2.4f, 6.4f };
        // Trophies go behind all three liker spots whatever the number of liker peds.
        for (int i = 0; i < prizeOffsets.Length; i++)
        {
            Vector3 pos = basePos + RightVector() * prizeOffsets[i] + -ForwardVector() * 0.80f + new Vector3(0f, 0f, 0.04f);
            SpawnPodiumTrophy(pos, FloorYaw());
        }

        Vector3 goldBase = basePos + RightVector() * moneyOffsets[0] + -ForwardVector() * 0.88f + new Vector3(0f, 0f, 0.02f);
        // A case chain fills the rank-one gifter spot, and money bags fill the other two.
        if (!SpawnPodiumDecor("prop_cash_case_02", goldBase, FloorYaw()))
            if (!SpawnPodiumDecor("prop_cash_case_01", goldBase, FloorYaw()))
                SpawnPodiumDecor("prop_security_case_01", goldBase, FloorYaw());

        for (int i = 1; i < moneyOffsets.Length; i++)
        {
            Vector3 pos = basePos + RightVector() * moneyOffsets[i] + -ForwardVector() * 0.82f + new Vector3(0f, 0f, 0.03f);
            SpawnPodiumDecor("prop_money_bag_01", pos, FloorYaw());
        }

        Vector3 lumps = goldBase + RightVector() * -0.85f + ForwardVector() * 0.45f;
        Vector3 lumps2 = goldBase + RightVector() * 0.82f + ForwardVector() * 0.30f;
        Vector3 lumps3 = goldBase + RightVector() * -0.62f + -ForwardVector() * 0.48f;
        Vector3 lumps4 = goldBase + RightVector() * 0.66f + -ForwardVector() * 0.58f;
        Vector3 lumps5 = goldBase + ForwardVector() * 0.92f;
        // Five cash piles surround goldBase, each heading 17° further. Odd indexes also get a
        // money bag 0.28 m to the right.
        Vector3[] pileSpawns = new Vector3[] { lumps, lumps2, lumps3, lumps4, lumps5 };
        for (int i = 0; i < pileSpawns.Length; i++)
        {
            SpawnPodiumDecor("prop_cash_pile_01", pileSpawns[i], FloorYaw() + i * 17f);
            if ((i % 2) == 1) SpawnPodiumDecor("prop_money_bag_01", pileSpawns[i] + RightVector() * 0.28f, FloorYaw() - i * 11f);
        }

        // Four sparks are queued: two outer at ±7.6 m and a pair at ±0.3 m around the centre. They
        // spawn later in UpdatePodiumSparkEffectsMaybe.
        StartPodiumSpark(basePos + RightVector() * -7.6f + new Vector3(0f, 0f, 0.14f));
        StartPodiumSpark(basePos + RightVector() * -0.3f + new Vector3(0f, 0f, 0.14f));
        StartPodiumSpark(basePos + RightVector() * 0.3f + new Vector3(0f, 0f, 0.14f));
        StartPodiumSpark(basePos + RightVector() * 7.6f + new Vector3(0f, 0f, 0.14f));
        // Requests the celebration asset early and marks it, so
        // UpdateVictoryCelebrationEffectsMaybe skips its first request-only call.
        try { Function.Call(unchecked((Hash)(-5184338789570016586L)), "scr_xs_celebration"); celebrationFxAssetRequested = true; } catch { }
    }

    private void StartPodiumSpark(Vector3 pos)
    {
        pendingPodiumSparks.Add(pos);
        // The fireworks asset is requested once per podium build; ClearPodiumPeds resets the flag.
        if (!podiumFxAssetRequested) { podiumFxAssetRequested = true; try { Function.Call(unchecked((Hash)(-5184338789570016586L)), "scr_indep_fireworks"); } catch { } }
    }

    private void UpdatePodiumSparkEffectsMaybe()
    {
        if (pendingPodiumSparks.Count == 0) return;
        try
        {
            // Until a native called by hash reports the asset loaded, it re-requests and leaves
            // the queue for the next call.
            if (!Function.Call<bool>(unchecked((Hash)(-8718333986571631532L)), "scr_indep_fireworks"))
            {
                Function.Call(unchecked((Hash)(-5184338789570016586L)), "scr_indep_fireworks");
                return;
            }
            for (int i = pendingPodiumSparks.Count - 1; i >= 0; i--)
            {
                Vector3 pos = pendingPodiumSparks[i];
                Function.Call((Hash)7798175403732277905L, "scr_indep_fireworks");
                // Starts a 0.75-scale fountain for each queued point. Non-zero handles are kept so
                // that ClearPodiumPeds can stop them, and each position leaves the queue once
                // handled. After an exception, the rest stay queued.
                int h = Function.Call<int>(unchecked((Hash)(-2196361402923806489L)), "scr_indep_firework_fountain", pos.X, pos.Y, pos.Z, 0f, 0f, 0f, 0.75f, false, false, false, false);
                if (h != 0) podiumFxHandles.Add(h);
                pendingPodiumSparks.RemoveAt(i);
            }
        }
        catch { }
    }

    private void UpdateVictoryCelebrationEffectsMaybe()
    {
        // Runs only during VICTORY, before victoryFxUntil, with a finish point set.
        if (state != "VICTORY" || Game.GameTime >= victoryFxUntil || finishPoint == Vector3.Zero) return;
        try
        {
            // A call that makes the first request does only that; later calls re-request until the
            // asset reports loaded.
            if (!celebrationFxAssetRequested)
            {
                celebrationFxAssetRequested = true;
                Function.Call(unchecked((Hash)(-5184338789570016586L)), "scr_xs_celebration");
                return;
            }
            if (!Function.Call<bool>(unchecked((Hash)(-8718333986571631532L)), "scr_xs_celebration"))
            {
                Function.Call(unchecked((Hash)(-5184338789570016586L)), "scr_xs_celebration");
                return;
            }
            Vector3 center = finishPoint - ForwardVector() * 4f + new Vector3(0f, 0f, 1.0f);
            // The money rain starts once per podium, 4.4 m to the right of centre on the gifters'
            // side, and its handle is stored for ClearPodiumPeds.
            if (!moneyRainStarted)
            {
                moneyRainStarted = true;
                Vector3 rainPos = center + RightVector() * 4.4f + new Vector3(0f, 0f, 1.15f);
                Function.Call((Hash)7798175403732277905L, "scr_xs_celebration");
                int rainHandle = Function.Call<int>(unchecked((Hash)(-2196361402923806489L)), "scr_xs_money_rain_celeb", rainPos.X, rainPos.Y, rainPos.Z, 0f, 0f, 0f, 1.15f, false, false, false, false);
                if (rainHandle != 0) podiumFxHandles.Add(rainHandle);
            }
            // Bursts are throttled to one round per 1050 ms of game time.
            if (Game.GameTime - lastVictoryFxAt < 1050) return;
            lastVictoryFxAt = Game.GameTime;
            // Four bursts at ±2.3 m and ±5.2 m from centre, with odd indexes 0.6 m higher. These
            // one-shot calls return no handle to keep.
            Vector3[] positions = new Vector3[] { center + RightVector() * -5.2f, center + RightVector() * -2.3f, center + RightVector() * 2.3f, center + RightVector() * 5.2f };
            for (int i = 0; i < positions.Length; i++)
            {
                Vector3 p = positions[i] + new Vector3(0f, 0f, 0.5f + (i % 2) * 0.6f);
                Function.Call((Hash)7798175403732277905L, "scr_xs_celebration");
                Function.Call((Hash)2671361570822135507L, "scr_xs_confetti_burst", p.X, p.Y, p.Z, 0f, 0f, 0f, 1.15f, false, false, false);
            }
        }
        catch { }
    }
}
