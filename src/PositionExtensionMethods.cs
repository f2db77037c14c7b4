namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Extension helpers for SAL.Position.
    /// </summary>
    public static class PositionExtensionMethods
    {
        /// <summary>
        /// Creates a new position instance with copies of the available values in the original.
        /// </summary>
        /// <param name="source">The original position from which a copy is to be created.</param>
        /// <returns>The copy of the original.</returns>
        public static SAL.Position Copy(this SAL.Position source)
        {
            // Copies every available axis; neither tilt nor z is skipped.
            return source.Copy(false, false);
        }

        /// <summary>
        /// Creates a new position instance with copies of the available values in the original.
        /// </summary>
        /// <param name="source">The original position from which a copy is to be created.</param>
        /// <param name="ignoreTilt">Skip the alpha tilt axis regardless of its availability.</param>
        /// <param name="ignoreZ">Skip z-axis regardless of its availability.</param>
        /// <returns>The copy of the original.</returns>
        public static SAL.Position Copy(this SAL.Position source, bool ignoreTilt, bool ignoreZ)
        {
            // Only axes the source reports as available are assigned; the others stay as a new
            // Position leaves them.
            SAL.Position result = new SAL.Position();

            // ignoreTilt skips only the alpha tilt; BT is still copied whenever the source has it.
            if (source.HasAT && !ignoreTilt)
            {
                result.AT = source.AT;
            }

            if (source.HasBT)
            {
                result.BT = source.BT;
            }

            if (source.HasR)
            {
                result.R = source.R;
            }

            if (source.HasX)
            {
                result.X = source.X;
            }

            if (source.HasY)
            {
                result.Y = source.Y;
            }

            if (source.HasZ && !ignoreZ)
            {
                result.Z = source.Z;
            }

            return result;
        }
    }
}
