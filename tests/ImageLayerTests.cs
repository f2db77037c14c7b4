/*
 * Tests that load TIFF, PNG and raw files into image layers and check the calibration, bounds,
 * alignment, cloning, clearing and save/load round trips. Each test writes its input files into a
 * fresh folder, builds an ImageLayer, LargeImageLayer or ImagePyramidLayer from them, and asserts
 * what the layer reports. The constructor registers the host services and a TIFF metadata service
 * before any layer is built, because the calibration tests read TIFF tags through that service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Maps.Common.Services;
using Maps.Common.Services.Metadata;
using Maps.Common.Services.Metadata.Interfaces;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using Color = System.Drawing.Color;
using Position = Rendario.Applications.SAL.Position;
using TypesAngle = Rendario.Types.Angle;
using TypesLength = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class ImageLayerTests
    {
        /// <summary>
        /// Each test class instance gets its own folder, so files written by one test never collide
        /// with another's.
        /// </summary>
        private readonly string folder = TestHost.NewFolder();

        /// <summary>
        /// Runs before every test: TiffMetadataService must be registered so that layers can read
        /// the INI and XML tags written into the test TIFFs.
        /// </summary>
        public ImageLayerTests()
        {
            TestHost.RegisterServices();
            MapsServices.RegisterService<IMetadataService>(new TiffMetadataService());
        }

        /// <summary>
        /// Fills every pixel of a new bitmap with one colour and saves it as PNG in the test
        /// folder; the returned full path is what LargeImageLayer takes.
        /// </summary>
        private string WritePng(string name, int width, int height, Color colour)
        {
            var path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, colour);
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Reads a pixel of a grey image and asserts that its R, G and B are equal before returning
        /// R as the grey value, so a colour result fails here instead of giving a wrong number.
        /// </summary>
        private static int Grey(ImageLayer layer, int x, int y)
        {
            var pixel = ((Bitmap)layer.Image).GetPixel(x, y);
            Assert.True(pixel.R == pixel.G && pixel.G == pixel.B);
            return pixel.R;
        }

        /// <summary>
        /// INI text stored in a TIFF tag: the Beam entry selects the EBeam section, which holds the
        /// field width, the six stage coordinates and the scan rotation in radians.
        /// </summary>
        private const string Ini = "[User]\r\nUser=ada\r\n[Beam]\r\nBeam=EBeam\r\n[EBeam]\r\nHFW=0.0004\r\nStageX=0.001\r\nStageY=-0.002\r\n" +
                                   "StageZ=0.004\r\nStageR=0.5\r\nStageTa=0.1\r\nStageTb=-0.2\r\nScanRotation=0.25\r\n";

        [Fact]
        public void AnImageLayerLoadsEightAndSixteenBitTiffsAndCommonImages()
        {
            // Four pixels per row and eight values give a 4 by 2 image in 8 bits.
            TestHost.WriteTiff(Path.Combine(folder, "eight.tif"), 4, 8, new[] { 0, 10, 200, 255, 1, 2, 3, 4 });
            // Three 16-bit values: 1000 maps to 0, 3000 to 255, and 2000 to (2000 - 1000) / 2000 *
            // 255 = 127.5, which the asserts expect to round to 128.
            TestHost.WriteTiff(Path.Combine(folder, "sixteen.tiff"), 3, 16, new[] { 1000, 2000, 3000 });
            WritePng("colour.png", 2, 3, Color.FromArgb(200, 100, 50));

            var eight = new ImageLayer(folder, "eight.tif");
            var sixteen = new ImageLayer(folder, "sixteen.tiff");
            var png = new ImageLayer(folder, "colour.png");

            Assert.Equal("eight.tif", eight.DisplayName);
            // The size comes from the written width and the number of values: 8 values at width 4
            // give 2 rows.
            Assert.Equal(new Size(4, 2), eight.ImageSize);
            Assert.Equal(new[] { 0, 10, 200, 255, 1 }, new[] { Grey(eight, 0, 0), Grey(eight, 1, 0), Grey(eight, 2, 0), Grey(eight, 3, 0), Grey(eight, 0, 1) });
            // 16 bits are stretched over their real range, 1000..3000, into 8 bits.
            Assert.Equal(new[] { 0, 128, 255 }, new[] { Grey(sixteen, 0, 0), Grey(sixteen, 1, 0), Grey(sixteen, 2, 0) });
            Assert.Equal(new Size(2, 3), png.ImageSize);
            // A PNG keeps its colour; only the TIFF paths are checked as grey.
            Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), ((Bitmap)png.Image).GetPixel(1, 2).ToArgb());

            // A field width of 4 mm over a 4 by 2 image gives 2 mm of height, which the bounds and
            // TotalVfw asserts below expect.
            eight.HorizontalFieldWidth = new TypesLength(4, Rendario.Types.LinearUnit.Millimeters);
            eight.StagePosition = new Position { X = new Length(0.01), Y = new Length(-0.02) };
            var bounds = eight.GetVisibleBounds();
            Assert.Equal(0.004, bounds.Width.Meters, 12);
            Assert.Equal(0.002, bounds.Height.Meters, 12);
            // The bounds take their X and Y straight from the stage position, not from a centre
            // shifted by half the size.
            Assert.Equal(0.01, bounds.X.Meters, 12);
            Assert.Equal(-0.02, bounds.Y.Meters, 12);
            Assert.Equal(0.002, eight.TotalVfw.RawValue, 12);
            // A file that is not there fails in the constructor, not later when the image is used.
            Assert.Throws<FileNotFoundException>(() => new ImageLayer(folder, "missing.tif"));
        }

        [Fact]
        public void TheCalibrationComesFromTheTiffsIniTag()
        {
            // The same two-pixel image with and without the INI tag, so every difference below
            // comes from the tag alone.
            TestHost.WriteTiff(Path.Combine(folder, "calibrated.tif"), 2, 8, new[] { 1, 2 }, Ini);
            TestHost.WriteTiff(Path.Combine(folder, "plain.tif"), 2, 8, new[] { 1, 2 });

            var calibrated = new ImageLayer(folder, "calibrated.tif");
            var plain = new ImageLayer(folder, "plain.tif");
            // A pyramid built from a TIFF path reads the same calibration as an ImageLayer of that
            // file.
            var pyramid = new ImagePyramidLayer("pyramid", false, Path.Combine(folder, "calibrated.tif"));

            Assert.Equal(0.0004, calibrated.HorizontalFieldWidth.RawValue, 12);
            var position = calibrated.StagePosition;
            Assert.Equal(new[] { 0.001, -0.002, 0.004, 0.5, 0.1, -0.2 },
                new double[] { position.X, position.Y, position.Z, position.R, position.AT, position.BT });
            // The scan rotation is stored in radians in the INI text but read back in degrees:
            // 0.25 rad * 180 / pi is about 14.32 degrees.
            Assert.Equal(0.25 * 180 / Math.PI, calibrated.LayerRotation.RawValue, 9);
            // Reading a calibration is enough to mark the layer aligned; no transform is needed.
            Assert.True(calibrated.IsAligned);

            // Without a tag every calibration value stays at zero or empty and the layer is not
            // aligned.
            Assert.Equal(0, plain.HorizontalFieldWidth.RawValue);
            Assert.Equal(Position.Empty, plain.StagePosition);
            Assert.Equal(0, plain.LayerRotation.RawValue);
            Assert.False(plain.IsAligned);

            // A pyramid made from a TIFF takes its calibration too.
            Assert.Equal(0.0004, pyramid.HorizontalFieldWidth.RawValue, 12);
            Assert.Equal(calibrated.StagePosition, pyramid.StagePosition);
            Assert.True(pyramid.IsAligned);
        }

        [Fact]
        public void TheXmlMetadataOfATiffComesBeforeItsIniTag()
        {
            // XML metadata that disagrees with the INI text on field width, position and rotation,
            // so the asserts can tell which source wins.
            var metadata = new MetadataQuantified
            {
                Optics = new OpticsQuantified { FullScanFieldOfView = new FieldOfViewQuantified { X = new TypesLength(0.003) } },
                StageSettings = new StageSettingsQuantified
                {
                    StagePosition = new StagePositionQuantified { X = new Length(0.1), Y = new Length(0.2), Z = new Length(0.3), Rotation = new Angle(1) },
                },
                ScanSettings = new ScanSettingsQuantified { ScanRotation = new TypesAngle(30, Rendario.Types.AngleUnit.Degrees) },
            };
            string xml;
            // The metadata is serialized with DataContractSerializer into a string, which is the
            // form the TIFF writer stores as a tag.
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = System.Xml.XmlWriter.Create(writer))
                    new System.Runtime.Serialization.DataContractSerializer(typeof(MetadataQuantified)).WriteObject(xmlWriter, metadata);
                xml = writer.ToString();
            }
            // The file carries both the INI text and the XML; the asserts expect the XML values.
            TestHost.WriteTiff(Path.Combine(folder, "xml.tif"), 2, 8, new[] { 1, 2 }, Ini, xml);

            var layer = new ImageLayer(folder, "xml.tif");

            Assert.Equal(0.003, layer.HorizontalFieldWidth.RawValue, 12);
            // Only X, Y, Z and R come from the XML; the INI tilt values are not merged in, as the
            // HasAT assert shows.
            Assert.Equal(new double[] { 0.1, 0.2, 0.3, 1 }, new double[] { layer.StagePosition.X, layer.StagePosition.Y, layer.StagePosition.Z, layer.StagePosition.R });
            Assert.False(layer.StagePosition.HasAT);
            // The XML rotation is given in degrees and is read back as 30, with no radian
            // conversion.
            Assert.Equal(30, layer.LayerRotation.RawValue, 9);
            Assert.True(layer.IsAligned);
        }

        [Fact]
        public void ALargeImageLayerLoadsTiffRawAndCommonImages()
        {
            // A 16-bit TIFF of 4 by 2 pixels with no calibration tag.
            TestHost.WriteTiff(Path.Combine(folder, "wide.tif"), 4, 16, new[] { 0, 1, 2, 3, 4, 5, 6, 7 });
            var raw = Path.Combine(folder, "scan.raw");
            // A raw file starts with three 32-bit integers (width 3, height 6 and 8, read here as
            // the bit depth) followed by 3 * 6 pixel bytes.
            using (var writer = new BinaryWriter(File.Create(raw)))
            {
                writer.Write(3);
                writer.Write(6);
                writer.Write(8);
                writer.Write(new byte[3 * 6]);
            }
            var png = WritePng("photo.png", 5, 5, Color.Red);

            // LargeImageLayer takes either a folder and file name or a full path; all three forms
            // are used.
            var tiff = new LargeImageLayer(folder, "wide.tif");
            var stream = new LargeImageLayer(raw);
            var common = new LargeImageLayer(png);
            Assert.Throws<FileNotFoundException>(() => new LargeImageLayer(folder, "missing.raw"));

            // Unlike ImageLayer, LargeImageLayer drops the file extension from its display name.
            Assert.Equal(new[] { "wide", "scan", "photo" }, new[] { tiff.DisplayName, stream.DisplayName, common.DisplayName });
            Assert.Equal(new[] { 4, 2, 3, 6, 5, 5 },
                new[] { tiff.LargeImage.Width, tiff.LargeImage.Height, stream.LargeImage.Width, stream.LargeImage.Height, common.LargeImage.Width, common.LargeImage.Height });
            // With no calibration the TIFF layer reports a field width of 1 mm; its vertical width
            // follows the aspect ratio, 0.001 * 2 / 4 = 0.0005.
            Assert.Equal(0.001, tiff.HorizontalFieldWidth.RawValue, 12);
            Assert.Equal(0.0005, tiff.VerticalFieldWidth.RawValue, 12);
            // The raw layer uses the same 1 mm width, so 3 by 6 pixels give 0.001 * 6 / 3 = 0.002
            // m of height.
            Assert.Equal(0.002, stream.VerticalFieldWidth.RawValue, 12);
            Assert.Equal(0.002, stream.TotalVfw.RawValue, 12);
            var bounds = stream.GetVisibleBounds();
            Assert.Equal(0.002, bounds.Height.Meters, 12);

            // An uncalibrated large layer becomes aligned with a transform and stops being aligned
            // once the transform history is emptied.
            Assert.False(tiff.IsAligned);
            tiff.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 5, 5), "move"));
            Assert.True(tiff.IsAligned);
            tiff.TransformHistory.Clear();
            Assert.False(tiff.IsAligned);
            // With the NavCam source the layer stays aligned after the history is emptied; adding
            // and clearing a transform makes the layer recompute its alignment.
            stream.Source = LargeImageLayer.ImageSource.NavCam;
            stream.TransformHistory.Add(new TransformData(Matrix.Identity, "none"));
            stream.TransformHistory.Clear();
            Assert.True(stream.IsAligned);
        }

        [Fact]
        public void AnImagePyramidLayerKeepsItsPlanesAndClonesIntoAnotherProject()
        {
            // The pyramid name ends in .tif, but the display name drops it, as the next asserts
            // check.
            var layer = new ImagePyramidLayer("pyramid.tif", true)
            {
                NumPlanes = 3,
                HorizontalFieldWidth = new TypesLength(0.004),
                VerticalFieldWidth = new TypesLength(0.003),
                StagePosition = new Position { X = new Length(0.01), Y = new Length(0.02) },
            };
            // Plane indexes run from 0 to NumPlanes - 1; a plane that was never set returns null,
            // and an index outside that range throws.
            layer.SetPlaneInfo(2, "top", null, BaseLength.FromMeters(2e-6));
            Assert.Equal("pyramid", layer.DisplayName);
            Assert.Equal("top", layer.GetPlaneInfo(2).Label);
            Assert.Equal(2e-6, layer.GetPlaneInfo(2).Depth.Value.Meters);
            Assert.Null(layer.GetPlaneInfo(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.SetPlaneInfo(3, "none", null, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.GetPlaneInfo(-1));
            // Without a transform the bounds are the stage position and the two field widths as
            // set.
            var bounds = layer.GetVisibleBounds();
            Assert.Equal(new[] { 0.01, 0.02, 0.004, 0.003 }, new[] { bounds.X.Meters, bounds.Y.Meters, bounds.Width.Meters, bounds.Height.Meters });
            Assert.Equal(0.003, layer.TotalVfw.RawValue, 12);

            // Aligned by a transform, and no longer once it is undone.
            layer.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 3, 4), "move"));
            Assert.True(layer.IsAligned);
            layer.TransformHistory.Clear();
            Assert.False(layer.IsAligned);

            // Source and target are separate project folders; the pyramid's tile folder and its
            // metadata folder are created in the source so that the clone has files to copy.
            var source = new PerseusProject(TestHost.NewFolder());
            var target = new PerseusProject(TestHost.NewFolder());
            Directory.CreateDirectory(Path.Combine(source.FileSystemLocation, "pyramid.tif", "level1"));
            File.WriteAllText(Path.Combine(source.FileSystemLocation, "pyramid.tif", "level1", "tile.bin"), "tile");
            Directory.CreateDirectory(Path.Combine(source.FileSystemLocation, layer.MetaDataLocation));
            File.WriteAllText(Path.Combine(source.FileSystemLocation, layer.MetaDataLocation, "meta.xml"), "meta");
            var progress = new List<double>();
            // Progress is collected to check the values the clone reports while it copies.
            layer.CloneProgressChanged += (sender, e) => progress.Add(e.Value);
            // The target group already holds a layer named pyramid, so the clone must take the
            // next free name.
            var group = new LayerGroup();
            group.Layers.Add(new LayerGroup { DisplayName = "pyramid" });

            var clone = (ImagePyramidLayer)layer.Clone(source, target, group, CancellationToken.None);

            // The clone gets a new Guid, and its metadata location follows the new Guid instead of
            // keeping the source's.
            Assert.NotEqual(layer.Guid, clone.Guid);
            Assert.Equal(clone.Guid.ToString(), clone.MetaDataLocation);
            Assert.Equal("pyramid (2)", clone.DisplayName);
            Assert.Equal("top", clone.GetPlaneInfo(2).Label);
            // The tiles land under the target's folder for the clone, and the metadata under the
            // clone's new metadata location.
            Assert.Equal("tile", File.ReadAllText(Path.Combine(target.GetLayerFolderPath(clone), "level1", "tile.bin")));
            Assert.Equal("meta", File.ReadAllText(Path.Combine(target.FileSystemLocation, clone.MetaDataLocation, "meta.xml")));
            // Two progress reports, 50 and 100, one for each of the two folders created in the
            // source.
            Assert.Equal(new[] { 50.0, 100.0 }, progress);
        }

        [Fact]
        public void ClearingAPreviewDeletesTheFoldersOfItsImageChildren()
        {
            // One TIFF shared by an image layer and a large image layer; only the folder tied to
            // the large layer is expected to go.
            TestHost.WriteTiff(Path.Combine(folder, "preview.tif"), 2, 8, new[] { 1, 2 });
            var image = new ImageLayer(folder, "preview.tif");
            var large = new LargeImageLayer(folder, "preview.tif");
            // The annotation points at its own folder, which clearing the preview must leave in
            // place.
            var annotation = new AnnotationLayer { ProjectFileSystemPath = "notes" };
            foreach (var path in new[] { large.ProjectFileSystemPath, "notes" })
                Directory.CreateDirectory(Path.Combine(folder, path));
            var preview = new PreviewLayer("SEM");
            preview.Layers.Add(image);
            preview.Layers.Add(large);
            preview.Layers.Add(annotation);

            // Clear empties the preview, releases the ImageLayer's image and deletes the large
            // layer's folder, but keeps the source TIFF and the annotation's folder.
            preview.Clear(folder);

            Assert.Empty(preview.Layers);
            Assert.Null(image.Image);
            Assert.False(Directory.Exists(Path.Combine(folder, large.ProjectFileSystemPath)));
            Assert.True(Directory.Exists(Path.Combine(folder, "notes")));
            Assert.True(File.Exists(Path.Combine(folder, "preview.tif")));
        }

        [Fact]
        public void ImageLayersAreSavedAndLoadedWithTheirPositionFieldWidthAndAlignment()
        {
            TestHost.WriteTiff(Path.Combine(folder, "saved.tif"), 2, 8, new[] { 1, 2 }, Ini);
            var layer = new ImageLayer(folder, "saved.tif");
            layer.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 3, 4), "move"));
            var large = new LargeImageLayer(folder, "saved.tif");

            // SaveAndLoad writes the layer and reads it back, as the project files do.
            var loaded = TestHost.SaveAndLoad(layer);
            var loadedLarge = TestHost.SaveAndLoad(large);

            Assert.Equal(layer.StagePosition, loaded.StagePosition);
            Assert.Equal(layer.HorizontalFieldWidth, loaded.HorizontalFieldWidth);
            Assert.Equal(layer.LayerRotation, loaded.LayerRotation);
            Assert.Equal(new Matrix(1, 0, 0, 1, 3, 4), loaded.TransformHistory.Single().Transform);
            Assert.True(loaded.IsAligned);
            // The bitmap is not saved; the loaded layer has no image until Initialize reads the
            // file again from the folder.
            Assert.Null(loaded.Image);
            loaded.Initialize(folder, false);
            // The image written is 2 pixels wide with 2 values, so it comes back as 2 by 1.
            Assert.Equal(new Size(2, 1), loaded.ImageSize);
            // A large image layer recomputes its alignment on load: the calibration from the file must still count.
            Assert.Equal(large.StagePosition, loadedLarge.StagePosition);
            Assert.Equal(large.VerticalFieldWidth, loadedLarge.VerticalFieldWidth);
            Assert.True(loadedLarge.IsAligned);
        }
    }
}
