/*
 * Estimates stitch time as a 3-second floor plus tile count times tile pixel area times a fixed
 * coefficient in seconds, and multiplies the whole result by 1.2 when brightness normalization is
 * on. A null layer throws.
 */
using System;

namespace Rendario.Applications.Perseus.Project
{
    public static class StitchJobTimeEstimation
    {
        const int MinimumStitchTimeInSeconds = 3;
        private const double StitchingTimeCoefficient = 1.6e-7; // in seconds
        private const double BrightnessNormalizationCoefficient = 1.2;

        public static TimeSpan GetTimeEstimation(TileLayer tileLayer, bool normalizeBrightess)
        {
            if (tileLayer != null)
            {
                // Columns * Rows is converted to int first and then widened to long.
                long tilesCount = Convert.ToInt32(tileLayer.Columns * tileLayer.Rows);
                long tileArea = tileLayer.ScanResolution.Width * tileLayer.ScanResolution.Height;
                // Example: a 10x10 grid of 2048x1536 tiles gives 100 * 3,145,728 * 1.6e-7, about
                // 50.3 s, plus 3, about 53.3 s; with normalization that becomes about 64.0 s.
                double stitchTimeInSeconds = MinimumStitchTimeInSeconds + (tilesCount * tileArea * StitchingTimeCoefficient);
                if (normalizeBrightess)
                {
                    // The multiplier also scales the floor, so the minimum becomes 3.6 s.
                    stitchTimeInSeconds *= BrightnessNormalizationCoefficient;
                }
                return TimeSpan.FromSeconds(stitchTimeInSeconds);
            }
            else
            {
                throw new InvalidOperationException("tileLayer must not be null and its ScanResolution must be set.");
            }
        }
    }
}
