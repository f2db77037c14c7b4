// Stand-in for Rendario.Types (Rendario's unit library): lengths and angles that carry a unit, percentages,
// and points, sizes and rectangles of lengths. Values are kept in the default unit (metres, degrees).
using System;
using System.Runtime.Serialization;

namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers
    }

    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    /// <summary>
    /// A value with a unit. The value is held in <see cref="DefaultUnit"/>; Empty is the zero of its unit.
    /// </summary>
    [DataContract]
    public abstract class UnitBase<TUnit, TQuantity> : IEquatable<TQuantity>
        where TQuantity : UnitBase<TUnit, TQuantity>, new()
    {
        [DataMember]
        private double rawValue;

        public static TQuantity Empty => Zero;

        public static TQuantity Zero => FromRaw(0);

        public double RawValue => rawValue;

        public abstract TUnit DefaultUnit { get; }

        public double GetValue(TUnit unit)
        {
            return rawValue / UnitsPer(unit);
        }

        /// <summary>How many default units make one <paramref name="unit"/>.</summary>
        protected abstract double UnitsPer(TUnit unit);

        protected void SetValue(double value, TUnit unit)
        {
            rawValue = value * UnitsPer(unit);
        }

        protected static TQuantity FromRaw(double raw)
        {
            return new TQuantity { rawValue = raw };
        }

        public bool Equals(TQuantity other)
        {
            return !ReferenceEquals(other, null) && rawValue.Equals(other.rawValue);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TQuantity);
        }

        public override int GetHashCode()
        {
            return rawValue.GetHashCode();
        }

        public static bool operator ==(UnitBase<TUnit, TQuantity> a, UnitBase<TUnit, TQuantity> b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b as TQuantity);
        }

        public static bool operator !=(UnitBase<TUnit, TQuantity> a, UnitBase<TUnit, TQuantity> b)
        {
            return !(a == b);
        }

        public static TQuantity operator +(UnitBase<TUnit, TQuantity> a, UnitBase<TUnit, TQuantity> b)
        {
            return FromRaw(a.rawValue + b.rawValue);
        }

        public static TQuantity operator -(UnitBase<TUnit, TQuantity> a, UnitBase<TUnit, TQuantity> b)
        {
            return FromRaw(a.rawValue - b.rawValue);
        }

        public static TQuantity operator -(UnitBase<TUnit, TQuantity> a)
        {
            return FromRaw(-a.rawValue);
        }

        public static TQuantity operator *(UnitBase<TUnit, TQuantity> a, double factor)
        {
            return FromRaw(a.rawValue * factor);
        }

        public static TQuantity operator *(double factor, UnitBase<TUnit, TQuantity> a)
        {
            return FromRaw(a.rawValue * factor);
        }

        public static TQuantity operator /(UnitBase<TUnit, TQuantity> a, double divisor)
        {
            return FromRaw(a.rawValue / divisor);
        }

        public static double operator /(UnitBase<TUnit, TQuantity> a, UnitBase<TUnit, TQuantity> b)
        {
            return a.rawValue / b.rawValue;
        }
    }

    [DataContract]
    public class Length : UnitBase<LinearUnit, Length>
    {
        public Length()
        {
        }

        /// <summary>A length in metres.</summary>
        public Length(double meters) : this(meters, LinearUnit.Meters)
        {
        }

        public Length(double value, LinearUnit unit)
        {
            SetValue(value, unit);
        }

        public override LinearUnit DefaultUnit => LinearUnit.Meters;

        protected override double UnitsPer(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Millimeters: return 1e-3;
                case LinearUnit.Micrometers: return 1e-6;
                default: return 1;
            }
        }
    }

    [DataContract]
    public class Angle : UnitBase<AngleUnit, Angle>
    {
        public Angle()
        {
        }

        public Angle(double value, AngleUnit unit)
        {
            SetValue(value, unit);
        }

        public override AngleUnit DefaultUnit => AngleUnit.Degrees;

        protected override double UnitsPer(AngleUnit unit)
        {
            return unit == AngleUnit.Radians ? 180 / Math.PI : 1;
        }

        /// <summary>The same direction expressed in (-180, 180] degrees.</summary>
        public Angle Unwind180ToNeg180()
        {
            var degrees = Math.IEEERemainder(RawValue, 360);
            return new Angle(degrees == -180 ? 180 : degrees, AngleUnit.Degrees);
        }
    }

    /// <summary>A percentage, such as a tile overlap; RawValue is the number of percent.</summary>
    [DataContract]
    public class Percentage : IEquatable<Percentage>
    {
        [DataMember]
        private double rawValue;

        public Percentage(double percent)
        {
            rawValue = percent;
        }

        public double RawValue => rawValue;

        public bool Equals(Percentage other)
        {
            return !ReferenceEquals(other, null) && rawValue.Equals(other.rawValue);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Percentage);
        }

        public override int GetHashCode()
        {
            return rawValue.GetHashCode();
        }

        public static bool operator ==(Percentage a, Percentage b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Percentage a, Percentage b)
        {
            return !(a == b);
        }
    }

    /// <summary>A point of plain numbers; NULL marks "no point".</summary>
    public struct PointD
    {
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    [DataContract]
    public class PointLength
    {
        public PointLength(double x, double y, LinearUnit unit) : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public static PointLength Empty => new PointLength(Length.Empty, Length.Empty);

        [DataMember]
        public Length X { get; set; }

        [DataMember]
        public Length Y { get; set; }

        public static PointLength operator +(PointLength a, PointLength b)
        {
            return new PointLength(a.X + b.X, a.Y + b.Y);
        }

        /// <summary>The point in metres.</summary>
        public static explicit operator System.Windows.Point(PointLength p)
        {
            return new System.Windows.Point(p.X.GetValue(LinearUnit.Meters), p.Y.GetValue(LinearUnit.Meters));
        }

        /// <summary>A point given in metres.</summary>
        public static explicit operator PointLength(System.Windows.Point p)
        {
            return new PointLength(p.X, p.Y, LinearUnit.Meters);
        }
    }

    [DataContract]
    public class SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        [DataMember]
        public Length Width { get; set; }

        [DataMember]
        public Length Height { get; set; }
    }

    /// <summary>
    /// A rectangle of lengths: X, Y is its corner, Width and Height its size; Left/Right and Top/Bottom are
    /// X, X + Width and Y, Y + Height.
    /// </summary>
    public class RectangleLength
    {
        private readonly SizeLength size;

        public RectangleLength(Length x, Length y, Length width, Length height)
            : this(new PointLength(x, y), new SizeLength(width, height))
        {
        }

        public RectangleLength(PointLength location, SizeLength size)
        {
            Location = location;
            this.size = size;
        }

        public PointLength Location { get; }

        public Length X => Location.X;

        public Length Y => Location.Y;

        public Length Width => size.Width;

        public Length Height => size.Height;

        public Length Left => X;

        public Length Right => X + Width;

        public Length Top => Y;

        public Length Bottom => Y + Height;
    }
}
