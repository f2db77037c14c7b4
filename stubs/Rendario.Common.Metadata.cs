// Stand-in for Rendario.Common.Metadata (the metadata a microscope image carries): the field of view, stage position and
// scan rotation of an image, as DataContract data, and the kind of beam.
using System.Runtime.Serialization;
using QuantityAngle = Rendario.Common.Quantities.Angle;
using QuantityLength = Rendario.Common.Quantities.Length;

namespace Rendario.Common.Metadata
{
    public enum BeamType
    {
        ELECTRON_BEAM
    }

    [DataContract]
    public class MetadataQuantified
    {
        [DataMember]
        public OpticsQuantified Optics { get; set; }

        [DataMember]
        public StageSettingsQuantified StageSettings { get; set; }

        [DataMember]
        public ScanSettingsQuantified ScanSettings { get; set; }
    }

    [DataContract]
    public class OpticsQuantified
    {
        /// <summary>The field of view of a full scan, if known.</summary>
        [DataMember]
        public FieldOfViewQuantified? FullScanFieldOfView { get; set; }
    }

    [DataContract]
    public struct FieldOfViewQuantified
    {
        /// <summary>The horizontal width of the field.</summary>
        [DataMember]
        public Rendario.Types.Length X { get; set; }
    }

    [DataContract]
    public class StageSettingsQuantified
    {
        [DataMember]
        public StagePositionQuantified StagePosition { get; set; }
    }

    [DataContract]
    public class StagePositionQuantified
    {
        [DataMember]
        public QuantityLength X { get; set; }

        [DataMember]
        public QuantityLength Y { get; set; }

        [DataMember]
        public QuantityLength Z { get; set; }

        [DataMember]
        public QuantityAngle Rotation { get; set; }

        /// <summary>The stage tilt, if the stage tilts.</summary>
        [DataMember]
        public StageTiltQuantified? Tilt { get; set; }
    }

    [DataContract]
    public struct StageTiltQuantified
    {
        [DataMember]
        public QuantityAngle Alpha { get; set; }

        [DataMember]
        public QuantityAngle Beta { get; set; }
    }

    [DataContract]
    public class ScanSettingsQuantified
    {
        [DataMember]
        public Rendario.Types.Angle ScanRotation { get; set; }
    }
}
