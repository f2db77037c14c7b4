// Stand-in for Maps.Common.TilingMath: where the tiles of a mosaic lie on the stage, from its grid, tile size, overlap and rotation.
using System;
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// The tiles of a grid on the stage. Stage coordinates are in metres with Y up; the origin is the centre of
    /// the grid; row 0 is the top row and column 0 the left column. Neighbouring tiles are one step apart, the
    /// step being the tile size less the overlap. A tile's area has its top-left corner as X, Y.
    /// </summary>
    public class StagePositioning
    {
        private readonly double originX;
        private readonly double originY;
        private readonly uint columns;
        private readonly uint rows;
        private readonly Length tileWidth;
        private readonly Length tileHeight;
        private readonly double stepX;
        private readonly double stepY;
        private readonly double rotationRadians;

        /// <summary>
        /// A grid of <paramref name="columns"/> x <paramref name="rows"/> tiles centred on <paramref name="origin"/>,
        /// turned counter-clockwise by <paramref name="rotation"/> about the origin (null: not turned).
        /// </summary>
        /// <remarks>
        /// The callers pass false, <see cref="PointD.NULL"/> and <see cref="PointD.NULL"/> for
        /// <paramref name="option"/>, <paramref name="firstPoint"/> and <paramref name="secondPoint"/>; this stand-in
        /// accepts them and gives them no meaning.
        /// </remarks>
        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileWidth, Length tileHeight,
            Percentage overlapHorizontal, Percentage overlapVertical, bool option, PointD firstPoint, PointD secondPoint,
            Angle rotation)
        {
            originX = origin.X.GetValue(LinearUnit.Meters);
            originY = origin.Y.GetValue(LinearUnit.Meters);
            this.columns = columns;
            this.rows = rows;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            stepX = Step(tileWidth, overlapHorizontal);
            stepY = Step(tileHeight, overlapVertical);
            rotationRadians = rotation == null ? 0 : rotation.GetValue(AngleUnit.Radians);
        }

        /// <summary>The length that <paramref name="count"/> tiles cover side by side with the given overlap (zero for no tile).</summary>
        public static Length GetTotalSize(uint count, Length tileSize, Percentage overlap)
        {
            return new Length(TotalMeters(count, tileSize, Step(tileSize, overlap)), LinearUnit.Meters);
        }

        /// <summary>The smallest number of tiles (at least 1) whose total size reaches <paramref name="totalSize"/>.</summary>
        public static uint GetTileCount(Length tileSize, Length totalSize, Percentage overlap)
        {
            var step = Step(tileSize, overlap);
            if (!(step > 0))
                throw new ArgumentOutOfRangeException(nameof(overlap), "The overlap leaves no step between tiles.");
            var steps = (totalSize.GetValue(LinearUnit.Meters) - tileSize.GetValue(LinearUnit.Meters)) / step;
            // A total size made from a whole number of tiles must give that number back, despite rounding.
            return steps > 0 ? 1 + (uint)Math.Ceiling(steps - 1e-9) : 1;
        }

        /// <summary>The area of a tile: its rotated top-left corner and the tile size.</summary>
        public RectangleLength GetTileArea(uint row, uint column)
        {
            return new RectangleLength(GetTopLeftPositionOfTile(row, column), new SizeLength(tileWidth, tileHeight));
        }

        /// <summary>The area of a tile as if the grid were not rotated.</summary>
        public RectangleLength GetTileArea_IgnoreScanRotation(uint row, uint column)
        {
            double x, y;
            GetUnrotatedTopLeft(row, column, out x, out y);
            return new RectangleLength(new PointLength(x, y, LinearUnit.Meters), new SizeLength(tileWidth, tileHeight));
        }

        /// <summary>The top-left corner of a tile, turned with the grid about the origin.</summary>
        public PointLength GetTopLeftPositionOfTile(uint row, uint column)
        {
            double x, y;
            GetUnrotatedTopLeft(row, column, out x, out y);
            double dx = x - originX, dy = y - originY;
            double cos = Math.Cos(rotationRadians), sin = Math.Sin(rotationRadians);
            return new PointLength(originX + dx * cos - dy * sin, originY + dx * sin + dy * cos, LinearUnit.Meters);
        }

        private void GetUnrotatedTopLeft(uint row, uint column, out double x, out double y)
        {
            x = originX - TotalMeters(columns, tileWidth, stepX) / 2 + column * stepX;
            y = originY + TotalMeters(rows, tileHeight, stepY) / 2 - row * stepY;
        }

        private static double TotalMeters(uint count, Length tileSize, double step)
        {
            return count == 0 ? 0 : tileSize.GetValue(LinearUnit.Meters) + (count - 1) * step;
        }

        /// <summary>The distance between neighbouring tiles in metres: tile * (1 - overlap / 100).</summary>
        private static double Step(Length tileSize, Percentage overlap)
        {
            return tileSize.GetValue(LinearUnit.Meters) * (1 - overlap.RawValue / 100);
        }
    }
}
