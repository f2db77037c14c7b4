/*
 * Checks the holder layer built from a holder definition: its sub-layers and fiducial names, when
 * alignment is supported by the active plugin, mapping points between the holder and stage frames,
 * saving recorded fiducials in the holder's folder, local calibration and offset files, and
 * converting files of an older format. The constructor registers the holder, application and
 * metadata services, then builds a definition manager whose plugin defines the holder with a (10,
 * 20) mm offset and defines every fiducial. NewManager can be called again to build a manager over
 * the same calibration folder, so a later layer reads what an earlier one saved. Target writes a
 * small TIFF and sets it as a fiducial's target, as an acquisition would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Services.Metadata;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Types;
using Xunit;
using Angle = Rendario.Common.Quantities.Angle;
using AngleUnit = Rendario.Common.Quantities.AngleUnit;
using Position = Rendario.Applications.SAL.Position;
using QLength = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class HolderLayerTests
    {
        /// <summary>
        /// One plugin Guid shared by all tests; the holder service's current acquisition and the
        /// manager's registered definition both use it, so it is the active plugin unless a test
        /// switches.
        /// </summary>
        private static readonly Guid Plugin = Guid.NewGuid();
        /// <summary>
        /// Each test instance gets its own project folder, so files saved by one test are not seen
        /// by another.
        /// </summary>
        private readonly PerseusProject project = new PerseusProject(TestHost.NewFolder());
        private readonly HolderService holderService = new HolderService { CurrentHolderAcquisition = new HolderAcquisition(Plugin) };
        /// <summary>
        /// The calibration folder outlives NewManager calls, which is how a rebuilt manager finds
        /// the calibration and offset saved earlier.
        /// </summary>
        private readonly string calibrationFolder = TestHost.NewFolder();
        private HolderDefinitionManager manager;

        // Three fiducials of a 10 mm holder (the third unnamed); the plugin places the holder 10 mm right and 20 mm down on the stage.
        private readonly HolderDefinition holderDefinition = new HolderDefinition(Guid.NewGuid(), "Slide holder", Translation(0.5, 0.5),
            new[] { Fiducial("A", 0.001, 0.001), Fiducial("B", 0.009, 0.001), Fiducial("", 0.001, 0.009) },
            new[] { new VectorObject(new[] { new Point(0, 0), new Point(0.01, 0), new Point(0.01, 0.004) }) });

        /// <summary>
        /// Services are registered per test instance because each instance has its own project and
        /// holder service; the manager is built last from that holder service.
        /// </summary>
        public HolderLayerTests()
        {
            TestHost.RegisterServices();
            MapsServices.RegisterService<IHolderService>(holderService);
            MapsServices.RegisterService<IApplicationService>(new ApplicationService { CurrentProject = project });
            MapsServices.RegisterService<IMetadataService>(new TiffMetadataService());
            NewManager();
        }

        private void NewManager()
        {
            // The manager is registered as the holder manager service each time, so layers created
            // after a NewManager call use the new manager.
            manager = new HolderDefinitionManager(calibrationFolder, holderService);
            manager.RegisterPluginHolderDefinition(Plugin, holderDefinition.Guid, PluginDefinition(holderDefinition.FiducialDefinitions));
            MapsServices.RegisterService<IHolderManagerService>(new HolderManagerService(manager));
        }

        /// <summary>
        /// Matrix is a struct, so Translate changes only this local copy and Matrix.Identity is
        /// left as it is.
        /// </summary>
        private static Matrix Translation(double x, double y)
        {
            var matrix = Matrix.Identity;
            matrix.Translate(x, y);
            return matrix;
        }

        private static FiducialDefinition Fiducial(string name, double x, double y)
        {
            return new FiducialDefinition(Guid.NewGuid(), name, new PointLength(x, y, LinearUnit.Meters));
        }

        /// <summary>
        /// The matrix is the plugin's holder offset, a pure shift of 10 mm right and 20 mm down.
        /// Every fiducial definition is keyed by its Guid and gets the same acquisition parameters
        /// string, which the calibration test uses to tell defined data from calibrated data.
        /// </summary>
        private static IHolderDefinition PluginDefinition(IEnumerable<FiducialDefinition> fiducials, string parameters = "defined")
        {
            var referenceImage = new FiducialReferenceImageData(new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees).ToPluginType(), new Point(), "reference.tiff");
            return new HolderDefinitionData(new[] { 1.0, 0, 0, 1, 0.01, 0.02 }, fiducials.ToDictionary(
                fiducial => fiducial.Guid, fiducial => (IFiducialDefition)new FiducialDefinitionData(fiducial.Name, parameters, null, referenceImage, null, false)));
        }

        private static void AssertAt(PointLength point, double x, double y)
        {
            // Coordinates are compared in meters to 12 decimal places, so rounding in the
            // transforms does not fail the tests.
            Assert.Equal(x, point.X.GetValue(LinearUnit.Meters), 12);
            Assert.Equal(y, point.Y.GetValue(LinearUnit.Meters), 12);
        }

        private static void AssertMatrix(Matrix matrix, params double[] values)
        {
            // The order follows the Matrix constructor's arguments, so expected values read like
            // new Matrix(...); Zip stops at the shorter sequence, so fewer values check only the
            // leading elements.
            var actual = new[] { matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY };
            Assert.All(values.Zip(actual, (value, a) => Math.Abs(value - a)), difference => Assert.True(difference < 1e-12));
        }

        /// <summary>Does the acquisition's part: a 4 x 2 pixel TIFF of the fiducial, 2 mm wide, taken at stage (x, y), in its target folder; found at <paramref name="offset"/> in the image.</summary>
        private void Target(FiducialInfo fiducial, double x, double y, Point? offset)
        {
            // The file path is relative to the project and sits in the fiducial's target
            // directory; a new Guid name keeps each target from overwriting an earlier one.
            var file = Path.Combine(fiducial.GetFiducialTargetDirectory(), Guid.NewGuid() + ".tiff");
            var path = Path.Combine(project.FileSystemLocation, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            TestHost.WriteTiff(path, 4, 8, new[] { 0, 50, 100, 150, 200, 250, 0, 50 });
            // With 4 pixels across 2 mm, each pixel is 0.5 mm, so a found offset such as (0.25,
            // 0.5) of the image is (0.5, 0.5) mm.
            var image = new ImageLayer(project.FileSystemLocation, file) { HorizontalFieldWidth = new Length(0.002, LinearUnit.Meters) };
            // A null offset records a target in which the fiducial was not found, and the fiducial
            // then stays not located.
            fiducial.SetTarget(new Position(new QLength(x), new QLength(y), new QLength(0), new Angle(0), null), offset, new Angle(0), image);
        }

        [Fact]
        public void AHolderLayerIsMadeFromItsDefinition()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);

            Assert.Equal("Slide holder", holder.DisplayName);
            // The unnamed third fiducial takes the name Fiducial[3] from its position counted from
            // one.
            Assert.Equal(new[] { "A", "B", "Fiducial[3]" }, holder.Fiducials.Select(fiducial => fiducial.Name));
            Assert.Equal(holderDefinition.FiducialDefinitions, holder.Fiducials.Select(fiducial => fiducial.Definition));
            var group = Assert.IsType<HolderFiducialLayer>(holder.Layers[0]);
            Assert.Equal("Fiducials", group.DisplayName);
            Assert.False(group.Visible);
            Assert.Same(holder.HolderOutline, holder.Layers[1]);
            // The holder, its fiducial group and its outline all report Holder as their project
            // path, so their files go under the Holder folder.
            Assert.Equal(new[] { "Holder", "Holder", "Holder" }, new ILayer[] { holder, group, holder.HolderOutline }.Select(layer => layer.ProjectFileSystemPath));
            // The outline starts at the plugin's holder offset.
            Assert.Equal(new Matrix(1, 0, 0, 1, 0.01, 0.02), holder.HolderOutline.TransformHistory.Single().Transform);
            // The outline's points span 0 to 0.01 m in x, so its visible width is 10 mm.
            Assert.Equal(0.01, holder.HolderOutline.GetVisibleBounds().Width.Meters, 12);
        }

        [Fact]
        public void AlignmentNeedsFiducialsAndAPluginThatDefinesTheHolderAndEachFiducial()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            string reason;
            Assert.True(holder.GetAlignmentSupported(out reason));
            Assert.Null(reason);

            var bare = new HolderDefinition(Guid.NewGuid(), "Bare", Matrix.Identity, new FiducialDefinition[0], new VectorObject[0]);
            var bareHolder = new HolderLayer(bare, project.FileSystemLocation);
            Assert.False(bareHolder.GetAlignmentSupported(out reason));
            Assert.Equal("The holder has no fiducials.", reason);
            // A holder with no fiducials gets only one sub-layer and no fiducial group.
            Assert.Single(bareHolder.Layers);

            var otherPlugin = Guid.NewGuid();
            // A plugin with no definition for this holder makes GetCurrentOffset fall back to the
            // holder definition's own (0.5, 0.5) translation.
            holder.SetActivePlugin(otherPlugin);
            Assert.False(holder.GetAlignmentSupported(out reason));
            Assert.Equal("The active plugin does not support this holder type.", reason);
            Assert.Equal(Translation(0.5, 0.5), holder.GetCurrentOffset());

            // Only the first two fiducials are registered for the other plugin, so the unnamed
            // third lacks a definition and the reason names it by its generated name.
            manager.RegisterPluginHolderDefinition(otherPlugin, holderDefinition.Guid, PluginDefinition(holderDefinition.FiducialDefinitions.Take(2)));
            holder.SetActivePlugin(otherPlugin);
            Assert.False(holder.GetAlignmentSupported(out reason));
            Assert.Equal("The active plugin does not provide definition for fiducial Fiducial[3].", reason);

            // A fiducial without a Guid is looked up by its name.
            var byName = new HolderDefinition(Guid.NewGuid(), "By name", Matrix.Identity, new[] { new FiducialDefinition(Guid.Empty, "C", new PointLength(0, 0, LinearUnit.Meters)) }, new VectorObject[0]);
            // The plugin definition is keyed by the Guids of A, B and the unnamed fiducial, so
            // looking up C by name finds nothing.
            manager.RegisterPluginHolderDefinition(Plugin, byName.Guid, PluginDefinition(holderDefinition.FiducialDefinitions));
            Assert.False(new HolderLayer(byName, project.FileSystemLocation).GetAlignmentSupported(out reason));
            Assert.Equal("The active plugin does not provide definition for fiducial C.", reason);
        }

        [Fact]
        public void PointsMapFromHolderToStageAndBack()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            var stageAngle = new Angle(90, AngleUnit.Degrees);

            // Moved by the plugin's offset (10, 20) mm, then turned by -90 degrees for the stage's rotation.
            var onStage = holder.HolderToStageLength(new PointLength(0.001, 0.002, LinearUnit.Meters), stageAngle, false);
            // Worked numbers: (1, 2) mm plus the (10, 20) mm offset is (11, 22) mm, and turning
            // (x, y) by -90 degrees gives (y, -x), that is (22, -11) mm.
            AssertAt(onStage, 0.022, -0.011);
            // StageToHolder undoes both steps and returns the holder point (1, 2) mm.
            AssertAt(holder.StageToHolder(onStage, stageAngle), 0.001, 0.002);
            // On a layer with no alignment recorded, the current mapping gives the same point as
            // the one built from the plugin's offset.
            AssertAt(holder.HolderToStageCurrent(new PointLength(0.001, 0.002, LinearUnit.Meters), stageAngle), 0.022, -0.011);
        }

        [Fact]
        public void TheInitialTransformMapsTheDefinedFiducialsOntoTheRecordedOnes()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            // Each fiducial found 1 mm right of its place (on the stage: plus the offset (10, 20) mm).
            Target(holder.Fiducials[0], 0.012, 0.021, new Point());
            holder.Fiducials[0].SaveLocation();
            Target(holder.Fiducials[1], 0.020, 0.021, new Point());
            holder.Fiducials[1].SaveLocation();
            // With only two fiducials saved the initial transform is still the identity; the third
            // saved fiducial and Initialize change it.
            Assert.True(holder.GetInitialTransform().IsIdentity);

            Target(holder.Fiducials[2], 0.012, 0.029, new Point());
            holder.Fiducials[2].SaveLocation();
            holder.Initialize();

            // Stage (12, 21) mm minus the offset (10, 20) mm is (2, 1) mm against A's defined (1,
            // 1) mm, a 1 mm shift right, and the outline's single entry joins it to the offset,
            // giving (11, 20) mm.
            AssertMatrix(holder.GetInitialTransform(), 1, 0, 0, 1, 0.001, 0);
            AssertMatrix(holder.HolderOutline.TransformHistory.Single().Transform, 1, 0, 0, 1, 0.011, 0.02);
        }

        [Fact]
        public void ARecordedFiducialIsSavedAsTiffInTheHoldersFolder()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            var fiducial = holder.Fiducials[1];
            // The fiducial's files go in a folder named after the fiducial, under the holder's
            // Holder folder.
            var folder = Path.Combine(project.FileSystemLocation, "Holder", "B");

            Target(fiducial, 0.019, 0.020, null);
            Assert.False(fiducial.Located);
            // Found a quarter of the image right and half of it down from (19, 20) mm: 0.5 mm each way.
            Target(fiducial, 0.019, 0.020, new Point(0.25, 0.5));
            Assert.True(fiducial.Located);
            // The located target is listed on the stage at angle 0; a quarter of the 2 mm width
            // and half of the 1 mm height add 0.5 mm each way.
            AssertAt(holder.HolderOutline.FiducialTargets(new Angle(0)).Single(), 0.0195, 0.0205);
            fiducial.SaveLocation();

            Assert.True(fiducial.Initialized);
            // Saving makes the fiducial initialized and clears located, so a new target is needed
            // before it counts as located again.
            Assert.False(fiducial.Located);
            // The initial location is in holder coordinates: stage (19.5, 20.5) mm minus the (10,
            // 20) mm offset gives (9.5, 0.5) mm.
            AssertAt(fiducial.InitialLocation, 0.0095, 0.0005);
            Assert.True(File.Exists(Path.Combine(folder, "B.initial.tiff")));
            Assert.True(File.Exists(Path.Combine(folder, "B.tiff")));
            // After saving, no images remain in the Targets folder; the image is kept as B.tiff,
            // with B.initial.tiff for the first save.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "Targets")));
            var group = (HolderFiducialLayer)holder.Layers[0];
            Assert.Same(fiducial.FiducialImageLayer, group.Layers.Single());
            // The saved image keeps the 4 x 2 pixel size of the target written by Target.
            Assert.Equal(new System.Drawing.Size(4, 2), fiducial.FiducialImageLayer.ImageSize);

            // Saved again: the image is replaced, the initial location kept.
            Target(fiducial, 0.018, 0.020, new Point());
            fiducial.SaveLocation();
            // The second save keeps the same single image layer in the group rather than adding
            // another.
            Assert.Same(fiducial.FiducialImageLayer, group.Layers.Single());
            AssertAt(fiducial.InitialLocation, 0.0095, 0.0005);
            // With a zero offset found, the last location base is just the stage position (18, 20)
            // mm.
            AssertAt(fiducial.LastLocationBase, 0.018, 0.020);
            Assert.True(File.Exists(Path.Combine(folder, "B.tiff")));

            // Round-trips the fiducial image info through serialization to check that the base
            // location and offset survive.
            var info = TestHost.SaveAndLoad(new FiducialImageInfo { ImageBaseLocation = fiducial.LastLocationBase, FiducialOffset = new Point(0.25, 0.5) });
            AssertAt(info.ImageBaseLocation, 0.018, 0.020);
            Assert.Equal(new Point(0.25, 0.5), info.FiducialOffset);
        }

        [Fact]
        public void ALocalCalibrationAndOffsetAreSavedForTheNextHolderLayerAndDeleted()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            // The "calibrated" parameters string lets later asserts tell calibrated data from the
            // plugin's defined "defined" data.
            holder.SetLocalCalibration(PluginDefinition(holderDefinition.FiducialDefinitions, "calibrated"));
            Assert.True(holder.CalibrationSaveRequired);
            holder.SaveLocalCalibration();
            holder.HolderOutline.TransformHistory.Add(new TransformData(Translation(0.001, 0), "aligned"));
            holder.SaveLocalOffset();

            // A new manager over the same calibration folder must read back the calibration and
            // offset just saved.
            NewManager();
            var next = new HolderLayer(holderDefinition, project.FileSystemLocation);
            Assert.True(next.Calibrated);
            Assert.Equal("calibrated", next.Fiducials[0].GetCalibratedAcquisitionParameters());
            Assert.Equal("defined", next.Fiducials[0].GetDefinedAcquisitionParameters());
            Assert.True(next.LocalOffsetAvailable);
            // The current offset joins the plugin's (10, 20) mm offset with the saved 1 mm
            // alignment shift, while the defined offset stays the plugin's own.
            Assert.Equal(new Matrix(1, 0, 0, 1, 0.011, 0.02), next.GetCurrentOffset());
            Assert.Equal(new Matrix(1, 0, 0, 1, 0.01, 0.02), next.GetDefinedOffset());

            // While the acquisition belongs to an unknown plugin, the current offset falls back to
            // the defined offset.
            holderService.CurrentHolderAcquisition = new HolderAcquisition(Guid.NewGuid());
            Assert.Equal(next.GetDefinedOffset(), next.GetCurrentOffset());
            holderService.CurrentHolderAcquisition = new HolderAcquisition(Plugin);

            // Another plugin made active has its own calibration and offset (none here); the first gets its own back.
            var otherPlugin = Guid.NewGuid();
            holderService.CurrentHolderAcquisition = new HolderAcquisition(otherPlugin);
            next.SetActivePlugin(otherPlugin);
            Assert.False(next.Calibrated);
            Assert.False(next.LocalOffsetAvailable);
            // The other plugin has no definition for this holder, so the offset falls back to the
            // holder definition's (0.5, 0.5) translation.
            Assert.Equal(Translation(0.5, 0.5), next.GetCurrentOffset());
            holderService.CurrentHolderAcquisition = new HolderAcquisition(Plugin);
            // Switching back to the first plugin brings back its calibration and saved offset.
            next.SetActivePlugin(Plugin);
            Assert.True(next.Calibrated);
            Assert.Equal(new Matrix(1, 0, 0, 1, 0.011, 0.02), next.GetCurrentOffset());

            next.DeleteLocalCalibration();
            next.DeleteLocalOffset();
            Assert.False(next.Calibrated);
            // After deletion the fiducial has no calibrated parameters, and the current offset
            // returns to the defined one.
            Assert.Null(next.Fiducials[0].GetCalibratedAcquisitionParameters());
            Assert.False(next.LocalOffsetAvailable);
            Assert.Equal(next.GetDefinedOffset(), next.GetCurrentOffset());
        }

        /// <summary>Saves the holder, drops the format version (and puts <paramref name="initialOffset"/> in), loads it and initialises it.</summary>
        private HolderLayer LoadAsOldFormat(HolderLayer holder, string initialOffset = null)
        {
            // Removing the whole HolderFormatVersion element makes the file read as an older
            // format. When an initial offset is given, it replaces the serialized nil
            // InitialOffset element, and $2 in the replacement takes the namespace captured from
            // that element.
            var loaded = TestHost.SaveAndLoad(holder, xml =>
            {
                xml = Regex.Replace(xml, "<HolderFormatVersion.*</HolderFormatVersion>", "");
                return initialOffset == null ? xml : Regex.Replace(xml, "<InitialOffset i:nil=\"true\" xmlns:(\\w+)=\"([^\"]*)\"/>", initialOffset);
            });
            // The loaded layer is initialised with the project folder before the tests inspect it.
            loaded.InitializeContent(project.FileSystemLocation);
            return loaded;
        }

        [Fact]
        public void AnOldHolderFileTurnsItsTransformsIntoTheFrameOfItsInitialOffset()
        {
            var holder = new HolderLayer(holderDefinition, project.FileSystemLocation);
            holder.HolderOutline.TransformHistory.Clear();
            // The history is cleared so that the saved file holds only the alignment entry;
            // loading the old format adds the offset entry in front of it.
            holder.HolderOutline.TransformHistory.Add(new TransformData(Translation(0.001, 0), "aligned"));
            // Older files have no format version and keep the offset as a stage position: (10, 20) mm turned by 90 degrees.
            var loaded = LoadAsOldFormat(holder, "<InitialOffset xmlns:s=\"$2\" xmlns:q=\"http://schemas.datacontract.org/2004/07/Rendario.Common.Quantities\">"
                + "<s:R><q:value>1.5707963267948966</q:value></s:R><s:X><q:value>0.01</q:value></s:X><s:Y><q:value>0.02</q:value></s:Y></InitialOffset>");

            var history = loaded.HolderOutline.TransformHistory;
            Assert.Equal(new[] { "Holder offset", "aligned" }, history.Select(entry => entry.Description));
            // The old offset (10, 20) mm turned by 90 degrees gives (x cos - y sin, x sin + y cos)
            // = (-20, 10) mm with a 90 degree rotation. The 1 mm shift along x, turned the same
            // way, becomes (0, 1) mm.
            AssertMatrix(history[0].Transform, 0, 1, -1, 0, -0.02, 0.01);
            // The alignment's move is turned into the frame of the offset.
            AssertMatrix(history[1].Transform, 1, 0, 0, 1, 0, 0.001);
            // After conversion the loaded layer reports format version 2.1.
            Assert.Equal(new Version(2, 1), loaded.HolderFormatVersion);
        }

        [Fact]
        public void AnOldHolderFileWithoutInitialOffsetStartsFromThePluginsOffset()
        {
            var loaded = LoadAsOldFormat(new HolderLayer(holderDefinition, project.FileSystemLocation));

            var history = loaded.HolderOutline.TransformHistory;
            Assert.Equal(new[] { "Holder offset" }, history.Select(entry => entry.Description));
            // Without an InitialOffset the history holds only the plugin's (10, 20) mm offset,
            // with no rotation.
            AssertMatrix(history[0].Transform, 1, 0, 0, 1, 0.01, 0.02);
        }
    }
}
