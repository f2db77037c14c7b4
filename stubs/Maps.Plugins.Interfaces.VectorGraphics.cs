// Stand-in for Maps.Plugins.Interfaces.VectorGraphics (the plugin interface's vector graphics): the shapes a
// vector graphics layer carries and their bounds on the stage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Maps.Plugins.DataTypes;
using Position = Rendario.Applications.SAL.Position;

namespace Maps.Plugins.Interfaces.VectorGraphics
{
    /// <summary>An upright rectangle on the stage (Y up): Top is the largest Y, Bottom the smallest.</summary>
    public class VectorGraphicsBounds
    {
        internal VectorGraphicsBounds(double left, double right, double top, double bottom)
        {
            Left = new LengthValue(left);
            Right = new LengthValue(right);
            Top = new LengthValue(top);
            Bottom = new LengthValue(bottom);
        }

        public LengthValue Left { get; }

        public LengthValue Right { get; }

        public LengthValue Top { get; }

        public LengthValue Bottom { get; }
    }

    /// <summary>
    /// A shape drawn on a layer. Its coordinates are in metres, relative to the stage position the layer is
    /// placed at, with Y up.
    /// </summary>
    [DataContract]
    public abstract class VectorGraphicsObject
    {
        /// <summary>The bounds of the shape placed at <paramref name="position"/>, or null when it covers nothing or the position has no X or Y.</summary>
        public abstract VectorGraphicsBounds GetBounds(Position position);

        protected static VectorGraphicsBounds GetBounds(Position position, IList<Point> points)
        {
            if (!position.HasX || !position.HasY || points == null || points.Count == 0)
                return null;
            double x = position.X, y = position.Y;
            return new VectorGraphicsBounds(x + points.Min(p => p.X), x + points.Max(p => p.X),
                y + points.Max(p => p.Y), y + points.Min(p => p.Y));
        }

        /// <summary>The corners of an upright box of the given centre and size.</summary>
        protected static Point[] Box(Point center, double width, double height)
        {
            return new[] { new Point(center.X - width / 2, center.Y - height / 2), new Point(center.X + width / 2, center.Y + height / 2) };
        }
    }

    /// <summary>A shape given by its points, in order; it covers the upright box around them.</summary>
    [DataContract]
    public abstract class PointsObject : VectorGraphicsObject
    {
        [DataMember]
        protected List<Point> points;

        protected PointsObject(IEnumerable<Point> points)
        {
            this.points = points.ToList();
        }

        public override VectorGraphicsBounds GetBounds(Position position) => GetBounds(position, points);
    }

    /// <summary>Straight lines through the points, in order.</summary>
    [DataContract]
    public class PolyLineObject : PointsObject
    {
        public PolyLineObject(IEnumerable<Point> points) : base(points)
        {
        }
    }

    /// <summary>A closed outline through the points, in order.</summary>
    [DataContract]
    public class PolygonObject : PointsObject
    {
        public PolygonObject(IEnumerable<Point> points) : base(points)
        {
        }
    }

    /// <summary>
    /// A smooth curve of cubic Bézier segments: the start point, then for each segment two control points and
    /// its end point.
    /// </summary>
    [DataContract]
    public class CurveObject : PointsObject
    {
        public CurveObject(IEnumerable<Point> points) : base(points)
        {
        }

        /// <summary>The bounds of the curve itself, which passes inside its control points.</summary>
        public override VectorGraphicsBounds GetBounds(Position position)
        {
            if (points == null || points.Count == 0)
                return null;
            var extremes = new List<Point> { points[0] };
            for (var i = 0; i + 3 < points.Count; i += 3)
            {
                Point p0 = points[i], p1 = points[i + 1], p2 = points[i + 2], p3 = points[i + 3];
                extremes.Add(p3);
                foreach (var t in TurningPoints(p0.X, p1.X, p2.X, p3.X).Concat(TurningPoints(p0.Y, p1.Y, p2.Y, p3.Y)))
                    extremes.Add(new Point(Bezier(p0.X, p1.X, p2.X, p3.X, t), Bezier(p0.Y, p1.Y, p2.Y, p3.Y, t)));
            }
            return GetBounds(position, extremes);
        }

        private static double Bezier(double a, double b, double c, double d, double t)
        {
            var u = 1 - t;
            return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
        }

        /// <summary>The parameters in (0, 1) where one coordinate of the segment turns (its derivative is zero).</summary>
        private static IEnumerable<double> TurningPoints(double a, double b, double c, double d)
        {
            // The derivative divided by 3 is qa t^2 + qb t + qc.
            double qa = -a + 3 * b - 3 * c + d, qb = 2 * (a - 2 * b + c), qc = b - a;
            var roots = new List<double>();
            if (Math.Abs(qa) < 1e-12 * (Math.Abs(qb) + Math.Abs(qc) + double.Epsilon))
            {
                if (qb != 0)
                    roots.Add(-qc / qb);
            }
            else
            {
                var discriminant = qb * qb - 4 * qa * qc;
                if (discriminant >= 0)
                {
                    roots.Add((-qb + Math.Sqrt(discriminant)) / (2 * qa));
                    roots.Add((-qb - Math.Sqrt(discriminant)) / (2 * qa));
                }
            }
            return roots.Where(t => t > 0 && t < 1);
        }
    }

    /// <summary>A shape given by its centre and the size of the upright box around it.</summary>
    [DataContract]
    public abstract class CenteredObject : VectorGraphicsObject
    {
        [DataMember]
        private Point center;

        [DataMember]
        private double width;

        [DataMember]
        private double height;

        protected CenteredObject(Point center, double width, double height)
        {
            this.center = center;
            this.width = width;
            this.height = height;
        }

        public override VectorGraphicsBounds GetBounds(Position position) => GetBounds(position, Box(center, width, height));
    }

    /// <summary>An upright rectangle given by its centre and size.</summary>
    [DataContract]
    public class RectangleObject : CenteredObject
    {
        public RectangleObject(Point center, double width, double height) : base(center, width, height)
        {
        }
    }

    /// <summary>An ellipse with upright axes, given by its centre and its width and height.</summary>
    [DataContract]
    public class EllipseObject : CenteredObject
    {
        public EllipseObject(Point center, double width, double height) : base(center, width, height)
        {
        }
    }

    /// <summary>A cross marking a point: a horizontal and a vertical line of the given size through the centre.</summary>
    [DataContract]
    public class CrossHairObject : CenteredObject
    {
        public CrossHairObject(Point center, double size) : base(center, size, size)
        {
        }
    }
}
