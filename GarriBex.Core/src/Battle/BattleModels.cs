/*
 * Holds the mutable state of a battle: commands with default values, players, pickups and flags.
 * Other code reads and writes the plain properties directly. Members marked JsonIgnore are left
 * out when System.Text.Json serializes these objects, so timers, routing and bookkeeping stay out
 * of the serialized shape. Positions are stored as X and Y and exposed as a BattlePoint built on
 * each read.
 */
using System.Text.Json.Serialization;

namespace GarriBex.Core.Battle;

/// <summary>
/// Every parameter after Action has a default, so a command built with only an action carries a
/// value of 25, a duration of 10, an empty item, team -1, no cooldown and a quantity of 1.
/// </summary>
public sealed record BattleCommand(string Action, double Value = 25, double Duration = 10, string Item = "", int Team = -1, double Cooldown = 0, int Quantity = 1);

/// <summary>
/// A fresh player starts at 100 of 100 health with a pistol, 12 rounds loaded and 36 in reserve.
/// That matches the pistol's 12-round magazine in BattleWeapons plus three spare magazines.
/// </summary>
public sealed class BattlePlayer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Viewer";
    public string Avatar { get; set; } = "";
    public string Color { get; set; } = "#38bdf8";
    public bool IsInLive { get; set; } = true;
    public bool IsAlive { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public int Team { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Angle { get; set; }
    public double MoveAngle { get; set; }
    public double AimPitch { get; set; }
    [JsonIgnore]
    public double AimStarted { get; set; }
    [JsonIgnore]
    public double StuckSeconds { get; set; }
    public double ChargedUntil { get; set; }
    public bool TurretMounted { get; set; }
    public double TurretUntil { get; set; }
    [JsonIgnore]
    public double TurretDuration { get; set; }
    [JsonIgnore]
    public double TurretTravelUntil { get; set; }
    public double Elevation { get; set; }
    public double Health { get; set; } = 100;
    public double MaxHealth { get; set; } = 100;
    public double InteractionEnergy { get; set; }
    public double Armor { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Assists { get; set; }
    public int ObjectivePoints { get; set; }
    public int Score { get; set; }
    public bool CrownOwner { get; set; }
    public bool Detected { get; set; }
    /// <summary>
    /// These timestamps start at -100 instead of 0, placing them well before a clock reading of 0.
    /// </summary>
    public double LastLikeAt { get; set; } = -100;
    public double DiedAt { get; set; } = -100;
    public double RespawnAt { get; set; }
    public double SpawnedAt { get; set; } = -100;
    public double ProtectedUntil { get; set; }
    public double ShieldUntil { get; set; }
    public double BoostUntil { get; set; }
    public double UpgradeUntil { get; set; }
    public double RadarUntil { get; set; }
    public string Weapon { get; set; } = "pistol";
    public int Ammo { get; set; } = 12;
    public int ReserveAmmo { get; set; } = 36;
    public double ReloadUntil { get; set; }
    public double RegenUntil { get; set; }
    public double MagnetUntil { get; set; }
    [JsonIgnore]
    public double RegenRate { get; set; }
    [JsonIgnore]
    public int ResourceId { get; set; }
    [JsonIgnore]
    public double ResourceUntil { get; set; }
    public double SniperUntil { get; set; }
    public double LastSeen { get; set; }
    public double TiredNoticeUntil { get; set; }
    [JsonIgnore]
    public BattlePoint Position => new(X, Y);
    [JsonIgnore]
    public bool Simulated { get; set; }
    [JsonIgnore]
    public double LeaveAt { get; set; }
    [JsonIgnore]
    public double NextThink { get; set; }
    [JsonIgnore]
    public double NextFire { get; set; }
    [JsonIgnore]
    public double NextHint { get; set; }
    [JsonIgnore]
    public double Velocity { get; set; }
    [JsonIgnore]
    public BattlePoint Goal { get; set; }
    [JsonIgnore]
    public int RouteIndex { get; set; }
    [JsonIgnore]
    public double NextPath { get; set; }
    public double LastShotAt { get; set; } = -100;
    public double LastHitAt { get; set; } = -100;
    public double LastPickupAt { get; set; } = -100;
    [JsonIgnore]
    public int PreviousAmmo { get; set; }
    [JsonIgnore]
    public int PreviousReserve { get; set; }
    [JsonIgnore]
    public double ForcedUntil { get; set; }
    public string State { get; set; } = "IDLE";
    public string AimTargetId { get; set; } = "";
    [JsonIgnore]
    public double EmptyEnergySince { get; set; } = -1;
    public string Turret { get; set; } = "";
    [JsonIgnore]
    public double MagnetRadius { get; set; } = 3;
    /// <summary>
    /// Defaults to -1 rather than 0, so it does not equal the default Team value of 0.
    /// </summary>
    public int CarryFlag { get; set; } = -1;
    public string Presence { get; set; } = "observed";
    [JsonIgnore]
    public double Boost { get; set; } = 1.3;
    [JsonIgnore]
    public double Upgrade { get; set; } = 1.3;
    [JsonIgnore]
    public string TargetId { get; set; } = "";
    [JsonIgnore]
    public List<BattlePoint> Route { get; set; } = new();
    [JsonIgnore]
    public string Tower { get; set; } = "";
    [JsonIgnore]
    public string TowerPhase { get; set; } = "";
    [JsonIgnore]
    public string PreviousWeapon { get; set; } = "pistol";
    [JsonIgnore]
    public double TowerDuration { get; set; } = 20;
    [JsonIgnore]
    public Queue<BattleCommand> Objectives { get; } = new();
    [JsonIgnore]
    public Dictionary<string, double> Damagers { get; } = new();
}

/// <summary>
/// A pickup on the map, by default an ammo pickup whose Weapon is assault, with Position derived
/// from X and Y in the same way as the player's.
/// </summary>
public sealed class BattlePickup
{
    public int Id { get; set; }
    [JsonIgnore]
    public BattlePoint Position => new(X, Y);
    public string Kind { get; set; } = "ammo";
    public string Weapon { get; set; } = "assault";
    public double X { get; set; }
    public double Y { get; set; }
    public double ReadyAt { get; set; }
    public bool Temporary { get; set; }
    public double ExpiresAt { get; set; }
}

/// <summary>
/// A team's flag, which starts with AtBase true and an empty Carrier string.
/// </summary>
public sealed class BattleFlag
{
    public int Team { get; set; }
    public string Carrier { get; set; } = "";
    [JsonIgnore]
    public BattlePoint Position => new(X, Y);
    public double X { get; set; }
    public double Y { get; set; }
    public bool AtBase { get; set; } = true;
    public double ReturnAt { get; set; }
}
