/*
 * Runs an arena minigame in one of two modes: snakes when Config.Scope ends with "snakes", growing
 * cells otherwise. The world holds actors, food and toxic clouds in world coordinates. Apply turns
 * a viewer's rule action into spawns, mass, timed effects, splits or pushes. Step advances time:
 * it spawns food, ticks timers, steers and moves each actor, resolves clouds, then resolves
 * actor-versus-actor eating and, in snake mode, head-versus-trail deaths. Both paths end in
 * UpdateWorldScale, which resizes the arena about (540, 960) and rescales every stored coordinate,
 * and then bump Revision.
 */
using System.Text.Json.Serialization;
using GarriBex.Core.Models;
namespace GarriBex.Core.Services;
public sealed class MinigameWorld
{
/// <summary>
/// Arena edges are the configured bounds scaled about x 540 and y 960. For example, ArenaMargin 40
/// and WorldScale 2 give LeftX = 540 + (40 - 540) * 2 = -460.
/// </summary>
private double LeftX=>540+(Config.ArenaMargin-540)*WorldScale; private double RightX=>540+(1080-Config.ArenaMargin-540)*WorldScale; private double TopY=>960+(Config.ArenaTop-960)*WorldScale; private double BottomY=>960+(Config.ArenaBottom-960)*WorldScale;
 /// <summary>
 /// The radius is capped at 49% of the arena's shorter side, and is at least 1, so the range from
 /// LeftX + r to RightX - r can never invert.
 /// </summary>
 double WallRadius(Actor a)=>Math.Min(BodyRadius(a),Math.Max(1,Math.Min((RightX-LeftX)*.49,(BottomY-TopY)*.49)));
 bool Snakes=>Config.Scope.EndsWith("snakes",StringComparison.Ordinal);
 /// <summary>
 /// Effect fields such as Shield, Boost, Phase, Frenzy, Dash, Slow and Toxic hold seconds
 /// remaining, and Step counts them down to zero.
 /// </summary>
 public sealed class Actor
 {
 public string Id{get;set;}="";
 public string Name{get;set;}="";
 public string Avatar{get;set;}="";
 public string OwnerId{get;set;}="";
 public string? ParentId{get;set;}
 public bool Returning{get;set;}
 public double X{get;set;}
 public double Y{get;set;}
 public double Angle{get;set;}
 public double Mass{get;set;}
 public double VisualRadius{get;set;}
 public double Shield{get;set;}public double Boost{get;set;}
 public double Magnet{get;set;}
 public double Slow{get;set;}
 public double Toxic{get;set;}
 public double Age{get;set;}
 public double Damage{get;set;}
 public double Score{get;set;}
 public int Kills{get;set;}
 public int Color{get;set;}
 /// <summary>
 /// Index 0 is the newest point, nearest the head. Step inserts at the front and trims from the
 /// tail.
 /// </summary>
 public List<Point> Trail{get;}=[];
 public double Phase{get;set;}
 public double Frenzy{get;set;}
 public double Dash{get;set;}
 public double FrenzyMultiplier{get;set;}=1;
 public double DashMultiplier{get;set;}=1;
 /// <summary>
 /// Fields marked JsonIgnore are steering and physics bookkeeping, kept out of serialized
 /// snapshots.
 /// </summary>
 [JsonIgnore]
 public double EscapeClock{get;set;}
 [JsonIgnore]
 public double TurnAccumulated{get;set;}
 public double Impact{get;set;}
 public double ImpactX{get;set;}
 public double ImpactY{get;set;}
 [JsonIgnore]
 public double ImpactCooldown{get;set;}
 [JsonIgnore]
 public double PreviousX{get;set;}
 [JsonIgnore]
 public double PreviousY{get;set;}
 [JsonIgnore]
 public double ToxicClock{get;set;}
 [JsonIgnore]
 public double ThinkClock{get;set;}
 [JsonIgnore]
 public double TargetX{get;set;}
 [JsonIgnore]
 public double TargetY{get;set;}
 [JsonIgnore]
 public double WanderClock{get;set;}
 [JsonIgnore]
 public double ProgressClock{get;set;}
 [JsonIgnore]
 public double ProgressX{get;set;}
 [JsonIgnore]
 public double ProgressY{get;set;}
 }
 public sealed record Point(double X,double Y);
 /// <summary>
 /// An eater needs Mass strictly greater than RequiredMass, so 0 lets any actor with positive mass
 /// eat it.
 /// </summary>
 public sealed record Food(double X,double Y,double Mass,double RequiredMass,int Color);
 public sealed class Gas
 {
 public double X{get;set;}
 public double Y{get;set;}
 /// <summary>
 /// Seconds remaining; Step removes the cloud once this reaches zero.
 /// </summary>
 public double Life{get;set;}=5;
 public string OwnerId{get;set;}="";
 }
 public List<Actor> Actors{get;}=[];
 public List<Food> Foods{get;}=[];
 public List<Gas> Clouds{get;}=[];
 public InteractiveModuleConfig Config{get;set;}=new();
 /// <summary>
 /// Reset, Apply and Step each increment this, so readers can detect any change to the world.
 /// </summary>
 public long Revision{get;private set;}
 public double WorldScale{get;private set;}=1;
 /// <summary>
 /// Maps 80-unit cells to the trail points inside them, for snake collision and avoidance. It is
 /// only valid after BuildGrid.
 /// </summary>
 readonly Dictionary<(int,int),List<(Actor Owner,Point Point)>> _grid=[];
 /// <summary>
 /// Emptied bucket lists are kept here for reuse when the grid is rebuilt.
 /// </summary>
 readonly Stack<List<(Actor Owner,Point Point)>> _gridPool=[];
 readonly Random _random;
 double _foodClock;
 int _childSequence;
 public MinigameWorld(int? seed=null)=>_random=seed is null?new():new(seed.Value);
 public void Reset(){Actors.Clear();Foods.Clear();Clouds.Clear();_grid.Clear();_gridPool.Clear();_foodClock=0;_childSequence=0;WorldScale=1;Revision++;}
 /// <summary>
 /// A non-finite mass becomes 1e100 and is then clamped to at least 5. The upper bound is MaxMass,
 /// raised to at least 5, or 1e100 when MaxMass is not positive.
 /// </summary>
 double Cap(double m)=>Math.Clamp(double.IsFinite(m)?m:1e100,5,Config.MaxMass>0?Math.Max(5,Config.MaxMass):1e100);
 /// <summary>
 /// Mass 100 gives sqrt(100) * 3 = 30; the result stays between 12 and 240.
 /// </summary>
 public static double Radius(Actor a)=>Math.Clamp(Math.Sqrt(Math.Max(0,a.Mass))*3,12,240);
 /// <summary>
 /// In snake mode mass 100 gives 10 + 10 * 0.4 = 14. Cells scale sqrt(mass) by CellGrowthScale,
 /// with the cap lifted when UnlimitedCellSize is set.
 /// </summary>
 public double BodyRadius(Actor a)=>Snakes?Math.Clamp(10+Math.Sqrt(Math.Max(0,a.Mass))*.4,12,Config.MaxSnakeRadius):Math.Clamp(Math.Sqrt(Math.Max(0,a.Mass))*Config.CellGrowthScale,12,Config.UnlimitedCellSize?1e9:Config.MaxCellRadius);
 static double D(double x,double y,double xx,double yy)=>Math.Sqrt((x-xx)*(x-xx)+(y-yy)*(y-yy));
 /// <summary>
 /// A parent's OwnerId is its own Id and its children copy that Id, so a parent and its children
 /// never harm each other.
 /// </summary>
 static bool Allied(Actor a,Actor b)=>a==b||!string.IsNullOrEmpty(a.OwnerId)&&a.OwnerId==b.OwnerId;
 public void Apply(RuleActionDefinition action,LiveUser user)
 {
 // Throws for actions the current scope does not offer. The other guards below return quietly
 // instead.
 if(!ModuleActions.For(Config.Scope).Contains(action.Action))throw new ArgumentException("Ação indisponível nesta modalidade.");
 // Prefers user.Id and falls back to UniqueId. The method does nothing when both are blank.
 var id=string.IsNullOrWhiteSpace(user.Id)?user.UniqueId:user.Id;
 if(string.IsNullOrWhiteSpace(id))return;
 var a=Actors.FirstOrDefault(x=>x.Id==id);
 // Quantity is bounded to 1..100, and Value is forced finite and non-negative before any action
 // reads it.
 int q=Math.Clamp(action.Quantity,1,100);
 double v=double.IsFinite(action.Value)?Math.Max(0,action.Value):0;
 if(action.Action=="mini.spawn")
 {
 if(a is null&&Actors.Count<Config.MaxPlayers)
 {
 var n=user.Nickname??user.UniqueId??"Viewer";
 // Placement keeps 60 scaled units clear horizontally and 80 vertically. The name is cut to 32
 // characters.
 a=new Actor{Id=id,OwnerId=id,Name=n[..Math.Min(32,n.Length)],Avatar=user.AvatarUrl??"",X=LeftX+60*WorldScale+_random.NextDouble()*(RightX-LeftX-120*WorldScale),Y=TopY+80*WorldScale+_random.NextDouble()*(BottomY-TopY-160*WorldScale),Mass=Config.StartingMass,Shield=4,Color=_random.Next(360),Angle=_random.NextDouble()*Math.PI*2};
 Actors.Add(a);
 }
 // The spawn action also adds v * q mass, whether the actor is new or already present.
 if(a is not null)a.Mass=Cap(a.Mass+v*q);
 }
 else if(action.Action=="mini.food")
 for(var i=0;i<q;i++)
 AddFood(new(LeftX+_random.NextDouble()*(RightX-LeftX),TopY+_random.NextDouble()*(BottomY-TopY),Math.Clamp(v,1,100),0,_random.Next(360)));
 else if(a is not null)
 {
 // DurationMs becomes seconds, bounded to 1..120, and becomes the timer value for timed effects.
 var d=Math.Clamp(action.DurationMs/1000.0,1,120);
 switch(action.Action)
 {
 case "mini.mass":a.Mass=Cap(a.Mass+v*q);
break;case "mini.phase":a.Phase=d;
break;
 case "mini.frenzy":a.Frenzy=d;
a.FrenzyMultiplier=Math.Clamp(v,1.25,4);
break;
 case "mini.dash":a.Dash=d;
a.DashMultiplier=Math.Clamp(v,1.25,3);
break;
 case "mini.molt":
 {
 // Gives up Value percent of mass, bounded 5..50, while leaving at least 5. For example, mass 100,
 // v 20 and q 3 shed 20 mass as three foods of about 6.67.
 var g=Math.Min(a.Mass-5,a.Mass*Math.Clamp(v,5,50)/100);
 if(g>0)
 {
 a.Mass-=g;
 var n=Math.Min(q,40);
 for(var i=0;i<n;i++)
 {
 // Samples the trail evenly with index i * Count / n. Without a trail, all food drops at the head.
 var p=a.Trail.Count>0?a.Trail[i*a.Trail.Count/n]:new(a.X,a.Y);
 AddFood(new(p.X,p.Y,g/n,0,a.Color));
 }
a.Phase=d;
 }
break;
 }
case "mini.shield":a.Shield=d;
break;case "mini.speed":a.Boost=d;
break;case "mini.magnet":a.Magnet=d;
break;case "mini.toxic":a.Toxic=d;
break;case "mini.split":Split(a,q,Math.Clamp(v,5,80)/100);
break;
 case "mini.regroup":foreach(var m in Actors.Where(x=>x.ParentId==a.Id))m.Returning=true;
break;
 case "mini.pulse":
 // Pushes each unshielded, non-allied actor within BodyRadius(a) + 260 scaled units outward by
 // 20..350 scaled units, and clears its ThinkClock so it replans next step.
 foreach(var t in Actors.Where(x=>!Allied(x,a)&&x.Shield<=0&&D(a.X,a.Y,x.X,x.Y)<BodyRadius(a)+260*WorldScale))
 {
 double x=t.X-a.X,y=t.Y-a.Y,l=D(0,0,x,y);
 // When the two centres coincide, the push follows the caster's heading instead.
 if(l<.001){x=Math.Cos(a.Angle);y=Math.Sin(a.Angle);l=1;}
 var f=Math.Clamp(v,20,350)*WorldScale;
 t.X+=x/l*f;t.Y+=y/l*f;t.ThinkClock=0;SetImpact(a,t);ClampPosition(t);
 }
break;
 // Slows every non-allied actor, at any distance, shield or not.
 case "mini.slow":foreach(var t in Actors.Where(x=>!Allied(x,a)))t.Slow=d;
break;
 // Offsets here are fixed at plus or minus 80 units and are not multiplied by WorldScale.
 case "mini.burst":for(var i=0;i<12;i++)AddFood(new(a.X+_random.Next(-80,81),a.Y+_random.Next(-80,81),2,0,a.Color));
break;
 }
 }
 if(a is not null)
 a.VisualRadius=BodyRadius(a);
 // Apply passes no dt, so the default 0.033 sets the smoothing step.
 UpdateWorldScale();
 Revision++;
 }
 void Split(Actor p,int requested,double fraction)
 {
 // Only root actors split, so children never spawn further children.
 if(p.ParentId!=null)return;
 var c=Math.Min(Math.Min(requested,Config.MaxChildren-Actors.Count(x=>x.ParentId==p.Id)),Config.MaxPlayers-Actors.Count);
 // Each child gets at least 5 mass and there are at most 8. For example, mass 100 with fraction
 // 0.3 gives a = 30, floor(30 / 5) = 6, so a request of 3 yields three children of 10.
 double a=p.Mass*fraction;c=Math.Min(c,(int)Math.Min(8,Math.Floor(a/5)));
 if(c<=0||p.Mass-a<5)return;
 p.Mass-=a;
 for(var i=0;i<c;i++)
 {
 // Children are spread evenly around the parent's heading, just outside its body.
 var ang=p.Angle+Math.PI*2*i/c;
 var child=new Actor
 {
 Id=p.Id+"/child/"+(++_childSequence),
 OwnerId=p.Id,
 ParentId=p.Id,
 Name=p.Name,
 Avatar=p.Avatar,
 Mass=a/c,
 X=p.X+Math.Cos(ang)*(BodyRadius(p)+15),
 Y=p.Y+Math.Sin(ang)*(BodyRadius(p)+15),
 Angle=ang,
 Shield=2,
 Color=p.Color
 };
 ClampPosition(child);Actors.Add(child);
 }
 }
 void AddFood(Food f)
 {
 // The oldest food is dropped to stay within FoodLimit.
 if(Foods.Count>=Config.FoodLimit)Foods.RemoveAt(0);
 Foods.Add(f with{X=Math.Clamp(f.X,LeftX,RightX),Y=Math.Clamp(f.Y,TopY,BottomY)});
 }
 void ClampPosition(Actor a)
 {
 var visual=BodyRadius(a);a.VisualRadius=visual;
 // Mirrors WallRadius and also refreshes VisualRadius, so callers see the current size.
 var r=Math.Min(visual,Math.Max(1,Math.Min((RightX-LeftX)*.49,(BottomY-TopY)*.49)));
 a.X=Math.Clamp(a.X,LeftX+r,RightX-r);
 a.Y=Math.Clamp(a.Y,TopY+r,BottomY-r);
 }
 void BuildGrid()
 {
 // Buckets are cleared and pooled before the map is emptied, so rebuilding each step allocates
 // little.
 foreach(var bucket in _grid.Values){bucket.Clear();_gridPool.Push(bucket);}
 _grid.Clear();
 // The grid stays empty outside snake mode, or when every actor is shielded, because no trail
 // check would read it.
 if(!Snakes||Actors.All(a=>a.Shield>0))return;
 foreach(var a in Actors)
 for(var i=2;i<a.Trail.Count;i++)
 {
 var p=a.Trail[i];
 // The loop starts at index 2 so the two newest points near a head are never indexed. Coordinates
 // are truncated into 80-unit cells, the same way Nearby computes them.
 var key=((int)(p.X/80),(int)(p.Y/80));
 if(!_grid.TryGetValue(key,out var b))b=_grid[key]=_gridPool.Count>0?_gridPool.Pop():[];
 b.Add((a,p));
 }
 }
 IEnumerable<(Actor Owner,Point Point)> Nearby(double x,double y)
 {
 // Scans a 5 by 5 block of cells, so every point within 160 units is returned, plus some up to
 // about 240.
 int cx=(int)(x/80),cy=(int)(y/80);
 for(int xx=cx-2;xx<=cx+2;xx++)
 for(int yy=cy-2;yy<=cy+2;yy++)
 if(_grid.TryGetValue((xx,yy),out var b))
 foreach(var p in b)yield return p;
 }
 public void Step(double dt)
 {
 // A non-finite dt is treated as 0, and dt is capped at 0.1 s so one call cannot move actors too
 // far. A dt of 0 makes the step a no-op.
 dt=double.IsFinite(dt)?Math.Clamp(dt,0,.1):0;if(dt==0)return;
 _foodClock+=dt;
 // Adds one random food of mass 2 whenever 0.3 s has built up. The clock resets to zero rather
 // than carrying the remainder.
 if(_foodClock>=.3){_foodClock=0;AddFood(new(LeftX+_random.NextDouble()*(RightX-LeftX),TopY+_random.NextDouble()*(BottomY-TopY),2,0,_random.Next(360)));}
 // This grid reflects trails from before movement and serves Steer's avoidance. It is rebuilt
 // after movement for the collision checks.
 BuildGrid();
 // Iterates over a copy because Kill and merges remove actors from Actors during the loop.
 foreach(var a in Actors.ToArray())
 {
 a.PreviousX=a.X;a.PreviousY=a.Y;a.Age+=dt;
 a.Phase=Math.Max(0,a.Phase-dt);a.Frenzy=Math.Max(0,a.Frenzy-dt);a.Dash=Math.Max(0,a.Dash-dt);a.Impact=Math.Max(0,a.Impact-dt);a.ImpactCooldown=Math.Max(0,a.ImpactCooldown-dt);
 a.Shield=Math.Max(0,a.Shield-dt);a.Boost=Math.Max(0,a.Boost-dt);a.Magnet=Math.Max(0,a.Magnet-dt);a.Slow=Math.Max(0,a.Slow-dt);a.Toxic=Math.Max(0,a.Toxic-dt);
 if(a.Age>Config.LifetimeSeconds){Kill(a);continue;}
 var owner=a.ParentId is null?null:Actors.FirstOrDefault(x=>x.Id==a.ParentId);
 // A child whose parent no longer exists becomes an independent actor.
 if(a.ParentId is not null&&owner is null)
 {
 a.ParentId=null;a.Returning=false;
 }
 // Children head home after 12 seconds or after their first kill.
 if(owner is not null&&(a.Age>12||a.Kills>0))a.Returning=true;
 // A returning child touching its owner merges mass, score, damage and kills back into it and
 // disappears.
 if(owner is not null&&a.Returning&&D(a.X,a.Y,owner.X,owner.Y)<BodyRadius(owner)+BodyRadius(a))
 {
 owner.Mass=Cap(owner.Mass+a.Mass);owner.Score+=a.Score;owner.Damage+=a.Damage;owner.Kills+=a.Kills;Actors.Remove(a);continue;
 }
 var speed=MoveSpeed(a);Steer(a,owner,dt,speed);
 var wallR=WallRadius(a);
 a.X+=Math.Cos(a.Angle)*speed*dt;a.Y+=Math.Sin(a.Angle)*speed*dt;
 // Crossing a side wall mirrors the heading: π minus θ horizontally, negative θ vertically.
 if(a.X<LeftX+wallR||a.X>RightX-wallR)a.Angle=Math.PI-a.Angle;if(a.Y<TopY+wallR||a.Y>BottomY-wallR)a.Angle=-a.Angle;
 ClampPosition(a);
 // A point is recorded only after the head has moved more than SnakePointSpacing scaled units.
 if(a.Trail.Count==0||D(a.X,a.Y,a.Trail[0].X,a.Trail[0].Y)>Config.SnakePointSpacing*WorldScale)a.Trail.Insert(0,new(a.X,a.Y));
 // Trail length follows mass. For example, mass 30 allows 5 + 10 = 15 points, bounded by
 // MaxTrailPoints.
 var maxTrail=(int)Math.Clamp(5+a.Mass/3,5,Config.MaxTrailPoints);if(a.Trail.Count>maxTrail)a.Trail.RemoveRange(maxTrail,a.Trail.Count-maxTrail);
 // Magnet widens pickup range to 140 units when that exceeds radius + 8. Food is copied to an
 // array so it can be removed inside the loop.
 foreach(var f in Foods.Where(f=>a.Mass>f.RequiredMass&&D(a.X,a.Y,f.X,f.Y)<Math.Max(a.Magnet>0?140:0,BodyRadius(a)+8)).ToArray()){Foods.Remove(f);a.Mass=Cap(a.Mass+f.Mass);a.Score=Math.Min(1e100,a.Score+f.Mass);}
 // Active Toxic drops a cloud every 0.3 s at the actor's position. At 150 clouds the oldest is
 // removed.
 if(a.Toxic>0){a.ToxicClock+=dt;if(a.ToxicClock>=.3){a.ToxicClock=0;if(Clouds.Count>=150)Clouds.RemoveAt(0);Clouds.Add(new(){X=a.X,Y=a.Y,OwnerId=a.OwnerId});}}
 }
 foreach(var cloud in Clouds.ToArray())
 {
 cloud.Life-=dt;if(cloud.Life<=0){Clouds.Remove(cloud);continue;}
 // Clouds spare every actor sharing the cloud's OwnerId, which includes the emitter's children,
 // and spare shielded actors.
 foreach(var a in Actors.Where(a=>a.OwnerId!=cloud.OwnerId&&a.Shield<=0&&D(a.X,a.Y,cloud.X,cloud.Y)<BodyRadius(a)+26).ToArray())
 {
 // Damage is credited to the actor whose Id equals the cloud's OwnerId, if still present. Falling
 // below 5 mass kills the victim.
 var d=Math.Min(a.Mass,Config.ToxicDamage*dt);a.Mass-=d;var o=Actors.FirstOrDefault(x=>x.Id==cloud.OwnerId);if(o is not null)o.Damage+=d;if(a.Mass<5)Kill(a);
 }
 }
 // The grid is rebuilt from post-movement trails for the head-versus-trail check below.
 foreach(var a in Actors)a.VisualRadius=BodyRadius(a);BuildGrid();
 // Sorting by mass descending means a is never lighter than b in each pair.
 var ranked=Actors.OrderByDescending(x=>x.Mass).ToArray();
 var consumed=new HashSet<(string,string)>();
 for(int i=0;i<ranked.Length;i++)for(int j=i+1;j<ranked.Length;j++)
 {
 var a=ranked[i];var b=ranked[j];
 if(Allied(a,b)||!Actors.Contains(a)||!Actors.Contains(b))continue;
 var d=D(a.X,a.Y,b.X,b.Y);var ar=a.VisualRadius;var br=b.VisualRadius;
 // Overlapping snake heads are marked in both directions so the trail check later skips those
 // pairs.
 if(Snakes&&d<ar+br){consumed.Add((a.Id,b.Id));consumed.Add((b.Id,a.Id));}
 if(!Snakes)
 {
 if(d<ar+br+8*WorldScale&&a.ImpactCooldown<=0&&b.ImpactCooldown<=0)SetImpact(a,b);
 // Eating needs overlap within 1.06 times the summed radii, an unshielded victim, and a.Mass at
 // least b.Mass times EatRatio.
 if(d>(ar+br)*1.06||b.Shield>0||a.Mass<b.Mass*Config.EatRatio)continue;
 // Mass drains continuously at CollisionDamage per second, multiplied while Frenzy is active.
 double stolen=Math.Min(b.Mass,Config.CollisionDamage*dt*(a.Frenzy>0?a.FrenzyMultiplier:1));
 b.Mass-=stolen;a.Mass=Cap(a.Mass+stolen);a.Damage+=stolen;a.Score+=stolen;
 // The victim is removed directly once at or below 5 mass. Its remainder plus 100 score go to the
 // eater, and no food is scattered as Kill would do.
 if(b.Mass<=5){var reward=b.Mass;a.Mass=Cap(a.Mass+reward);a.Damage+=reward;a.Score+=reward+100;a.Kills++;if(a.ParentId!=null)a.Returning=true;Actors.Remove(b);}
 }
 else
 {
 if(d>=ar+br||b.Shield>0||a.Mass<=b.Mass)continue;
 // A strictly heavier snake head swallows the other whole but loses b.Mass times ConsumeCost. Cap
 // keeps at least 5.
 a.Damage+=b.Mass;a.Kills++;a.Score+=b.Mass+100;a.Mass=Cap(a.Mass-b.Mass*Config.ConsumeCost);if(a.ParentId!=null)a.Returning=true;Kill(b);
 }
 }
 if(Snakes)
 {
 var deaths=new Dictionary<Actor,Actor>();
 // Deaths are collected first and applied afterwards, so the outcome does not depend on which
 // actor is checked first.
 var alive=new HashSet<Actor>(Actors);
 // Tests the head's swept segment from its previous position, so a fast head cannot skip past a
 // trail point between steps.
 foreach(var a in Actors.Where(x=>x.Shield<=0&&x.Phase<=0))
 foreach(var near in Nearby(a.X,a.Y))
 if(!Allied(a,near.Owner)&&alive.Contains(near.Owner)&&!consumed.Contains((a.Id,near.Owner.Id))&&SegmentDistance(a.PreviousX,a.PreviousY,a.X,a.Y,near.Point.X,near.Point.Y)<BodyRadius(a)+near.Owner.VisualRadius*.85)
 {deaths[a]=near.Owner;break;}
 // Each killer gains the victim's mass as damage and score, plus 100 score and one kill.
 foreach(var kv in deaths){kv.Value.Damage+=kv.Key.Mass;kv.Value.Kills++;kv.Value.Score+=kv.Key.Mass+100;Kill(kv.Key);}
 }
 foreach(var a in Actors){a.Mass=Cap(a.Mass);a.VisualRadius=BodyRadius(a);}
 UpdateWorldScale(dt);
 Revision++;
 }
 static void SetImpact(Actor a,Actor b)
 {
 // The contact point lies along the centre line in proportion to a's radius. For example, radii 30
 // and 10 give t = 0.75.
 var t=a.VisualRadius/Math.Max(1,a.VisualRadius+b.VisualRadius);
 double x=a.X+(b.X-a.X)*t,y=a.Y+(b.Y-a.Y)*t;
 a.Impact=b.Impact=.28;a.ImpactCooldown=b.ImpactCooldown=.30;a.ImpactX=b.ImpactX=x;a.ImpactY=b.ImpactY=y;
 }
 void UpdateWorldScale(double dt=.033)
 {
 var availableW=1080.0-Config.ArenaMargin*2.0;var availableH=Config.ArenaBottom-Config.ArenaTop;
 double largest=Actors.Count==0?0:Actors.Max(BodyRadius);
 double footprints=Actors.Sum(a=>Math.PI*Math.Pow(BodyRadius(a),2));
 // With AutoArena, the target is the larger of two needs: the biggest body fitting ArenaOccupancy
 // of the shorter side, and total body area filling about 22% of the arena.
 double target=Config.AutoArena?Math.Max(2*largest/(Math.Min(availableW,availableH)*Config.ArenaOccupancy),Math.Sqrt(footprints/(availableW*availableH*.22))):1;
 target=Math.Clamp(target,1,1e8);var old=WorldScale;
 // Exponential smoothing with time constant ArenaResizeSeconds, 0.35 times that when growing. For
 // example, dt 0.033 with a constant of 1 moves about 3.2% of the gap.
 double alpha=1-Math.Exp(-dt/Math.Max(.1,Config.ArenaResizeSeconds*(target>old?.35:1)));
 WorldScale=old+(target-old)*alpha;
 // A hard floor makes the largest body span at most 45% of the shorter side, regardless of
 // smoothing.
 if(Config.AutoArena)WorldScale=Math.Max(WorldScale,Math.Min(1e8,2*largest/(Math.Min(availableW,availableH)*.45)));
 if(Math.Abs(WorldScale-target)<.0001)WorldScale=target;
 if(Math.Abs(WorldScale-old)<1e-8)return;
 // Every stored coordinate is scaled about the centre by the same ratio, so actors, trails, food
 // and clouds keep their relative layout.
 double ratio=WorldScale/old;
 double X(double v)=>540+(v-540)*ratio;double Y(double v)=>960+(v-960)*ratio;
 foreach(var a in Actors)
 {
 a.X=X(a.X);a.Y=Y(a.Y);a.PreviousX=X(a.PreviousX);a.PreviousY=Y(a.PreviousY);a.TargetX=X(a.TargetX);a.TargetY=Y(a.TargetY);a.ProgressX=X(a.ProgressX);a.ProgressY=Y(a.ProgressY);a.ImpactX=X(a.ImpactX);a.ImpactY=Y(a.ImpactY);
 for(int i=0;i<a.Trail.Count;i++)a.Trail[i]=new(X(a.Trail[i].X),Y(a.Trail[i].Y));
 ClampPosition(a);
 }
 for(int i=0;i<Foods.Count;i++)Foods[i]=Foods[i] with{X=X(Foods[i].X),Y=Y(Foods[i].Y)};
 foreach(var c in Clouds){c.X=X(c.X);c.Y=Y(c.Y);}
 }
 /// <summary>
 /// Heavier actors move slower. For example, mass 99 divides speed by 1 + 2 * 0.15 = 1.3.
 /// </summary>
 double MoveSpeed(Actor a)=>Config.Speed*WorldScale*(a.Boost>0?1.8:1)*(a.Dash>0?a.DashMultiplier:1)*(a.Slow>0?.5:1)/(1+Math.Log10(1+a.Mass)*.15);
 void Steer(Actor a,Actor? owner,double dt,double speed)
 {
 double radius=BodyRadius(a);
 a.ThinkClock-=dt;a.WanderClock-=dt;a.EscapeClock=Math.Max(0,a.EscapeClock-dt);
 if(a.ThinkClock<=0)
 {
 // Targets are reconsidered every 0.2 s rather than on every step.
 a.ThinkClock=.2;
 double awareness=(180*WorldScale+radius)*Config.AiAwareness;
 // A threat is a non-allied actor heavy enough to eat this one and within awareness of its edge.
 // Prey has no range limit.
 var bigger=Actors.Where(b=>!Allied(a,b)&&b.Mass>a.Mass*Config.EatRatio&&D(a.X,a.Y,b.X,b.Y)<BodyRadius(b)+awareness).MinBy(b=>D(a.X,a.Y,b.X,b.Y)-BodyRadius(b));
 var smaller=Actors.Where(b=>!Allied(a,b)&&a.Mass>b.Mass*Config.EatRatio&&b.Shield<=0).MinBy(b=>D(a.X,a.Y,b.X,b.Y));
 // Dividing distance by (1 + mass)^0.22 favours heavier food over slightly nearer food.
 var food=Foods.Where(f=>a.Mass>f.RequiredMass).MinBy(f=>D(a.X,a.Y,f.X,f.Y)/Math.Pow(1+f.Mass,.22));
 // In priority order: a returning child seeks its owner, then fleeing, then prey, then food, then
 // wandering. While EscapeClock runs, the target is left unchanged.
 if(owner is not null&&a.Returning){a.TargetX=owner.X;a.TargetY=owner.Y;}
 else if(a.EscapeClock<=0)
 {
 if(bigger is not null&&a.Shield<=0){var d=Math.Max(1,D(a.X,a.Y,bigger.X,bigger.Y));a.TargetX=a.X+(a.X-bigger.X)/d*awareness;a.TargetY=a.Y+(a.Y-bigger.Y)/d*awareness;}
 else if(smaller is not null&&(a.ParentId!=null||food==null||D(a.X,a.Y,smaller.X,smaller.Y)<(100+500*Config.AiAggression)*WorldScale)){double p=Math.Min(.8,D(a.X,a.Y,smaller.X,smaller.Y)/Math.Max(1,speed))*.6;a.TargetX=smaller.X+Math.Cos(smaller.Angle)*MoveSpeed(smaller)*p;a.TargetY=smaller.Y+Math.Sin(smaller.Angle)*MoveSpeed(smaller)*p;}
 else if(food is not null){a.TargetX=food.X;a.TargetY=food.Y;}
 else if(a.WanderClock<=0||D(a.X,a.Y,a.TargetX,a.TargetY)<60*WorldScale){a.TargetX=LeftX+(RightX-LeftX)*(.15+_random.NextDouble()*.7);a.TargetY=TopY+(BottomY-TopY)*(.15+_random.NextDouble()*.7);a.WanderClock=4;}
 }
 }
 // The desired direction starts as a unit vector toward the target. Wall terms add up to 2.5 per
 // axis as the actor enters the margin.
 double dx=a.TargetX-a.X,dy=a.TargetY-a.Y,distance=Math.Max(1,D(0,0,dx,dy));double desiredX=dx/distance,desiredY=dy/distance;
 double margin=radius+70*WorldScale;double boundary=2.5;
 desiredX+=boundary*Math.Max(0,(LeftX+margin-a.X)/margin)-boundary*Math.Max(0,(a.X-(RightX-margin))/margin);
 desiredY+=boundary*Math.Max(0,(TopY+margin-a.Y)/margin)-boundary*Math.Max(0,(a.Y-(BottomY-margin))/margin);
 if(Snakes&&a.Shield<=0)
 {
 int checkedTrails=0;
 // Samples trail points around where the head would be half a second ahead. Each close point
 // pushes up to 2 units away, and the loop stops after 24 such points.
 foreach(var near in Nearby(a.X+desiredX*speed*.5,a.Y+desiredY*speed*.5))
 {
 if(Allied(a,near.Owner))continue;
 double px=a.X-near.Point.X,py=a.Y-near.Point.Y;
 double nd=Math.Max(1,D(0,0,px,py));
 double clearance=radius+near.Owner.VisualRadius+45*WorldScale;
 if(nd<clearance){desiredX+=px/nd*(1-nd/clearance)*2;desiredY+=py/nd*(1-nd/clearance)*2;if(++checkedTrails>=24)break;}
 }
 }
 // If the actor moved less than max(2, speed * 0.2) over two seconds, it turns by a fixed angle
 // and replans immediately.
 a.ProgressClock+=dt;if(a.ProgressClock>=2){if(D(a.X,a.Y,a.ProgressX,a.ProgressY)<Math.Max(2,speed*.2)&&speed>0){a.Angle+=2.0420352248333655;a.ThinkClock=0;a.WanderClock=0;}a.ProgressX=a.X;a.ProgressY=a.Y;a.ProgressClock=0;}
 double desired=Math.Atan2(desiredY,desiredX);
 double delta=Math.Atan2(Math.Sin(desired-a.Angle),Math.Cos(desired-a.Angle));
 // Turning gets faster as the target gets closer, adding at most 5 rad/s over AiTurnSpeed.
 double maxTurn=Config.AiTurnSpeed+Math.Min(5,speed/Math.Max(5,distance));
 double turn=Math.Clamp(delta,-maxTurn*dt,maxTurn*dt);
 a.Angle+=turn;
 // Sustained turning accumulates, while near-straight motion decays the total by 4% per step.
 a.TurnAccumulated=Math.Abs(turn)>.002?a.TurnAccumulated+turn:a.TurnAccumulated*.96;
 // After close to a full loop, the actor aims 300 scaled units toward the arena centre, and
 // EscapeClock blocks retargeting for 2.5 s.
 if(Math.Abs(a.TurnAccumulated)>2*Math.PI*.9)
 {
 double center=Math.Atan2((TopY+BottomY)/2-a.Y,(LeftX+RightX)/2-a.X);
 double mx=Math.Min(margin,(RightX-LeftX)*.45),my=Math.Min(margin,(BottomY-TopY)*.45);
 a.TargetX=Math.Clamp(a.X+Math.Cos(center)*300*WorldScale,LeftX+mx,RightX-mx);
 a.TargetY=Math.Clamp(a.Y+Math.Sin(center)*300*WorldScale,TopY+my,BottomY-my);
 a.EscapeClock=2.5;a.TurnAccumulated=0;
 }
 }
 static double SegmentDistance(double ax,double ay,double bx,double by,double px,double py)
 {
 // Projects the point onto the segment, clamped to its ends. The 0.0001 floor handles a head that
 // did not move.
 double vx=bx-ax,vy=by-ay;double t=Math.Clamp(((px-ax)*vx+(py-ay)*vy)/Math.Max(.0001,vx*vx+vy*vy),0,1);
 return D(ax+t*vx,ay+t*vy,px,py);
 }
 void Kill(Actor a)
 {
 // Returns early for actors already removed, so a second Kill scatters no food.
 if(!Actors.Remove(a))return;
 var path=a.Trail.Count>0?a.Trail:[new(a.X,a.Y)];
 int count=Math.Min(40,path.Count);
 // Spreads up to 40 foods along the trail. Snakes drop their full mass with no requirement. Cells
 // drop half their mass, edible only by actors heavier than min(10% of it, 100).
 for(int i=0;i<count;i++){var p=path[i*path.Count/count];AddFood(new(p.X+_random.Next(-20,21),p.Y+_random.Next(-20,21),a.Mass*(Snakes?1:.5)/count,Snakes?0:Math.Min(a.Mass*.1,100),a.Color));}
 }
}
