// Stand-in for Rendario.Applications.SAL (the stage abstraction layer): a stage position whose axes may be
// missing, and the scan resolution of a detector.
using System;
using System.Runtime.Serialization;
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    /// <summary>A stage position; an axis that is not set is null and its Has flag is false.</summary>
    [DataContract]
    public struct Position : IEquatable<Position>
    {
        public static readonly Position Empty = new Position();

        public Position(Length x, Length y, Length z, Angle r, Angle at) : this()
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
        }

        [DataMember]
        public Length X { get; set; }

        [DataMember]
        public Length Y { get; set; }

        [DataMember]
        public Length Z { get; set; }

        [DataMember]
        public Angle R { get; set; }

        [DataMember]
        public Angle AT { get; set; }

        [DataMember]
        public Angle BT { get; set; }

        public bool HasX => X != null;

        public bool HasY => Y != null;

        public bool HasZ => Z != null;

        public bool HasR => R != null;

        public bool HasAT => AT != null;

        public bool HasBT => BT != null;

        public bool Equals(Position other)
        {
            return Equals(X, other.X) && Equals(Y, other.Y) && Equals(Z, other.Z)
                && Equals(R, other.R) && Equals(AT, other.AT) && Equals(BT, other.BT);
        }

        public override bool Equals(object obj)
        {
            return obj is Position && Equals((Position)obj);
        }

        public override int GetHashCode()
        {
            return (X?.GetHashCode() ?? 0) ^ (Y?.GetHashCode() ?? 0);
        }

        public static bool operator ==(Position a, Position b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Position a, Position b)
        {
            return !a.Equals(b);
        }
    }

    public static class PositionRotation
    {
        /// <summary>The stage rotation of a position, zero when it has none.</summary>
        public static Rendario.Types.Angle GetRotation(this Position position)
        {
            return new Rendario.Types.Angle(position.HasR ? position.R.GetValue(AngleUnit.Degrees) : 0, Rendario.Types.AngleUnit.Degrees);
        }
    }

    [DataContract]
    public class ScanResolution : IEquatable<ScanResolution>
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        [DataMember]
        public int Width { get; private set; }

        [DataMember]
        public int Height { get; private set; }

        public bool Equals(ScanResolution other)
        {
            return other != null && Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ScanResolution);
        }

        public override int GetHashCode()
        {
            return Width * 65536 + Height;
        }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }
}
