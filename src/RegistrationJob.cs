/*
 * A job that registers the tiles of one tile layer, using a chosen channel and stitching profile,
 * without the microscope. While it is active it keeps a time estimate registered with the
 * job-control estimation service. Changes to the layer's acquisition progress, columns or rows,
 * and to the job's own JobState, recompute the estimate, and reaching NotActive unregisters it.
 */
using Rendario.Stitching.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using System;
using System.ComponentModel;
using System.Runtime;

namespace Rendario.Applications.Perseus.Project
{
    public class RegistrationJob : ProjectBaseJob, IRegistrationJob, IQueryTileLayerJob
    {
        /// <summary>
        /// Looked up on each access; if the service is absent, the null-conditional calls make
        /// estimation a no-op.
        /// </summary>
        private IJobControlTimeEstimationService jobControlTimeEstimationService => MapsServices.GetService<IJobControlTimeEstimationService>();

        public TileLayer TileLayer { get; }

        public string DisplayName
        {
            get
            {
                return "Registration on " + TileLayer.DisplayName;
            }
        }

        public Guid Guid { get; }

        public bool UsesMicroscope => false;

        public int RegistrationChannelIndex { get; }

        public StitchingProfile RegistrationStitchingProfile { get; }

        public Guid TileLayerGuid => TileLayer.Guid;

        /// <summary>
        /// Reports true whatever the inherited flag holds.
        /// </summary>
        public override bool CanBeStarted => true;

        public RegistrationJob(TileLayer tileLayer, int channelIndex, StitchingProfile stitchingProfile)
        {
            // A null layer is rejected at once, because DisplayName, TileLayerGuid and the
            // estimate all read it.
            TileLayer = tileLayer ?? throw new InvalidOperationException("A registration job must have a tileLayer to work on.");
            Guid = Guid.NewGuid();
            RegistrationChannelIndex = channelIndex;
            RegistrationStitchingProfile = stitchingProfile;
            UpdateJobState();

            this.PropertyChanged += RegistrationJob_PropertyChanged;
            TileLayer.PropertyChanged += TileLayer_PropertyChanged;
        }

        void RegistrationJob_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(JobState))
            {
                // Removing the handler before adding it keeps it from being attached twice, and it
                // stays detached while the job is NotActive.
                TileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                if (JobState != JobState.NotActive)
                    TileLayer.PropertyChanged += TileLayer_PropertyChanged;
                UpdateJobState();
            }
        }

        void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TileLayer.AcquisitionProgress) ||
                e.PropertyName == nameof(TileLayer.Columns) ||
                e.PropertyName == nameof(TileLayer.Rows))
            {
                UpdateJobState();
            }
        }

        void UpdateJobState()
        {
            if (JobState == JobState.NotActive)
            {
                jobControlTimeEstimationService?.UnregisterJobTimeEstimation(Guid);

                return;
            }

            if (TileLayer != null)
            {
                // The estimate is recomputed from the whole layer on every update.
                jobControlTimeEstimationService?.SetTimeEstimation(Guid, RegistrationJobTimeEstimation.GetTimeEstimation(TileLayer));
            }
        }

        public bool Contains(Guid layerGuid)
        {
            // Only the job's own layer matches.
            return layerGuid == TileLayerGuid;
        }

        public bool ContainsAnotherLayerExcept(Guid layerGuid)
        {
            return false;
        }
    }
}
