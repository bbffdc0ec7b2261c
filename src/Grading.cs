/*
 * Shapes terrain toward a route. Project finds the nearest point of a polyline in the horizontal
 * plane and the route height there. Blend turns that horizontal distance into a 0–1 weight, and
 * Evaluate combines the two into a target height and a new level value, then classifies whether
 * the change can be applied. Forward orients a point list so that it starts nearest a given
 * position.
 */
using System;

namespace RailroadsAutomation
{
    public static class Grading
    {
        public enum Limit { Outside, Valid, TooMuch, NativeLimit }

        /// <summary>
        /// Scans every segment and clamps the projection to that segment; on equal distances the
        /// earlier segment wins. With fewer than two points nothing is scanned, so it returns false
        /// with an infinite distance.
        /// </summary>
        public static bool Project(V point, V[] path, out double distance, out double height, bool extendEnds = false)
        {
            double error = double.PositiveInfinity; height = 0;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                V d = path[i + 1] - path[i]; double q = d.x * d.x + d.z * d.z;
                double raw = q > 1e-8 ? ((point.x - path[i].x) * d.x + (point.z - path[i].z) * d.z) / q : 0;
                double f = Math.Max(0, Math.Min(1, raw));
                V p = path[i] + d * f; double measure = (point.x - p.x) * (point.x - p.x) + (point.z - p.z) * (point.z - p.z);
                // With extendEnds, a point beyond the first or last endpoint gets the height
                // extrapolated along that end segment, where raw lies outside 0..1, instead of the
                // clamped endpoint height.
                if (measure < error) { error = measure; height = extendEnds && ((i == 0 && raw < 0) || (i == path.Length - 2 && raw > 1)) ? path[i].y + d.y * raw : p.y; }
            }
            distance = Math.Sqrt(error); return !double.IsInfinity(error);
        }

        public static double Blend(double distance, double halfWidth, double shoulder = 1)
        {
            // Smoothstep falloff that is 1 up to halfWidth and 0 from halfWidth + shoulder.
            // Example: halfWidth 2, shoulder 1 and distance 2.5 give unit .5 and a weight of .5.
            double unit = Math.Max(0, Math.Min(1, (distance - halfWidth) / shoulder));
            return 1 - unit * unit * (3 - 2 * unit);
        }

        public static Limit Evaluate(double current, double desired, double distance, double halfWidth, double shoulder, double level, double smooth, double maximum, out double target, out double delta)
        {
            double field = Blend(distance, halfWidth, shoulder);
            target = current; delta = level;
            if (field <= 1e-9) return Limit.Outside;
            target = current + (desired - current) * field;
            if (Math.Abs(target - current) > maximum + .005) return Limit.TooMuch;
            delta = Delta(current, target, level, smooth);
            return !(delta < -8.001) && !(delta > 8.001) ? Limit.Valid : Limit.NativeLimit;
        }

        public static V[] Forward(V[] points, V start)
        {
            // Compares full 3D distances and reverses the caller's array in place, so the returned
            // array is the same object.
            if ((points[0] - start).Length > (points[points.Length - 1] - start).Length)
                for (int i = 0, j = points.Length - 1; i < j; i++, j--) { V v = points[i]; points[i] = points[j]; points[j] = v; }
            return points;
        }

        // Vanilla applies the target as oldLevel + desired - current + oldSmooth.
        public static double Delta(double current, double target, double oldLevel, double oldSmooth)
        {
            // Example: level 1, current 4, target 5 and smooth .2 give 2.2.
            return oldLevel + target - current + oldSmooth;
        }
    }
}
