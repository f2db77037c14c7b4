using System.Drawing;
using System.Windows;
using System.Windows.Media;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;


namespace Rendario.Applications.Perseus.Views.Interfaces
{
    /// <summary>
    /// Defines methods for transforming layer and stage coordinates to and from viewer coordinates.
    /// Viewer coordinates refer to 2-d points (usually Point or PointF) in viewer pixel coordinates.
    /// </summary>
    public interface IViewportTransform
    {
        /// <summary>
        /// Gets the stage position in view coordinates.
        /// </summary>
        System.Windows.Point StageToView(Rendario.Applications.SAL.Position stagePosition);

        /// <summary>
        /// Gets the rotated layer.transform 
        /// </summary>
        Matrix TransformForLayer(IVisibleLayer visibleLayer);

        /// <summary>
        /// Gets the rotated layer.transform 
        /// </summary>
        Matrix TransformForLayer(IVisibleLayer visibleLayer, bool withRotation);

        /// <summary>
        /// Gets the scale factor that applies to all layers' transforms into the viewer.
        /// </summary>
        double GetCurrentScale();

        /// <summary>
        /// Gets the stage center in view coordinates.
        /// </summary>
        System.Drawing.Point GetStageCenterInView();

        /// <summary>
        /// Gets the stage center in view coordinates.
        /// </summary>
        System.Drawing.Point GetStageCenterInView(Matrix transform);

        /// <summary>
        /// Gets the current viewer rotation.
        /// </summary>
        Rendario.Types.Angle GetViewerRotation();
        Rendario.Types.Angle StageR { get; set; }

        /// <summary>
        /// The current matrix that transforms from stage to view for the viewer.
        /// </summary>
        Matrix ImageTransform { get; }

        System.Windows.Point[] GetDestPoints(FovRectangle fovRect);

        System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, FovRectangle rect);
        System.Windows.Point LayerToView(IVisibleLayer visibleLayer, Rendario.Types.PointLength pointLength);
        System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, Rendario.Types.PointLength[] pointLengths);
        System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, Rendario.Types.RectangleLength rect);

        RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, FovRectangle rect);
        RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, Rendario.Types.RectangleLength rect);

        System.Drawing.Point RotatePointToLayer(IVisibleLayer layer, System.Drawing.Point point);
        System.Windows.Point[] RotateToCurrentStage(FovRectangle rect);

        System.Windows.Point[] StageToView(FovRectangle rect);
        float StageToView(Rendario.Types.Length length);
        System.Windows.Point StageToView(Rendario.Types.PointLength point);
        System.Windows.Point[] StageToView(Rendario.Types.RectangleLength rectangle);
        SizeF StageToView(Rendario.Types.SizeLength lengthSize);
        System.Windows.Point StageToView(double x, double y);
        System.Windows.Point StageToView(System.Windows.Point point);
        System.Windows.Point[] StageToView(System.Windows.Point[] points);

        System.Windows.Point[] ToWindowsPoints(Rendario.Types.RectangleLength rectLength);

        Matrix TransformForLayerNoRotation(IVisibleLayer visibleLayer);

        Rendario.Types.PointLength ViewToLayerNoRotation(IVisibleLayer visibleLayer, PointF point);
        FovRectangle ViewToLayerNoRotation(IVisibleLayer visibleLayer, RectangleF rect);
        Rendario.Types.PointLength ViewToLayer(IVisibleLayer visibleLayer, PointF point);

        Rendario.Types.PointD ViewToStage(System.Drawing.Point viewPoint);
        Rendario.Types.PointD ViewToStage(System.Drawing.Point viewPoint, Matrix transform);
        Rendario.Types.SizeLength ViewToStage(System.Drawing.Size viewSize);
        Rendario.Types.SizeLength ViewToStage(System.Drawing.Size viewSize, Matrix transform);
        Rendario.Types.Length ViewToStage(float pixels);
    }
}
