using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;

// Nested record types and fixed lists of the mod, written from how the other files use them.
public partial class GarriBex : Script {
 // Cycle lists for the menu: obstacle models ("container" stands for containerModel), animation presets
 // (names handled by the scenario switch) and the keys an animation shortcut can take (F5, F11 and NumPad0 stay free).
 static readonly string[] ObstacleModels = { "prop_mp_ramp_01", "prop_mp_ramp_02", "prop_mp_ramp_03", "container", "prop_barrier_work05", "prop_barrier_work06a", "prop_mp_barrier_02b", "prop_roadcone02a" };
 static readonly string[] AnimationPresets = { "CELEBRATE", "TAUNT", "SAD", "DANCE", "PARTY", "FLEX", "CLAP", "SALUTE", "PUSHUPS", "SITUPS", "YOGA", "JOG", "BINOCULARS", "CAMERA", "MUSIC", "CHEER", "GUARD", "LEAN", "TOURIST", "DRINK" };
 static readonly Keys[] AnimationKeys = { Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F10, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9 };

 // A ped of an automatic mode (orbit fighter, syndicate member or police) and the viewer that owns it.
 class ModePed {
  public Ped Ped; public string User; public string Nickname; public bool Police; public int Team; public int Blip; public int DeadAt;
  public int AssignedVehicle; public int BoardingStartedAt; public int BoardingAttempts; public int LastTaskAt; public int LastProgressAt; public Vector3 LastPosition;
  public ModePed(Ped ped,string user,string nickname,string model,bool police,int team){ Ped=ped; User=user; Nickname=nickname; Police=police; Team=team; }
 }
 class ModeVehicle {
  public Vehicle Vehicle; public string Model; public bool Police; public string User; public string Nickname; public int Team; public bool Ambient; public bool Abandoned;
  public int LastTaskAt; public int LastProgressAt; public Vector3 LastPosition; public int RecoveryAttempts;
  public ModeVehicle(Vehicle vehicle,string model,bool police,string user,string nickname,int team){ Vehicle=vehicle; Model=model; Police=police; User=user; Nickname=nickname; Team=team; }
 }
 class ModeSpawnRequest {
  public string Kind; public Dictionary<string,object> Params; public string User; public string Nickname; public int DueAt; public int Attempts;
  public ModeSpawnRequest(string kind,Dictionary<string,object> p,string user,string nickname,int dueAt){ Kind=kind; Params=p; User=user; Nickname=nickname; DueAt=dueAt; }
 }
 class PendingSpawn {
  public string Kind; public Dictionary<string,object> Params; public int Index; public int DueAt; public int Attempts;
  public PendingSpawn(string kind,Dictionary<string,object> p,int index,int dueAt){ Kind=kind; Params=p; Index=index; DueAt=dueAt; }
 }
 // An entity spawned for the live, with its lifetime (long.MaxValue = never expires), label colour and presentation.
 class TrackedEntity {
  public Entity Entity; public string Kind; public long ExpireAt; public string Label; public string EventType; public int LabelR; public int LabelG; public int LabelB;
  public bool Static; public bool PuffOnDelete; public string PuffStyle; public float PuffScale; public bool GhostActive; public int GhostUntil;
  public TrackedEntity(Entity entity,string kind,long expireAt,string label,string eventType){ Entity=entity; Kind=kind; ExpireAt=expireAt; Label=label; EventType=eventType; }
 }
 // Restore runs when the effect ends or is evicted; Tick, when given, runs every frame until then.
 class TimedEffect {
  public int ExpireAt; public Action Restore; public Action Tick;
  public TimedEffect(int expireAt,Action restore,Action tick=null){ ExpireAt=expireAt; Restore=restore; Tick=tick; }
 }
 class DirectedShot {
  public string Action; public Dictionary<string,object> Params; public int DueAt; public int ExpiresAt; public Prop Prop; public Entity Target; public Vector3 TargetPoint; public Vector3 Direction;
  public float Speed; public float Radius; public float Strength; public float Power; public bool Homing;
 }
 class PendingPuff { public Vector3 Position; public string Style; public float Scale; public int Until; }
 class RampRunnerBrain {
  public Ped Ped; public float Speed; public float AvoidanceRadius; public float Lane; public Vector3 LastPosition; public int StuckTicks;
  public RampRunnerBrain(Ped ped,float speed,float avoidanceRadius){ Ped=ped; Speed=speed; AvoidanceRadius=avoidanceRadius; LastPosition=ped.Position; }
 }
 class RampObstacle {
  public string Id; public string Name; public string Model; public string Kind; public float Progress; public float Lateral; public float Height; public float Pitch; public float Yaw; public float Roll;
  public bool Moving; public float MoveDistance; public int MovePeriod; public string MoveAxis; public bool Enabled;
 }
 class MovingRampObstacle {
  public Prop Prop; public Vector3 Base; public Vector3 Axis; public float Distance; public int Period;
  public MovingRampObstacle(Prop prop,Vector3 basePosition,Vector3 axis,float distance,int period){ Prop=prop; Base=basePosition; Axis=axis; Distance=distance; Period=period; }
 }
 // A ramp prop lifted by a wave or a section toggle, with its rest position and distance along the ramp.
 class RampSectionNode {
  public Prop Prop; public Vector3 Base; public float Along;
  public RampSectionNode(Prop prop,Vector3 basePosition,float along,float across){ Prop=prop; Base=basePosition; Along=along; }
 }
 class VehicleTrackSlot { public int Slot; public string Kind; public string Model; public float Progress; public float Lateral; public float Height; public float Pitch; public bool Enabled; }
 class TrackPhaseRuntime {
  public int Index; public string Name; public float Length; public string Profile; public bool Enabled; public float Start; public float End;
  public readonly List<TrackSectionRuntime> Sections=new List<TrackSectionRuntime>();
 }
 class TrackSectionRuntime { public string Name; public float LocalStart; public float LocalEnd; public string Mode; public float Wave; public bool Enabled; public float Start; public float End; public int Phase; }
 class ScreenDisplayConfig {
  public string Id; public string Name; public bool Enabled; public float X; public float Y; public float Scale; public int DurationMs;
  public ScreenDisplayConfig(string id,string name,bool enabled,float x,float y,float scale,int durationMs){ Id=id; Name=name; Enabled=enabled; X=x; Y=y; Scale=scale; DurationMs=durationMs; }
 }
 class ScreenFeedEntry {
  public string Text; public int ExpireAt; public int R; public int G; public int B;
  public ScreenFeedEntry(string text,int expireAt,int r,int g,int b){ Text=text; ExpireAt=expireAt; R=r; G=g; B=b; }
 }
 class LiveRank { public string Username; public string Nickname; public long Amount; }
 class ViewerLabelStyle { public bool Enabled; public bool ShowCard; public float Scale; public float CardWidthScale; public float CardHeightScale; public int TextAlpha; public int BackgroundAlpha; public int Font; public string TextEffect; }
 class AnimationShortcut {
  public string Name; public string Preset; public Keys Key; public bool Enabled;
  public AnimationShortcut(string name,string preset,Keys key,bool enabled){ Name=name; Preset=preset; Key=key; Enabled=enabled; }
 }
 class CustomSkinRuntime {
  public string Name; public string Model;
  public CustomSkinRuntime(string name,string model){ Name=name; Model=model; }
 }
 class SaveRequest {
  public string[] Lines; public string Reason; public int Generation; public string Path; public string BackupPath;
  public SaveRequest(string[] lines,string reason,int generation,string path,string backupPath){ Lines=lines; Reason=reason; Generation=generation; Path=path; BackupPath=backupPath; }
 }
 // Hands the latest license lease from the IPC thread to the game thread. Publish stamps the lease end
 // ("_leaseExpiresUtc", UTC ticks from the receive time plus leaseSeconds clamped to 5-1200 s) on a copy;
 // a newer lease replaces one not yet taken, and Consume takes it once (null when there is none).
 class StudioLeaseMailbox {
  readonly object gate=new object(); Dictionary<string,object> pending;
  public void Publish(Dictionary<string,object> lease,DateTime receivedUtc,int seconds){
   Dictionary<string,object> copy=lease==null?new Dictionary<string,object>():new Dictionary<string,object>(lease);
   copy["_leaseExpiresUtc"]=receivedUtc.AddSeconds(Math.Max(5,Math.Min(1200,seconds))).Ticks;
   lock(gate) pending=copy;
  }
  public Dictionary<string,object> Consume(){ lock(gate){ Dictionary<string,object> lease=pending; pending=null; return lease; } }
 }
}
