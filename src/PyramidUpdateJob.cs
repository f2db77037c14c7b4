/*
 * The base serializable job for pyramid updates, carrying the target Guid, channel, channel count,
 * source data and a running flag, plus a ManualResetEvent that callers can wait on. The event is
 * not serialized, so it is recreated before deserialization fills in the object. Dispose releases
 * it once, and afterwards Finished returns null.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class PyramidUpdateJob : IDisposable
    {
        public PyramidUpdateJob()
        {
            this.Running = false;
            finished = new ManualResetEvent(false);
        }

        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public int Channel { get; set; }

        [DataMember]
        public int Channels { get; set; }

        [DataMember]
        public PyramidSourceData SourceData { get; set; }

        [DataMember]
        public bool Running { get; set; }

        [DataMember(Order = 2)]
        public bool? ChangeZeroColor { get; set; }

        ManualResetEvent finished;
        public ManualResetEvent Finished
        {
            get { return finished; }
        }

        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            // Recreates the event here because deserialization does not run the constructor, which
            // would otherwise leave finished unset.
            finished = new ManualResetEvent(false);
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Data written without ChangeZeroColor comes back null and is treated as true.
            if (!ChangeZeroColor.HasValue)
            {
                ChangeZeroColor = true;
            }
        }

        bool disposed;
        public void Dispose()
        {
            if (!this.disposed)
            {
                OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.finished != null)
                {
                    // The event is released only on the Dispose path; the finalizer passes false
                    // and leaves it alone.
                    this.finished.Dispose();
                    this.finished = null;
                }
            }
        }

        ~PyramidUpdateJob()
        {
            this.OnDispose(false);
        }
    }
}
