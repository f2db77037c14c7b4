// Stand-in for Rendario.Applications.Perseus.HolderManager: the definition of a sample holder (outline, offset on the stage, fiducials), saved inside a holder layer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>What holder and fiducial definitions share: a guid and a name.</summary>
    [DataContract(IsReference = true)]
    public abstract class Definition
    {
        protected Definition(Guid guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        [DataMember]
        public Guid Guid { get; private set; }

        [DataMember]
        public string Name { get; private set; }
    }

    /// <summary>A fiducial mark of a holder, at Location in holder coordinates.</summary>
    [DataContract(IsReference = true)]
    public class FiducialDefinition : Definition
    {
        public FiducialDefinition(Guid guid, string name, PointLength location) : base(guid, name)
        {
            Location = location;
        }

        [DataMember]
        public PointLength Location { get; private set; }
    }

    /// <summary>
    /// A sample holder: its outline and fiducials in holder coordinates (metres), and HolderOffsetMatrix, the
    /// transform from holder to stage coordinates that the holder is defined with.
    /// </summary>
    [DataContract(IsReference = true)]
    public class HolderDefinition : Definition, IHolderInfo
    {
        [DataMember]
        private SerializableMatrix holderOffset;

        [DataMember]
        private List<ISampleAreaDefinition> sampleAreaDefinitions = new List<ISampleAreaDefinition>();

        public HolderDefinition(Guid guid, string name, Matrix holderOffsetMatrix, IEnumerable<FiducialDefinition> fiducialDefinitions,
            IEnumerable<VectorObject> vectorGraphics) : base(guid, name)
        {
            holderOffset = holderOffsetMatrix;
            FiducialDefinitions = fiducialDefinitions.ToList();
            VectorGraphics = vectorGraphics.ToList();
        }

        [DataMember]
        public List<FiducialDefinition> FiducialDefinitions { get; private set; }

        public bool HasFiducials => FiducialDefinitions.Count > 0;

        public Matrix HolderOffsetMatrix => holderOffset;

        /// <summary>The outline of the holder.</summary>
        [DataMember]
        public List<VectorObject> VectorGraphics { get; private set; }

        [DataMember]
        public string Manufacturer { get; private set; }

        [DataMember]
        public string MfrPartNumber { get; private set; }

        [DataMember]
        public DateTime TimeStamp { get; private set; }

        [DataMember]
        public bool UserDefined { get; private set; }

        [DataMember]
        public string VersionNumber { get; private set; }

        Guid IHolderInfo.HolderGuid => Guid;

        List<ISampleAreaDefinition> IHolderInfo.SampleAreaDefinitons => sampleAreaDefinitions;

        /// <summary>The upright rectangle around the outline, in holder coordinates; empty at the origin when there is no outline.</summary>
        public FovRectangle GetBounds()
        {
            var points = VectorGraphics.SelectMany(vectorObject => vectorObject.Points).ToArray();
            return points.Length == 0 ? new FovRectangle() : FovRectangle.FromPointMeters(points);
        }
    }

    /// <summary>A line of the holder outline through Points, in holder coordinates (metres).</summary>
    [DataContract]
    public class VectorObject
    {
        public VectorObject(IEnumerable<Point> points)
        {
            Points = points.ToList();
        }

        [DataMember]
        public List<Point> Points { get; private set; }
    }

    public static class DefinitionUtils
    {
        /// <summary>The matrix of a plugin's holder offset, given as M11, M12, M21, M22, OffsetX, OffsetY.</summary>
        public static Matrix CreateMatrix(double[] holderOffset)
        {
            if (holderOffset == null || holderOffset.Length != 6)
                throw new ArgumentException("A holder offset has six values.", nameof(holderOffset));
            return new Matrix(holderOffset[0], holderOffset[1], holderOffset[2], holderOffset[3], holderOffset[4], holderOffset[5]);
        }
    }
}
