/*
 * Checks a planned polyline against existing track polylines. The constructor indexes each line's
 * endpoints in a 0.3-unit 3D grid and its padded bounds in an 8-unit XZ grid. Conflict samples the
 * path and reports the first line within 1.75 units, exempting lines joined to the path's ends,
 * and ProtectsGround tests a point against the bed width.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace RailroadsAutomation {
 internal sealed class TrackCorridor { readonly V[][] lines; readonly Dictionary<Tuple<int,int,int>,List<int>> ends=new Dictionary<Tuple<int,int,int>,List<int>>(); readonly Dictionary<Tuple<int,int>,List<V[]>> ground=new Dictionary<Tuple<int,int>,List<V[]>>(); readonly double bed;
  /// <summary>
  /// Paths with fewer than two points are dropped first, so every index stored in the grids, and
  /// returned by Conflict, refers to the filtered array.
  /// </summary>
  internal TrackCorridor(IEnumerable<V[]> paths,double protectedBed){lines=paths.Where(p=>p.Length>=2).ToArray();bed=protectedBed;for(int i=0;i<lines.Length;i++){foreach(V p in new[]{lines[i][0],lines[i].Last()}){var k=EndCell(p);List<int> list;if(!ends.TryGetValue(k,out list))ends[k]=list=new List<int>();list.Add(i);}
   // Cells span the bounding box widened by bed: x from 10 to 20 with bed 2 covers cells
   // floor(8/8)=1 through floor(22/8)=2.
   var l=lines[i];for(int x=(int)Math.Floor((l.Min(p=>p.x)-bed)/8);x<=Math.Floor((l.Max(p=>p.x)+bed)/8);x++)for(int z=(int)Math.Floor((l.Min(p=>p.z)-bed)/8);z<=Math.Floor((l.Max(p=>p.z)+bed)/8);z++){var k=Tuple.Create(x,z);List<V[]> list;if(!ground.TryGetValue(k,out list))ground[k]=list=new List<V[]>();list.Add(l);}}}
  static Tuple<int,int,int> EndCell(V p)=>Tuple.Create((int)Math.Floor(p.x/.3),(int)Math.Floor(p.y/.3),(int)Math.Floor(p.z/.3));
  /// <summary>
  /// Scans the 27 cells around p; a line with both ends nearby is yielded twice, which Connected
  /// absorbs through HashSet.Add.
  /// </summary>
  IEnumerable<int> Near(V p){var k=EndCell(p);for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)for(int z=-1;z<=1;z++){List<int> list;if(ends.TryGetValue(Tuple.Create(k.Item1+x,k.Item2+y,k.Item3+z),out list))foreach(int i in list)yield return i;}}
  /// <summary>
  /// True when p lies within 0.3 of either end and the two outward directions are roughly opposite
  /// (dot below -0.5), so the line carries on past p.
  /// </summary>
  static bool Meets(V p,V outward,V[] line){return (p-line[0]).Length<=.3&&V.Dot(outward,(line[0]-line[1]).Unit)<-.5 || (p-line.Last()).Length<=.3&&V.Dot(outward,(line.Last()-line[line.Length-2]).Unit)<-.5;}
  HashSet<int> Connected(V point,V outward){var connected=new HashSet<int>();var queue=new List<int>();foreach(int i in Near(point))if(Meets(point,outward,lines[i])&&connected.Add(i))queue.Add(i);
   // Spreading stops at line ends more than 3.5 from the original point, keeping the set to the
   // junction neighbourhood.
   for(int at=0;at<queue.Count;at++){var l=lines[queue[at]];for(int side=0;side<2;side++){var p=side==0?l[0]:l.Last();var d=side==0?(l[0]-l[1]).Unit:(l.Last()-l[l.Length-2]).Unit;if((p-point).Length>3.5)continue;foreach(int i in Near(p))if(!connected.Contains(i)&&Meets(p,d,lines[i])&&connected.Add(i))queue.Add(i);}}
   return connected;}
  /// <summary>
  /// Each segment is sampled at most 0.25 apart (length 1 gives steps 4, five samples); samples
  /// within 3.5 of an end are skipped for lines connected there, and -1 means no conflict.
  /// </summary>
  internal int Conflict(V[] path,HashSet<int> ignored=null){var connectedStart=Connected(path[0],(path[0]-path[1]).Unit);var connectedEnd=Connected(path.Last(),(path.Last()-path[path.Length-2]).Unit);for(int l=0;l<lines.Length;l++)if(ignored==null||!ignored.Contains(l))for(int i=0;i+1<path.Length;i++){int steps=Math.Max(1,(int)Math.Ceiling((path[i+1]-path[i]).Length/.25));for(int k=0;k<=steps;k++){var p=path[i]+(path[i+1]-path[i])*(k/(double)steps);if(connectedStart.Contains(l)&&(p-path[0]).Length<=3.5||connectedEnd.Contains(l)&&(p-path.Last()).Length<=3.5)continue;if(Distance(p,lines[l])<1.75)return l;}}return -1;}
  /// <summary>
  /// Degenerate segments shorter than 1e-12 squared use their first point.
  /// </summary>
  static double Distance(V point,V[] line){double result=Double.PositiveInfinity;for(int i=0;i+1<line.Length;i++){var d=line[i+1]-line[i];double length=V.Dot(d,d),f=length<1e-12?0:Math.Max(0,Math.Min(1,V.Dot(point-line[i],d)/length));result=Math.Min(result,(point-line[i]-d*f).Length);}return result;}
  /// <summary>
  /// Only lines registered in the point's 8-unit cell are tried, and Grading.Project must succeed
  /// with d within bed.
  /// </summary>
  internal bool ProtectsGround(V point){List<V[]> list;if(!ground.TryGetValue(Tuple.Create((int)Math.Floor(point.x/8),(int)Math.Floor(point.z/8)),out list))return false;foreach(var l in list){double d,u;if(Grading.Project(point,l,out d,out u,false)&&d<=bed)return true;}return false;}
 }
}
