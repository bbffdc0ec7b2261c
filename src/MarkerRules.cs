using System;
namespace RailroadsAutomation;

internal static class MarkerRules {
  // Route waypoints belong to the line indicated in their own format; the
  // integer "id" is not a global key and must not select another line.
  internal static bool Matches(int prefab,int start,int end,long creator,long owner,string markerLine,string selected,int waypoint=-1,string[] knownLines=null) =>
    creator==owner && ((prefab==start||prefab==end)&&string.Equals(markerLine,selected,StringComparison.OrdinalIgnoreCase)
      || prefab==waypoint && WaypointRules.Belongs(markerLine,selected,knownLines));
  internal static void PauseAndInvalidate(Job job, int starts, int ends, int ways=0) {
    if(job.Pending!=null) throw new InvalidOperationException(L.Key("raa_markerrules_001"));
    if(starts<0||ends<0||ways<0) throw new InvalidOperationException(L.Key("raa_markerrules_002"));
    job.Active=false;
    // Revision 0 forces a replan before start is accepted again.
    job.PlanRevision=0;
    job.Status=starts+ends+ways==0
      ? L.Key("raa_markerrules_003")
      : L.Key("raa_markerrules_004")+job.Line+L.Key("raa_markerrules_005")+starts+L.Key("raa_markerrules_006")+ends+L.Key("raa_markerrules_008")+ways+L.Key("raa_markerrules_007");
  }
}
