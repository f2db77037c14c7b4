/*
 * Tests of the job types queued against tile, pyramid and holder layers: their display names,
 * start conditions, time estimates, progress rounding and how snapshots and save/load keep their
 * state. The constructor registers one JobControlTimeEstimationService instance before the jobs
 * are built, and the estimation test then reads that same instance to follow each job's estimate
 * as the layer and the job state change. Other tests build jobs directly and check what they
 * report or what survives TestHost.SaveAndLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.SAL;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Kept in a field so the tests can read the estimates the jobs add to it.
        /// </summary>
        private readonly JobControlTimeEstimationService estimations = new JobControlTimeEstimationService();

        public JobTests()
        {
            TestHost.RegisterServices();
            // Jobs built after this call report to this instance.
            MapsServices.RegisterService<IJobControlTimeEstimationService>(estimations);
        }

        [Fact]
        public void EachTileLayerJobNamesItsLayerAndSaysWhetherItCanStart()
        {
            // A tile layer whose name every job title below is built from.
            var layer = new TileLayer(2, 3) { DisplayName = "Scan" };
            var tiles = new List<TileData> { layer.Tiles[0, 0] };
            var stitch = new StitchJob(layer, 0, 0, new TileLayerSelection(), TestHost.NewFolder(), "scan.tif", false, true);
            // Each job maps to the display name it must report; AcquisitionJob and PreviewTileJob
            // both report as an acquisition.
            var jobs = new Dictionary<ITileLayerJob, string>
            {
                [new AcquisitionJob(layer)] = "Acquire: Scan",
                [new PreviewTileJob(layer, tiles)] = "Acquire: Scan",
                [stitch] = "Stitch: Scan",
                [new MipJob(layer, "Scan MIP", new List<int> { 0 }, false, ProjectionTechnique.Mip)] = "Scan MIP creating",
                [new GridDetectionJob(layer)] = "Grid squares detection on Scan",
                [new DeepFocusJob(layer)] = "Deep focus on Scan",
            };
            // RegistrationJob is kept out of the dictionary and checked through IJob on its own
            // below.
            var registration = new RegistrationJob(layer, 0, default(StitchingProfile));
            var other = Guid.NewGuid();

            foreach (var job in jobs.Keys)
            {
                Assert.Equal(jobs[job], job.DisplayName);
                // Among these jobs only an acquisition uses the microscope.
                Assert.Equal(job is AcquisitionJob, job.UsesMicroscope);
                Assert.Same(layer, job.TileLayer);
                Assert.Equal(layer.Guid, job.TileLayerGuid);
                // Each job contains the Guid of its own tile layer and no other Guid.
                Assert.True(job.Contains(layer.Guid));
                Assert.False(job.Contains(other));
                Assert.False(job.ContainsAnotherLayerExcept(other));
                // The executor allows an acquisition to start; the other jobs can start at once.
                Assert.Equal(!(job is AcquisitionJob), ((ProjectBaseJob)job).CanBeStarted);
            }
            IJob registrationJob = registration;
            Assert.Equal("Registration on Scan", registrationJob.DisplayName);
            Assert.False(registrationJob.UsesMicroscope);
            Assert.True(registration.Contains(layer.Guid) && !registration.Contains(other));
            Assert.True(registration.CanBeStarted);
            // Every job gets its own Guid, and none is left empty.
            var guids = jobs.Keys.Select(job => job.Guid).Append(registrationJob.Guid).ToList();
            Assert.Equal(guids.Count, guids.Distinct().Count());
            Assert.DoesNotContain(Guid.Empty, guids);
            // The pyramid MIP job titles itself from the name it is given, not from the layer, and
            // can start at once.
            var pyramidMip = new MipJobPyramid(new ImagePyramidLayer("Slide", false), "Slide MIP", new List<int> { 0 }, false, ProjectionTechnique.Aip);
            Assert.Equal("Slide MIP creating", pyramidMip.DisplayName);
            Assert.True(pyramidMip.CanBeStarted);

            // An error message blocks a stitch job until it is cleared.
            var changes = new List<string>();
            // Each change of the error message raises ErrorMessage and then CanBeStarted, so the
            // list records the order of the notifications.
            stitch.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            stitch.ErrorMessage = "The layer is not registered.";
            Assert.False(stitch.CanBeStarted);
            stitch.ErrorMessage = null;
            Assert.True(stitch.CanBeStarted);
            Assert.Equal(new[] { "ErrorMessage", "CanBeStarted", "ErrorMessage", "CanBeStarted" }, changes);
        }

        [Fact]
        public void TimeEstimatesFollowTheLayerAndLeaveWhenTheJobIsDone()
        {
            // Each tile is 1000 by 1000 pixels, so each tile counts as 1e6 pixels in the formulas
            // below.
            var layer = new TileLayer(2, 3) { ScanResolution = new ScanResolution(1000, 1000) };
            var registration = new RegistrationJob(layer, 0, default(StitchingProfile));
            // The last argument turns on brightness normalization, which multiplies the stitch
            // estimate by 1.2.
            var stitch = new StitchJob(layer, 0, 0, new TileLayerSelection(), TestHost.NewFolder(), "scan.tif", false, true, true);
            var grid = new GridDetectionJob(layer);

            // No tile is acquired yet: nothing to register or detect; a stitch of 2 x 3 tiles, with brightness normalization.
            Assert.Equal(TimeSpan.Zero, estimations.GetTimeEstimation(registration.Guid));
            Assert.Equal(TimeSpan.Zero, estimations.GetTimeEstimation(grid.Guid));
            // Six tiles of 1e6 pixels: (3 + 6e6 * 1.6e-7) * 1.2 = (3 + 0.96) * 1.2 = 4.752
            // seconds.
            Assert.Equal(TimeSpan.FromSeconds((3 + 6e6 * 1.6e-7) * 1.2), estimations.GetTimeEstimation(stitch.Guid));

            // One tile acquired: the acquisition progress moves; the stitch job waits for the registration progress.
            // Grid detection also deletes the squares found before.
            layer.Columns = 3;
            // Origin and tile width are set before a tile is marked acquired, so the layer has a
            // complete geometry when the estimates update.
            layer.Origin = new Position { X = new Rendario.Common.Quantities.Length(0), Y = new Rendario.Common.Quantities.Length(0) };
            layer.TileHfw = new Length(100, LinearUnit.Micrometers);
            // Two squares already exist; the grid estimate adds 0.023 seconds for deleting each of
            // them.
            layer.Layers.Add(new GridSquaresLayer(layer, new[] { new FovRectangle(), new FovRectangle() }));
            layer.Tiles[0, 0].Acquired = true;
            layer.Tiles[0, 0].Queued = false;
            // One acquired tile of 1e6 pixels: 1e6 ^ 0.935 * 9e-7 is about 0.367 seconds.
            Assert.Equal(TimeSpan.FromSeconds(Math.Pow(1e6, 0.935) * 9e-7), estimations.GetTimeEstimation(registration.Guid));
            // 1e6 ^ 0.409 * 0.00096 is about 0.273, and the two deletions add 0.046, about 0.319
            // seconds.
            Assert.Equal(TimeSpan.FromSeconds(Math.Pow(1e6, 0.409) * 0.00096 + 2 * 0.023), estimations.GetTimeEstimation(grid.Guid));
            // The stitch estimate still counts six tiles although the grid now has nine; it is
            // updated only on registration progress.
            Assert.Equal(TimeSpan.FromSeconds((3 + 6e6 * 1.6e-7) * 1.2), estimations.GetTimeEstimation(stitch.Guid));
            layer.Tiles[0, 0].RegistrationDetails = new RegistrationDetails { IsRegistered = true };
            // After a registration change nine tiles count: (3 + 9e6 * 1.6e-7) * 1.2 = (3 + 1.44)
            // * 1.2 = 5.328 seconds.
            Assert.Equal(TimeSpan.FromSeconds((3 + 9e6 * 1.6e-7) * 1.2), estimations.GetTimeEstimation(stitch.Guid));

            // Registration and stitch jobs leave when they turn inactive, a grid detection job when it is completed.
            registration.JobState = JobState.NotActive;
            stitch.JobState = JobState.NotActive;
            // The grid job keeps its estimate while it is not active and loses it only when
            // completed.
            grid.JobState = JobState.NotActive;
            Assert.Null(estimations.GetTimeEstimation(registration.Guid));
            Assert.Null(estimations.GetTimeEstimation(stitch.Guid));
            Assert.NotNull(estimations.GetTimeEstimation(grid.Guid));
            grid.JobState = JobState.Completed;
            Assert.Null(estimations.GetTimeEstimation(grid.Guid));
        }

        [Fact]
        public void ProgressIgnoresChangesBelowTwoDecimals()
        {
            var job = new DeepFocusJob(new TileLayer(1, 1));
            var changes = new List<string>();
            job.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            // Steps smaller than 0.01 are dropped: 0.503 keeps 0.5 and raises no change.
            job.Progress = 0.5;
            job.Progress = 0.503;
            Assert.Equal(0.5, job.Progress);
            // 0.51 differs by 0.01, which is enough to take the new value.
            job.Progress = 0.51;
            Assert.Equal(0.51, job.Progress);
            job.Progress = 0.996;
            // The step from 0.996 to 1 is only 0.004, but the assert shows it is still taken, so
            // reaching 1 is never dropped.
            job.Progress = 1;

            Assert.Equal(1, job.Progress);
            Assert.Equal(new[] { "Progress", "Progress", "Progress", "Progress" }, changes);
        }

        [Fact]
        public void AQueuedJobKeepsASnapshotOfTheJob()
        {
            // The job can start and has progress 0.25 when the snapshot is taken.
            var job = new AcquisitionJob(new TileLayer(1, 1) { DisplayName = "Overview" }) { Progress = 0.25, IsScheduled = false, CanBeStarted = true };
            job.JobState = JobState.NotActive;

            // The snapshot takes its values when it is built; the later changes to the job must
            // not reach it.
            var queued = new QueuedJob(job);
            job.Progress = 0.75;
            job.JobState = JobState.Completed;
            var loaded = TestHost.SaveAndLoad(queued);

            foreach (var snapshot in new[] { queued, loaded })
            {
                Assert.Equal(job.Guid, snapshot.Guid);
                Assert.Null(snapshot.PluginGuid);
                Assert.Equal("Acquire: Overview", snapshot.DisplayName);
                Assert.Equal(JobState.NotActive, snapshot.JobState);
                Assert.Equal(0.25, snapshot.Progress);
                Assert.False(snapshot.IsScheduled);
                Assert.True(snapshot.UsesMicroscope);
                // The snapshot reports that it cannot start, although the job itself could.
                Assert.False(snapshot.CanBeStarted);
            }
            // A snapshot of null gives a null display name instead of throwing.
            Assert.Null(new QueuedJob(null).DisplayName);
        }

        [Fact]
        public void PyramidSourceDataKeepsItsPixelFormatThroughSaveAndLoad()
        {
            var data = new PyramidSourceData(Guid.NewGuid()) { PixelFormat = PixelFormats.Gray16, ProjectLocation = "project", PyramidRelativeLocation = "pyramid" };

            var loaded = TestHost.SaveAndLoad(data);
            Assert.Equal(PixelFormats.Gray16, loaded.PixelFormat);
            Assert.Equal(data.Guid, loaded.Guid);
            Assert.Equal(Path.Combine("project", "pyramid"), loaded.PyramidLocation);
            // With no pixel format set, loading gives the undefined format rather than a default
            // one.
            Assert.Equal(ImageUtilities.UndefinedPixelFormat, TestHost.SaveAndLoad(new PyramidSourceData(Guid.NewGuid())).PixelFormat);

            // Older files carry only the System.Drawing pixel format.
            data.PixelFormat = PixelFormats.Gray8;
            // The regex strips the pixelFormat element from the XML before it is loaded, so the
            // format must come from the System.Drawing pixel format member that remains.
            var old = TestHost.SaveAndLoad(data, xml => System.Text.RegularExpressions.Regex.Replace(xml, "<pixelFormat>.*</pixelFormat>", ""));
            Assert.Equal(PixelFormats.Gray8, old.PixelFormat);
        }

        [Fact]
        public void APyramidJobIsLoadedWithAnUnsetFinishedHandle()
        {
            // A new job starts with the Finished handle unset; it is set here so the test can
            // check that loading does not carry the set state over.
            var job = new PyramidDrawImageJob { Guid = Guid.NewGuid(), ImageFile = "tile.tif", BaseImagePath = "images" };
            Assert.False(job.Finished.WaitOne(0));
            job.Finished.Set();
            Assert.True(job.Finished.WaitOne(0));

            var loaded = TestHost.SaveAndLoad(job);

            Assert.Equal(Path.Combine("images", "tile.tif"), loaded.FullImagePath);
            // The loaded job gets a new, unset handle, and ChangeZeroColor comes back true.
            Assert.False(loaded.Finished.WaitOne(0));
            Assert.True(loaded.ChangeZeroColor);
            loaded.Dispose();
            // Dispose releases the handle and leaves Finished null.
            Assert.Null(loaded.Finished);
        }

        [Fact]
        public void AHolderFiducialJobAsksAboutTheHoldersFiducials()
        {
            // The holder services must be registered before a HolderLayer is built from a
            // definition.
            var holderService = new HolderService();
            MapsServices.RegisterService<IHolderService>(holderService);
            MapsServices.RegisterService<IHolderManagerService>(new HolderManagerService(new HolderDefinitionManager(TestHost.NewFolder(), holderService)));
            var fiducials = new[] { "A", "B" }.Select(name => new FiducialDefinition(Guid.NewGuid(), name, new PointLength(0, 0, LinearUnit.Millimeters))).ToList();
            // A holder with the two fiducials A and B at the origin, an identity matrix and no
            // vector objects.
            var holder = new HolderLayer(new HolderDefinition(Guid.NewGuid(), "Stub holder", Matrix.Identity, fiducials, new VectorObject[0]), TestHost.NewFolder());
            var requests = holder.Fiducials.Select(fiducial => new FiducialRequest(fiducial, null)).ToList();

            // The two flags set NoStagePositioning and NoParameterSetting, in that order; the
            // dictionary is handed through as AdditionalParameters.
            var job = new HolderFiducialAcquireJob(holder, requests, true, false, new Dictionary<string, object> { ["exposure"] = 2 });

            IJob ijob = job;
            Assert.Equal("Fiducial acquisition", ijob.DisplayName);
            Assert.True(ijob.UsesMicroscope);
            Assert.Same(holder, job.Holder);
            Assert.Equal(new[] { "A", "B" }, job.FiducialRequests.Select(request => request.Fiducial.Name));
            Assert.True(job.NoStagePositioning);
            Assert.False(job.NoParameterSetting);
            Assert.Equal(2, job.AdditionalParameters["exposure"]);
        }
    }
}
