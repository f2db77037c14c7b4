// Stand-in for Rendario.Common.Quantities (Rendario's SI quantities): lengths in metres and angles in radians,
// as the stage axes of a SAL Position carry them.
using System;
using System.Runtime.Serialization;

namespace Rendario.Common.Quantities
{
    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    /// <summary>A quantity held in its SI unit; it reads as that number.</summary>
    [DataContract]
    public abstract class Quantity
    {
        [DataMember]
        protected double value;

        protected Quantity(double value)
        {
            this.value = value;
        }

        public static implicit operator double(Quantity quantity)
        {
            return quantity.value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Quantity;
            return other != null && other.GetType() == GetType() && value.Equals(other.value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    [DataContract]
    public class Length : Quantity
    {
        /// <summary>A length in metres.</summary>
        public Length(double meters) : base(meters)
        {
        }

        public double GetValue(Rendario.Common.Types.SIPrefix prefix)
        {
            return value / Math.Pow(10, (int)prefix);
        }

        public static Length operator -(Length a, Length b)
        {
            return new Length(a.value - b.value);
        }

        public static explicit operator Rendario.Types.Length(Length length)
        {
            return new Rendario.Types.Length(length.value, Rendario.Types.LinearUnit.Meters);
        }
    }

    [DataContract]
    public class Angle : Quantity
    {
        /// <summary>An angle in radians.</summary>
        public Angle(double radians) : base(radians)
        {
        }

        public Angle(double value, AngleUnit unit) : base(unit == AngleUnit.Degrees ? value * Math.PI / 180 : value)
        {
        }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Degrees ? value * 180 / Math.PI : value;
        }

        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle(a.value + b.value);
        }

        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle(a.value - b.value);
        }

        public static Angle operator -(Angle a)
        {
            return new Angle(-a.value);
        }
    }
}

namespace Rendario.Common.Types
{
    /// <summary>Decimal SI prefixes; the number is the power of ten.</summary>
    public enum SIPrefix
    {
        NoPrefix = 0
    }
}
