/*
 * Fires scripted projectile props at the player, queues short particle puffs, keeps distant
 * spawned entities' physics awake and routes licence messages into a mailbox.
 * QueueDirectedProjectiles adds staggered entries to directedShots; UpdateDirectedProjectiles
 * creates each prop when it is due, steers it, raycasts its next step and explodes it on contact
 * or when it comes near its aim point. Spawn helpers set entity physics and record despawn-puff
 * settings on the matching tracked entry, while pendingPuffs is drained a few entries per call.
 * ReceiveStudioControl only publishes entitlements; DrainStudioControl consumes and applies them
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
public partial class GarriBex : Script {
 /// <summary>
 /// lastDirectedTick supplies the frame delta for projectile motion; wakeCursor is the round-robin
 /// position in tracked for physics wake-ups.
 /// </summary>
 int lastDirectedTick; int lastWakeAt; int wakeCursor;
 const string MOD_VERSION="5.4.9-R8.17.0-KOTH"; const string PROTOCOL_VERSION="8"; const int LiveMessageQueueLimit=256; const int TimedEffectSafetyLimit=512;
 Thread ipcThread; TcpClient bridgeClient; NetworkStream bridgeStream; StreamReader reader; StreamWriter writer; volatile bool stopping; volatile bool connected;
 bool rampBuilding; bool startAfterBuild; bool liveRampUpdate; Entity liveTuneAnchor; int buildIndex; float progress; int lastCheckpoint; int lastStatusAt; int lastOnlineWarningAt; int lastOnlineCheckAt; int lastModErrorAt; int lastParachuteAt; int lastPersistentGameplayAt; int temporaryRunUntil; bool onlineBlocked;
 bool menuOpen; bool menuInCategory; int menuCategoryIndex; int menuIndex; bool menuDirty; bool rampModeEnabled; bool hasPreKothReturn; Vector3 preKothReturnPosition; float preKothReturnHeading; int startupOverlayUntil; int rampPresetIndex; int obstaclePresetIndex; int selectedObstacleIndex; int menuWeatherIndex;
 long liveLikes; int liveViewers; int selectedCustomSkinIndex; int customSkinRestoreHash; bool customSkinRestoreCaptured; bool podiumFxAssetRequested; bool celebrationFxAssetRequested; bool moneyRainStarted; int finishHoldStartedAt; int victoryOverlayUntil; int victoryFxUntil; int lastVictoryFxAt; const int FinishHoldDurationMs=5000;
 int selectedDisplayIndex; int selectedAnimationShortcutIndex; int selectedGameMapPresetSlot; Keys activeAnimationKey; bool waitingAnimationKeyCapture; bool waitingCancelKeyCapture; SaveRequest pendingRuntimeSave; Thread saveThread; bool firstRunDefaultApplied; int saveGeneration; int lastSaveCompletedGeneration;
 int lastEntityCleanupAt; int lastHealthWatchdogAt; int lastKothLoadoutCheckAt; int lastRampRunnerUpdateAt; int lastSpawnGuardNoticeAt; long droppedSpawnRequests; long emergencyEntityPrunes; long healthWatchdogRecoveries; int lastInteractionNotificationAt; bool menuRenderFallbackNotified; int modernToastUntil;
 int maxVehicles; int maxAnimals; int maxProps; bool phaseModeEnabled; bool dynamicWaveEnabled; int activePhaseIndex; int lastDynamicWaveAt; int selectedVehicleTrackSlotIndex; Vehicle kothPlayerVehicle; int kothPlayerRestoreModelHash; bool kothPlayerRestoreModelCaptured;
 float rampHeading; float containerYawOffsetDegrees; float laneOverlapMeters; float seamGapMeters; bool measuredLongAxisIsX; int centerProtectionEvery; float sideWallInset; bool attackRampsEnabled; float spawnYawDegrees; float spawnPitchDegrees; bool permanentSuperJump; bool vehicleGodMode;
 int viewerLabelFont; int giftViewerLabelFont; bool likeViewerLabelShowCard; int likeViewerLabelFont; int viewerLabelProfileIndex; int wins; int losses; bool secondaryModelMismatchWarned; Vector3 playerStart; Vector3 finishPoint;
 int waveStartedAt; int waveUntil; int waveLastTick; float waveCenter; float waveAmplitude; float waveSpeed; float waveFrequency; bool wavePersistent; bool waveFromPreset;
 const string MODE_NONE="none"; const string MODE_KOTH="koth"; const string MODE_ORBIT="orbit"; const string MODE_SYNDICATE="syndicate";
 bool premiumModesEntitled; bool gameplayEntitled; bool premiumActionsEntitled; bool studioAuthorized; bool kothEntitled; long studioLeaseUntil; bool studioLeaseGraceNotified; const int STUDIO_LEASE_GRACE_SECONDS=120; bool premiumSkinsEntitled;
 float preAutoModeHeading; bool autoSpectatorCaptured; bool autoSpectatorHidden; int modeCameraHandle; float modeCameraAngle; int lastModeCameraTick; int lastOrbitBrainAt; int lastSyndicateBrainAt; int syndicateBoardingStartedAt; int syndicateWalkTaskAt;
 bool orbitHadMultipleOwners; int orbitVictoryCandidateAt; int orbitCelebrationUntil; bool orbitAudioPlayed; int orbitHudFont; int orbitPlaylistIndex; float orbitArenaCenterX; float orbitArenaCenterY; float orbitArenaCenterZ; int orbitSpawnSequence;
 int syndicateHudFont; bool syndicateHelicopterDispatched; int syndicateCameraFocusAt; int syndicateCameraCycle; bool syndicateAnchorsReady; int syndicateGang1RelationshipGroup; int syndicateGang2RelationshipGroup; int syndicatePoliceRelationshipGroup; int syndicatePlayerRelationshipGroup; bool syndicatePlayerRelationshipCaptured; int lastSyndicateBlipRefreshAt; int modeAudioCloseAt;
 [DllImport("winmm.dll",EntryPoint="mciSendString",CharSet=CharSet.Unicode)]
 static extern int mciSendString(string command,StringBuilder returnValue,int returnLength,IntPtr winHandle);
 /// <summary>
 /// Falls back to straight down for near-zero vectors, so callers never divide by zero or get NaN
 /// directions.
 /// </summary>
 Vector3 UnitVector(Vector3 value) { float length=value.Length(); return length>0.0001f?value/length:new Vector3(0f,0f,-1f); }
 /// <summary>
 /// Quantity is clamped to 1..24 and interval to 50..3000 ms, and the whole list stops at 48 shots.
 /// Each shot gets its own copy of the params plus shotIndex and shotCount for spreading. For
 /// example, quantity 3 at 180 ms is due at +0, +180 and +360 ms, and each expires 18 s after it is
 /// due.
 /// </summary>
 void QueueDirectedProjectiles(string action,Dictionary<string,object> p) { int q=Clamp(GetInt(p,"quantity",1),1,24); int interval=Clamp(GetInt(p,"projectileIntervalMs",180),50,3000); for(int i=0;i<q&&directedShots.Count<48;i++) directedShots.Add(new DirectedShot{Action=action,Params=new Dictionary<string,object>(p){["shotIndex"]=i,["shotCount"]=q},DueAt=Game.GameTime+i*interval,ExpiresAt=Game.GameTime+i*interval+18000}); }
 void UpdateDirectedProjectiles() {
  // The delta is clamped to 1..50 ms, so after a 200 ms stall a prop at speed 95 moves only 4.75
  // m. created counts props spawned in this call.
  int now=Game.GameTime; float dt=Math.Max(0.001f,Math.Min(0.05f,(now-lastDirectedTick)/1000f)); lastDirectedTick=now; int created=0;
  // Walks backwards so RemoveAt does not skip the next shot.
  for(int index=directedShots.Count-1;index>=0;index--) {
   // Expired shots are removed whether or not their prop was ever created.
   DirectedShot s=directedShots[index]; if(now>s.ExpiresAt){ if(Exists(s.Prop))DeleteEntity(s.Prop); directedShots.RemoveAt(index); continue; } if(now<s.DueAt)continue;
   try {
    if(s.Prop==null) {
     // At most two props are created per call; later due shots wait in the list for the next call.
     // The target is the ped when on foot or without a vehicle, otherwise the vehicle.
     if(created++>=2)continue; Ped ped=Game.Player.Character; if(!Exists(ped))continue; Vehicle vehicle=ped.CurrentVehicle; string targetMode=GetString(s.Params,"targetMode","auto"); s.Target=targetMode=="onfoot"||!Exists(vehicle)?(Entity)ped:vehicle;
     // In track mode the aim is a fixed point ahead on the track rather than the entity itself.
     Vector3 targetPoint=s.Target.Position+new Vector3(0,0,0.5f); if(targetMode=="track")targetPoint=PlayerRelativeSpawn("front",GetFloat(s.Params,"spawnDistanceMeters",10),1f,0);
     // Bombs default to dropping from above and other actions to the front; "random" picks one of
     // five bearings and "back" is treated as "behind".
     string direction=GetString(s.Params,"direction",s.Action=="projectile.bomb"?"above":"front"); if(direction=="random")direction=new[]{"front","behind","left","right","above"}[random.Next(5)]; if(direction=="back")direction="behind";
     // Bearings come from the surface vectors, not from the player's facing.
     Vector3 bearing=direction=="above"?new Vector3(0,0,1):direction=="left"?-SurfaceRightVector():direction=="right"?SurfaceRightVector():direction=="behind"?-SurfaceForwardVector():SurfaceForwardVector();
     // Spawn distance is kept within 12..150 m. Spread is centred on the volley: with 3 shots and
     // 1.3 m the offsets are -1.3, 0 and +1.3 m.
     float spawnDistance=Math.Max(12f,Math.Min(150f,GetFloat(s.Params,"spawnDistanceMeters",35))); float spread=ClampF(GetFloat(s.Params,"spreadMeters",1.3f),0,10)*(GetInt(s.Params,"shotIndex",0)-(GetInt(s.Params,"shotCount",1)-1)*0.5f);
     // An unusable model expires the shot at once. A model that is not loaded yet is retried on a
     // later call, and the model is released even if creation throws.
     Vector3 spawn=targetPoint+bearing*spawnDistance+SurfaceRightVector()*spread; Model model=new Model(s.Action=="projectile.bomb"?"prop_ld_bomb":"w_lr_rpg_rocket"); if(!model.IsValid||!model.IsInCdImage){s.ExpiresAt=now;continue;} model.Request(0); if(!model.IsLoaded)continue; try{s.Prop=World.CreateProp(model,spawn,false,false);}finally{model.MarkAsNoLongerNeeded();} if(!Exists(s.Prop)){s.ExpiresAt=now;continue;}
     // Collision is off and the prop is frozen, because it is moved by setting its position
     // directly. It starts heading straight at the target point.
     Function.Call(Hash.SET_ENTITY_COLLISION,s.Prop.Handle,false,false);Function.Call(Hash.FREEZE_ENTITY_POSITION,s.Prop.Handle,true);s.TargetPoint=targetPoint;s.Direction=UnitVector(targetPoint-spawn);
     // Homing is enabled by the flag, by the missile action or by any action containing "Homing",
     // but never in track mode.
     s.Speed=ClampF(GetFloat(s.Params,"speed",95),20,180);s.Radius=ClampF(GetFloat(s.Params,"radius",4),.5f,25);s.Strength=ClampF(GetFloat(s.Params,"homingStrength",4),.5f,12);s.Power=ClampF(GetFloat(s.Params,"power",80),1,250);s.Homing=targetMode!="track"&&(GetBool(s.Params,"homing",false)||s.Action=="projectile.missile"||s.Action.IndexOf("Homing",StringComparison.OrdinalIgnoreCase)>=0);
     QueuePuff(spawn,GetString(s.Params,"effectStyle","auto"),GetFloat(s.Params,"effectScale",1f),"sparks");
    }
    // Drops the shot if its prop disappeared after creation.
    if(!Exists(s.Prop)){directedShots.RemoveAt(index);continue;}
    // Homing leads the target by its velocity times min(0.45 s, travel time) and blends toward
    // that point with weight dt×strength, capped at 1; dt 0.02 with strength 4 turns 8% per step.
    Vector3 position=s.Prop.Position; Vector3 aim=s.TargetPoint; if(s.Homing&&Exists(s.Target)){aim=s.Target.Position+new Vector3(0,0,0.5f);Vector3 predicted=aim+s.Target.Velocity*Math.Min(0.45f,(aim-position).Length()/s.Speed);s.Direction=UnitVector(s.Direction*(1-Math.Min(1,dt*s.Strength))+UnitVector(predicted-position)*Math.Min(1,dt*s.Strength));}
    // Raycasts the step segment while ignoring the prop itself.
    Vector3 next=position+s.Direction*s.Speed*dt; RaycastResult hit=World.Raycast(position,next,(IntersectFlags)511,s.Prop);
    // Projects the aim point onto this step's segment and clamps the result to its ends. The shot
    // counts as arrived if that closest point is within min(radius, 3.2) m.
    Vector3 segment=next-position; float length=segment.Length(); float amount=length>0.0001f?Math.Max(0,Math.Min(1,Vector3.Dot(aim-position,segment)/(length*length))):0; bool reachedTarget=(position+segment*amount-aim).Length()<=Math.Min(s.Radius,3.2f);
    // Explosion scale is power/80 with a floor of 0.1, so the default power of 80 gives 1.0. The
    // blast happens at the hit point, or at the step end on a proximity trigger.
    if(hit.DidHit||reachedTarget){ Vector3 impact=hit.DidHit?hit.HitPosition:next; Function.Call(Hash.ADD_EXPLOSION,impact.X,impact.Y,impact.Z,s.Action=="projectile.bomb"?0:4,Math.Max(0.1f,s.Power/80f),true,false,.35f); DeleteEntity(s.Prop);directedShots.RemoveAt(index);continue;} 
    // Pitch is asin of the direction's Z and yaw is atan2(-X, Y), both in degrees, so the model
    // faces its travel direction.
    s.Prop.Position=next; s.Prop.Rotation=new Vector3((float)(Math.Asin(Math.Max(-1,Math.Min(1,s.Direction.Z)))*180/Math.PI),0,(float)(Math.Atan2(-s.Direction.X,s.Direction.Y)*180/Math.PI));
   } catch(Exception exception) { if(Exists(s.Prop))DeleteEntity(s.Prop);directedShots.RemoveAt(index); SendEvent("PROJECTILE_ERROR",SafeMessage(exception.Message)); }
  }
 }
 /// <summary>
 /// Deletes any live projectile props and empties the shot, puff and hidden-section queues.
 /// </summary>
 void ClearActionDirector() { foreach(DirectedShot shot in directedShots)if(Exists(shot.Prop))DeleteEntity(shot.Prop); directedShots.Clear(); pendingPuffs.Clear(); hiddenSectionExpiry.Clear(); }
 /// <summary>
 /// Returns a spawn point around the player; in ramp mode it uses the track axes and snaps onto the
 /// track surface.
 /// </summary>
 Vector3 PlayerRelativeSpawn(string anchor,float distance,float height,int index) {
  Ped ped=Game.Player.Character;Vector3 result=ped.Position;
  Vector3 forward=rampModeEnabled?SurfaceForwardVector():ped.ForwardVector;Vector3 right=rampModeEnabled?SurfaceRightVector():ped.RightVector;
  // The "player" anchor alternates sides and widens every pair: index 0 gives +2.4 m, 1 gives -2.4
  // m, 2 gives +3.3 m and 3 gives -3.3 m.
  if(anchor=="player")result+=right*((index%2==0?1:-1)*(2.4f+(index/2)*.9f));
  else if(anchor=="left")result-=right*distance;else if(anchor=="right")result+=right*distance;else if(anchor=="behind")result-=forward*distance;else if(anchor=="above")result+=new Vector3(0,0,distance);else result+=forward*distance;
  // The other anchors fan out sideways by -1.2, 0 or +1.2 m according to index % 3.
  if(anchor!="player")result+=right*((index%3-1)*1.2f);
  // Points within the ramp's length are placed on the track surface, with the lateral offset
  // clamped to 88% of half the centre span (at least 1 m). Points outside it, or above anchors,
  // just get the raw height added.
  if(rampModeEnabled&&anchor!="above") {
   Vector3 offset=result-rampBase;Vector3 rampForward=SurfaceForwardVector();Vector3 rampRight=SurfaceRightVector();
   float along=Vector3.Dot(offset,rampForward);float across=Vector3.Dot(offset,rampRight);
   float limit=Math.Max(1f,FloorHalfCenterSpan()*.88f);
   if(along>=0&&along<=rampLengthMeters)result=TrackSurfaceOffset(along,Math.Max(-limit,Math.Min(limit,across)),height);
   else result+=new Vector3(0,0,height);
  } else result+=new Vector3(0,0,height);
  return result;
 }
 /// <summary>
 /// Frozen entities lose gravity and dynamics; physics is activated only for unfrozen ones.
 /// </summary>
 void PrepareSpawnPhysics(Entity entity,bool frozen=false) {
  if(!Exists(entity))return;
  Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY,entity.Handle,true,true);Function.Call(Hash.FREEZE_ENTITY_POSITION,entity.Handle,frozen);Function.Call(Hash.SET_ENTITY_HAS_GRAVITY,entity.Handle,!frozen);Function.Call(Hash.SET_ENTITY_DYNAMIC,entity.Handle,!frozen);Function.Call(Hash.SET_ENTITY_LOAD_COLLISION_FLAG,entity.Handle,true,1);
  if(!frozen)Function.Call(Hash.ACTIVATE_PHYSICS,entity.Handle);
  if(entity is Ped ped)Function.Call((Hash)0x476AE72C1D19D1A8,ped.Handle,false);
 }
 void QueuePuff(Vector3 position,string style,float scale,string fallback="smoke") {
  // "auto" or a blank style uses the fallback, "none" suppresses the puff, and the queue is capped
  // at 48 entries that each live 1.8 s.
  if(style=="auto"||string.IsNullOrWhiteSpace(style))style=fallback;if(style==MODE_NONE||pendingPuffs.Count>=48)return;
  pendingPuffs.Add(new PendingPuff{Position=position,Style=style,Scale=ClampF(scale,.2f,3),Until=Game.GameTime+1800});
 }
 void UpdatePuffsAndPhysics() {
  // Handles at most four entries per call, newest first. Expired removals and asset-request skips
  // also use up the budget.
  for(int index=pendingPuffs.Count-1,budget=4;index>=0&&budget>0;index--,budget--) {
   PendingPuff puff=pendingPuffs[index];if(Game.GameTime>puff.Until){pendingPuffs.RemoveAt(index);continue;}
   // Unknown styles fall back to the core grenade smoke effect.
   string asset=puff.Style=="confetti"?"scr_xs_celebration":puff.Style=="firework"?"scr_indep_fireworks":"core";
   string name=puff.Style=="confetti"?"scr_xs_confetti_burst":puff.Style=="firework"?"scr_indep_firework_shotburst":puff.Style=="sparks"?"ent_sht_electrical_box":"exp_grd_grenade_smoke";
   // While the asset is not loaded, the puff is kept and the request repeats until the puff
   // expires. Playback errors are ignored and the puff is still removed.
   try{if(!Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED,asset)){Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET,asset);continue;}Function.Call(Hash.USE_PARTICLE_FX_ASSET,asset);Vector3 v=puff.Position;Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD,name,v.X,v.Y,v.Z,0f,0f,0f,puff.Scale,false,false,false);}catch{}
   pendingPuffs.RemoveAt(index);
  }
  // The wake pass runs at most every 250 ms and only when something is tracked.
  if(Game.GameTime-lastWakeAt<250||tracked.Count==0)return;lastWakeAt=Game.GameTime;
  // Checks up to 24 tracked entities per pass, continuing from wakeCursor, and wraps to the start
  // of the list. Only non-static entities more than 130 m from the player get their physics
  // reactivated.
  for(int step=0;step<Math.Min(24,tracked.Count);step++) {
   if(wakeCursor>=tracked.Count)wakeCursor=0;TrackedEntity t=tracked[wakeCursor++];
   if(Exists(t.Entity)&&!t.Static&&(t.Entity.Position-Game.Player.Character.Position).Length()>130f)try{Function.Call(Hash.ACTIVATE_PHYSICS,t.Entity.Handle);}catch{}
  }
 }
 /// <summary>
 /// Applies spawn physics, queues an arrival puff for explicit styles or for any ped, and copies
 /// the static flag and despawn-puff settings onto the matching tracked entry.
 /// </summary>
 void ConfigureSpawnPresentation(Entity entity,Dictionary<string,object> p,bool isStatic=false) {
  if(!Exists(entity))return;PrepareSpawnPhysics(entity,isStatic);
  string style=GetString(p,"effectStyle","auto");float scale=GetFloat(p,"effectScale",1f);
  if(style!="auto"||entity is Ped)QueuePuff(entity.Position,style,scale);
  // A despawn puff is recorded only for peds, only when despawnEffect is not false and only when
  // the style is not "none".
  for(int index=tracked.Count-1;index>=0;index--)if(tracked[index].Entity==entity){tracked[index].Static=isStatic;tracked[index].PuffOnDelete=GetBool(p,"despawnEffect",true)&&entity is Ped&&style!=MODE_NONE;tracked[index].PuffStyle=style;tracked[index].PuffScale=scale;break;}
 }
 /// <summary>
 /// The puff is queued at the entity's last position before deletion.
 /// </summary>
 void DeleteTrackedPresentation(TrackedEntity t) { if(Exists(t.Entity)&&t.PuffOnDelete)QueuePuff(t.Entity.Position,t.PuffStyle,t.PuffScale); DeleteEntity(t.Entity); }
 /// <summary>
 /// Handles only "license.entitlements" and returns false for any other action. The lease (30 s by
 /// default) is published and acknowledged at once, but it is applied only when DrainStudioControl
 /// consumes it.
 /// </summary>
 bool ReceiveStudioControl(Dictionary<string,object> message) {
  if(GetString(message,"action","")!="license.entitlements")return false;
  Dictionary<string,object> p=GetDict(message,"params");
  studioLeaseMailbox.Publish(p,DateTime.UtcNow,GetInt(p,"leaseSeconds",30));
  Send(new Dictionary<string,object>{{"type","ACTION_RESULT"},{"requestId",GetString(message,"requestId","")},{"success",true}});
  return true;
 }
 void DrainStudioControl() { Dictionary<string,object> lease=studioLeaseMailbox.Consume(); if(lease!=null)ApplyLicenseEntitlements(lease); }
 /// <summary>
 /// Suppresses feedback for license., system. and hud. actions, matched case-insensitively, and for
 /// four exact configuration actions.
 /// </summary>
 bool ShouldShowActionFeedback(string action) { return !action.StartsWith("license.",StringComparison.OrdinalIgnoreCase)&&!action.StartsWith("system.",StringComparison.OrdinalIgnoreCase)&&!action.StartsWith("hud.",StringComparison.OrdinalIgnoreCase)&&action!="skins.registry"&&action!="mode.config"&&action!="ramp.liveTune"&&action!="ramp.saveConfig"; }
}
