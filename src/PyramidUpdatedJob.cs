/*
 * A pyramid update job subtype with no members of its own; only its type sets it apart.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class PyramidUpdatedJob : PyramidUpdateJob
    {
    }
}
