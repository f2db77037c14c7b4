/*
 * Serializable tilt correction settings: an on/off flag, a tilt correction angle and a pre-tilt
 * correction angle, with no logic of their own.
 */
using Rendario.Types;
using System;

namespace Rendario.Applications.Perseus.Project
{
    [Serializable]
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class TiltCorrectionData
    {
        [System.Runtime.Serialization.DataMember]
        public bool Enabled { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Angle TiltCorrectionAngle { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Angle PreTiltCorrectionAngle { get; set; }

    }
}
