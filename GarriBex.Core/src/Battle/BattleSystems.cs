/*
 * Grid pathfinding and line-of-sight over an arena's rectangular obstacles, plus an adapter that
 * turns live-stream events into battle-world joins, leaves, presence updates and likes. The
 * navigation grid is built once in the constructor; Find then snaps start and goal onto reachable
 * cells and runs an A* search over that grid. The adapter drops events whose id it still remembers
 * before touching the world.
 */
using System.Text.Json;
namespace GarriBex.Core.Battle;
public sealed record BattleEffect(long Id,string Kind,double X,double Y,double ToX,double ToY,double Value,string Text,string Weapon,double At,double Height=1.25,string TargetId="",string SourceId="",string Region="body");public sealed record BattleKill(long Id,string Killer,string Victim,string Weapon,double At,string KillerId="",string VictimId="",string KillerAvatar="",string VictimAvatar="");public static class BattleActions{public static readonly string[] All=["battle.join","battle.energy","battle.tower","battle.turret","battle.flag","battle.weapon","battle.heal","battle.armor","battle.ammo","battle.speed","battle.maxhealth","battle.upgrade","battle.shield","battle.radar","battle.vote","battle.supply","battle.regen","battle.magnet","battle.grenade"];}
public sealed class NavigationSystem
{
    /// <summary>
    /// A one-unit cell is blocked when its centre fails Walkable at the default radius; Width and
    /// Height are truncated, so a fractional edge strip gets no cells.
    /// </summary>
    readonly ArenaDefinition _arena; readonly bool[,] _blocked; readonly int _w,_h; public NavigationSystem(ArenaDefinition arena){_arena=arena;_w=(int)arena.Width;_h=(int)arena.Height;_blocked=new bool[_w,_h];for(int x=0;x<_w;x++)for(int y=0;y<_h;y++)_blocked[x,y]=!Walkable(new(x+.5,y+.5));}
    /// <summary>
    /// Obstacles are inflated by the radius on every side, so the point stands for a body's centre.
    /// </summary>
    public bool Walkable(BattlePoint p,double radius=.38)=>p.X>=radius&&p.Y>=radius&&p.X<=_arena.Width-radius&&p.Y<=_arena.Height-radius&&!_arena.Obstacles.Any(o=>p.X>o.X-radius&&p.X<o.X+o.W+radius&&p.Y>o.Y-radius&&p.Y<o.Y+o.H+radius);
    /// <summary>
    /// Samples about every 0.25 units, ends included. Water never blocks; other obstacles block
    /// when their fixed height (4.2 building, 2.7 container, 1.8 otherwise) is at least the given
    /// height, so at height 3 only buildings stop sight.
    /// </summary>
    public bool LineOfSight(BattlePoint a,BattlePoint b,double height=0){int steps=Math.Max(1,(int)Math.Ceiling(a.Distance(b)/.25));for(int i=0;i<=steps;i++){var p=new BattlePoint(a.X+(b.X-a.X)*i/steps,a.Y+(b.Y-a.Y)*i/steps);if(_arena.Obstacles.Any(o=>o.Kind!="water"&& (o.Kind=="building"?4.2:o.Kind=="container"?2.7:1.8)>=height && p.X>o.X-.02&&p.X<o.X+o.W+.02&&p.Y>o.Y-.02&&p.Y<o.Y+o.H+.02))return false;}return true;}
    bool Free(int x,int y) => x>=0&&y>=0&&x<_w&&y<_h&&!_blocked[x,y];
    bool ClearSegment(BattlePoint a,BattlePoint b)=>Enumerable.Range(0,Math.Max(1,(int)Math.Ceiling(a.Distance(b)/.10))+1).All(s=>{var d=Math.Max(1,(int)Math.Ceiling(a.Distance(b)/.10));var p=new BattlePoint(a.X+(b.X-a.X)*s/d,a.Y+(b.Y-a.Y)*s/d);return Walkable(p);});
    (int X,int Y)? ReachableCell(BattlePoint point)
    {
        var ordered=new List<(int X,int Y,double D)>();int cx=Math.Clamp((int)point.X,0,_w-1),cy=Math.Clamp((int)point.Y,0,_h-1);
        // Only the 5x5 block around the point's cell is tried, nearest centre first; a cell is
        // chosen only if the straight move to its centre stays walkable, otherwise null.
        for(int x=cx-2;x<=cx+2;x++)for(int y=cy-2;y<=cy+2;y++)if(Free(x,y))ordered.Add((x,y,point.Distance(new BattlePoint(x+.5,y+.5))));
        foreach(var c in ordered.OrderBy(c=>c.D)) if(ClearSegment(point,new BattlePoint(c.X+.5,c.Y+.5)))return (c.X,c.Y);return null;
    }
    public List<BattlePoint> Find(BattlePoint start,BattlePoint goal){
        // Cells are packed as row times width plus column; with width 20, cell (3,2) becomes 43
        // and decodes back by 43%20 and 43/20.
        int Key(int bx,int by)=>by*_w+bx;
        var startCell=ReachableCell(start);var goalCell=ReachableCell(goal);
        if(startCell is null||goalCell is null)return[];
        var (sx,sy)=startCell.Value;var (gx,gy)=goalCell.Value;
        int s=Key(sx,sy),g=Key(gx,gy);var open=new PriorityQueue<int,double>();var dist=new Dictionary<int,double>{[s]=0};var prev=new Dictionary<int,int>();
        open.Enqueue(s,0);var seen=new HashSet<int>();
        while(open.Count>0&&seen.Count<_w*_h){
            // The path runs from the first cell after the start cell to the goal cell; the start
            // centre is prepended when the path is empty or not straight-line reachable, and the
            // exact goal is appended unless within 0.05.
            var current=open.Dequeue();if(!seen.Add(current))continue;if(current==g){var path=new List<BattlePoint>();while(current!=s){path.Add(new(current%_w+.5,current/_w+.5));current=prev[current];}path.Reverse();if(path.Count==0||!ClearSegment(start,path[0]))path.Insert(0,new(sx+.5,sy+.5));if(path.Count==0||path[^1].Distance(goal)>.05)path.Add(goal);return path;}
            int cx=current%_w,cy=current/_w;
            // Diagonal steps cost 1.414 and are skipped when either side cell is blocked, so paths
            // never cut obstacle corners.
            for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++){if(dx==0&&dy==0)continue;int nx=cx+dx,ny=cy+dy;if(!Free(nx,ny)||(dx!=0&&dy!=0&&(!Free(cx+dx,cy)||!Free(cx,cy+dy))))continue;int next=Key(nx,ny);double d=dist[current]+(dx!=0&&dy!=0?1.414:1);if(dist.TryGetValue(next,out var prior)&&prior<=d)continue;dist[next]=d;prev[next]=current;open.Enqueue(next,d+Math.Sqrt(Math.Pow(nx-gx,2)+Math.Pow(ny-gy,2)));}
        }
        return[];
    }
}
public sealed class BattleLiveAdapter
{
    readonly HashSet<string> _seen=[]; readonly Queue<string> _order=[];
    public void Reset(){_seen.Clear();_order.Clear();}
    public static string Identity(GarriBex.Core.Models.LiveUser u)=>string.IsNullOrWhiteSpace(u.Id)?u.UniqueId:u.Id;
    public bool Receive(BattleWorld world,GarriBex.Core.Models.LiveEvent e)
    {
        // Only the 2048 most recent ids are kept, so an id older than that would be accepted
        // again.
        if(!_seen.Add(e.Id))return false;_order.Enqueue(e.Id);if(_order.Count>2048)_seen.Remove(_order.Dequeue());
        // Stream end or disconnect removes every player before any user identity is needed.
        if(e.Type is GarriBex.Core.Models.LiveEventType.LiveEnded or GarriBex.Core.Models.LiveEventType.Disconnected){foreach(var p in world.Players.ToArray())world.Leave(p.Id,false);return true;}
        var id=Identity(e.User);if(string.IsNullOrWhiteSpace(id))return true;
        world.RecordSupport(e);
        if(e.Type==GarriBex.Core.Models.LiveEventType.Leave){world.Leave(id,true);return true;}
        if(e.Type is GarriBex.Core.Models.LiveEventType.Join or GarriBex.Core.Models.LiveEventType.Like or GarriBex.Core.Models.LiveEventType.Comment or GarriBex.Core.Models.LiveEventType.Gift or GarriBex.Core.Models.LiveEventType.Share or GarriBex.Core.Models.LiveEventType.Follow or GarriBex.Core.Models.LiveEventType.Subscribe){
            // Unknown users are added only with AutoJoin; otherwise only support and likes are
            // passed on.
            var p=world.Players.FirstOrDefault(p=>p.Id==id);if(p is null&&world.Config.AutoJoin)p=world.Join(id,e.User.Nickname,e.User.AvatarUrl??"",-1);
            if(p is not null){p.LastSeen=world.Time;p.IsInLive=true;p.Presence="observed";if(!string.IsNullOrWhiteSpace(e.User.AvatarUrl)&&e.User.AvatarUrl!.Length<=2048)p.Avatar= e.User.AvatarUrl;}
            if(e.Type==GarriBex.Core.Models.LiveEventType.Like)world.Like(id,e.Likes);
        }
        return true;
    }
}
