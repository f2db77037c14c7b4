// Stand-in for Rendario.Applications.Perseus.Base.Types (Perseus' base value types): length, angle and
// position structs, the field-of-view rectangle a layer covers on the stage, and a generic event argument.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Maps.Plugins.DataTypes;
using Maps.Common.Extensions;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length in metres; Empty holds no value (NaN).</summary>
    [DataContract]
    public struct Length
    {
        [DataMember]
        private double meters;

        private Length(double meters)
        {
            this.meters = meters;
        }

        public static Length Empty => new Length(double.NaN);

        public double Meters => meters;

        public static Length FromMeters(double meters)
        {
            return new Length(meters);
        }

        public static Length operator +(Length a, Length b) => new Length(a.meters + b.meters);

        public static Length operator -(Length a, Length b) => new Length(a.meters - b.meters);

        public static Length operator /(Length a, double divisor) => new Length(a.meters / divisor);

        public static bool operator <(Length a, Length b) => a.meters < b.meters;

        public static bool operator >(Length a, Length b) => a.meters > b.meters;
    }

    /// <summary>An angle in degrees.</summary>
    [DataContract]
    public struct Angle
    {
        [DataMember]
        private double degrees;

        internal Angle(double degrees)
        {
            this.degrees = degrees;
        }

        public double Degrees => degrees;
    }

    /// <summary>A position in space; axes that are not known are empty lengths.</summary>
    [DataContract]
    public struct Position
    {
        internal Position(Length x, Length y, Length z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Z { get; private set; }
    }

    /// <summary>
    /// The area a field of view covers on the stage: centre X, Y, size, the stage rotation it was taken at
    /// (Angle) and its own rotation about the centre (RotationAngle, counter-clockwise).
    /// </summary>
    [DataContract]
    public class FovRectangle
    {
        public FovRectangle()
            : this(Length.FromMeters(0), Length.FromMeters(0), Length.FromMeters(0), Length.FromMeters(0), new Angle(0), new Angle(0))
        {
        }

        public FovRectangle(Length x, Length y, Length width, Length height, Angle angle, Angle rotationAngle)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Angle = angle.ToPluginType();
            RotationAngle = rotationAngle.ToPluginType();
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Width { get; private set; }

        [DataMember]
        public Length Height { get; private set; }

        [DataMember]
        public AngleValue Angle { get; set; }

        [DataMember]
        public AngleValue RotationAngle { get; set; }

        /// <summary>The smallest upright rectangle around points given in metres.</summary>
        public static FovRectangle FromPointMeters(Point[] points)
        {
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            return new FovRectangle(Length.FromMeters((minX + maxX) / 2), Length.FromMeters((minY + maxY) / 2),
                Length.FromMeters(maxX - minX), Length.FromMeters(maxY - minY), new Angle(0), new Angle(0));
        }

        /// <summary>Top left, top right, bottom right, bottom left, before rotation (metres, Y up).</summary>
        public Point[] GetOriginalCorners()
        {
            double x = X.Meters, y = Y.Meters, w = Width.Meters / 2, h = Height.Meters / 2;
            return new[] { new Point(x - w, y + h), new Point(x + w, y + h), new Point(x + w, y - h), new Point(x - w, y - h) };
        }

        /// <summary>The corners turned by RotationAngle about the centre.</summary>
        public Point[] GetTransformedCorners()
        {
            var corners = GetOriginalCorners();
            var rotation = Matrix.Identity;
            rotation.RotateAt(RotationAngle.ToRendarioType().RawValue, X.Meters, Y.Meters);
            rotation.Transform(corners);
            return corners;
        }

        /// <summary>The turned corners followed by the centre.</summary>
        public Point[] GetTransformedCornersAndCenter()
        {
            return GetTransformedCorners().Concat(new[] { new Point(X.Meters, Y.Meters) }).ToArray();
        }

        public Rendario.Types.SizeLength GetAsSizeLength()
        {
            return new Rendario.Types.SizeLength(new Rendario.Types.Length(Width.Meters), new Rendario.Types.Length(Height.Meters));
        }
    }

    public static class FovRectangleFactory
    {
        public static FovRectangle Create(Rendario.Types.Length centerX, Rendario.Types.Length centerY, Rendario.Types.Length width,
            Rendario.Types.Length height, Rendario.Types.Angle stageRotation, Rendario.Types.Angle layerRotation)
        {
            return new FovRectangle(centerX.ToBaseType(), centerY.ToBaseType(), width.ToBaseType(), height.ToBaseType(),
                stageRotation.ToBaseType(), layerRotation.ToBaseType());
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
