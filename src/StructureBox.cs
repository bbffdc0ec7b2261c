/*
 * Represents an oriented box by its centre, its half extents and the inverse of its axis matrix,
 * so points can be tested against the box in its own coordinates. Extent holds the half-size of
 * the box's world axis-aligned bounds, which allows a cheap ground check.
 */
using System;

namespace RailroadsAutomation
{
    internal sealed class StructureBox
    {
        internal V Center, Half, RowX, RowY, RowZ, Extent;
        private static V Cross(V a, V b) { return new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        internal static StructureBox Create(V center, V half, V x, V y, V z)
        {
            // d is the determinant of the axis matrix. The cross products divided by d are the
            // rows of its inverse, so Dot(RowX, p) gives p's coordinate along the x axis.
            double d = V.Dot(x, Cross(y, z));
            if (!center.Finite || !half.Finite || !x.Finite || !y.Finite || !z.Finite || Math.Abs(d) < 1e-9) throw new InvalidOperationException(L.Key("raa_structurebox_001"));
            return new StructureBox
            {
                Center = center, Half = half, RowX = Cross(y, z) * (1 / d), RowY = Cross(z, x) * (1 / d), RowZ = Cross(x, y) * (1 / d),
                Extent = new V(Math.Abs(x.x) * half.x + Math.Abs(y.x) * half.y + Math.Abs(z.x) * half.z,
                    Math.Abs(x.y) * half.x + Math.Abs(y.y) * half.y + Math.Abs(z.y) * half.z,
                    Math.Abs(x.z) * half.x + Math.Abs(y.z) * half.y + Math.Abs(z.z) * half.z)
            };
        }
        /// <summary>
        /// Projection onto a row of a vertical cylinder with radius width and half-height height.
        /// </summary>
        private static double Reach(V row, double width, double height) { return width * Math.Sqrt(row.x * row.x + row.z * row.z) + height * Math.Abs(row.y); }
        internal bool Touches(V point, double width, double below, double above)
        {
            // Moves the test point to the middle of the span running from below underneath it to
            // above over it; e.g. below 1 and above 3 shift it up by 1 with a half-height of 2.
            V p = point + new V(0, (above - below) * .5, 0) - Center;
            double height = (above + below) * .5;
            return Math.Abs(V.Dot(RowX, p)) <= Half.x + Reach(RowX, width, height) && Math.Abs(V.Dot(RowY, p)) <= Half.y + Reach(RowY, width, height) && Math.Abs(V.Dot(RowZ, p)) <= Half.z + Reach(RowZ, width, height);
        }
        internal bool ProtectsGround(V point) { return Math.Abs(point.x - Center.x) <= Extent.x + .2 && Math.Abs(point.z - Center.z) <= Extent.z + .2; }
    }
}
