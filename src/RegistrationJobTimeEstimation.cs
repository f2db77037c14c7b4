/*
 * Estimates registration time as the number of acquired tiles, times the tile pixel area raised to
 * the power 0.935, times a fixed coefficient in seconds. A null layer throws.
 */
using System;

namespace Rendario.Applications.Perseus.Project
{
    public static class RegistrationJobTimeEstimation
    {
        private const double RegistrationTimeCoefficient = 9e-7; // in seconds

        public static TimeSpan GetTimeEstimation(TileLayer tileLayer)
        {
            if (tileLayer != null)
            {
                int notAcquiredCount = 0;
                foreach (TileData tile in tileLayer.Tiles)
                {
                    if (!tile.Acquired)
                    {
                        notAcquiredCount++;
                    }
                }
                // Acquired tiles are the grid size minus the tiles not yet acquired; for example,
                // a 4x5 grid with 3 unacquired tiles gives 17.
                int acquiredTilesCount = Convert.ToInt32(tileLayer.Columns * tileLayer.Rows) - notAcquiredCount;
                long tileArea = tileLayer.ScanResolution.Width * tileLayer.ScanResolution.Height;
                // Example: 1000x1000 tiles give an area of 1e6, and 1e6^0.935 is about 407,380;
                // times 9e-7 that is about 0.367 s per tile, so 17 tiles take about 6.2 s.
                double regTimeInSeconds = acquiredTilesCount * Math.Pow(tileArea, 0.935) * RegistrationTimeCoefficient;
                return TimeSpan.FromSeconds(regTimeInSeconds);
            }
            else
            {
                throw new InvalidOperationException("tileLayer must not be null and its ScanResolution must be set.");
            }
        }
    }
}
