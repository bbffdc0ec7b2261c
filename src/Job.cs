/*
 * Defines the JSON-serialised order data (costs, an in-flight debit and the job with its
 * segments). Read rejects any stored value outside fixed bounds by throwing. JobRules decides from
 * the current inventory text whether an interrupted debit should be completed, redone or
 * abandoned, and it checks line names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
namespace RailroadsAutomation;

[Serializable]
public sealed class Cost { public string Prefab; public int Amount; }

/// <summary>Reserved progress for exactly one section.</summary>
[Serializable]
public sealed class Pending { public int Index; public string Before; public string After; public List<Cost> Costs; }

[Serializable]
public sealed class Job {
  /// <summary>
  /// Format and plan revision are checked on read; Engine writes new plans at CurrentPlanRevision
  /// and builds no older one.
  /// </summary>
  public int Format=1; public const int CurrentPlanRevision=4; public string Id=Guid.NewGuid().ToString("N");
  public string Line="Линия1"; public int Index; public int PlanRevision;
  /// <summary>
  /// Next is the time before which no segment is built. Pending is non-null only while one
  /// segment's debit or creation is unfinished.
  /// </summary>
  public bool Active; public double Next; public string Status=L.Key("raa_job_001"); public Pending Pending;
  public List<Segment> Segments=new List<Segment>();
  public List<Cost> Estimate=new List<Cost>();

  public static Job Read(string json) {
    // Empty or missing state yields a new idle job.
    if(string.IsNullOrEmpty(json))return new Job();
    if(json.Length>131072)throw new InvalidOperationException(L.Key("raa_job_002"));
    Job j=JsonConvert.DeserializeObject<Job>(json);
    // Index may equal the segment count when the job is finished. A Pending entry must name the
    // current Index.
    if(j==null||j.Format!=1||j.PlanRevision<0||j.PlanRevision>CurrentPlanRevision||string.IsNullOrEmpty(j.Id)||j.Segments==null||j.Segments.Count>512||j.Index<0||j.Index>j.Segments.Count||(j.Pending!=null&&j.Pending.Index!=j.Index))throw new InvalidOperationException(L.Key("raa_job_003"));
    // A Pending entry also needs Index below the count and all three payload fields.
    if(j.Estimate==null||double.IsNaN(j.Next)||double.IsInfinity(j.Next)||(j.Pending!=null&&(j.Index>=j.Segments.Count||j.Pending.Before==null||j.Pending.After==null||j.Pending.Costs==null)))throw new InvalidOperationException(L.Key("raa_job_004"));
    // NaN passes both the <=0 and >200 comparisons, so it needs its own check. Length must lie in
    // (0, 200].
    foreach(Segment s in j.Segments)if(s==null||s.Prefab==null||!s.Origin.Finite||!s.Start.Finite||!s.End.Finite||!s.Direction.Finite||s.Length<=0||s.Length>200||double.IsNaN(s.Length)||double.IsNaN(s.Yaw)||double.IsInfinity(s.Yaw))throw new InvalidOperationException(L.Key("raa_job_005"));
    foreach(Segment s in j.Segments)if(s.Piers!=null&&(s.Piers.Count>64||s.Piers.Exists(p=>!BridgeRules.Valid(p))))throw new InvalidOperationException(L.Key("raa_bridge_saved"));
    foreach(Cost c in j.Estimate)Validate(c);
    if(j.Pending!=null)foreach(Cost c in j.Pending.Costs)Validate(c);
    return j;
  }
  private static void Validate(Cost c) {
    // Amounts are limited to 0 through 1,000,000.
    if(c==null||string.IsNullOrEmpty(c.Prefab)||c.Amount<0||c.Amount>1000000)throw new InvalidOperationException(L.Key("raa_job_006"));
  }
  public string Write() {
    string json=JsonConvert.SerializeObject(this,Formatting.None);
    // The same cap as Read, so anything written can be read back.
    if(json.Length>131072)throw new InvalidOperationException(L.Key("raa_job_007"));
    return json;
  }
}

/// <summary>The exact rule used after a crash reload to perform or abandon a
/// durable debit/create transition without ever duplicating or losing stock.</summary>
public static class JobRules {
  /// <summary>
  /// Inventories are compared as exact strings. After with the segment present gives Commit, and
  /// After with it missing gives Create. Before with it present gives Debit, and Before with it
  /// missing gives Retry. Any other text gives Blocked.
  /// </summary>
  public static Recovery Recover(string inventory,Pending pending,bool exists) {
    if(pending==null)return Recovery.Retry;
    if(inventory==pending.After)return exists?Recovery.Commit:Recovery.Create;
    if(inventory==pending.Before)return exists?Recovery.Debit:Recovery.Retry;
    return Recovery.Blocked;
  }
  public static string Line(string input) {
    input=(input??"").Trim();
    if(input.Length==0||input.Length>40||input.IndexOfAny(new[]{'\n','\r','<','>'})>=0)throw new InvalidOperationException(L.Key("raa_job_008"));
    return input;
  }
}
