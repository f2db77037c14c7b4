/*
 * Exposes a layer's rotation angle, a lollipop center and radius, and whether it can rotate.
 */
using System;
using System.Windows;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IRotatableLayer
    {
        Point LollipopCenter { get; set; }
        int LollipopRadius { get; set; }
        bool CanRotate { get; }

        event EventHandler CanRotateChanged;

        Angle LayerRotation { get; set; }
    }
}
