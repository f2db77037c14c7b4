using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Carries only the layer, so handlers must read any new state from the layer itself.
    /// </summary>
    public class TileLayerResetEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TileLayerResetEventArgs"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer.</param>
        public TileLayerResetEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        /// <summary>
        /// Gets the tile layer.
        /// </summary>
        public TileLayer TileLayer { get; private set; }
    }
}
