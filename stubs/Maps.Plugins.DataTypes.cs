// Stand-in for Maps.Plugins.DataTypes (the plugin interface's value types): the length, angle and position
// values that cross the plugin boundary, and the permissions a layer grants.
using System;
using System.Runtime.Serialization;

namespace Maps.Plugins.DataTypes
{
    /// <summary>A length in metres.</summary>
    [DataContract]
    public struct LengthValue
    {
        [DataMember]
        private double meters;

        internal LengthValue(double meters)
        {
            this.meters = meters;
        }

        internal double Meters => meters;
    }

    /// <summary>An angle in degrees.</summary>
    [DataContract]
    public struct AngleValue
    {
        [DataMember]
        private double degrees;

        internal AngleValue(double degrees)
        {
            this.degrees = degrees;
        }

        internal double Degrees => degrees;
    }

    public struct PositionValue
    {
        internal PositionValue(LengthValue x, LengthValue y, LengthValue z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal LengthValue X { get; }

        internal LengthValue Y { get; }

        internal LengthValue Z { get; }
    }

    /// <summary>What a user may do with a layer. Names from several versions of the interface that mean the same stand for the same flag.</summary>
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Move = 1,
        DragMove = Move,
        Resize = 2,
        DragResize = Resize,
        Rotate = 4,
        Visible = 8,
        VisibilityAllowed = Visible,
        ContentAllowed = 16,
        RenamingAllowed = 32,
        DeletionAllowed = 64,
        NotSelectable = 128,
        All = Move | Resize | Rotate | Visible | ContentAllowed | RenamingAllowed | DeletionAllowed
    }
}
