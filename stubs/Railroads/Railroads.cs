// Stand-in for the railroads mod that supplies the track pieces: its plug-in, the track and station
// prefabs it registers once the game's prefabs exist, and its scan for placed track. Plain geometry
// (centre lines and box colliders), no rendering.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Blackforge
{
    [BepInPlugin(Guid, "Railroads", "0.2.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class RailroadsPlugin : BaseUnityPlugin
    {
        public const string Guid = "example.railroads";
        /// <summary>Height of the rail above a track piece's origin, the same for every piece.</summary>
        public const float RailHeight = 0.25f;
        /// <summary>Slope pieces and their transitions run this far horizontally.</summary>
        const int SlopeRun = 8;
        GameObject container;

        void Awake() { Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable; }

        void OnVanillaPrefabsAvailable()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Prefabs live under an inactive parent, so that their components never wake.
            if (!container) { container = new GameObject("Railroads Prefabs"); container.SetActive(false); DontDestroyOnLoad(container); }
            foreach (var n in new[] { 32, 16, 8, 4 }) Track("bf_track_straight_" + n, Straight(n));
            Track("bf_track_straight", Straight(2));
            Track("bf_track_straight_1", Straight(1));
            foreach (var a in new[] { 22, 45, 90 }) Track("bf_track_curve_r8_" + a, Curve(8, a == 22 ? 22.5f : a));
            foreach (var a in new[] { 22, 45 }) Track("bf_track_curve_r16_" + a, Curve(16, a == 22 ? 22.5f : a));
            foreach (var (kind, grade) in new[] { ("gentle", 1 / 8f), ("steep", 1 / 4f) })
            {
                // Constant grade; the bottom bends from level up to it and the top from it back to
                // level, both along a parabola (grade changing evenly with distance).
                Track("bf_track_slope_" + kind, Profile(z => grade * z));
                Track("bf_track_slope_bottom_" + kind, Profile(z => grade * z * z / (2 * SlopeRun)));
                Track("bf_track_slope_top_" + kind, Profile(z => grade * (z - z * z / (2 * SlopeRun))));
            }
            Station();
            Logger.LogInfo("Registered track and station prefabs.");
        }

        /// <summary>Lines start at (0, RailHeight, 0) heading +z, with a point about every metre.</summary>
        static Vector3[] Straight(int length)
        {
            var points = new Vector3[length + 1];
            for (var i = 0; i <= length; i++) points[i] = new Vector3(0, RailHeight, i);
            return points;
        }

        /// <summary>Turns right (towards +x) by the angle on the radius, level.</summary>
        static Vector3[] Curve(float radius, float degrees)
        {
            var angle = degrees * Math.PI / 180;
            var n = Math.Max(1, (int)Math.Round(radius * angle));
            var points = new Vector3[n + 1];
            for (var i = 0; i <= n; i++)
            {
                var t = angle * i / n;
                points[i] = new Vector3((float)(radius * (1 - Math.Cos(t))), RailHeight, (float)(radius * Math.Sin(t)));
            }
            return points;
        }

        /// <summary>Straight ahead over SlopeRun metres, rising by the profile's height at each metre.</summary>
        static Vector3[] Profile(Func<float, float> rise)
        {
            var points = new Vector3[SlopeRun + 1];
            for (var i = 0; i <= SlopeRun; i++) points[i] = new Vector3(0, RailHeight + rise(i), i);
            return points;
        }

        static GameObject Make(string name, Transform parent)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            return o;
        }

        static Piece.Requirement[] Wood(int amount)
        {
            var item = ObjectDB.instance?.GetItemPrefab("Wood");
            return new[] { new Piece.Requirement { m_resItem = item ? item.GetComponent<ItemDrop>() : null, m_amount = amount, m_recover = true } };
        }

        void Track(string name, Vector3[] line)
        {
            var o = Make(name, container.transform);
            var view = o.AddComponent<ZNetView>();
            view.m_type = ZDO.ObjectType.Default;
            double length = 0;
            for (var i = 1; i < line.Length; i++) length += Vector3.Distance(line[i - 1], line[i]);
            var piece = o.AddComponent<Piece>();
            piece.m_name = "Track"; piece.m_description = "A piece of railway track."; piece.m_category = "Railroads";
            piece.m_resources = Wood(Math.Max(1, (int)Math.Round(length)));
            o.AddComponent<WearNTear>().m_health = 400;
            // The bed: the line's bounds, 2.4 m wide and reaching 0.3 m below the rail.
            var bounds = new Bounds(line[0], Vector3.zero);
            foreach (var p in line) bounds.Encapsulate(p);
            var box = o.AddComponent<BoxCollider>();
            box.center = bounds.center - new Vector3(0, 0.15f, 0);
            box.size = bounds.size + new Vector3(2.4f, 0.3f, 0);
            o.AddComponent<RailTrack>().Lines = new List<Vector3[]> { line };
            ZNetScene.instance.AddPrefab(o);
        }

        void Station()
        {
            var o = Make("bf_station", container.transform);
            o.AddComponent<Station>();
            o.AddComponent<ZNetView>().m_type = ZDO.ObjectType.Default;
            var piece = o.AddComponent<Piece>();
            piece.m_name = "Station"; piece.m_description = "A platform beside the track."; piece.m_category = "Railroads";
            piece.m_resources = Wood(20);
            var deck = o.AddComponent<BoxCollider>();
            deck.center = new Vector3(0, 0.9f, 0); deck.size = new Vector3(3, 0.2f, 8);
            var roof = o.AddComponent<BoxCollider>();
            roof.center = new Vector3(0, 3.6f, 0); roof.size = new Vector3(3.4f, 0.2f, 8.4f);
            var legs = Make("legs", o.transform).AddComponent<BoxCollider>();
            legs.center = new Vector3(0, 0.4f, 0); legs.size = new Vector3(2.8f, 0.8f, 7.8f);
            ZNetScene.instance.AddPrefab(o);
        }
    }

    /// <summary>On a track piece: its centre lines at rail height, in the piece's local space.</summary>
    public sealed class RailTrack : MonoBehaviour
    {
        public List<Vector3[]> Lines { get; set; } = new List<Vector3[]>();
    }

    /// <summary>Marks a station piece.</summary>
    public sealed class Station : MonoBehaviour { }

    public static class Scan
    {
        /// <summary>Every object in the world whose prefab is a track piece, looked up anew on each call.</summary>
        public static List<ZDO> Tracks
        {
            get
            {
                var found = new List<ZDO>();
                if (ZDOMan.instance == null || ZNetScene.instance == null) return found;
                foreach (var zdo in ZDOMan.instance.GetObjects())
                {
                    var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (prefab && prefab.GetComponent<RailTrack>()) found.Add(zdo);
                }
                return found;
            }
        }
    }
}
