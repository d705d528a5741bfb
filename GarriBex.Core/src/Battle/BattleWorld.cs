/*
 * Runs a bot arena shooter that live-stream viewers steer, in fixed 1/30 s ticks. Step accumulates
 * real time and calls Tick, which moves a phase machine through waiting, ready, countdown,
 * playing, round end, scoreboard, arena voting and loading. While playing, each active player goes
 * in turn through inventory, tower, turret, a throttled Think, Move, Collect, Combat and flag
 * handling. Think picks a goal, SetGoal asks Navigation for a route, and Move walks it while
 * spending InteractionEnergy. Viewers refill that energy through Like, Apply and Join; Apply also
 * grants buffs, spawns pickups or queues objectives that Think starts later.
 */
using System.Text.Json.Serialization;
namespace GarriBex.Core.Battle;
public sealed class BattleWorld
{
    public ArenaDefinition Arena { get; private set; }
    public NavigationSystem Navigation { get; private set; }
    /// <summary>
    /// Simulated seconds, advanced only by Tick. Every "Until", "Next" and "At" field on players,
    /// pickups and flags is compared against this clock.
    /// </summary>
    public double Time { get; private set; }
    public string Phase { get; private set; } = "WAITING_FOR_PLAYERS";
    public double PhaseStarted { get; private set; }
    public double PhaseEnds { get; private set; }
    public double RoundEnds { get; private set; }
    public string Winner { get; private set; } = "";
    /// <summary>
    /// Incremented on every tick and every phase change, so it always grows between snapshots.
    /// </summary>
    public long Revision { get; private set; }
    public string Mode => _roundMode;
    /// <summary>
    /// Viewer support totals keyed by identity, capped at 512 distinct entries; LoadArena and Reset
    /// clear them.
    /// </summary>
    private readonly Dictionary<string, BattleSupport> _supporters = new();
    /// <summary>
    /// Ceremony timings read by CeremonyStage; they are overwritten from Config when ROUND_END
    /// expires.
    /// </summary>
    private double _ceremonyPodium = 8, _ceremonySupport = 6;
    public BattleResult[] RoundResults { get; private set; } = Array.Empty<BattleResult>();
    public BattleSupport[] TopLikes { get; private set; } = Array.Empty<BattleSupport>();
    public BattleSupport[] TopGifts { get; private set; } = Array.Empty<BattleSupport>();
    /// <summary>
    /// Copied from Config.Mode only on Reset, on arena loading, and while waiting, so a mode change
    /// never takes effect mid-round.
    /// </summary>
    private string _roundMode = "TEAM_DEATHMATCH";
    private readonly Random _random;
    /// <summary>
    /// Per player-and-action cooldown deadlines keyed "id/action"; Tick drops entries more than a
    /// second past their deadline.
    /// </summary>
    private readonly Dictionary<string,double> _cooldowns = new();
/// <summary>
/// State is always updated, but a replan is skipped while the .8 s repath timer runs, the route is
/// unfinished and the new goal lies within 2 units of the old one; chasing a target that drifts
/// slightly keeps the current route instead of calling Find every think.
/// </summary>
private void SetGoal(BattlePlayer p, BattlePoint goal, string state) { p.State=state; if(Time<p.NextPath && p.RouteIndex<p.Route.Count && p.Goal.Distance(goal)<2)return; p.Goal=goal; p.Route=Navigation.Find(p.Position,goal); p.RouteIndex=0; p.NextPath=Time+.8; }
/// <summary>
/// Priority ladder: the first rule that sets a goal or a state returns, so earlier rules (mounting,
/// exhaustion, objectives, flag carrying) override combat and wandering.
/// </summary>
private void Think(BattlePlayer p)
{
 // Computed before any early return, so even tired or mounted players report whether a visible
 // enemy is within detection range.
 p.Detected=Players.Any(other=>Enemy(p,other)&&p.Position.Distance(other.Position)<=Config.DetectionRadius&&Navigation.LineOfSight(p.Position,other.Position,0));
 if(p.TurretMounted){p.State="MOUNTED_TURRET";return;}
 // An exhausted player stops; the tired notice shows for 2 s and repeats at most every 20 s.
 if(p.InteractionEnergy<=.01){p.Route.Clear();p.State="TIRED";if(Time>=p.NextHint){p.TiredNoticeUntil=Time+2;p.NextHint=Time+20;}return;}
 // While a tower or turret task is assigned, UpdateTower and UpdateTurret drive movement and Think
 // does nothing else.
 if(p.Tower!=""||p.Turret!="")return;
 // Only one queued objective starts per think; a flag objective sets no tower or turret, so the
 // ladder continues in the same think.
 if(p.Objectives.TryDequeue(out var objective)){BeginObjective(p,objective);if(p.Tower!=""||p.Turret!="")return;}
 // Unlike Detected, this list ignores line of sight; an active radar doubles the radius, and
 // targets are ordered nearest first.
 var targets=Players.Where(t=>Enemy(p,t)&&p.Position.Distance(t.Position)<=Config.DetectionRadius*(p.RadarUntil>Time?2:1)).OrderBy(t=>p.Position.Distance(t.Position)).ToArray();
 var target=targets.FirstOrDefault();p.TargetId=target?.Id??"";
 // A flag carrier always heads for its own base, ignoring every other need.
 if(p.CarryFlag>=0){SetGoal(p,Arena.Bases[p.Team],"CARRYING_FLAG");return;}
 // A flag objective forces a run at the enemy flag until ForcedUntil passes.
 if(Mode=="TEAM_FLAG_BATTLE"&&p.ForcedUntil>Time){SetGoal(p,Flags[1-p.Team].Position,"CAPTURING_FLAG");return;}
 // A resource choice from SeekResource claims the whole think, including its commitment window.
 if(SeekResource(p,targets))return;
 // Health pickups are sought below 45% health.
 if(p.Health<p.MaxHealth*.45){var h=Pick(p,"health");if(h!=null){SetGoal(p,h.Position,"SEARCHING_HEALTH");return;}}
 // Only with both magazine and reserve empty; weapon pickups serve as fallback ammo because Equip
 // refills ammo.
 if(p.Ammo==0&&p.ReserveAmmo==0){var a=Pick(p,"ammo")??Pick(p,"weapon");if(a!=null){SetGoal(p,a.Position,"SEARCHING_AMMO");return;}}
 // With a target and either reloading or under 25% health, candidate cover points sit 0.8 units
 // outside the midpoint of each side of every non-water obstacle; those walkable and hidden from
 // the target are sorted by distance and the nearest is used.
 if(target!=null&&(p.ReloadUntil>Time||p.Health<p.MaxHealth*.25)){var cover=Arena.Obstacles.Where(o=>o.Kind!="water").SelectMany(o=>new[]{new BattlePoint(o.X-.8,o.Y+o.H/2),new BattlePoint(o.X+o.W+.8,o.Y+o.H/2),new BattlePoint(o.X+o.W/2,o.Y-.8),new BattlePoint(o.X+o.W/2,o.Y+o.H+.8)}).Where(q=>Navigation.Walkable(q,.38)&&!Navigation.LineOfSight(q,target.Position,0)).OrderBy(q=>p.Position.Distance(q)).ToArray();if(cover.Length>0){SetGoal(p,cover[0],"TAKING_COVER");return;}}
 // Armor is worth a detour only when the nearest ready armor pickup is within 12 units.
 if(p.Armor<25){var a=Pick(p,"armor");if(a!=null&&p.Position.Distance(a.Position)<12){SetGoal(p,a.Position,"SEARCHING_ARMOR");return;}}
 // Flag mode: a displaced own flag is recovered first; if a teammate carries the enemy flag the
 // player moves to the carrier, and if no one carries it the player goes for it. A carrier not
 // found in Players falls through to the rules below.
 if(Mode=="TEAM_FLAG_BATTLE"){var own=Flags[p.Team];var enemyFlag=Flags[1-p.Team];if(!own.AtBase){SetGoal(p,own.Position,"CAPTURING_FLAG");return;}if(enemyFlag.Carrier!=""&&enemyFlag.Carrier!=p.Id){var carrier=Players.FirstOrDefault(x=>x.Id==enemyFlag.Carrier);if(carrier!=null){SetGoal(p,carrier.Position,"MOVING");return;}}else{SetGoal(p,enemyFlag.Position,"CAPTURING_FLAG");return;}}
 // Only weapons ranked above the current one count; each other living player already routing
 // within 1.5 of a pickup adds 6 to its cost, spreading players across items.
 var weaponItem=Pickups.Where(i=>i.ReadyAt<=Time&&i.Kind=="weapon"&&BattleWeapons.Get(i.Weapon).Rank>BattleWeapons.Get(p.Weapon).Rank).OrderBy(i=>p.Position.Distance(i.Position)+Players.Count(other=>other.Id!=p.Id&&other.IsAlive&&other.Route.Count>0&&other.Goal.Distance(i.Position)<1.5)*6).FirstOrDefault();
 // A weapon detour is skipped when a target is within 8 units.
 if(weaponItem!=null&&(target==null||p.Position.Distance(target.Position)>8)){SetGoal(p,weaponItem.Position,"SEARCHING_WEAPON");return;}
 // Inside 78% of weapon range with line of sight the player stops and fights, otherwise it closes
 // in; Combat does the actual firing.
 if(target!=null){var dist=p.Position.Distance(target.Position);var w=BattleWeapons.Get(p.Weapon);if(dist<w.Range*.78&&Navigation.LineOfSight(p.Position,target.Position,0)){p.Route.Clear();p.State=p.ReloadUntil>Time?"RELOADING":"ATTACKING";return;}SetGoal(p,target.Position,"MOVING");return;}
 // Wandering happens only when the route is finished: item points more than 4 away are ranked by
 // distance plus 12 per player whose goal lies within 4, and one of the best five is picked at
 // random.
 if(p.RouteIndex>=p.Route.Count){var points=Arena.ItemPoints.Where(q=>Navigation.Walkable(q,.38)&&p.Position.Distance(q)>4).OrderBy(q=>p.Position.Distance(q)+Players.Count(other=>other.Id!=p.Id&&other.Goal.Distance(q)<4)*12).Take(5).ToArray();if(points.Length>0)SetGoal(p,points[_random.Next(points.Length)],"MOVING");}
}
/// <summary>
/// Same crowd-weighted ranking as the weapon search in Think; returns null when no pickup of that
/// kind is ready.
/// </summary>
private BattlePickup? Pick(BattlePlayer p,string kind)=>Pickups.Where(i=>i.Kind==kind&&i.ReadyAt<=Time).OrderBy(i=>p.Position.Distance(i.Position)+Players.Count(other=>other.Id!=p.Id&&other.IsAlive&&other.Route.Count>0&&other.Goal.Distance(i.Position)<1.5)*6).FirstOrDefault();
private void Move(BattlePlayer p,double dt)
{
 // A mounted player is pinned in place.
 if(p.TurretMounted){p.Velocity=0;return;}
 // Without energy the player only decelerates at 12 units/s².
 if(p.InteractionEnergy<=0){p.Velocity=Math.Max(0,p.Velocity-dt*12);return;}
 // With no route, the player decelerates and, unless on a tower or turret task, steps away from
 // the nearest grounded living player closer than 1.35. The step is at most 1.8 units/s, never
 // past the 1.35 gap and never more than energy pays for. Coincident players use ordinal id order
 // to choose opposite directions, angle 0 or π.
 if(p.RouteIndex>=p.Route.Count){p.Velocity=Math.Max(0,p.Velocity-dt*12);if(p.Tower!=""||p.Turret!="")return;var other=Players.Where(other=>other.Id!=p.Id&&other.IsAlive&&other.Elevation<.1&&p.Position.Distance(other.Position)<1.35).OrderBy(other=>p.Position.Distance(other.Position)).FirstOrDefault();if(other!=null){var distance=p.Position.Distance(other.Position);var away=distance<.01?(String.CompareOrdinal(p.Id,other.Id)<0?0:Math.PI):Math.Atan2(p.Y-other.Y,p.X-other.X);var by=Math.Min(dt*1.8,Math.Min(1.35-distance,p.InteractionEnergy/Config.EnergyPerMeter));var separated=new BattlePoint(p.X+Math.Cos(away)*by,p.Y+Math.Sin(away)*by);if(Navigation.Walkable(separated,.38)){p.X=separated.X;p.Y=separated.Y;p.InteractionEnergy-=by*Config.EnergyPerMeter;}}return;}
 while(p.RouteIndex<p.Route.Count&&p.Position.Distance(p.Route[p.RouteIndex])<.09)p.RouteIndex++;
 // Close waypoints were skipped above; reaching the end here means arrival this tick.
 if(p.RouteIndex>=p.Route.Count)return;
 // MoveAngle follows the path while Angle, the facing, is turned separately at the end of Move.
 var next=p.Route[p.RouteIndex];var distNext=p.Position.Distance(next);var angle=Math.Atan2(next.Y-p.Y,next.X-p.X);p.MoveAngle=angle;
 // Velocity ramps up gradually.
double speed=Config.MoveSpeed*(p.BoostUntil>Time?p.Boost:1)*(p.ChargedUntil>Time?Config.FullEnergySpeed:1)*(p.CarryFlag>=0?1-Config.FlagSpeedPenalty:1);
// Acceleration is 12 units/s², so from rest one 1/30 s tick gives velocity 0.4 when the cap is
// higher; boost, full-energy charge and the flag penalty multiply the cap.
p.Velocity=Math.Min(speed,p.Velocity+dt*12);
// Movement per tick follows the current velocity, limited by the remaining energy.
double stepDistance=Math.Min(distNext,Math.Min(p.Velocity*dt,p.InteractionEnergy/Config.EnergyPerMeter));
// The waypoint-skip loop guarantees distNext is at least .09, so the division is safe and the step
// never overshoots the waypoint.
var step=new BattlePoint(p.X+(next.X-p.X)/distNext*stepDistance,p.Y+(next.Y-p.Y)/distNext*stepDistance);
// Soft repulsion from nearby bodies (anti-cling).
foreach(var other in Players.Where(x=>x.Id!=p.Id&&x.IsAlive&&x.Position.Distance(step)<1.1))
{
 // Each nearby body is handled in turn, so pushes accumulate on the running step.
 var d=step.Distance(other.Position);
 double nx=step.X-other.X, ny=step.Y-other.Y;
 // Coincident positions get a fixed push direction by team so both bodies do not pick the same
 // way.
 if(d<.01){nx=p.Team==0?1:-1;ny=.3;d=1;}
 // Push is half the remaining overlap of 1.1, capped at this tick's step; at distance .7 the push
 // is .2 if the step is at least that long.
 var force=Math.Min(stepDistance,(1.1-d)*.5);
 var repulsed=new BattlePoint(step.X+nx/d*force,step.Y+ny/d*force);
 // A push into an unwalkable spot is dropped and the unpushed step is kept.
 if(Navigation.Walkable(repulsed,.38))step=repulsed;
}
// A blocked step clears the route and zeroes both timers so the next tick rethinks and repaths
// immediately.
if(!Navigation.Walkable(step,.38)){p.NextPath=0;p.Route.Clear();p.NextThink=0;return;}
// Repulsion can lengthen the step past the energy budget, so it is rescaled back along the same
// direction.
double moved=p.Position.Distance(step);double maxMove=p.InteractionEnergy/Config.EnergyPerMeter;if(moved>maxMove){step=new BattlePoint(p.X+(step.X-p.X)*maxMove/moved,p.Y+(step.Y-p.Y)*maxMove/moved);moved=maxMove;}
// Energy is charged for the distance actually covered, never going below zero.
p.InteractionEnergy=Math.Max(0,p.InteractionEnergy-moved*Config.EnergyPerMeter);p.X=step.X;p.Y=step.Y;
// With no enemy in range, the body turns toward the walking direction.
if(Players.FirstOrDefault(t=>Enemy(p,t)&&p.Position.Distance(t.Position)<=BattleWeapons.Get(p.Weapon).Range&&Navigation.LineOfSight(p.Position,t.Position,0))==null)
{var da=Math.Atan2(Math.Sin(angle-p.Angle),Math.Cos(angle-p.Angle));p.Angle+=Math.Clamp(da,-dt*7,dt*7);}
}
/// <summary>
/// A flag objective only sets ForcedUntil; a turret objective goes to BeginTurret; anything else
/// claims the nearest tower, by entry distance, that no other living player holds, or is dropped
/// when none is free.
/// </summary>
private void BeginObjective(BattlePlayer p,BattleCommand command)
{
 if(command.Action=="battle.flag"){p.ForcedUntil=Time+command.Duration;return;}
 if(command.Action=="battle.turret"){BeginTurret(p,command.Duration);return;}
 var tower=Arena.Towers.Where(t=>!Players.Any(other=>other.Id!=p.Id&&other.IsAlive&&other.Tower==t.Id)).OrderBy(t=>p.Position.Distance(t.Entry)).FirstOrDefault();
 if(tower==null)return;
 // UpdateTower drives the tower from here, and Think stays idle while Tower is set.
 p.Tower=tower.Id;p.TowerPhase="entry";p.TowerDuration=command.Duration;SetGoal(p,tower.Entry,"GOING_TO_TOWER");
}
/// <summary>
/// Tower sequence entry, climb, sniping, descend; the weapon is swapped at the top and restored
/// before leaving.
/// </summary>
private void UpdateTower(BattlePlayer p)
{
 if(p.Tower=="")return;
 var tower=Arena.Towers.First(t=>t.Id==p.Tower);
 // Lack of energy stalls every phase except sniping, which can finish while tired.
 if(p.InteractionEnergy<=0&&p.TowerPhase!="sniping"){p.State="TIRED";return;}
 switch(p.TowerPhase){
 case "entry":if(p.Position.Distance(tower.Entry)<1){p.TowerPhase="climb";SetGoal(p,tower.Top,"GOING_TO_TOWER");}break;
 // Elevation is the covered fraction of the entry-to-top distance: with 10 units between them and
 // 4 left, it is .6. At the top the current loadout is saved and Equip grants the sniper, which it
 // only allows in this phase.
 case "climb":p.Elevation=Math.Clamp(1-p.Position.Distance(tower.Top)/tower.Entry.Distance(tower.Top),0,1);if(p.Position.Distance(tower.Top)<1){p.Elevation=1;p.TowerPhase="sniping";p.PreviousWeapon=p.Weapon;p.PreviousAmmo=p.Ammo;p.PreviousReserve=p.ReserveAmmo;Equip(p,"sniper");p.SniperUntil=Time+p.TowerDuration;p.Route.Clear();}break;
 // When the sniping window ends, the saved weapon, magazine and reserve are restored exactly, not
 // refilled.
 case "sniping":p.State="SNIPING";if(Time>=p.SniperUntil){p.Weapon=p.PreviousWeapon;p.Ammo=p.PreviousAmmo;p.ReserveAmmo=p.PreviousReserve;p.ReloadUntil=0;p.TowerPhase="descend";SetGoal(p,tower.Entry,"MOVING");}break;
 // Elevation falls with the distance from the entry; reaching it clears the tower task and forces
 // a new think.
 case "descend":p.Elevation=Math.Clamp(p.Position.Distance(tower.Entry)/tower.Entry.Distance(tower.Top),0,1);if(p.Position.Distance(tower.Entry)<1){p.Elevation=0;p.Tower="";p.TowerPhase="";p.NextThink=0;}break;
 }
 // Rebuilds a route that ended or was cleared, for example by a blocked step in Move, so climbs
 // and descents continue.
 if(p.RouteIndex>=p.Route.Count&&p.TowerPhase!="sniping")SetGoal(p,p.TowerPhase=="climb"?tower.Top:tower.Entry,"GOING_TO_TOWER");
}
/// <summary>
/// With podium 8 and support 6 seconds: 0–8 podium, 8–14 likes, 14–20 gifts, then score. With
/// support rankings off, the support time is 0 and likes and gifts are skipped.
/// </summary>
public string CeremonyStage => Phase!="SCOREBOARD" ? "" : Time-PhaseStarted<_ceremonyPodium ? "podium" : Time-PhaseStarted<_ceremonyPodium+_ceremonySupport ? "likes" : Time-PhaseStarted<_ceremonyPodium+2*_ceremonySupport ? "gifts" : "score";
public void RecordSupport(GarriBex.Core.Models.LiveEvent e)
{
 // Only likes and gifts count, and nothing is recorded between the end of a round and the next
 // arena load.
 if(Phase is "ROUND_END" or "SCOREBOARD" or "ARENA_VOTING" or "LOADING_ARENA" || e.Type is not (GarriBex.Core.Models.LiveEventType.Gift or GarriBex.Core.Models.LiveEventType.Like))return;
 var id=BattleLiveAdapter.Identity(e.User);
 if(String.IsNullOrWhiteSpace(id)||id.Length>160)return;
 // Once 512 supporters exist, new identities are ignored but existing ones keep accumulating.
 if(!_supporters.TryGetValue(id,out var current)&&_supporters.Count>=512)return;
 // A fresh record starts as an anonymous viewer; an existing one is copied with "with" before the
 // update.
 current=current is null?new("","Viewer","",0,0,0):current with{};
 int likes=e.Type==GarriBex.Core.Models.LiveEventType.Like?Math.Clamp(e.Likes,0,100000):0;
 int gifts=e.Type==GarriBex.Core.Models.LiveEventType.Gift?Math.Clamp(e.Gift?.DeltaAmount??0,0,100000):0;
 // Uses long so the maximum of 100000 gifts at 1000000 coins each, 1e11, cannot overflow.
 long coins=(long)gifts*Math.Clamp(e.Gift?.Coins??0,0,1000000);
 // Nicknames are cut to 32 characters; a blank nickname keeps the stored name.
 var name=String.IsNullOrWhiteSpace(e.User.Nickname)?current.Name:e.User.Nickname[..Math.Min(32,e.User.Nickname.Length)];
 // Each total is capped at 1e12; an avatar URL replaces the stored one only when 1 to 2048
 // characters long.
 _supporters[id]=new(id,name,e.User.AvatarUrl is{Length:>0 and <=2048}?e.User.AvatarUrl:current.Avatar,Math.Min(1000000000000L,current.Likes+likes),Math.Min(1000000000000L,current.GiftCoins+coins),Math.Min(1000000000000L,current.Gifts+gifts));
}
private void FreezeResults()
{
 // Results are ordered by score, then kills, fewer deaths, then id, so equal players still order
 // the same way every time.
 RoundResults=Players.OrderByDescending(p=>p.Score).ThenByDescending(p=>p.Kills).ThenBy(p=>p.Deaths).ThenBy(p=>p.Id,StringComparer.Ordinal).Select(p=>new BattleResult(p.Id,p.Name,p.Avatar,p.Color,p.Team,p.Kills,p.Deaths,p.Assists,p.Score)).ToArray();
 // Top three likers; ties go to the ordinally smaller id.
 TopLikes=_supporters.Values.Where(p=>p.Likes>0).OrderByDescending(p=>p.Likes).ThenBy(p=>p.Id,StringComparer.Ordinal).Take(3).ToArray();
 // Gifts rank by coin value first and gift count second, counting only supporters who sent at
 // least one gift.
 TopGifts=_supporters.Values.Where(p=>p.Gifts>0).OrderByDescending(p=>p.GiftCoins).ThenByDescending(p=>p.Gifts).ThenBy(p=>p.Id,StringComparer.Ordinal).Take(3).ToArray();
}
/// <summary>
/// Skipped at 80 pickups or when every walkable item point already has a ready pickup within 1.5.
/// Weapon ids come from Ground indices 1 to 3, and the supply expires after 60 s.
/// </summary>
private void SpawnArenaSupply(){if(Pickups.Count>=80)return;var points=Arena.ItemPoints.Where(pos=>Navigation.Walkable(pos,.38)&&!Pickups.Any(i=>i.ReadyAt<=Time&&i.Position.Distance(pos)<1.5)).ToArray();if(points.Length==0)return;var pos=points[_random.Next(points.Length)];string[] kinds={"weapon","ammo","armor","health"};var kind=kinds[_random.Next(kinds.Length)];Pickups.Add(new(){Id=++_pickupId,X=pos.X,Y=pos.Y,Kind=kind,Weapon=BattleWeapons.Ground[1+_random.Next(3)].Id,Temporary=true,ExpiresAt=Time+60});Emit("pickup-spawn",pos,0,"SUPRIMENTO NA ARENA");}
public BattleOptions Config{get;set;}=new();
public List<BattlePlayer> Players{get;}=[];
public List<BattlePickup> Pickups{get;}=[];
public List<BattleFlag> Flags{get;}=[];
public Queue<BattleEffect> Effects{get;}=new();
public Queue<BattleKill> KillFeed{get;}=new();
public Dictionary<string,int> Votes{get;}=new();
/// <summary>
/// Indexed by team 0 or 1; kills and flag objectives add to it outside deathmatch.
/// </summary>
public int[] TeamScore{get;}=new int[2];
/// <summary>
/// _accumulator holds leftover real time below one tick; _nextSupply is the next automatic supply
/// time.
/// </summary>
private long _effectId;private int _pickupId;private double _accumulator;private double _nextSupply;
/// <summary>
/// Seed 0 gives an unseeded generator, any other seed a repeatable one; LoadArena then rebuilds the
/// arena using Config.ArenaScale.
/// </summary>
public BattleWorld(int seed=0){_random=seed==0?new():new(seed);Arena=ArenaDefinition.Create("dock");Navigation=new(Arena);LoadArena("dock");}
/// <summary>
/// Time keeps running across a reset; only players, queues, scores, supporters and results are
/// cleared, and the arena is reloaded from Config.
/// </summary>
public void Reset(){Players.Clear();Effects.Clear();KillFeed.Clear();_cooldowns.Clear();Votes.Clear();Winner="";_accumulator=0;_supporters.Clear();RoundResults=Array.Empty<BattleResult>();TopLikes=Array.Empty<BattleSupport>();TopGifts=Array.Empty<BattleSupport>();_roundMode=Config.Mode;LoadArena(Config.Arena);SetPhase("WAITING_FOR_PLAYERS",0);}
private void SetPhase(string phase,double duration){Phase=phase;PhaseStarted=Time;PhaseEnds=Time+duration;Revision++;}
/// <summary>
/// Deathmatch needs two active in-live players; team modes need at least one on each team.
/// </summary>
private bool EnoughPlayers(){var active=Players.Where(p=>p.IsInLive&&p.IsActive).ToArray();return Mode=="DEATHMATCH"?active.Length>=2:active.Any(p=>p.Team==0)&&active.Any(p=>p.Team==1);}
/// <summary>
/// Each call adds at most .25 s, so a long stall runs at most 7 ticks: .25 s gives 7 ticks of 1/30
/// with about .0167 s carried to the next call.
/// </summary>
public void Step(double elapsed){if(!double.IsFinite(elapsed)||elapsed<=0)return;_accumulator+=Math.Min(elapsed,.25);while(_accumulator>=1/30.0){_accumulator-=1/30.0;Tick(1/30.0);}}
private void Tick(double dt) {
 // UpdatePresence runs before any phase logic, so leaves and idle removals happen in every phase.
 Time+=dt;Revision++;UpdatePresence();
    while(Effects.TryPeek(out var eff)&& Time-eff.At>2.5)Effects.Dequeue();
 while(KillFeed.TryPeek(out var k)&&Time-k.At>6)KillFeed.Dequeue();
 // Cooldowns are purged once they expired more than a second ago.
 foreach(var id in _cooldowns.Where(x=>x.Value<Time-1).Select(x=>x.Key).ToArray())_cooldowns.Remove(id);
 if(Phase=="WAITING_FOR_PLAYERS"){
 // Settings changed while waiting are applied by reloading the arena.
 if(Arena.Id!=Config.Arena||Mode!=Config.Mode||Math.Abs(Arena.Scale-Config.ArenaScale)>.001){_roundMode=Config.Mode;LoadArena(Config.Arena);}
 if(EnoughPlayers())SetPhase("READY",.5);
 return;
 }
 // Losing the player minimum during READY or COUNTDOWN returns to waiting; READY lasts .5 s, and
 // the round deadline is set when PLAYING starts.
 if(Phase is "READY" or "COUNTDOWN"){if(!EnoughPlayers()){SetPhase("WAITING_FOR_PLAYERS",0);return;}if(Time>=PhaseEnds){if(Phase=="READY")SetPhase("COUNTDOWN",Config.CountdownSeconds);else{RoundEnds=Time+Config.RoundSeconds;SetPhase("PLAYING",0);}}return;}
 // Podium and support timings are captured here so CeremonyStage matches the scoreboard length.
 if(Phase=="ROUND_END"){if(Time>=PhaseEnds){_ceremonyPodium=Config.PodiumSeconds;_ceremonySupport=Config.ShowSupporterRankings?Config.SupporterSeconds:0;SetPhase("SCOREBOARD",_ceremonyPodium+2*_ceremonySupport+Config.ScoreboardSeconds);}return;}
 // Each known arena starts voting at zero, so arenas nobody voted for can still win a tie at zero.
 if(Phase=="SCOREBOARD"){if(Time>=PhaseEnds){Votes.Clear();foreach(var id in ArenaDefinition.Ids)Votes[id]=0;SetPhase("ARENA_VOTING",Config.VotingSeconds);}return;}
 // The highest total wins; on a tie the current arena is removed from the choices so the next
 // round changes arenas, and the rest are picked at random. Example: dock 3, yard 3 with dock
 // current leaves yard.
 if(Phase=="ARENA_VOTING"){if(Time>=PhaseEnds){var best=Votes.Values.DefaultIfEmpty().Max();var choices=ArenaDefinition.Ids.Where(id=>Votes.GetValueOrDefault(id)==best).ToList();if(choices.Count>1)choices.Remove(Arena.Id);Config.Arena=choices[_random.Next(choices.Count)];SetPhase("LOADING_ARENA",2);}return;}
 if(Phase=="LOADING_ARENA"){if(Time>=PhaseEnds){_roundMode=Config.Mode;LoadArena(Config.Arena);SetPhase("WAITING_FOR_PLAYERS",0);}return;}
 // KillLimit doubles as the team-score limit in team modes.
 if(Time>=RoundEnds||(Mode=="DEATHMATCH"&&Players.Any(p=>p.Kills>=Config.KillLimit))||(Mode!="DEATHMATCH"&&TeamScore.Max()>=Config.KillLimit)){EndRound();return;}
 // Collect moves a taken pickup's ReadyAt into the future, so temporary pickups vanish once taken
 // or expired instead of respawning.
 Pickups.RemoveAll(p=>p.Temporary&&(p.ExpiresAt<Time||p.ReadyAt>Time));if(Config.AutoSupply&&Time>=_nextSupply){_nextSupply=Time+Config.SupplyInterval;SpawnArenaSupply();}
 // Iterates a copy of the player list; inactive or absent players are skipped entirely.
 foreach (var p in Players.ToArray()) {
     if(!p.IsInLive||!p.IsActive)continue;
     // Dead players wait for RespawnAt and skip all other updates that tick.
     if(!p.IsAlive){if(Time>=p.RespawnAt)Spawn(p);continue;}
     // Regeneration adds RegenRate per second, capped at MaxHealth.
     UpdateInventory(p);if(p.RegenUntil>Time)p.Health=Math.Min(p.MaxHealth,p.Health+p.RegenRate*dt);
     // Thinking runs every .2 s, or .1 s while charged, plus up to .05 s jitter so players do not
     // all think on the same tick.
     UpdateTower(p);UpdateTurret(p);if(Time>=p.NextThink){p.NextThink=Time+(p.ChargedUntil>Time?.1:.2)+_random.NextDouble()*.05;Think(p);}
        Move(p, dt); Collect(p); Combat(p); UpdateFlags(p);
    }
 // Dropped, uncarried flags return home once ReturnAt passes.
 foreach(var f in Flags.Where(f=>!f.AtBase&&f.Carrier==""&&f.ReturnAt<=Time))ReturnFlag(f);
 UpdateCrown();
}
/// <summary>
/// Only ends a PLAYING round. Deathmatch gives the win to the top killer, or "Empate" when no
/// players exist or the top two share kills; team modes compare TeamScore. Routes and turrets are
/// cleared before results are frozen.
/// </summary>
public void EndRound(){if(Phase!="PLAYING")return;if(Mode=="DEATHMATCH"){var ordered=Players.OrderByDescending(p=>p.Kills).ToArray();Winner=ordered.Length==0?"Empate":(ordered.Length>1&&ordered[0].Kills==ordered[1].Kills?"Empate":ordered[0].Name);}else Winner=TeamScore[0]==TeamScore[1]?"Empate":TeamScore[0]>TeamScore[1]?"Time Azul":"Time Vermelho";foreach(var p in Players){p.Route.Clear();p.Velocity=0;ReleaseTurret(p);}FreezeResults();Emit("victory",new(Arena.Width/2,Arena.Height/2),0,Winner);SetPhase("ROUND_END",2.5);}
/// <summary>
/// Loading an arena resets pickups, flags, queues, team scores and supporters, and schedules the
/// first automatic supply.
/// </summary>
private void LoadArena(string id){Arena=ArenaDefinition.Create(id,Config.ArenaScale);Navigation=new(Arena);Pickups.Clear();Flags.Clear();Effects.Clear();KillFeed.Clear();TeamScore[0]=TeamScore[1]=0;_nextSupply=Time+Config.SupplyInterval;_supporters.Clear();
 for(int t=0;t<2;t++)Flags.Add(new(){Team=t,X=Arena.Bases[t].X,Y=Arena.Bases[t].Y});
 // Item points cycle health, armor, ammo, weapon, power by index and weapons through Ground[i %
 // 4]. Player stats reset, energy is capped, and every in-live player is reactivated and
 // respawned.
 string[] kinds={"health","armor","ammo","weapon","power"};for(int i=0;i<Arena.ItemPoints.Length;i++){var pos=Arena.ItemPoints[i];if(Navigation.Walkable(pos,.38))Pickups.Add(new(){Id=++_pickupId,X=pos.X,Y=pos.Y,Kind=kinds[i%5],Weapon=BattleWeapons.Ground[i%4].Id});}foreach(var p in Players){p.Score=p.Kills=p.Deaths=p.Assists=p.ObjectivePoints=0;p.MaxHealth=100;p.CrownOwner=false;p.CarryFlag=-1;p.Objectives.Clear();p.InteractionEnergy=Math.Min(p.InteractionEnergy,Config.EnergyCap);if(p.IsInLive){p.IsActive=true;Spawn(p);}}
}
/// <summary>
/// The effect queue holds at most 180 entries, dropping the oldest; ids share the counter with the
/// kill feed.
/// </summary>
private void Emit(string kind,BattlePoint p,double value=0,string text="",string weapon="",BattlePoint? target=null,double height=1.25,string targetId="",string sourceId="",string region="body"){if(Effects.Count>=180)Effects.Dequeue();var end=target??p;Effects.Enqueue(new BattleEffect(++_effectId,kind,p.X,p.Y,end.X,end.Y,value,text,weapon,Time,height,targetId,sourceId,region));}
/// <summary>
/// The crown moves only when the leader has strictly more kills than the current holder and at
/// least one kill; among equal leaders the earliest in Players wins.
/// </summary>
private void UpdateCrown(){var holder=Players.FirstOrDefault(p=>p.CrownOwner);var leader=Players.OrderByDescending(p=>p.Kills).FirstOrDefault();if(leader==null||leader.Kills==0||holder!=null&&holder.Kills>=leader.Kills)return;if(holder!=null)holder.CrownOwner=false;leader.CrownOwner=true;Emit("crown",leader.Position,0,"NOVO LÍDER!");}
/// <summary>
/// Lists and dictionaries are copied into arrays or new dictionaries, so the snapshot does not hold
/// these collections.
/// </summary>
public object Snapshot()=>new{Revision,Time,Phase,PhaseStarted,PhaseEnds,RoundEnds,Mode,Winner,Arena,Players=Players.ToArray(),Pickups=Pickups.ToArray(),Flags=Flags.ToArray(),TeamScore=TeamScore.ToArray(),Effects=Effects.ToArray(),KillFeed=KillFeed.ToArray(),Votes=Votes.ToDictionary(x=>x.Key,x=>x.Value),Config,CeremonyStage,RoundResults,TopLikes,TopGifts};
/// <summary>
/// A target must be a different living, active, in-live player; in deathmatch everyone qualifies,
/// otherwise only the other team.
/// </summary>
private bool Enemy(BattlePlayer a,BattlePlayer b)=>a.Id!=b.Id&&b.IsAlive&&b.IsActive&&b.IsInLive&&(Mode=="DEATHMATCH"||a.Team!=b.Team);
private void UpdateInventory(BattlePlayer p){
 // A finished reload moves only the missing rounds from reserve, limited by what the reserve
 // holds.
 if(p.ReloadUntil>0&&Time>=p.ReloadUntil){
 int missing=BattleWeapons.Get(p.Weapon).Magazine-p.Ammo;int moved=Math.Min(missing,p.ReserveAmmo);
 p.Ammo+=moved;p.ReserveAmmo-=moved;p.ReloadUntil=0;
 }
 // Reload starts automatically on an empty magazine; an active upgrade divides its time by 1.25,
 // so 2 s becomes 1.6 s.
 if(p.Ammo<=0&&p.ReserveAmmo>0&&p.ReloadUntil==0){p.ReloadUntil=Time+BattleWeapons.Get(p.Weapon).Reload/(p.UpgradeUntil>Time?1.25:1);p.State="RELOADING";Emit("reload",p.Position);}
}
private void Combat(BattlePlayer p){
	if(p.TurretMounted){FireTurret(p);return;}
	// No energy, an active reload or an empty magazine stops firing and drops the aim target.
	if(p.InteractionEnergy<=0||p.ReloadUntil>Time||p.Ammo<=0){p.AimTargetId="";return;}
	var weapon=BattleWeapons.Get(p.Weapon);
	// An elevated shooter (over .8) reaches 2.5 times the detection radius, still capped by weapon
	// range; line of sight is tested from height Elevation × 3.7.
	var target=Players.Where(t=>Enemy(p,t)&&p.Position.Distance(t.Position)<=Math.Min(weapon.Range,Config.DetectionRadius*(p.Elevation>.8?2.5:1))&&Navigation.LineOfSight(p.Position,t.Position,p.Elevation*3.7)).OrderBy(t=>p.Position.Distance(t.Position)).FirstOrDefault();
	if(target==null){p.AimTargetId="";p.AimPitch=0;return;}
	// AimAt must report the aim settled, and the fire interval must have passed.
	if(!AimAt(p,target)||Time<p.NextFire)return;
	// Shooting ends spawn protection at once and costs .15 energy per shot.
	p.ProtectedUntil=0;p.Ammo--;p.LastShotAt=Time;p.InteractionEnergy=Math.Max(0,p.InteractionEnergy-.15);p.NextFire=Time+weapon.Interval;p.State=p.Elevation>.8?"SNIPING":"ATTACKING";
	double dist=p.Position.Distance(target.Position);
	// Shotgun damage falls off with distance.
	double falloff=weapon.Id=="shotgun"?Math.Max(.08,Math.Pow(1-dist/weapon.Range,1.4)):1;
	// Shotgun example: at half range the factor is 0.5^1.4, about .38; it never drops below .08.
	double damage=weapon.Damage*falloff*(p.UpgradeUntil>Time?p.Upgrade:1);
	ResolveBullet(p,target,weapon.Id,damage,weapon.Accuracy,weapon.Range);
}
public void Hit(BattlePlayer attacker,BattlePlayer target,double damage,string weapon="pistol",string region="body",double height=1.25)
{
    // Ignored outside PLAYING, against non-enemies or protected or shielded targets, and for
    // non-finite or non-positive damage.
    if(Phase!="PLAYING"||!Enemy(attacker,target)||target.ProtectedUntil>Time||target.ShieldUntil>Time||!double.IsFinite(damage)||damage<=0)return;
    target.LastHitAt=Time;
    // Armor absorbs up to 70% of the damage: 40 damage against 10 armor gives 10 absorbed and 30
    // to health; against 50 armor, 28 absorbed and 12 to health.
    double abs=Math.Min(target.Armor,damage*.7),hp=Math.Min(target.Health,damage-abs);
    target.Armor-=abs;target.Health-=hp;target.Damagers[attacker.Id]=Time;
    if(abs>0)Emit("armor-hit",target.Position,Math.Round(abs,1),"",weapon,null,height,target.Id,attacker.Id,region);
    if(hp>0)Emit("hit",target.Position,Math.Round(hp,1),"",weapon,null,height,target.Id,attacker.Id,region);
    if(abs>0&&target.Armor<=0)Emit("armor-break",target.Position,0,"COLETE QUEBRADO");
    // On death the killer gets 100 score and, in team modes, KillPoints for the team; every other
    // damager within the last 8 s gets an assist worth 25. A carried flag drops and the turret is
    // released.
    if(target.Health>0)return;target.Health=0;target.IsAlive=false;target.State="DEAD";target.DiedAt=Time;target.Deaths++;target.RespawnAt=Time+Config.RespawnSeconds;target.Route.Clear();target.Velocity=0;DropFlag(target);attacker.Kills++;attacker.Score+=100;if(Mode!="DEATHMATCH")TeamScore[attacker.Team]+=Config.KillPoints;foreach(var id in target.Damagers.Where(x=>x.Key!=attacker.Id&&Time-x.Value<=8).Select(x=>x.Key)){var a=Players.FirstOrDefault(x=>x.Id==id);if(a!=null){a.Assists++;a.Score+=25;}}ReleaseTurret(target);
 // The kill feed keeps the five latest kills.
 if(KillFeed.Count>=5)KillFeed.Dequeue();KillFeed.Enqueue(new BattleKill(++_effectId,attacker.Name,target.Name,weapon,Time,attacker.Id,target.Id,attacker.Avatar,target.Avatar));Emit("kill",target.Position,100,attacker.Name,weapon);
}
/// <summary>
/// Tower and turret tasks block collection; pickups must be ready, in reach (.95 or the magnet
/// radius) and in line of sight.
/// </summary>
private void Collect(BattlePlayer p){if(p.Tower!=""||p.Turret!="")return;foreach(var i in Pickups.Where(i=>i.ReadyAt<=Time&&p.Position.Distance(i.Position)<(p.MagnetUntil>Time?p.MagnetRadius:.95)&&Navigation.LineOfSight(p.Position,i.Position,0)).ToArray()){
 // Pickups that would give nothing are left for others. Sniper weapon pickups become assault; a
 // weapon is skipped only if the held one ranks at least as high and reserve ammo remains. Power
 // is always taken.
 bool take=true;switch(i.Kind){case "health":if(p.Health>=p.MaxHealth)take=false;else{p.Health=Math.Min(p.MaxHealth,p.Health+40);Emit("heal",p.Position,40,"VIDA +40");}break;case "armor":if(p.Armor>=Config.MaxArmor)take=false;else{p.Armor=Math.Min(Config.MaxArmor,p.Armor+50);Emit("armor",p.Position,50,"COLETE +50");}break;case "ammo":if(p.ReserveAmmo>=BattleWeapons.Get(p.Weapon).Magazine*6)take=false;else{p.ReserveAmmo+=BattleWeapons.Get(p.Weapon).Magazine*2;Emit("ammo",p.Position,0,"MUNIÇÃO");}break;case "weapon":if(i.Weapon=="sniper")i.Weapon="assault";if(BattleWeapons.Get(p.Weapon).Rank>=BattleWeapons.Get(i.Weapon).Rank&&p.ReserveAmmo>0)take=false;else Equip(p,i.Weapon);break;case "power":p.ShieldUntil=Time+5;Emit("shield",p.Position,0,"ESCUDO 5s");break;}
 // Respawn delay scales ItemRespawnSeconds: ammo .5, health .75, power 1.5, others 1.
 if(take){p.LastPickupAt=Time;i.ReadyAt=Time+Config.ItemRespawnSeconds*(i.Kind=="ammo"?.5:i.Kind=="health"?.75:i.Kind=="power"?1.5:1);}
}}
/// <summary>
/// The sniper is granted only while sniping at elevation .8 or more, otherwise assault; a swap
/// fills the magazine plus three magazines of reserve.
/// </summary>
private void Equip(BattlePlayer p,string id){if(id=="sniper"&&(p.TowerPhase!="sniping"||p.Elevation<.8))id="assault";var w=BattleWeapons.Get(id);p.Weapon=w.Id;p.Ammo=w.Magazine;p.ReserveAmmo=w.Magazine*3;p.ReloadUntil=0;Emit("swap",p.Position,0,w.Id,w.Id);}
private void ReturnFlag(BattleFlag f){f.X=Arena.Bases[f.Team].X;f.Y=Arena.Bases[f.Team].Y;f.AtBase=true;f.Carrier="";f.ReturnAt=0;}
/// <summary>
/// A dropped flag stays where its carrier was and returns home by itself after 20 s unless touched
/// first.
/// </summary>
private void DropFlag(BattlePlayer p){if(p.CarryFlag<0)return;var f=Flags[p.CarryFlag];f.X=p.X;f.Y=p.Y;f.Carrier="";f.AtBase=false;f.ReturnAt=Time+20;p.CarryFlag=-1;}
/// <summary>
/// Each objective point is worth 100 personal score and one team point.
/// </summary>
private void ObjectiveScore(BattlePlayer p,int value){p.ObjectivePoints+=value;p.Score+=value*100;TeamScore[p.Team]+=value;}
/// <summary>
/// The carried flag follows its carrier; a capture needs the carrier within 1.4 of its own base
/// while its own flag sits there.
/// </summary>
private void UpdateFlags(BattlePlayer p){if(Mode!="TEAM_FLAG_BATTLE")return;if(p.CarryFlag>=0){var f=Flags[p.CarryFlag];f.X=p.X;f.Y=p.Y;if(p.Position.Distance(Arena.Bases[p.Team])<1.4&&Flags[p.Team].AtBase){ReturnFlag(f);p.CarryFlag=-1;ObjectiveScore(p,Config.CapturePoints);Emit("capture",p.Position,Config.CapturePoints,"BANDEIRA CAPTURADA");}return;}foreach(var f in Flags.Where(f=>f.Carrier==""&&p.Position.Distance(f.Position)<1.2)){
 // Touching your team's dropped flag returns it and scores RecoverPoints; an uncarried flag at
 // base does nothing.
 if(f.Team==p.Team){if(!f.AtBase){ReturnFlag(f);ObjectiveScore(p,Config.RecoverPoints);Emit("capture",p.Position,Config.RecoverPoints,"BANDEIRA RECUPERADA");}}
 else{var pickedFromBase=f.AtBase;f.Carrier=p.Id;f.AtBase=false;p.CarryFlag=f.Team;p.State="CARRYING_FLAG";if(pickedFromBase)ObjectiveScore(p,Config.FlagPickupPoints);Emit("flag",p.Position,0,"BANDEIRA");}}}
/// <summary>
/// Returns true only when the command is accepted. Votes skip the player and cooldown checks; joins
/// skip the cooldown.
/// </summary>
public bool Apply(string id,string name,string avatar,BattleCommand command)
{
 if(!BattleActions.All.Contains(command.Action))return false;
 // Vote weight is Value × Quantity clamped to 1..1000 and cast to int; each arena total is capped
 // at 1000000.
 if(command.Action=="battle.vote"){if(Phase!="ARENA_VOTING"||!ArenaDefinition.Ids.Contains(command.Item))return false;Votes[command.Item]=Math.Min(1000000,Votes.GetValueOrDefault(command.Item)+(int)Math.Clamp(command.Value*Math.Clamp(command.Quantity,1,100),1,1000));return true;}
 if(Phase is "ROUND_END" or "SCOREBOARD" or "ARENA_VOTING" or "LOADING_ARENA")return false;
	// Joining goes to Join and returns whether a player was created or reused.
	var p=Players.FirstOrDefault(p=>p.Id==id);if(command.Action=="battle.join"){p=Join(id,name,avatar,command.Team);return p!=null;}
 if(p==null||!p.IsInLive||!p.IsAlive||!p.IsActive)return false;
 // Cooldowns are kept per player and per action, so different actions do not block each other.
 string key=id+"/"+command.Action;if(_cooldowns.TryGetValue(key,out var until)&&Time<until)return false;
 // Value 5 with Quantity 3 gives amount 15; a non-finite value gives 25 and a non-finite duration
 // 10 s.
 var amount=double.IsFinite(command.Value)?Math.Clamp(command.Value*Math.Clamp(command.Quantity,1,100),0,1000):25;var duration=double.IsFinite(command.Duration)?Math.Clamp(command.Duration,1,120):10;
 if(command.Action=="battle.flag"&&Mode!="TEAM_FLAG_BATTLE")return false;

switch(command.Action){
 // Up to five objectives wait in the queue; Think starts them one per think with the clamped
 // duration.
 case "battle.tower": case "battle.flag": case "battle.turret": if(p.Objectives.Count>=5)return false; p.Objectives.Enqueue(command with{Duration=duration});break;
 // One of each basic kind is spawned beside the player, each subject to the 80-pickup cap.
 case "battle.supply":string[] supplyKinds={"health","armor","ammo","weapon"};foreach(var kind in supplyKinds)SpawnPickup(p,kind,BattleWeapons.Ground[1+_random.Next(3)].Id);break;
 case "battle.regen":p.RegenRate=Math.Clamp(amount,1,25);p.RegenUntil=Time+duration;Emit("heal",p.Position,amount,"REGENERAÇÃO");break;
 case "battle.magnet":p.MagnetRadius=Math.Clamp(amount,1,6);p.MagnetUntil=Time+duration;Emit("radar",p.Position,0,"COLETA AMPLIADA");break;
 // Aims at the nearest visible enemy within 20; every visible enemy within 4 of it takes amount ×
 // (1 − d/5), so 100 at 2 units deals 60 and the edge gets 20%. Fails without a target.
 case "battle.grenade":var target=Players.Where(t=>Enemy(p,t)&&p.Position.Distance(t.Position)<20&&Navigation.LineOfSight(p.Position,t.Position,0)).OrderBy(t=>p.Position.Distance(t.Position)).FirstOrDefault();if(target==null)return false;var epicenter=target.Position;Emit("explosion",epicenter,Math.Clamp(amount,1,150),"GRANADA");foreach(var t in Players.Where(t=>Enemy(p,t)&&t.Position.Distance(epicenter)<=4&&Navigation.LineOfSight(epicenter,t.Position,0)).ToArray())Hit(p,t,Math.Clamp(amount,1,150)*(1-t.Position.Distance(epicenter)/5),"grenade");break;
 case "battle.energy": p.InteractionEnergy=Math.Min(Config.EnergyCap,p.InteractionEnergy+amount);break;
 case "battle.heal":if(command.Item=="pickup")SpawnPickup(p,"health");else{p.Health=Math.Min(p.MaxHealth,p.Health+amount);Emit("heal",p.Position,amount,"VIDA +"+amount);}break;
 case "battle.armor":if(command.Item=="pickup")SpawnPickup(p,"armor");else{p.Armor=Math.Min(Config.MaxArmor,p.Armor+amount);Emit("armor",p.Position,amount,"COLETE +"+amount);}break;
 case "battle.ammo":p.ReserveAmmo=Math.Min(999,p.ReserveAmmo+(int)amount);Emit("ammo",p.Position,amount,"MUNIÇÃO");break;
 // Spawns 1 to 10 weapon pickups; unknown items become a random Ground weapon.
 case "battle.weapon":for(int i=0;i<Math.Clamp(command.Quantity,1,10);i++)SpawnPickup(p,"weapon",command.Item=="sniper"?"assault":(BattleWeapons.Ground.Any(w=>w.Id==command.Item)?command.Item:BattleWeapons.Ground[_random.Next(4)].Id));break;
 // Boost ranges from 1 to 3 times normal speed.
 case "battle.speed":p.Boost=1+Math.Clamp(amount,0,200)/100;p.BoostUntil=Time+duration;Emit("speed",p.Position,amount,"VELOCIDADE");break;
 // Health rises by the same amount as the maximum, and nothing is added when the maximum already
 // exceeds the cap.
 case "battle.maxhealth":var gained=Math.Min(amount,Config.MaxHealthCap-p.MaxHealth);p.MaxHealth+=Math.Max(0,gained);p.Health+=Math.Max(0,gained);Emit("heal",p.Position,gained,"VIDA MÁXIMA");break;
 case "battle.upgrade":p.Upgrade=1+Math.Clamp(amount,0,100)/100;p.UpgradeUntil=Time+duration;Emit("upgrade",p.Position,amount,"ARMA MELHORADA");break;
 case "battle.shield":p.ShieldUntil=Time+duration;Emit("shield",p.Position,0,"ESCUDO");break;
 case "battle.radar":p.RadarUntil=Time+duration;Emit("radar",p.Position,0,"RADAR");break;
}
// Every accepted player action also grants GiftEnergy, forces an immediate think, and reaching 95%
// of the cap charges the player for 6 s.
p.InteractionEnergy=Math.Min(Config.EnergyCap,p.InteractionEnergy+Config.GiftEnergy);p.NextThink=0;if(p.InteractionEnergy>=Config.EnergyCap*.95)p.ChargedUntil=Time+6;
 // Cooldowns are clamped to 0..120 s; non-finite values count as zero.
 _cooldowns[key]=Time+Math.Clamp(double.IsFinite(command.Cooldown)?command.Cooldown:0,0,120);return true;
}
/// <summary>
/// Tries up to 16 random points on a 1.6-unit ring and silently gives up if none is walkable or the
/// cap is reached.
/// </summary>
private void SpawnPickup(BattlePlayer p,string kind,string weapon="assault"){if(Pickups.Count>=80)return;for(int n=0;n<16;n++){var angle=_random.NextDouble()*Math.PI*2;var pos=new BattlePoint(p.X+Math.Cos(angle)*1.6,p.Y+Math.Sin(angle)*1.6);if(Navigation.Walkable(pos,.38)){Pickups.Add(new(){Id=++_pickupId,Kind=kind,Weapon=weapon,X=pos.X,Y=pos.Y,Temporary=true,ExpiresAt=Time+60});Emit("pickup-spawn",pos);return;}}}
public BattlePlayer? Join(string id,string name,string avatar="",int team=-1){
 if(string.IsNullOrWhiteSpace(id)||id.Length>160)return null;
 var existing=Players.FirstOrDefault(p=>p.Id==id);
 // A returning player is marked present again; a team switch drops any carried flag and respawns a
 // living player on the new side.
 if(existing!=null){existing.IsInLive=true;existing.Presence="observed";existing.LastSeen=Time;existing.LeaveAt=0;if(!string.IsNullOrWhiteSpace(avatar)&&avatar.Length<=2048)existing.Avatar=avatar;if(team is 0 or 1&&existing.Team!=team){DropFlag(existing);existing.Team=team;if(existing.IsAlive)Spawn(existing);}return existing;}
 if(Players.Count>=Config.MaxPlayers)return null;
 // Without a requested team, team 1 is chosen only when team 0 has more in-live players.
 int assigned=team is 0 or 1 ? team : (Players.Count(x=>x.IsInLive&&x.Team==0)>Players.Count(x=>x.IsInLive&&x.Team==1)?1:0);
 string[] colors={"#38bdf8","#fb5368","#9ae65b","#f9c654","#b488ff","#ff913c","#ecedf5","#53e1cc"};
 // Colors cycle by player count. When mid-round joins are off, the new player stays inactive until
 // the next arena load reactivates in-live players.
 var p=new BattlePlayer{Id=id,Name=String.IsNullOrWhiteSpace(name)?"Viewer":name[..Math.Min(name.Length,32)],Avatar=avatar.Length<=2048?avatar:"",Team=assigned,Color=colors[Players.Count%colors.Length],LastSeen=Time,InteractionEnergy=Config.InitialEnergy}; Players.Add(p);Spawn(p);if(Phase=="PLAYING"&&!Config.AllowMidRoundJoin){p.IsActive=false;p.IsAlive=false;p.State="WAITING";}return p;
}
/// <summary>
/// Unknown ids and non-positive counts are ignored; likes keep the player present, add energy and
/// force a think.
/// </summary>
public void Like(string id,int count){var p=Players.FirstOrDefault(p=>p.Id==id);if(p==null)return;if(count<=0)return;p.LastLikeAt=Time;p.IsInLive=true;p.Presence="observed";p.LastSeen=Time;p.InteractionEnergy=Math.Min(Config.EnergyCap,p.InteractionEnergy+Math.Clamp(count,0,100000)*Config.EnergyPerLike);if(p.InteractionEnergy>=Config.EnergyCap*.95)p.ChargedUntil=Time+6;p.NextThink=0;}

/// <summary>
/// Removal happens later in UpdatePresence after LeaveGrace; confirmed marks a real leave,
/// unconfirmed a presence timeout.
/// </summary>
public void Leave(string id,bool confirmed=true){var p=Players.FirstOrDefault(p=>p.Id==id);if(p==null)return;p.IsInLive=false;p.Presence=confirmed?"left":"unconfirmed";p.LeaveAt=Time;p.Route.Clear();p.State="DISCONNECTED";DropFlag(p);ReleaseTurret(p);}
/// <summary>
/// Simulated players stay present and gain .35 energy per tick while playing. Others drop out after
/// PresenceTimeout, and during play are removed when their energy has been empty and they have been
/// unseen for IdleDespawnSeconds.
/// </summary>
private void UpdatePresence(){foreach(var p in Players.ToArray()){if(p.Simulated&&p.IsInLive){p.LastSeen=Time;if(Phase=="PLAYING")p.InteractionEnergy=Math.Min(Config.EnergyCap,p.InteractionEnergy+.35);}if(p.IsInLive&&Time-p.LastSeen>Config.PresenceTimeout)Leave(p.Id,false);if(Phase=="PLAYING"&&!p.Simulated&&p.InteractionEnergy<=.01){if(p.EmptyEnergySince<0)p.EmptyEnergySince=Time;if(Time-p.EmptyEnergySince>=Config.IdleDespawnSeconds&&Time-p.LastSeen>=Config.IdleDespawnSeconds){DropFlag(p);ReleaseTurret(p);Players.Remove(p);continue;}}else p.EmptyEnergySince=-1;if(!p.IsInLive&&Time-p.LeaveAt>=Config.LeaveGrace){DropFlag(p);Players.Remove(p);}}}
private void Spawn(BattlePlayer p){
 // Clear per-life state.
p.SpawnedAt=Time;
p.LastHitAt=p.LastPickupAt=p.LastShotAt=-100;p.EmptyEnergySince=-1;p.AimTargetId="";p.AimPitch=0;p.StuckSeconds=0;
ReleaseTurret(p);p.ChargedUntil=0;p.MoveAngle=p.Angle;
// Team modes use spawns on their own half, team 0 on the left; deathmatch uses all of them.
var spawns=Mode=="DEATHMATCH"?Arena.Spawns:Arena.Spawns.Where(pos=>p.Team==0?pos.X<Arena.Width/2:pos.X>=Arena.Width/2).ToArray();
// Try a ring of points around each spawn and keep the one farthest from
// living enemies and from other players.
var enemies=Players.Where(x=>x.Id!=p.Id&&x.IsAlive&&x.IsInLive&&(Mode=="DEATHMATCH"||x.Team!=p.Team)).ToArray();
// Each spawn yields 12 points at 30° steps with radii cycling 1, 1.6 and 2.2.
var chosen=spawns.SelectMany(pos=>Enumerable.Range(0,12).Select(n=>new BattlePoint(pos.X+Math.Cos(n*Math.PI/6)*(1+n%3*.6),pos.Y+Math.Sin(n*Math.PI/6)*(1+n%3*.6)))).Where(pos=>Navigation.Walkable(pos,.38)).ToArray()
 .OrderByDescending(pos=>(enemies.Length==0?0:Math.Min(25,enemies.Min(e=>e.Position.Distance(pos))))+Math.Min(8,Players.Where(other=>other.Id!=p.Id&&other.IsAlive).Select(other=>other.Position.Distance(pos)).DefaultIfEmpty(8).Min())*3+_random.NextDouble()*.2).FirstOrDefault(spawns[0]);
// Every life starts with a pistol, 12 rounds plus 36 in reserve, no armor, full health and spawn
// protection.
p.X=chosen.X;p.Y=chosen.Y;p.Health=p.MaxHealth;p.Armor=0;p.IsAlive=true;p.State=p.InteractionEnergy>0?"IDLE":"TIRED";p.Weapon="pistol";p.Ammo=12;p.ReserveAmmo=36;p.ReloadUntil=0;p.NextFire=Time;p.ProtectedUntil=Time+Config.SpawnProtection;p.Tower="";p.TowerPhase="";p.Elevation=0;p.SniperUntil=0;p.ShieldUntil=0;p.BoostUntil=0;p.UpgradeUntil=0;p.RadarUntil=0;p.Route.Clear();p.RouteIndex=0;p.NextThink=0;p.NextPath=0;p.Velocity=0;p.TargetId="";p.Damagers.Clear();p.CarryFlag=-1;p.Objectives.Clear();p.MagnetUntil=p.RegenUntil=0;p.ResourceId=0;Emit("spawn",p.Position);}
/// <summary>
/// Commits to a chosen pickup for 1.5 s; during that window it only confirms whether the choice is
/// still worth following.
/// </summary>
private bool SeekResource(BattlePlayer p,BattlePlayer[] enemies)
{
 var weapon=BattleWeapons.Get(p.Weapon);
 // Fighting means the nearest enemy is within 65% of range and ammo remains; it disables weapon,
 // armor and power detours.
 var fighting=enemies.FirstOrDefault() is{} e&&p.Position.Distance(e.Position)<weapon.Range*.65&&p.Ammo>0;
 if(p.ResourceUntil>Time)
 {
  var selected=Pickups.FirstOrDefault(i=>i.Id==p.ResourceId&&i.ReadyAt<=Time);
  // Returns true only while the item is still ready, still wanted and the route unfinished.
  return selected!=null&&Score(selected)>0&&p.RouteIndex<p.Route.Count;
 }
 p.ResourceUntil=Time+1.5;p.ResourceId=0;
 // Value = Score − .65 × distance − 14 per other player claiming the item − 18 × AiCaution per
 // enemy within 8; the three best positives are tried.
 var items=Pickups.Where(i=>i.ReadyAt<=Time&&Score(i)>0&&p.Position.Distance(i.Position)<Config.ResourceSearchRadius).Select(i=>new{i,value=Score(i)-p.Position.Distance(i.Position)*.65-Players.Count(other=>other.Id!=p.Id&&other.IsAlive&&other.ResourceId==i.Id)*14-enemies.Count(e=>e.Position.Distance(i.Position)<8)*18*Config.AiCaution}).Where(i=>i.value>0).OrderByDescending(i=>i.value).Take(3);
 foreach(var candidate in items)
 {
  var route=Navigation.Find(p.Position,candidate.i.Position);if(route.Count==0)continue;
  // The route length is summed to reject items that are close in a straight line but far to walk.
  double distance=p.Position.Distance(route[0]);for(int n=1;n<route.Count;n++)distance+=route[n-1].Distance(route[n]);
  // A route longer than 1.8 times the search radius is rejected.
  if(distance>Config.ResourceSearchRadius*1.8)continue;
  // Sets the route directly rather than through SetGoal, so no two-unit goal check applies.
  p.ResourceId=candidate.i.Id;p.Goal=candidate.i.Position;p.Route=route;p.RouteIndex=0;p.NextPath=Time+1;p.State="SEARCHING_"+candidate.i.Kind.ToUpperInvariant();return true;
 }
 return false;
 // Health at 30 of 100 scores 70; a better weapon scores 24 plus 12 per rank gained.
 double Score(BattlePickup i)=>i.Kind switch{"health"=>p.Health<p.MaxHealth*.75?100*(1-p.Health/p.MaxHealth):0,"ammo"=>p.ReserveAmmo<weapon.Magazine?55:0,"weapon"=>BattleWeapons.Get(i.Weapon).Rank>weapon.Rank&&!fighting?24+12*(BattleWeapons.Get(i.Weapon).Rank-weapon.Rank):0,"armor"=>p.Armor<Config.MaxArmor*.5&&!fighting?30:0,"power"=>p.ShieldUntil<=Time&&!fighting?16:0,_=>0};
}
/// <summary>
/// Flag carriers cannot take a turret; the nearest free turret must be reached within 90 s.
/// </summary>
private void BeginTurret(BattlePlayer p,double duration){if(p.CarryFlag>=0)return;var candidates=Arena.Turrets.Where(t=>!Players.Any(x=>x.Id!=p.Id&&x.IsAlive&&x.IsInLive&&x.Turret==t.Id)).OrderBy(t=>p.Position.Distance(t.Position)).ToArray();if(candidates.Length==0){Emit("notice",p.Position,0,"TORRETAS OCUPADAS");return;}var turret=candidates[0];p.Turret=turret.Id;p.TurretDuration=duration;p.TurretMounted=false;p.TurretTravelUntil=Time+90;SetGoal(p,turret.Position,"GOING_TO_TURRET");}
/// <summary>
/// The turret is released when it is missing, the player left or is inactive, the mount time ends
/// or travel runs out; arriving within .65 mounts it.
/// </summary>
private void UpdateTurret(BattlePlayer p){if(p.Turret=="")return;var t=Arena.Turrets.FirstOrDefault(t=>t.Id==p.Turret);if(t==null||!p.IsInLive||!p.IsActive||(p.TurretMounted&&Time>=p.TurretUntil)||(!p.TurretMounted&&Time>=p.TurretTravelUntil)){ReleaseTurret(p);return;}if(p.TurretMounted){p.State="MOUNTED_TURRET";p.Route.Clear();return;}if(p.Position.Distance(t.Position)<.65){p.TurretMounted=true;p.TurretUntil=Time+p.TurretDuration;p.Route.Clear();p.Velocity=0;p.State="MOUNTED_TURRET";Emit("turret",p.Position,0,"TORRETA ATIVADA");}else if(p.InteractionEnergy>0&&(p.RouteIndex>=p.Route.Count||Time>=p.NextPath))SetGoal(p,t.Position,"GOING_TO_TURRET");}
/// <summary>
/// Forces a new think so the player picks a new task at once.
/// </summary>
private void ReleaseTurret(BattlePlayer p){p.Turret="";p.TurretMounted=false;p.TurretUntil=0;p.NextThink=0;}
/// <summary>
/// Turret fire uses a height-3 sight line, fixed .82 accuracy and its own interval and damage.
/// </summary>
private void FireTurret(BattlePlayer p){var target=Players.Where(t=>Enemy(p,t)&&p.Position.Distance(t.Position)<=Config.TurretRange&&Navigation.LineOfSight(p.Position,t.Position,3)).OrderBy(t=>p.Position.Distance(t.Position)).FirstOrDefault();if(target==null){p.AimTargetId="";return;}if(!AimAt(p,target,true)||Time<p.NextFire)return;p.NextFire=Time+Config.TurretInterval;p.LastShotAt=Time;p.ProtectedUntil=0;p.State="MOUNTED_TURRET";ResolveBullet(p,target,"turret",Config.TurretDamage,.82,Config.TurretRange);}
private bool AimAt(BattlePlayer p,BattlePlayer target,bool turret=false)
{
 // Switching targets restarts the first-shot delay.
 if(p.AimTargetId!=target.Id){p.AimTargetId=target.Id;p.AimStarted=Time;}
 double wanted=Math.Atan2(target.Y-p.Y,target.X-p.X),diff=Math.Atan2(Math.Sin(wanted-p.Angle),Math.Cos(wanted-p.Angle));
// Turns at most .18 rad per call, .14 on a turret.
p.Angle+=Math.Clamp(diff,-(turret?.14:.18),turret?.14:.18);
 // Vertical aim: pitch from the shooter's shoulder to the target's chest.
 double shooterY=turret?2.53:p.Elevation*3.7+1.55*Config.CharacterScale;
 double targetY=target.Elevation*3.7+1.5*Config.CharacterScale;
 // A horizontal distance floor of .5 keeps the pitch bounded for very close targets.
 p.AimPitch=Math.Atan2(targetY-shooterY,Math.Max(.5,p.Position.Distance(target.Position)));
 // Fire only once the aim is within tolerance and the first-shot delay
 // after acquiring the target has passed.
 double firstShotDelay=(p.Weapon=="sniper"?.35:.12)+Config.AimDifficulty*.2;
 // With AimDifficulty .5 the angle tolerance is .17 rad and the delay .22 s, or .45 s with a
 // sniper.
 if(Math.Abs(diff)>.12+(1-Config.AimDifficulty)*.1||Time-p.AimStarted<firstShotDelay){p.State="AIMING";return false;}return true;
}
private void ResolveBullet(BattlePlayer p,BattlePlayer target,string weapon,double damage,double accuracy,double range)
{
 double dist=p.Position.Distance(target.Position);
 // Movement factors: target dodge, shooter recoil.
 double targetMoving=Math.Clamp(target.Velocity/Config.MoveSpeed,0,1);
 double shooterMoving=(p.TurretMounted||p.Elevation>.8)?0:Math.Clamp(p.Velocity/Config.MoveSpeed,0,1);
 // Upgrade adds +8%, charged energy adds +5%. Overall accuracy clamped
 // 0.15..0.98 so no shot is guaranteed.
 double accuracyNow=Math.Clamp(accuracy*(1-Config.AimDifficulty*(.3*dist/range+.2*targetMoving+.16*shooterMoving))+(p.UpgradeUntil>Time?.08:0)+(p.ChargedUntil>Time?.05:0),.15,.98);
 bool hit=_random.NextDouble()<accuracyNow;
    // Head is 10%; legs take 22% of the rest, about 19.8% overall; body is the remainder.
    string region=hit?(_random.NextDouble()<.1?"head":_random.NextDouble()<.22?"legs":"body"):"miss";
 double impactHeight=target.Elevation*3.7+(region=="head"?2.27:region=="legs"?.55:1.5)*Config.CharacterScale;
 var impact=target.Position;
 // A miss lands sideways of the shooter's facing, .65 + .025 × distance away, with random height
 // jitter.
 if(!hit){int side=_random.Next(2)==0?-1:1;double spread=.65+dist*.025;impact=new(impact.X-Math.Sin(p.Angle)*spread*side,impact.Y+Math.Cos(p.Angle)*spread*side);impactHeight=Math.Max(.1,impactHeight+(_random.NextDouble()-.5)*1.2);}
 Emit("shot",p.Position,0,"",weapon,impact,impactHeight,hit?target.Id:"",p.Id,region);
 // Head shots deal 1.35 times damage and leg shots .8 times.
 if(hit)Hit(p,target,damage*(region=="head"?1.35:region=="legs"?.8:1),weapon,region,impactHeight);
}
}
