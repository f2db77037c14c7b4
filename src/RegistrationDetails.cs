/*
 * A serializable registration result for a tile: whether it is registered, whether it is valid,
 * whether it needs manual correction, and whether each of its four edge registrations is valid.
 * Equality compares all seven flags by value, and GetHashCode and both operators match it.
 */
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class RegistrationDetails : IEquatable<RegistrationDetails>
    {
        /// <summary>
        /// A static instance with default values: all four edge flags true and the other three
        /// false.
        /// </summary>
        public static RegistrationDetails Empty = new RegistrationDetails();

        /// <summary>
        /// Edges start out valid, so an edge is invalid only when a caller sets it so.
        /// </summary>
        public RegistrationDetails()
        {
            TopRegistrationIsValid = true;
            BottomRegistrationIsValid = true;
            RightRegistrationIsValid = true;
            LeftRegistrationIsValid = true;
        }

        [DataMember]
        public bool IsRegistered { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public bool RequiresManualCorrection { get; set; }

        [DataMember]
        public bool TopRegistrationIsValid { get; set; }

        [DataMember]
        public bool BottomRegistrationIsValid { get; set; }

        [DataMember]
        public bool RightRegistrationIsValid { get; set; }

        [DataMember]
        public bool LeftRegistrationIsValid { get; set; }

        public override bool Equals(object obj) => this.Equals(obj as RegistrationDetails);
        public static bool operator == (RegistrationDetails a, RegistrationDetails b)
        {
            // Two nulls are equal and a null on the left is unequal to any instance; otherwise the
            // instance Equals decides, and it also handles a null on the right.
            if (a is null)
            {
                if (b is null)
                {
                    return true;
                }

                return false;
            }

            return a.Equals(b);
        }

        public static bool operator != (RegistrationDetails a, RegistrationDetails b) => !(a == b);

        /// <summary>
        /// Hashes a tuple of the same seven flags that Equals compares, so equal objects give equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() => (BottomRegistrationIsValid, IsRegistered, IsValid, LeftRegistrationIsValid, RequiresManualCorrection, RightRegistrationIsValid, TopRegistrationIsValid).GetHashCode();
        public bool Equals(RegistrationDetails other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // The exact type check stops a subclass instance from comparing equal to a base
            // instance with the same flags.
            if (this.GetType() != other.GetType())
                return false;
            return (BottomRegistrationIsValid == other.BottomRegistrationIsValid) && (IsRegistered == other.IsRegistered) && (IsValid == other.IsValid) && (LeftRegistrationIsValid == other.LeftRegistrationIsValid) && (RequiresManualCorrection == other.RequiresManualCorrection) && (RightRegistrationIsValid == other.RightRegistrationIsValid) && (TopRegistrationIsValid == other.TopRegistrationIsValid);
        }
    }
}
