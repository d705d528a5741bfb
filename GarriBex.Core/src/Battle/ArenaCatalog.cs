/*
 * Builds one of three hard-coded arena layouts from an id, with obstacles, towers, bases and
 * turrets fixed per layout. A grid of candidate item spots is then moved onto positions that are
 * walkable and reachable. A first definition is built so the navigation system can test those
 * spots. The returned definition differs from it only in its item points.
 */
using System.Collections.Generic;
using System.Linq;
namespace GarriBex.Core.Battle;
public static class ArenaCatalog{
 public static ArenaDefinition Create(string id){
  // Ids not in ArenaDefinition.Ids fall back to the dock layout; a listed id other than dock or
  // desert gets the final branch's layout.
  if(!ArenaDefinition.Ids.Contains(id))id="dock";
  var o=new List<BattleObstacle>();void B(double x,double y,double w,double h,string kind)=>o.Add(new(x,y,w,h,kind));
  BattleTower[] t;BattlePoint[] b;BattleTurret[] tu;
  if(id=="dock"){
   foreach(var(x,y,w,h)in new[]{(9,18,5,12),(19,12,5,8),(32,17,7,5),(28,28,5,11),(11,41,5,11),(22,48,5,12),(34,47,5,9),(20,32,3,6)})B(x,y,w,h,"container");
   B(7,57,8,2,"barrier");B(33,32,5,2,"barrier");B(18,24,3,3,"crate");B(29,58,3,3,"crate");
   t=new[]{new BattleTower("nw",new(6,12),new(6,6)),new BattleTower("ne",new(42,12),new(42,6)),new BattleTower("sw",new(6,60),new(6,66)),new BattleTower("se",new(42,60),new(42,66))};
   b=new[]{new BattlePoint(4,16),new BattlePoint(44,56)};tu=new[]{new BattleTurret("west",new(5,36)),new BattleTurret("east",new(43,40))};
  }else if(id=="desert"){
   foreach(var(x,y,w,h)in new[]{(17,25,5,9),(26,25,5,9),(17,38,5,9),(26,38,5,9)})B(x,y,w,h,"water");
   foreach(var(x,y,w,h)in new[]{(10,17,9,2),(29,17,9,2),(10,53,9,2),(29,53,9,2),(10,26,2,7),(36,39,2,8),(10,41,2,7),(36,26,2,7)})B(x,y,w,h,"ruin");
   B(4,28,3,3,"crate");B(41,45,3,3,"crate");B(13,22,3,2,"ruin");B(32,48,3,2,"ruin");
   t=new[]{new BattleTower("nw",new(6,14),new(6,8)),new BattleTower("ne",new(42,14),new(42,8)),new BattleTower("sw",new(6,58),new(6,64)),new BattleTower("se",new(42,58),new(42,64))};
   b=new[]{new BattlePoint(6,16),new BattlePoint(42,56)};tu=new[]{new BattleTurret("west",new(8,36)),new BattleTurret("east",new(40,36))};
  }else{
   foreach(var(x,y,w,h)in new[]{(10,17,8,10),(30,13,8,8),(30,27,8,12),(10,37,8,11),(28,49,10,8),(10,55,8,7)})B(x,y,w,h,"building");
   B(21,23,4,2,"barrier");B(23,43,4,2,"barrier");B(4,29,3,4,"crate");B(41,43,3,4,"crate");
   t=new[]{new BattleTower("nw",new(5,12),new(5,6)),new BattleTower("ne",new(43,12),new(43,6)),new BattleTower("sw",new(5,60),new(5,66)),new BattleTower("se",new(43,60),new(43,66))};
   b=new[]{new BattlePoint(5,15),new BattlePoint(43,57)};tu=new[]{new BattleTurret("north",new(24,8)),new BattleTurret("south",new(24,64))};
  }
  // This gives 25 grid points, x-major, from (6,15) to (42,57).
  var raw=new List<BattlePoint>();foreach(double x in new[]{6.0,15,24,33,42})foreach(double y in new[]{15.0,24,36,48,57})raw.Add(new BattlePoint(x,y));
  var a=new ArenaDefinition{Id=id,Name=id=="dock"?"Container Dock":id=="desert"?"Fortaleza do Deserto":"Cidade Neon",Obstacles=o,Towers=t,Bases=b,Turrets=tu,ItemPoints=raw.ToArray()};
  var nav=new NavigationSystem(a);var pts=new List<BattlePoint>();
  // Tries the grid point, then 12 points 30 degrees apart on rings of radius 1 to 5, for example
  // (7,15) then about (6.87,15.5) around (6,15). It keeps the first one that is walkable with 0.38
  // clearance, at least 1 from every spot already kept, and reachable by path from the first base.
  // Grid points with no such candidate are dropped.
  foreach(var p in raw){var c=new List<BattlePoint>{p};for(double r=1;r<=5;r++)for(int k=0;k<12;k++)c.Add(new(p.X+System.Math.Cos(k*System.Math.PI/6)*r,p.Y+System.Math.Sin(k*System.Math.PI/6)*r));foreach(var q in c)if(nav.Walkable(q,0.38)&&!pts.Any(v=>v.Distance(q)<1)&&nav.Find(b[0],q).Count>0){pts.Add(q);break;}}
  // Fewer than 25 item points can remain here.
  return new ArenaDefinition{Id=a.Id,Name=a.Name,Obstacles=o,Towers=t,Bases=b,Turrets=tu,ItemPoints=pts.ToArray()};
 }
}
