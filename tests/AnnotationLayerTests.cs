/*
 * Tests for annotation, detected-grid-square and measurement layers: how each works out its
 * visible bounds on the stage, how permissions and shapes decide what may be dragged, and how
 * layers are copied, imported from a saved file, cloned between projects and read back from
 * serialized XML. Stage positions are built from Rendario.Common.Quantities values in metres,
 * while sizes and layer angles use Rendario.Types, so the helpers at the top turn plain test
 * numbers into both kinds. Several expected values are worked out by hand in the comments beside
 * the assertions, and the TileLayer helpers fix one 200 um layer at (1, 2) mm that the grid-square
 * tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.VectorGraphics;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;
using DataContractSerializer = Maps.Common.Utils.DataContractSerializer;
using Position = Rendario.Applications.SAL.Position;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using QLength = Rendario.Common.Quantities.Length;
using QAngle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class AnnotationLayerTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the services are registered
        /// again before every test runs.
        /// </summary>
        public AnnotationLayerTests()
        {
            TestHost.RegisterServices();
        }

        /// <summary>
        /// Builds a stage position in metres. The r axis is given in degrees and converted by the
        /// quantity constructor, while at is passed straight through as radians. A null z, r or at
        /// gives a position without that axis.
        /// </summary>
        private static Position At(double x, double y, double? z = null, double? r = null, double? at = null)
        {
            return new Position(new QLength(x), new QLength(y), z == null ? null : new QLength(z.Value),
                r == null ? null : new QAngle(r.Value, Rendario.Common.Quantities.AngleUnit.Degrees), at == null ? null : new QAngle(at.Value));
        }

        private static SizeLength Size(double width, double height) => new SizeLength(new Length(width), new Length(height));

        /// <summary>
        /// Compares metre values to 12 decimal places. The rotation is compared, as the RawValue of
        /// the rectangle's angle, to 9 places and only when one is given, so callers can check
        /// position and size alone.
        /// </summary>
        private static void AssertRect(FovRectangle r, double x, double y, double width, double height, double? rotation = null)
        {
            Assert.Equal(x, r.X.Meters, 12);
            Assert.Equal(y, r.Y.Meters, 12);
            Assert.Equal(width, r.Width.Meters, 12);
            Assert.Equal(height, r.Height.Meters, 12);
            if (rotation != null)
                Assert.Equal(rotation.Value, r.RotationAngle.ToRendarioType().RawValue, 9);
        }

        /// <summary>
        /// Writes the layer with the data-contract serializer into a file in a fresh folder. The
        /// using block closes the stream before the import delegate reads the file back from that
        /// path.
        /// </summary>
        private static T SaveAndImport<T>(object layer, Func<string, T> import)
        {
            var file = Path.Combine(TestHost.NewFolder(), "layer.xml");
            using (var stream = File.Create(file))
                DataContractSerializer.Serialize(stream, layer);
            return import(file);
        }

        [Fact]
        public void AnAreaCoversItsSizeAboutItsPositionAndItsPermissionsSayHowItMayBeDragged()
        {
            // The position's r of 30 degrees and the LayerRotation of 10 degrees end up in
            // different places: the bounds' Angle and the rectangle's RotationAngle, checked
            // separately below.
            var area = new AnnotationLayer { StagePosition = At(1e-3, 2e-3, r: 30), Size = Size(4e-6, 2e-6), IsArea = true };
            area.LayerRotation = new Angle(10, AngleUnit.Degrees);

            var bounds = area.GetVisibleBounds();
            AssertRect(bounds, 1e-3, 2e-3, 4e-6, 2e-6, 10);
            Assert.Equal(30, bounds.Angle.ToRendarioType().RawValue, 9);

            // The area takes the other layer's position and size but keeps its own layer rotation
            // of 10 degrees.
            area.Resize(new AnnotationLayer { StagePosition = At(5e-3, 6e-3), Size = Size(8e-6, 1e-6) }, true, true, false, null);
            AssertRect(area.GetVisibleBounds(), 5e-3, 6e-3, 8e-6, 1e-6, 10);

            // A new area allows moving, resizing and rotating; each Permissions value below then
            // switches these independently.
            Assert.True(area.CanMove && area.CanResize && area.CanRotate);
            area.Permissions = LayerPermission.Move;
            Assert.True(area.CanMove);
            Assert.False(area.CanResize);
            Assert.False(area.CanRotate);
            area.Permissions = LayerPermission.Resize | LayerPermission.Rotate;
            Assert.False(area.CanMove);
            Assert.True(area.CanResize && area.CanRotate);
            // A point of interest, or an area drawn by shapes, has no size to drag.
            area.IsArea = false;
            Assert.False(area.CanResize);
            area.IsArea = true;
            area.VectorGraphics.Add(new CrossHairObject(new Point(0, 0), 1e-6));
            Assert.False(area.CanResize);
        }

        [Fact]
        public void AnAreaWhoseRotationWasNeverSetStandsUpright()
        {
            var area = new AnnotationLayer { StagePosition = At(0.6e-3, 0.9e-3), Size = Size(20e-6, 10e-6), IsArea = true };

            var bounds = area.GetVisibleBounds();
            // With no rotation on the stage or in the layer, the rectangle is centred on the
            // position. For example, 20 x 10 um around (0.6, 0.9) mm gives x from 0.59 to 0.61 mm
            // and y from 0.895 to 0.905 mm, which the corner checks confirm.
            AssertRect(bounds, 0.6e-3, 0.9e-3, 20e-6, 10e-6, 0);
            var corners = bounds.GetTransformedCorners();
            Assert.Equal(0.59e-3, corners.Min(c => c.X), 12);
            Assert.Equal(0.61e-3, corners.Max(c => c.X), 12);
            Assert.Equal(0.895e-3, corners.Min(c => c.Y), 12);
            Assert.Equal(0.905e-3, corners.Max(c => c.Y), 12);
        }

        [Fact]
        public void AnAnnotationWithShapesIsBoundedByTheirUnionAroundItsPosition()
        {
            var annotation = new AnnotationLayer { StagePosition = At(1e-3, 2e-3, r: 30), Size = Size(1, 1) };
            annotation.VectorGraphics.Add(new RectangleObject(new Point(0, 0), 10e-6, 4e-6));
            // A Bezier arc from (0, 0) to (10, 0) um whose control points at y = 10 um pull it up to 7.5 um.
            annotation.VectorGraphics.Add(new CurveObject(new[] { new Point(0, 0), new Point(0, 10e-6), new Point(10e-6, 10e-6), new Point(10e-6, 0) }));
            // The expected bounds take this ellipse as spanning x from -5 to -3 um and y from -6
            // to -4 um, so it sets the left and bottom edges of the union.
            annotation.VectorGraphics.Add(new EllipseObject(new Point(-4e-6, -5e-6), 2e-6, 2e-6));

            // x from -5 to 10 um, y from -6 to 7.5 um around the stage position.
            AssertRect(annotation.GetVisibleBounds(), 1e-3 + 2.5e-6, 2e-3 + 0.75e-6, 15e-6, 13.5e-6);
            // The union's centre (2.5, 0.75) um is the offset added to the stage position above,
            // and the shapes leave the bounds' Angle at the position's 30 degrees.
            Assert.Equal(30, annotation.GetVisibleBounds().Angle.ToRendarioType().RawValue, 9);
            // A copy carries the shapes over, so its bounds match the original's.
            AssertRect(((AnnotationLayer)annotation.Copy()).GetVisibleBounds(), 1e-3 + 2.5e-6, 2e-3 + 0.75e-6, 15e-6, 13.5e-6);

            // Shapes that cover nothing leave a point at the stage position, not the area's size.
            var empty = new AnnotationLayer { StagePosition = At(1e-3, 2e-3), Size = Size(1, 1) };
            empty.VectorGraphics.Add(new PolyLineObject(new Point[0]));
            AssertRect(empty.GetVisibleBounds(), 1e-3, 2e-3, 0, 0);
        }

        [Fact]
        public void AnAnnotationIsCopiedImportedAndClonedWithItsAcquisitionParameters()
        {
            // Besides x and y, the position sets z, r of 30 degrees and 0.1 rad on the last axis;
            // the import below is expected to equal a position with only x, y and r.
            var annotation = new AnnotationLayer { StagePosition = At(1e-3, 2e-3, 5e-6, 30, 0.1), Size = Size(4e-6, 2e-6), Notes = "grain" };
            annotation.AcquisitionParameters["dwell"] = 2.5;
            // The child layer is there to show that a copy does not take children along.
            annotation.Layers.Add(new AnnotationLayer());

            var copy = (AnnotationLayer)annotation.Copy();
            Assert.NotEqual(annotation.Guid, copy.Guid);
            Assert.Equal(copy.Guid.ToString(), copy.MetaDataLocation);
            Assert.Empty(copy.Layers);
            Assert.Equal("grain", copy.Notes);
            Assert.Equal(2.5, copy.AcquisitionParameters["dwell"]);
            Assert.Equal(annotation.StagePosition, copy.StagePosition);
            // The loaded parameters are live: a change is told under the parameter's name.
            var changes = new List<string>();
            copy.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            copy.AcquisitionParameters["focus"] = 1.0;
            Assert.Equal(new[] { "AcquisitionParameters:focus" }, changes);

            var imported = SaveAndImport(annotation, AnnotationLayer.Import);
            Assert.Equal(2.5, imported.AcquisitionParameters["dwell"]);
            Assert.Equal(At(1e-3, 2e-3, r: 30), imported.StagePosition);
            Assert.Throws<FileNotFoundException>(() => AnnotationLayer.Import(Path.Combine(TestHost.NewFolder(), "none.xml")));

            var source = new PerseusProject(TestHost.NewFolder());
            var target = new PerseusProject(TestHost.NewFolder());
            var progress = new List<double>();
            annotation.CloneProgressChanged += (s, e) => progress.Add(e.Value);
            // Without a metadata folder the clone is a copy.
            var bare = (AnnotationLayer)annotation.Clone(source, target, null, CancellationToken.None);
            Assert.NotEqual(annotation.Guid, bare.Guid);
            Assert.Empty(progress);

            // GetMetaDataLocation gives the annotation's folder under the source project. Once
            // that folder exists with a file in it, Clone copies it into the target under the
            // clone's Guid and reports progress that ends at 100.
            var metadata = Directory.CreateDirectory(annotation.GetMetaDataLocation(source.FileSystemLocation)).FullName;
            File.WriteAllText(Path.Combine(metadata, "stage.txt"), "x");
            var clone = (AnnotationLayer)annotation.Clone(source, target, null, CancellationToken.None);
            Assert.Equal("x", File.ReadAllText(Path.Combine(target.FileSystemLocation, clone.Guid.ToString(), "stage.txt")));
            Assert.Equal(100, progress.Last());
            Assert.Equal(2.5, clone.AcquisitionParameters["dwell"]);
        }

        /// <summary>
        /// Builds a detected square from metres with both constructor angles zero, then sets its
        /// RotationAngle in degrees through the plugin angle type. x and y are the square's centre
        /// in the tile layer's coordinates, the frame that OnStage reads.
        /// </summary>
        private static FovRectangle Square(double x, double y, double width, double height, double rotation)
        {
            var square = new FovRectangle(Base.Types.Length.FromMeters(x), Base.Types.Length.FromMeters(y),
                Base.Types.Length.FromMeters(width), Base.Types.Length.FromMeters(height), new Base.Types.Angle(), new Base.Types.Angle());
            square.RotationAngle = new Angle(rotation, AngleUnit.Degrees).ToPluginType();
            return square;
        }

        /// <summary>A 2 x 2 tile layer of 100 um tiles without overlap, centred on (1, 2) mm and turned by 30 degrees.</summary>
        private static TileLayer Scan(double? stageRotation = null)
        {
            // Two 100 um tiles each way with no overlap make the layer 200 um square, the size the
            // grid-square bounds are checked against. stageRotation fills only the position's r
            // axis; the 30-degree turn comes from LayerRotation.
            return new TileLayer(2, 2)
            {
                DisplayName = "Scan",
                ScanResolution = new ScanResolution(100, 100),
                TileHfw = new Length(100e-6),
                OverlapHorizontal = new Percentage(0),
                OverlapVertical = new Percentage(0),
                LayerRotation = new Angle(30, AngleUnit.Degrees),
                StagePosition = At(1e-3, 2e-3, 5e-6, stageRotation),
            };
        }

        /// <summary>Layer coordinates (from the top left corner, Y down) on the stage of <see cref="Scan"/>.</summary>
        private static Point OnStage(double x, double y)
        {
            // Moves the point so the layer centre (100, 100) um becomes the origin with Y up,
            // turns it by 30 degrees, then moves it to (1, 2) mm. For example, the corner (0, 0)
            // becomes (-100, 100) um before the turn.
            var toStage = Matrix.Identity;
            toStage.Rotate(30);
            toStage.Translate(1e-3, 2e-3);
            return toStage.Transform(new Point(x - 100e-6, 100e-6 - y));
        }

        [Fact]
        public void DetectedSquaresBecomeHiddenAreasOnTheStage()
        {
            var scan = Scan();
            var squares = new GridSquaresLayer(scan, new[] { Square(30e-6, 20e-6, 10e-6, 20e-6, 15), Square(150e-6, 120e-6, 40e-6, 20e-6, 0) });

            Assert.Equal("Squares detected for Scan", squares.DisplayName);
            // The detected layer is bounded by the whole tile layer, 200 um square about (1, 2) mm
            // at 30 degrees, not by the squares it holds.
            AssertRect(squares.GetVisibleBounds(), 1e-3, 2e-3, 200e-6, 200e-6, 30);
            // A round trip through a LayerGroup shows that the bounds come back unchanged after
            // serialization.
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, new LayerGroup { Layers = { squares } });
                stream.Position = 0;
                var loaded = DataContractSerializer.Deserialize<LayerGroup>(stream).Layers.Single();
                AssertRect(((GridSquaresLayer)loaded).GetVisibleBounds(), 1e-3, 2e-3, 200e-6, 200e-6, 30);
            }
            Assert.Equal(2, squares.Layers.Count);
            var first = (AnnotationLayer)squares.Layers[0];
            var centre = OnStage(30e-6, 20e-6);
            // The area keeps the square's own rotation of 15 degrees; the layer's 30 degrees is
            // not added to it, though the centre is turned onto the stage.
            AssertRect(first.GetVisibleBounds(), centre.X, centre.Y, 10e-6, 20e-6, 15);
            // Each square takes z from the tile layer's position (5 um).
            Assert.Equal(5e-6, (double)first.StagePosition.Z, 12);
            Assert.Equal("Square 1", first.DisplayName);
            Assert.True(first.IsArea && first.HiddenInTreeview);
            Assert.Equal(LayerPermission.NotSelectable, first.Permissions);

            // The second square is not turned in the layer: its corners are the layer corners on the stage.
            var corners = new[] { OnStage(130e-6, 110e-6), OnStage(170e-6, 110e-6), OnStage(170e-6, 130e-6), OnStage(130e-6, 130e-6) };
            Assert.Equal(4, squares.DetectedGridsPoints[1].Count);
            foreach (var point in squares.DetectedGridsPoints[1])
                Assert.Contains(corners, c => (c - point).Length < 1e-12);

            // Children start lime, and setting the parent's Color passes the new colour to every
            // child.
            Assert.All(squares.Layers, l => Assert.Equal(System.Drawing.Color.Lime, ((AnnotationLayer)l).Color));
            squares.Color = System.Drawing.Color.Red;
            Assert.All(squares.Layers, l => Assert.Equal(System.Drawing.Color.Red, ((AnnotationLayer)l).Color));
        }

        [Fact]
        public void SquaresFollowTheAlignmentOfTheTileLayer()
        {
            var scan = Scan();
            var shift = Matrix.Identity;
            shift.Translate(1e-3, 0);
            // A 1 mm shift in x is recorded as an alignment step on the tile layer.
            scan.TransformHistory.Add(new TransformData(shift, "align"));

            var square = (AnnotationLayer)new GridSquaresLayer(scan, new[] { Square(30e-6, 20e-6, 10e-6, 20e-6, 15) }).Layers.Single();

            // The square moves with the layer's alignment, as the layer's origin does.
            var centre = OnStage(30e-6, 20e-6);
            AssertRect(square.GetVisibleBounds(), centre.X + 1e-3, centre.Y, 10e-6, 20e-6, 15);
            // The layer's origin moves by the same step, from x = 1 mm to 2 mm.
            Assert.Equal(2e-3, (double)scan.GetTransformedOrigin().X, 12);
        }

        [Fact]
        public void SquaresFromBeforeVersion39AreBoundedByTheirChildren()
        {
            // Rotation is zeroed both on the stage and in the layer, so the bounds read from the
            // old format are axis-aligned and simple to work out.
            var scan = Scan(0);
            scan.LayerRotation = new Angle(0, AngleUnit.Degrees);
            var group = new LayerGroup();
            group.Layers.Add(new GridSquaresLayer(scan, new[] { Square(30e-6, 20e-6, 10e-6, 20e-6, 0), Square(150e-6, 120e-6, 40e-6, 20e-6, 0) }));
            string xml;
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, group);
                xml = Encoding.UTF8.GetString(stream.ToArray());
            }
            // Older files have the centre of the tile layer instead of its bounds.
            xml = Regex.Replace(xml, "<gridBounds .*?</gridBounds>", "");
            // The nil parentCenter is replaced by one holding (1, 2) mm as raw metre values. The
            // replacement carries over the namespace declaration the nil element held, which the
            // inserted b: elements rely on.
            xml = Regex.Replace(xml, "<parentCenter i:nil=\"true\" (xmlns:\\w+)=\"([^\"]+)\"/>",
                "<parentCenter $1=\"$2\"><b:X><b:rawValue>0.001</b:rawValue></b:X><b:Y><b:rawValue>0.002</b:rawValue></b:Y></parentCenter>");

            // The squares span x 25 to 35 and 130 to 170 um and y 10 to 30 and 110 to 130 um of
            // the layer. The union's centre (97.5, 70) um from the top left corner becomes 0.9 mm
            // + 97.5 um and 2.1 mm - 70 um, because Y points down in the layer and up on the
            // stage.
            LayerGroup loaded;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                loaded = DataContractSerializer.Deserialize<LayerGroup>(stream);

            // From x = 25 to 170 um and y = 10 to 130 um of the layer, whose top left corner is (0.9, 2.1) mm.
            AssertRect(((GridSquaresLayer)loaded.Layers[0]).GetVisibleBounds(), 0.9e-3 + 97.5e-6, 2.1e-3 - 70e-6, 145e-6, 120e-6, 0);
        }

        private static PointLength P(double x, double y) => new PointLength(x, y, LinearUnit.Meters);

        [Fact]
        public void MeasurementPointsFollowTheLayersAlignment()
        {
            var layer = new MeasurementLayer(MeasurementType.Distance, new List<PointLength> { P(1e-3, 2e-3), P(3e-3, 1e-3) });
            layer.StagePosition = At(5e-3, 6e-3);
            var turn = Matrix.Identity;
            turn.Rotate(90);
            turn.Translate(1e-3, 0);
            // Rotate is applied before Translate, so each point is turned by 90 degrees first and
            // then moved 1 mm in x.
            layer.TransformHistory.Add(new TransformData(turn, "align"));

            // (x, y) turned to (-y, x), then moved by 1 mm.
            Assert.Equal(-1e-3, layer.MeasurementPoints[0].X.RawValue, 12);
            Assert.Equal(1e-3, layer.MeasurementPoints[0].Y.RawValue, 12);
            Assert.Equal(0, layer.MeasurementPoints[1].X.RawValue, 12);
            Assert.Equal(3e-3, layer.MeasurementPoints[1].Y.RawValue, 12);
            // The bounds come from the points before alignment: x from 1 to 3 mm and y from 1 to 2
            // mm give the centre (2, 1.5) mm and a 2 x 1 mm size. The stage position (5, 6) mm is
            // not added.
            AssertRect(layer.GetVisibleBounds(), 2e-3, 1.5e-3, 2e-3, 1e-3, 0);

            // Points set on the aligned layer are taken back to the original frame, however many there are.
            layer.MeasurementPoints = new List<PointLength> { P(1e-3, 0), P(1e-3, 4e-3), P(1e-3, 2e-3) };
            // That gives bounds centred on (2, 0) mm, 4 mm wide and with no height.
            AssertRect(layer.GetVisibleBounds(), 2e-3, 0, 4e-3, 0, 0);
            // With the alignment cleared, MeasurementPoints give back the stored points in the
            // original frame.
            layer.TransformHistory.Clear();
            Assert.Equal(4e-3, layer.MeasurementPoints[1].X.RawValue, 12);
            Assert.Equal(2e-3, layer.MeasurementPoints[2].X.RawValue, 12);

            // The import gets a new Guid but keeps the type, the points and the stage position.
            var imported = SaveAndImport(layer, MeasurementLayer.Import);
            Assert.NotEqual(layer.Guid, imported.Guid);
            Assert.Equal(MeasurementType.Distance, imported.MeasurementType);
            AssertRect(imported.GetVisibleBounds(), 2e-3, 0, 4e-3, 0, 0);
            Assert.Equal(4e-3, imported.Measurement.PointList[1].X.RawValue, 12);
            Assert.Equal(5e-3, (double)imported.StagePosition.X, 12);

            var progress = new List<double>();
            layer.CloneProgressChanged += (s, e) => progress.Add(e.Value);
            // Clone accepts null projects here and raises progress twice, whereas the annotation
            // clone without a metadata folder raised none.
            var clone = (MeasurementLayer)layer.Clone(null, null, null, CancellationToken.None);
            Assert.NotEqual(layer.Guid, clone.Guid);
            Assert.Equal(4e-3, clone.MeasurementPoints[1].X.RawValue, 12);
            Assert.Equal(6e-3, (double)clone.StagePosition.Y, 12);
            Assert.Equal(2, progress.Count);
        }
    }
}
