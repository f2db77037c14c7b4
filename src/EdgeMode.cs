/*
 * Names rectangle edges as bit flags so they combine, and each corner ORs two edges, e.g. TopRight
 * = 1 | 2 = 3.
 */
using System;

namespace Rendario.Applications.Perseus.Project
{
    [Flags]
    public enum EdgeMode
    {
        None = 0,
        Top = 1 << 0,
        Right = 1 << 1,
        Left = 1 << 2,
        Bottom = 1 << 3,
        TopRight = Top | Right,
        TopLeft = Top | Left,
        BottomRight = Bottom | Right,
        BottomLeft = Bottom | Left
    }
}
