/*
 * Keeps the construction orders for a site as JSON on the site's ZDO and exposes a command entry
 * point and a per-tick builder over them. Command handles line selection, pausing, marker removal,
 * planning and starting, and each branch re-reads the stored book before it changes anything. Tick
 * runs only on the site's owner and builds at most one segment per active job. A segment is built
 * in two phases. The debit is first recorded in a Pending entry and saved, and only then is stock
 * taken and the pieces created. After a reload, Recover uses that Pending entry to finish or
 * abandon the step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RailroadsAutomation;

/// <summary>Plans and builds the route and construction orders kept at a site.</summary>
internal static class Engine {
  /// <summary>
  /// When the site has no stored name, the default line name is used as the selected line.
  /// </summary>
  internal static OrderBook ReadBook(ZDO site) => OrderBook.Read(site.GetString(Keys.State, ""), site.GetString(Keys.Name, "Линия1"));
  internal static Job Read(ZDO site) => ReadBook(site).Current;
  /// <summary>
  /// Writes the JSON and the selected line name together so the two stored keys stay in step. A
  /// non-owner is refused before anything is written.
  /// </summary>
  private static void SaveBook(ZDO site, OrderBook book) { if (!site.IsOwner()) throw new InvalidOperationException(L.Key("raa_engine_001")); string json=book.Write(); site.Set(Keys.State,json); site.Set(Keys.Name,book.Selected); }
  /// <summary>
  /// Re-reads the stored book before putting the job, so the write starts from what is stored
  /// rather than from a copy the caller held.
  /// </summary>
  internal static void Save(ZDO site,Job job) { OrderBook book=ReadBook(site); book.Put(job); SaveBook(site,book); }
  /// <summary>
  /// Combines line names from jobs with those from this creator's start and end markers. Duplicates
  /// that differ only in case collapse, and the job's spelling wins because jobs come first. For
  /// example, "Alpha" and "alpha" yield one entry.
  /// </summary>
  internal static string[] Lines(ZDO site) { long owner=site.GetLong(ZDOVars.s_creator,0); return Enumerable.Concat(ReadBook(site).Jobs.Select(j=>j.Line),RailBridge.All.Where(z=>(z.GetPrefab()==Registry.StartHash||z.GetPrefab()==Registry.EndHash)&&z.GetLong(ZDOVars.s_creator,0)==owner).Select(z=>z.GetString(Keys.Name,"Линия1"))).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s=>s,StringComparer.OrdinalIgnoreCase).ToArray(); }

  /// <summary>
  /// The "line" command runs even while a segment is pending. "pause" needs a matching line name,
  /// and every other command also needs no Pending entry.
  /// </summary>
  internal static void Command(ZDO site,string command,string line) {
    OrderBook book=ReadBook(site);
    Job job=book.Current;
    if(command=="line"){book.Select(line);SaveBook(site,book);return;}
    // JobRules.Line throws on empty names, names over 40 characters, and names containing newlines
    // or angle brackets, so bad input fails before the comparison.
    if(!string.Equals(JobRules.Line(line),book.Selected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(L.Key("raa_engine_002"));
    if(command=="pause"){job.Active=false;job.Status=L.Key("raa_engine_003");Save(site,job);return;}
    if(job.Pending!=null)throw new InvalidOperationException(L.Key("raa_engine_004"));
    if(command=="remove_markers"){RemoveMarkers(site,job);return;}
    if(command=="plan") {
      if(job.Active) throw new InvalidOperationException(L.Key("raa_engine_005"));
      string name=job.Line;
      long owner=site.GetLong(ZDOVars.s_creator,0);
      // Only markers whose creator matches the site's creator can shape this plan.
      List<ZDO> markers=RailBridge.All.Where(z=>Registry.IsMarker(z.GetPrefab())&&z.GetLong(ZDOVars.s_creator,0)==owner).ToList();
      List<ZDO> starts=markers.Where(z=>z.GetPrefab()==Registry.StartHash&&string.Equals(z.GetString(Keys.Name,"Линия1"),name,StringComparison.OrdinalIgnoreCase)).ToList();
      List<ZDO> ends=markers.Where(z=>z.GetPrefab()==Registry.EndHash&&string.Equals(z.GetString(Keys.Name,"Линия1"),name,StringComparison.OrdinalIgnoreCase)).ToList();
      // Zero or duplicate start or end markers for the line stop planning.
      if(starts.Count!=1||ends.Count!=1)throw new InvalidOperationException(L.Key("raa_engine_006")+name+L.Key("raa_engine_007"));
      Goal a=RailBridge.Anchor(starts[0],true);
      Goal b=RailBridge.Anchor(ends[0],false);
      ZDO[] ways=markers.Where(z=>z.GetPrefab()==Registry.WayHash).ToArray();
      int[] toVisit=WaypointRules.Select(name,ways.Select(z=>z.GetString(Keys.Name,"Линия1:1")).ToArray(),ways.Select(z=>RailBridge.V3(z.GetPosition())).ToArray(),RailBridge.V3(starts[0].GetPosition()),RailBridge.V3(ends[0].GetPosition()),out bool automatic,Lines(site));
      // The indices from WaypointRules.Select point into ways, so ways must keep its order from
      // the line above. Waypoints that are already passed relative to the start anchor are
      // dropped.
      List<Goal> goals=toVisit.Select(i=>new Goal{Position=RailBridge.Anchor(ways[i],false).Position,Tolerance=1.25}).Where(g=>!RailAnchors.AlreadyPassed(g.Position,a)).ToList();
      // The summary compares kept goals with selected ones. For example, "2 / 3" means one
      // waypoint was already passed.
      string orderPlan=L.Key("raa_engine_008")+goals.Count+" / "+toVisit.Length+(automatic?L.Key("raa_engine_009"):L.Key("raa_engine_010"));
      Plugin.Log?.LogInfo(L.Render("Planning line «"+name+"»: "+orderPlan,"English"));
      // The end anchor is appended last, so it is always the final target.
      goals.Add(b);
      // If only the end remains and the start already lies within its tolerance, the plan is empty
      // and no earthworks run.
      List<Segment> plan=goals.Count==1&&(goals[0].Position-a.Position).Length<=goals[0].Tolerance?new List<Segment>():Earthworks.Plan(a,goals);
      // A fresh Job gets a new Id, Index 0 and Active false, so pieces tagged with the old Id no
      // longer count as this job's own in TickOrder.
      job=new Job{ Line=name, Segments=plan, PlanRevision=Job.CurrentPlanRevision };
      // Costs are summed per prefab across all segments. For example, segments needing 3 and 4 of
      // one prefab give 7.
      job.Estimate=plan.SelectMany(RailBridge.Costs).GroupBy(c=>c.Prefab).Select(g=>new Cost{Prefab=g.Key,Amount=g.Sum(c=>c.Amount)}).ToList();
      job.Status=plan.Count==0?L.Key("raa_engine_011"):L.Key("raa_engine_012")+plan.Count+L.Key("raa_engine_013")+Math.Round(plan.Sum(s=>s.Length))+L.Key("raa_engine_014")+orderPlan+(a.ExistingLength>0?L.Key("raa_engine_015")+Math.Round(a.ExistingLength)+L.Key("raa_engine_016"):"")+L.Key("raa_engine_017");
      // The result is discarded, but Write throws when the JSON exceeds its length cap, so an
      // oversized plan is rejected before it is saved.
      job.Write();
      Save(site,job);
      return;
    }
    if(command!="start")throw new InvalidOperationException(L.Key("raa_engine_021"));
    if(job.Segments.Count==0||job.Index>=job.Segments.Count)throw new InvalidOperationException(L.Key("raa_engine_018"));
    // Plans saved under an older revision, including those reset to 0 by marker removal, must be
    // re-planned before they can start.
    if(job.PlanRevision<Job.CurrentPlanRevision)throw new InvalidOperationException(L.Key("raa_engine_019"));
    // Next=0 lets the first tick build at once.
    job.Active=true;job.Status=L.Key("raa_engine_020");job.Next=0;Save(site,job);
  }

  private static void RemoveMarkers(ZDO site,Job job) {
    long owner=site.GetLong(ZDOVars.s_creator,0);
    string[] knownLines=Lines(site);
    // Waypoints fall back to a different default name than start and end markers when they have no
    // stored name.
    var selected=RailBridge.All.Where(z=>z.IsValid()&&MarkerRules.Matches(z.GetPrefab(),Registry.StartHash,Registry.EndHash,z.GetLong(ZDOVars.s_creator,0),owner,z.GetString(Keys.Name,z.GetPrefab()==Registry.WayHash?"Линия1:1":"Линия1"),job.Line,Registry.WayHash,knownLines)).ToArray();
    // Access and ownership are checked for every marker before anything is deleted, so one refusal
    // leaves all markers in place.
    foreach(ZDO z in selected) {
      if(!PrivateArea.CheckAccess(z.GetPosition(),0f,false,false))throw new InvalidOperationException(L.Key("raa_engine_022"));
      if(z.GetOwner()!=0L&&!z.IsOwner())throw new InvalidOperationException(L.Key("raa_engine_023"));
    }
    // Pauses the job and zeroes PlanRevision, which forces a new plan before "start" is accepted
    // again.
    MarkerRules.PauseAndInvalidate(job,selected.Count(z=>z.GetPrefab()==Registry.StartHash),selected.Count(z=>z.GetPrefab()==Registry.EndHash),selected.Count(z=>z.GetPrefab()==Registry.WayHash));
    // The count status is kept aside, a transitional status is saved while deleting, and the count
    // status is restored afterwards.
    string status=job.Status;
    job.Status=L.Key("raa_engine_024");
    Save(site,job);
    foreach(ZDO z in selected) {
      // ZDOs with no owner are claimed by this peer before destruction.
      if(z.GetOwner()==0L)z.SetOwner(ZNet.GetUID());
      // A loaded instance is destroyed through the scene; otherwise the ZDO itself is removed.
      var live=ZNetScene.instance.FindInstance(z.m_uid);
      if(live)ZNetScene.instance.Destroy(live);
      else ZDOMan.instance.DestroyZDO(z);
    }
    job.Status=status;
    Save(site,job);
    Plugin.Log?.LogInfo(L.Render("Removed "+selected.Length+" route markers of line «"+job.Line+"»; rails and stock retained.","English"));
  }

  /// <summary>Runs on the site's owner; at most one construction step per active line.</summary>
  internal static void Tick(ZDO site,double now) {
    if(!site.IsOwner())return;
    OrderBook book;
    // An unreadable book is reported under Keys.Error and the tick stops.
    try{book=ReadBook(site);}catch(Exception e){site.Set(Keys.Error,e.Message);return;}
    var blocking=book.Jobs.FirstOrDefault(j=>j.Pending!=null);
    // A job with a Pending entry takes priority, and only that job advances this tick.
    if(blocking!=null){TickOrder(site,blocking,now);return;}
    // The book is re-read after each job, and the loop stops as soon as any job has a Pending
    // entry, so at most one debit is ever in flight.
    foreach(Job job in book.Jobs.Where(j=>j.Active)){TickOrder(site,job,now);if(ReadBook(site).Jobs.Any(j=>j.Pending!=null))return;}
  }
  private static void TickOrder(ZDO site,Job job,double now) {
    // An active job with an outdated plan is paused instead of built.
    if(job.Pending==null&&job.Active&&job.PlanRevision<Job.CurrentPlanRevision){job.Active=false;job.Status=L.Key("raa_engine_025");Save(site,job);return;}
    // Without a Pending entry, the job needs to be active, have segments left and have reached its
    // Next time.
    if(job.Pending==null&&(!job.Active||job.Index>=job.Segments.Count||job.Next>now))return;
    if(RailBridge.Busy(site)){Status(site,job,L.Key("raa_engine_026"));return;}
    try{
      if(job.Pending!=null){Recover(site,job,now);return;}
      Segment s=job.Segments[job.Index];
      bool exists=RailBridge.Existing(s,job.Id,job.Index)!=null;
      // Ids of everything tagged with this job, plus the segment's existing piece, are passed to
      // Earthworks.Prepare.
      var mine=new HashSet<ZDOID>(RailBridge.All.Where(z=>z.GetString(Keys.JobTag,"")==job.Id).Select(z=>z.m_uid));
      var current=RailBridge.Existing(s,job.Id,job.Index);
      if(current!=null)mine.Add(current.m_uid);
      string currentInventory=RailBridge.TextInventory(site);
      // A segment that already exists costs nothing and leaves the inventory unchanged.
      var costs=exists?new List<Cost>():RailBridge.Costs(s);
      string after=exists?currentInventory:RailBridge.Debit(currentInventory,costs);
      string problem=Earthworks.Prepare(s,mine,Earthworks.Profile(job.Segments,job.Index));
      // A preparation problem only updates the status. Index and Next stay unchanged, so the step
      // is tried again on a later tick.
      if(problem!=null){Status(site,job,problem);return;}
      if(exists){Complete(site,job,now,L.Key("raa_engine_027"));return;}
      // Make the debit durable first. A crash can then leave the order paused,
      // but can never create free rails. Existing segments recover separately.
      job.Pending=new Pending{Index=job.Index,Before=currentInventory,After=after,Costs=costs};
      Save(site,job);
      // Stock is taken only after the Pending entry that records Before and After is saved.
      RailBridge.StoreInventory(site,after);
      BridgeWorks.Create(s,job,site.GetLong(ZDOVars.s_creator,0));
      RailBridge.Create(s,job,site.GetLong(ZDOVars.s_creator,0),costs);
      Complete(site,job,now,L.Key("raa_engine_028"));
    }catch(Exception e){Status(site,job,e.GetBaseException().Message);}
  }

  private static void Recover(ZDO site,Job job,double now) {
    Pending p=job.Pending;
    Segment s=job.Segments[job.Index];
    bool exists=RailBridge.Existing(s,job.Id,job.Index)!=null;
    // Commit (inventory already debited and the segment exists) has no case and falls through to
    // Complete. Debit stores the After inventory and then completes. Create rebuilds a missing
    // segment whose debit already happened.
    switch(JobRules.Recover(RailBridge.TextInventory(site),p,exists)) {
      case Recovery.Blocked:
        job.Active=false;job.Status=L.Key("raa_engine_029");Save(site,job);return;
      case Recovery.Retry:
        job.Pending=null;job.Status=L.Key("raa_engine_030");Save(site,job);return;
      case Recovery.Debit:
        RailBridge.StoreInventory(site,p.After);break;
      case Recovery.Create:
        var mine=new HashSet<ZDOID>(RailBridge.All.Where(z=>z.GetString(Keys.JobTag,"")==job.Id).Select(z=>z.m_uid));
        string problem=Earthworks.Prepare(s,mine,Earthworks.Profile(job.Segments,job.Index));
        if(problem!=null){Status(site,job,problem);return;}
        BridgeWorks.Create(s,job,site.GetLong(ZDOVars.s_creator,0));
        RailBridge.Create(s,job,site.GetLong(ZDOVars.s_creator,0),p.Costs);break;
    }
    Complete(site,job,now,L.Key("raa_engine_031"));
  }

  private static void Complete(ZDO site,Job job,double now,string status) {
    double length=job.Segments[job.Index].Length;
    // The wait is at least one second. For example, 20 m at 0.5 s/m schedules now+10, and 1 m
    // schedules now+1.
    job.Index++;job.Pending=null;job.Next=now+Math.Max(1,length*Plugin.SecondsPerMeter.Value);
    job.Status=job.Index==job.Segments.Count?L.Key("raa_engine_032"):status;
    // Building the last segment deactivates the job.
    if(job.Index==job.Segments.Count)job.Active=false;
    Save(site,job);
  }

  private static void Status(ZDO site,Job job,string status) {
    // An unchanged status is neither saved nor logged again, so a failure that repeats every tick
    // does not rewrite state.
    if(job.Status==status)return;
    job.Status=status;
    Save(site,job);
    // Index can equal the segment count once the job is finished, so the log is skipped then.
    if(job.Index<job.Segments.Count) {
      Segment failed=job.Segments[job.Index];
      Plugin.Log?.LogInfo(L.Render("Line «"+job.Line+"», section "+job.Index+" "+failed.Prefab+", start="+RailBridge.U(failed.Start).ToString("F3")+", end="+RailBridge.U(failed.End).ToString("F3")+": "+status,"English"));
    }
  }
}
