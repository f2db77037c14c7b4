/*
 * Models a job that detects grid squares on one tile layer without the microscope, and keeps its
 * time estimate in the job-control estimation service. The constructor hooks both the tile layer's
 * and the job's own property-change events. Acquisition progress, row and column changes and
 * job-state changes all lead to UpdateJobState, which pushes a fresh estimate or, once the job is
 * Completed, unregisters it. GridDetectionJobTimeEstimation computes that estimate from the
 * acquired tile count, the scan resolution and the number of existing grid square layers.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.Project.Properties;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobControl;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class GridDetectionJob : ProjectBaseJob, ITileLayerJob
    {
        /// <summary>
        /// Resolved from the service registry on each access rather than cached; every use goes
        /// through ?. so a missing service makes estimation a no-op.
        /// </summary>
        private IJobControlTimeEstimationService jobControlTimeEstimationService
        {
            get { return MapsServices.GetService<IJobControlTimeEstimationService>(); }
        }
        public GridDetectionJob(TileLayer tileLayer, int channelIndex = 0)
        {
            // A null layer is rejected up front because the name, TileLayerGuid and the estimate
            // all dereference TileLayer.
            TileLayer = tileLayer ?? throw new System.InvalidOperationException("A grid detection job must have a tileLayer to work on");
            Guid = System.Guid.NewGuid();
            DetectionChannelIndex = channelIndex;
            TileLayer.PropertyChanged += TileLayer_PropertyChanged;
            this.PropertyChanged += this.GridDetectionJob_PropertyChanged;

            // The initial estimate is registered only after the Guid exists and both handlers are
            // attached, since the estimate is keyed by Guid.
            this.UpdateJobState();
        }
        public TileLayer TileLayer { get; private set; }
        TileLayer ITileLayerJob.TileLayer { get { return TileLayer; } }
        public System.Guid TileLayerGuid { get { return TileLayer.Guid; } }
        public string DisplayName
        {
            get { return "Grid squares detection on " + TileLayer.DisplayName; }
        }
        public System.Guid Guid { get; private set; }
        public bool UsesMicroscope
        {
            get { return false; }
        }

        public override bool CanBeStarted
        {
            get { return true; }
        }

        public int DetectionChannelIndex { get; private set; }

        private void GridDetectionJob_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(JobState))
            {
                // Always detaches first so repeated JobState notifications never stack duplicate
                // handlers; it re-attaches only while the job is not Completed, so a finished job
                // stops reacting to layer changes.
                TileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                if (this.JobState != JobState.Completed)
                    TileLayer.PropertyChanged += TileLayer_PropertyChanged;
                this.UpdateJobState();
            }
        }

        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TileLayer.AcquisitionProgress) ||
                e.PropertyName == nameof(TileLayer.Columns) ||
                e.PropertyName == nameof(TileLayer.Rows))
            {
                this.UpdateJobState();
            }
        }

        public bool Contains(System.Guid layerGuid)
        {
            return layerGuid == TileLayerGuid;
        }

        /// <summary>
        /// The job covers exactly one layer, so no other layer is ever involved.
        /// </summary>
        public bool ContainsAnotherLayerExcept(System.Guid layerGuid)
        {
            return false;
        }

        private void UpdateJobState()
        {
            // A completed job needs no remaining-time estimate, so its entry is removed and no new
            // one is set.
            if (this.JobState == JobState.Completed)
            {
                this.jobControlTimeEstimationService?.UnregisterJobTimeEstimation(this.Guid);
                return;
            }
            if (this.TileLayer != null)
            {
                this.jobControlTimeEstimationService?.SetTimeEstimation(this.Guid, GridDetectionJobTimeEstimation.GetTimeEstimation(this.TileLayer));
            }
        }

    }

    public static class GridDetectionJobTimeEstimation
    {
        private const double GridDetectionTimeCoefficient = 0.00096;
        private const double GridDetectionPixelPower = 0.409;
        private const double GridSquaresLayerDeletionTime = 0.023;
        public static System.TimeSpan GetTimeEstimation(TileLayer tileLayer)
        {
            if (tileLayer != null)
            {
                int numberOfUnacquiredTiles = 0;

                foreach (TileData tileData in tileLayer.Tiles)
                {
                    if (!tileData.Acquired)
                    {
                        numberOfUnacquiredTiles++;
                    }
                }

                // SingleOrDefault throws if the layer holds more than one GridSquaresLayer; with
                // none, deletion time contributes zero.
                var gridSquaresLayer = tileLayer.Layers.SingleOrDefault(l => l is GridSquaresLayer) as GridSquaresLayer;
                var numberOfGridSquaresLayers = gridSquaresLayer == null ? 0 : gridSquaresLayer.Layers.Count;
                int numberOfTilesToProcess = System.Convert.ToInt32(tileLayer.Columns * tileLayer.Rows) - numberOfUnacquiredTiles;
                int imagePixels = tileLayer.ScanResolution.Width * tileLayer.ScanResolution.Height;
                // Seconds = acquired tiles × pixels^0.409 × 0.00096 + 0.023 × grid square layers.
                // Example: a 10×10 layer with 20 unacquired tiles gives 80 tiles; at 1024×1024
                // (1,048,576 pixels) the power term is about 290, so 80 × 290 × 0.00096 ≈ 22.3 s,
                // plus 3 layers × 0.023 = 0.069 s.
                return System.TimeSpan.FromSeconds(numberOfTilesToProcess * System.Math.Pow(imagePixels, GridDetectionPixelPower) * GridDetectionTimeCoefficient + GridSquaresLayerDeletionTime * numberOfGridSquaresLayers);
            }
            else
            {
                throw new System.InvalidOperationException("tileLayer must not be null");
            }
        }
    }
}
