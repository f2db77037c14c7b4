/*
 * Checks how TransformData fits a matrix to point pairs, refuses pairs that cannot fix one, and
 * round-trips through Copy, and how an AnnotationLayer applies its transform history to its stage
 * position. Each test builds its own data and needs only the services registered in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Rendario.Common.Quantities;
using Xunit;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class TransformDataTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the services are registered again before
        /// each one runs.
        /// </summary>
        public TransformDataTests()
        {
            TestHost.RegisterServices();
        }

        /// <summary>
        /// Compares to nine decimal places because cos and sin of 90 degrees leave tiny rounding
        /// residue in the matrix.
        /// </summary>
        private static void AssertMaps(Matrix matrix, Point from, double x, double y)
        {
            var to = matrix.Transform(from);
            Assert.Equal(x, to.X, 9);
            Assert.Equal(y, to.Y, 9);
        }

        [Fact]
        public void TwoPointPairsGiveTheRotationAndTranslationTheyImply()
        {
            // The reference points turned by 90 degrees about the origin, then moved by (10, 5).
            var points = new List<PointMapping>
            {
                new PointMapping(new Point(0, 0), new Point(10, 5)),
                new PointMapping(new Point(1, 0), new Point(10, 6)),
            };

            // WPF's 90-degree rotation maps (x, y) to (-y, x), so (2, 3) becomes (-3, 2), and
            // adding (10, 5) gives (7, 7).
            AssertMaps(TransformData.CreateMatrix(points), new Point(2, 3), 7, 7);
        }

        [Fact]
        public void OnePairTranslatesAndThreePairsGiveTheFullAffineMap()
        {
            // A single pair fixes only an offset: (1, 1) to (4, -1) is a shift by (3, -2), so the
            // origin lands at (3, -2).
            var one = TransformData.CreateMatrix(new[] { new PointMapping(new Point(1, 1), new Point(4, -1)) });
            AssertMaps(one, new Point(0, 0), 3, -2);

            // x is stretched by 2 and y by 3, then moved by (1, 1): not a rotation, only three pairs can say so.
            var three = TransformData.CreateMatrix(new[]
            {
                new PointMapping(new Point(0, 0), new Point(1, 1)),
                new PointMapping(new Point(1, 0), new Point(3, 1)),
                new PointMapping(new Point(0, 1), new Point(1, 4)),
            });
            // (2, 2) is stretched to (4, 6) and moved to (5, 7).
            AssertMaps(three, new Point(2, 2), 5, 7);
        }

        [Fact]
        public void PointsOnOneLineGiveNoMatrix()
        {
            var points = new[]
            {
                new PointMapping(new Point(0, 0), new Point(0, 0)),
                new PointMapping(new Point(1, 1), new Point(1, 1)),
                new PointMapping(new Point(2, 2), new Point(2, 2)),
            };

            // All three reference points lie on the line y = x, so they do not span the plane and
            // no matrix can be solved for.
            Assert.Throws<MatrixNotInvertibleException>(() => TransformData.CreateMatrix(points));
            Matrix matrix;
            // The Try form reports the same failure by returning false, and the matrix it hands
            // back is the identity.
            Assert.False(TransformData.TryCreateMatrix(points, out matrix));
            Assert.True(matrix.IsIdentity);
        }

        [Fact]
        public void ALayersHistoryAggregatesIntoItsTransformedOrigin()
        {
            var layer = new AnnotationLayer { StagePosition = new Position { X = new Length(1), Y = new Length(2) } };
            var move = Matrix.Identity;
            move.Translate(10, 0);
            var turn = Matrix.Identity;
            turn.Rotate(90);
            layer.TransformHistory.Add(new TransformData(move, "move"));
            layer.TransformHistory.Add(new TransformData(turn, "turn"));

            // The history is applied in list order; turning first would send (1, 2) to (-2, 1) and
            // then to (8, 1).
            var origin = layer.GetTransformedOrigin();

            // (1, 2) moved to (11, 2), then turned to (-2, 11).
            Assert.Equal(-2, (double)origin.X, 9);
            Assert.Equal(11, (double)origin.Y, 9);
        }

        [Fact]
        public void SaveAndLoadKeepTheFullDoublePrecision()
        {
            // Some values differ from round ones only in far digits, such as 1 + 1e-12, so any
            // loss of precision in the copy fails the exact comparison below.
            var matrix = new Matrix(1 + 1e-12, 0.1, -0.1, 1, 123456.789012345, -0.000001234567);
            var points = new List<PointMapping> { new PointMapping(new Point(0.1, 0.2), new Point(0.3, 0.4)) };

            var copy = new TransformData(matrix, "precise", points).Copy();

            // Matrix equality compares the six doubles exactly, with no tolerance.
            Assert.Equal(matrix, copy.Transform);
            Assert.Equal("precise", copy.Description);
            // MicroscopeD holds the second point given to the PointMapping constructor.
            Assert.Equal(new Point(0.3, 0.4), copy.Points[0].MicroscopeD);
        }
    }
}
