// Stand-in for the holder part of Maps.Plugins.Interfaces: a holder and its fiducials as plugins see them, and plain data classes for the definitions a plugin gives.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using Maps.Common.Extensions;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
        Guid HolderGuid { get; }

        List<ISampleAreaDefinition> SampleAreaDefinitons { get; }
    }

    public interface IFiducialInfo
    {
    }

    public interface ISampleAreaDefinition
    {
    }

    /// <summary>A plugin's definition of a holder: its fiducials by guid and its offset on the stage.</summary>
    public interface IHolderDefinition
    {
        IDictionary<Guid, IFiducialDefition> FiducialDefinitions { get; }

        /// <summary>The transform from holder to stage coordinates: M11, M12, M21, M22, OffsetX, OffsetY.</summary>
        double[] HolderOffset { get; }
    }

    /// <summary>A plugin's definition of a fiducial: how to acquire it and the images to find it by.</summary>
    public interface IFiducialDefition
    {
        string Name { get; }

        /// <summary>The acquisition parameters, as the plugin keeps them.</summary>
        object FiducialParameters { get; }

        /// <summary>The stage rotation the fiducial must be acquired at, if any.</summary>
        AngleValue? RequiredStageAngle { get; }

        IFiducialReferenceImage ReferenceImage { get; }

        IFiducialGuidanceImage GuidanceImage { get; }

        bool PromptForUser { get; }
    }

    /// <summary>The image a fiducial is found by.</summary>
    public interface IFiducialReferenceImage
    {
        AngleValue Rotation { get; }

        /// <summary>Where the fiducial lies in the image, from its centre.</summary>
        Point LocationOffset { get; }

        string FilePath { get; }
    }

    /// <summary>The image shown to the user to guide the search for a fiducial.</summary>
    public interface IFiducialGuidanceImage
    {
        /// <summary>Where the fiducial lies in the image, from its centre.</summary>
        Point LocationOffset { get; }

        string FilePath { get; }
    }

    /// <summary>A holder definition as a plugin gives it.</summary>
    [DataContract]
    [KnownType(typeof(FiducialDefinitionData))]
    public class HolderDefinitionData : IHolderDefinition
    {
        [DataMember]
        private Dictionary<Guid, IFiducialDefition> fiducialDefinitions;

        public HolderDefinitionData(double[] holderOffset, IDictionary<Guid, IFiducialDefition> fiducialDefinitions)
        {
            HolderOffset = holderOffset;
            this.fiducialDefinitions = new Dictionary<Guid, IFiducialDefition>(fiducialDefinitions);
        }

        public IDictionary<Guid, IFiducialDefition> FiducialDefinitions => fiducialDefinitions;

        [DataMember]
        public double[] HolderOffset { get; private set; }
    }

    /// <summary>A fiducial definition as a plugin gives it.</summary>
    [DataContract]
    [KnownType(typeof(FiducialReferenceImageData))]
    [KnownType(typeof(FiducialGuidanceImageData))]
    public class FiducialDefinitionData : IFiducialDefition
    {
        [DataMember]
        private double? requiredStageAngleDegrees;

        public FiducialDefinitionData(string name, object fiducialParameters, AngleValue? requiredStageAngle,
            IFiducialReferenceImage referenceImage, IFiducialGuidanceImage guidanceImage, bool promptForUser)
        {
            Name = name;
            FiducialParameters = fiducialParameters;
            requiredStageAngleDegrees = requiredStageAngle?.ToRendarioType().GetValue(Rendario.Types.AngleUnit.Degrees);
            ReferenceImage = referenceImage;
            GuidanceImage = guidanceImage;
            PromptForUser = promptForUser;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public object FiducialParameters { get; private set; }

        public AngleValue? RequiredStageAngle => requiredStageAngleDegrees.HasValue
            ? new Rendario.Types.Angle(requiredStageAngleDegrees.Value, Rendario.Types.AngleUnit.Degrees).ToPluginType()
            : (AngleValue?)null;

        [DataMember]
        public IFiducialReferenceImage ReferenceImage { get; private set; }

        [DataMember]
        public IFiducialGuidanceImage GuidanceImage { get; private set; }

        [DataMember]
        public bool PromptForUser { get; private set; }
    }

    [DataContract]
    public class FiducialReferenceImageData : IFiducialReferenceImage
    {
        [DataMember]
        private double rotationDegrees;

        public FiducialReferenceImageData(AngleValue rotation, Point locationOffset, string filePath)
        {
            rotationDegrees = rotation.ToRendarioType().GetValue(Rendario.Types.AngleUnit.Degrees);
            LocationOffset = locationOffset;
            FilePath = filePath;
        }

        public AngleValue Rotation => new Rendario.Types.Angle(rotationDegrees, Rendario.Types.AngleUnit.Degrees).ToPluginType();

        [DataMember]
        public Point LocationOffset { get; private set; }

        [DataMember]
        public string FilePath { get; private set; }
    }

    [DataContract]
    public class FiducialGuidanceImageData : IFiducialGuidanceImage
    {
        public FiducialGuidanceImageData(Point locationOffset, string filePath)
        {
            LocationOffset = locationOffset;
            FilePath = filePath;
        }

        [DataMember]
        public Point LocationOffset { get; private set; }

        [DataMember]
        public string FilePath { get; private set; }
    }
}
