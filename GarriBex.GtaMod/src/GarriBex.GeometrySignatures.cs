/*
 * Spawns ramp props that are frozen and aligned to the ramp's axes, recomputes ramp dimensions
 * from the measured container size, and builds a text signature of every setting that shapes the
 * ramp's geometry. Both prop creators follow the same path: check the entity budget and that the
 * model is loaded, spawn the prop, orient it with SetEntityBasisCentered, freeze it, and register
 * it in rampProps. Barrier props can also go into movableBarriers. ApplyContainerFit turns the
 * container size into a row step, spacing and rise, caps the segment count by the entity budget,
 * and then rewrites rampLengthMeters and rampWidth. RampGeometrySignature joins settings with "|"
 * and ends with the obstacle signature, so changing any listed value changes the string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public partial class GarriBex : Script
{
    /// <summary>
    /// Places one start-platform prop at its geometric center, using the start platform's own up
    /// and forward vectors so it can be tilted, unlike the flat props.
    /// </summary>
    private Prop CreateStartPlatformProp(Model model, Vector3 geometricCenter, bool barrier)
    {
        // Returns null instead of spawning when the budget check fails or the model is not loaded,
        // so callers must handle a null prop.
        if (!CanCreateRampEntity() || !model.IsValid || !model.IsInCdImage || !model.IsLoaded) return null;
        Prop prop = World.CreateProp(model, geometricCenter, false, false);
        if (prop == null) return null;

        Vector3 lateral = Unit(RightVector());
        Vector3 up = StartPlatformUpVector();
        Vector3 forward = StartPlatformForwardVector();

        // When the model's long axis is X, its forward becomes the negated lateral vector and its
        // right becomes ramp forward. This is a 90° yaw that lays the long side along the ramp.
        Vector3 modelForward = measuredLongAxisIsX ? lateral * -1f : forward;
        Vector3 modelRight = measuredLongAxisIsX ? forward : lateral;

        SetEntityBasisCentered(prop, model, geometricCenter, modelForward, modelRight, up);
        // Frozen so physics and collisions cannot push the prop out of the ramp surface.
        Function.Call(Hash.FREEZE_ENTITY_POSITION, prop.Handle, true);
        // Any failure of the alpha call is ignored, so the prop is kept even when that call fails.
        try { Function.Call(Hash.SET_ENTITY_ALPHA, prop.Handle, 255); } catch { }
        rampProps.Add(prop);
        // The count includes the prop just added, so only barrier props landing at positions 18,
        // 36, 54… of rampProps become movable.
        if (barrier && rampProps.Count % 18 == 0) movableBarriers.Add(prop);
        return prop;
    }

    private Prop CreateFlatLongitudinalProp(Model model, Vector3 pos, bool barrier)
    {
        if (!CanCreateRampEntity() || !model.IsValid || !model.IsInCdImage || !model.IsLoaded) return null;
        Prop prop = World.CreateProp(model, pos, false, false);
        if (prop == null) return null;

        Vector3 forward = Unit(ForwardVector());
        Vector3 right = Unit(RightVector());
        // Up is fixed to world Z, so these props lie level and only the yaw offset changes their
        // heading.
        Vector3 up = new Vector3(0f, 0f, 1f);
        // Rotates forward and right by the yaw offset in the horizontal plane. For example, an
        // offset of 90° gives c=0 and s=1, so u equals right and v equals negated forward.
        double ang = containerYawOffsetDegrees * Math.PI / 180.0;
        float c = (float)Math.Cos(ang);
        float s = (float)Math.Sin(ang);
        Vector3 u = Unit(forward * c + right * s);
        Vector3 v = Unit(right * c - forward * s);
        Vector3 modelForward = measuredLongAxisIsX ? v * -1f : u;
        Vector3 modelRight = measuredLongAxisIsX ? u : v;
        SetEntityBasisCentered(prop, model, pos, modelForward, modelRight, up);
        Function.Call(Hash.FREEZE_ENTITY_POSITION, prop.Handle, true);
        try { Function.Call(Hash.SET_ENTITY_ALPHA, prop.Handle, 255); } catch { }
        rampProps.Add(prop);
        if (barrier && rampProps.Count % 18 == 0) movableBarriers.Add(prop);
        return prop;
    }

    private void ApplyContainerFit(float length, float width, float height, bool fromGameModel)
    {
        // Floors stop tiny or negative measurements from producing zero-sized rows or columns.
        measuredContainerLength = Math.Max(0.5f, length);
        measuredContainerWidth = Math.Max(0.25f, width);
        measuredContainerHeight = Math.Max(0.25f, height);

        float step = SurfaceRowStep();
        double angle = rampAngleDegrees * Math.PI / 180.0;
        // Splits the step along the slope into horizontal spacing and vertical rise. For example,
        // a step of 6 at 30° gives a spacing of 5.196 and a rise of 3.0.
        rampSpacing = (float)(step * Math.Cos(angle));
        rampRise = (float)(step * Math.Sin(angle));

        // The 0.0001 keeps float error from dropping a segment. For example, 120/6 computed as
        // 19.99999 still floors to 20. The result is then clamped to the range 20..520.
        rampSegments = Clamp((int)Math.Floor(rampLengthMeters / step + 0.0001f), 20, 520);
        // Guard rails add sideWallRows columns on each side, and every column multiplies the
        // entity cost.
        int cols = Math.Max(1, floorColumns + (trackGuardRails ? sideWallRows * 2 : 0));
        int maxSectionsPerColumn = Math.Max(600, rampEntityBudget - 300);
        // Example: a budget of 1500 gives max(600, 1200) = 1200. With 4 columns that is 300, and
        // min(520, 300) keeps 300 segments.
        int lengthCap = Math.Max(20, Math.Min(520, maxSectionsPerColumn / cols));
        if (rampSegments > lengthCap)
        {
            rampSegments = lengthCap;
            SendEvent("RAMP_SAFETY_LIMIT", "Comprimento limitado automaticamente para proteger o GTA (budget de entidades estáticas).");
        }
        // Snaps the length to a whole number of segments, so the stored length matches what is
        // actually built.
        rampLengthMeters = rampSegments * step;
        // Example: 3 columns of 2.44 m with 0.1 m overlap and no gap gives 7.32 − 0.2 = 7.12 m.
        rampWidth = floorColumns * measuredContainerWidth - Math.Max(0, floorColumns - 1) * laneOverlapMeters + Math.Max(0, floorColumns - 1) * laneGapMeters;

        if (fromGameModel)
        {
            // Reported only for sizes measured from the game model, not for sizes set by hand.
            SendEvent("RAMP_MODEL_MEASURED", containerModel + " • " +
                measuredContainerLength.ToString("0.00", CultureInfo.InvariantCulture) + " x " +
                measuredContainerWidth.ToString("0.00", CultureInfo.InvariantCulture) + " x " +
                measuredContainerHeight.ToString("0.00", CultureInfo.InvariantCulture) + " m");
        }
    }

    private string RampGeometrySignature()
    {
        // "R" with the invariant culture keeps the text identical across locales and shows even
        // tiny float changes. The field order is part of the format, so reordering it makes
        // existing signatures differ.
        return string.Join("|", new string[]{
            containerModel,
            containerModelSecondary,
            containerColorMode,
            rampBase.X.ToString("R", CultureInfo.InvariantCulture),
            rampBase.Y.ToString("R", CultureInfo.InvariantCulture),
            rampBase.Z.ToString("R", CultureInfo.InvariantCulture),
            gameplayMode,
            courseMode,
            coursePreset,
            // Mudancas de editor/topologia que alteram a geometria do circuito
            vehicleTrackProfile,
            vehicleTrackWaveAmplitudeMeters.ToString("R", CultureInfo.InvariantCulture),
            vehicleTrackWaveLengthMeters.ToString("R", CultureInfo.InvariantCulture),
            vehicleTrackDetailLevel.ToString(CultureInfo.InvariantCulture),
            vehicleTrackObstacleDensity.ToString(CultureInfo.InvariantCulture),
            vehicleTrackGapCount.ToString(CultureInfo.InvariantCulture),
            vehicleTrackGapStartPercent.ToString("R", CultureInfo.InvariantCulture),
            vehicleTrackGapSpacingPercent.ToString("R", CultureInfo.InvariantCulture),
            vehicleTrackGapLengthMeters.ToString("R", CultureInfo.InvariantCulture),
            VehicleTrackSlotsSignature(),
            phaseModeEnabled.ToString(),
            SerializeTrackPhases(),
            rampHeading.ToString("R", CultureInfo.InvariantCulture),
            rampLengthMeters.ToString("R", CultureInfo.InvariantCulture),
            rampAngleDegrees.ToString("R", CultureInfo.InvariantCulture),
            floorColumns.ToString(CultureInfo.InvariantCulture),
            laneOverlapMeters.ToString("R", CultureInfo.InvariantCulture),
            seamOverlapMeters.ToString("R", CultureInfo.InvariantCulture),
            laneGapMeters.ToString("R", CultureInfo.InvariantCulture),
            seamGapMeters.ToString("R", CultureInfo.InvariantCulture),
            wallEmbedMeters.ToString("R", CultureInfo.InvariantCulture),
            containerAxisMode,
            lockContainersToRampPlane.ToString(),
            containerYawOffsetDegrees.ToString("R", CultureInfo.InvariantCulture),
            autoMeasureContainer.ToString(),
            autoOrientContainer.ToString(),
            containerLengthMeters.ToString("R", CultureInfo.InvariantCulture),
            containerWidthMeters.ToString("R", CultureInfo.InvariantCulture),
            containerHeightMeters.ToString("R", CultureInfo.InvariantCulture),
            sideWallRows.ToString(CultureInfo.InvariantCulture),
            trackGuardRails.ToString(),
            rampEntityBudget.ToString(CultureInfo.InvariantCulture),
            sideWallLeanDegrees.ToString("R", CultureInfo.InvariantCulture),
            sideWallInset.ToString("R", CultureInfo.InvariantCulture),
            centerProtectionEvery.ToString(CultureInfo.InvariantCulture),
            stuntRampModel,
            stuntRampAngleDegrees.ToString("R", CultureInfo.InvariantCulture),
            stuntRampWidthColumns.ToString(CultureInfo.InvariantCulture),
            stuntRampLengthSegments.ToString(CultureInfo.InvariantCulture),
            startRampModel,
            startPlatformRows.ToString(CultureInfo.InvariantCulture),
            startPlatformAngleDegrees.ToString("R", CultureInfo.InvariantCulture),
            startRampColumns.ToString(CultureInfo.InvariantCulture),
            startRampRows.ToString(CultureInfo.InvariantCulture),
            startSideGuardsEnabled.ToString(),
            startSideGuardModel,
            startProtectionAngleDegrees.ToString("R", CultureInfo.InvariantCulture),
            startTransitionOverlapMeters.ToString("R", CultureInfo.InvariantCulture),
            finishTransitionOverlapMeters.ToString("R", CultureInfo.InvariantCulture),
            finishPlatformRows.ToString(CultureInfo.InvariantCulture),
            finishPlatformColumns.ToString(CultureInfo.InvariantCulture),
            attackRampSegments.ToString(CultureInfo.InvariantCulture),
            attackRampRise.ToString("R", CultureInfo.InvariantCulture),
            attackRampsEnabled.ToString(),
            ObstacleGeometrySignature()});
    }

    private string ObstacleGeometrySignature()
    {
        // A fixed marker keeps an empty obstacle list distinct from an empty string.
        if (rampObstacles.Count == 0) return "obstacles:none";
        List<string> parts = new List<string>();
        foreach (RampObstacle o in rampObstacles)
        {
            // Null strings become empty, and a null MoveAxis is written as "up", so null and "up"
            // give the same signature.
            parts.Add(string.Join(",", new string[] {
                o.Id ?? "", o.Model ?? "", o.Kind ?? "",
                o.Progress.ToString("R", CultureInfo.InvariantCulture),
                o.Lateral.ToString("R", CultureInfo.InvariantCulture),
                o.Height.ToString("R", CultureInfo.InvariantCulture),
                o.Pitch.ToString("R", CultureInfo.InvariantCulture),
                o.Yaw.ToString("R", CultureInfo.InvariantCulture),
                o.Roll.ToString("R", CultureInfo.InvariantCulture),
                o.Moving.ToString(),
                o.MoveDistance.ToString("R", CultureInfo.InvariantCulture),
                o.MovePeriod.ToString(CultureInfo.InvariantCulture),
                o.MoveAxis ?? "up",
                o.Enabled.ToString()
            }));
        }
        // Obstacles are joined in list order, so reordering the same obstacles changes the
        // signature.
        return string.Join(";", parts);
    }
}
