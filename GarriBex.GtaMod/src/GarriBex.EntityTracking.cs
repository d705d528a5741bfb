/*
 * Turns live-stream messages into colored on-screen feeds and rank panels, and keeps a shared list
 * of spawned entities that each carry an expiry time, a viewer label and a label color. Track
 * appends to that list and DrawSpawnLabelsMaybe reads it newest-first. CleanupEntitiesMaybe,
 * RunHealthWatchdogMaybe and EmergencyPruneTrackedIfNeeded remove entries that are gone, expired,
 * dead or off the ramp, and enforce a size ceiling. Timed effects are ticked and restored on
 * expiry, and the KOTH HUD and startup overlay are drawn. SendStatusMaybe reports all of this
 * state at most twice a second.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;

public partial class GarriBex : Script {
  /// <summary>
  /// Builds one feed line per message. Comments and joins return early into their own feeds, while
  /// every other event type goes to the interaction feed with a per-type color. Unknown types show
  /// the raw eventType text in the default gray-blue.
  /// </summary>
  private void ApplyLiveDisplayEvent(Dictionary<string,object> msg){
    string evt=GetString(msg,"eventType","");
    string nick=GetString(msg,"nickname","").Trim();
    string user=GetString(msg,"username","").Trim().TrimStart('@');
    // The display name falls back from nickname, to "@" plus the username with leading @ signs
    // stripped, to "viewer".
    string who=!string.IsNullOrWhiteSpace(nick)?nick:(!string.IsNullOrWhiteSpace(user)?"@"+user:"viewer");
    // The amount is clamped so a missing, zero or negative value still shows as x1.
    int amount=Math.Max(1,GetInt(msg,"amount",1));

    if(evt=="Comment"){
      string text=GetString(msg,"comment","");
      // Comment text is cut to 90 characters before the name is prefixed, so a full line can run
      // up to the name length plus 92.
      if(text.Length>90) text=text.Substring(0,90);
      AddScreenFeed(liveChatScreen,who+": "+text,DisplayConfig("chat"),235,185,78);
      return;
    }

    if(evt=="Join"){
      AddScreenFeed(liveJoinScreen,who+" "+Tr("joined the LIVE","entrou na LIVE","entró al LIVE","a rejoint le LIVE"),DisplayConfig("join"),68,218,225);
      return;
    }

    string interactionText=who;
    int r=180,g=190,b=210;
    if(evt=="Gift"){
      string gift=GetString(msg,"giftName",Tr("gift","presente","regalo","cadeau"));
      interactionText+=" • "+gift+" x"+amount;
      r=190;g=128;b=255;
    }else if(evt=="Like"){
      interactionText+=" • +"+amount+" "+Tr("likes","curtidas","me gusta","likes");
      r=242;g=100;b=124;
    }else if(evt=="Follow"){
      interactionText+=" • "+Tr("followed","seguiu","siguió","a suivi");
      r=88;g=221;b=155;
    }else if(evt=="Share"){
      interactionText+=" • "+Tr("shared","compartilhou","compartió","a partagé");
      r=91;g=170;b=255;
    }else if(evt=="Subscribe"){
      interactionText+=" • "+Tr("Super Fan","Super Fã","Super Fan","Super Fan");
      r=255;g=126;b=201;
    }else{
      interactionText+=" • "+evt;
    }

    // Only the status copy is cut to 96 characters; the feed receives the full interactionText.
    lastInteraction=interactionText.Length>96?interactionText.Substring(0,96):interactionText;
    AddScreenFeed(liveInteractionScreen,interactionText,DisplayConfig("interaction"),r,g,b);
  }

  /// <summary>
  /// Walks backwards so RemoveAt does not shift the entries still to be checked.
  /// </summary>
  private void PruneScreenFeed(List<ScreenFeedEntry> list){
    for(int i=list.Count-1;i>=0;i--){
      if(Game.GameTime>=list[i].ExpireAt) list.RemoveAt(i);
    }
  }

  /// <summary>
  /// Panels are positioned by their center (cfg.X, cfg.Y), so x-w*0.5 is the left edge where the
  /// accent bar and text start. Only the first five entries are drawn. For example, at Scale 1 with
  /// five entries the height is 0.040+5*0.030=0.19.
  /// </summary>
  private void DrawScreenFeed(ScreenDisplayConfig cfg,List<ScreenFeedEntry> list,string title){
    if(cfg==null || !cfg.Enabled) return;
    // Pruning here means expired lines disappear on the frame they expire, even without a separate
    // cleanup pass.
    PruneScreenFeed(list);
    if(list.Count==0) return;

    int count=Math.Min(5,list.Count);
    float lineScale=0.25f*cfg.Scale;
    float lineH=0.030f*cfg.Scale;
    float w=0.310f*cfg.Scale;
    float h=0.040f*cfg.Scale+count*lineH;
    float x=cfg.X;
    float y=cfg.Y;

    DrawPanelRect(x,y,w,h,4,8,16,205);
    DrawPanelRect(x-w*0.5f+0.003f,y,0.006f,h,110,77,225,245);
    DrawPanelText("GARRIBEX • "+title,x-w*0.5f+0.014f,y-h*0.5f+0.010f,0.21f*cfg.Scale,190,180,235,245);

    for(int i=0;i<count;i++){
      ScreenFeedEntry e=list[i];
      DrawPanelText(e.Text,x-w*0.5f+0.014f,y-h*0.5f+0.035f+i*lineH,lineScale,e.R,e.G,e.B,255);
    }
  }

  /// <summary>
  /// Shows at most the first three ranks in list order. Row spacing scales with cfg.Scale, but the
  /// 0.038 first-row offset does not.
  /// </summary>
  private void DrawRankScreen(ScreenDisplayConfig cfg,List<LiveRank> ranks,string title){
    if(cfg==null || !cfg.Enabled || ranks==null || ranks.Count==0) return;
    int count=Math.Min(3,ranks.Count);
    float w=0.240f*cfg.Scale;
    float h=(0.044f+count*0.030f)*cfg.Scale;
    DrawPanelRect(cfg.X,cfg.Y,w,h,4,8,16,205);
    DrawPanelText(title,cfg.X-w*0.5f+0.012f,cfg.Y-h*0.5f+0.010f,0.22f*cfg.Scale,206,190,255,255);
    for(int i=0;i<count;i++){
      LiveRank r=ranks[i];
      string who=!string.IsNullOrWhiteSpace(r.Nickname)?r.Nickname:(!string.IsNullOrWhiteSpace(r.Username)?"@"+r.Username:"viewer");
      DrawPanelText((i+1)+". "+who+"  •  "+r.Amount,cfg.X-w*0.5f+0.012f,cfg.Y-h*0.5f+0.038f+i*0.030f*cfg.Scale,0.25f*cfg.Scale,240,243,249,255);
    }
  }

  private void DrawScreenDisplaysMaybe(){
    // All screen panels are hidden while the menu is open, when no mode is active, or in KOTH
    // while ramp mode is off.
    if(menuOpen || activeMode==MODE_NONE || (activeMode==MODE_KOTH && !rampModeEnabled)) return;
    DrawScreenFeed(DisplayConfig("interaction"),liveInteractionScreen,Tr("INTERACTIONS","INTERAÇÕES","INTERACCIONES","INTERACTIONS"));
    DrawScreenFeed(DisplayConfig("chat"),liveChatScreen,"CHAT");
    DrawScreenFeed(DisplayConfig("join"),liveJoinScreen,Tr("JOINED","ENTROU","ENTRÓ","ARRIVÉ"));
    DrawScreenFeed(DisplayConfig("action"),liveActionScreen,Tr("ACTIONS","AÇÕES","ACCIONES","ACTIONS"));
    DrawRankScreen(DisplayConfig("topLikes"),topLikers,Tr("TOP LIKES","TOP CURTIDAS","TOP ME GUSTA","TOP LIKES"));
    DrawRankScreen(DisplayConfig("topGifters"),topGifters,Tr("TOP GIFTS","TOP PRESENTES","TOP REGALOS","TOP CADEAUX"));
  }

  /// <summary>
  /// A lifetime of long.MaxValue marks an entity that never expires. A negative lifetime is clamped
  /// to 0, so the entity counts as expired at the next cleanup pass.
  /// </summary>
  private void Track(Entity e,string kind,long lifetimeMs,string label="",string eventType=""){
    long expire = lifetimeMs==long.MaxValue ? long.MaxValue : Game.GameTime + Math.Max(0L,lifetimeMs);
    string evt = NormalizeSpawnEventType(eventType);
    TrackedEntity t=new TrackedEntity(e,kind,expire,label,evt);
    int stableSeed = StableViewerHash(label);
    string mode = ViewerColorModeFor(evt);
    int sr,sg,sb; ViewerSingleColorFor(evt,out sr,out sg,out sb);
    // The color mode comes from the normalized event type. "single" uses the configured color and
    // "random" picks each channel from 95 to 245. Any other mode derives a per-name color from the
    // hash, so the same viewer always gets the same tint.
    if(mode=="single"){
      t.LabelR=sr; t.LabelG=sg; t.LabelB=sb;
    }else if(mode=="random"){
      t.LabelR=random.Next(95,246); t.LabelG=random.Next(95,246); t.LabelB=random.Next(95,246);
    }else{
      // Masking with 75 keeps each channel offset between 0 and 75. For example, seed 300 gives
      // 300&75=8, so red is 118; seed 0 gives (110,135,165).
      t.LabelR=110+(stableSeed&75); t.LabelG=135+((stableSeed>>7)&75); t.LabelB=165+((stableSeed>>14)&75);
    }
    tracked.Add(t);
    // Ghosting starts only after the entry is in the list, and the size guard runs last so the new
    // entity counts toward the limit.
    if(kind=="vehicle" && spawnGhostDurationMs>0) BeginSpawnGhost(t);
    EmergencyPruneTrackedIfNeeded();
  }

  /// <summary>
  /// Returns an empty label when there is no source name or the name matches the fixed studio
  /// string case-insensitively. Names longer than 34 characters are truncated. The index parameter
  /// is not read.
  /// </summary>
  private string SpawnSourceLabel(Dictionary<string,object> p,int index){
    string nick=GetString(p,"_sourceNickname","").Trim();
    string user=GetString(p,"_sourceUser","").Trim();
    string who=!string.IsNullOrWhiteSpace(nick)?nick:(!string.IsNullOrWhiteSpace(user)?"@"+user:"");
    if(string.IsNullOrWhiteSpace(who)) return "";
    if(string.Equals(who,"GarriBex Studio",StringComparison.OrdinalIgnoreCase)) return "";
    if(who.Length>34) who=who.Substring(0,34);
    return who;
  }

  private string SpawnSourceEvent(Dictionary<string,object> p){
    string evt=GetString(p,"_sourceEvent","").Trim();
    // A payload with no event but with a gift name is classed as a gift.
    if(evt.Length==0 && !string.IsNullOrWhiteSpace(GetString(p,"_sourceGift",""))) evt="Gift";
    return NormalizeSpawnEventType(evt);
  }

  /// <summary>
  /// Hashes the trimmed, lower-cased name by XOR-ing each character into the state and then
  /// multiplying, with unchecked wraparound. Masking off the sign bit keeps the result
  /// non-negative, so the shifts in Track stay well defined.
  /// </summary>
  private int StableViewerHash(string value){
    unchecked{
      uint h=2166136261u;
      string s=(value??"").Trim().ToLowerInvariant();
      for(int i=0;i<s.Length;i++){ h^=s[i]; h*=16777619u; }
      return (int)(h&0x7fffffff);
    }
  }
  /// <summary>
  /// Collapses every event into three buckets: Gift, Like (which also accepts "Likes"), and General
  /// for everything else, including comments and empty input.
  /// </summary>
  private string NormalizeSpawnEventType(string evt){
    evt=(evt??"").Trim();
    if(evt.Equals("Gift",StringComparison.OrdinalIgnoreCase)) return "Gift";
    if(evt.Equals("Like",StringComparison.OrdinalIgnoreCase) || evt.Equals("Likes",StringComparison.OrdinalIgnoreCase)) return "Like";
    return "General";
  }
  private string ViewerColorModeFor(string evt){
    if(evt=="Gift") return giftViewerLabelColorMode;
    if(evt=="Like") return likeViewerLabelColorMode;
    return viewerLabelColorMode;
  }
  private void ViewerSingleColorFor(string evt,out int r,out int g,out int b){
    if(evt=="Gift"){ r=giftViewerLabelColorR; g=giftViewerLabelColorG; b=giftViewerLabelColorB; return; }
    if(evt=="Like"){ r=likeViewerLabelColorR; g=likeViewerLabelColorG; b=likeViewerLabelColorB; return; }
    r=viewerLabelColorR; g=viewerLabelColorG; b=viewerLabelColorB;
  }
  /// <summary>
  /// Returns a fresh style object on each call, filled from one of three config groups chosen by
  /// the normalized event type.
  /// </summary>
  private ViewerLabelStyle ViewerStyleFor(string evt){
    ViewerLabelStyle s=new ViewerLabelStyle();
    if(evt=="Gift"){
      s.Enabled=giftViewerLabelEnabled; s.ShowCard=giftViewerLabelShowCard; s.Scale=giftViewerLabelScale;
      s.CardWidthScale=giftViewerLabelCardWidthScale; s.CardHeightScale=giftViewerLabelCardHeightScale;
      s.TextAlpha=giftViewerLabelTextAlpha; s.BackgroundAlpha=giftViewerLabelBackgroundAlpha;
      s.Font=giftViewerLabelFont; s.TextEffect=giftViewerLabelTextEffect; return s;
    }
    if(evt=="Like"){
      s.Enabled=likeViewerLabelEnabled; s.ShowCard=likeViewerLabelShowCard; s.Scale=likeViewerLabelScale;
      s.CardWidthScale=likeViewerLabelCardWidthScale; s.CardHeightScale=likeViewerLabelCardHeightScale;
      s.TextAlpha=likeViewerLabelTextAlpha; s.BackgroundAlpha=likeViewerLabelBackgroundAlpha;
      s.Font=likeViewerLabelFont; s.TextEffect=likeViewerLabelTextEffect; return s;
    }
    s.Enabled=viewerLabelEnabled; s.ShowCard=viewerLabelShowCard; s.Scale=viewerLabelScale;
    s.CardWidthScale=viewerLabelCardWidthScale; s.CardHeightScale=viewerLabelCardHeightScale;
    s.TextAlpha=viewerLabelTextAlpha; s.BackgroundAlpha=viewerLabelBackgroundAlpha;
    s.Font=viewerLabelFont; s.TextEffect=viewerLabelTextEffect; return s;
  }

  private void DrawSpawnLabelsMaybe(){
    Ped ped=Game.Player.Character;
    if(ped==null) return;
    int drawn=0;
    // Iterates from the end so the newest labels are drawn first. Drawing stops at 80 labels per
    // frame, and skipped entries do not count toward that cap.
    for(int i=tracked.Count-1;i>=0 && drawn<80;i--){
      TrackedEntity t=tracked[i];
      if(t==null || string.IsNullOrWhiteSpace(t.Label) || !Exists(t.Entity)) continue;
      Vector3 pos=t.Entity.Position;
      if((pos-ped.Position).Length()>viewerLabelDistanceMeters) continue;
      ViewerLabelStyle style=ViewerStyleFor(t.EventType);
      if(!style.Enabled) continue;
      int r=t.LabelR, g=t.LabelG, b=t.LabelB;
      // Vehicle tags float 1.85 m above the entity origin and all other kinds 1.45 m.
      DrawWorldEntityTag(pos+new Vector3(0f,0f,t.Kind=="vehicle"?1.85f:1.45f),t.Label,r,g,b,style);
      drawn++;
    }
  }

  private void EnforceLimit(string kind,int max){
  }

  /// <summary>
  /// Projects the entity onto the ramp's forward and right axes in the horizontal plane to get its
  /// distance along the ramp and its sideways offset. It then compares the entity's height with the
  /// expected surface height at that point. A missing entity counts as fallen, and any exception
  /// counts as not fallen.
  /// </summary>
  private bool HasFallenOffRamp(TrackedEntity t){
    try{
      if(t==null || !Exists(t.Entity)) return true;
      Vector3 p=t.Entity.Position;
      Vector3 rel=p-rampBase;
      Vector3 fwd=ForwardVector();
      Vector3 right=RightVector();
      float along=rel.X*fwd.X+rel.Y*fwd.Y;
      float lateral=rel.X*right.X+rel.Y*right.Y;
      // For example, 10 segments with 5 m spacing give a length of 45 m. The along value is
      // clamped to 0..45 before the slope height is computed, and the minimum length of 1 m keeps
      // a one-segment ramp from having zero length.
      float rampLength=Math.Max(1f,(rampSegments-1)*rampSpacing);
      float safeAlong=Math.Max(0f,Math.Min(rampLength,along));
      float rampZ=rampBase.Z+safeAlong*(float)Math.Tan(rampAngleDegrees*Math.PI/180.0);
      // Before the start, the reference height is the start platform. Past the end, it is half a
      // container below the finish point, or the base plus the summed segment rise when no finish
      // point is set.
      if(along<0f) rampZ=StartSafePlatformCenter().Z;
      if(along>rampLength){
        rampZ=finishPoint!=Vector3.Zero ? finishPoint.Z-measuredContainerHeight*0.5f : rampBase.Z+rampRise*(rampSegments-1);
      }
      // Falling counts in any of three ways: more than 10 m below the surface, far to the side and
      // 4 m low, or well beyond either end and 6 m low.
      bool fellBelow=p.Z<rampZ-10.0f;
      bool fellSide=Math.Abs(lateral)>Math.Max(28.0f,rampWidth*2.2f) && p.Z<rampZ-4.0f;
      bool farOff=(along<-70.0f || along>rampLength+95.0f) && p.Z<rampZ-6.0f;
      return fellBelow || fellSide || farOff;
    }catch{
      return false;
    }
  }

  /// <summary>
  /// Runs at most once per entityCleanupIntervalMs. Entities that no longer exist are only dropped
  /// from the list, while expired entries, dead peds and entities off the ramp are deleted through
  /// DeleteTrackedPresentation first.
  /// </summary>
  private void CleanupEntitiesMaybe(){
    if(Game.GameTime - lastEntityCleanupAt < entityCleanupIntervalMs) return;
    lastEntityCleanupAt=Game.GameTime;
    for(int i=tracked.Count-1;i>=0;i--){
      TrackedEntity t=tracked[i];
      if(!Exists(t.Entity)){ tracked.RemoveAt(i); continue; }
      bool expired=(t.ExpireAt!=long.MaxValue && Game.GameTime>=t.ExpireAt);
      bool pedGone=(t.Entity is Ped) && Function.Call<bool>(Hash.IS_ENTITY_DEAD,t.Entity.Handle,false);
      if(expired || pedGone || HasFallenOffRamp(t)){
        DeleteTrackedPresentation(t);
        tracked.RemoveAt(i);
      }
    }
    EmergencyPruneTrackedIfNeeded();
  }


  /// <summary>
  /// Throttled by healthWatchdogIntervalMs. The recovered count adds up every stale handle removed,
  /// every queue item dropped and every loadout re-applied, and is then added to
  /// healthWatchdogRecoveries for the status report.
  /// </summary>
  private void RunHealthWatchdogMaybe(){
    int now=Game.GameTime;
    if(now-lastHealthWatchdogAt < healthWatchdogIntervalMs) return;
    lastHealthWatchdogAt=now;
    long recovered=0;

    // Runtime recovery never exits the process.
    // It only clears dead native handles and known-bad runtime structures.
    for(int i=rampProps.Count-1;i>=0;i--){ if(!Exists(rampProps[i])){ rampProps.RemoveAt(i); recovered++; } }
    for(int i=movableBarriers.Count-1;i>=0;i--){ if(!Exists(movableBarriers[i])){ movableBarriers.RemoveAt(i); recovered++; } }
    for(int i=movingRampObstacles.Count-1;i>=0;i--){ var o=movingRampObstacles[i]; if(o==null || !Exists(o.Prop)){ movingRampObstacles.RemoveAt(i); recovered++; } }
    for(int i=tracked.Count-1;i>=0;i--){ var t=tracked[i]; if(t==null || !Exists(t.Entity)){ tracked.RemoveAt(i); recovered++; } }

    // Trims from the end, so the earliest queued spawns are kept. Each spawn cut off is counted as
    // a dropped request.
    if(pendingSpawns.Count>pendingSpawnSafetyLimit){
      int extra=pendingSpawns.Count-pendingSpawnSafetyLimit;
      pendingSpawns.RemoveRange(pendingSpawnSafetyLimit,extra);
      droppedSpawnRequests+=extra;
      recovered+=extra;
    }
    // Dequeues from the front until 128 commands remain. Each removed command also counts as a
    // dropped spawn request.
    while(commandQueue.Count>128){
      Dictionary<string,object> ignored;
      if(commandQueue.TryDequeue(out ignored)){ droppedSpawnRequests++; recovered++; }
      else break;
    }
    while(liveMessageQueue.Count>LiveMessageQueueLimit){
      Dictionary<string,object> ignored;
      if(liveMessageQueue.TryDequeue(out ignored)) recovered++;
      else break;
    }

    EmergencyPruneTrackedIfNeeded();

    // The KOTH loadout is checked at most every 1500 ms, and only while the round is RUNNING. In
    // vehicle play it re-runs player preparation if the player is not in the KOTH vehicle; on foot
    // it re-applies the weapon if the player lacks it.
    if(activeMode==MODE_KOTH && rampModeEnabled && state=="RUNNING" && now-lastKothLoadoutCheckAt>=1500){
      lastKothLoadoutCheckAt=now;
      Ped player=null; try{ player=Game.Player.Character; }catch{}
      if(player!=null && player.Exists()){
        if(gameplayMode=="vehicle"){
          Vehicle vehNow=null; try{ vehNow=player.CurrentVehicle; }catch{}
          if(!IsDriveableVehicle(vehNow) || !SameEntity(vehNow,kothPlayerVehicle)){ PrepareKothPlayer(); recovered++; }
        }else{
          int h=Game.GenerateHash(SafeWeaponName(onFootWeapon,"WEAPON_CARBINERIFLE"));
          bool hasWeapon=false;
          try{ hasWeapon=Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON,player.Handle,(uint)h,false); }catch{}
          if(!hasWeapon){ ApplyKothOnFootWeapon(player); recovered++; }
        }
      }
    }

    healthWatchdogRecoveries+=recovered;
  }

  /// <summary>
  /// The first pass walks from the end and deletes gone or fallen entries until the count is back
  /// under the limit. The second pass removes the oldest entries from the front down to a soft
  /// floor. For example, a limit of 400 gives a floor of 336, so 420 remaining entries lose their
  /// first 84.
  /// </summary>
  private void EmergencyPruneTrackedIfNeeded(){
    if(!entitySafetyGuard) return;
    if(tracked.Count<=emergencyLiveEntityLimit) return;

    for(int i=tracked.Count-1;i>=0 && tracked.Count>emergencyLiveEntityLimit;i--){
      TrackedEntity t=tracked[i];
      if(!Exists(t.Entity) || HasFallenOffRamp(t)){
        if(Exists(t.Entity)) DeleteEntity(t.Entity);
        tracked.RemoveAt(i);
        emergencyEntityPrunes++;
      }
    }

    // The floor never drops below 250, so with a limit under 314 the second pass can leave more
    // entries than the limit.
    int soft=Math.Max(250,emergencyLiveEntityLimit-64);
    while(tracked.Count>soft){
      TrackedEntity old=tracked[0];
      if(Exists(old.Entity)) DeleteEntity(old.Entity);
      tracked.RemoveAt(0);
      emergencyEntityPrunes++;
    }
    // The notice is throttled to once every three seconds while pruning keeps triggering.
    if(Game.GameTime-lastSpawnGuardNoticeAt>3000){
      lastSpawnGuardNoticeAt=Game.GameTime;
      QueueNotification("~y~GarriBex:~w~ "+Tr("long-session safety reclaimed old LIVE entities.","proteção de sessão longa liberou entidades LIVE antigas.","la protección de sesión larga liberó entidades LIVE antiguas.","la protection de session longue a libéré d’anciennes entités LIVE."));
    }
  }

  /// <summary>
  /// The action director is cleared before the tracked entities are deleted. Pending spawns and
  /// runner brains are reset along with the list.
  /// </summary>
  private void ClearTracked(){
    ClearActionDirector();
    for(int i=tracked.Count-1;i>=0;i--) DeleteEntity(tracked[i].Entity);
    tracked.Clear();
    pendingSpawns.Clear();
    rampRunnerBrains.Clear();
  }

  /// <summary>
  /// These wrappers turn exceptions from native handle checks into false or a no-op. SameEntity
  /// compares handles only after both entities are confirmed to exist.
  /// </summary>
  private bool Exists(Entity e){ try{ return e!=null && e.Exists(); }catch{ return false; } }
  private bool SameEntity(Entity a,Entity b){ try{ return Exists(a) && Exists(b) && a.Handle==b.Handle; }catch{ return false; } }
  private void DeleteEntity(Entity e){ try{ if(Exists(e)) e.Delete(); }catch{} }

  /// <summary>
  /// Only rampProps entries are deleted here; the barrier and obstacle lists are just emptied.
  /// </summary>
  private void DeleteRamp(){
    StopRampWave();
    ClearPodiumPeds();
    for(int i=rampProps.Count-1;i>=0;i--) DeleteEntity(rampProps[i]);
    rampProps.Clear();
    movableBarriers.Clear();
    movingRampObstacles.Clear();
  }

  /// <summary>
  /// When the list is full, the oldest effect is restored and dropped first, so the effect count
  /// never grows past TimedEffectSafetyLimit.
  /// </summary>
  private void AddTimedEffect(TimedEffect effect){
    if(effect==null) return;
    if(effects.Count>=TimedEffectSafetyLimit){
      TimedEffect old=effects[0];
      try{ old.Restore(); }catch{}
      effects.RemoveAt(0);
    }
    effects.Add(effect);
  }

  /// <summary>
  /// Each effect ticks every frame and is restored and removed once GameTime reaches its ExpireAt.
  /// Exceptions are swallowed per effect, so one failing effect does not stop the others from
  /// updating.
  /// </summary>
  private void UpdateEffects(){
    for(int i=effects.Count-1;i>=0;i--){
      TimedEffect e=effects[i];
      try{ if(e.Tick!=null) e.Tick(); }catch{}
      if(Game.GameTime>=e.ExpireAt){
        try{ e.Restore(); }catch{}
        effects.RemoveAt(i);
      }
    }
  }

  private void RestoreAndClearEffects(){
    StopRampWave();
    for(int i=effects.Count-1;i>=0;i--){
      try{ effects[i].Restore(); }catch{}
    }
    effects.Clear();
  }
  private void DrawHudMaybe(){
    ScreenDisplayConfig hudCfg=DisplayConfig("hud");
    // The hud config overwrites showHud and the HUD position on every frame, so values set
    // elsewhere are replaced while that config exists.
    if(hudCfg!=null){ showHud=hudCfg.Enabled; hudX=hudCfg.X; hudY=hudCfg.Y; }
    if(menuOpen || !rampModeEnabled || !showHud) return;
    float s=hudCfg==null?1.0f:hudCfg.Scale;
    float cx=hudX, cy=hudY;
    float panelW=0.41f*s, panelH=0.082f*s;
    DrawPanelRect(cx,cy,panelW,panelH,5,8,16,226);
    DrawPanelRect(cx,cy-panelH*0.5f+0.0035f,panelW,0.007f,112,74,224,255);
    DrawCenteredText("GARRIBEX  •  KOTH",cx,cy-0.028f*s,0.285f*s,206,190,255,255);
    string pct = Math.Round((double)progress,1).ToString("0.0",CultureInfo.InvariantCulture)+"%";
    string stats=pct+"     WINS  "+wins+"     LOSS  "+losses;
    DrawCenteredText(stats,cx,cy-0.002f*s,0.365f*s,255,255,255,255);
    float barW=0.37f*s;
    float barY=cy+0.030f*s;
    float pct01=Math.Max(0f,Math.Min(1f,progress/100f));
    DrawPanelRect(cx,barY,barW,0.009f*s,28,34,48,235);
    // The fill is left-anchored: its center is placed half the filled width past the left edge.
    // For example, at 50% with barW 0.37 the fill is 0.185 wide and centered 0.0925 left of cx.
    if(pct01>0.002f) DrawPanelRect(cx-barW*0.5f+barW*pct01*0.5f,barY,barW*pct01,0.009f*s,119,83,235,255);
    string status=(state=="PREPARING"?Tr("BUILDING RAMP","PREPARANDO PISTA","PREPARANDO RAMPA","CONSTRUCTION RAMPE"):(state=="PAUSED"?Tr("PAUSED","PAUSADO","PAUSADO","PAUSE"):DifficultyName()))+"  •  "+Tr("TARGET ","META ","META ","OBJECTIF ")+winTarget;
    DrawCenteredText(status,cx,cy+0.041f*s,0.215f*s,178,188,207,245);
  }

  private void DrawStartupOverlayMaybe(){
    if(Game.GameTime>=startupOverlayUntil) return;
    int remain=startupOverlayUntil-Game.GameTime;
    // The background fades linearly over the last 900 ms and the text over the last 700 ms. For
    // example, with 450 ms left the background alpha is 110 and the text alpha is 164.
    int backgroundAlpha=remain<900 ? Clamp((int)((remain/900f)*220),0,220) : 220;
    int textAlpha=remain<700 ? Clamp((int)((remain/700f)*255),0,255) : 255;

    // Very light full-screen dim. The player can still see and steer.
    DrawPanelRect(0.5f,0.500f,1.0f,1.0f,2,4,10,Math.Min(145,backgroundAlpha));

    float panelW=0.760f,panelH=0.285f;
    DrawPanelRect(0.5f,0.480f,panelW,panelH,5,9,19,Math.Min(238,backgroundAlpha));
    DrawPanelRect(0.5f,0.348f,panelW,0.010f,119,77,230,textAlpha);

    DrawCenteredText("GARRIBEX",0.5f,0.385f,0.900f,255,255,255,textAlpha);
    DrawCenteredText("GTA V  •  KOTH CONTROL",0.5f,0.455f,0.340f,205,190,255,textAlpha);
    DrawCenteredText(Tr("SAFE START","INICIADO COM SEGURANÇA","INICIO SEGURO","DÉMARRAGE SÉCURISÉ"),0.5f,0.505f,0.300f,111,238,177,textAlpha);
    DrawCenteredText("v5.4.9-R8.17.0-KOTH   •   Discord: GarriBex",0.5f,0.548f,0.275f,218,225,238,textAlpha);
    DrawCenteredText(Tr("F5  ENABLE KOTH     •     F11  SETTINGS","F5  ATIVAR KOTH     •     F11  CONFIGURAÇÕES","F5  ACTIVAR KOTH     •     F11  AJUSTES","F5  ACTIVER KOTH     •     F11  RÉGLAGES"),0.5f,0.594f,0.255f,165,178,203,textAlpha);
  }

  /// <summary>
  /// A linear scan of the tracked list, run once per kind on each status report.
  /// </summary>
  private int CountTracked(string kind){
    int n=0;
    for(int i=0;i<tracked.Count;i++) if(tracked[i].Kind==kind) n++;
    return n;
  }

  /// <summary>
  /// Sends a snapshot at most every 500 ms. The saveQueue figure adds one when a runtime save is
  /// still pending outside the queue.
  /// </summary>
  private void SendStatusMaybe(){
    if(Game.GameTime-lastStatusAt<500) return;
    lastStatusAt=Game.GameTime;
    Send(new Dictionary<string,object>{
      {"type","STATUS"},
      {"status",new Dictionary<string,object>{
        {"gameState",state},
        {"progress",Math.Round((double)progress,1)},
        {"entities",tracked.Count},
        {"vehicles",CountTracked("vehicle")}, {"animals",CountTracked("animal")}, {"props",CountTracked("prop")}, {"rampEntities",rampProps.Count},
        {"difficulty",difficulty},{"onlineBlocked",onlineBlocked},{"menuOpen",menuOpen},{"rampModeEnabled",rampModeEnabled},{"rampSegments",rampSegments},{"rampLength",rampLengthMeters},{"rampAngle",rampAngleDegrees},{"rampWidth",rampWidth},{"floorColumns",floorColumns},{"sideWallRows",sideWallRows},{"stuntRampAngle",stuntRampAngleDegrees},{"containerLength",measuredContainerLength},{"containerWidth",measuredContainerWidth},{"containerHeight",measuredContainerHeight},{"rowSpacing",rampSpacing},{"seamOverlap",seamOverlapMeters},{"seamGap",seamGapMeters},{"laneGap",laneGapMeters},{"rampPreset",PresetName()},{"obstaclePreset",ObstaclePresetName()},{"obstacleCount",rampObstacles.Count},{"wins",wins},{"losses",losses},{"winTarget",winTarget},{"podiumVisible",podiumPeds.Count>0},
        {"streamer",liveStreamer},{"liveLikes",liveLikes},{"liveViewers",liveViewers},{"lastInteraction",lastInteraction},{"pendingSpawns",pendingSpawns.Count}, {"commandQueue",commandQueue.Count}, {"liveMessageQueue",liveMessageQueue.Count}, {"saveQueue",saveQueue.Count+(HasPendingRuntimeSave()?1:0)}, {"activeEffects",effects.Count}, {"droppedSpawnRequests",droppedSpawnRequests}, {"emergencyEntityPrunes",emergencyEntityPrunes}, {"healthWatchdogRecoveries",healthWatchdogRecoveries}, {"healthWatchdogIntervalMs",healthWatchdogIntervalMs}, {"rampEntityBudget",rampEntityBudget}, {"vehicleTrackGapCount",vehicleTrackGapCount}, {"entityCleanupIntervalMs",entityCleanupIntervalMs}, {"entitySafetyGuard",entitySafetyGuard},
        {"liveTuning",liveRampUpdate},{"spawnAhead",spawnAheadPercent},{"bridgeState",bridgeState},{"bridgeError",bridgeLastError},{"lastSaveError",lastSaveError},{"skinCount",customSkins.Count},{"activeMode",activeMode},{"orbitFighters",orbitFighters.Count},{"orbitAlive",CountAliveModePeds(orbitFighters)},{"syndicateMembers",CountAliveModePeds(syndicateMembers)},{"syndicateVehicles",CountValidModeVehicles(syndicateVehicles)},{"syndicatePolice",CountAliveModePeds(syndicatePolice)},{"modePendingSpawns",modeSpawnQueue.Count},
        {"premiumModes",premiumModesEntitled},{"premiumSkins",premiumSkinsEntitled},{"licensePlan",entitlementPlan},{"selectedSkin",CurrentCustomSkin()==null?"":CurrentCustomSkin().Name},{"currentSkinModel",CurrentCustomSkin()==null?"":CurrentCustomSkin().Model},
        {"modVersion",MOD_VERSION}
      }}
    });
  }

  /// <summary>
  /// Unlike the status report, the progress value here is sent unrounded.
  /// </summary>
  private void SendEvent(string type,string message){
    Send(new Dictionary<string,object>{{"type","EVENT"},{"event",new Dictionary<string,object>{{"type",type},{"message",message},{"progress",progress}}}});
  }
}
