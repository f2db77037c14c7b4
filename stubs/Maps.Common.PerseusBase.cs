// Stand-in for Maps.Common.PerseusBase (the job framework of the job-control service): the job contracts, job states, the job snapshot and the data-space estimate of a job.
using System;
using System.Runtime.Serialization;

namespace Maps.Common.PerseusBase
{
    /// <summary>The state of a job; a new job starts in the first one.</summary>
    public enum JobState
    {
        Queued,
        NotActive,
        Completed
    }

    /// <summary>A job, as the job-control service reads it.</summary>
    public interface IJob
    {
        Guid Guid { get; }

        Guid? PluginGuid { get; }

        string DisplayName { get; }

        JobState JobState { get; }

        double Progress { get; }

        bool IsScheduled { get; }

        bool UsesMicroscope { get; }
    }

    public interface IOfflineJob
    {
    }

    /// <summary>A job that works on a tile layer.</summary>
    public interface ITileLayerJob
    {
        Guid TileLayerGuid { get; }
    }

    /// <summary>A job that can be asked which layers it works on.</summary>
    public interface IQueryTileLayerJob
    {
        bool Contains(Guid layerGuid);

        bool ContainsAnotherLayerExcept(Guid layerGuid);
    }

    public interface IRegistrationJob : IJob
    {
    }

    /// <summary>A snapshot of a job: what it was when the snapshot was taken.</summary>
    [DataContract(IsReference = true)]
    public class JobDescriptor
    {
        [DataMember]
        public Guid Guid { get; protected set; }

        [DataMember]
        public Guid? PluginGuid { get; protected set; }

        [DataMember]
        public string DisplayName { get; protected set; }

        [DataMember]
        public JobState JobState { get; protected set; }

        [DataMember]
        public double Progress { get; protected set; }

        [DataMember]
        public bool IsScheduled { get; protected set; }

        [DataMember]
        public bool UsesMicroscope { get; protected set; }

        [DataMember]
        public bool CanBeStarted { get; protected set; }
    }

    /// <summary>The disk space a job needs, in bytes: in the project, in temporary files and in exported files.</summary>
    public struct DataSize
    {
        public DataSize(long projectBytes, long temporaryBytes, long exportBytes)
        {
            ProjectBytes = projectBytes;
            TemporaryBytes = temporaryBytes;
            ExportBytes = exportBytes;
        }

        public long ProjectBytes { get; }

        public long TemporaryBytes { get; }

        public long ExportBytes { get; }
    }
}
