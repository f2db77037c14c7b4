using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Drawing;
using System.Windows;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        /// <summary>
        /// This property gets the FOV in the viewer taking into account the viewer rotation.
        /// </summary>
        FovRectangle ActualFieldOfView { get; }

        /// <summary>
        /// ViewerRotationChanged is a settable delegate property, not an event. Assigning it
        /// replaces every existing subscriber, so use += to add.
        /// </summary>
        Angle ViewerRotation { get; }
        EventHandler ViewerRotationChanged { get; set; }

        /// <summary>
        /// These overloads map a stage position or a layer to viewer coordinates. The x and y
        /// overload adds offsets within the layer.
        /// </summary>
        ViewerPosition GetViewerPos(Position stagePosition);
        ViewerPosition GetViewerPos(Project.IVisibleLayer visibleLayer);
        ViewerPosition GetViewerPos(Project.IVisibleLayer visibleLayer, Length x, Length y);

        /// <summary>
        /// Maps the other way, from a viewer position back into the layer's Position.
        /// </summary>
        Position GetLayerPosFromViewer(Project.IVisibleLayer visibleLayer, ViewerPosition viewerPos);

        ViewerPickResults Pick(ViewerPosition pickPos);
        void SetLayerSelectionState(bool state);
        /// <summary>
        /// animate defaults to false, so both centering calls jump immediately unless the caller
        /// asks for animation.
        /// </summary>
        void CenterAndZoomOn(FovRectangle fovRect, bool animate = false);
        void CenterOn(FovRectangle fovRect, bool animate = false);

        /// <summary>
        /// Returns true if the provided fovRectangle is contained fully within the viewer.  If zoom is insufficient or the fovRect is panned outside of the range it will return false.
        /// </summary>
        /// <param name="fovRect">Rectangle to check</param>
        /// <returns>True if fovRect is fully contained.</returns>
        bool ContainsFully(FovRectangle fovRect);

        /// <summary>
        /// Returns true if any part of the provided fovRectangle is contained withing the viewer. 
        /// If zoom expands region of interest beyond viewer, this will return true as it checks against the original fovRect.
        /// </summary>
        /// <param name="fovRect">Rectangle to check</param>
        /// <returns>True if any part of fovRect is contained in viewer.</returns>
        bool ContainsPartly(FovRectangle fovRect);

        /// <summary>
        /// RotateViewer takes a float angle. RotateViewerAt takes a double plus a pivot point.
        /// </summary>
        void RotateViewer(float angle);
        /// <summary>
        /// Save with GetFovState and restore with SetFovState to return the viewer to an earlier
        /// field of view.
        /// </summary>
        FovState GetFovState();
        void SetFovState(FovState state);

        /// <summary>
        /// Show an informational label at the bottom right of the FOV in the viewer,
        /// like "X: 123456789 µm, Y: 123456789 µm" or any other text.
        /// </summary>
        /// <param name="label">The text to display</param>
        /// <param name="labelColor">Color of label text, or null if none</param>
        /// <param name="backgroundColor">Color of label background, or null if none</param>
        void SetFovLabel(string label, Color? labelColor, Color? backgroundColor);

        /// <summary>
        /// Clear any FOV label previously set in SetFovLabel().
        /// </summary>
        void ClearFovLabel();
        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        void RotateViewerAt(double angle, System.Windows.Point location);
        Bitmap GetImageFromFov(FovRectangle fov, Length pixelSize);
        /// <summary>
        /// This is fully qualified to pin the SAL Position type, the same one
        /// IVisibleLayer.StagePosition uses.
        /// </summary>
        Rendario.Applications.SAL.Position CurrentStagePosition { get; }

        /// <summary>
        /// Suspend drawing of the viewer.
        /// </summary>
        void SuspendDrawing();

        /// <summary>
        /// Resume drawing of the viewer.
        /// </summary>
        void ResumeDrawing();
        void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic);
    }

}
