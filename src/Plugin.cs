/*
 * Registers a BepInEx/Jotunn plugin that binds configuration, localization and Harmony patches,
 * then drives construction from a server-side tick that runs about once a second. Patches make
 * containers that carry a Site component open the construction console instead of storage. While
 * that console is open, they also suppress player input, menu and inventory updates and the
 * camera's cursor capture. Update watches ZDOMan.instance to notice a world change, which resets
 * RailBridge and hides the window; on the server it claims ZDOs whose prefab matches
 * Registry.CampHash and calls Engine.Tick for those it owns. Support keeps job-tagged pieces at
 * full structural support, and RailAnchors chooses route start and end goals against existing rail
 * polylines.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace RailroadsAutomation
{
    /// <summary>
    /// The same GUID string is used as the Harmony id in Awake, so OnDestroy's UnpatchAll removes
    /// exactly these patches; every peer must have the mod with a matching minor version.
    /// </summary>
    [BepInPlugin("local.railroads.automation", "Railroads Automation", "0.3.2")]
    [BepInDependency("example.railroads", "0.2.2")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These static entries are assigned only in Awake and read by patches and other classes,
        /// so they are null until Awake has run.
        /// </summary>
        internal static ConfigEntry<int> SearchNodes, MaxSegments;
        internal static ConfigEntry<float> SecondsPerMeter;
        internal static ConfigEntry<bool> IgnoreSupport;
        internal static ConfigEntry<bool> AutoClear;
        internal static ConfigEntry<bool> AutoGrade;
        internal static ConfigEntry<bool> FollowTerrain;
        internal static ConfigEntry<float> BedHalfWidth;
        internal static ConfigEntry<float> MaxEarthwork;
        internal static ConfigEntry<float> ShoulderWidth;
        internal static ConfigEntry<bool> Bridges;
        internal static ConfigEntry<float> BridgeThreshold;
        internal static ConfigEntry<float> MaxPierHeight;
        /// <summary>
        /// harmony stays null if setup throws before it is created, which is why OnDestroy uses a
        /// null-conditional call.
        /// </summary>
        Harmony harmony;
        /// <summary>
        /// Holds the last seen ZDOMan instance; a different reference, including null after leaving
        /// a world, counts as a world change in Update.
        /// </summary>
        ZDOMan world;
        /// <summary>
        /// next is the unscaled time of the next construction tick; errorAt is the earliest time
        /// another warning may be logged.
        /// </summary>
        float next, errorAt;

        internal static ManualLogSource Log;

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        static class OpenSite
        {
            /// <summary>Blocks vanilla storage on all peers and opens the console only server-side.</summary>
            static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                var site = __instance.GetComponent<Site>();
                // Returning true lets vanilla Container.Interact run, both for ordinary containers
                // and for the alternate interaction on a site.
                if (!site || alt) return true;
                // Reporting the interaction as handled on every remaining path means vanilla
                // storage never opens for a site, even when the console does not open either.
                __result = true;
                if (hold || character != Player.m_localPlayer) return false;
                // Only the server, which also runs the construction tick, opens the console;
                // clients just get a centred message.
                if (!ZNet.instance.IsServer())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, L.Render(L.Key("raa_plugin_001")));
                    return false;
                }

                // Without creator rights or ward access the interaction is swallowed silently.
                if (!__instance.GetComponent<Piece>().IsCreator()
                    || !PrivateArea.CheckAccess(__instance.transform.position)) return false;
                Window.Show(site);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        static class SiteHover
        {
            /// <summary>Uses native hover and window functionality rather than a separate interaction path.</summary>
            static void Postfix(Container __instance, ref string __result)
            {
                // Sites show only the localized console prompt, replacing the container's own
                // hover text.
                if (__instance.GetComponent<Site>())
                    __result = Localization.instance.Localize(L.Render(L.Key("raa_plugin_002")));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        static class InputBlock
        {
            static void Postfix(ref bool __result)
            {
                // Forcing false while the window is open keeps keys typed into the console from
                // moving or controlling the player.
                if (Window.Open) __result = false;
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        static class MenuVisible
        {
            /// <summary>Prevents native Esc handling while the placed-site console is open.</summary>
            static void Postfix(ref bool __result)
            {
                // Reporting the menu as visible makes native code treat the game as being in a
                // menu while the console is open.
                if (Window.Open) __result = true;
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        static class MenuBlock
        {
            /// <summary>
            /// Skipping Menu.Update while the window is open, or while Window.Suppress is set,
            /// keeps Esc from opening the pause menu.
            /// </summary>
            static bool Prefix() => !Window.Open && !Window.Suppress;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        static class InventoryBlock
        {
            /// <summary>
            /// The same gate keeps the inventory from opening or closing over the console.
            /// </summary>
            static bool Prefix() => !Window.Open && !Window.Suppress;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        static class CursorCapture
        {
            /// <summary>Overrides only the cursor and rotation reassertion while the site console is open.</summary>
            static bool Prefix()
            {
                // When the console is closed, vanilla mouse capture runs unchanged.
                if (!Window.Open) return true;
                // The cursor is unlocked and shown every frame, and returning false stops the
                // camera from recapturing it.
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        void Awake()
        {
            Log = Logger;
            // Stored as a delegate so the language is looked up at each call; it falls back to
            // English before Localization exists.
            L.Language = () => Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            var language = new CustomLocalization(Info.Metadata);
            language.AddJsonFile("English", L.Json("English"));
            language.AddJsonFile("Russian", L.Json("Russian"));
            LocalizationManager.Instance.AddLocalization(language);
            // BepInEx keeps each ranged value inside its AcceptableValueRange, so other code can
            // rely on these bounds.
            SearchNodes = Config.Bind("Construction", "Search Nodes", 12000,
                new ConfigDescription("Bounded planner search per waypoint.", new AcceptableValueRange<int>(1000, 30000)));
            MaxSegments = Config.Bind("Construction", "Maximum Segments", 256,
                new ConfigDescription("Split longer railways into several orders.", new AcceptableValueRange<int>(8, 512)));
            SecondsPerMeter = Config.Bind("Construction", "Seconds Per Meter", 0.5f,
                new ConfigDescription("Construction time, while the world is running.", new AcceptableValueRange<float>(.1f, 60)));
            IgnoreSupport = Config.Bind("Construction", "Support Automated Tracks", true,
                "Prevent structural collapse only for tracks created by this add-on. Damage/removal unchanged. Disabling may collapse bridges.");
            AutoClear = Config.Bind("Earthworks", "Auto Clear", true,
                "Clear natural trees, stumps, bushes and intersecting rock parts. No harvesting rewards. Buildings/containers stop construction.");
            AutoGrade = Config.Bind("Earthworks", "Auto Grade", true,
                "Prepare a graded bed below each track section; retain native terrain save data and water bottoms.");
            FollowTerrain = Config.Bind("Earthworks", "Follow Terrain", true,
                "New route calculations follow land elevations using native slope sections. Recalculate old plans to use this.");
            BedHalfWidth = Config.Bind("Earthworks", "Bed Half Width", 2f,
                new ConfigDescription("Track bed half-width in metres, before shoulders.", new AcceptableValueRange<float>(1.5f, 4f)));
            ShoulderWidth = Config.Bind("Earthworks", "Shoulder Width", 3f,
                new ConfigDescription("Smooth transition from the bed to surrounding terrain in metres.", new AcceptableValueRange<float>(1f, 6f)));
            MaxEarthwork = Config.Bind("Earthworks", "Maximum Cut Or Fill", 4f,
                new ConfigDescription("Maximum local cut/fill per vertex. Native cumulative +/-8m limit is also retained.",
                new AcceptableValueRange<float>(.5f, 7)));

            Bridges = Config.Bind("Bridges", "Automatic Bridges", true,
                "Keep a crossing above water/deep depressions and build stone piers. Recalculate plans after changing bridge settings.");
            BridgeThreshold = Config.Bind("Bridges", "Minimum Gap", 2f,
                new ConfigDescription("Use piers instead of filling a depression deeper than this many metres.", new AcceptableValueRange<float>(1f, 7)));
            MaxPierHeight = Config.Bind("Bridges", "Maximum Pier Height", 80f,
                new ConfigDescription("Maximum height from the seabed/ground to the track bed. Stone is charged for every native pillar block.",
                new AcceptableValueRange<float>(4f, 128)));

            // If any binding or patch throws, the error is logged and the behaviour is disabled,
            // so Unity stops calling Update and no construction runs.
            try
            {
                RailBridge.Bind();
                // Registration waits until vanilla prefabs are available; the handler is removed
                // again in OnDestroy.
                PrefabManager.OnVanillaPrefabsAvailable += Registry.Register;
                Support.Bind();
                harmony = new Harmony("local.railroads.automation");
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Railroads Automation 0.3.2: stone bridges and RtDOcean scenery clearance; English and Russian localization ready.");
            }
            catch (Exception e)
            {
                Logger.LogError(L.Render(e.ToString(), "English"));
                enabled = false;
            }
        }

        void Update()
        {
            // Window.Tick runs every frame, before the world and rate checks below.
            Window.Tick();
            // A reference comparison detects both entering a new world and leaving one, clearing
            // bridge state and closing any open console.
            if (!ReferenceEquals(ZDOMan.instance, world))
            {
                world = ZDOMan.instance;
                RailBridge.Reset();
                Window.Hide();
            }

            // Nothing more runs until all native singletons exist, and then only once per second
            // of unscaled time.
            if (!ZNet.instance || !ZNetScene.instance || !ZoneSystem.instance
                || WorldGenerator.instance == null || world == null || Time.unscaledTime < next) return;
            // The next tick is scheduled before the try block, so a tick that throws still waits a
            // full second before retrying.
            next = Time.unscaledTime + 1;

            try
            {
                // RailBridge.Ready runs on clients too; only the server goes on to claim and tick
                // sites.
                RailBridge.Ready();
                if (!ZNet.instance.IsServer()) return;
                var now = ZNet.instance.GetTimeSeconds();
                // ToArray copies the matching ZDOs, so the loop works over the set as it was at
                // the start of this tick.
                var sites = RailBridge.All.Where(z => z.GetPrefab() == Registry.CampHash).ToArray();
                foreach (var zdo in sites)
                {
                    // An unowned site is claimed by this peer unless RailBridge.Busy reports it,
                    // and only sites this peer owns are advanced with the network time.
                    if (zdo.GetOwner() == 0 && !RailBridge.Busy(zdo)) zdo.SetOwner(ZNet.GetUID());
                    if (zdo.IsOwner()) Engine.Tick(zdo, now);
                }
            }
            catch (Exception e)
            {
                // Failures are logged at most once every 15 seconds, while construction is retried
                // on every tick.
                if (Time.unscaledTime >= errorAt)
                {
                    Logger.LogWarning("Construction paused: " + e.GetBaseException().Message);
                    errorAt = Time.unscaledTime + 15;
                }
            }
        }

        void OnDestroy()
        {
            // The window is disposed and the prefab handler removed before the patches are undone.
            Window.Dispose();
            PrefabManager.OnVanillaPrefabsAvailable -= Registry.Register;
            harmony?.UnpatchAll(harmony.Id);
        }
    }

    internal static class Support
    {
        /// <summary>
        /// A by-ref accessor to the private m_support field; it and maximum stay null until Bind
        /// runs in Awake.
        /// </summary>
        static AccessTools.FieldRef<WearNTear, float> value;
        static Func<WearNTear, float> maximum;

        /// <summary>Binds the native support field and maximum-support accessors.</summary>
        internal static void Bind()
        {
            value = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
            maximum = AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));
        }

        static bool Protected(WearNTear wear)
        {
            var view = wear.GetComponent<ZNetView>();
            // A piece is protected only while the config option is on, its view is valid and its
            // ZDO carries a non-empty JobTag string.
            return Plugin.IgnoreSupport.Value && view && view.IsValid()
                && !string.IsNullOrEmpty(view.GetZDO().GetString(Keys.JobTag));
        }

        /// <summary>Native structural-support collapse cannot remove generated stable/bridge pieces.</summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
        static class Set
        {
            static bool Prefix(WearNTear __instance)
            {
                if (!Protected(__instance)) return true;
                // Writes the maximum support to the local field and, on the owner, to the synced
                // ZDO value, then skips native UpdateSupport so the piece cannot lose support.
                float value = maximum(__instance);
                Support.value(__instance) = value;
                var view = __instance.GetComponent<ZNetView>();
                if (view.IsOwner()) view.GetZDO().Set(ZDOVars.s_support, value);
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveSupport))]
        static class Have
        {
            static void Postfix(WearNTear __instance, ref bool __result)
            {
                // Protected pieces always report that they have support.
                if (Protected(__instance)) __result = true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.GetSupport))]
        static class Get
        {
            static void Postfix(WearNTear __instance, ref float __result)
            {
                // Protected pieces always report their maximum support value.
                if (Protected(__instance)) __result = maximum(__instance);
            }
        }
    }

    /// <summary>Exact endpoint/outward selection shared by native and external railway aliases.</summary>
    internal static class RailAnchors
    {
        /// <summary>
        /// One end of a polyline: Line is its index, Side 0 is the first point and 1 the last, and
        /// Outward is the unit direction pointing away from the line.
        /// </summary>
        sealed class End
        {
            internal int Line, Side;
            internal V Point, Outward;
        }

        static End Endpoint(V[][] lines, int index, int side)
        {
            var line = lines[index];
            // Example: for a five-point line and side 1, end is 4 and Outward runs from point 3 to
            // point 4.
            int end = side == 0 ? 0 : line.Length - 1;
            return new End
            {
                Line = index,
                Side = side,
                Point = line[end],
                Outward = (line[end] - line[side == 0 ? 1 : end - 1]).Unit,
            };
        }

        static System.Collections.Generic.List<End> Connections(End current, V[][] lines)
        {
            var items = new System.Collections.Generic.List<End>();
            for (var index = 0; index < lines.Length; index++)
            {
                if (index == current.Line) continue;
                for (var side = 0; side < 2; side++)
                {
                    var option = Endpoint(lines, index, side);
                    // Another line's end counts as connected when it lies within 0.3 and faces
                    // nearly opposite (dot below -0.5), so the two lines meet head-on.
                    if ((option.Point - current.Point).Length <= .3 && V.Dot(option.Outward, current.Outward) < -.5)
                        items.Add(option);
                }
            }

            return items;
        }

        internal static Goal Select(V requested, V heading, V[][] lines, bool[] allowed, bool start)
        {
            // Each line needs at least two points so that Endpoint can compute a direction.
            if (lines.Length != allowed.Length || lines.Any(p => p.Length < 2))
                throw new InvalidOperationException(L.Key("raa_railanchors_001"));

            End best = null;
            // Only ends closer than 3 to the requested point qualify, and the limit shrinks to the
            // best distance found so far.
            double distance = 3;
            for (var line = 0; line < lines.Length; line++)
            {
                if (!allowed[line]) continue;

                for (var side = 0; side < 2; side++)
                {
                    var option = Endpoint(lines, line, side);
                    // For an end goal, ends already joined to another line are skipped, so only
                    // free ends are chosen.
                    double value = (option.Point - requested).Length;
                    // For a start, an end whose outward direction is more than about 78 degrees
                    // off the heading (dot at or below 0.2) is skipped.
                    if (value >= distance || (start && V.Dot(option.Outward, heading) <= .2)
                        || (!start && Connections(option, lines).Count > 0)) continue;
                    best = option;
                    distance = value;
                }
            }

            // With no qualifying end, a point within 1.25 of any line, including lines not
            // allowed, is rejected; otherwise a free goal at the requested point is returned.
            if (best == null)
            {
                foreach (var path in lines)
                    if (Distance(requested, path) < 1.25)
                        throw new InvalidOperationException(L.Key("raa_railanchors_002") + (start ? L.Key("raa_railanchors_003") : L.Key("raa_railanchors_004")) + L.Key("raa_railanchors_005"));
                return new Goal { Position = requested, Direction = heading, Tolerance = 1.25 };
            }

            var passed = new System.Collections.Generic.List<V[]>();
            double existing = 0;
            // A start walks forward through lines joined end to end, summing their lengths into
            // existing and collecting them in passed.
            if (start)
            {
                var seen = new System.Collections.Generic.HashSet<string>();
                while (true)
                {
                    // The seen set catches a chain that loops back on itself.
                    if (!seen.Add(best.Line + ":" + best.Side))
                        throw new InvalidOperationException(L.Key("raa_railanchors_006"));
                    var next = Connections(best, lines);
                    if (next.Count == 0) break;
                    // More than one connection means a branch, so the walk cannot choose a way and
                    // throws.
                    if (next.Count != 1) throw new InvalidOperationException(L.Key("raa_railanchors_007"));
                    var candidate = next[0];
                    // A line is entered at its first point when Side is 0 and is used as stored;
                    // otherwise it is reversed, so every passed path runs forward.
                    var path = candidate.Side == 0
                        ? lines[candidate.Line]
                        : lines[candidate.Line].Reverse().ToArray();

                    for (var index = 1; index < path.Length; index++)
                        existing += (path[index] - path[index - 1]).Length;

                    // The walk is capped at 512 of total length and 256 passed lines.
                    if (existing > 512 || passed.Count >= 256)
                        throw new InvalidOperationException(L.Key("raa_railanchors_008"));
                    passed.Add(path);
                    best = Endpoint(lines, candidate.Line, 1 - candidate.Side);
                }
            }

            // A start continues outward from the end, while an end goal arrives heading into it,
            // so its direction is negated and must be matched.
            return new Goal
            {
                Position = best.Point,
                Direction = start ? best.Outward : -best.Outward,
                MatchDirection = !start,
                Tolerance = .24,
                ExistingLength = existing,
                Passed = passed.ToArray(),
            };
        }

        static double Distance(V point, V[] path)
        {
            double value = double.PositiveInfinity;

            for (var i = 0; i + 1 < path.Length; i++)
            {
                var d = path[i + 1] - path[i];
                // u is the clamped projection onto the segment; a segment of near-zero length uses
                // u = 0. Example: point (1,1) and segment (0,0)-(2,0) give m = 4, u = 0.5 and a
                // distance of 1.
                double m = V.Dot(d, d), u = m < 1e-12 ? 0 : Math.Max(0, Math.Min(1, V.Dot(point - path[i], d) / m));
                value = Math.Min(value, (point - path[i] - d * u).Length);
            }

            // Stays positive infinity for a path with fewer than two points.
            return value;
        }

        /// <summary>A retry may stop at a junction already passed by a previous attempt.</summary>
        internal static bool AlreadyPassed(V point, Goal start) =>
            start.Passed != null && start.Passed.Any(p => Distance(point, p) <= 1.25);
    }
}
