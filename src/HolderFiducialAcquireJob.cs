/*
 * Carries the inputs for a fiducial acquisition job on a holder: the fiducial requests, flags that
 * skip stage positioning or parameter setting, extra named parameters, and delegates for prompting
 * the user, requesting adjustment and reporting the active request. The constructor sets these
 * once, assigns a new Guid and a fixed display name, and the type is persisted as a
 * reference-tracked data contract.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class HolderFiducialAcquireJob : ProjectBaseJob, Maps.Common.PerseusBase.IJob, INotifyPropertyChanged
    {
        [DataMember]
        public PromptForUserDelegate PromptForUser;

        [DataMember]
        public PromptForAdjustDelegate PromptForAdjust;

        [DataMember]
        public ActiveFiducialRequestDelegate AcitveFiducialRequestChanged;

        public HolderFiducialAcquireJob(
            HolderLayer holder,
            List<FiducialRequest> fiducialRequests,
            bool noStagePositioning,
            bool noParameterSetting,
            Dictionary<string, object> additionalParameters)
        {
            Guid = System.Guid.NewGuid();
            DisplayName = "Fiducial acquisition";
            Holder = holder;
            AdditionalParameters = additionalParameters;
            FiducialRequests = fiducialRequests;
            NoStagePositioning = noStagePositioning;
            NoParameterSetting = noParameterSetting;
        }

        [DataMember]
        public HolderLayer Holder { get; private set; }

        [DataMember]
        public Dictionary<string, object> AdditionalParameters { get; private set; }

        [DataMember(Order = 3)]
        public System.Guid HolderAcquisitionPluginGuid { get; set; } = System.Guid.Empty;

        /// <summary>
        /// With error set to true, any code use of this property fails to compile, while it still
        /// remains a data member.
        /// </summary>
        [Obsolete("Obsolete", true)]
        [DataMember]
        public MicroscopePlatform MicroscopePlatform { get; private set; }

        [DataMember]
        public List<FiducialRequest> FiducialRequests { get; private set; }

        [DataMember(Order = 2)]
        public bool NoStagePositioning { get; private set; }

        [DataMember(Order = 2)]
        public bool NoParameterSetting { get; private set; }

        [DataMember]
        public string DisplayName { get; private set; }

        [DataMember]
        public System.Guid Guid { get; private set; }

        /// <summary>
        /// Unlike grid detection, this job reports that it uses the microscope, and it asks for no
        /// data space.
        /// </summary>
        public bool UsesMicroscope
        {
            get { return true; }
        }

        public long DataSpaceNeeded
        {
            get { return 0; }
        }

    }
}
