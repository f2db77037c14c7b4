/*
 * Defines small data types for fiducial handling: a mutable request that pairs a fiducial with an
 * optional target position and a re-acquire flag, event arguments that carry the name of a changed
 * fiducial property, and a data-contract struct that records where and at what angle a fiducial
 * image was taken, with an optional offset.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using Rendario.Applications.Perseus.Project.Properties;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project
{
    public class FiducialRequest
    {
        public FiducialInfo Fiducial { get; set; }
        public Position? Location { get; set; }
        public bool ReAcquire { get; set; }

        public FiducialRequest(FiducialInfo fiducial, Position? location)
        {
            Fiducial = fiducial;
            Location = location;
            // New requests start without re-acquisition, so callers that need it must set the flag
            // afterwards.
            ReAcquire = false;
        }
    }

    public class FiducialChangedEventArgs : EventArgs
    {
        public string PropertyChangedName { get; private set; }
        public FiducialChangedEventArgs(string propertyName)
        {
            this.PropertyChangedName = propertyName;
        }
    }

    [DataContract]
    public struct FiducialImageInfo
    {
        /// <summary>Absolute location of the image based on the base location and offset.
        /// </summary>
        [DataMember]
        public PointLength ImageBaseLocation { get; set; }

        /// <summary>Angle at which the fiducial image was acquired.</summary>
        [DataMember]
        public Angle LocationAngle { get; set; }

        /// <summary>Offset location from <see cref="ImageBaseLocation"/>.</summary>
        [DataMember]
        public Point? FiducialOffset { get; set; }
    }
}
