using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Data for a tile removed from a layer. OldColumn and OldRow record the cell it occupied
    /// before removal.
    /// </summary>
    public class TileDeletedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TileDeletedEventArgs"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="tile">Deleted tile.</param>
        public TileDeletedEventArgs(TileLayer tileLayer, TileData tile, int oldColumn, int oldRow)
        {
            TileLayer = tileLayer;
            Tile = tile;
            OldColumn = oldColumn;
            OldRow = oldRow;
        }

        /// <summary>
        /// Gets the tile layer.
        /// </summary>
        public TileLayer TileLayer { get; private set; }
        /// <summary>
        /// Gets the deleted tile. 
        /// </summary>
        public TileData Tile { get; private set; }
        public int OldColumn { get; private set; }
        public int OldRow { get; private set;}
    }
}
