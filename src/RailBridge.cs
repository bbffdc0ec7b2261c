/*
 * Links the automation code to a separately loaded rail plugin and to the game's object store
 * through reflection. Bind resolves the plugin's track and station types and several private game
 * members, and it must run before anything else here. Ready reads each allowed track prefab's
 * single polyline into the shared shape table and builds the directed primitive list from it.
 * Reset clears both. Those shapes then drive segment points, sampling, anchoring, duplicate and
 * obstacle checks, and ZDO creation. The inventory helpers move container contents as Base64 text
 * so that costs can be debited and written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RailroadsAutomation;

internal static class RailBridge
{
    /// <summary>
    /// Ready loads these names in this order, adding two primitives per name. BedOffset reads
    /// "bf_track_straight", so that name must stay in the list.
    /// </summary>
    internal static readonly string[] Allowed = new[]
    {
        "bf_track_straight_32", "bf_track_straight_16", "bf_track_straight_8",
        "bf_track_straight_4", "bf_track_straight", "bf_track_straight_1",
        "bf_track_curve_r8_22", "bf_track_curve_r8_45", "bf_track_curve_r8_90",
        "bf_track_curve_r16_22", "bf_track_curve_r16_45",
        "bf_track_slope_gentle", "bf_track_slope_steep",
        "bf_track_slope_bottom_gentle", "bf_track_slope_top_gentle",
        "bf_track_slope_bottom_steep", "bf_track_slope_top_steep"
    };
    static Type railTrack, station;
    static PropertyInfo lines;
    static MethodInfo tracks;
    static MethodInfo containerLoad;
    static MethodInfo isGenerated;
    static FieldInfo objects;
    /// <summary>
    /// Keyed by prefab name and holding points in prefab-local space. Membership in this map marks
    /// a track prefab as known to Anchor, Existing, TrackCosts and Create.
    /// </summary>
    static readonly Dictionary<string, V[]> shapes = new();
    /// <summary>
    /// Holds a forward and a reversed copy of each shape with equal length. A non-zero count is the
    /// flag Ready uses to mean the shapes are already loaded.
    /// </summary>
    internal static readonly List<Primitive> Primitives = new();
    internal static V V3(Vector3 p) { return new(p.x, p.y, p.z); }
    /// <summary>
    /// Narrows doubles to float, so precision is lost on the way back into Unity.
    /// </summary>
    internal static Vector3 U(V p) { return new((float)p.x, (float)p.y, (float)p.z); }

    internal static void Bind()
    {
        // The dictionary indexer throws if the rail plugin is not loaded.
        var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["example.railroads"].Instance;
        var a = plugin.GetType().Assembly;
        // Passing true makes a missing type throw. Property, method and field lookups return null
        // instead, which is why they are checked together below.
        railTrack = a.GetType("Blackforge.RailTrack", true);
        station = a.GetType("Blackforge.Station", true);
        lines = railTrack.GetProperty("Lines");
        // Tracks is a static getter, so it is later invoked with a null target.
        tracks = a.GetType("Blackforge.Scan", true).GetProperty("Tracks").GetGetMethod();
        objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        containerLoad = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
        isGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");
        if (lines == null || tracks == null || objects == null || containerLoad == null || isGenerated == null)
            throw new MissingMemberException(L.Key("raa_railbridge_001"));
    }

    internal static IEnumerable<ZDO> All
    {
        get
        {
            // Reads the private object dictionary directly and yields nothing while no ZDOMan
            // exists.
            return ZDOMan.instance != null ? ((Dictionary<ZDOID, ZDO>)objects.GetValue(ZDOMan.instance)).Values : Enumerable.Empty<ZDO>();
        }
    }

    internal static List<ZDO> Tracks { get { return (List<ZDO>)tracks.Invoke(null, null); } }

    // Shapes are read from the loaded prefabs, so the library always
    // matches the installed rail version instead of a hard-coded copy.
    internal static void Ready()
    {
        // Because the catch below resets on failure, a non-empty list always means a complete
        // load.
        if (Primitives.Count > 0) return;
        try
        {
        foreach (var name in Allowed)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) throw new InvalidOperationException(L.Key("raa_railbridge_002") + name);
            var track = prefab.GetComponent(railTrack);
            var l = (List<Vector3[]>)lines.GetValue(track, null);
            // A segment is modelled as one polyline, so prefabs with several lines or fewer than
            // two points are rejected.
            if (l.Count != 1 || l[0].Length < 2) throw new InvalidOperationException(L.Key("raa_railbridge_003") + name);
            var s = l[0].Select(V3).ToArray();
            shapes[name] = s;
            double length = 0;
            // Sums the polyline's edge lengths. For example, points (0,0,0), (0,0,4) and (3,0,8)
            // give 4 + 5 = 9.
            for (var i = 1; i < s.Length; i++) length += (s[i] - s[i - 1]).Length;
            Primitives.Add(new Primitive { Prefab = name, Points = s, Length = length });
            // The reversed copy lets the same piece be laid in either direction.
            Primitives.Add(new Primitive { Prefab = name, Points = s.Reverse().ToArray(), Length = length });
        }
        }
        catch
        {
            // Clears partial results so that the Count check never treats a half-filled list as
            // ready. The original exception is rethrown.
            Reset();
            throw;
        }
    }

    internal static void Reset()
    {
        Primitives.Clear();
        shapes.Clear();
    }

    internal static List<Cost> Costs(Segment segment)
    {
        var result = TrackCosts(segment);
        var stone = BridgeRules.StoneCost(segment.Piers);
        if (stone > 0) result.Add(new Cost { Prefab = "Stone", Amount = stone });

        // Merges duplicate prefabs. For example, a track needing Stone 2 plus piers needing Stone
        // 6 yields a single Stone 8 entry.
        return result.GroupBy(c => c.Prefab).Select(g => new Cost { Prefab = g.Key, Amount = g.Sum(c => c.Amount) }).ToList();
    }

    internal static List<Cost> TrackCosts(Segment segment)
    {
        // Requires Ready to have loaded this prefab. Resource entries with no item or a zero
        // amount are skipped.
        if (!shapes.ContainsKey(segment.Prefab)) throw new InvalidOperationException(L.Key("raa_railbridge_004"));
        return ZNetScene.instance.GetPrefab(segment.Prefab).GetComponent<Piece>().m_resources
            .Where(r => r.m_resItem && r.m_amount > 0)
            .Select(r => new Cost { Prefab = r.m_resItem.gameObject.name, Amount = r.m_amount }).ToList();
    }

    internal static string TextInventory(ZDO site)
    {
        var data = site.GetByteArray(ZDOVars.s_items);
        // A site without item data gives empty text, which Inventory reads back as an empty
        // inventory.
        return data == null ? "" : System.Convert.ToBase64String(data);
    }

    internal static Inventory Inventory(string text)
    {
        // The inventory is an 8 by 8 grid. Empty text returns it unfilled without parsing.
        var inventory = new Inventory("Railroads Automation", null, 8, 8);
        if (text.Length == 0) return inventory;
        var pkg = new ZPackage(System.Convert.FromBase64String(text));
        var version = pkg.ReadInt();
        // Only format version 110 is accepted, and the same value is passed to the item loader.
        if (version != 110) throw new InvalidOperationException(L.Key("raa_railbridge_005"));
        var count = (int)pkg.ReadUShort();
        for (var i = 0; i < count; i++)
        {
            var entry = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            var prefab = ObjectDB.instance.GetItemPrefab(entry.Item1);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                throw new InvalidOperationException(L.Key("raa_railbridge_006") + entry.Item1 + L.Key("raa_railbridge_007"));
            var item = entry.Item2;
            // Each loaded item is re-linked to its drop prefab and that prefab's shared data
            // before it joins the inventory.
            item.m_dropPrefab = prefab;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (item.m_stack <= 0) throw new InvalidOperationException(L.Key("raa_railbridge_008"));
            // The item is added straight to the item list, bypassing the inventory's own
            // placement.
            inventory.GetAllItems().Add(item);
        }
        // Re-serialising must reproduce the input exactly. Data this reader does not fully carry
        // therefore causes a rejection rather than a lossy write-back.
        if (Serialize(inventory) != text) throw new InvalidOperationException(L.Key("raa_railbridge_009"));
        return inventory;
    }

    internal static string Serialize(Inventory inventory)
    {
        var pkg = new ZPackage();
        inventory.Save(pkg);
        return System.Convert.ToBase64String(pkg.GetArray());
    }

    /// <summary>
    /// Returns new text and never changes the input. Any shortfall or failed removal throws before
    /// a result exists.
    /// </summary>
    internal static string Debit(string text, List<Cost> costs)
    {
        var inventory = Inventory(text);
        foreach (var cost in costs)
        {
            // Each amount must lie between 0 and 100000 inclusive.
            if (cost.Amount < 0 || cost.Amount > 100000) throw new InvalidOperationException(L.Key("raa_railbridge_010"));
            var stacks = inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == cost.Prefab).ToArray();
            if (stacks.Sum(i => i.m_stack) < cost.Amount) throw new InvalidOperationException(L.Key("raa_railbridge_011") + Display(cost.Prefab) + " ×" + cost.Amount);
            var left = cost.Amount;
            foreach (var stack in stacks)
            {
                // Takes from stacks in list order. For example, a cost of Wood 30 against stacks
                // of 20 and 15 takes 20 and then 10.
                var take = Math.Min(stack.m_stack, left);
                if (take <= 0) continue;
                if (!inventory.RemoveItem(stack, take)) throw new InvalidOperationException(L.Key("raa_railbridge_012"));
                left -= take;
            }
        }
        return Serialize(inventory);
    }

    internal static void StoreInventory(ZDO site, string text)
    {
        // Empty text is stored as a zero-length array.
        site.Set(ZDOVars.s_items, text.Length == 0 ? new byte[0] : System.Convert.FromBase64String(text));
        var instance = ZNetScene.instance.FindInstance(site.m_uid);
        var container = instance ? instance.GetComponent<Container>() : null;
        // The live container is reloaded from the new data only when it is spawned here and not
        // open.
        if (container && !container.IsInUse()) containerLoad.Invoke(container, null);
    }

    internal static bool Busy(ZDO site)
    {
        // Either the ZDO's in-use flag or a locally open container counts as busy.
        if (site.GetInt(ZDOVars.s_inUse) != 0) return true;
        var instance = ZNetScene.instance.FindInstance(site.m_uid);
        var container = instance ? instance.GetComponent<Container>() : null;
        return container && container.IsInUse();
    }

    internal static string Display(string prefab)
    {
        var prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
        // Falls back to the raw prefab name when no item prefab exists.
        return prefabObject ? Localization.instance.Localize(prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : prefab;
    }

    internal static IEnumerable<V> Points(Segment segment)
    {
        // Rotates the local shape by the yaw and translates it by the origin, then passes the
        // points and the segment start to Grading.Forward.
        return Grading.Forward(shapes[segment.Prefab].Select(p => segment.Origin + p.Rotate(segment.Yaw)).ToArray(), segment.Start);
    }

    /// <summary>
    /// The first point's height on the plain straight track. It needs Ready to have run.
    /// </summary>
    internal static double BedOffset { get { return shapes["bf_track_straight"][0].y; } }

    internal static bool Generated(Vector3 p)
    {
        return (bool)isGenerated.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(p) });
    }

    internal static V[] Sample(Segment segment, double spacing)
    {
        var points = Points(segment).ToArray();
        var result = new List<V>();
        for (int i = 0; i + 1 < points.Length; i++)
        {
            // Splits each edge into equal steps no longer than the spacing. For example, a 2.3
            // edge at spacing 1 gives 3 steps at fractions 0, 1/3 and 2/3. A zero-length edge
            // still yields one point.
            var steps = Math.Max(1, (int)Math.Ceiling((points[i + 1] - points[i]).Length / spacing));
            for (int s = 0; s < steps; s++) result.Add(points[i] + (points[i + 1] - points[i]) * (s / (double)steps));
        }
        // Interior points exclude each edge's end, so the final point is appended once here.
        result.Add(points[points.Length - 1]);
        return result.ToArray();
    }

    internal static bool IsTrack(GameObject prefab) { return prefab.GetComponent(railTrack) != null; }
    internal static bool IsStation(GameObject prefab) { return prefab.GetComponent(station) != null; }

    internal static IEnumerable<StructureBox> StationBoxes(GameObject prefab, ZDO zdo)
    {
        if (!IsStation(prefab)) yield break;
        // When the bare flag is set, colliders under the "legs" child are ignored.
        var bare = zdo.GetBool("bf_bare".GetStableHashCode());
        var legs = prefab.transform.Find("legs");
        var scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
        // The scale prefers the per-axis vector and otherwise falls back to the uniform scalar,
        // which defaults to 1.
        var root = Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one * scalar));
        foreach (var c in prefab.GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger || !c.enabled || bare && legs && c.transform.IsChildOf(legs)) continue;
            var box = c as BoxCollider;
            // Only box colliders can be turned into structure boxes. Any other solid collider
            // aborts the whole enumeration.
            if (!box) throw new InvalidOperationException(L.Key("raa_railbridge_013"));
            // Converts the collider's pose to prefab-root-relative terms, then places it in the
            // world by the ZDO's position, rotation and scale.
            var m = root * prefab.transform.worldToLocalMatrix * box.transform.localToWorldMatrix;
            yield return StructureBox.Create(V3(m.MultiplyPoint3x4(box.center)), V3(box.size * 0.5f), V3(m.MultiplyVector(Vector3.right)), V3(m.MultiplyVector(Vector3.up)), V3(m.MultiplyVector(Vector3.forward)));
        }
    }

    internal static IEnumerable<V[]> WorldLines(GameObject prefab, ZDO zdo)
    {
        var track = prefab.GetComponent(railTrack);
        if (track == null) yield break;
        var scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
        var matrix = Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one * scalar));
        foreach (var part in (List<Vector3[]>)lines.GetValue(track, null)) yield return part.Select(p => V3(matrix.MultiplyPoint3x4(p))).ToArray();
    }

    internal static Goal Anchor(ZDO marker, bool start)
    {
        // Raises the marker by the bed offset so the goal sits at rail height.
        var position = V3(marker.GetPosition()) + new V(0, BedOffset, 0);
        var direction = V3(marker.GetRotation() * Vector3.forward);
        // Way markers become a direct goal with a 1.25 tolerance, without consulting existing
        // track.
        if (marker.GetPrefab() == Registry.WayHash)
            return new Goal { Position = position, Direction = direction, Tolerance = 1.25 };

        var existing = new List<V[]>();
        var known = new List<bool>();
        foreach (var zdo in Tracks)
        {
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            // existing and known stay parallel, one flag per line, telling RailAnchors.Select
            // whether that line's prefab has a loaded shape.
            foreach (var lineString in WorldLines(prefab, zdo)) { existing.Add(lineString); known.Add(shapes.ContainsKey(prefab.name)); }
        }
        var goal = RailAnchors.Select(position, direction, existing.ToArray(), known.ToArray(), start);
        Plugin.Log?.LogInfo("Anchor " + (start ? "A" : "B") + ": marker=" + U(position).ToString("F3") + ", endpoint=" + U(goal.Position).ToString("F3") + ", existing continuation=" + Math.Round(goal.ExistingLength, 2) + " m.");
        return goal;
    }

    internal static ZDO Existing(Segment step, string job, int index)
    {
        foreach (ZDO zdo in Tracks)
        {
            // A non-empty job tag with a matching index is checked first on each ZDO. This lets a
            // piece be found again even if its geometry differs.
            if (!String.IsNullOrEmpty(job) && zdo.GetString(Keys.JobTag) == job && zdo.GetInt(Keys.Index, -1) == index) return zdo;
            var p = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (p && shapes.ContainsKey(p.name))
            {
                var points = shapes[p.name]; var r = zdo.GetRotation();
                var s = V3(zdo.GetPosition() + r * U(points[0])); var e = V3(zdo.GetPosition() + r * U(points[points.Length - 1]));
                // Otherwise the piece must be the same prefab with both endpoints within 0.08 of
                // the step's ends, in either orientation. The first match in Tracks order wins.
                if (p.name == step.Prefab && ((s - step.Start).Length < 0.08 && (e - step.End).Length < 0.08 || (e - step.Start).Length < 0.08 && (s - step.End).Length < 0.08)) return zdo;
            }
        }
        return null;
    }

    // Either object footprint may touch an endpoint, but neither may cross in the middle.
    internal static string Obstacle(Segment step, HashSet<ZDOID> ownTracks)
    {
        var sampled = Points(step).ToList(); var centres = new List<V>();
        for (int i = 0; i + 1 < sampled.Count; i++)
        {
            // Samples every 0.5 m or closer. Because s runs up to steps, both ends of each edge
            // are included, so shared corners appear twice.
            int steps = Math.Max(1, (int)Math.Ceiling((sampled[i + 1] - sampled[i]).Length / 0.5));
            for (int s = 0; s <= steps; s++)
            {
                var p = sampled[i] + (sampled[i + 1] - sampled[i]) * (s / (double)steps); centres.Add(p); var w = U(p);
                // Rejects points in zones that are not yet generated, because their terrain cannot
                // be checked.
                if (!(bool)isGenerated.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(w) })) return L.Key("raa_railbridge_014") + (int)p.x + ", " + (int)p.z + L.Key("raa_railbridge_015");
                Color biome; float h = WorldGenerator.instance.GetHeight(w.x, w.z, out biome);
                var heightmap = Heightmap.FindHeightmap(w); float y;
                // A loaded heightmap overrides the generator's height when it can answer.
                if (heightmap && heightmap.GetWorldHeight(w, out y)) h = y;
                // Each sample must clear the ground by at least 0.1.
                if (p.y < h + .1) return L.Key("raa_railbridge_016") + (int)p.x + ", " + (int)p.z + L.Key("raa_railbridge_017");
            }
        }
        // Only objects positioned within half the step length plus 12 of its midpoint are
        // examined.
        var middle = (step.Start + step.End) * .5; var radius = step.Length * .5 + 12;
        foreach (var zdo in All)
        {
            if ((V3(zdo.GetPosition()) - middle).Length > radius || ownTracks.Contains(zdo.m_uid) || Registry.IsOurs(zdo.GetPrefab())) continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            var rail = prefab.GetComponent(railTrack);
            // A rail with any line endpoint within 0.3 of the step's start or end is skipped
            // entirely as a connecting piece.
            if (rail != null && ((List<Vector3[]>)lines.GetValue(rail, null)).SelectMany(a => new[] { a[0], a[a.Length - 1] })
                .Any(p => (V3(zdo.GetPosition() + zdo.GetRotation() * p) - step.Start).Length < .3 || (V3(zdo.GetPosition() + zdo.GetRotation() * p) - step.End).Length < .3)) continue;
            // Only building pieces, trees and mine rocks count as obstacles.
            if (prefab.GetComponent<Piece>() == null && prefab.GetComponent<TreeBase>() == null && prefab.GetComponent<MineRock>() == null && prefab.GetComponent<MineRock5>() == null) continue;
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger || !collider.enabled) continue;
                Bounds bounds;
                var box = collider as BoxCollider;
                var capsule = collider as CapsuleCollider;
                var sphere = collider as SphereCollider;
                var mesh = collider as MeshCollider;
                // Bounds are built in collider-local space. A capsule spans its diameter on two
                // axes and its height, at least that diameter, along its own axis.
                if (box) bounds = new Bounds(box.center, box.size);
                else if (capsule)
                {
                    var size = Vector3.one * (capsule.radius * 2);
                    size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2);
                    bounds = new Bounds(capsule.center, size);
                }
                else if (sphere) bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2);
                else if (mesh != null && mesh.sharedMesh) bounds = mesh.sharedMesh.bounds;
                else continue;
                var scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
                var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one * scalar);
                var root = Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), scale);
                var local = prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
                var inverse = (root * local).inverse;
                var lossy = (root * local).lossyScale;
                // Pads by 0.3 horizontally and 0.45 vertically in world units, divided by the
                // scale to get local units. For example, a scale of 2 on x gives 0.15 local, which
                // is 0.3 in the world. The 0.01 floor prevents division by zero.
                var extraExtents = bounds.extents + new Vector3(0.3f / Math.Max(0.01f, Math.Abs(lossy.x)), 0.45f / Math.Max(0.01f, Math.Abs(lossy.y)), 0.3f / Math.Max(0.01f, Math.Abs(lossy.z)));
                foreach (var p in centres)
                {
                    // Moves the sample into the collider's unpadded local frame, centred on its
                    // bounds.
                    var localPoint = inverse.MultiplyPoint3x4(U(p)) - bounds.center;
                    if (Math.Abs(localPoint.x) < extraExtents.x && Math.Abs(localPoint.y) < extraExtents.y && Math.Abs(localPoint.z) < extraExtents.z)
                        return L.Key("raa_railbridge_018") + prefab.name + L.Key("raa_railbridge_019");
                }
            }
        }
        return null;
    }

    internal static ZDO Create(Segment step, Job job, long creator, List<Cost> costs)
    {
        var prefab = ZNetScene.instance.GetPrefab(step.Prefab);
        if (!prefab || !shapes.ContainsKey(step.Prefab)) throw new InvalidOperationException(L.Key("raa_railbridge_020"));
        var source = prefab.GetComponent<ZNetView>();
        // Registers a persistent ZDO at the step origin, copying the prefab's network type and
        // distant flag.
        var zdo = ZDOMan.instance.CreateNewZDO(U(step.Origin), step.Prefab.GetStableHashCode());
        zdo.Persistent = true; zdo.Type = source.m_type; zdo.Distant = source.m_distant;
        // Only yaw is applied, so pitch and roll come solely from the shape's points.
        zdo.SetPrefab(step.Prefab.GetStableHashCode()); zdo.SetRotation(Quaternion.Euler(0, (float)step.Yaw, 0));
        zdo.Set(ZDOVars.s_creator, creator); zdo.Set(Keys.JobTag, job.Id); zdo.Set(Keys.Index, job.Index, false);
        // The piece starts at the prefab's full health with support set to 100.
        zdo.Set(ZDOVars.s_health, prefab.GetComponent<WearNTear>().m_health); zdo.Set(ZDOVars.s_support, 100f);
        zdo.Set("bf_paid".GetStableHashCode(), true);
        zdo.Set("bf_paid_wood".GetStableHashCode(), costs.Where(c => c.Prefab == "Wood").Sum(c => c.Amount), false);
        // Pier stone is subtracted, so only the track's own stone is recorded. For example, Stone
        // 8 with piers costing 6 stores 2.
        zdo.Set("bf_paid_stone".GetStableHashCode(), costs.Where(c => c.Prefab == "Stone").Sum(c => c.Amount) - BridgeRules.StoneCost(step.Piers), false);
        return zdo;
    }
}
