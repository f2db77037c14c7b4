// Stand-in for Maps.Plugins.Interfaces.Services.JobControl: the service the jobs tell how long they will take, with a plain implementation that keeps the latest estimate of each job.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    public interface IJobControlTimeEstimationService
    {
        void SetTimeEstimation(Guid jobGuid, TimeSpan timeEstimation);

        void UnregisterJobTimeEstimation(Guid jobGuid);
    }

    /// <summary>Keeps the latest time estimate of each job until the job is unregistered.</summary>
    public class JobControlTimeEstimationService : IJobControlTimeEstimationService
    {
        private readonly Dictionary<Guid, TimeSpan> estimations = new Dictionary<Guid, TimeSpan>();

        public void SetTimeEstimation(Guid jobGuid, TimeSpan timeEstimation)
        {
            lock (estimations)
            {
                estimations[jobGuid] = timeEstimation;
            }
        }

        public void UnregisterJobTimeEstimation(Guid jobGuid)
        {
            lock (estimations)
            {
                estimations.Remove(jobGuid);
            }
        }

        /// <summary>The latest estimate of the job, or null when it has none (never set, or unregistered).</summary>
        public TimeSpan? GetTimeEstimation(Guid jobGuid)
        {
            lock (estimations)
            {
                TimeSpan estimation;
                return estimations.TryGetValue(jobGuid, out estimation) ? estimation : (TimeSpan?)null;
            }
        }
    }
}
