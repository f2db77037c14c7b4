// Stand-in for Maps.Common.Pyramid's polygon helpers: whether two polygons meet, and whether one lies inside another.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// Polygons are given by their corners in order (the last corner joins the first) and are taken as closed
    /// regions: a boundary point belongs to the polygon.
    /// </summary>
    public static class Utilities
    {
        /// <summary>Whether the two polygons share at least one point (touching counts).</summary>
        public static bool ArePolygonsIntersecting(Point[] a, Point[] b)
        {
            if (a.Length == 0 || b.Length == 0)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                for (int j = 0; j < b.Length; j++)
                {
                    if (SegmentsIntersect(a[i], a[(i + 1) % a.Length], b[j], b[(j + 1) % b.Length]))
                        return true;
                }
            }

            // No edges meet: either one polygon lies inside the other, or they are apart.
            return IsInsideOrOnBoundary(a[0], b) || IsInsideOrOnBoundary(b[0], a);
        }

        /// <summary>Whether every point of polygon <paramref name="a"/> lies in polygon <paramref name="b"/> (on its boundary counts).</summary>
        public static bool IsPolygonAFullyContainedInPolygonB(Point[] a, Point[] b)
        {
            if (a.Length == 0 || b.Length == 0)
                return false;

            // Cut each edge of a where it meets an edge of b; a lies in b when every corner and the middle of
            // every piece does (for a simple b, a's inside is then in b as well).
            for (int i = 0; i < a.Length; i++)
            {
                var start = a[i];
                var end = a[(i + 1) % a.Length];
                if (!IsInsideOrOnBoundary(start, b))
                    return false;

                var cuts = new List<double> { 0, 1 };
                for (int j = 0; j < b.Length; j++)
                    AddCuts(start, end, b[j], b[(j + 1) % b.Length], cuts);
                cuts.Sort();

                for (int k = 0; k + 1 < cuts.Count; k++)
                {
                    if (cuts[k + 1] <= cuts[k])
                        continue;
                    var t = (cuts[k] + cuts[k + 1]) / 2;
                    if (!IsInsideOrOnBoundary(start + t * (end - start), b))
                        return false;
                }
            }

            return true;
        }

        /// <summary>Even-odd rule, with points on an edge counted as inside.</summary>
        private static bool IsInsideOrOnBoundary(Point p, Point[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                if (Cross(pj, pi, p) == 0 && IsWithinBox(p, pj, pi))
                    return true;
                if ((pi.Y > p.Y) != (pj.Y > p.Y)
                    && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        private static bool SegmentsIntersect(Point p1, Point p2, Point q1, Point q2)
        {
            double d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2);
            double d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            return (d1 == 0 && IsWithinBox(p1, q1, q2)) || (d2 == 0 && IsWithinBox(p2, q1, q2))
                || (d3 == 0 && IsWithinBox(q1, p1, p2)) || (d4 == 0 && IsWithinBox(q2, p1, p2));
        }

        /// <summary>Adds the positions (0..1 along start-end) where the segment start-end meets the segment q1-q2.</summary>
        private static void AddCuts(Point start, Point end, Point q1, Point q2, List<double> cuts)
        {
            var r = end - start;
            var s = q2 - q1;
            var denominator = Cross(r, s);
            var qp = q1 - start;

            if (denominator != 0)
            {
                var t = Cross(qp, s) / denominator;
                var u = Cross(qp, r) / denominator;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                    cuts.Add(t);
            }
            else if (Cross(qp, r) == 0 && r.LengthSquared > 0)
            {
                // Collinear: the ends of q1-q2 that fall on start-end.
                foreach (var q in new[] { q1, q2 })
                {
                    var t = Vector.Multiply(q - start, r) / r.LengthSquared;
                    if (t >= 0 && t <= 1)
                        cuts.Add(t);
                }
            }
        }

        private static double Cross(Vector a, Vector b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>The turn from a-b to a-c: positive counter-clockwise, zero when collinear.</summary>
        private static double Cross(Point a, Point b, Point c)
        {
            return Cross(b - a, c - a);
        }

        private static bool IsWithinBox(Point p, Point a, Point b)
        {
            return p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
                && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
        }
    }
}
