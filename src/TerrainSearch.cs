/*
 * Prepares search goals. Goals adds intermediate checkpoints to long legs at heights that follow
 * the ground, and Penalty turns a mean-square terrain deviation into a bounded cost per unit of
 * length.
 */
using System;
using System.Collections.Generic;

namespace RailroadsAutomation
{
    internal static class TerrainSearch
    {
        // Extra checkpoints remain inside the accepted route without moving
        // the user's endpoints or direction.
        internal static List<Goal> Goals(Goal start, IList<Goal> goals, Func<V, double> height, double water, double bed, bool bridges = false, double threshold = 2)
        {
            List<Goal> checkpoints = new List<Goal>();
            V previous = start.Position;
            foreach (Goal next in goals)
            {
                double distance = (next.Position - previous).Length;
                if (distance > 3000) throw new InvalidOperationException(L.Key("raa_route_004"));
                // Legs over 64 m get checkpoints at most 16 m apart. For example, 100 m gives 7
                // parts and 6 checkpoints about 14.3 m apart, each with a looser tolerance of 1.5.
                if (distance > 64)
                {
                    int pieces = (int)Math.Ceiling(distance / 16);
                    for (int i = 1; i < pieces; i++)
                    {
                        V p = previous + (next.Position - previous) * (i / (double)pieces);
                        double ground = height(p);
                        if (bridges) p.y = BridgeRules.Guide(p.y, ground, water, bed, threshold);
                        else if (ground >= water - .5) p.y = ground + bed;
                        checkpoints.Add(new Goal { Position = p, Tolerance = 1.5 });
                    }
                }
                checkpoints.Add(next);
                previous = next.Position;
            }
            return checkpoints;
        }

        internal static double Penalty(double meanSquare, double length)
        {
            if (double.IsNaN(meanSquare) || double.IsInfinity(meanSquare) || meanSquare < 0) return double.PositiveInfinity;
            // Grows with meanSquare but levels off at .08 per unit of length; meanSquare 1 gives
            // length × .04. Invalid input returns infinity, which Leg rejects when it comes back
            // as a terrain cost.
            return length * .08 * (meanSquare / (1 + meanSquare));
        }
    }
}
