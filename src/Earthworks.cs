/*
 * Plans a rail route between goals and prepares single segments for building. Plan runs
 * RoutePlanner either with no cost, or, when FollowTerrain is on, with a terrain cost from a
 * shared Ground. It then rejects routes that cross existing rails, validates ground per segment
 * and passes the route and that Ground to BridgeWorks.Plan. Prepare checks one segment before it
 * is built: generated terrain, player presence, ward access, rail conflicts and nearby objects. It
 * clears at most 24 natural obstacles per call and returns a progress message; otherwise it grades
 * and returns null. The caller must therefore repeat Prepare until it returns null or a blocking
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static RailroadsAutomation.RailBridge;
using static RailroadsAutomation.Plugin;
namespace RailroadsAutomation;
static class Earthworks{
internal static readonly MethodInfo ReloadCompiler=AccessTools.Method(typeof(TerrainComp),"CheckLoad");
/// <summary>
/// Invoked after Clear rewrites per-collider health, so that a loaded rock instance refreshes from
/// its ZDO.
/// </summary>
static readonly MethodInfo RockReload=AccessTools.Method(typeof(MineRock5),"CheckForUpdate");
static readonly MethodInfo OldRockReload=AccessTools.Method(typeof(MineRock),"UpdateVisability");
internal static List<Segment> Plan(Goal start,List<Goal> goals){
if(!FollowTerrain.Value){
// Null cost and stats make this a purely geometric search that ignores terrain.
var simple=RoutePlanner.Plan(start.Position,start.Direction,goals,Primitives,SearchNodes.Value,MaxSegments.Value,null,null);
ValidateRails(simple);
var basic=new Ground();
// Ground validation is done only when bridges are enabled; each segment is checked together with
// its neighbours through Profile.
if(Bridges.Value)for(var i=0;i<simple.Count;i++)basic.Validate(Points(simple[i]).ToArray(),Profile(simple,i));
BridgeWorks.Plan(simple,basic);
return simple;
}
var ground=new Ground();
var searchGoals=TerrainSearch.Goals(start,goals,ground.Height,ZoneSystem.instance.m_waterLevel,BedOffset,Bridges.Value,BridgeThreshold.Value);
var watch=Stopwatch.StartNew();SearchStats stats=new SearchStats();
// The cost delegate aborts the whole search by throwing once 8 seconds of wall time have passed;
// the message reports the leg and the counters that the planner has filled into stats so far.
Func<Segment,double>cost=step=>{if(watch.Elapsed.TotalSeconds>8)throw new InvalidOperationException(L.Key("raa_earthworks_014")
+stats.Goal+" / "+stats.Goals+L.Key("raa_earthworks_015")+stats.Evaluated+L.Key("raa_earthworks_016")+stats.Rejected+L.Key("raa_earthworks_017"));
return TerrainSearch.Penalty(ground.Cost(Points(step).ToArray()),step.Length);};List<Segment>route;
// Logging sits in finally, so the statistics are written even when the timeout throws.
try{route=RoutePlanner.Plan(start.Position,start.Direction,searchGoals,Primitives,SearchNodes.Value,MaxSegments.Value,cost,stats);}
finally{Plugin.Log?.LogInfo("Terrain search: A="+U(start.Position).ToString("F3")+", heading="+U(start.Direction).ToString("F3")+", goals="+string.Join("; ",searchGoals.Select(g=>U(g.Position).ToString("F3")+" tolerance="+g.Tolerance+" match="+g.MatchDirection))+", leg="+stats.Goal+"/"+stats.Goals+", popped="+stats.Popped+", expanded="+stats.Expanded+", terrain checks="+stats.Evaluated+", rejected="+stats.Rejected+", ms="+watch.ElapsedMilliseconds);}
ValidateRails(route);
// Wraps any validation error with the 1-based number of the failing segment.
if(AutoGrade.Value||Bridges.Value)for(var i=0;i<route.Count;i++)try{ground.Validate(Points(route[i]).ToArray(),Profile(route,i));}catch(Exception ex){throw new InvalidOperationException(L.Key("raa_earthworks_018")+(i+1)+": "+ex.Message);}
BridgeWorks.Plan(route,ground);
return route;}
/// <summary>
/// Joins the sample points of the segment and its immediate neighbours, skipping the first point of
/// each later segment as the shared joint. For 3 segments, index 0 covers segments 0–1, index 1
/// covers 0–2, and index 2 covers 1–2.
/// </summary>
internal static V[]Profile(IList<Segment>route,int index){
var points=new List<V>();
var from=Math.Max(0,index-1);var to=Math.Min(route.Count-1,index+1);
for(var i=from;i<=to;i++){
var steps=Points(route[i]);points.AddRange(points.Count==0?steps:steps.Skip(1));}
return points.ToArray();}
static void ValidateRails(List<Segment>route){
for(var i=0;i<route.Count;i++){
// The segment's own existing track is exempt, so rebuilding a segment over its own rail is not a
// conflict.
var own=Existing(route[i],null,-1);var allowed=new HashSet<ZDOID>();if(own!=null)allowed.Add(own.m_uid);
var conflict=RailsConflict(route[i],allowed);if(conflict!=null)throw new InvalidOperationException(
L.Key("raa_earthworks_019")+(i+1)+": "+conflict+L.Key("raa_earthworks_020"));}}
/// <summary>
/// Collects the rail lines of nearby tracks into a corridor of BedHalfWidth+0.5. It returns a
/// message naming the first conflicting prefab and its rounded position, or null.
/// </summary>
static string RailsConflict(Segment step,HashSet<ZDOID>own){
var rails=new List<Tuple<ZDO,V[]>>();
foreach(var zdo in Tracks){
var center=V3(zdo.GetPosition());var mid=(step.Start+step.End)*.5;
// Coarse square filter around the midpoint. For a 40 m segment, only tracks within 120 m on both x
// and z are kept.
if(Math.Abs(center.x-mid.x)>step.Length*.5+100||Math.Abs(center.z-mid.z)>step.Length*.5+100)continue;
var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());
if(prefab)foreach(var line in WorldLines(prefab,zdo))rails.Add(Tuple.Create(zdo,line));}
// Conflict returns an index into rails, or a negative value when there is none; rails owned by the
// given ZDOs are skipped.
var skipRails=new HashSet<int>(Enumerable.Range(0,rails.Count).Where(i=>own.Contains(rails[i].Item1.m_uid)));
var corridor=new TrackCorridor(rails.Select(r=>r.Item2),BedHalfWidth.Value+.5);
var conflict=corridor.Conflict(Points(step).ToArray(),skipRails);
if(conflict>=0){
var zdo=rails[conflict].Item1;var pos=zdo.GetPosition();
var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());
return L.Key("raa_earthworks_021")+prefab.name+L.Key("raa_earthworks_022")+Math.Round(pos.x)+", "+Math.Round(pos.z)+L.Key("raa_earthworks_023");}
return null;}
/// <summary>
/// Returns null once the segment is ready and grading has been applied; any other string either
/// blocks or reports clearing progress. Cheap refusals come first, and nothing is changed until
/// every nearby object has been scanned.
/// </summary>
internal static string Prepare(Segment step,HashSet<ZDOID>own,V[]profile){
var path=RailBridge.Sample(step,.5);
foreach(var p in path)if(!RailBridge.Generated(U(p)))return L.Key("raa_earthworks_024");
var pierPath=BridgeRules.Clearance(step.Piers);
// Largest pier radius plus 0.15, or 0 without piers; a radius of 1 gives 1.15.
double pierRadius=step.Piers==null||step.Piers.Count==0?0:step.Piers.Max(p=>p.Radius)+.15;
if(!Player.m_localPlayer)return L.Key("raa_earthworks_025");
foreach(var p in path)if(!PrivateArea.CheckAccess(U(p),0,false,false))return L.Key("raa_earthworks_026");
foreach(var p in pierPath)if(!PrivateArea.CheckAccess(U(p),0,false,false))
return L.Key("raa_earthworks_026");
var conflict=RailsConflict(step,own);if(conflict!=null)return conflict;
var actions=new List<ClearAction>();
double width=BedHalfWidth.Value+ShoulderWidth.Value;
foreach(var zdo in All.ToArray()){
// The segment's own objects and marker prefabs are never obstacles.
if(own.Contains(zdo.m_uid)||Registry.IsMarker(zdo.GetPrefab()))continue;
var center=zdo.GetPosition();
var mid=(step.Start+step.End)*.5;
if(Math.Abs(center.x-mid.x)>step.Length*.5+100||Math.Abs(center.z-mid.z)>step.Length*.5+100)continue;
var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());
if(!prefab)continue;
var rock=prefab.GetComponent<MineRock5>();var old=prefab.GetComponent<MineRock>();
var destructible=prefab.GetComponent<Destructible>();
var tree=prefab.GetComponent<TreeBase>()||prefab.GetComponent<TreeLog>()||destructible&&destructible.m_destructibleType==DestructibleType.Tree;
var features=ObstacleFeatures.None;
if(tree)features|=ObstacleFeatures.Tree;
if(old||rock)features|=ObstacleFeatures.Rock;
if(destructible)features|=ObstacleFeatures.Destructible;
if(prefab.GetComponent<Pickable>())features|=ObstacleFeatures.Pickable;
if(prefab.GetComponentInChildren<Piece>(true))features|=ObstacleFeatures.Piece;
if(prefab.GetComponentInChildren<Container>(true))features|=ObstacleFeatures.Container;
if(prefab.GetComponentInChildren<Character>(true))features|=ObstacleFeatures.Character;
if(prefab.GetComponent<TeleportWorld>())features|=ObstacleFeatures.Portal;
// Ignore is skipped; every kind other than Natural would have to be destroyed and so blocks on
// contact.
var kind=ObstaclePolicy.Classify(prefab.name,features);
if(kind==ObstacleKind.Ignore)continue;
var destroys=kind!=ObstacleKind.Natural;
// Existing tracks are tested only against the pier clearance, because rail overlap was already
// handled by RailsConflict, and they are never cleared.
if(IsTrack(prefab)&&kind!=ObstacleKind.Container&&(features&ObstacleFeatures.Portal)==0){
if(prefab.GetComponentsInChildren<Collider>().Any(collider=>!collider.isTrigger
&&Contact(prefab,zdo,collider,pierPath,pierRadius,0,0)))
return L.Key("raa_bridge_blocked");
continue;}
// A station without sampled boxes blocks outright. Otherwise path contact gives a located message,
// and pier contact gives the bridge message.
if(IsStation(prefab)&&kind!=ObstacleKind.Container&&(features&ObstacleFeatures.Portal)==0){
var sampledBoxes=StationBoxes(prefab,zdo).ToArray();
if(sampledBoxes.Length==0)return L.Key("raa_earthworks_027");
if(sampledBoxes.Any(box=>path.Any(p=>box.Touches(p,1.125,.4,5.5))))
return L.Key("raa_earthworks_028")+Math.Round(center.x)+", "+Math.Round(center.z)+L.Key("raa_earthworks_029");
if(sampledBoxes.Any(box=>pierPath.Any(p=>box.Touches(p,pierRadius,0,0))))return L.Key("raa_bridge_blocked");
continue;}
// An old-style rock with an area root uses the colliders under that root.
var colliders=old&&old.m_areaRoot?old.m_areaRoot.GetComponentsInChildren<Collider>():prefab.GetComponentsInChildren<Collider>();
var initialRock=rock?rock.m_health:0f;
// World-level scaled default health. For example, initial 100, level 2 and multiplier 0.5 give
// 100+100×2×0.5=200 per collider when no health is stored.
var worldScale=rock?Game.m_worldLevel*initialRock*Game.instance.m_worldLevelMineHPMultiplier:0;
var health=rock?RockHealth(zdo,colliders.Length,initialRock+worldScale):null;
var hits=new List<int>();
for(var i=0;i<colliders.Length;i++){
// Trigger colliders and parts already at zero health are skipped; old rocks default to 1, so a
// missing key counts as alive.
if(colliders[i].isTrigger||rock&&health[i]<=0||old&&zdo.GetFloat(("Health"+i).GetStableHashCode(),1)<=0)continue;
// Pier objects use a 1.125 m width, 5 m clearance and a depth just above the bed. Others use bed
// plus shoulder width, with 12 m clearance for destroyable kinds and 5 m for natural ones.
var touches=BridgeWorks.IsPier(zdo)?Contact(prefab,zdo,colliders[i],path,1.125,5,BedOffset-.05)
:Contact(prefab,zdo,colliders[i],path,width,destroys?12:5);
if((touches||Contact(prefab,zdo,colliders[i],pierPath,pierRadius,0,0)))hits.Add(i);}
if(hits.Count==0)continue;
if(destroys)return L.Key("raa_earthworks_030")+(kind==ObstacleKind.Container?L.Key("raa_earthworks_031"):kind==ObstacleKind.Building?L.Key("raa_earthworks_032"):L.Key("raa_earthworks_033"))+" «"+prefab.name+L.Key("raa_earthworks_034")+Math.Round(center.x)+", "+Math.Round(center.z)+".";
if(!AutoClear.Value)return L.Key("raa_earthworks_035");
// An object owned by another peer blocks; unowned objects are claimed before clearing.
if(zdo.GetOwner()!=0&&!zdo.IsOwner())return L.Key("raa_earthworks_036");
// Clearing is deferred, so a blocking object found later leaves everything untouched.
actions.Add(new ClearAction{Zdo=zdo,Apply=()=>Clear(zdo,prefab,colliders.Length,hits,health)});}
var ground=new Ground();List<Ground.Region>regions=null;
BridgeWorks.Validate(step,ground);
// Without auto-grading, any sample less than 0.1 m above the terrain blocks.
if(AutoGrade.Value)regions=ground.Grade(Points(step).ToArray(),profile);
else foreach(var p in path)
if(Heightmap.GetHeight(U(p),out var height)&&p.y<height+.1)
return L.Key("raa_earthworks_037");
if(actions.Count>0){
// Clears at most 24 objects per call and returns before applying grading, so a later call grades
// once the obstacles are gone.
foreach(var action in actions.Take(24)){if(action.Zdo.GetOwner()==0)action.Zdo.SetOwner(ZNet.GetUID());action.Apply();}
return L.Key("raa_earthworks_038")+Math.Min(24,actions.Count)+L.Key("raa_earthworks_039")+actions.Count+L.Key("raa_earthworks_040");}
if(regions!=null)ground.Apply(regions,(step.Start+step.End)*.5);
return null;}
/// <summary>
/// Stored health is a Base64 ZPackage holding the count, then one float per collider. An empty
/// value yields the defaults, and a count mismatch throws.
/// </summary>
static float[] RockHealth(ZDO zdo,int count,float initial){
var health=Enumerable.Repeat(initial,count).ToArray();
var data=zdo.GetString(ZDOVars.s_health,"");if(string.IsNullOrEmpty(data))return health;
var package=new ZPackage(Convert.FromBase64String(data));
if(package.ReadInt()!=count)throw new InvalidOperationException(L.Key("raa_earthworks_041"));
for(var i=0;i<count;i++)health[i]=package.ReadSingle();return health;}
/// <summary>
/// MineRock5 parts hit are zeroed and written back in the format RockHealth reads. Old MineRock
/// uses per-index keys and is removed only when m_removeWhenDestroyed is set. Either rock is
/// destroyed only when all parts are at zero; other objects are destroyed outright. A loaded
/// instance goes through ZNetScene, and otherwise the ZDO is destroyed directly.
/// </summary>
static void Clear(ZDO zdo,GameObject prefab,int count,List<int>hits,float[]health){
if(!zdo.IsOwner())throw new InvalidOperationException(L.Key("raa_earthworks_042"));
var instance=ZNetScene.instance.FindInstance(zdo.m_uid);
if(health!=null){
foreach(var i in hits)health[i]=0;
var package=new ZPackage();package.Write(count);foreach(var h in health)package.Write(h);
zdo.Set(ZDOVars.s_health,Convert.ToBase64String(package.GetArray()));
if(instance)RockReload.Invoke(instance.GetComponent<MineRock5>(),null);
if(health.Any(h=>h>0))return;
}else if(prefab.GetComponent<MineRock>()){
foreach(var i in hits)zdo.Set(("Health"+i).GetStableHashCode(),0f);
if(instance)OldRockReload.Invoke(instance.GetComponent<MineRock>(),null);
if(Enumerable.Range(0,count).Any(i=>zdo.GetFloat(("Health"+i).GetStableHashCode(),1)>0))return;
if(!prefab.GetComponent<MineRock>().m_removeWhenDestroyed)return;
}
if(instance)ZNetScene.instance.Destroy(instance);
else ZDOMan.instance.DestroyZDO(zdo);}
/// <summary>
/// Builds local bounds from the collider shape; unsupported colliders never touch. A point touches
/// when it lies within extent plus width on x and z, and the box overlaps the span from p.y−depth
/// to p.y+clearance.
/// </summary>
static bool Contact(GameObject prefab,ZDO zdo,Collider collider,V[]path,double width,
double clearance,double below=double.NaN){
Bounds b;var box=collider as BoxCollider;var capsule=collider as CapsuleCollider;
var sphere=collider as SphereCollider;var mesh=collider as MeshCollider;
if(box)b=new Bounds(box.center,box.size);
else if(capsule){var size=Vector3.one*capsule.radius*2;size[capsule.direction]=Math.Max(capsule.height,capsule.radius*2);b=new Bounds(capsule.center,size);}
else if(sphere)b=new Bounds(sphere.center,Vector3.one*sphere.radius*2);
else if(mesh&&mesh.sharedMesh)b=mesh.sharedMesh.bounds;else return false;
float scale=zdo.GetFloat(ZDOVars.s_scaleScalarHash,1);
var scaleVec=zdo.GetVec3(ZDOVars.s_scaleHash,Vector3.one*scale);
var prefabSpace=Matrix4x4.TRS(zdo.GetPosition(),zdo.GetRotation(),scaleVec)*prefab.transform.worldToLocalMatrix;
var worldMatrix=prefabSpace*collider.transform.localToWorldMatrix;
// ZDO identity/orientation is not necessarily the baked root transform.
// Nested prefabs may also have nonzero collider centres.
var center=worldMatrix.MultiplyPoint3x4(b.center);
var ex=worldMatrix.MultiplyVector(new Vector3(b.extents.x,0,0));
var ey=worldMatrix.MultiplyVector(new Vector3(0,b.extents.y,0));
var ez=worldMatrix.MultiplyVector(new Vector3(0,0,b.extents.z));
// The half-extent of the rotated box along each world axis is the sum of the absolute components
// of its three transformed axes.
var ext=new Vector3(Math.Abs(ex.x)+Math.Abs(ey.x)+Math.Abs(ez.x),
Math.Abs(ex.y)+Math.Abs(ey.y)+Math.Abs(ez.y),
Math.Abs(ex.z)+Math.Abs(ey.z)+Math.Abs(ez.z));
// Large clearances keep an 8 m below-road allowance; others use the given depth or a shallow default.
double depth=double.IsNaN(below)?BedOffset+(clearance>5?8:.4):below;
foreach(var p in path)if(Math.Abs(p.x-center.x)<=ext.x+width&&Math.Abs(p.z-center.z)<=ext.z+width
&&center.y-ext.y<=p.y+clearance&&center.y+ext.y>=p.y-depth)return true;
return false;}
/// <summary>
/// Pairs a ZDO with its deferred clearing closure.
/// </summary>
sealed class ClearAction{public ZDO Zdo;public Action Apply;}
}
