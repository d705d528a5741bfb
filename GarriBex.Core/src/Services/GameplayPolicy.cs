/*
 * Keeps gameplay-related RampSettings properties, matched by name prefix or exact name, from being
 * changed or used when gameplay is off. PreserveRestricted copies those properties from the saved
 * settings back over incoming ones. Effective builds a copy with them reset and a fixed baseline
 * forced.
 */
using System.Reflection;
using System.Text.Json;
using GarriBex.Core.Models;

namespace GarriBex.Core.Services;

public static class GameplayPolicy
{
    private static bool Restricted(string name) =>
        name.StartsWith("VehicleTrack", StringComparison.Ordinal) || name.StartsWith("OnFoot", StringComparison.Ordinal) ||
        name.StartsWith("DynamicWave", StringComparison.Ordinal) || name is "GameplayMode" or "CoursePreset" or "PlayerHealth" or "CourseMode" or "LoopPhases" or "PlayerVehicleModel" or "PermanentSuperJump" or "RunSpeedMultiplier" or "PlayerAutoSeat" or "VehicleGodMode" or "PlayerArmor" or "TrackPhases" or "TrackCheckpointCount" or "TrackGuardRails" or "PhaseModeEnabled" or "ActivePhaseIndex" or "GodMode" or "NoRagdoll";

    public static void PreserveRestricted(RampSettings saved, RampSettings incoming)
    {
        // Only writable properties are copied. Each restricted value in incoming is overwritten
        // with the saved one, so edits to it are discarded.
        foreach (var property in typeof(RampSettings).GetProperties().Where(p => p.CanWrite && Restricted(p.Name)))
            property.SetValue(incoming, property.GetValue(saved));
    }

    public static RampSettings Effective(RampSettings saved, bool gameplay)
    {
        // With gameplay on, the saved instance itself is returned, not a copy.
        if (gameplay) return saved;
        // The JSON round trip gives a separate object, so the resets below leave saved unchanged.
        var effective = JsonSerializer.Deserialize<RampSettings>(JsonSerializer.Serialize(saved))!;
        // Resets the restricted properties to a fresh instance's defaults. The assignments after
        // it then force values that do not rely on those defaults.
        PreserveRestricted(new RampSettings(), effective);
        effective.GameplayMode = "onfoot";
        effective.CourseMode = "ramp";
        effective.PhaseModeEnabled = false;
        effective.DynamicWaveEnabled = false;
        effective.VehicleTrackWaveAmplitudeMeters = 0f;
        effective.VehicleTrackGapCount = 0;
        effective.GodMode = false;
        effective.NoRagdoll = false;
        effective.PermanentSuperJump = false;
        effective.VehicleGodMode = false;
        return effective;
    }
}
