/*
 * A serializable job that stitches one plane and time frame of a tile layer into either a target
 * image pyramid or a named file, without the microscope, with options for cropping, blending,
 * brightness normalization and a scale bar. Both public constructors go through a private one that
 * subscribes to the layer and to the job's own changes. A change in the layer's registration
 * progress, or in JobState, refreshes the estimate held by the job-control service and clears the
 * warning, and NotActive unregisters the estimate. A non-null ErrorMessage blocks starting, and
 * OnCompleted detaches the layer handler.
 */
using Maps.Common;
using Maps.Common.PerseusBase;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Common.Services;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class StitchJob : ProjectBaseJob, ITileLayerJob, IQueryTileLayerJob
    {
        /// <summary>
        /// The selection is serialized through this field; the TileLayerSelection property has no
        /// DataMember.
        /// </summary>
        [DataMember]
        private TileLayerSelection tileLayerSelection;
        /// <summary>
        /// Looked up on each use; when it is null, no estimate is set.
        /// </summary>
        private IJobControlTimeEstimationService jobControlTimeEstimationService => MapsServices.GetService<IJobControlTimeEstimationService>();


        /// <summary>
        /// Pyramid target: the directory argument becomes ProjectLocation, and TargetFilename stays
        /// null.
        /// </summary>
        public StitchJob(TileLayer layer, int planeIndex, int timeFrame, TileLayerSelection selection, string imageDirectory, System.Guid targetImagePyramid, bool clipBoundary, bool blendTiles, bool normalizeBrightness = false, bool enableScaleBar = false)
            : this(layer, planeIndex, timeFrame, selection, imageDirectory, clipBoundary, blendTiles, normalizeBrightness, enableScaleBar)
        {
            this.TargetImagePyramidGuid = targetImagePyramid;
            this.TargetImagePixelWidth = 0;
        }

        /// <summary>
        /// File target: TargetImagePyramidGuid stays Guid.Empty.
        /// </summary>
        public StitchJob(TileLayer layer, int planeIndex, int timeFrame, TileLayerSelection selection, string imageDirectory, string targetFilename, bool clipBoundary, bool blendTiles, bool normalizeBrightness = false, bool enableScaleBar = false)
            : this(layer, planeIndex, timeFrame, selection, imageDirectory, clipBoundary, blendTiles, normalizeBrightness, enableScaleBar)
        {
            this.TargetFilename = targetFilename;
            this.TargetImagePixelWidth = 0;
        }

        StitchJob(TileLayer layer, int planeIndex, int timeFrame, TileLayerSelection selection, string projectLocation, bool clipBoundary, bool blendTiles, bool normalizeBrightness = false, bool enableScaleBar = false)
        {
            // A null layer throws before any handler is attached.
            this.TileLayer = layer ?? throw new InvalidOperationException("A stitch job must have a tileLayer to work on");
            this.TileLayerSelection = selection;
            this.PlaneIndex = planeIndex;
            this.TimeFrame = timeFrame;
            this.ProjectLocation = projectLocation;
            this.CropImage = clipBoundary;
            this.BlendTiles = blendTiles;
            this.NormalizeBrightness = normalizeBrightness;
            this.Guid = System.Guid.NewGuid();
            // Set before the job's own handler is attached, so its change notification reaches no
            // StitchJob_PropertyChanged.
            this.CanBeStarted = true;
            this.TileLayer.PropertyChanged += TileLayer_PropertyChanged;
            this.PropertyChanged += StitchJob_PropertyChanged;
            this.EnableScaleBar = enableScaleBar;
            // Publishes a first estimate at construction time, before any state change.
            UpdateJobState();
        }

        public override bool CanBeStarted
        {
            get
            {
                // For example, with the flag true and ErrorMessage "x" this reports false; setting
                // the message back to null makes it true again.
                return base.CanBeStarted && this.ErrorMessage == null;
            }
            set
            {
                base.CanBeStarted = value;
            }
        }

        public override string ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
                // Raised on every set, even when the message is unchanged, because the effective
                // CanBeStarted depends on the message.
                OnPropertyChanged(nameof(CanBeStarted));
            }
        }

        void StitchJob_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(JobState))
            {
                UpdateJobState();
            }
        }

        void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.TileLayer.RegistrationProgress))
            {
                UpdateJobState();
            }
        }

        void UpdateJobState()
        {
            // The estimate is set first, so for a NotActive job it is set and then unregistered
            // within the same call.
            UpdateTimeEstimation();
            // Every refresh clears any warning.
            WarningMessage = null;
            if (JobState == JobState.NotActive)
            {
                jobControlTimeEstimationService?.UnregisterJobTimeEstimation(Guid);

                return;
            }
        }

        void UpdateTimeEstimation()
        {
            if (jobControlTimeEstimationService != null && TileLayer != null)
            {
                jobControlTimeEstimationService.SetTimeEstimation(Guid, StitchJobTimeEstimation.GetTimeEstimation(TileLayer, NormalizeBrightness));
            }
        }

        /// <summary>
        /// A tile counts as pending when it is acquired, the layer's reference plane is zero or
        /// more, the tile is not registered, and it has an image for the reference channel, the
        /// reference plane and the last time frame. One such tile makes the result false, and a
        /// layer with no tiles gives true.
        /// </summary>
        bool IsRegistrationComplete()
        {
            foreach (TileData tile in TileLayer.Tiles)
            {
                if (tile.Acquired && TileLayer.ReferencePlane >= 0 && !tile.RegistrationDetails.IsRegistered &&
                    !string.IsNullOrEmpty(tile.GetImageFilename(TileLayer.ReferenceChannelIndex, TileLayer.ReferencePlane, (TileLayer.TimeFrames - 1))))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the layer handler is removed; the job's own JobState handler stays attached.
        /// </summary>
        public void OnCompleted()
        {
            this.TileLayer.PropertyChanged -= this.TileLayer_PropertyChanged;
        }

        public bool Contains(System.Guid layerGuid)
        {
            return TileLayerGuid == layerGuid;
        }

        public bool ContainsAnotherLayerExcept(System.Guid layerGuid)
        {
            // A stitch job covers only its own layer.
            return false;
        }

        public string DisplayName
        {
            get
            {
                return "Stitch: " + this.TileLayer.DisplayName;
            }
        }

        [DataMember]
        public System.Guid Guid { get; private set; }

        public bool UsesMicroscope => false;

        [DataMember]
        public long DataSpaceNeeded { get; private set; }

        [DataMember]
        public TileLayer TileLayer { get; private set; }

        [DataMember]
        public int PlaneIndex { get; private set; }

        /// <summary>
        /// The Order values place TimeFrame and NormalizeBrightness after WaitForRegistration,
        /// which has Order = 2, in the serialized data.
        /// </summary>
        [DataMember(Order = 3)]
        public int TimeFrame { get; private set; }

        public TileLayerSelection TileLayerSelection { get { return this.tileLayerSelection; } set { this.tileLayerSelection = value; } }

        [DataMember]
        public string TargetFilename { get; private set; }

        [DataMember]
        public ImageFormat ImageFormat { get; set; }

        [DataMember]
        public string ProjectLocation { get; set; }

        [DataMember]
        public bool CropImage { get; private set; }

        [DataMember]
        public bool BlendTiles { get; private set; }

        [DataMember(Order = 4)]
        public bool NormalizeBrightness { get; private set; }

        [DataMember]
        public System.Guid TargetImagePyramidGuid { get; private set; }

        [DataMember]
        public int TargetImagePixelWidth { get; set; }

        [DataMember]
        public bool ImportPyramidToProject { get; set; }

        [DataMember]
        public bool Flattened { get; set; }

        [DataMember(Order = 2)]
        public bool WaitForRegistration { get; set; }

        /// <summary>
        /// Not a DataMember, so a deserialized job comes back with this set to false.
        /// </summary>
        public bool EnableScaleBar { get; set; }

        [DataMember]
        public Size? CustomSize { get; set; }

        [DataMember]
        public bool UseCalculatedPositions { get; set; }

        /// <summary>
        /// Read through TileLayer on each call, and Contains compares against it.
        /// </summary>
        public Guid TileLayerGuid => TileLayer.Guid;
    }
}
