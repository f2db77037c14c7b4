/*
 * Captures a tile layer's queued-tile pattern along with its geometry: centre, total size, tile
 * size, and the step between tiles after overlap. The geometry can be moved or resized while the
 * pattern is kept. The resizing methods read the centre first and reapply it afterwards, so they
 * work about the centre. ApplyOnTileLayer builds the same geometry for a target layer and queues
 * each target tile that a queued mask tile covers.
 */
using Rendario.Stitching.Types;
using Rendario.Types;
using Rendario.Applications.Perseus.Base.Types;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class TileLayerMask
    {
        /// <summary>
        /// Queued flag of each tile in the source layer, indexed [column, row].
        /// </summary>
        private readonly bool[,] mask;
        /// <summary>
        /// True when every source tile was queued, which also holds for a layer with no tiles.
        /// ApplyOnTileLayer then queues the whole target without any geometry.
        /// </summary>
        private readonly bool allSet;

        private PointLength topLeftPosition;
        private SizeLength totalSize;
        private readonly SizeLength tileSize;
        private readonly SizeLength tileStep;

        public TileLayerMask(TileLayer tileLayer)
        {
            var centralPosition = new PointLength((double)tileLayer.Origin.X, (double)tileLayer.Origin.Y, LinearUnit.Meters);

            totalSize = new SizeLength(tileLayer.TotalHfw, tileLayer.TotalVfw);
            tileSize = new SizeLength(tileLayer.TileHfw, tileLayer.TileVfw);
            // Distance between neighbouring tile origins. Overlap is a percentage, so a 10-wide
            // tile with 20% overlap steps by 8.
            tileStep = new SizeLength(tileLayer.TileHfw * (1 - tileLayer.OverlapHorizontal.RawValue / 100),
                tileLayer.TileVfw * (1 - tileLayer.OverlapVertical.RawValue / 100));
            topLeftPosition = new PointLength(-totalSize.Width / 2, -totalSize.Height / 2);
            topLeftPosition += centralPosition;

            allSet = true;

            mask = new bool[tileLayer.Columns, tileLayer.Rows];
            for (int i = 0; i < tileLayer.Columns; i++)
                for (int j = 0; j < tileLayer.Rows; j++)
                {
                    mask[i, j] = tileLayer.Tiles[i, j].Queued;
                    if (!mask[i, j])
                        allSet = false;
                }
        }

        public void SetCentralPos(PointLength centralPos)
        {
            // The top-left is derived from the current total size, which is why the resize methods
            // call this after they change sizes.
            topLeftPosition = new PointLength(-totalSize.Width / 2, -totalSize.Height / 2);
            topLeftPosition += centralPos;
        }

        public PointLength GetCentralPos()
        {
            return new PointLength(totalSize.Width / 2, totalSize.Height / 2) + topLeftPosition;
        }

        /// <summary>
        /// Tile size and step scale by the same per-axis ratio as the total, which keeps the
        /// overlap proportion unchanged.
        /// </summary>
        public void SetSize(SizeLength newSize)
        {
            PointLength centralPosition = GetCentralPos();
            double widthCoef = newSize.Width / totalSize.Width;
            double heightCoef = newSize.Height / totalSize.Height;
            totalSize = new SizeLength(newSize.Width, newSize.Height);
            tileSize.Width *= widthCoef;
            tileSize.Height *= heightCoef;
            tileStep.Width *= widthCoef;
            tileStep.Height *= heightCoef;
            SetCentralPos(centralPosition);
        }

        public void Scale(double coef)
        {
            PointLength centralPosition = GetCentralPos();
            totalSize.Width *= coef;
            totalSize.Height *= coef;
            tileSize.Width *= coef;
            tileSize.Height *= coef;
            tileStep.Width *= coef;
            tileStep.Height *= coef;
            SetCentralPos(centralPosition);
        }

        public void SetTotalWidth(Length newWidth)
        {
            PointLength centralPosition = GetCentralPos();
            double coef = newWidth / totalSize.Width;
            totalSize.Width = newWidth;
            tileSize.Width *= coef;
            tileStep.Width *= coef;
            SetCentralPos(centralPosition);
        }

        public void SetTotalHeight(Length newHeight)
        {
            PointLength centralPosition = GetCentralPos();
            double coef = newHeight / totalSize.Height;
            totalSize.Height = newHeight;
            tileSize.Height *= coef;
            tileStep.Height *= coef;
            SetCentralPos(centralPosition);
        }

        /// <summary>
        /// Tile x starts x steps to the right of the top-left. With overlap the step is smaller
        /// than the tile, so neighbouring rectangles overlap.
        /// </summary>
        public RectangleLength GetTileRectangle(int x, int y)
        {
            return new RectangleLength(new PointLength(topLeftPosition.X + x * tileStep.Width, topLeftPosition.Y + y * tileStep.Height), tileSize);
        }

        public void ApplyOnTileLayer(TileLayer tileLayer)
        {
            try
            {
                // The finally block clears this flag again on the early return and on any
                // exception.
                tileLayer.SuspendTileUpdates = true;
                
                if (allSet)
                {
                    for (int i = 0; i < tileLayer.Columns; i++)
                        for (int j = 0; j < tileLayer.Rows; j++)
                            tileLayer.Tiles[i, j].Queued = true;
                    return;
                }
                // The target's own geometry, compared against this mask's geometry, which may have
                // been moved or scaled.
                var layerMask = new TileLayerMask(tileLayer);
                var intersectionWidth = layerMask.tileSize.Width - layerMask.tileStep.Width;
                var intersectionHeight = layerMask.tileSize.Height - layerMask.tileStep.Height;

                // All flags are cleared first, so only tiles reached by a queued mask tile end up
                // queued.
                for (int i = 0; i < tileLayer.Columns; i++)
                    for (int j = 0; j < tileLayer.Rows; j++)
                        tileLayer.Tiles[i, j].Queued = false;
                
                var columnLeft = new Length(topLeftPosition.X.RawValue, topLeftPosition.X.DefaultUnit);

                for (int i = 0; i < mask.GetLength(0); i++)
                {
                    // Example: target step 8, tile 10, so a shared strip of 2, with left at 0. A
                    // mask tile spanning 12 to 22 gives firstX 12.01/8 → 1 and lastX (21.99-2)/8 →
                    // 2. The 0.001 and 0.999 margins stop an edge that exactly touches a target
                    // edge from counting.
                    int firstX = (int)((columnLeft + 0.001 * tileSize.Width - layerMask.topLeftPosition.X) / layerMask.tileStep.Width);
                    // Subtracting the shared strip drops a target tile whose only contact with the
                    // mask is the strip it shares with its left neighbour.
                    int lastX = (int)((columnLeft + 0.999 * tileSize.Width - layerMask.topLeftPosition.X - intersectionWidth) / layerMask.tileStep.Width);

                    if (firstX < 0) firstX = 0;
                    if (lastX >= tileLayer.Columns) lastX = (int)tileLayer.Columns - 1;
                    if (firstX <= lastX)
                    {
                        Length rowTop = new Length(topLeftPosition.Y.RawValue, topLeftPosition.Y.DefaultUnit);
                        // Rows advance for every j, queued or not, so rowTop always stays at the
                        // top of mask row j.
                        for (int j = 0; j < mask.GetLength(1); j++)
                        {
                            if (mask[i, j])
                            {
                                int firstY = (int)((rowTop + 0.001 * tileSize.Height - layerMask.topLeftPosition.Y) / layerMask.tileStep.Height);
                                int lastY = (int)((rowTop + 0.999 * tileSize.Height - layerMask.topLeftPosition.Y - intersectionHeight) / layerMask.tileStep.Height);
                                if (firstY < 0) firstY = 0;
                                if (lastY >= tileLayer.Rows) lastY = (int)tileLayer.Rows - 1;
                                if (firstY <= lastY)
                                    for (int x = firstX; x <= lastX; x++)
                                        for (int y = firstY; y <= lastY; y++)
                                            tileLayer.Tiles[x, y].Queued = true;
                            }
                            rowTop = rowTop + tileStep.Height;
                        }
                    }
                    columnLeft = columnLeft + tileStep.Width;
                }
            }
            finally
            {
                tileLayer.SuspendTileUpdates = false;
            }
        }
    }
}
