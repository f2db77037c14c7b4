/*
 * Holds data for linear working distance interpolation: three stage positions and three working
 * distances, numbered 1 to 3. Each property raises PropertyChanged only when the new value differs
 * from the stored one. Clone builds a separate instance with the same values. The six private
 * fields are the serialized members, so deserialization fills them directly and raises no
 * notifications.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// This class holds the working distance linear interpolation data. 
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class WdInterpolationData : INotifyPropertyChanged, ICloneable
    {
        #region -------------------- Member variables

        /// <summary>
        /// Private fields are serialized under their field names, so renaming a field changes the
        /// data contract that existing data was written with.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        private Position stageLocation1, stageLocation2, stageLocation3;
        /// <summary>
        /// Working distances use the same 1-to-3 numbering as the stage locations, but nothing here
        /// checks that the entries with the same number belong together.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        private Length workingDistance1, workingDistance2, workingDistance3;

        #endregion


        #region -------------------- Properties

        public Position StageLocation1
        {
            get { return stageLocation1; }
            set
            {
                // Assigning an equal position raises no event, and the other five setters behave
                // the same way.
                if (stageLocation1 != value)
                {
                    stageLocation1 = value;
                    OnPropertyChanged("StageLocation1");
                }
            }
        }

        public Position StageLocation2
        {
            get { return stageLocation2; }
            set
            {
                if (stageLocation2 != value)
                {
                    stageLocation2 = value;
                    OnPropertyChanged("StageLocation2");
                }
            }
        }

        public Position StageLocation3
        {
            get { return stageLocation3; }
            set
            {
                if (stageLocation3 != value)
                {
                    stageLocation3 = value;
                    OnPropertyChanged("StageLocation3");
                }
            }
        }

        public Length WorkingDistance1
        {
            get { return workingDistance1; }
            set
            {
                if (workingDistance1 != value)
                {
                    workingDistance1 = value;
                    OnPropertyChanged("WorkingDistance1");
                }
            }
        }

        public Length WorkingDistance2
        {
            get { return workingDistance2; }
            set
            {
                if (workingDistance2 != value)
                {
                    workingDistance2 = value;
                    OnPropertyChanged("WorkingDistance2");
                }
            }
        }

        public Length WorkingDistance3
        {
            get { return workingDistance3; }
            set
            {
                if (workingDistance3 != value)
                {
                    workingDistance3 = value;
                    OnPropertyChanged("WorkingDistance3");
                }
            }
        }
        #endregion


        #region -------------------- ICloneable implementation

        /// <summary>
        /// Positions are passed through Copy() while lengths are assigned as they are. The clone is
        /// filled through its setters before anything can subscribe, so it starts with no handlers
        /// and shares none of this instance's subscribers.
        /// </summary>
        public object Clone()
        {
            return new WdInterpolationData()
            {
                WorkingDistance1 = workingDistance1,
                WorkingDistance2 = workingDistance2,
                WorkingDistance3 = workingDistance3,
                StageLocation1 = stageLocation1.Copy(),
                StageLocation2 = stageLocation2.Copy(),
                StageLocation3 = stageLocation3.Copy()
            };
        }

        #endregion

        #region -------------------- INotifyPropertyChanged implementation

        /// <summary> Event notifying that a property has been changed.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> Notifies watchers that a property has been changed.</summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        private void OnPropertyChanged(string propertyName)
        {
            // The name comes from each setter as a literal string, so renaming a property without
            // changing its string sends listeners the old name.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
