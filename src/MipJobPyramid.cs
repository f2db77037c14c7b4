/*
 * Records the inputs of a job that derives a new image pyramid layer from planes of an existing
 * pyramid layer, in the same way as MipJob but without the tile-layer interface or the
 * layer-membership queries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class MipJobPyramid : ProjectBaseJob
    {
        #region Constructors

        /// <summary>
        /// Keeps the caller's plane list object as is, assigns a fresh Guid and marks the job as
        /// startable.
        /// </summary>
        public MipJobPyramid(ImagePyramidLayer sourceLayer, string mipLayerName, List<int> planeList, bool inverseProjection, ProjectionTechnique technique)
        {
            SourceLayer = sourceLayer;
            Guid = Guid.NewGuid();
            MipLayerName = mipLayerName;
            PlaneList = planeList;
            InverseProjection = inverseProjection;
            Technique = technique;
            CanBeStarted = true;
        }

        #endregion // Constructors

        #region IJob implementation

        public string DisplayName
        {
            get
            {
                // For example, a MipLayerName of "MIP1" gives the display name "MIP1 creating".
                return MipLayerName + " creating";
            }
        }

        [DataMember]
        public Guid Guid { get; private set; }

        public bool UsesMicroscope
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Not assigned in this class, so a constructed job reports 0.
        /// </summary>
        [DataMember]
        public long DataSpaceNeeded { get; private set; }

        #endregion // IJob implementation

        #region Properties

        [DataMember]
        public ImagePyramidLayer SourceLayer { get; private set; }

        /// <summary>
        /// Left null by the constructor and settable from outside, unlike the inputs.
        /// </summary>
        [DataMember]
        public ImagePyramidLayer MipLayer { get; set; }

        [DataMember]
        public List<int> PlaneList { get; private set; }

        [DataMember]
        public bool InverseProjection { get; private set; }

        [DataMember]
        public ProjectionTechnique Technique { get; private set; }

        [DataMember]
        public string MipLayerName { get; private set; }

        #endregion // Properties
    }
}
