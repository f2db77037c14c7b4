// Stand-in for Maps.Common.Types: comparisons of floating point numbers.
using System;

namespace Maps.Common.Types
{
    public static class Decimal
    {
        public static bool DoubleEqualsWithDelta(double a, double b, double delta = 1e-10)
        {
            return Math.Abs(a - b) <= delta;
        }

        /// <summary>Whether a and b have the same first <paramref name="decimals"/> decimals.</summary>
        public static bool DoubleEqualsWithPrecision(double a, double b, int decimals)
        {
            var scale = Math.Pow(10, decimals);
            return Math.Floor(a * scale) == Math.Floor(b * scale);
        }
    }
}
