/*
 * Abstract base for serializable jobs, holding their state, progress, start flag and messages and
 * raising PropertyChanged only when a value actually changes, so handlers that react to JobState
 * are not triggered by repeated writes. Time and disk-space estimation are virtual hooks whose
 * defaults do nothing or report zero, and subclasses call OnDataSpaceNeededChanged to announce a
 * new figure.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Types;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The base class for all perseus jobs.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class ProjectBaseJob
    {
        protected bool canStart;
        protected JobState jobState;
        protected double progress;
        private string errorMessage;
        private string warningMessage;

        /// <summary>
        /// Jobs start out scheduled unless a caller or subclass changes this.
        /// </summary>
        public virtual bool IsScheduled { get; set; } = true;

        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual System.Guid? PluginGuid => null;

        public virtual bool CanBeStarted { get { return this.canStart; } set { if (this.canStart != value) { this.canStart = value; OnPropertyChanged(nameof(CanBeStarted)); } } }

        public virtual JobState JobState
        {
            get { return this.jobState; }
            set
            {
                if (this.JobState != value)
                {
                    this.jobState = value;
                    OnPropertyChanged(nameof(JobState));
                }
            }
        }

        public virtual double Progress
        {
            get { return this.progress; }
            set
            {
                // Writes equal to the stored value within the 2-digit precision checked by
                // DoubleEqualsWithPrecision are dropped entirely: neither the field nor listeners
                // see them, so a series of tiny increments can leave the stored progress
                // unchanged.
                if (!Decimal.DoubleEqualsWithPrecision(value, this.progress, 2))
                {
                    this.progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }

        public virtual string ErrorMessage
        {
            get { return this.errorMessage; }
            set
            {
                if(this.errorMessage != value)
                {
                    this.errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public virtual string WarningMessage
        {
            get { return this.warningMessage; }
            protected set
            {
                if (this.warningMessage != value)
                {
                    this.warningMessage = value;
                    OnPropertyChanged(nameof(WarningMessage));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default reports a zero data size and ignores the token.
        /// </summary>
        public virtual Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(new DataSize(0L, 0L, 0L));
        }

        /// <summary>
        /// The empty default completes immediately.
        /// </summary>
        public virtual async Task EstimateTimeNeededAsync()
        {
        }

        public event System.EventHandler DataSpaceNeededChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnDataSpaceNeededChanged()
        {
            this.DataSpaceNeededChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
