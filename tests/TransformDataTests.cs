using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Xunit;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class TransformDataTests
    {
        [Fact]
        public void TwoPointPairsGiveTheRotationAndTranslationTheyImply()
        {
            // The reference points turned by 90 degrees about the origin, then moved by (10, 5).
            var points = new List<PointMapping>
            {
                new PointMapping(new Point(0, 0), new Point(10, 5)),
                new PointMapping(new Point(1, 0), new Point(10, 6)),
            };

            var matrix = TransformData.CreateMatrix(points);

            var moved = matrix.Transform(new Point(2, 3));
            Assert.Equal(7, moved.X, 9);
            Assert.Equal(7, moved.Y, 9);
        }
    }
}
