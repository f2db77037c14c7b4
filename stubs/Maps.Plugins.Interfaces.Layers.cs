// Stand-in for the layer-facing part of Maps.Plugins.Interfaces (the plugin interface): a plane's label, depth and position, and the event arguments of dragging, moving and rotating a layer.
using System;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    /// <summary>What is known of one plane of a layer.</summary>
    public interface IPlaneInfo
    {
        string Label { get; set; }

        LengthValue PlaneDepth { get; set; }

        PositionValue PlanePosition { get; set; }
    }

    public class PreviewLayerDraggingEventArgs : EventArgs
    {
    }

    public class LayerDraggingEventArgs : EventArgs
    {
    }

    public class LayerDraggedEventArgs : EventArgs
    {
    }

    /// <summary>A layer's location moved by <see cref="DeltaX"/>, <see cref="DeltaY"/>.</summary>
    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(LengthValue deltaX, LengthValue deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }

        public LengthValue DeltaX { get; }

        public LengthValue DeltaY { get; }
    }

    /// <summary>A layer turned by <see cref="Delta"/>.</summary>
    public class RotatedEventArgs : EventArgs
    {
        public RotatedEventArgs(AngleValue delta)
        {
            Delta = delta;
        }

        public AngleValue Delta { get; }
    }
}
