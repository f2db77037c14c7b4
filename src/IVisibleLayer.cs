using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using System.Collections.Generic;
using System.Drawing;
using Position = Rendario.Applications.SAL.Position;
using Angle = Rendario.Types.Angle;


namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Like ILayerGroup, this extends both ILayer and IPluginOwned. Any group member can therefore
    /// be tested for IVisibleLayer.
    /// </summary>
    public interface IVisibleLayer : ILayer, IPluginOwned
    {
        bool IsDotDrawn { get; set; }
        /// <summary>
        /// Position here is the SAL type, as pinned by the alias above rather than by any other
        /// imported Position.
        /// </summary>
        Position StagePosition { get; set; }
        FovRectangle GetVisibleBounds();
        Position GetTransformedOrigin();
        Angle LayerRotation { get; set; }

        /// <summary>
        /// Records of the layer's changes over time. Should be append-only.
        /// Descending through this object's children (such as with TileLayer's LevelTransformHistory property)
        /// is allowed.
        /// </summary>
        IList<TransformData> TransformHistory { get; }

        /// <summary>
        /// If not null, this layer supplies a list of legend item names and colors
        /// in order to communicate to the user what data each color represents
        /// </summary>
        List<System.Tuple<string, System.Windows.Media.Color>> Legend { get; } 

        /// <summary>
        /// Transient layer opacity used for blending, not affecting Opacity property.
        /// Could be null if not set.
        /// </summary>
        double? AdditiveOpacity { get; set; }
    }
}
