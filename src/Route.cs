/*
 * Plans a track route as a chain of placed track pieces. V is a double-precision vector. A
 * Primitive describes one piece's centre line in local coordinates, and Place rotates it about the
 * vertical axis so its entry matches a given position and heading, producing a world-space
 * Segment. RoutePlanner.Plan visits the goals in order and runs an A*-style search (Leg) from the
 * end of the previous leg to each goal, then joins the legs together. The caller supplies the
 * terrain cost, which is evaluated lazily, only when a node is popped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace RailroadsAutomation
{
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public struct V
    {
        public double x, y, z;
        public V(double a, double b, double c) { x = a; y = b; z = c; }
        public static V operator +(V a, V b) { return new V(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V operator -(V a, V b) { return new V(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static V operator -(V a) { return new V(-a.x, -a.y, -a.z); }
        public static V operator *(V a, double n) { return new V(a.x * n, a.y * n, a.z * n); }
        public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
        /// <summary>
        /// A near-zero vector yields +Z instead of dividing by zero, so a heading is always
        /// defined.
        /// </summary>
        public V Unit { get { double l = Length; return l > 1e-8 ? this * (1 / l) : new V(0, 0, 1); } }
        /// <summary>
        /// Yaw is in degrees, measured from +Z towards +X, while Pitch below is in radians.
        /// Example: (1,0,0) has a yaw of 90.
        /// </summary>
        public double Yaw { get { return Math.Atan2(x, z) * 180 / Math.PI; } }
        public double Pitch { get { return Math.Atan2(y, Math.Sqrt(x * x + z * z)); } }
        /// <summary>
        /// Rotates about the vertical axis so that yaw grows by the given degrees; for example,
        /// (0,0,1) rotated by 90 becomes (1,0,0).
        /// </summary>
        public V Rotate(double degrees)
        {
            double r = degrees * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            return new V(x * c + z * s, y, z * c - x * s);
        }
        public static double Dot(V a, V b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        /// <summary>
        /// A NaN in any component makes the sum NaN; infinities are checked one component at a
        /// time.
        /// </summary>
        public bool Finite { get { return !(double.IsNaN(x + y + z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z)); } }
    }

    [Serializable]
    public sealed class Segment
    {
        public string Prefab;
        public V Origin, Start, End, Direction;
        public double Yaw, Length;
        public List<Pier> Piers;
    }

    public sealed class Primitive
    {
        public string Prefab;
        public V[] Points;
        public double Length;
        public V Start { get { return Points[0]; } }
        public V End { get { return Points[Points.Length - 1]; } }
        public V In { get { return (Points[1] - Start).Unit; } }
        public V Out { get { return (End - Points[Points.Length - 2]).Unit; } }
        /// <summary>
        /// Only yaw is aligned. The rotation maps In's heading onto direction's heading, then the
        /// origin is shifted so the rotated Start lands exactly on start. Pitch is left unchanged,
        /// which is why Leg only uses pieces whose entry pitch already matches. Example: In yaw 0,
        /// direction yaw 90 and Start at the local origin give yaw 90 and origin = start.
        /// </summary>
        public Segment Place(V start, V direction)
        {
            double yaw = direction.Yaw - In.Yaw;
            V origin = start - Start.Rotate(yaw);
            return new Segment { Prefab = Prefab, Origin = origin, Yaw = yaw, Start = start, End = origin + End.Rotate(yaw), Direction = Out.Rotate(yaw), Length = Length };
        }
    }

    public sealed class Goal
    {
        public V Position, Direction;
        public double Tolerance = 0.24;
        public bool MatchDirection;
        public double ExistingLength;
        public V[][] Passed;
    }

    public sealed class SearchStats
    {
        public int Goal, Goals, Popped, Expanded, Evaluated, Rejected;
    }

    public static class RoutePlanner
    {
        /// <summary>
        /// G is the accumulated cost and F the queue priority. Checked records that the terrain
        /// cost has already been added, and Order breaks ties.
        /// </summary>
        private sealed class Node { public V P, D; public double G, F; public Node Previous; public Segment Step; public long Order; public bool Checked; }
        private sealed class Heap
        {
            private readonly List<Node> nodes = new List<Node>();
            /// <summary>
            /// When F is equal, the smaller Order (the earlier push) comes first, so the search
            /// order is deterministic.
            /// </summary>
            private static bool Less(Node a, Node b)
            {
                return a.F < b.F || (a.F == b.F && a.Order < b.Order);
            }
            public int Count { get { return nodes.Count; } }
            /// <summary>
            /// Sifts up using a hole: parents move down until the new item's slot is found, and the
            /// item is then written once.
            /// </summary>
            public void Push(Node item)
            {
                int i = nodes.Count;
                nodes.Add(item);
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (!Less(item, nodes[parent])) break;
                    nodes[i] = nodes[parent];
                    i = parent;
                }
                nodes[i] = item;
            }
            /// <summary>
            /// The caller must ensure Count &gt; 0. The last element fills the root's hole and
            /// sinks below any smaller child.
            /// </summary>
            public Node Pop()
            {
                Node result = nodes[0], last = nodes[nodes.Count - 1];
                nodes.RemoveAt(nodes.Count - 1);
                if (nodes.Count == 0) return result;
                int i = 0;
                while (i * 2 + 1 < nodes.Count)
                {
                    int child = i * 2 + 1;
                    if (child + 1 < nodes.Count && Less(nodes[child + 1], nodes[child])) child++;
                    if (!Less(nodes[child], last)) break;
                    nodes[i] = nodes[child];
                    i = child;
                }
                nodes[i] = last;
                return result;
            }
        }

        /// <summary>
        /// Quantises a state to 0.25 m on each axis, 5° of yaw and 2.5° of pitch, so near-identical
        /// states share one closed-set entry. Example: x = 1.13 becomes round(4.52) = 5.
        /// </summary>
        private static string Key(V p, V d) { return Math.Round(p.x * 4) + "," + Math.Round(p.y * 4) + "," + Math.Round(p.z * 4) + "," + Math.Round(d.Yaw / 5) + "," + Math.Round(d.Pitch * 180 / Math.PI / 2.5); }
        public static List<Segment> Plan(V start, V direction, IList<Goal> goals, IList<Primitive> pieces, int maxNodes, int maxSegments, Func<Segment, double> terrainCost = null, SearchStats stats = null)
        {
            // Requires 1–512 goals, a segment limit of 1–512, 1–30000 pops per leg, finite inputs
            // and a non-zero start direction.
            if (!start.Finite || !direction.Finite || direction.Length < .01 || goals == null || goals.Count == 0 || goals.Count > 512 || pieces == null || pieces.Count == 0 || maxNodes < 1 || maxNodes > 30000 || maxSegments < 1 || maxSegments > 512) throw new InvalidOperationException(L.Key("raa_route_001"));
            List<Segment> result = new List<Segment>();
            V position = start, facing = direction.Unit;
            if (stats != null) { stats.Goal = 0; stats.Goals = goals.Count; stats.Popped = stats.Expanded = stats.Evaluated = stats.Rejected = 0; }
            foreach (Goal goal in goals)
            {
                if (stats != null) stats.Goal++;
                List<Segment> leg = Leg(position, facing, goal, pieces, maxNodes, terrainCost, stats);
                result.AddRange(leg);
                // Checked after each leg, so an overlong route fails before the later legs are
                // searched.
                if (result.Count > maxSegments) throw new InvalidOperationException(L.Key("raa_route_002"));
                // An empty leg means the goal was already within tolerance, so position and
                // heading carry over unchanged.
                if (leg.Count > 0) { position = leg[leg.Count - 1].End; facing = leg[leg.Count - 1].Direction; }
            }
            if (result.Count == 0) throw new InvalidOperationException(L.Key("raa_route_003"));
            return result;
        }

        private static List<Segment> Leg(V start, V direction, Goal goal, IList<Primitive> pieces, int maximum, Func<Segment, double> terrainCost, SearchStats stats)
        {
            // Each goal must lie within 3000 m of the leg start and have a tolerance between .01
            // and 2.
            if (goal == null || !goal.Position.Finite || !goal.Direction.Finite || goal.Tolerance < .01 || goal.Tolerance > 2 || double.IsNaN(goal.Tolerance) || (goal.Position - start).Length > 3000) throw new InvalidOperationException(L.Key("raa_route_004"));
            Heap queue = new Heap();
            Dictionary<string, double> expanded = new Dictionary<string, double>();
            long order = 0;
            // The start node has G 0 and the straight-line distance as its F. It has no Previous,
            // so it never gets a terrain check.
            queue.Push(new Node { P = start, D = direction, F = (goal.Position - start).Length });
            // visits counts pops, including nodes pushed back after their terrain cost, so maximum
            // bounds all the work done in one leg.
            for (int visits = 0; queue.Count > 0 && visits++ < maximum; )
            {
                Node n = queue.Pop();
                string key = Key(n.P, n.D);
                if (stats != null) stats.Popped++;
                double best;
                // A state already expanded at equal or lower cost is skipped.
                if (expanded.TryGetValue(key, out best) && best <= n.G) continue;
                // The terrain cost is computed once per node, when the node first reaches the top
                // of the queue rather than when it is created. A negative, NaN or infinite cost
                // discards the node.
                if (n.Previous != null && !n.Checked && terrainCost != null)
                {
                    if (stats != null) stats.Evaluated++;
                    double extra = terrainCost(n.Step);
                    if (double.IsInfinity(extra) || double.IsNaN(extra) || extra < 0) { if (stats != null) stats.Rejected++; continue; }
                    n.Checked = true; n.G += extra; n.F += extra;
                    // A positive cost raises the node's priority value, so it is pushed back with
                    // a new Order and competes again. A zero cost leaves its position valid, and
                    // it is expanded at once.
                    if (extra > 0) { n.Order = ++order; queue.Push(n); continue; }
                }
                expanded[key] = n.G;
                if (stats != null) stats.Expanded++;
                // The goal is reached when the node is within tolerance and, if direction matters,
                // its heading is within about 18° of the goal's (dot > .95).
                if ((n.P - goal.Position).Length <= goal.Tolerance && (!goal.MatchDirection || V.Dot(n.D.Unit, goal.Direction.Unit) > .95))
                {
                    List<Segment> result = new List<Segment>();
                    // Follows Previous links back to the start node, whose Step is not collected.
                    for (Node chain = n; chain.Previous != null; chain = chain.Previous) result.Add(chain.Step);
                    result.Reverse();
                    return result;
                }
                foreach (Primitive piece in pieces)
                {
                    // Skips pieces whose entry pitch differs from the current pitch by more than
                    // .075 rad, because Place cannot tilt them.
                    if (Math.Abs(piece.In.Pitch - n.D.Pitch) > .075) continue;
                    Segment candidate = piece.Place(n.P, n.D);
                    V end = candidate.End;
                    // End points must stay inside a box around start and goal, widened by 8 m
                    // vertically and 40 m horizontally.
                    if (!end.Finite || end.y < Math.Min(start.y, goal.Position.y) - 8 || end.y > Math.Max(start.y, goal.Position.y) + 8 ||
                        end.x < Math.Min(start.x, goal.Position.x) - 40 || end.x > Math.Max(start.x, goal.Position.x) + 40 ||
                        end.z < Math.Min(start.z, goal.Position.z) - 40 || end.z > Math.Max(start.z, goal.Position.z) + 40)
                        continue;
                    // The turn penalty grows with 1 − cos of the heading change, so a 90° turn
                    // adds .25. Each segment also adds .05, so of two routes with equal length,
                    // the one with fewer pieces costs less. Example: a straight 4 m piece adds
                    // 4.05.
                    double turn = Math.Max(0, 1 - V.Dot(n.D.Unit, candidate.Direction.Unit));
                    double g = n.G + piece.Length + .05 + turn * .25, old;
                    if (expanded.TryGetValue(Key(end, candidate.Direction), out old) && old <= g) continue;
                    // The heuristic weights the remaining distance by 1.15. Within 12 m of a
                    // directional goal it also adds up to 6 for facing away from the goal's
                    // direction, and 0 when aligned.
                    double remaining = (end - goal.Position).Length, finish = goal.MatchDirection && remaining < 12 ? (1 - V.Dot(candidate.Direction.Unit, goal.Direction.Unit)) * 3 : 0;
                    queue.Push(new Node { P = end, D = candidate.Direction, G = g, F = g + remaining * 1.15 + finish, Step = candidate, Previous = n, Order = ++order });
                }
            }
            // Thrown when the queue empties or the visit budget runs out.
            throw new InvalidOperationException(L.Key("raa_route_005"));
        }
    }
}
