// Stand-in for Maps.Common.Extensions: the conversions between Rendario's unit types, its SI quantities,
// Perseus' base types and the plugin value types.
using Rendario.Types;
using Rendario.Applications.SAL;
using Maps.Plugins.DataTypes;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
using QuantityLength = Rendario.Common.Quantities.Length;
using QuantityAngle = Rendario.Common.Quantities.Angle;

namespace Maps.Common.Extensions
{
    public static class RendarioTypesConversions
    {
        public static QuantityLength ToQuantity(this Length length)
        {
            return new QuantityLength(length.GetValue(LinearUnit.Meters));
        }

        public static QuantityAngle ToQuantity(this Angle angle)
        {
            return new QuantityAngle(angle.GetValue(AngleUnit.Radians));
        }

        public static BaseLength ToBaseType(this Length length)
        {
            return BaseLength.FromMeters(length.GetValue(LinearUnit.Meters));
        }

        public static BaseAngle ToBaseType(this Angle angle)
        {
            return new BaseAngle(angle.GetValue(AngleUnit.Degrees));
        }
    }

    public static class QuantityConversions
    {
        public static BaseLength ToBaseType(this QuantityLength length)
        {
            return BaseLength.FromMeters(length);
        }

        public static BaseAngle ToBaseType(this QuantityAngle angle)
        {
            return new BaseAngle(angle.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
        }

        /// <summary>The X, Y and Z of a stage position; a missing axis becomes an empty length.</summary>
        public static BasePosition ToBaseType(this Position position)
        {
            return new BasePosition(position.HasX ? position.X.ToBaseType() : BaseLength.Empty,
                position.HasY ? position.Y.ToBaseType() : BaseLength.Empty,
                position.HasZ ? position.Z.ToBaseType() : BaseLength.Empty);
        }
    }

    public static class BaseTypeConversions
    {
        public static QuantityLength ToQuantity(this BaseLength length)
        {
            return new QuantityLength(length.Meters);
        }

        public static PointLength ToPointLength(this BasePosition position)
        {
            return new PointLength(position.X.Meters, position.Y.Meters, LinearUnit.Meters);
        }
    }

    public static class PluginTypeConversions
    {
        public static LengthValue ToPluginType(this BaseLength length) => new LengthValue(length.Meters);

        public static LengthValue ToPluginType(this Length length) => new LengthValue(length.GetValue(LinearUnit.Meters));

        public static LengthValue ToPluginType(this QuantityLength length) => new LengthValue(length);

        public static AngleValue ToPluginType(this BaseAngle angle) => new AngleValue(angle.Degrees);

        public static AngleValue ToPluginType(this Angle angle) => new AngleValue(angle.GetValue(AngleUnit.Degrees));

        public static AngleValue ToPluginType(this QuantityAngle angle) => new AngleValue(angle.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));

        public static PositionValue ToPluginType(this BasePosition position)
        {
            return new PositionValue(position.X.ToPluginType(), position.Y.ToPluginType(), position.Z.ToPluginType());
        }

        public static BaseLength ToBaseType(this LengthValue length) => BaseLength.FromMeters(length.Meters);

        public static BasePosition ToBaseType(this PositionValue position)
        {
            return new BasePosition(position.X.ToBaseType(), position.Y.ToBaseType(), position.Z.ToBaseType());
        }

        public static QuantityAngle ToQuantity(this AngleValue angle)
        {
            return new QuantityAngle(angle.Degrees, Rendario.Common.Quantities.AngleUnit.Degrees);
        }

        public static Angle ToRendarioType(this AngleValue angle) => new Angle(angle.Degrees, AngleUnit.Degrees);
    }
}
