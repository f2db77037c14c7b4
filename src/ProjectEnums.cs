/*
 * Declares option enums for focus and stigmation modes, measurement kinds, image formats and
 * microscope platforms.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.DataTypes;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    public enum FocusOption
    {
        /// <summary>
        /// None is set to zero, so a default-initialized field means no focus option.
        /// </summary>
        None = 0,
        Fixed,
        Interpolated,
        AutoFocus,
        InitialAutoFocus,
    }

    public enum StigOptions
    {
        /// <summary>
        /// Zero again, so an unset stigmation option reads as None.
        /// </summary>
        None = 0,
        Fixed,
        AutoStig,
        InitialAutoStig,
    }

    public enum MeasurementType
    {
        Distance,
        Angle,
        Line,
    }

    /// <summary>
    /// DataContract and EnumMember let data contract serialization write and read ImageFormat
    /// values by their names.
    /// </summary>
    [DataContract]
    public enum ImageFormat
    {
        [EnumMember]
        HDView,
        [EnumMember]
        Tiff,
        [EnumMember]
        Raw,
        [EnumMember]
        TiledTiff
    }

    public enum MicroscopePlatform
    {
        TillLa,
        XtSal,
        Offline,
    }
}
