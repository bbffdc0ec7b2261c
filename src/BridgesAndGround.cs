/*
 * Plans stone piers under raised stretches of track, checks them against the current terrain, and
 * creates one networked pillar object per pier block. Ground reads, evaluates and writes per-zone
 * terrain height data to grade a track bed. BridgeWorks.Ready measures the pillar prefab and
 * stores its block height, footprint radius, placement offset and stone cost in static fields,
 * which BridgeWorks.Plan then passes to BridgeRules.Plan. Ground caches one Region per zone, and
 * Cost, Validate and Grade all run Evaluate over those cached regions, but only Grade edits their
 * terrain data. Apply then stores the edited regions, and refuses if any zone's stored terrain
 * data changed since it was first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RailroadsAutomation;

/// <summary>
/// A planned pier is a vertical stack of Blocks pillar blocks, each Step tall, standing on Foot.
/// Origin is where the lowest block object is placed, and Stone is the stone cost per block.
/// </summary>
[Serializable]
public sealed class Pier {
  public V Foot;
  public V Origin;
  public double Step;
  public double Radius;
  public int Blocks;
  public int Stone;
  /// <summary>
  /// Top is derived, so it is left out of JSON. It lies Step * Blocks above Foot, which Plan makes
  /// equal to the deck base.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore]
  public V Top => Foot + new V(0, Step * Blocks, 0);
}

/// <summary>
/// Geometry and rules that decide where piers go and whether a stored pier is acceptable.
/// </summary>
internal static class BridgeRules {
  /// <summary>
  /// A spot counts as bridged when the ground is more than 0.5 below water level or the deck stands
  /// more than threshold above the ground. For example, deck 12, ground 5 and threshold 6 give a
  /// gap of 7, so the spot is elevated even on dry land.
  /// </summary>
  internal static bool Elevated(double deck, double ground, double water, double threshold) =>
    ground < water - 0.5 || deck - ground > threshold;

  /// <summary>
  /// Returns the reference height unchanged where the bed (reference minus bed) would be elevated,
  /// and otherwise a height bed above the ground, so the result follows the terrain only away from
  /// bridges.
  /// </summary>
  internal static double Guide(double reference, double ground, double water, double bed, double threshold) =>
    Elevated(reference - bed, ground, water, threshold) ? reference : ground + bed;

  /// <summary>
  /// Finds the point on the polyline closest to point in the horizontal plane, with its height
  /// interpolated along the winning segment. The path needs at least one point, and a single point
  /// is returned as is.
  /// </summary>
  internal static V Nearest(V point, V[] path) {
    var best = double.PositiveInfinity;
    var answer = path[0];
    for (var i = 1; i < path.Length; ++i) {
      var delta = path[i] - path[i - 1];
      var squared = delta.x * delta.x + delta.z * delta.z;
      // The projection parameter is clamped to 0..1 so the result stays on the segment. A segment
      // shorter than about 1e-5 counts as its start point, which avoids dividing by nearly zero.
      var time = squared < 1e-10 ? 0 : Math.Max(0, Math.Min(1, ((point.x - path[i - 1].x) * delta.x + (point.z - path[i - 1].z) * delta.z) / squared));
      var on = path[i - 1] + delta * time;
      var distance = (point.x - on.x) * (point.x - on.x) + (point.z - on.z) * (point.z - on.z);
      if (distance < best) { best = distance; answer = on; }
    }
    return answer;
  }

  /// <summary>
  /// Spaces piers evenly along the path, one per stretch of at most 8 units, and keeps only those
  /// whose site is elevated. Each pier is sized from the lowest ground around it so that its top
  /// meets the deck base.
  /// </summary>
  internal static List<Pier> Plan(V[] path, Func<V, double> ground, double water, double bed, double threshold, double maximum, double blockHeight, V offset, double radius, int stone) {
    var result = new List<Pier>();
    double length = 0;
    for (var i = 1; i < path.Length; ++i) length += (path[i] - path[i - 1]).Length;
    // For example, a 20-unit path gives ceil(2.5) = 3 piers at distances 3.33, 10 and 16.67, the
    // midpoints of three equal stretches. Even a zero-length path gets one candidate.
    var count = Math.Max(1, (int)Math.Ceiling(length / 8));
    for (var index = 0; index < count; ++index) {
      var distance = length * (index + 0.5) / count;
      var basePoint = path[0];
      // Walks the segments, subtracting their lengths until the distance falls inside one. The
      // last segment takes any remainder, clamped to its end.
      for (var i = 1; i < path.Length; ++i) {
        var segment = (path[i] - path[i - 1]).Length;
        if (distance <= segment || i == path.Length - 1) {
          basePoint = path[i - 1] + (path[i] - path[i - 1]) * (segment < 1e-10 ? 0 : Math.Min(1, distance / segment));
          break;
        }
        distance -= segment;
      }
      var groundHeight = ground(basePoint);
      // The deck base is the path height minus the bed offset, which is the height the pier top
      // must reach.
      var deckBase = basePoint.y - bed;
      if (!Elevated(deckBase, groundHeight, water, threshold)) continue;
      var minimum = groundHeight;
      // Samples a 3 by 3 grid over the pillar footprint so the pier reaches the lowest ground
      // under any part of it, not only under its centre.
      foreach (var x in new[] { -radius, 0, radius }) foreach (var z in new[] { -radius, 0, radius }) minimum = Math.Min(minimum, ground(basePoint + new V(x, 0, z)));
      var height = deckBase - minimum;
      // A pier taller than maximum (with a 0.001 tolerance) fails the whole plan instead of being
      // skipped.
      if (height > maximum + 0.001) throw new InvalidOperationException(L.Key("raa_bridge_depth"));
      // Adding 0.15 before rounding up keeps the foot at least that far below the lowest sample.
      // For example, height 5.2 and block height 2 give ceil(2.675) = 3 blocks, so the foot is 6
      // below the deck and 0.8 below the lowest ground.
      var blocks = Math.Max(1, (int)Math.Ceiling((height + 0.15) / blockHeight));
      var foot = new V(basePoint.x, deckBase - blocks * blockHeight, basePoint.z);
      result.Add(new Pier { Foot = foot, Origin = foot + offset, Blocks = blocks, Step = blockHeight, Radius = radius, Stone = stone });
    }
    return result;
  }

  /// <summary>
  /// Sums the stone for all piers. A null list counts as zero, and checked arithmetic throws
  /// OverflowException rather than wrapping.
  /// </summary>
  internal static int StoneCost(IList<Pier> piers) {
    var total = 0;
    if (piers != null) foreach (var pier in piers) total = checked(total + pier.Blocks * pier.Stone);
    return total;
  }

  /// <summary>
  /// Bounds checks for a pier read back from stored data. The Step and Radius ranges match those
  /// Ready demands of the prefab, and the limit of 256 Blocks keeps the part numbers Create derives
  /// unique.
  /// </summary>
  internal static bool Valid(Pier p) =>
    p != null &&
    p.Foot.Finite && p.Origin.Finite &&
    p.Step >= 0.5 && p.Step <= 4 &&
    p.Radius >= 0.1 && p.Radius <= 3 &&
    p.Blocks >= 1 && p.Blocks <= 256 && p.Step * p.Blocks <= 132 &&
    p.Stone >= 1 && p.Stone <= 1000 &&
    (p.Origin - p.Foot).Length <= 10;

  /// <summary>
  /// Returns points up each pier's axis no more than 0.5 apart, count + 1 per pier including foot
  /// and top. For example, a 3-unit pier gives 7 points.
  /// </summary>
  internal static V[] Clearance(IList<Pier> piers) {
    var points = new List<V>();
    if (piers != null) foreach (var pier in piers) {
      var count = (int)Math.Ceiling(pier.Step * pier.Blocks / 0.5);
      for (var i = 0; i <= count; ++i) points.Add(pier.Foot + (pier.Top - pier.Foot) * ((double)i / count));
    }
    return points.ToArray();
  }
}

/// <summary>
/// Connects the pier rules to the game: measures the pillar prefab, plans piers for route segments,
/// rechecks them and creates their world objects.
/// </summary>
internal static class BridgeWorks {
  internal const string Prefab = "stone_pillar";
  /// <summary>
  /// The key under which each pillar object stores its part number, which is pier index * 256 +
  /// block.
  /// </summary>
  private static readonly int Part = StringExtensionMethods.GetStableHashCode("local.raa.pier");
  /// <summary>
  /// These are set only by Ready and read by Plan, and they stay zero until Ready has run.
  /// </summary>
  private static double height, radius;
  private static V offset;
  private static int stone;
  /// <summary>
  /// Recognizes pillar objects made by Create: same prefab, a non-negative part number and a
  /// non-empty job tag.
  /// </summary>
  internal static bool IsPier(ZDO zdo) =>
    zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode(Prefab) && zdo.GetInt(Part, -1) >= 0 && !string.IsNullOrEmpty(zdo.GetString(Keys.JobTag, ""));
  /// <summary>
  /// Measures the pillar prefab. It throws unless the prefab has the needed components, unit scale,
  /// only box or mesh solid colliders, exactly one stone ingredient, and a size inside the ranges
  /// Valid allows.
  /// </summary>
  internal static void Ready() {
    var prefab = ZNetScene.instance.GetPrefab(Prefab);
    if (!prefab || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<WearNTear>() || !prefab.GetComponent<Piece>() || (prefab.transform.localScale - Vector3.one).sqrMagnitude > 0.0001f) throw new InvalidOperationException(L.Key("raa_bridge_prefab"));
    var found = false;
    var bounds = new Bounds();
    foreach (var collider in prefab.GetComponentsInChildren<Collider>()) {
      if (collider.isTrigger) continue;
      Bounds local;
      if (collider is BoxCollider box) local = new Bounds(box.center, box.size);
      else if (collider is MeshCollider mesh && mesh.sharedMesh) local = mesh.sharedMesh.bounds;
      else throw new InvalidOperationException(L.Key("raa_bridge_prefab"));
      // Maps each collider's corners into the prefab root's space so the bounds cover the whole
      // object whatever the child transforms.
      var matrix = prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
      foreach (var x in new[] { -1, 1 }) foreach (var y in new[] { -1, 1 }) foreach (var z in new[] { -1, 1 }) {
        var corner = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
        if (!found) { bounds = new Bounds(corner, Vector3.zero); found = true; }
        else bounds.Encapsulate(corner);
      }
    }
    height = bounds.size.y;
    radius = Math.Max(bounds.extents.x, bounds.extents.z);
    // This offset moves the object so that its collision bottom rests on the pier foot and its
    // bounds centre lies on the pier axis.
    offset = new V(-bounds.center.x, -bounds.min.y, -bounds.center.z);
    var resources = prefab.GetComponent<Piece>().m_resources.Where(r => r.m_resItem && r.m_amount > 0).ToArray();
    if (!found || resources.Length != 1 || resources[0].m_resItem.gameObject.name != "Stone" || height < 0.5 || height > 4 || radius < 0.1 || radius > 3) throw new InvalidOperationException(L.Key("raa_bridge_prefab"));
    stone = resources[0].m_amount;
  }
  /// <summary>
  /// Replaces every segment's piers. Ready runs first because it fills the measurements the planner
  /// needs.
  /// </summary>
  internal static void Plan(List<Segment> route, Ground ground) {
    if (!Plugin.Bridges.Value) return;
    Ready();
    foreach (var part in route) part.Piers = BridgeRules.Plan(RailBridge.Points(part).ToArray(), ground.Height, ZoneSystem.instance.m_waterLevel, RailBridge.BedOffset, Plugin.BridgeThreshold.Value, Plugin.MaxPierHeight.Value, height, offset, radius, stone);
  }
  /// <summary>
  /// Rechecks stored piers against the terrain now in the world. If any terrain height under the
  /// footprint is below the foot (by more than 0.05) or reaches within 0.1 of the top, the ground
  /// has changed and the step is refused.
  /// </summary>
  internal static void Validate(Segment step, Ground ground) {
    if (step.Piers == null) return;
    // Piers recorded while bridges were on cannot be built once the setting is off.
    if (step.Piers.Count > 0 && !Plugin.Bridges.Value) throw new InvalidOperationException(L.Key("raa_bridge_changed"));
    foreach (var p in step.Piers) {
      if (!BridgeRules.Valid(p)) throw new InvalidOperationException(L.Key("raa_bridge_prefab"));
      foreach (var x in new[] { -p.Radius, 0, p.Radius }) foreach (var z in new[] { -p.Radius, 0, p.Radius }) {
        var terrain = ground.Height(p.Foot + new V(x, 0, z));
        if (terrain < p.Foot.y - 0.05 || terrain > p.Top.y - 0.1) throw new InvalidOperationException(L.Key("raa_bridge_changed"));
      }
    }
  }
  /// <summary>
  /// Creates the missing pillar blocks for a step. Blocks already in the world for this job and
  /// index are kept, so calling this again only fills gaps.
  /// </summary>
  internal static void Create(Segment step, Job job, long creator) {
    if (step.Piers == null || step.Piers.Count == 0) return;
    var prefab = ZNetScene.instance.GetPrefab(Prefab);
    if (!prefab) throw new InvalidOperationException(L.Key("raa_bridge_prefab"));
    var view = prefab.GetComponent<ZNetView>();
    var durability = prefab.GetComponent<WearNTear>();
    var existing = RailBridge.All.Where(z => z.GetPrefab() == StringExtensionMethods.GetStableHashCode(Prefab) && z.GetString(Keys.JobTag, "") == job.Id && z.GetInt(Keys.Index, -1) == job.Index).ToArray();
    for (var pierIndex = 0; pierIndex < step.Piers.Count; ++pierIndex) {
      for (var block = 0; block < step.Piers[pierIndex].Blocks; ++block) {
        // Part numbers stay distinct because Valid limits Blocks to 256; for example, pier 2,
        // block 5 becomes 517.
        var part = pierIndex * 256 + block;
        var position = step.Piers[pierIndex].Origin + new V(0, step.Piers[pierIndex].Step * block, 0);
        var current = existing.Where(z => z.GetInt(Part, -1) == part).ToArray();
        // A duplicate part, or an existing block moved more than 0.02 or rotated more than 0.1
        // degrees, throws instead of being replaced.
        if (current.Length > 1 || (current.Length == 1 && ((RailBridge.V3(current[0].GetPosition()) - position).Length > 0.02 || Quaternion.Angle(current[0].GetRotation(), Quaternion.identity) > 0.1)))
          throw new InvalidOperationException(L.Key("raa_bridge_identity"));
        if (current.Length == 1) continue;
        // Builds the object data directly from the prefab's network settings, so the object exists
        // and persists without being instantiated here.
        var zdo = ZDOMan.instance.CreateNewZDO(RailBridge.U(position), StringExtensionMethods.GetStableHashCode(Prefab));
        zdo.Persistent = true;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(Prefab));
        zdo.SetRotation(Quaternion.identity);
        zdo.Set(ZDOVars.s_creator, creator);
        zdo.Set(Keys.JobTag, job.Id);
        zdo.Set(Keys.Index, job.Index, false);
        zdo.Set(Part, part, false);
        zdo.Set(ZDOVars.s_health, durability.m_health);
        zdo.Set(ZDOVars.s_support, 1000f);
      }
    }
  }
}

/// <summary>
/// Reads and edits terrain per zone for one grading session. Zones are loaded lazily and cached, so
/// all calls on one instance share the same snapshot and edits.
/// </summary>
internal sealed class Ground {
  /// <summary>
  /// Per-zone working state. Before is the raw stored terrain data at first read, Data is its
  /// decoded form that Grade edits, and Current holds the vertex heights at first read. Protection
  /// is a per-vertex cache where 0 means unknown, 1 editable and 2 protected.
  /// </summary>
  internal sealed class Region {
    internal Vector3 Center;
    internal Heightmap Loaded;
    internal ZDO Zdo;
    internal byte[] Before;
    internal TerrainData Data;
    internal HeightmapBuilder.HMBuildData Base;
    internal double[] Current;
    internal byte[] Protection;
    internal bool Changed;
  }
  /// <summary>
  /// Terrain compiler objects grouped by zone; Get rejects a zone that has more than one.
  /// </summary>
  private readonly Dictionary<Vector2s, List<ZDO>> compilers;
  private readonly Dictionary<Vector2s, Region> regions = new Dictionary<Vector2s, Region>();
  /// <summary>
  /// Positions and radii of the objects that carry a terrain modifier.
  /// </summary>
  private readonly List<Tuple<Vector3, float>> legacy = new List<Tuple<Vector3, float>>();
  private readonly List<StructureBox> stations = new List<StructureBox>();
  private readonly TrackCorridor existingRails;
  internal readonly Heightmap Template;
  /// <summary>
  /// Pitch is Width + 1, the number of vertices along one side of a zone.
  /// </summary>
  internal readonly int Width, Pitch;
  internal readonly float Scale;
  internal Ground() {
    existingRails = new TrackCorridor(RailBridge.Tracks.SelectMany(z => {
      var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
      return prefab ? RailBridge.WorldLines(prefab, z) : Enumerable.Empty<V[]>();
    }), Plugin.BedHalfWidth.Value + 0.5);
    Template = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>();
    Width = Template.m_width; Scale = Template.m_scale; Pitch = Width + 1;
    // The heightmap grid must span exactly one zone, because vertex indices are computed from zone
    // centres.
    if (Math.Abs(Width * Scale - ZoneSystem.instance.m_zoneSize) > 0.01f) throw new InvalidOperationException(L.Key("raa_earthworks_001"));
    var compiler = Template.m_terrainCompilerPrefab.name.GetStableHashCode();
    compilers = RailBridge.All.Where(z => z.GetPrefab() == compiler).GroupBy(z => ZoneSystem.GetZone(z.GetPosition())).ToDictionary(g => g.Key, g => g.ToList());
    foreach (var z in RailBridge.All) {
      var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
      var modifier = prefab ? prefab.GetComponent<TerrainModifier>() : null;
      if (modifier) legacy.Add(Tuple.Create(z.GetPosition(), modifier.GetRadius()));
      if (prefab && RailBridge.IsStation(prefab)) stations.AddRange(RailBridge.StationBoxes(prefab, z));
    }
  }
  /// <summary>
  /// Returns the cached region for a zone or builds it. Building reads the zone's stored terrain
  /// data, refreshes any loaded heightmap so it reflects that data, and records absolute vertex
  /// heights.
  /// </summary>
  internal Region Get(Vector2s zone) {
    Region region; if (regions.TryGetValue(zone, out region)) return region;
    region = new Region { Center = ZoneSystem.GetZonePos(zone) };
    List<ZDO> found;
    if (compilers.TryGetValue(zone, out found)) { if (found.Count != 1) throw new InvalidOperationException(L.Key("raa_earthworks_002")); region.Zdo = found[0]; }
    region.Before = region.Zdo?.GetByteArray(ZDOVars.s_TCData, null);
    region.Data = TerrainData.Read(region.Before == null ? null : Utils.Decompress(region.Before), Pitch * Pitch);
    region.Loaded = Heightmap.FindHeightmap(region.Center);
    // A heightmap found at another position does not belong to this zone and is ignored.
    if (region.Loaded && Vector3.Distance(region.Loaded.transform.position, region.Center) > 0.01f) region.Loaded = null;
    // Without a loaded heightmap, heights come from the generated base terrain plus stored
    // offsets. That would miss any terrain modifier object reaching into the zone, so such a zone
    // is refused.
    if (!region.Loaded && legacy.Any(m => Math.Abs(m.Item1.x - region.Center.x) <= Width * Scale * 0.5 + m.Item2 && Math.Abs(m.Item1.z - region.Center.z) <= Width * Scale * 0.5 + m.Item2))
      throw new InvalidOperationException(L.Key("raa_earthworks_003"));
    var compilerRuntime = region.Loaded ? TerrainComp.FindTerrainCompiler(region.Center) : null;
    if (compilerRuntime) Earthworks.ReloadCompiler.Invoke(compilerRuntime, null);
    if (region.Loaded) region.Loaded.Regenerate();
    region.Base = HeightmapBuilder.instance.RequestTerrainSync(region.Center, Width, Scale, false, WorldGenerator.instance);
    region.Current = new double[Pitch * Pitch]; region.Protection = new byte[Pitch * Pitch];
    for (var z = 0; z < Pitch; ++z) for (var x = 0; x < Pitch; ++x) {
      var index = z * Pitch + x;
      // For unloaded zones, the height is the base height plus the level and smooth offsets,
      // clamped to ±8.
      region.Current[index] = region.Center.y + (region.Loaded ? region.Loaded.GetHeight(x, z) : region.Base.m_baseHeights[index] + Math.Max(-8, Math.Min(8, region.Data.Level[index] + region.Data.Smooth[index])));
    }
    regions[zone] = region;
    return region;
  }
  /// <summary>
  /// Interpolates bilinearly between the four vertices around point. For example, with Width 64 and
  /// Scale 1, a point 10.5 east of the zone centre gives x = 42.5, so x0 = 42 and tx = 0.5 weight
  /// the two columns equally.
  /// </summary>
  internal double Height(V point) {
    var region = Get(ZoneSystem.GetZone(RailBridge.U(point)));
    var x = (point.x - region.Center.x) / Scale + Width * 0.5;
    var z = (point.z - region.Center.z) / Scale + Width * 0.5;
    // Clamping x0 to Width - 1 keeps x0 + 1 inside the Pitch-wide row.
    var x0 = Math.Max(0, Math.Min(Width - 1, (int)Math.Floor(x)));
    var z0 = Math.Max(0, Math.Min(Width - 1, (int)Math.Floor(z)));
    var tx = Math.Max(0, Math.Min(1, x - x0));
    var tz = Math.Max(0, Math.Min(1, z - z0));
    return (Vertex(region, x0, z0) * (1 - tx) + Vertex(region, x0 + 1, z0) * tx) * (1 - tz) +
           (Vertex(region, x0, z0 + 1) * (1 - tx) + Vertex(region, x0 + 1, z0 + 1) * tx) * tz;
  }
  /// <summary>
  /// Current is never updated when Grade edits Data, so Vertex and Height keep reporting the
  /// heights read when the region was loaded.
  /// </summary>
  internal double Vertex(Region r, int x, int z) => r.Current[z * Pitch + x];
  /// <summary>
  /// Returns the mean squared height change needed to bed the path on its own heights, or infinity
  /// when it cannot be graded. Nothing is written.
  /// </summary>
  internal double Cost(V[] path) {
    List<Region> changes;
    double cost;
    return Evaluate(path, path, false, false, out changes, out cost) == null ? cost : double.PositiveInfinity;
  }
  /// <summary>
  /// Throws with the reason text when the path cannot be graded to the given profile.
  /// </summary>
  internal void Validate(V[] path, V[] profile) {
    List<Region> changes;
    double cost;
    var problem = Evaluate(path, profile, false, false, out changes, out cost);
    if (problem != null) throw new InvalidOperationException(problem);
  }
  /// <summary>
  /// Edits the cached regions' terrain data in place and returns the changed ones. All touched
  /// zones must be generated, and the edits reach the world only through Apply.
  /// </summary>
  internal List<Region> Grade(V[] path, V[] profile) {
    List<Region> changes;
    double cost;
    var problem = Evaluate(path, profile, true, true, out changes, out cost);
    if (problem != null) throw new InvalidOperationException(problem);
    return changes;
  }
  /// <summary>
  /// Visits every vertex within bed plus shoulder width of the path and returns the first problem
  /// text, or null. The cost is the mean squared change over the counted vertices, and 0 when none
  /// were counted.
  /// </summary>
  private string Evaluate(V[] path, V[] profile, bool write, bool requireKnown, out List<Region> result, out double cost) {
    result = new List<Region>(); cost = 0; var count = 0;
    var bed = Plugin.BedHalfWidth.Value; var half = bed + Plugin.ShoulderWidth.Value;
    // The horizontal bounding box of the path, widened by half, selects the zones and vertex
    // ranges to visit.
    var lower = path.Aggregate((a, b) => new V(Math.Min(a.x, b.x), 0, Math.Min(a.z, b.z))) - new V(half, 0, half);
    var upper = path.Aggregate((a, b) => new V(Math.Max(a.x, b.x), 0, Math.Max(a.z, b.z))) + new V(half, 0, half);
    var zLower = ZoneSystem.GetZone(RailBridge.U(lower));
    var zUpper = ZoneSystem.GetZone(RailBridge.U(upper));
    for (var zoneY = zLower.y; zoneY <= zUpper.y; ++zoneY) for (var zoneX = zLower.x; zoneX <= zUpper.x; ++zoneX) {
      var zone = new Vector2s(zoneX, zoneY);
      if (requireKnown && !RailBridge.Generated(ZoneSystem.GetZonePos(zone))) return L.Key("raa_earthworks_004");
      var region = Get(zone);
      // Writing is refused for a zone whose compiler object is owned by another peer.
      if (write && region.Zdo != null && region.Zdo.GetOwner() != 0 && !region.Zdo.IsOwner()) return L.Key("raa_earthworks_005");
      // The vertex range inside this zone is clamped to 0..Width, so edge vertices shared with a
      // neighbouring zone are visited in both zones.
      var left = Math.Max(0, (int)Math.Ceiling((lower.x - region.Center.x) / Scale + Width * 0.5));
      var right = Math.Min(Width, (int)Math.Floor((upper.x - region.Center.x) / Scale + Width * 0.5));
      var low = Math.Max(0, (int)Math.Ceiling((lower.z - region.Center.z) / Scale + Width * 0.5));
      var high = Math.Min(Width, (int)Math.Floor((upper.z - region.Center.z) / Scale + Width * 0.5));
      for (var z = low; z <= high; ++z) for (var x = left; x <= right; ++x) {
        var point = new V(region.Center.x + (x - Width * 0.5) * Scale, 0, region.Center.z + (z - Width * 0.5) * Scale);
        double distance, height;
        if (!Grading.Project(point, path, out distance, out height, false) || distance > half) continue;
        var index = z * Pitch + x;
        // Protection is worked out once per vertex and cached. Vertices near existing track or
        // stations are never edited.
        if (region.Protection[index] == 0)
          region.Protection[index] = (byte)((existingRails.ProtectsGround(point) || stations.Any(box => box.ProtectsGround(point))) ? 2 : 1);
        if (region.Protection[index] == 2) continue;
        var old = Vertex(region, x, z);
        double ignored;
        Grading.Project(point, profile, out ignored, out height, true);
        // The target ground is the profile height less the bed offset.
        var target = height - RailBridge.BedOffset;
        // With bridges on, the track is checked where it passes nearest to this vertex.
        if (Plugin.Bridges.Value) {
          var nearest = BridgeRules.Nearest(point, path);
          var nativeGround = Height(nearest);
          var water = ZoneSystem.instance.m_waterLevel;
          // Deep water under track that is less than 0.8 above water level is an error rather than
          // something to fill.
          if (nativeGround < water - 0.5 && nearest.y < water + 0.8) return L.Key("raa_bridge_water");
          if (BridgeRules.Elevated(nearest.y - RailBridge.BedOffset, nativeGround, water, Plugin.BridgeThreshold.Value)) {
            if (nearest.y - RailBridge.BedOffset - nativeGround > Plugin.MaxPierHeight.Value) return L.Key("raa_bridge_depth");
            // Under a bridge, ground at or below the target is left as it is, and only higher
            // ground is cut down.
            if (old <= target) continue;
          }
        }
        // Vertices more than 0.5 below water level are never regraded.
        if (old < ZoneSystem.instance.m_waterLevel - 0.5) continue;
        double desired, offset;
        var status = Grading.Evaluate(old, target, distance, bed, Plugin.ShoulderWidth.Value, region.Data.Level[index], region.Data.Smooth[index], Plugin.MaxEarthwork.Value, out desired, out offset);
        if (status == Grading.Limit.Outside) continue;
        // TooMuch and NativeLimit end the evaluation with a message that gives the rounded
        // position.
        if (status == Grading.Limit.TooMuch) return L.Key("raa_earthworks_006") + Math.Round(point.x) + ", " + Math.Round(point.z) + L.Key("raa_earthworks_007") + Math.Round(Math.Abs(desired - old), 1) + L.Key("raa_earthworks_008") + Plugin.MaxEarthwork.Value + L.Key("raa_earthworks_009");
        if (status == Grading.Limit.NativeLimit) return L.Key("raa_earthworks_010") + Math.Round(point.x) + ", " + Math.Round(point.z) + L.Key("raa_earthworks_011");
        cost += (desired - old) * (desired - old); ++count;
        if (!write) continue;
        // Stored offsets are kept within ±8, the same range Get clamps to when reading.
        offset = Math.Max(-8, Math.Min(8, offset));
        // Changes of 0.005 or less are not written. A written change replaces the level and clears
        // the smooth offset.
        if (Math.Abs(desired - old) > 0.005) { region.Data.Level[index] = (float)offset; region.Data.Smooth[index] = 0; region.Data.Modified[index] = true; region.Changed = true; }
        // Vertices within the bed are painted a fixed colour, and the region is marked changed
        // only when that paint is not already present.
        if (distance <= bed && (!region.Data.Painted[index] || region.Data.Colors[index][0] != 1 || region.Data.Colors[index][1] != 0 || region.Data.Colors[index][2] != 0 || region.Data.Colors[index][3] != 1)) { region.Data.Painted[index] = true; region.Data.Colors[index] = new[] { 1f, 0, 0, 1f }; region.Changed = true; }
      }
      // Each zone is visited once per call, so a changed region appears once. A region left
      // Changed by an earlier call is listed again.
      if (region.Changed) result.Add(region);
    }
    cost /= Math.Max(1, count);
    return null;
  }
  /// <summary>
  /// Writes the edited regions to the world. Every region's stored data is first compared with its
  /// Before snapshot, so nothing is written if any zone changed since it was read.
  /// </summary>
  internal void Apply(List<Region> changes, V center) {
    // Before is not refreshed afterwards, so applying the same regions a second time fails this
    // check.
    foreach (var region in changes) if (region.Zdo != null && !Same(region.Before, region.Zdo.GetByteArray(ZDOVars.s_TCData, null))) throw new InvalidOperationException(L.Key("raa_earthworks_012"));
    foreach (var region in changes) {
      var compilerRuntime = region.Loaded ? TerrainComp.FindTerrainCompiler(region.Center) : null;
      // A zone without a compiler object gets one. It is created through the loaded heightmap when
      // there is one, and otherwise as a bare persistent object at the zone centre.
      if (region.Zdo == null) {
        if (region.Loaded) { compilerRuntime = region.Loaded.GetAndCreateTerrainCompiler(); region.Zdo = compilerRuntime.GetComponent<ZNetView>().GetZDO(); }
        else {
          var prefab = Template.m_terrainCompilerPrefab;
          var view = prefab.GetComponent<ZNetView>();
          region.Zdo = ZDOMan.instance.CreateNewZDO(region.Center, prefab.name.GetStableHashCode());
          region.Zdo.Persistent = true;
          region.Zdo.Type = view.m_type;
          region.Zdo.Distant = view.m_distant;
          region.Zdo.SetPrefab(prefab.name.GetStableHashCode());
          region.Zdo.SetRotation(Quaternion.identity);
        }
      }
      // An unowned object is claimed by this peer. One owned by another peer stops the apply,
      // after any earlier regions in the list were already written.
      if (region.Zdo.GetOwner() == 0) region.Zdo.SetOwner(ZNet.GetUID());
      if (!region.Zdo.IsOwner()) throw new InvalidOperationException(L.Key("raa_earthworks_013"));
      region.Data.Operations++;
      // Records the given centre, a radius of 35 and an incremented operation count alongside the
      // heights.
      region.Data.X = (float)center.x; region.Data.Y = (float)center.y; region.Data.Z = (float)center.z; region.Data.Radius = 35;
      region.Zdo.Set(ZDOVars.s_TCData, Utils.Compress(region.Data.Write()));
      // Reloads the live compiler and heightmap so a loaded zone shows the new terrain, then
      // resets grass over the zone.
      if (compilerRuntime) Earthworks.ReloadCompiler.Invoke(compilerRuntime, null);
      if (region.Loaded) region.Loaded.Regenerate();
      if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(region.Center, Width * Scale * 0.5f);
    }
  }
  /// <summary>
  /// Byte-for-byte equality, where two nulls are equal and null never equals an array.
  /// </summary>
  private static bool Same(byte[] a, byte[] b) => a == null ? b == null : b != null && a.SequenceEqual(b);
}
