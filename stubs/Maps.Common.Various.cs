// Stand-in for Maps.Common.Various: matrix copy and inversion in double precision.
using System;
using System.Windows.Media;

namespace Maps.Common.Various
{
    public static class MatrixExtensions
    {
        public static Matrix Clone(this Matrix matrix)
        {
            return new Matrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY);
        }

        public static bool HasInverse64(this Matrix matrix)
        {
            return Determinant(matrix) != 0;
        }

        public static Matrix Invert64(this Matrix matrix)
        {
            var det = Determinant(matrix);
            if (det == 0)
                throw new InvalidOperationException("The matrix is not invertible.");
            return new Matrix(matrix.M22 / det, -matrix.M12 / det, -matrix.M21 / det, matrix.M11 / det,
                (matrix.M21 * matrix.OffsetY - matrix.M22 * matrix.OffsetX) / det,
                (matrix.M12 * matrix.OffsetX - matrix.M11 * matrix.OffsetY) / det);
        }

        private static double Determinant(Matrix matrix)
        {
            return matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21;
        }
    }
}
