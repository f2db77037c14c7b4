/*
 * Lets a layer expose a settable polygon of floating-point points.
 */
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerWithSelectableSubRegion
    {
        PointF[] SubRegionPolygon { get; set; }
    }
}
