/*
 * A job descriptor filled by copying another job's Guid, plugin, display name, state, progress,
 * scheduling and microscope flags. The copy is always marked as not startable.
 */
using Rendario.Applications.Perseus.Base;
using Maps.Common.PerseusBase;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(JobDescriptor))]
    public class QueuedJob : JobDescriptor, IJob, IOfflineJob
    {
        /// <summary>
        /// With a null source, nothing is copied and all values stay at their defaults.
        /// </summary>
        public QueuedJob(IJob jobDescriptor)
        {
            this.SetJob(jobDescriptor);
        }

        void SetJob(IJob jobDescriptor)
        {
            if (jobDescriptor != null)
            {
                this.Guid = jobDescriptor.Guid;
                this.PluginGuid = jobDescriptor.PluginGuid;
                this.DisplayName = jobDescriptor.DisplayName;
                this.JobState = jobDescriptor.JobState;
                this.Progress = jobDescriptor.Progress;
                this.IsScheduled = jobDescriptor.IsScheduled;
                this.UsesMicroscope = jobDescriptor.UsesMicroscope;
                // Set to false whatever the source's CanBeStarted was.
                this.CanBeStarted = false;
            }
        }
    }
}
