using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public delegate void ActiveFiducialRequestDelegate(FiducialRequest fiducialRequest);

    /// <summary>
    /// The drag callbacks are settable delegate properties, not events. Assigning one replaces any
    /// handler already set, so use += to add another.
    /// </summary>
    public interface IDragLayer : IVisibleLayer
    {
        /// <summary>
        /// These are separate checks, so a layer may allow moving but not resizing, or the reverse.
        /// </summary>
        bool CanResize { get; }
        bool CanMove { get; }
        Rendario.Types.Length TotalHfw { get; }
        Rendario.Types.Length TotalVfw { get; }
        /// <summary>
        /// Copy returns another IDragLayer, which Resize accepts as its template.
        /// </summary>
        IDragLayer Copy();
        /// <summary>
        /// Resize reads the template's geometry and applies it to this layer.
        /// </summary>
        void Resize(IDragLayer template, bool left, bool up, bool simulated, PerseusProject perseusProject);

        /// <summary>
        /// The radius to use when drawing the drag points.
        /// </summary>
        int DragPointRadius { get; set; }

        /// <summary>
        /// These points will be drawn when mousing over this layer when it is drag selectable and zoom thumbs are enabled in preferences
        /// </summary>
        List<DragHandlerPoint> DragPoints { get; }

        /// <summary>
        /// Fires when the layer has started to be dragged
        /// </summary>
        EventHandler DragStarted { get; set; }

        /// <summary>
        /// Use to preview draggable layer.  Called repeatedly as layer is resized.
        /// </summary>
        EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }

        /// <summary>
        /// Called repeatedly as layer is moved
        /// </summary>
        EventHandler<LayerDraggingEventArgs> Dragging { get; set; }

        /// <summary>
        /// Called when the drag is complete
        /// </summary>
        EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }
    }
}
