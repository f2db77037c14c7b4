using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Contains the necessary event data for layer resize events.
    /// </summary>
    public class TileLayerResizeEventArgs : EventArgs
    {
        public TileLayer TileLayer { get; set; }
        /// <summary>
        /// Left and Up mark whether cells were added on the left side or above. Together with the
        /// old sizes, they let a handler place the former grid.
        /// </summary>
        public bool Left { get; set; }
        public bool Up { get; set; }
        /// <summary>
        /// Sizes before the resize. They are unsigned, so subtracting a larger value wraps instead
        /// of going negative.
        /// </summary>
        public uint OldColumns { get; set; }
        public uint OldRows { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Rendario.Applications.Perseus.Project.TileLayerResizeEventArgs"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="left">Indicates if something was added on the left side.</param>
        /// <param name="up">Indicates if something was added above.</param>
        /// <param name="oldColumns">The old number of columns.</param>
        /// <param name="oldRows">The old number of rows.</param>
        public TileLayerResizeEventArgs(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
        {
            this.TileLayer = tileLayer;
            this.Left = left;
            this.Up = up;
            this.OldColumns = oldColumns;
            this.OldRows = oldRows;
        }
    }
}
