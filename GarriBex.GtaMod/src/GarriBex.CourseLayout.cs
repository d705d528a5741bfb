/*
 * Builds the KOTH course a few rows per call, and loads, normalizes and serializes the obstacle,
 * vehicle-slot and track-phase data that shapes it. BuildRampBatch keeps its position in
 * buildIndex across calls. For each row it places floor props per column and leaned side-wall
 * props, then runs the finishing builders once the last row is placed. Obstacles, slots and phases
 * come either from delimited strings or from lists of dictionaries, and each entry is clamped by a
 * normalizer. Phases are laid end to end into absolute section ranges, which TrackSurfaceMode and
 * TrackColumnVisible consult while building to drop gap rows or hide columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Places at most segmentsPerTick rows starting at buildIndex, which persists between calls, so
    /// one build spreads over several calls. For example, with rampSegments 100 and segmentsPerTick
    /// 8 it takes 13 productive calls, the last placing 4 rows. A call that returns early because a
    /// model is not loaded yet leaves buildIndex untouched, so the next call retries the same row.
    /// </summary>
    private void BuildRampBatch(int segmentsPerTick)
    {
        // Only the first call of a build clears the old ramp and recalibrates container geometry,
        // which must happen before measuredContainerWidth and Height are read below. Resetting the
        // mismatch flag here lets the fallback warning fire once per build.
        if (buildIndex == 0)
        {
            DeleteRamp(); secondaryModelMismatchWarned = false;
            state = liveRampUpdate ? "TUNING" : "PREPARING";
            CalibrateContainerGeometry();
        }

        Model primaryModel = new Model(containerModel);
        // An unusable primary model aborts the whole build: building stops, state returns to IDLE,
        // and any live-tuning session is ended along with its anchor.
        if (!primaryModel.IsValid || !primaryModel.IsInCdImage)
        {
            rampBuilding = false;
            state = "IDLE";
            liveRampUpdate = false; ReleaseLiveTuneAnchor();
            SendEvent("RAMP_ERROR", "Modelo de container inválido");
            return;
        }
        primaryModel.Request(60);
        // The request may not finish within its wait; returning here without advancing simply
        // retries on the next call.
        if (!primaryModel.IsLoaded) return;

        Model secondaryModel = new Model(containerModelSecondary);
        if (containerColorMode != "single" && secondaryModel.IsValid && secondaryModel.IsInCdImage) secondaryModel.Request(40);
        // The secondary model only alternates with the primary when colour mode is not "single",
        // it is loaded, and RampModelFitsPrimaryCell accepts its size. Otherwise every prop uses
        // the primary model, so the grid spacing measured from the primary stays valid.
        bool alternatingUsesSecondary = containerColorMode != "single"
            && secondaryModel.IsValid && secondaryModel.IsInCdImage && secondaryModel.IsLoaded
            && RampModelFitsPrimaryCell(secondaryModel);
        // The flag keeps this event to one per build, even though the check runs on every batch.
        if (containerColorMode != "single" && secondaryModel.IsLoaded && !alternatingUsesSecondary && !secondaryModelMismatchWarned)
        {
            secondaryModelMismatchWarned = true;
            SendEvent("RAMP_COLOR_FALLBACK", "Modelo secundário tem dimensões diferentes; usando o modelo principal para preservar o alinhamento");
        }

        int processed = 0;
        // The post-increment compares before counting, so exactly segmentsPerTick rows are placed
        // at most; a value of 0 places none.
        while (buildIndex < rampSegments && processed++ < segmentsPerTick)
        {
            int index = buildIndex++;
            // Rows are spaced evenly along the surface: with SurfaceRowStep 2.5, index 3 sits at d
            // = 7.5.
            float d = index * SurfaceRowStep();
            string surfaceMode = TrackSurfaceMode(d);
            // A gap row places neither floor nor walls but still consumes its index.
            // IsVehicleTrackGap is asked with a tolerance of 35% of a row step around d.
            bool trackGap = surfaceMode == "gap" || IsVehicleTrackGap(d, SurfaceRowStep() * 0.35f);

            RampSurfacePoint(d, 0.0f);

            // Fundo contínuo sob os containers: fecha as juntas e acompanha o traçado oficial da pista.
            float laneSpacing = FloorLaneSpacing();
            float halfCenterSpan = FloorHalfCenterSpan();
            // Columns are centred on the track line: with halfCenterSpan 2.4 and laneSpacing 2.4,
            // columns 0 to 2 land at -2.4, 0 and 2.4. Columns hidden by the section mode are
            // skipped without shifting the others.
            for (int col = 0; col < floorColumns && !trackGap; col++)
            {
                if (!TrackColumnVisible(surfaceMode, col)) continue;
                float localLaneOffset = -halfCenterSpan + col * laneSpacing;
                // Passing the row index and column lets SelectRampModel vary the model across both
                // axes of the floor grid.
                Model floorModel = SelectRampModel(primaryModel, secondaryModel, alternatingUsesSecondary, index, col);
                CreateRampFloorProp(floorModel,
                    TrackSurfaceOffset(d, localLaneOffset, 0.0f), false, d);
            }

            // Eixo lateral dos containers verticais.
            double leanRad = sideWallLeanDegrees * Math.PI / 180.0;
            // The lean angle rotates each wall cell: sinL moves it outward and cosL keeps it
            // upright, so at 0 degrees cosL is 1 and sinL is 0.
            float cosL = (float)Math.Cos(leanRad);
            float sinL = (float)Math.Sin(leanRad);
            float cellWidth = measuredContainerWidth;
            float cellHeight = measuredContainerHeight;
            // This is the distance between stacked wall cells. The floor of 0.25 m stops a large
            // overlap from making it zero or negative; width 2.6 with overlap 0.1 gives 2.5.
            float step = Math.Max(0.25f, cellWidth - laneOverlapMeters);
            float centerHeight = measuredContainerHeight * 0.5f;
            // The embed is limited to 0..0.12 m, and the vertical part is a quarter of it capped
            // at 0.04. For example, wallEmbedMeters 0.2 gives embed 0.12 and centerHeightEmbed
            // 0.03.
            float embed = Math.Min(0.12f, Math.Max(0.0f, wallEmbedMeters));
            float centerHeightEmbed = Math.Min(0.04f, embed * 0.25f);
            float floorOuterEdge = FloorOuterEdge();
            // The wall's inner face is pulled embed metres inward from the floor's outer edge, so
            // the two overlap instead of leaving a seam.
            float centerRadialOffset = floorOuterEdge - embed;
            float adjustedCenterHeight = centerHeight - centerHeightEmbed;
            // The first cell's centre is the pivot plus half its width and half its height,
            // rotated by the lean. At 0 degrees this reduces to radial = centerRadialOffset +
            // cellHeight/2 and vertical = adjustedCenterHeight + cellWidth/2.
            float firstRadialOffset = centerRadialOffset + cellWidth * 0.5f * sinL + cellHeight * 0.5f * cosL;
            float firstVerticalCenter = adjustedCenterHeight + cellWidth * 0.5f * cosL - cellHeight * 0.5f * sinL;

            // Guard rails nas bordas reais do resultado atual.
            for (int s = 0; trackGuardRails && !trackGap && surfaceMode == "full" && s < sideWallRows; s++)
            {
                // Each further wall row moves one step along the leaned axis. At 0 degrees e stays
                // fixed while h rises by step, giving a vertical stack. Walls appear only on full
                // rows when guard rails are enabled.
                float e = firstRadialOffset + s * step * sinL;
                float h = firstVerticalCenter + s * step * cosL;
                // The left wall mirrors the right one at -e with side -1. The right wall passes s
                // + 1 to SelectRampModel, shifting its selection index by one relative to the left
                // wall of the same row.
                CreateRampWallProp(SelectRampModel(primaryModel, secondaryModel, alternatingUsesSecondary, index, s), TrackSurfaceOffset(d, -e, h),
                    -1, sideWallLeanDegrees, true, d);
                CreateRampWallProp(SelectRampModel(primaryModel, secondaryModel, alternatingUsesSecondary, index, s + 1), TrackSurfaceOffset(d, e, h),
                    1, sideWallLeanDegrees, true, d);
            }
        }

        // Models are released after every batch and requested again at the start of the next call.
        primaryModel.MarkAsNoLongerNeeded();
        if (containerColorMode != "single" && secondaryModel.IsValid) secondaryModel.MarkAsNoLongerNeeded();

        if (buildIndex >= rampSegments)
        {
            // This is captured first because the branch below needs to know whether this build was
            // a live update.
            bool wasLiveUpdate = liveRampUpdate;
            BuildFinishPlatformAndAttackRamps();
            BuildVehicleTrackDetails();
            BuildCustomRampObstacles();
            // Clearing rampBuilding and buildIndex here means the next build starts again through
            // the reset block at index 0.
            rampBuilding = false;
            buildIndex = 0;
            BuildStartProtection();

            Vector3 sTop = StartSafePlatformCenter();
            // The start point is 0.8 m behind the safe platform centre and half a container height
            // plus 1.1 m above it; with a 2.6 m container that is 2.4 m up.
            playerStart = sTop - (ForwardVector() * 0.8f) + new Vector3(0, 0, measuredContainerHeight * 0.5f + 1.1f);

            if (wasLiveUpdate)
            {
                liveRampUpdate = false;
                // The earlier state is restored, except TUNING, which becomes IDLE so the session
                // does not stay in tuning.
                state = stateBeforeLiveUpdate == "TUNING" ? "IDLE" : stateBeforeLiveUpdate;
                ReleaseLiveTuneAnchor();
                SendEvent("GARRIBEX_APPLIED", "Geometria aplicada automaticamente em tempo real");
                // A live update ends here, skipping the ready event, the notification and the
                // automatic start.
                return;
            }
            state = "IDLE";
            SendEvent("RAMP_READY", UsesVehicleTrackCurve() ? "Pista veicular ondulada pronta" : "Rampa KOTH pronta com plataforma final plana");
            QueueNotification("~g~GarriBex:~w~ " + Tr("KOTH course ready. F11 opens Control Center.", "percurso KOTH pronto. F11 abre o Control Center.", "circuito KOTH listo. F11 abre Control Center.", "parcours KOTH prêt. F11 ouvre Control Center."));
            // The game starts automatically only when both startAfterBuild and rampModeEnabled are
            // set.
            if (startAfterBuild && rampModeEnabled)
            {
                StartGame();
            }
        }
    }

    /// <summary>
    /// Repairs an obstacle in place so later code can rely on its ranges; null is ignored. Blank
    /// text fields get defaults, and Kind is trimmed and lowercased, falling back to "prop" if it
    /// is not container, ramp or prop. Progress is clamped to 1..99, Lateral to ±100, Height to
    /// -2..8, all angles to ±180, MoveDistance to 0.1..20 and MovePeriod to 500..15000. For
    /// example, " Ramp " with progress 120 becomes "ramp" at 99.
    /// </summary>
    private void NormalizeObstacle(RampObstacle o)
    {
        if (o == null) return;
        if (string.IsNullOrWhiteSpace(o.Id)) o.Id = "obstacle" + Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(o.Name)) o.Name = "Obstáculo";
        if (string.IsNullOrWhiteSpace(o.Model)) o.Model = "prop_mp_ramp_02";
        o.Kind = (o.Kind ?? "prop").Trim().ToLowerInvariant();
        if (o.Kind != "container" && o.Kind != "ramp" && o.Kind != "prop") o.Kind = "prop";
        o.Progress = Math.Max(1.0f, Math.Min(99.0f, o.Progress));
        o.Lateral = Math.Max(-100.0f, Math.Min(100.0f, o.Lateral));
        o.Height = Math.Max(-2.0f, Math.Min(8.0f, o.Height));
        o.Pitch = Math.Max(-180.0f, Math.Min(180.0f, o.Pitch));
        o.Yaw = Math.Max(-180.0f, Math.Min(180.0f, o.Yaw));
        o.Roll = Math.Max(-180.0f, Math.Min(180.0f, o.Roll));
        o.MoveDistance = Math.Max(0.1f, Math.Min(20.0f, o.MoveDistance));
        o.MovePeriod = Clamp(o.MovePeriod, 500, 15000);
        o.MoveAxis = (o.MoveAxis ?? "up").Trim().ToLowerInvariant();
        // Long axis names map to their short forms before validation; any other unknown axis,
        // including an empty one, becomes "up".
        if (o.MoveAxis == "vertical") o.MoveAxis = "up";
        else if (o.MoveAxis == "lateral") o.MoveAxis = "right";
        else if (o.MoveAxis == "longitudinal") o.MoveAxis = "forward";
        if (o.MoveAxis != "up" && o.MoveAxis != "down" && o.MoveAxis != "left" &&
            o.MoveAxis != "right" && o.MoveAxis != "forward" && o.MoveAxis != "backward") o.MoveAxis = "up";
    }

    /// <summary>
    /// Nulls are removed first, walking backwards so RemoveAt does not skip entries. Each remaining
    /// obstacle is then normalized, and a case-insensitive ID that was already seen gets a fresh
    /// GUID-based ID, so the first occurrence keeps its own.
    /// </summary>
    private void NormalizeObstacleCollection()
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = rampObstacles.Count - 1; i >= 0; i--)
        {
            if (rampObstacles[i] == null)
            {
                rampObstacles.RemoveAt(i);
            }
        }
        foreach (RampObstacle obstacle in rampObstacles)
        {
            NormalizeObstacle(obstacle);
            if (!seen.Add(obstacle.Id))
            {
                obstacle.Id = "obstacle" + Guid.NewGuid().ToString("N");
                seen.Add(obstacle.Id);
            }
            if (obstacle.Kind == "container" && string.IsNullOrWhiteSpace(obstacle.Model))
                obstacle.Model = containerModel;
        }
        // The selection is kept inside the list; an empty list leaves it at 0.
        selectedObstacleIndex = Clamp(selectedObstacleIndex, 0, Math.Max(0, rampObstacles.Count - 1));
    }

    /// <summary>
    /// Picks a surface distance near the requested one that is not a gap. It first clamps into
    /// [step, rampLengthMeters - step], with step at least 2 m. For example, length 100 and request
    /// 150 give 98. The inner Math.Max keeps the bounds ordered on short ramps: with length 3 and
    /// step 2 the result is always 2.
    /// </summary>
    private float ResolveObstacleSurfaceDistance(float requested)
    {
        float step = Math.Max(SurfaceRowStep(), 2.0f);
        float safe = Math.Max(step, Math.Min(Math.Max(step, rampLengthMeters - step), requested));
        if (TrackSurfaceMode(safe) != "gap" && !IsVehicleTrackGap(safe, SurfaceRowStep() * 0.25f)) return safe;
        // The search steps outward one row at a time, trying forward before backward at each
        // distance, for up to 12 rows. If every candidate is a gap, the clamped value is returned
        // anyway.
        for (int i = 1; i <= 12; i++)
        {
            float distance = i * SurfaceRowStep();
            float forward = Math.Min(rampLengthMeters - step, safe + distance);
            if (TrackSurfaceMode(forward) != "gap" && !IsVehicleTrackGap(forward, SurfaceRowStep() * 0.25f)) return forward;
            float backward = Math.Max(step, safe - distance);
            if (TrackSurfaceMode(backward) != "gap" && !IsVehicleTrackGap(backward, SurfaceRowStep() * 0.25f)) return backward;
        }
        return safe;
    }

    /// <summary>
    /// Creates a ramp-kind obstacle with fixed height, travel and period, then normalizes it so
    /// preset values obey the same limits as loaded ones.
    /// </summary>
    private RampObstacle NewObstacle(string name, float progress, float lateral, float pitch, bool moving = false, string moveAxis = "up")
    {
        RampObstacle o = new RampObstacle { Id = Guid.NewGuid().ToString("N"), Name = name, Model = "prop_mp_ramp_02", Kind = "ramp", Progress = progress, Lateral = lateral, Height = 0.18f, Pitch = pitch, Yaw = 0.0f, Roll = 0.0f, Moving = moving, MoveDistance = 1.2f, MovePeriod = 3000, MoveAxis = moveAxis, Enabled = true };
        NormalizeObstacle(o);
        return o;
    }

    private void ApplyObstaclePreset(int index, bool rebuild)
    {
        // Adding 5 wraps small negative indices, so -1 becomes 4 and 5 becomes 0. The preset
        // replaces the whole list rather than merging with it.
        obstaclePresetIndex = (index + 5) % 5;
        rampObstacles.Clear();
        if (obstaclePresetIndex == 0)
        {
            rampObstacles.Add(NewObstacle("Centro baixo", 25.0f, 0.0f, 18.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Esquerda", 43.0f, -72.0f, 17.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Direita", 61.0f, 72.0f, 17.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Centro alto", 79.0f, 0.0f, 22.0f, false, "up"));
        }
        else if (obstaclePresetIndex == 1)
        {
            rampObstacles.Add(NewObstacle("Zig esquerda", 22.0f, -68.0f, 18.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Zag direita", 38.0f, 68.0f, 18.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Zig esquerda 2", 55.0f, -68.0f, 20.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Zag direita 2", 72.0f, 68.0f, 20.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Centro final", 86.0f, 0.0f, 24.0f, false, "up"));
        }
        else if (obstaclePresetIndex == 2)
        {
            rampObstacles.Add(NewObstacle("Centro 1", 28.0f, 0.0f, 20.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Centro 2", 48.0f, 0.0f, 24.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Centro 3", 68.0f, 0.0f, 28.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Centro 4", 84.0f, 0.0f, 30.0f, false, "up"));
        }
        else if (obstaclePresetIndex == 3)
        {
            rampObstacles.Add(NewObstacle("Móvel esquerda", 28.0f, -72.0f, 18.0f, true, "right"));
            rampObstacles.Add(NewObstacle("Móvel centro", 49.0f, 0.0f, 22.0f, true, "up"));
            rampObstacles.Add(NewObstacle("Móvel direita", 70.0f, 72.0f, 18.0f, true, "right"));
            rampObstacles.Add(NewObstacle("Móvel final", 85.0f, 0.0f, 25.0f, true, "forward"));
        }
        else
        {
            rampObstacles.Add(NewObstacle("Caos E1", 20.0f, -70.0f, 22.0f, true, "right"));
            rampObstacles.Add(NewObstacle("Caos D1", 34.0f, 70.0f, 22.0f, true, "up"));
            rampObstacles.Add(NewObstacle("Caos Centro", 49.0f, 0.0f, 30.0f, false, "up"));
            rampObstacles.Add(NewObstacle("Caos E2", 64.0f, -70.0f, 25.0f, true, "forward"));
            rampObstacles.Add(NewObstacle("Caos D2", 79.0f, 70.0f, 25.0f, true, "right"));
            rampObstacles.Add(NewObstacle("Caos Final", 91.0f, 0.0f, 32.0f, false, "up"));
        }
        selectedObstacleIndex = 0;
        menuDirty = true;
        // The menu is always marked dirty, but the course is only rebuilt when the caller asks for
        // it.
        if (rebuild) ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Uses the same index mapping as ApplyObstaclePreset; index 4 and any unmatched value both
    /// fall through to the last name.
    /// </summary>
    private string ObstaclePresetName()
    {
        if (obstaclePresetIndex == 0) return Tr("BALANCED", "BALANCEADO", "EQUILIBRADO", "ÉQUILIBRÉ");
        if (obstaclePresetIndex == 1) return "ZIGZAG";
        if (obstaclePresetIndex == 2) return Tr("CENTER", "CENTRAL", "CENTRAL", "CENTRAL");
        if (obstaclePresetIndex == 3) return Tr("MOVING", "MÓVEIS", "MÓVILES", "MOBILES");
        return Tr("CHAOS", "CAOS", "CAOS", "CHAOS");
    }

    /// <summary>
    /// This also clamps the stored selection as a side effect, and returns null when there are no
    /// obstacles.
    /// </summary>
    private RampObstacle CurrentObstacle()
    {
        if (rampObstacles.Count == 0) return null;
        selectedObstacleIndex = Clamp(selectedObstacleIndex, 0, rampObstacles.Count - 1);
        return rampObstacles[selectedObstacleIndex];
    }

    private void AddObstacleFromMenu()
    {
        // The limit of 48 matches the cap in LoadObstacleDefinitions.
        if (rampObstacles.Count >= 48) return;
        // A new obstacle is placed 10 progress points past the selected one, capped at 94, or at
        // 35 when the list is empty. A selection at 88 therefore gives 94.
        float suggested = rampObstacles.Count == 0 ? 35.0f : Math.Min(94.0f, CurrentObstacle().Progress + 10.0f);
        rampObstacles.Add(NewObstacle("Proteção " + (rampObstacles.Count + 1).ToString(), suggested, 0.0f, 18.0f, false, "up"));
        selectedObstacleIndex = rampObstacles.Count - 1;
        ApplyMenuGeometryChange();
    }

    private void RemoveObstacleFromMenu()
    {
        if (rampObstacles.Count == 0) return;
        // Clamping after removal moves the selection to the new last item when the last one was
        // removed: with 3 items and selection 2, the selection becomes 1.
        rampObstacles.RemoveAt(Clamp(selectedObstacleIndex, 0, rampObstacles.Count - 1));
        selectedObstacleIndex = Clamp(selectedObstacleIndex, 0, Math.Max(0, rampObstacles.Count - 1));
        ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Expects a List of Dictionary&lt;string, object&gt;. Any other input returns before clearing,
    /// so the current obstacles remain. Non-dictionary entries are skipped but still count toward
    /// the 48-entry cap. Any exception is swallowed, which can leave the list partly filled. IDs
    /// are not deduplicated here, and the default ID is "obstacle" plus the entry position.
    /// </summary>
    private void LoadObstacleDefinitions(object raw)
    {
        try
        {
            List<object> list = raw as List<object>;
            if (list == null) return;
            rampObstacles.Clear();
            int count = Math.Min(48, list.Count);
            for (int i = 0; i < count; i++)
            {
                Dictionary<string, object> d = list[i] as Dictionary<string, object>;
                if (d == null) continue;
                RampObstacle o = new RampObstacle();
                o.Id = GetString(d, "id", "obstacle" + i.ToString());
                o.Name = GetString(d, "name", "Proteção");
                o.Model = GetString(d, "model", "prop_mp_ramp_02");
                o.Kind = GetString(d, "kind", "ramp");
                o.Progress = GetFloat(d, "progressPercent", 35.0f);
                o.Lateral = GetFloat(d, "lateralPercent", 0.0f);
                o.Height = GetFloat(d, "heightMeters", 0.18f);
                o.Pitch = GetFloat(d, "pitchDegrees", 18.0f);
                o.Yaw = GetFloat(d, "yawDegrees", 0.0f);
                o.Roll = GetFloat(d, "rollDegrees", 0.0f);
                o.Moving = GetBool(d, "moving", false);
                o.MoveDistance = GetFloat(d, "moveDistanceMeters", 1.2f);
                o.MovePeriod = GetInt(d, "movePeriodMs", 3000);
                o.MoveAxis = GetString(d, "moveAxis", "up");
                o.Enabled = GetBool(d, "enabled", true);
                NormalizeObstacle(o);
                rampObstacles.Add(o);
            }
            selectedObstacleIndex = Clamp(selectedObstacleIndex, 0, Math.Max(0, rampObstacles.Count - 1));
        }
        catch { }
    }

    /// <summary>
    /// Replaces all slots with four fixed entries: two ramps and two barriers, at 22, 48, 76 and 88
    /// percent.
    /// </summary>
    private void AddDefaultVehicleTrackSlots()
    {
        vehicleTrackSlots.Clear();
        vehicleTrackSlots.Add(new VehicleTrackSlot { Slot = 1, Kind = "ramp", Model = "prop_mp_ramp_02", Progress = 22.0f, Lateral = -35.0f, Height = 0.12f, Pitch = 9.0f, Enabled = true });
        vehicleTrackSlots.Add(new VehicleTrackSlot { Slot = 2, Kind = "obstacle", Model = "prop_barrier_work06a", Progress = 48.0f, Lateral = 35.0f, Height = 0.18f, Pitch = 0.0f, Enabled = true });
        vehicleTrackSlots.Add(new VehicleTrackSlot { Slot = 3, Kind = "ramp", Model = "prop_mp_ramp_02", Progress = 76.0f, Lateral = 0.0f, Height = 0.12f, Pitch = 12.0f, Enabled = true });
        vehicleTrackSlots.Add(new VehicleTrackSlot { Slot = 4, Kind = "obstacle", Model = "prop_barrier_work05", Progress = 88.0f, Lateral = -35.0f, Height = 0.18f, Pitch = 0.0f, Enabled = true });
        selectedVehicleTrackSlotIndex = 0;
    }

    /// <summary>
    /// Slot numbers are clamped to 1..12 and unknown kinds become "ramp". The fallback model given
    /// to SafeModeModel depends on the kind after that correction. Progress is clamped to 5..95,
    /// Lateral to ±90, Height to -0.5..4 and Pitch to ±45. Kind MODE_NONE always forces the slot
    /// off.
    /// </summary>
    private void NormalizeVehicleTrackSlot(VehicleTrackSlot slot)
    {
        if (slot == null) return;
        slot.Slot = Clamp(slot.Slot, 1, 12);
        slot.Kind = (slot.Kind ?? "ramp").Trim().ToLowerInvariant();
        if (slot.Kind != "ramp" && slot.Kind != "obstacle" && slot.Kind != MODE_NONE) slot.Kind = "ramp";
        string fallback = slot.Kind == "obstacle" ? "prop_barrier_work06a" : "prop_mp_ramp_02";
        slot.Model = SafeModeModel(slot.Model, fallback);
        slot.Progress = Math.Max(5.0f, Math.Min(95.0f, slot.Progress));
        slot.Lateral = Math.Max(-90.0f, Math.Min(90.0f, slot.Lateral));
        slot.Height = Math.Max(-0.5f, Math.Min(4.0f, slot.Height));
        slot.Pitch = Math.Max(-45.0f, Math.Min(45.0f, slot.Pitch));
        if (slot.Kind == MODE_NONE) slot.Enabled = false;
    }

    /// <summary>
    /// Entries are separated by ';' and fields by '~', in the order written by
    /// SerializeVehicleTrackSlots: slot, kind, model, progress, lateral, height, pitch, enabled. An
    /// example is "3~ramp~prop_mp_ramp_02~76~0~0.12~12~true". Entries with fewer than eight fields
    /// or a non-integer slot are skipped. A float that fails to parse becomes 0 and a bool becomes
    /// false.
    /// </summary>
    private void LoadVehicleTrackSlots(string raw)
    {
        vehicleTrackSlots.Clear();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            string[] entries = raw.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length && vehicleTrackSlots.Count < 12; i++)
            {
                string[] part = entries[i].Split(new char[] { '~' });
                int number;
                if (part.Length < 8 || !int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) continue;
                float progress;
                float.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out progress);
                float lateral;
                float.TryParse(part[4], NumberStyles.Float, CultureInfo.InvariantCulture, out lateral);
                float height;
                float.TryParse(part[5], NumberStyles.Float, CultureInfo.InvariantCulture, out height);
                float pitch;
                float.TryParse(part[6], NumberStyles.Float, CultureInfo.InvariantCulture, out pitch);
                bool enabled;
                bool.TryParse(part[7], out enabled);
                VehicleTrackSlot slot = new VehicleTrackSlot { Slot = number, Kind = part[1], Model = part[2], Progress = progress, Lateral = lateral, Height = height, Pitch = pitch, Enabled = enabled };
                NormalizeVehicleTrackSlot(slot);
                vehicleTrackSlots.Add(slot);
            }
        }
        // An empty or fully invalid string falls back to the four default slots, so the list is
        // never left empty here.
        if (vehicleTrackSlots.Count == 0) AddDefaultVehicleTrackSlots();
        selectedVehicleTrackSlotIndex = Clamp(selectedVehicleTrackSlotIndex, 0, Math.Max(0, vehicleTrackSlots.Count - 1));
    }

    /// <summary>
    /// Non-list input returns with the slots unchanged. Unlike the string loader, an empty result
    /// is not replaced with defaults. A missing progress defaults to 22 + 16·i, so the third entry
    /// gets 54. The cap of 12 counts added slots, not input entries.
    /// </summary>
    private void LoadVehicleTrackSlotDefinitions(object raw)
    {
        List<object> list = raw as List<object>;
        if (list == null) return;
        vehicleTrackSlots.Clear();
        for (int i = 0; i < list.Count && vehicleTrackSlots.Count < 12; i++)
        {
            Dictionary<string, object> d = list[i] as Dictionary<string, object>;
            if (d == null) continue;
            VehicleTrackSlot slot = new VehicleTrackSlot { Slot = GetInt(d, "slot", i + 1), Kind = GetString(d, "kind", "ramp"), Model = GetString(d, "model", "prop_mp_ramp_02"), Progress = GetFloat(d, "progressPercent", 22.0f + i * 16.0f), Lateral = GetFloat(d, "lateralPercent", 0.0f), Height = GetFloat(d, "heightMeters", 0.12f), Pitch = GetFloat(d, "pitchDegrees", 10.0f), Enabled = GetBool(d, "enabled", true) };
            NormalizeVehicleTrackSlot(slot);
            vehicleTrackSlots.Add(slot);
        }
        selectedVehicleTrackSlotIndex = Clamp(selectedVehicleTrackSlotIndex, 0, Math.Max(0, vehicleTrackSlots.Count - 1));
    }

    private string SerializeVehicleTrackSlots()
    {
        List<string> entries = new List<string>();
        // "R" formatting and the invariant culture let LoadVehicleTrackSlots read back the same
        // floats. The model has ';' and '~' removed so it cannot split an entry.
        foreach (VehicleTrackSlot slot in vehicleTrackSlots)
            entries.Add(string.Join("~", new string[] { slot.Slot.ToString(CultureInfo.InvariantCulture), slot.Kind ?? "ramp", (slot.Model ?? "prop_mp_ramp_02").Replace(";", "").Replace("~", ""), slot.Progress.ToString("R", CultureInfo.InvariantCulture), slot.Lateral.ToString("R", CultureInfo.InvariantCulture), slot.Height.ToString("R", CultureInfo.InvariantCulture), slot.Pitch.ToString("R", CultureInfo.InvariantCulture), slot.Enabled.ToString().ToLowerInvariant() }));
        return string.Join(";", entries);
    }

    private string VehicleTrackSlotsSignature()
    {
        // Any change to any slot field changes this string, since it is the full serialized list
        // behind a fixed prefix.
        return "slots:" + SerializeVehicleTrackSlots();
    }

    private VehicleTrackSlot CurrentVehicleTrackSlot()
    {
        // This behaves like CurrentObstacle: it clamps the stored index and returns null when the
        // list is empty.
        if (vehicleTrackSlots.Count == 0) return null;
        selectedVehicleTrackSlotIndex = Clamp(selectedVehicleTrackSlotIndex, 0, vehicleTrackSlots.Count - 1);
        return vehicleTrackSlots[selectedVehicleTrackSlotIndex];
    }

    /// <summary>
    /// Phases are separated by ';' and their fields by '~': name, length, profile, enabled and
    /// sections. Sections are separated by '^' and their fields by ',': name, start%, end%, mode,
    /// wave, enabled. An unreadable length becomes 600, and every length is clamped to 180..1200.
    /// At most 6 phases with 16 sections each are kept. Index records the entry position, including
    /// skipped entries.
    /// </summary>
    private void LoadTrackPhases(string raw)
    {
        trackPhases.Clear();
        if (string.IsNullOrWhiteSpace(raw)) return;
        string[] entries = raw.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Length && trackPhases.Count < 6; i++)
        {
            string[] part = entries[i].Split(new char[] { '~' });
            if (part.Length < 5) continue;
            float length;
            if (!float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out length)) length = 600.0f;
            bool enabled;
            bool.TryParse(part[3], out enabled);
            TrackPhaseRuntime phase = new TrackPhaseRuntime { Index = i, Name = part[0], Length = Math.Max(180.0f, Math.Min(1200.0f, length)), Profile = part[2], Enabled = enabled };
            string[] sections = part[4].Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
            for (int j = 0; j < sections.Length && phase.Sections.Count < 16; j++)
            {
                string[] z = sections[j].Split(new char[] { ',' });
                if (z.Length < 6) continue;
                float start; float.TryParse(z[1], NumberStyles.Float, CultureInfo.InvariantCulture, out start);
                float end; float.TryParse(z[2], NumberStyles.Float, CultureInfo.InvariantCulture, out end);
                float wave; float.TryParse(z[4], NumberStyles.Float, CultureInfo.InvariantCulture, out wave);
                bool zEnabled; bool.TryParse(z[5], out zEnabled);
                // Local percentages are clamped to 0..99 for the start and 1..100 for the end, and
                // wave to 0..8 m. Unparsed numbers become 0 and an unparsed enabled flag becomes
                // false.
                phase.Sections.Add(new TrackSectionRuntime { Name = z[0], LocalStart = Math.Max(0.0f, Math.Min(99.0f, start)), LocalEnd = Math.Max(1.0f, Math.Min(100.0f, end)), Mode = NormalizeSurfaceMode(z[3]), Wave = Math.Max(0.0f, Math.Min(8.0f, wave)), Enabled = zEnabled });
            }
            // A phase without usable sections gets one full-width section covering all of it, so
            // it still builds as solid track.
            if (phase.Sections.Count == 0) phase.Sections.Add(new TrackSectionRuntime { Name = "Completo", LocalStart = 0.0f, LocalEnd = 100.0f, Mode = "full", Enabled = true });
            trackPhases.Add(phase);
        }
        // Only section ranges are recomputed here; rampLengthMeters is left unchanged, unlike in
        // LoadTrackPhaseDefinitions.
        RebuildTrackSectionRanges();
    }

    private void LoadTrackPhaseDefinitions(object raw)
    {
        List<object> list = raw as List<object>;
        if (list == null) return;
        trackPhases.Clear();
        for (int i = 0; i < list.Count && trackPhases.Count < 6; i++)
        {
            Dictionary<string, object> d = list[i] as Dictionary<string, object>;
            if (d == null) continue;
            // A missing length defaults to 600 and is clamped to 180..1200, matching the string
            // loader.
            TrackPhaseRuntime phase = new TrackPhaseRuntime { Index = i, Name = GetString(d, "name", "Fase " + (i + 1).ToString()), Length = Math.Max(180.0f, Math.Min(1200.0f, GetFloat(d, "lengthMeters", 600.0f))), Profile = GetString(d, "profile", "wave"), Enabled = GetBool(d, "enabled", true) };
            List<object> sections = d.ContainsKey("sections") ? d["sections"] as List<object> : null;
            if (sections != null)
            {
                for (int j = 0; j < sections.Count && phase.Sections.Count < 16; j++)
                {
                    Dictionary<string, object> z = sections[j] as Dictionary<string, object>;
                    if (z == null) continue;
                    phase.Sections.Add(new TrackSectionRuntime { Name = GetString(z, "name", "Trecho"), LocalStart = Math.Max(0.0f, Math.Min(99.0f, GetFloat(z, "startPercent", 0.0f))), LocalEnd = Math.Max(1.0f, Math.Min(100.0f, GetFloat(z, "endPercent", 100.0f))), Mode = NormalizeSurfaceMode(GetString(z, "surfaceMode", "full")), Wave = Math.Max(0.0f, Math.Min(8.0f, GetFloat(z, "waveAmplitudeMeters", 0.0f))), Enabled = GetBool(z, "enabled", true) });
                }
            }
            if (phase.Sections.Count == 0) phase.Sections.Add(new TrackSectionRuntime { Name = "Completo", LocalStart = 0.0f, LocalEnd = 100.0f, Mode = "full", Enabled = true });
            trackPhases.Add(phase);
        }
        // This path also updates rampLengthMeters when phase mode is on, and then rebuilds the
        // ranges.
        ApplyTrackPhaseLength();
    }

    /// <summary>
    /// Any value outside left, right, center and gap, including null, becomes "full".
    /// </summary>
    private string NormalizeSurfaceMode(string value)
    {
        string v = (value ?? "full").Trim().ToLowerInvariant();
        return (v == "left" || v == "right" || v == "center" || v == "gap") ? v : "full";
    }

    /// <summary>
    /// In phase mode the ramp length is the sum of enabled phase lengths, clamped to 120..3000. For
    /// example, three enabled 600 m phases give 1800. If all phases are disabled the total is 0,
    /// which is raised to 120.
    /// </summary>
    private void ApplyTrackPhaseLength()
    {
        if (!phaseModeEnabled || trackPhases.Count == 0) { RebuildTrackSectionRanges(); return; }
        float total = 0.0f;
        for (int i = 0; i < trackPhases.Count; i++) if (trackPhases[i].Enabled) total += trackPhases[i].Length;
        rampLengthMeters = Math.Max(120.0f, Math.Min(3000.0f, total));
        RebuildTrackSectionRanges();
    }

    /// <summary>
    /// Enabled phases are laid end to end from 0. Disabled phases keep their previous Start and End
    /// and take up no distance. A section's absolute range is the phase start plus its percentages
    /// of the phase length. For example, a 400 m second phase after a 600 m first phase turns
    /// 25..50% into 700..800.
    /// </summary>
    private void RebuildTrackSectionRanges()
    {
        trackSections.Clear();
        float cursor = 0.0f;
        for (int p = 0; p < trackPhases.Count; p++)
        {
            TrackPhaseRuntime phase = trackPhases[p];
            if (!phase.Enabled) continue;
            phase.Start = cursor;
            phase.End = cursor + phase.Length;
            for (int i = 0; i < phase.Sections.Count; i++)
            {
                TrackSectionRuntime section = phase.Sections[i];
                if (!section.Enabled) continue;
                section.Start = phase.Start + phase.Length * (section.LocalStart / 100.0f);
                section.End = phase.Start + phase.Length * (section.LocalEnd / 100.0f);
                section.Phase = p;
                trackSections.Add(section);
            }
            cursor = phase.End;
        }
        // Sorting by Start means that when sections overlap, TrackSectionAt returns the one that
        // starts first.
        trackSections.Sort(delegate(TrackSectionRuntime a, TrackSectionRuntime b) { return a.Start.CompareTo(b.Start); });
    }

    /// <summary>
    /// Each range is half-open, [Start, End), so a boundary distance belongs to the following
    /// section. Null is returned when phase mode is off or no range matches.
    /// </summary>
    private TrackSectionRuntime TrackSectionAt(float surfaceDistance)
    {
        if (!phaseModeEnabled) return null;
        for (int i = 0; i < trackSections.Count; i++)
            if (surfaceDistance >= trackSections[i].Start && surfaceDistance < trackSections[i].End) return trackSections[i];
        return null;
    }

    private string TrackSurfaceMode(float surfaceDistance)
    {
        TrackSectionRuntime section = TrackSectionAt(surfaceDistance);
        // Distances outside every section, and any distance when phase mode is off, build as full
        // track.
        return section == null ? "full" : section.Mode;
    }

    /// <summary>
    /// With 5 floor columns, "left" shows columns 0–2, "right" shows 2–4 and "center" shows only
    /// column 2. With 4 columns, "left" shows 0–1, "right" shows 2–3, and "center" shows 1–2
    /// because both are 0.5 from the middle at 1.5. Any other mode shows every column.
    /// </summary>
    private bool TrackColumnVisible(string mode, int column)
    {
        if (mode == "gap") return false;
        if (mode == "left") return column <= Math.Max(0, (floorColumns - 1) / 2);
        if (mode == "right") return column >= floorColumns / 2;
        if (mode == "center") { float mid = (floorColumns - 1) * 0.5f; return Math.Abs(column - mid) <= 0.75f; }
        return true;
    }

    /// <summary>
    /// Writes the format read by LoadTrackPhases, including disabled phases and sections so a round
    /// trip keeps them. Names pass through SafeConfigToken, and a null profile is written as
    /// "wave".
    /// </summary>
    private string SerializeTrackPhases()
    {
        List<string> phases = new List<string>();
        for (int p = 0; p < trackPhases.Count; p++)
        {
            TrackPhaseRuntime phase = trackPhases[p];
            List<string> sections = new List<string>();
            for (int i = 0; i < phase.Sections.Count; i++)
            {
                TrackSectionRuntime z = phase.Sections[i];
                sections.Add(string.Join(",", new string[] { SafeConfigToken(z.Name), z.LocalStart.ToString("R", CultureInfo.InvariantCulture), z.LocalEnd.ToString("R", CultureInfo.InvariantCulture), NormalizeSurfaceMode(z.Mode), z.Wave.ToString("R", CultureInfo.InvariantCulture), z.Enabled.ToString().ToLowerInvariant() }));
            }
            phases.Add(string.Join("~", new string[] { SafeConfigToken(phase.Name), phase.Length.ToString("R", CultureInfo.InvariantCulture), phase.Profile ?? "wave", phase.Enabled.ToString().ToLowerInvariant(), string.Join("^", sections) }));
        }
        return string.Join(";", phases);
    }
}
