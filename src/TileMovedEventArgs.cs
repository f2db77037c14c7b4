using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Data for one tile image moving from one cell to another, with its filename before and after.
    /// Channel, plane and time frame are given once and apply to both sides. Constructor order is
    /// old cell, old filename, new cell, new filename, then channel, plane and time frame. Most of
    /// these are ints, so swapped arguments still compile.
    /// </summary>
    public class TileMovedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TileMovedEventArgs"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="oldColumn">Column old index.</param>
        /// <param name="oldRow">Row old index.</param>
        /// <param name="oldFilename">Image old filename.</param>
        /// <param name="newColumn">Column new index.</param>
        /// <param name="newRow">Row new index.</param>
        /// <param name="newFilename">Image new filename.</param>
        /// <param name="channel">Channel.</param>
        /// <param name="plane">Plane.</param>
        /// <param name="timeFrame">Time frame.</param>
        public TileMovedEventArgs(TileLayer tileLayer, int oldColumn, int oldRow, string oldFilename, int newColumn, int newRow, string newFilename,
            int channel, int plane, int timeFrame)
        {
            this.TileLayer = tileLayer;
            this.OldColumn = oldColumn;
            this.OldRow = oldRow;
            this.OldFilename = oldFilename;
            this.NewColumn = newColumn;
            this.NewRow = newRow;
            this.NewFilename = newFilename;
            this.Channel = channel;
            this.Plane = plane;
            this.TimeFrame = timeFrame;
        }

        /// <summary>
        /// Gets the owner.
        /// </summary>
        public TileLayer TileLayer { get; private set; }
        /// <summary>
        /// Gets the old column.
        /// </summary>
        public int OldColumn { get; private set; }
        /// <summary>
        /// Gets the old row.
        /// </summary>
        public int OldRow { get; private set; }
        /// <summary>
        /// Gets the old filename.
        /// </summary>
        public string OldFilename { get; private set; }

        /// <summary>
        /// Gets the new column.
        /// </summary>
        public int NewColumn { get; private set; }
        /// <summary>
        /// Gets the new row.
        /// </summary>
        public int NewRow { get; private set; }
        /// <summary>
        /// Gets the new filename.
        /// </summary>
        public string NewFilename { get; private set; }

        /// <summary>
        /// Gets the channel.
        /// </summary>
        public int Channel { get; private set; }
        /// <summary>
        /// Gets the plane.
        /// </summary>
        public int Plane { get; private set; }
        /// <summary>
        /// Gets the time frame.
        /// </summary>
        public int TimeFrame { get; private set; }
    }
}
