/*
 * Holds the tunable settings of a battle session together with small immutable records for arena
 * geometry. Settings start at their initializer values and can be overwritten freely through their
 * setters. They are brought into range only when Normalize is called, so callers should normalize
 * after loading or editing options and before reading them. Normalize maps unknown strings back to
 * defaults, clamps integers, and sends doubles through F, which also replaces non-finite input.
 */
using System;
using System.Linq;

namespace GarriBex.Core.Battle;
/// <summary>
/// Mutable bag of options whose setters do no checking, so an out-of-range value stays as set until
/// Normalize runs.
/// </summary>
public sealed class BattleOptions
{
 public string Mode { get; set; } = "TEAM_DEATHMATCH"; public string Arena { get; set; } = "dock"; public int MaxPlayers { get; set; } = 40;
 public double RoundSeconds { get; set; } = 300; public int KillLimit { get; set; } = 30; public double CountdownSeconds { get; set; } = 10; public double RespawnSeconds { get; set; } = 10;
 public double SpawnProtection { get; set; } = 2; public double ScoreboardSeconds { get; set; } = 8; public double VotingSeconds { get; set; } = 15; public double ArenaScale { get; set; } = 1.35; public double PodiumSeconds { get; set; } = 8;
 public double SupporterSeconds { get; set; } = 6; public bool ShowSupporterRankings { get; set; } = true; public bool PodiumDance { get; set; } = true; public double DanceSpeed { get; set; } = 1;
 /// <summary>
 /// CameraAutoRotate is the only option without an initializer, so it starts false; Normalize
 /// leaves every bool option untouched.
 /// </summary>
 public bool CameraAutoRotate { get; set; } public double CameraRotationSpeed { get; set; } = 3; public bool CameraTrackAction { get; set; } = true; public bool AutoSupply { get; set; } = true; public double SupplyInterval { get; set; } = 25; public double ResourceSearchRadius { get; set; } = 40; public double AiCaution { get; set; } = 0.65;
 public double WeaponVolume { get; set; } = 0.7; public double SoundReverb { get; set; } = 0.2; public double EnergyPerLike { get; set; } = 0.6; public double EnergyCap { get; set; } = 120;
 public double EnergyPerMeter { get; set; } = 1; public double InitialEnergy { get; set; } = 0; public double GiftEnergy { get; set; } = 35; public double MoveSpeed { get; set; } = 3.8;
 public double PresenceTimeout { get; set; } = 300; public double IdleDespawnSeconds { get; set; } = 15; public double AimDifficulty { get; set; } = 0.65; public double LeaveGrace { get; set; } = 15; public bool AutoJoin { get; set; } = true; public bool AllowMidRoundJoin { get; set; } = true;
 public double MaxHealthCap { get; set; } = 200; public double MaxArmor { get; set; } = 100; public double DetectionRadius { get; set; } = 28; public double ItemRespawnSeconds { get; set; } = 20;
 public int KillPoints { get; set; } = 1; public int CapturePoints { get; set; } = 10; public int RecoverPoints { get; set; } = 3; public int FlagPickupPoints { get; set; } = 1; public double FlagSpeedPenalty { get; set; } = .1;
 public int SafeTop { get; set; } = 80; public int SafeBottom { get; set; } = 140; public int SafeSides { get; set; } = 32;
 public bool ShowMinimap { get; set; } = true; public bool ShowKillFeed { get; set; } = true; public bool ShowDamage { get; set; } = true; public bool ShowEnergy { get; set; } = true; public double HudBarScale { get; set; } = 1; public double DamageTextScale { get; set; } = 1; public bool AnimateEnergy { get; set; } = true;
 public double CameraPitch { get; set; } = 58; public double CameraOrbit { get; set; } = -8; public string CameraMode { get; set; } = "director"; public double CameraDistance { get; set; } = 9; public double CameraHeight { get; set; } = 6; public double CameraSmoothing { get; set; } = 2.6; public double CameraHoldSeconds { get; set; } = 4;
 public bool CameraFollowSpawns { get; set; } = true; public bool CameraFollowCombat { get; set; } = true; public bool CameraFollowTowers { get; set; } = true; public bool CameraFollowWinners { get; set; } = true;
 public double CharacterScale { get; set; } = 1.45; public string RenderQuality { get; set; } = "balanced"; public bool UseAnimatedCharacters { get; set; } = true; public bool ShowLikeEffects { get; set; } = true; public bool ShowDeathEffects { get; set; } = true; public double EffectsIntensity { get; set; } = 1;
 public double CameraZoom { get; set; } = 1.18; public string Lighting { get; set; } = "day"; public string CharacterStyle { get; set; } = "tactical";
 public bool ShowBlood { get; set; } = true; public double BloodIntensity { get; set; } = .65; public double AnimationIntensity { get; set; } = 1;
 public bool ShowWeaponIcons { get; set; } = true; public bool ShowAvatars { get; set; } = true;
 public double FullEnergySpeed { get; set; } = 1.25; public double TurretRange { get; set; } = 100; public double TurretDamage { get; set; } = 18; public double TurretInterval { get; set; } = .16;
 /// <summary>
 /// Rewrites each option in place into its allowed range. Fallback values returned by F are not
 /// clamped, so a second call can still change a value, such as GiftEnergy below.
 /// </summary>
 public void Normalize()
 {
  // Any mode outside the three listed names, including null or a different casing, falls back to
  // TEAM_DEATHMATCH, because Contains on this array compares strings ordinally and
  // case-sensitively.
  Mode=new[]{"DEATHMATCH","TEAM_DEATHMATCH","TEAM_FLAG_BATTLE"}.Contains(Mode)?Mode:"TEAM_DEATHMATCH";
  // The arena must be one of the ids listed by ArenaDefinition.Ids; otherwise it is replaced with
  // "dock".
  Arena=ArenaDefinition.Ids.Contains(Arena)?Arena:"dock";
  // Integer options are plain clamps with no default fallback, e.g. MaxPlayers 1 becomes 2 and 120
  // becomes 80.
  MaxPlayers=Math.Clamp(MaxPlayers,2,80);KillLimit=Math.Clamp(KillLimit,1,500);
  // EnergyCap is clamped before InitialEnergy and GiftEnergy because it is their upper bound; with
  // EnergyCap 50 and GiftEnergy 80, the gift becomes 50. Moving those two ahead of the cap would
  // bound them by the unclamped value. CameraRotationSpeed may be negative, from -12 to 12. The
  // string options CameraMode, RenderQuality, Lighting and CharacterStyle each fall back to their
  // initializer value when they are not in their accepted set.
  RoundSeconds=F(RoundSeconds,300,30,3600);CountdownSeconds=F(CountdownSeconds,10,1,30);RespawnSeconds=F(RespawnSeconds,10,1,60);SpawnProtection=F(SpawnProtection,2,0,10);ScoreboardSeconds=F(ScoreboardSeconds,8,2,30);VotingSeconds=F(VotingSeconds,15,3,60);ArenaScale=F(ArenaScale,1.35,1,1.75);PodiumSeconds=F(PodiumSeconds,8,3,20);SupporterSeconds=F(SupporterSeconds,6,3,15);DanceSpeed=F(DanceSpeed,1,.5,1.8);CameraRotationSpeed=F(CameraRotationSpeed,3,-12,12);SupplyInterval=F(SupplyInterval,25,5,120);ResourceSearchRadius=F(ResourceSearchRadius,40,10,100);AiCaution=F(AiCaution,.65,0,1);WeaponVolume=F(WeaponVolume,.7,0,1);SoundReverb=F(SoundReverb,.2,0,.6);EnergyPerLike=F(EnergyPerLike,.6,.01,10);EnergyCap=F(EnergyCap,120,10,1000);EnergyPerMeter=F(EnergyPerMeter,1,.1,10);InitialEnergy=F(InitialEnergy,0,0,EnergyCap);GiftEnergy=F(GiftEnergy,35,0,EnergyCap);MoveSpeed=F(MoveSpeed,3.8,1,8);PresenceTimeout=F(PresenceTimeout,300,30,3600);LeaveGrace=F(LeaveGrace,15,1,120);IdleDespawnSeconds=F(IdleDespawnSeconds,15,5,60);AimDifficulty=F(AimDifficulty,.65,0,1);HudBarScale=F(HudBarScale,1,.8,1.6);DamageTextScale=F(DamageTextScale,1,.8,1.6);MaxHealthCap=F(MaxHealthCap,200,100,1000);MaxArmor=F(MaxArmor,100,0,500);DetectionRadius=F(DetectionRadius,28,5,80);ItemRespawnSeconds=F(ItemRespawnSeconds,20,3,120);KillPoints=Math.Clamp(KillPoints,0,10);CapturePoints=Math.Clamp(CapturePoints,1,100);RecoverPoints=Math.Clamp(RecoverPoints,0,30);FlagPickupPoints=Math.Clamp(FlagPickupPoints,0,10);FlagSpeedPenalty=F(FlagSpeedPenalty,.1,0,.8);SafeTop=Math.Clamp(SafeTop,20,240);SafeBottom=Math.Clamp(SafeBottom,20,300);SafeSides=Math.Clamp(SafeSides,12,100);CameraPitch=F(CameraPitch,58,35,80);CameraOrbit=F(CameraOrbit,-8,-180,180);CameraMode=CameraMode is "overview" or "director"?CameraMode:"director";CameraDistance=F(CameraDistance,9,5,18);CameraHeight=F(CameraHeight,6,3,14);CameraSmoothing=F(CameraSmoothing,2.6,.5,6);CameraHoldSeconds=F(CameraHoldSeconds,4,2,10);CharacterScale=F(CharacterScale,1.45,.85,1.7);EffectsIntensity=F(EffectsIntensity,1,0,2);RenderQuality=RenderQuality is "low" or "balanced" or "high"?RenderQuality:"balanced";CameraZoom=F(CameraZoom,1.18,.8,2.2);BloodIntensity=F(BloodIntensity,.65,0,1.5);AnimationIntensity=F(AnimationIntensity,1,.3,1.5);Lighting=Lighting is "day" or "dusk" or "night"?Lighting:"day";CharacterStyle=CharacterStyle is "tactical" or "heavy" or "scout"?CharacterStyle:"tactical";FullEnergySpeed=F(FullEnergySpeed,1.25,1,1.6);TurretRange=F(TurretRange,100,30,150);TurretDamage=F(TurretDamage,18,1,80);TurretInterval=F(TurretInterval,.16,.08,1);
 }
 /// <summary>
 /// Returns d when v is NaN or infinite, and otherwise v clamped to [min, max]; F(NaN,300,30,3600)
 /// gives 300 and F(5000,300,30,3600) gives 3600. The fallback d is returned as is, so a non-finite
 /// GiftEnergy becomes 35 even when EnergyCap is below 35.
 /// </summary>
 static double F(double v,double d,double min,double max)=>double.IsFinite(v)?Math.Clamp(v,min,max):d;
}
/// <summary>
/// Immutable 2D position; Distance is the straight-line Euclidean distance, e.g. (0,0) to (3,4)
/// gives 5.
/// </summary>
public readonly record struct BattlePoint(double X,double Y){public double Distance(BattlePoint b)=>Math.Sqrt((X-b.X)*(X-b.X)+(Y-b.Y)*(Y-b.Y));}
/// <summary>
/// Obstacle given by X, Y, W and H with no checks on their values; Kind defaults to "wall" when
/// omitted, and as a record two obstacles with equal fields compare equal.
/// </summary>
public sealed record BattleObstacle(double X,double Y,double W,double H,string Kind="wall");
/// <summary>
/// Tower identified by Id with two positions, Entry and Top; as a record, two towers with the same
/// values compare equal.
/// </summary>
public sealed record BattleTower(string Id,BattlePoint Entry,BattlePoint Top);
/// <summary>
/// Turret with an Id and a single Position; the record carries no range, damage or interval, which
/// exist only as TurretRange, TurretDamage and TurretInterval on BattleOptions.
/// </summary>
public sealed record BattleTurret(string Id,BattlePoint Position);
