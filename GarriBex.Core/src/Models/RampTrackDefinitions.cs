namespace GarriBex.Core.Models;

/// <summary>
/// A ramp or obstacle placed on the vehicle track. Normalize keeps the ranges the mod's
/// NormalizeVehicleTrackSlot applies to the same JSON.
/// </summary>
public sealed class VehicleTrackFeatureSlot
{
    public int Slot { get; set; } = 1;
    public string Kind { get; set; } = "ramp";
    public string Model { get; set; } = "prop_mp_ramp_02";
    public float ProgressPercent { get; set; } = 22f;
    public float LateralPercent { get; set; }
    public float HeightMeters { get; set; } = 0.12f;
    public float PitchDegrees { get; set; } = 10f;
    public bool Enabled { get; set; } = true;

    public void Normalize()
    {
        Slot = Math.Clamp(Slot, 1, 12);
        Kind = (Kind ?? "ramp").Trim().ToLowerInvariant();
        if (Kind is not ("ramp" or "obstacle" or GameModeIds.None)) Kind = "ramp";
        // Model names are 1-80 letters, digits and underscores, as the mod accepts them.
        var model = (Model ?? "").Trim();
        Model = model.Length is > 0 and <= 80 && model.All(c => char.IsLetterOrDigit(c) || c == '_')
            ? model
            : Kind == "obstacle" ? "prop_barrier_work06a" : "prop_mp_ramp_02";
        ProgressPercent = Math.Clamp(ProgressPercent, 5f, 95f);
        LateralPercent = Math.Clamp(LateralPercent, -90f, 90f);
        HeightMeters = Math.Clamp(HeightMeters, -0.5f, 4f);
        PitchDegrees = Math.Clamp(PitchDegrees, -45f, 45f);
        // A slot of kind "none" stays in the list but never spawns.
        if (Kind == GameModeIds.None) Enabled = false;
    }
}

/// <summary>A stretch of a track phase; ranges follow the mod's track-section reader.</summary>
public sealed class TrackSectionDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Trecho";
    public float StartPercent { get; set; }
    public float EndPercent { get; set; } = 100f;
    /// <summary>full, left, right, center or gap.</summary>
    public string SurfaceMode { get; set; } = "full";
    public float WaveAmplitudeMeters { get; set; }
    public bool Enabled { get; set; } = true;

    public void Normalize()
    {
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id;
        Name = string.IsNullOrWhiteSpace(Name) ? "Trecho" : Name.Trim();
        StartPercent = Math.Clamp(StartPercent, 0f, 99f);
        EndPercent = Math.Clamp(EndPercent, 1f, 100f);
        SurfaceMode = (SurfaceMode ?? "full").Trim().ToLowerInvariant();
        if (SurfaceMode is not ("left" or "right" or "center" or "gap")) SurfaceMode = "full";
        WaveAmplitudeMeters = Math.Clamp(WaveAmplitudeMeters, 0f, 8f);
    }
}

/// <summary>An obstacle on the ramp; ranges follow the mod's NormalizeObstacle.</summary>
public sealed class RampObstacleDefinition
{
    public string Id { get; set; } = "obstacle" + Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Obstáculo";
    public string Model { get; set; } = "prop_mp_ramp_02";
    /// <summary>container, ramp or prop.</summary>
    public string Kind { get; set; } = "ramp";
    public float ProgressPercent { get; set; } = 35f;
    public float LateralPercent { get; set; }
    public float HeightMeters { get; set; } = 0.18f;
    public float PitchDegrees { get; set; } = 18f;
    public float YawDegrees { get; set; }
    public float RollDegrees { get; set; }
    public bool Moving { get; set; }
    public float MoveDistanceMeters { get; set; } = 1.2f;
    public int MovePeriodMs { get; set; } = 3000;
    /// <summary>up, down, left, right, forward or backward.</summary>
    public string MoveAxis { get; set; } = "up";
    public bool Enabled { get; set; } = true;

    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = "obstacle" + Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(Name)) Name = "Obstáculo";
        if (string.IsNullOrWhiteSpace(Model)) Model = "prop_mp_ramp_02";
        Kind = (Kind ?? "prop").Trim().ToLowerInvariant();
        if (Kind is not ("container" or "ramp" or "prop")) Kind = "prop";
        ProgressPercent = Math.Clamp(ProgressPercent, 1f, 99f);
        LateralPercent = Math.Clamp(LateralPercent, -100f, 100f);
        HeightMeters = Math.Clamp(HeightMeters, -2f, 8f);
        PitchDegrees = Math.Clamp(PitchDegrees, -180f, 180f);
        YawDegrees = Math.Clamp(YawDegrees, -180f, 180f);
        RollDegrees = Math.Clamp(RollDegrees, -180f, 180f);
        MoveDistanceMeters = Math.Clamp(MoveDistanceMeters, 0.1f, 20f);
        MovePeriodMs = Math.Clamp(MovePeriodMs, 500, 15000);
        MoveAxis = (MoveAxis ?? "up").Trim().ToLowerInvariant() switch
        {
            "vertical" => "up",
            "lateral" => "right",
            "longitudinal" => "forward",
            var axis and ("up" or "down" or "left" or "right" or "forward" or "backward") => axis,
            _ => "up"
        };
    }
}

/// <summary>A named copy of the ramp settings that the streamer can apply again later.</summary>
public sealed class RampProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public RampSettings Settings { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
