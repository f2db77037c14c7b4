/*
 * Property-change event data that also carries the tile whose property changed, alongside the
 * inherited property name.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Project
{
    public class TilePropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public TilePropertyChangedEventArgs(TileData tile, string propertyName)
            : base(propertyName)
        {
            Tile = tile;
        }


        public TileData Tile { get; private set; }
    }
}
