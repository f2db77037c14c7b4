using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Same fields as TileLayerResizeEventArgs plus NbTilesDeleted, the number of tiles dropped by
    /// the resize. Only that count is read-only after construction.
    /// </summary>
    public class TileLayerResizedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the tile layer.
        /// </summary>
        public TileLayer TileLayer { get; set; }
        public bool Left { get; set; }
        public bool Up {get; set; }
        public uint OldColumns { get; set; }
        public uint OldRows { get; set;}
        public int NbTilesDeleted { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TileLayerResizedEventArgs"/> class.
        /// </summary>
        /// <param name="left">Left.</param>
        /// <param name="up">If set to <c>true</c> up.</param>
        /// <param name="oldColumns">Old columns.</param>
        /// <param name="oldRows">Old rows.</param>
        public TileLayerResizedEventArgs(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows, int nbTilesDeleted)
        {
            this.TileLayer = tileLayer;
            this.Left = left;
            this.Up = up;
            this.OldColumns = oldColumns;
            this.OldRows = oldRows;
            this.NbTilesDeleted = nbTilesDeleted;
        }
    }
}
