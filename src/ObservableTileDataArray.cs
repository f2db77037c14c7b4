using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Two-dimensional tile grid for one layer, indexed [column, row]. Every tile placed in it gets
    /// the owning layer assigned, and every replacement raises CollectionChanged.
    /// </summary>
    public class ObservableTileDataArray : IEnumerable, INotifyCollectionChanged
    {
        #region -------------------- Member variables

        private readonly TileLayer owner;
        private TileData[,] tiles = new TileData[0, 0];

        #endregion


        #region -------------------- Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableTileDataArray"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public ObservableTileDataArray(TileLayer owner)
        {
            this.owner = owner;
        }

        #endregion


        #region -------------------- Properties

        #region this[column, row]

        /// <summary> Get or sets the desired tile.</summary>
        /// <param name="column">The desired Column.</param>
        /// <param name="row">The desired Row.</param>
        /// <returns> The desired tile.</returns>
        public TileData this[int column, int row]
        {
            get
            {
                // Indices past the upper end of the grid return null instead of throwing. Negative
                // indices still reach the array and throw.
                return (column < tiles.GetLength(0) && row < tiles.GetLength(1)) ? tiles[column, row] : null;
            }
            set
            {
                // Both the tile already in the slot and the new value are dereferenced, so a null
                // in either throws. The old tile is detached from the layer before the new one is
                // attached.
                TileData oldTile = tiles[column, row];
                oldTile.TileLayer = null;
                value.TileLayer = owner;

                tiles[column, row] = value;
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldTile, EncodeTileLocation(column, row)));
            }
        }

        #endregion

        #endregion


        #region -------------------- Methods

        /// <summary>
        /// Flattens a cell to one index with the column varying fastest. With 4 columns, column 1
        /// row 2 gives 1 + 4 * 2 = 9.
        /// </summary>
        public int EncodeTileLocation(int column, int row)
        {
            return column + tiles.GetLength(0) * row; 
        }

        /// <summary>
        /// Inverse of EncodeTileLocation: with 4 columns, index 9 gives column 9 % 4 = 1 and row 9
        /// / 4 = 2. Throws while the grid has no columns.
        /// </summary>
        public Point DecodeTileLocation(int index)
        {
            return new Point(index % tiles.GetLength(0), index / tiles.GetLength(0)); 
        }

        /// <summary> Gets the length in the desired dimension.</summary>
        /// <param name="dimension">The desired dimension.</param>
        /// <returns> The length of the array in the desired dimension.</returns>
        public int GetLength(int dimension)
        {
            return tiles.GetLength(dimension);
        }

        /// <summary> Sets the tiles with an array from project loading.</summary>
        /// <param name="newTiles">The array of tiles read from a project.</param>
        internal void Set(TileData[,] newTiles)
        {
            // Kept only so it can be reported as the old items.
            TileData[,] oldTiles = tiles;
            // Null resets the grid to 0x0 rather than leaving it null, so GetLength and the
            // indexer keep working.
            if (newTiles != null)
            {
                for (int c = 0; c < newTiles.GetLength(0); c++)
                {
                    // Every incoming cell takes this layer as owner, so a null cell throws.
                    for (int r = 0; r < newTiles.GetLength(1); r++)
                        newTiles[c, r].TileLayer = owner;
                }
                tiles = newTiles;
            }
            else tiles = new TileData[0, 0];
            // A whole-grid swap is reported as a single Replace, with both arrays passed as the
            // item lists.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, (IList)tiles, (IList)oldTiles));
        }

        #endregion

        #region -------------------- IEnumerable interface

        /// <summary> Get the tile enumerator.</summary>
        /// <returns> The unerlying tile enumerator.</returns>
        public IEnumerator GetEnumerator()
        {
            return tiles.GetEnumerator();
        }

        #endregion

        #region -------------------- INotifyCollectionChanged implementation

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion
    }
}
