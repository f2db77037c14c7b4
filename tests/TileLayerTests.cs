/*
 * Exercises TileLayer and the types around it (tiles, tile image records, templates and the small
 * data classes that are saved as XML) against the services the host program would register. The
 * constructor fills the static service registry with logging, a message box dialog factory, a
 * dialog service whose answer each test chooses and a tracking service whose events can be read
 * back. The helpers build a layer at the stage origin, mimic the acquisition of one tile by
 * marking it acquired and, if a folder is given, writing its file with the file's own name as
 * content, and render the queued state as text. Tests that touch the disk work in a fresh temp
 * folder from TestHost, so files from other tests never get in the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UsageTracking;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using Position = Rendario.Applications.SAL.Position;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class TileLayerTests
    {
        /// <summary>
        /// Tests set Answer to give the user's reply to a confirmation, and read ShownDialogs to
        /// see what the layer asked.
        /// </summary>
        private readonly AnsweringDialogService dialogs = new AnsweringDialogService();
        /// <summary>
        /// The layer's usage events land in this object's SDK, where the sizes test reads
        /// TrackedEvents.
        /// </summary>
        private readonly RevulyticsService tracking = new RevulyticsService();

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test registers its own
        /// dialog and tracking objects here before it touches a layer.
        /// </summary>
        public TileLayerTests()
        {
            TestHost.RegisterServices();
            MapsServices.RegisterService<IDialogFactoryService>(new MessageBoxDialogFactoryService());
            MapsServices.RegisterService<IDialogService>(dialogs);
            MapsServices.RegisterService<IRevulyticsService>(tracking);
        }

        /// <summary>
        /// Takes meters, as the placement test reads the moves and bounds back in meters.
        /// </summary>
        private static Position At(double x, double y)
        {
            return new Position { X = new Rendario.Common.Quantities.Length(x), Y = new Rendario.Common.Quantities.Length(y) };
        }

        /// <summary>
        /// Micrometres keep the expected sizes in the asserts short, such as 520 rather than
        /// 0.00052.
        /// </summary>
        private static double Um(Length length)
        {
            return length.GetValue(LinearUnit.Micrometers);
        }

        /// <summary>A layer named "Scan" at the stage origin, with 100 um wide tiles.</summary>
        private static TileLayer NewLayer(uint columns, uint rows)
        {
            return new TileLayer(columns, rows, Guid.NewGuid(), "Scan") { StagePosition = At(0, 0) };
        }

        /// <summary>Does what an acquisition does for one tile: writes its file (with a folder) and marks it acquired.</summary>
        private static string Acquire(TileLayer layer, int column, int row, string folder = null, int plane = 0)
        {
            // Channel 0 and time frame 0: for row 0, column 1 and plane 0 this gives
            // Tile_r0_c1_p0_ch0_t0.tif, the form every file name in these tests takes.
            var name = FilenameBuilder.GetTileFilename(row, column, plane, 0, 0, "Tile", ".tif");
            // Without a folder only the tile's state changes, for tests that count, select or save
            // but never read files.
            if (folder != null)
            {
                // The layer only gives the path of its tiles folder, so the folder is made here
                // before the first file is written.
                Directory.CreateDirectory(layer.GetTilesLocation(folder));
                // The content is the file's first name, so after the layer renames it a test can
                // read it and tell which tile it came from.
                File.WriteAllText(layer.GetFullTileName(folder, name), name);
            }
            var tile = layer.Tiles[column, row];
            // The arguments are channel, plane and time frame, in that order, as the file name
            // test shows by which index throws.
            tile.SetImageFilename(0, plane, 0, name);
            // An acquired tile is not queued, which is why Queued prints it as a dot.
            tile.Queued = false;
            tile.Acquired = true;
            return name;
        }

        private static string Queued(TileLayer layer)
        {
            // Tiles are indexed [column, row], so the outer range walks rows and the inner one
            // columns; a 3 x 2 grid with only [2, 1] unqueued prints "QQQ/QQ.".
            var rows = Enumerable.Range(0, (int)layer.Rows)
                .Select(r => new string(Enumerable.Range(0, (int)layer.Columns).Select(c => layer.Tiles[c, r].Queued ? 'Q' : '.').ToArray()));
            return string.Join("/", rows);
        }

        private static double DepthUm(IPlaneInfo info)
        {
            // The depth comes through its base type in meters and is scaled to micrometres.
            return info.PlaneDepth.ToBaseType().Meters * 1e6;
        }

        [Fact]
        public void ANewLayerIsAGridOfQueuedTilesWithOneChannelAndAPreview()
        {
            var layer = new TileLayer(3, 2, Guid.NewGuid(), "Scan");

            // The first dimension of Tiles is the column count and the second the row count.
            Assert.Equal(3, layer.Tiles.GetLength(0));
            Assert.Equal(2, layer.Tiles.GetLength(1));
            Assert.Equal("QQQ/QQQ", Queued(layer));
            Assert.Same(layer, layer.Tiles[2, 1].TileLayer);
            Assert.Single(layer.ChannelDefinitions);
            Assert.Equal("Preview Scan", layer.PreviewTileLayer.DisplayName);
            Assert.False(layer.HasAcquiredTiles);
            Assert.Equal(LayerPermission.All, layer.Permissions);
        }

        [Fact]
        public void TheSizesFollowTheTileWidthResolutionGridAndOverlaps()
        {
            var layer = NewLayer(3, 2);

            // 1000 x 500 pixels over a 200 um wide tile give 0.2 um a pixel, so a tile is 500 x
            // 0.2 = 100 um high.
            layer.ScanResolution = new ScanResolution(1000, 500);
            layer.TileHfw = new Length(200, LinearUnit.Micrometers);
            layer.OverlapHorizontal = new Percentage(20);
            layer.OverlapVertical = new Percentage(50);

            Assert.Equal(0.2, Um(layer.PixelSize), 9);
            Assert.Equal(100, Um(layer.TileVfw), 9);
            // With 20% horizontal overlap each further column adds 160 um: 200 + 2 x 160 = 520 um;
            // with 50% vertical overlap the second row adds 50 um: 100 + 50 = 150 um.
            Assert.Equal(200 + 2 * 160, Um(layer.TotalHfw), 9);
            Assert.Equal(100 + 50, Um(layer.TotalVfw), 9);
            // Exactly one usage event is expected from the four setters, with ResolutionSetTo as
            // its second item.
            Assert.Equal("ResolutionSetTo", tracking.revulyticsSDK.TrackedEvents.Single()[1]);
        }

        [Fact]
        public void PlanesTimeFramesAndReferencesKeepTheirRulesOnceTilesAreAcquired()
        {
            var layer = NewLayer(2, 1);
            // First index 2 and four planes give the plane indices 2 to 5.
            layer.FirstPlaneIndex = 2;
            layer.Planes = 4;
            layer.ReferencePlane = 5;
            layer.DisplayPlane = 4;

            // Two planes leave indices 2 and 3, so both the reference plane (5) and the display
            // plane (4) are brought down to the last one, 3.
            layer.Planes = 2;
            Assert.Equal(3, layer.ReferencePlane);
            Assert.Equal(3, layer.DisplayPlane);
            // Below the first index and past the last index both throw once the range is 2 to 3.
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.ReferencePlane = 1);
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.DisplayPlane = 4);
            // -1 is taken here although it lies outside 2 to 3.
            layer.ReferencePlane = -1;

            Acquire(layer, 0, 0, plane: 2);
            Assert.True(layer.HasAcquiredTiles);
            // With one tile acquired on plane 2, fewer planes, more time frames and a higher first
            // index all throw.
            Assert.Throws<InvalidOperationException>(() => layer.Planes = 1);
            Assert.Throws<InvalidOperationException>(() => layer.TimeFrames = 2);
            Assert.Throws<InvalidOperationException>(() => layer.FirstPlaneIndex = 3);
            // Growing to three planes and lowering the first index to 1 still work, giving indices
            // 1 to 3; the display plane stays 3 and the reference plane, left at -1, reads 1.
            layer.Planes = 3;
            layer.FirstPlaneIndex = 1;
            Assert.Equal(3, layer.DisplayPlane);
            Assert.Equal(1, layer.ReferencePlane);
        }

        [Fact]
        public void TheLayerIsPlacedAndTurnedOnTheStage()
        {
            var layer = NewLayer(3, 2);
            // 100 x 50 pixels on a 100 um tile give 1 um pixels and 50 um high tiles.
            layer.ScanResolution = new ScanResolution(100, 50);
            var moves = new List<LocationChangedEventArgs>();
            var turns = new List<RotatedEventArgs>();
            layer.OriginChanged += (s, e) => moves.Add(e);
            layer.LayerRotationChanged = (s, e) => turns.Add(e);

            layer.StagePosition = At(0.001, 0.002);
            layer.LayerRotation = new Angle(30, AngleUnit.Degrees);
            // Turns are reported as deltas: 0 to 30 degrees gives 30, and 30 to -20 gives -50.
            layer.LayerRotation = new Angle(-20, AngleUnit.Degrees);

            Assert.Equal(0.001, moves.Single().DeltaX.ToBaseType().Meters, 12);
            Assert.Equal(0.002, moves.Single().DeltaY.ToBaseType().Meters, 12);
            Assert.Equal(new[] { 30.0, -50.0 }, turns.Select(t => Math.Round(t.Delta.ToRendarioType().GetValue(AngleUnit.Degrees), 9)));
            var bounds = layer.GetVisibleBounds();
            Assert.Equal(0.001, bounds.X.Meters, 12);
            // With the default overlap the steps are 90 um across and 45 um down: 100 + 2 x 90 =
            // 280 and 50 + 45 = 95.
            Assert.Equal(280, bounds.Width.Meters * 1e6, 9);
            Assert.Equal(95, bounds.Height.Meters * 1e6, 9);
            Assert.Equal(-20, bounds.RotationAngle.ToRendarioType().GetValue(AngleUnit.Degrees), 9);

            // With an alignment in the history, the layer is placed where the aligned origin falls.
            var move = Matrix.Identity;
            // A history entry that moves by 0.01 m in x.
            move.Translate(0.01, 0);
            layer.TransformHistory.Add(new TransformData(move, "move"));
            // The stored origin is set back by the move, 0.05 - 0.01 = 0.04, so that passing it
            // through the history gives back the requested 0.05.
            layer.SetTransformedOrigin(At(0.05, 0.06));
            Assert.Equal(0.04, (double)layer.Origin.X, 12);
            Assert.Equal(0.05, (double)layer.GetTransformedOrigin().X, 12);
            Assert.Equal(0.06, (double)layer.GetTransformedOrigin().Y, 12);
        }

        [Fact]
        public void ColumnsRowsAndTotalWidthResizeTheGridAndKeepTheTiles()
        {
            var layer = NewLayer(2, 2);
            // No overlap makes each column exactly 100 um, so the widths below are plain
            // multiples.
            layer.OverlapHorizontal = new Percentage(0);
            layer.OverlapVertical = new Percentage(0);
            var kept = layer.Tiles[1, 1];
            kept.Queued = false;

            // A column more: the tiles stay where they are and the mask is stretched over the wider grid.
            layer.Columns = 3;
            // The same tile object is still at [1, 1], though it now reads queued and the unqueued
            // spot has moved to the last column.
            Assert.Same(kept, layer.Tiles[1, 1]);
            Assert.Equal(300, Um(layer.TotalHfw), 9);
            Assert.Equal("QQQ/QQ.", Queued(layer));

            // Twice as wide: the grid grows to 6 x 4 and the mask is scaled with it.
            layer.TotalHfw = new Length(600, LinearUnit.Micrometers);
            // 600 um over 100 um tiles gives six columns, and the rows double with them from two
            // to four.
            Assert.Equal(6u, layer.Columns);
            Assert.Equal(4u, layer.Rows);
            // Each tile of the 3 x 2 mask becomes a 2 x 2 block, so the one unqueued tile [2, 1]
            // becomes columns 4 and 5 of rows 2 and 3.
            Assert.Equal("QQQQQQ/QQQQQQ/QQQQ../QQQQ..", Queued(layer));

            // Fewer rows drop the tiles of the removed rows.
            layer.Rows = 1;
            Assert.Equal(1, layer.Tiles.GetLength(1));
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.Columns = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.TotalHfw = Length.Zero);
        }

        [Fact]
        public void NewRowsTakeTheMaskWithTheVerticalOverlap()
        {
            var layer = NewLayer(1, 2);
            layer.OverlapHorizontal = new Percentage(90);
            layer.OverlapVertical = new Percentage(0);
            layer.Tiles[0, 1].Queued = false;

            // The old rows each become two new rows, so the unqueued second row becomes rows 2 and
            // 3; that is the doubling that no vertical overlap gives.
            layer.Rows = 4;

            Assert.Equal("Q/Q/./.", Queued(layer));
        }

        [Fact]
        public void GrowingLeftAndUpRenamesTheTileFilesAndShrinkingDeletesThemOnceConfirmed()
        {
            var folder = TestHost.NewFolder();
            var project = new PerseusProject(folder);
            var layer = NewLayer(2, 2);
            // Tiles [0, 0] and [1, 1] are acquired with files on disk.
            Acquire(layer, 0, 0, folder);
            Acquire(layer, 1, 1, folder);
            var moved = new List<TileMovedEventArgs>();
            layer.TileMoved += (s, e) => moved.Add(e);
            // The template is 3 x 3 and lies 100 um left of and 100 um above the layer, one column
            // to the left and one row up.
            var template = new TileLayer(3, 3) { StagePosition = At(-0.0001, 0.0001) };

            // The boolean arguments are the ones the cancel and confirm calls below also pass; the
            // test only checks the result.
            layer.Resize(template, true, true, false, project);

            Assert.Equal(-0.0001, (double)layer.Origin.X, 12);
            // The old tiles move one column right and one row down: [0, 0] to [1, 1] and [1, 1] to
            // [2, 2].
            Assert.Equal("QQQ/Q.Q/QQ.", Queued(layer));
            // The expected order matters: the tile already named r1_c1 moves out to r2_c2 before
            // the old r0_c0 tile takes the name r1_c1.
            Assert.Equal(new[] { "Tile_r2_c2_p0_ch0_t0.tif", "Tile_r1_c1_p0_ch0_t0.tif" }, moved.Select(m => m.NewFilename));
            Assert.Equal("Tile_r1_c1_p0_ch0_t0.tif", layer.Tiles[1, 1].GetImageFilename(0, 0, 0));
            Assert.Equal("Tile_r2_c2_p0_ch0_t0.tif", layer.Tiles[2, 2].GetImageFilename(0, 0, 0));
            var files = Directory.GetFiles(layer.GetTilesLocation(folder)).Select(Path.GetFileName).OrderBy(f => f);
            Assert.Equal(new[] { "Tile_r1_c1_p0_ch0_t0.tif", "Tile_r2_c2_p0_ch0_t0.tif" }, files);
            // The file now named r1_c1 holds "Tile_r0_c0...", so it is the renamed file of the old
            // corner tile.
            Assert.Equal("Tile_r0_c0_p0_ch0_t0.tif", File.ReadAllText(layer.GetFullTileName(folder, "Tile_r1_c1_p0_ch0_t0.tif")));

            // Dropping the last row and column loses an acquired tile: the user is asked; a cancel changes nothing
            // but still ends the resize it began.
            int begun = 0, finished = 0;
            layer.ResizeBegin += (s, e) => begun++;
            layer.ResizeFinished += (s, e) => finished++;
            dialogs.Answer = Result.Cancel;
            // Asking for 2 x 2 drops the last column and row, which hold the acquired tile [2, 2].
            layer.Resize(null, 2, 2, false, false, false, project);
            Assert.Equal(3u, layer.Columns);
            // One begin and one finish are counted although the cancel leaves the grid and the
            // file as they were.
            Assert.Equal(new[] { 1, 1 }, new[] { begun, finished });
            Assert.True(File.Exists(layer.GetFullTileName(folder, "Tile_r2_c2_p0_ch0_t0.tif")));
            var asked = (MessageBoxDialog)dialogs.ShownDialogs.Single();
            Assert.Contains("delete 1 tiles", asked.Message);

            dialogs.Answer = Result.Yes;
            var resized = new List<TileLayerResizedEventArgs>();
            layer.Resized += (s, e) => resized.Add(e);
            // Confirmed, the same resize now drops [2, 2] and deletes its file, while the file of
            // [1, 1] stays.
            layer.Resize(null, 2, 2, false, false, false, project);
            Assert.Equal("QQ/Q.", Queued(layer));
            Assert.Equal(1, resized.Single().NbTilesDeleted);
            Assert.False(File.Exists(layer.GetFullTileName(folder, "Tile_r2_c2_p0_ch0_t0.tif")));
            Assert.True(File.Exists(layer.GetFullTileName(folder, "Tile_r1_c1_p0_ch0_t0.tif")));
        }

        [Fact]
        public void EllipsePolygonGridAndClearMasksDecideWhichTilesAreQueued()
        {
            var layer = NewLayer(8, 8);
            layer.ScanResolution = new ScanResolution(100, 100);

            layer.ApplyEllipseMask().Wait();
            Assert.Equal(MaskShape.Ellipse, layer.MaskShape);
            // On 8 x 8 tiles the ellipse leaves out only the four corner tiles.
            Assert.Equal(".QQQQQQ./QQQQQQQQ/QQQQQQQQ/QQQQQQQQ/QQQQQQQQ/QQQQQQQQ/QQQQQQQQ/.QQQQQQ.", Queued(layer));

            layer.ClearMask();
            Assert.Equal(MaskShape.None, layer.MaskShape);
            // Clearing the mask queues all 64 tiles again.
            Assert.Equal(64, layer.Tiles.Cast<TileData>().Count(t => t.Queued));

            // A triangle over the upper left corner of the 3 x 3 grid (tiles 100 um wide, 90 um apart).
            var small = NewLayer(3, 3);
            small.ScanResolution = new ScanResolution(100, 100);
            // The 3 x 3 grid is centred on the origin and spans -140 to 140 um; row 0 is at the
            // top, at the highest y.
            var triangle = new[] { new Point(-140e-6, 140e-6), new Point(-30e-6, 140e-6), new Point(-140e-6, 30e-6) };
            small.ApplyPolygonMask(triangle).Wait();
            // The triangle runs from (-140, 140) to (-30, 140) and (-140, 30) um, so it reaches
            // tiles [0, 0], [1, 0] and [0, 1], and a tile it touches is queued.
            Assert.Equal("QQ./Q../...", Queued(small));

            // The mask turns with the layer.
            small.LayerRotation = new Angle(90, AngleUnit.Degrees);
            // After a 90 degree turn the queued pattern is unchanged.
            Assert.Equal("QQ./Q../...", Queued(small));
            // A new polygon, wholly inside one tile, takes the place of the old one.
            small.ApplyPolygonMask(new[] { new Point(-5e-6, -5e-6), new Point(5e-6, -5e-6), new Point(0, 5e-6) }).Wait();
            // The old triangle no longer counts; only the centre tile, which holds the new one, is
            // queued.
            Assert.Equal(".../.Q./...", Queued(small));

            // Grid: only tiles wholly inside a grid square are queued. The square is found on the layer's image
            // (from its top-left corner, y down) and placed on the stage.
            layer = NewLayer(3, 3);
            layer.ScanResolution = new ScanResolution(100, 100);
            var square = layer.CreateStageGridMaskFromLayerBasedCollection(new[] { new Point(-10e-6, -10e-6), new Point(180e-6, -10e-6), new Point(180e-6, 180e-6), new Point(-10e-6, 180e-6) });
            // Image x -10 um from the left edge at -140 um gives -150 um on the stage.
            Assert.Equal(-150e-6, square[0].X, 12);
            // Image y runs down from the top edge at 140 um, so y 180 um gives 140 - 180 = -40 um.
            Assert.Equal(-40e-6, square[2].Y, 12);
            layer.ApplyGridMask(new List<List<Point>> { square.ToList() }).Wait();
            Assert.Equal(MaskShape.Grid, layer.MaskShape);
            // The square spans -150 to 40 um in x and -40 to 150 um in y, which wholly holds only
            // tile [0, 0] (x -140 to -40, y 40 to 140).
            Assert.Equal("Q../.../...", Queued(layer));
            // Null takes the grid mask away and queues every tile again.
            layer.ApplyGridMask(null).Wait();
            Assert.Equal(MaskShape.None, layer.MaskShape);
            Assert.Equal("QQQ/QQQ/QQQ", Queued(layer));
        }

        [Fact]
        public void SelectingTilesRaisesTheSelectionEvents()
        {
            var layer = NewLayer(3, 1);
            var changes = 0;
            var tileChanges = new List<string>();
            layer.SelectedTilesChanged += (s, e) => changes++;
            layer.SelectedTilePropertyChanged += (s, e) => tileChanges.Add(e.Tile.Column + e.PropertyName);
            TileData a = layer.Tiles[0, 0], b = layer.Tiles[1, 0], c = layer.Tiles[2, 0];

            layer.SelectTile(a);
            // The second SelectTile(a) leaves the selection as it was.
            layer.SelectTile(a);
            layer.SelectTiles(new[] { a, b });
            Assert.Equal(new[] { a, b }, layer.GetSelectedTiles());
            layer.SetSingleSelectedTile(new System.Drawing.Point(2, 0));
            Assert.Equal(new[] { c }, layer.GetSelectedTiles());
            layer.SetSelectedTiles(new[] { a, c });
            layer.UnselectTiles(new[] { a, b });
            layer.UnselectTile(c);
            Assert.Empty(layer.GetSelectedTiles());
            // Seven selection calls are made here and six change events expected.
            Assert.Equal(6, changes);

            layer.SelectTile(b);
            b.Queued = false;
            a.Queued = false;
            // Only the selected tile b reports its Queued change; a, not selected, reports
            // nothing.
            Assert.Equal(new[] { "1Queued" }, tileChanges);
        }

        [Fact]
        public void ShrinkingFromTheLeftDeletesTheDroppedFilesBeforeRenamingTheRest()
        {
            var folder = TestHost.NewFolder();
            var layer = NewLayer(3, 1);
            Acquire(layer, 0, 0, folder);
            Acquire(layer, 1, 0, folder);
            Acquire(layer, 2, 0, folder);
            dialogs.Answer = Result.Yes;

            // Two columns with the true first flag drop column 0 and keep columns 1 and 2.
            layer.Resize(null, 2, 1, true, false, false, new PerseusProject(folder));

            var files = Directory.GetFiles(layer.GetTilesLocation(folder)).Select(Path.GetFileName).OrderBy(f => f);
            // Two files are left: the file of the dropped tile went first, so the rename of the
            // old c1 to c0 met no file already named c0.
            Assert.Equal(new[] { "Tile_r0_c0_p0_ch0_t0.tif", "Tile_r0_c1_p0_ch0_t0.tif" }, files);
            // The contents show the new column 0 holds the old column 1's file and the new column
            // 1 the old column 2's.
            Assert.Equal("Tile_r0_c1_p0_ch0_t0.tif", File.ReadAllText(layer.GetFullTileName(folder, layer.Tiles[0, 0].GetImageFilename(0, 0, 0))));
            Assert.Equal("Tile_r0_c2_p0_ch0_t0.tif", File.ReadAllText(layer.GetFullTileName(folder, layer.Tiles[1, 0].GetImageFilename(0, 0, 0))));
        }

        [Fact]
        public void LocksCountsProgressAndPermissionsFollowTheAcquisition()
        {
            var layer = NewLayer(2, 2);
            layer.ChannelDefinitions.Add(new ChannelDefinition());
            layer.Planes = 2;
            layer.Tiles[1, 1].Queued = false;

            // While the acquisition holds a lock the layer refuses resizing.
            layer.AddAcquisitionLock();
            Assert.True(layer.IsLockedByAcquisition());
            Assert.False(layer.CanResize);
            layer.RemoveAcquisitionLock();
            Assert.True(layer.CanResize);

            // Three queued tiles x two channels x two planes = 12 images to acquire.
            Assert.Equal(3 * 2 * 2, layer.CountTilesToAcquire());
            Acquire(layer, 0, 0);
            // Acquiring [0, 0] takes its four images off the count, leaving 2 x 2 x 2 = 8, though
            // only one file name was set.
            Assert.Equal(2 * 2 * 2, layer.CountTilesToAcquire());
            Assert.Equal(3 * 2 * 2, layer.CountTiles());
            Assert.Equal(1, layer.CountAcquiredTiles());
            Assert.Equal(1, layer.CountVisibleAcquiredTiles());
            // One acquired tile of the three wanted gives a progress of 1/3.
            Assert.Equal(1 / 3.0, layer.AcquisitionProgress, 9);
            Assert.True(layer.HasAcquiredTiles);
            Assert.False(layer.AllTilesAreAcquired);

            // A set value overrides the computed progress, and null goes back to the count-based
            // 1/3.
            layer.SetAcquisitionProgress(0.9);
            Assert.Equal(0.9, layer.AcquisitionProgress);
            layer.SetAcquisitionProgress(null);
            Assert.Equal(1 / 3.0, layer.AcquisitionProgress, 9);

            layer.UpdatePermissionsBasedOnCurrentState();
            // Once a tile is acquired and permissions are updated, the layer can no longer be
            // moved or turned.
            Assert.False(layer.CanMove);
            Assert.False(layer.CanRotate);

            Acquire(layer, 1, 0);
            Acquire(layer, 0, 1);
            Assert.True(layer.AllTilesAreAcquired);
            Assert.Equal(1, layer.AcquisitionProgress);
        }

        [Fact]
        public void ResettingTheLayerDeletesItsTileFilesAndRawData()
        {
            var folder = TestHost.NewFolder();
            var layer = NewLayer(2, 1);
            var file = layer.GetFullTileName(folder, Acquire(layer, 1, 0, folder));
            Directory.CreateDirectory(layer.GetRawDataLocation(folder));
            File.WriteAllText(Path.Combine(layer.GetRawDataLocation(folder), "raw.bin"), "raw");
            layer.UpdatePermissionsBasedOnCurrentState();
            var events = new List<string>();
            layer.LayerIsToReset += (s, e) => events.Add("to reset");
            layer.LayerReset += (s, e) => events.Add("reset");

            // The raw data folder and the tile file both exist before the reset.
            layer.Reset(folder);

            // The layer announces the reset before doing it and reports when it is done.
            Assert.Equal(new[] { "to reset", "reset" }, events);
            Assert.False(File.Exists(file));
            Assert.False(Directory.Exists(layer.GetRawDataLocation(folder)));
            Assert.Equal("QQ", Queued(layer));
            Assert.False(layer.Tiles[1, 0].Acquired);
            Assert.Null(layer.Tiles[1, 0].GetImageFilename(0, 0, 0));
            Assert.False(layer.HasAcquiredTiles);
            // Permissions that the acquired tile had cut back return to All.
            Assert.Equal(LayerPermission.All, layer.Permissions);
        }

        [Fact]
        public void ResettingAPlaneRenamesOrDeletesItsFilesAndRequeuesEmptiedTiles()
        {
            var folder = TestHost.NewFolder();
            var project = new PerseusProject(folder);
            var layer = NewLayer(2, 1);
            layer.Planes = 2;
            var first = layer.GetFullTileName(folder, Acquire(layer, 0, 0, folder, 0));
            var second = layer.GetFullTileName(folder, Acquire(layer, 0, 0, folder, 1));
            var other = layer.GetFullTileName(folder, Acquire(layer, 1, 0, folder, 0));
            var resetPlanes = new List<int>();
            layer.LayerPlaneReset += (s, e) => resetPlanes.Add(e.Plane);

            // Plane 0 holds a file for each of the two tiles; tile [0, 0] also has plane 1.
            layer.ResetPlane(0, false, project);

            // With false the plane's files are kept under a ".deleted" suffix rather than removed.
            Assert.True(File.Exists(first + ".deleted"));
            Assert.True(File.Exists(other + ".deleted"));
            Assert.False(File.Exists(first));
            Assert.Null(layer.Tiles[0, 0].GetImageFilename(0, 0, 0));
            // Tile [0, 0] stays acquired, still having plane 1, while [1, 0] had only plane 0 and
            // is queued again.
            Assert.True(layer.Tiles[0, 0].Acquired);
            Assert.Equal(".Q", Queued(layer));
            // The display plane moves to the plane that is left.
            Assert.Equal(1, layer.DisplayPlane);

            // With true the test checks only that the plane's file is gone.
            layer.ResetPlane(1, true, project);

            Assert.False(File.Exists(second));
            Assert.Equal("QQ", Queued(layer));
            Assert.False(layer.HasAcquiredTiles);
            Assert.Equal(new[] { 0, 1 }, resetPlanes);
        }

        [Fact]
        public void PlanesHaveLabelsAndDepthsThatGoWithThePlane()
        {
            var layer = NewLayer(1, 1);
            layer.FirstPlaneIndex = 2;
            // First index 2 and three planes give the plane indices 2 to 4.
            layer.Planes = 3;
            layer.FirstPlaneDistance = new Length(5, LinearUnit.Micrometers);
            layer.PlaneSpacing = new Length(2, LinearUnit.Micrometers);

            layer.SetPlaneInfo(2, "top");
            layer.SetPlaneInfo(3, "middle", BaseLength.FromMeters(1e-6));
            layer.SetPlaneInfo(4, "bottom");
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.SetPlaneInfo(5, "none"));

            IPlaneInfo info;
            Assert.True(layer.GetPlaneInfo(3, out info));
            Assert.Equal("middle", info.Label);
            // A depth given with the label wins over the computed one.
            Assert.Equal(1, DepthUm(info), 9);
            // Without a given depth it is the first distance plus the spacing per plane after the
            // first: 5 + 2 x (4 - 2) = 9 um.
            Assert.Equal(9, DepthUm(layer.GetPlaneInfo(4)), 9);
            Assert.False(layer.GetPlaneInfo(7, out info));
            // An unknown plane reports false and an info whose depth is NaN.
            Assert.True(double.IsNaN(DepthUm(info)));

            // Fewer planes drop the infos of the planes removed, by their plane index.
            layer.Planes = 1;
            // One plane keeps only index 2, so the infos of 3 and 4 are removed.
            Assert.Equal(new[] { 2 }, layer.PlaneInfos.Keys);
            layer.Planes = 3;
            Assert.False(layer.GetPlaneInfo(3, out info));
            Assert.Null(info.Label);
            // Plane 3 is back without its label and with the computed depth 5 + 2 x 1 = 7 um.
            Assert.Equal(7, DepthUm(info), 9);
        }

        [Fact]
        public void AnExportedLayerIsImportedWithItsTilesAndParameters()
        {
            var folder = TestHost.NewFolder();
            var layer = NewLayer(3, 2);
            // 200 x 100 pixels over a 50 um tile give 0.25 um pixels and 25 um high tiles.
            layer.ScanResolution = new ScanResolution(200, 100);
            layer.TileHfw = new Length(50, LinearUnit.Micrometers);
            layer.OverlapVertical = new Percentage(25);
            layer.PixelFormat = PixelFormats.Gray16;
            layer.Planes = 2;
            layer.SetPlaneInfo(1, "deep");
            layer.LayerRotation = new Angle(15, AngleUnit.Degrees);
            layer.Tiles[2, 1].Queued = false;
            Acquire(layer, 1, 0);
            layer.SelectTile(layer.Tiles[0, 1]);
            var file = Path.Combine(folder, "scan.xml");

            layer.Export(file);

            TileLayer loaded;
            using (var stream = File.OpenRead(file))
            {
                loaded = TileLayer.Import(stream, false, false, false);
            }
            Assert.Equal(layer.Guid, loaded.Guid);
            Assert.Equal(new ScanResolution(200, 100), loaded.ScanResolution);
            Assert.Equal(0.25, Um(loaded.PixelSize), 9);
            // With 25% vertical overlap the second row adds 25 x 0.75 = 18.75 um.
            Assert.Equal(25 + 25 * 0.75, Um(loaded.TotalVfw), 9);
            Assert.Equal(PixelFormats.Gray16, loaded.PixelFormat);
            Assert.Equal("deep", loaded.GetPlaneInfo(1).Label);
            Assert.Equal(15, loaded.LayerRotation.GetValue(AngleUnit.Degrees), 9);
            // The acquired tile [1, 0] and the unqueued [2, 1] both print as dots.
            Assert.Equal("Q.Q/QQ.", Queued(loaded));
            Assert.True(loaded.Tiles[1, 0].Acquired);
            Assert.Equal("Tile_r0_c1_p0_ch0_t0.tif", loaded.Tiles[1, 0].GetImageFilename(0, 0, 0));
            Assert.True(loaded.Tiles[0, 1].IsSelected);
            // The imported layer, with an acquired tile, comes back unable to move or turn.
            Assert.False(loaded.CanMove);
            Assert.False(loaded.CanRotate);

            // Imported from the file (as a template), or copied: a fresh layer with the same grid, nothing acquired.
            foreach (var fresh in new[] { TileLayer.Import(file), layer.Copy() })
            {
                Assert.NotEqual(layer.Guid, fresh.Guid);
                Assert.NotEqual(layer.ChannelDefinitions[0].Guid, fresh.ChannelDefinitions[0].Guid);
                Assert.Equal("QQQ/QQ.", Queued(fresh));
                Assert.Null(fresh.Tiles[1, 0].GetImageFilename(0, 0, 0));
                Assert.Empty(fresh.GetSelectedTiles());
                Assert.True(fresh.CanMove);
            }
        }

        [Fact]
        public void ALayerClonedIntoAnotherProjectTakesItsFilesWithProgress()
        {
            var source = new PerseusProject(TestHost.NewFolder());
            var target = new PerseusProject(TestHost.NewFolder());
            var layer = NewLayer(2, 1);
            // The file and the metadata folder are made in the source project's folder.
            var name = Acquire(layer, 1, 0, source.FileSystemLocation);
            var metadata = layer.GetTilesMetaDataLocation(source.FileSystemLocation);
            Directory.CreateDirectory(Path.Combine(metadata, "sub"));
            File.WriteAllText(Path.Combine(metadata, "sub", "meta.xml"), "meta");
            var group = new LayerGroup();
            // The group already holds a layer named Scan inside a nested group, so the clone takes
            // the name "Scan (2)".
            group.Layers.Add(new LayerGroup { DisplayName = "Scan" });
            var progress = new List<double>();
            layer.CloneProgressChanged += (s, e) => progress.Add(e.Value);

            var clone = (TileLayer)layer.Clone(source, target, group, CancellationToken.None);

            Assert.Equal("Scan (2)", clone.DisplayName);
            Assert.NotEqual(layer.Guid, clone.Guid);
            Assert.Equal(name, clone.Tiles[1, 0].GetImageFilename(0, 0, 0));
            // The tile file is copied under the same name into the target project.
            Assert.Equal(name, File.ReadAllText(clone.GetFullTileName(target.FileSystemLocation, name)));
            Assert.Equal("meta", File.ReadAllText(Path.Combine(clone.GetTilesMetaDataLocation(target.FileSystemLocation), "sub", "meta.xml")));
            // Two progress reports are expected, at 50 and 100.
            Assert.Equal(new[] { 50.0, 100.0 }, progress);

            // A token already cancelled stops the clone with OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => layer.Clone(source, target, group, new CancellationToken(true)));
        }

        [Fact]
        public void ATileKeepsAFileNamePerChannelPlaneAndTimeFrameAndReportsChanges()
        {
            var layer = NewLayer(2, 1);
            layer.ChannelDefinitions.Add(new ChannelDefinition());
            layer.FirstPlaneIndex = 1;
            // Two channels, one plane at index 1 and two time frames give the valid ranges that
            // the throws below test.
            layer.TimeFrames = 2;
            var tile = layer.Tiles[1, 0];
            var changes = new List<TileImageChangedEventArgs>();
            layer.TileImageChanged += (s, e) => changes.Add(e);

            // The rectangle is kept with the name; the next set without one leaves it as it was.
            tile.SetImageFilename(1, 1, 1, "a.tif", new System.Drawing.Rectangle(1, 2, 3, 4));
            tile.SetImageFilename(1, 1, 1, "b.tif");
            tile.SetImageFilename(0, 1, 0, "c.tif");
            tile.ClearImageFilename(0, 1, 0);

            Assert.Equal("b.tif", tile.GetImageFilename(1, 1, 1));
            Assert.Equal(new System.Drawing.Rectangle(1, 2, 3, 4), tile.GetImageSubRect(1, 1, 1));
            Assert.Null(tile.GetImageFilename(0, 1, 0));
            // The first set of a slot has an empty old name, and a clear gives an empty new name.
            Assert.Equal(new[] { "->a.tif", "a.tif->b.tif", "->c.tif", "c.tif->" }, changes.Select(c => c.OldFilename + "->" + c.NewFilename));
            Assert.True(changes.All(c => c.Column == 1 && c.Row == 0));
            Assert.Equal(1, changes[1].Channel);
            Assert.Equal(1, changes[1].TimeFrame);
            // Channel 2, plane 0 (below first index 1) and time frame 2 are each one past a range.
            Assert.Throws<ArgumentOutOfRangeException>(() => tile.GetImageFilename(2, 1, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => tile.GetImageFilename(0, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => tile.GetImageFilename(0, 1, 2));

            // While updates are suspended setting a name raises no event, so the count stays at
            // four.
            layer.SuspendTileUpdates = true;
            tile.SetImageFilename(0, 1, 0, "d.tif");
            Assert.Equal(4, changes.Count);
        }

        [Fact]
        public void ATileImageRecordNoticesThatItsFileChanged()
        {
            var file = Path.Combine(TestHost.NewFolder(), "tile.tif");
            File.WriteAllText(file, "1");
            var record = new TileImageRecord { Filename = file };
            var changes = 0;
            record.PropertyChanged += (s, e) => changes++;

            // The same name with the file unchanged raises nothing.
            record.Filename = file;
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            // A later write time under the same name counts as a change and raises one event.
            record.Filename = file;

            Assert.Equal(1, changes);
        }

        [Fact]
        public void ATemplateAndTheOtherTileLayerDataAreSavedAndLoaded()
        {
            var template = new TileSetTemplate { DisplayName = "Wide", TileLayer = NewLayer(4, 2) };
            template.TileLayer.Tiles[3, 1].Queued = false;
            var wd = new WdInterpolationData { StageLocation2 = At(1, 2), WorkingDistance2 = new Length(4, LinearUnit.Millimeters) };
            var tilt = new TiltCorrectionData { Enabled = true, TiltCorrectionAngle = new Angle(3, AngleUnit.Degrees) };
            var selection = new TileLayerSelection();
            // A new selection is empty; setting its bounds makes it not empty.
            Assert.True(selection.IsEmpty);
            selection.Left = selection.Top = 0.25f;
            selection.Right = selection.Bottom = 0.75f;
            selection.MaxRow = 2;
            var export = new TileLayerExport { AppVersion = new Version(2, 1), TileLayer = NewLayer(2, 1), PluginParameters = "<p/>" };

            // The loaded object is cloned as well, and the clone still holds the loaded values.
            var wdCopy = (WdInterpolationData)TestHost.SaveAndLoad(wd).Clone();
            Assert.Equal(2, (double)wdCopy.StageLocation2.Y, 9);
            Assert.Equal(4, wdCopy.WorkingDistance2.GetValue(LinearUnit.Millimeters), 9);
            Assert.Equal(3, TestHost.SaveAndLoad(tilt).TiltCorrectionAngle.GetValue(AngleUnit.Degrees), 9);
            var loadedSelection = TestHost.SaveAndLoad(selection);
            Assert.False(loadedSelection.IsEmpty);
            Assert.Equal(2, loadedSelection.MaxRow);
            var loadedExport = TestHost.SaveAndLoad(export);
            Assert.Equal(new Version(2, 1), loadedExport.AppVersion);
            Assert.Equal(export.TileLayer.Guid, loadedExport.TileLayer.Guid);

            // A loaded template reports the changes of its layer.
            var loaded = TestHost.SaveAndLoad(template);
            var changes = new List<string>();
            loaded.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            // The template passes on its layer's change under the name "TileLayer.ShowGridLines".
            loaded.TileLayer.ShowGridLines = false;
            Assert.Equal("Wide", loaded.ToString());
            Assert.Equal("QQQQ/QQQ.", Queued(loaded.TileLayer));
            Assert.Equal(new[] { "TileLayer.ShowGridLines" }, changes);
        }

        [Fact]
        public void ALayerSavedAsAMipLayerIsLoadedAsAGeneratedLayer()
        {
            var file = Path.Combine(TestHost.NewFolder(), "mip.xml");
            NewLayer(1, 1).Export(file);
            var xml = File.ReadAllText(file);
            Assert.Contains("<IsMIPLayer>false</IsMIPLayer>", xml);
            // The exported XML holds the flag as false; only that text is turned to true before
            // loading.
            xml = xml.Replace("<IsMIPLayer>false</IsMIPLayer>", "<IsMIPLayer>true</IsMIPLayer>");

            var loaded = TileLayer.Import(new MemoryStream(Encoding.UTF8.GetBytes(xml)), false, false, false);

            // A layer loaded with the flag set counts as a generated layer.
            Assert.True(loaded.IsGeneratedLayer);
        }
    }
}
