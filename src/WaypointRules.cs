/*
 * Decides which named markers form a line's waypoints. A marker with the line's exact name joins
 * automatic ordering along start to end, while one named "line:n" with n from 1 to 16 takes slot
 * n; names that match another known line are excluded.
 */
using System; using System.Linq;

namespace RailroadsAutomation {
 internal static class WaypointRules {
  /// <summary>
  /// Splits at the last colon, so a line name that itself contains colons still matches as a
  /// prefix.
  /// </summary>
  static bool Numbered(string text,string line){var i=(text??"").LastIndexOf(':');int value;return i>=0&&string.Equals(text.Substring(0,i),line,StringComparison.OrdinalIgnoreCase)&&int.TryParse(text.Substring(i+1),out value)&&value>=1&&value<=16;}
  /// <summary>
  /// With known lines Main and Main:2, the marker Main:2 names a line of its own and is not
  /// waypoint 2 of Main.
  /// </summary>
  static bool Foreign(string text,string line,string[] knownLines){return knownLines!=null&&knownLines.Any(other=>!string.Equals(other,line,StringComparison.OrdinalIgnoreCase)&&(string.Equals(text,other,StringComparison.OrdinalIgnoreCase)||Numbered(text,other)));}
  internal static bool Belongs(string text,string line,string[] knownLines=null){return string.Equals(text,line,StringComparison.OrdinalIgnoreCase)||!Foreign(text,line,knownLines)&&Numbered(text,line);}
  internal static int[] Select(string line,string[] names,V[] positions,V start,V end,out bool automatic,string[] knownLines=null){
   if(names.Length!=positions.Length)throw new InvalidOperationException(L.Key("raa_waypointrules_001"));
   var auto=new System.Collections.Generic.List<int>();var numbered=new System.Collections.Generic.SortedDictionary<int,int>();
   // Unlike Numbered, a matching prefix with an unparsable or out-of-range number throws instead
   // of being ignored; duplicates report both rounded x,z positions.
   for(int i=0;i<names.Length;i++){var text=names[i]??"";if(string.Equals(text,line,StringComparison.OrdinalIgnoreCase))auto.Add(i);else if(!Foreign(text,line,knownLines)){var sep=text.LastIndexOf(':');if(sep>=0&&string.Equals(text.Substring(0,sep),line,StringComparison.OrdinalIgnoreCase)){int n;if(!int.TryParse(text.Substring(sep+1),out n)||n<1||n>16)throw new InvalidOperationException(L.Key("raa_waypointrules_002"));if(numbered.ContainsKey(n)){var a=positions[numbered[n]];var b=positions[i];throw new InvalidOperationException(L.Key("raa_waypoint_duplicate")+text+L.Key("raa_waypoint_duplicate_at")+Math.Round(a.x)+", "+Math.Round(a.z)+L.Key("raa_waypoint_duplicate_other")+Math.Round(b.x)+", "+Math.Round(b.z)+".");}numbered.Add(n,i);}}}
   if(auto.Count>0&&numbered.Count>0)throw new InvalidOperationException(L.Key("raa_waypointrules_003"));
   if(auto.Count>16)throw new InvalidOperationException(L.Key("raa_waypointrules_004"));
   automatic=auto.Count>0;V axis=end-start;axis.y=0;
   if(!automatic)return numbered.Values.ToArray();
   // Sorts by horizontal projection on the start-to-end axis; ties fall back to distance from
   // start, then x, z and y.
   return auto.OrderBy(i=>V.Dot(positions[i]-start,axis)).ThenBy(i=>(positions[i]-start).Length).ThenBy(i=>positions[i].x).ThenBy(i=>positions[i].z).ThenBy(i=>positions[i].y).ToArray();
 }
 }
}
