/*
 * Records the inputs of a job that derives a new tile layer from planes of an existing tile layer:
 * the source layer, the result name, the plane indices, the projection direction and the
 * technique. It exposes the source to ITileLayerJob consumers, and its membership queries
 * recognize only that one source layer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class MipJob : ProjectBaseJob, ITileLayerJob, INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// The plane list is kept as the caller's list object, not a copy; the job gets a fresh
        /// Guid and is marked as startable.
        /// </summary>
        public MipJob(TileLayer sourceTileLayer, string mipLayerName, List<int> planeList, bool inverseProjection, ProjectionTechnique technique)
        {
            SourceTileLayer = sourceTileLayer;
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
        /// Nothing in this class assigns it, so a newly constructed job reports 0.
        /// </summary>
        [DataMember]
        public long DataSpaceNeeded { get; private set; }

        #endregion // IJob implementation

        #region Properties

        [DataMember]
        public TileLayer SourceTileLayer { get; private set; }

        #endregion

        #region ITileLayerJob implementation

        TileLayer ITileLayerJob.TileLayer
        {
            get { return SourceTileLayer; }
        }

        #endregion // ITileLayerJob implementation

        #region Properties

        /// <summary>
        /// Publicly settable, unlike the inputs; the constructor leaves it null.
        /// </summary>
        [DataMember]
        public TileLayer MipTileLayer { get; set; }

        [DataMember]
        public List<int> PlaneList { get; private set; }

        [DataMember]
        public bool InverseProjection { get; private set; }

        [DataMember]
        public ProjectionTechnique Technique { get; private set; }

        [DataMember(Order = 2)]
        public string MipLayerName { get; private set; }

        #endregion // Properties

        /// <summary>
        /// Requires SourceTileLayer to be set; with a null source, reading this throws.
        /// </summary>
        public Guid TileLayerGuid => SourceTileLayer.Guid;

        public bool Contains(Guid layerGuid) => TileLayerGuid == layerGuid;

        /// <summary>
        /// Always false, because the job refers to no layer other than its source.
        /// </summary>
        public bool ContainsAnotherLayerExcept(Guid layerGuid) => false;
    }
}
