/*
 * Selects one of two projection methods, Mip or Aip.
 */
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public enum ProjectionTechnique
    {
        Mip, 
        Aip
    }
}
