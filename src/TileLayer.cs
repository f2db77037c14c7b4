/*
 * Models a grid of image tiles that is acquired, masked, resized and persisted as one layer. The
 * grid lives in an ObservableTileDataArray, and each tile added to it gets property handlers, so
 * queued, acquired and registration changes flow back into the progress values, the acquired flags
 * and the data-size notifications. Geometry (tile and total field widths, overlaps, origin and
 * rotation) feeds StagePositioning, which the ellipse, polygon and grid masks use to decide which
 * tiles stay queued. Resizing rebuilds the tile array, renames or deletes tile image files on disk
 * with rollback when a rename fails, and raises begin, per-tile and finished events. Persistence
 * uses data contract serialization: the grid is flattened before writing and rebuilt, with
 * defaults for older data, after reading. Copies are made by exporting to a memory stream and
 * importing it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project.Properties;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.TilingMath;
using Maps.Common.Utils;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UsageTracking;

using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using Position = Rendario.Applications.SAL.Position;
using WindowsPixelFormat = System.Windows.Media.PixelFormat;
using WindowsPixelFormats = System.Windows.Media.PixelFormats;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A TileLayer is a visual layer composed of multiple tiles arranged in a grid pattern. The layer can be panned and zoomed and rotated. Individual tiles are selectable.
    /// </summary>
    [DataContract(IsReference = true), KnownType(typeof(PlaneInfo)), KnownType(typeof(LayerGroup))]
    public class TileLayer : MultiChannelVisibleLayer, IDragLayer, ICloneableLayer, IRotatableLayer, ILayerWithSelectableSubRegion
    {
        #region private variables

        /// <summary>
        /// Name of the sub-folder inside the tiles location that GetRawDataLocation returns and
        /// Reset(string) deletes with all its contents.
        /// </summary>
        private const string RawSubDir = "Raw data";

        /// <summary>
        /// Persisted flag. The constructor sets it to true as its last step, so new layers start
        /// with it on, while deserialized layers keep their stored value.
        /// </summary>
        [DataMember(Order = 20)]
        private bool isUsingFailedRegistrations;

        private List<DragHandlerPoint> dragPoints = new List<DragHandlerPoint>(); //!< Do not directly access - will init if empty! Cannot be in DataContract as it may contain a TileLayer reference! Use the dragPoints member to avoid null.

        /// <summary>
        /// Default tile resolution in pixels, 512 wide and 442 high. The width drives PixelSize,
        /// and the height-to-width ratio drives TileVfw.
        /// </summary>
        [DataMember]
        private ScanResolution scanResolution = new ScanResolution(512, 442);

        /// <summary>
        /// Working pixel format. On save its text form is copied to pixelFormatString, and on load
        /// it is rebuilt from that text or from the legacy colour depth.
        /// </summary>
        [DataMember(Order = 5)]
        private WindowsPixelFormat pixelFormat = WindowsPixelFormats.Gray8;

        /// <summary>
        /// Text copy of PixelFormat. OnSerializing refreshes it, and OnDeserialized parses it back
        /// with PixelFormatConverter.
        /// </summary>
        [DataMember(Order = 10)]
        private string pixelFormatString = String.Empty;

        /// <summary>
        /// The default equals the default tile width divided by the default scan width: 100 µm /
        /// 512 = 0.1953125 µm.
        /// </summary>
        [DataMember]
        private Length pixelSize = new Length(0.1953125, LinearUnit.Micrometers);

        [DataMember]
        private Length tileHfw = new Length(100, LinearUnit.Micrometers);

        /// <summary>
        /// Derived value, recomputed from columns, tileHfw and the horizontal overlap whenever any
        /// of them changes. It stays zero until the first resize sets the grid size.
        /// </summary>
        [DataMember]
        private Length totalHfw = new Length(0, LinearUnit.Micrometers);

        [DataMember]
        private int planes = 1;

        /// <summary>
        /// Used with firstPlaneDistance to compute plane depths when no explicit depth is stored:
        /// depth = first distance + plane offset × spacing.
        /// </summary>
        [DataMember(Order = 6)]
        private Length planeSpacing = Length.Zero;

        [DataMember(Order = 7)]
        private Length firstPlaneDistance = Length.Zero;

        /// <summary>
        /// Older data can carry zero here; OnDeserialized raises it to 1.
        /// </summary>
        [DataMember(Order = 2)]
        private int timeFrames = 1;

        /// <summary>
        /// Overlap in percent between neighbouring tiles, 10 by default. The vertical value feeds
        /// TotalVfw and the horizontal one feeds totalHfw.
        /// </summary>
        [DataMember]
        private Percentage overlapVertical = new Percentage(10);

        [DataMember]
        private Percentage overlapHorizontal = new Percentage(10);

        [DataMember]
        private bool showGridLines = true;

        [DataMember(Order = 9)]
        private bool autoCBCorrection;

        /// <summary>
        /// Grid width in tiles. Only resize_Dimensions writes it, which keeps totalHfw in step.
        /// </summary>
        [DataMember]
        private uint columns;

        [DataMember]
        private uint rows;

        /// <summary>
        /// Keyed by absolute plane index, that is FirstPlaneIndex plus the zero-based plane number.
        /// Entries above the plane count are removed when Planes shrinks.
        /// </summary>
        [DataMember(Order = 8)]
        private IDictionary<int, IPlaneInfo> planeInfos;

        [DataMember(Order = 12)]
        private bool planesUnaligned;

        /// <summary>
        /// The stored member name keeps its existing spelling. Changing Name would stop projects
        /// saved earlier from supplying this value.
        /// </summary>
        [DataMember(Name = "refrencePlane")]
        private int referencePlane;

        [DataMember]
        private int referenceChannelIndex;

        /// <summary>
        /// Absolute plane index. The DisplayPlane, Planes and FirstPlaneIndex setters keep it
        /// between FirstPlaneIndex and FirstPlaneIndex + Planes - 1.
        /// </summary>
        [DataMember]
        private int displayPlane;

        /// <summary>
        /// Absolute index of the first plane. All plane loops in this class run from this value up
        /// to FirstPlaneIndex + Planes - 1.
        /// </summary>
        [DataMember(Order = 16, Name = "FirstPlaneIndex")]
        private int firstPlaneIndex;

        /// <summary>
        /// Never carried into an imported layer: Import sets it to null.
        /// </summary>
        [DataMember(Order = 19, EmitDefaultValue = false, IsRequired = false)]
        private List<List<Point>> detectedGrids;

        #region Compatibility

        /// <summary>
        /// Legacy member, kept so that older data can still be read. EmitDefaultValue = false
        /// leaves it out of the output while it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "acquisitionParameters")]
        private object compatibilityAcquisitionParameters;

        [DataMember]
        private Position origin;

        /// <summary>
        /// Legacy colour depth read from older data. A value of 16 selects Gray16 on load; the
        /// field is then set to null so it is no longer written.
        /// </summary>
        [DataMember(Order = 3, Name = "colorDepth", EmitDefaultValue = false)]
        private int? compatibilityColorDepth;

        #endregion

        // non DataContract
        private bool hasAcquiredTiles;

        /// <summary>
        /// Result of the last scan of the tiles: true only when no tile is queued or in progress.
        /// </summary>
        private bool allTilesAreAcquired;

        private bool disableAutoStitching;

        //indicator that a layer will become generally unavailable for further acquisition.
        //that does not necessarily mean that it is currently in an active acquisition!
        private int numAcquisitionLocks;

        //if this value gets set to true, no events will get invoked that would otherwise communicate
        //any changes made to the tiles.
        private bool suspendTileUpdates;

        /// <summary>
        /// True only while Resize runs. tile_ImageFilenameChanged uses it to raise TileImageRenamed
        /// instead of TileImageChanged.
        /// </summary>
        private bool resizing;

        // set when tiles are loaded (to cause event chains)
        private ObservableTileDataArray tiles;

        /// <summary>
        /// Flat copy of the grid at index column + columns × row. DehydrateTiles fills it before
        /// writing, and RehydrateTiles consumes it and then clears it after reading.
        /// </summary>
        [DataMember]
        private TileData[] tilesForSerialization;

        /// <summary>
        /// Null means no progress has been computed or set yet; AcquisitionProgress reads it as 0.
        /// </summary>
        [DataMember(Order = 12)] private double? acquisitionProgress;
        /// <summary>
        /// When true, UpdateProgress keeps a value set through SetAcquisitionProgress instead of
        /// recomputing it from the tiles.
        /// </summary>
        [DataMember(Order = 13, Name = "explicitAcquisitonProgress")] public bool explicitAcquisitionProgress;

        [DataMember(Order = 22)] private TimeSpan? acquisitionTime;
        /// <summary>
        /// Not persisted. It is recomputed from the tiles by UpdateProgress.
        /// </summary>
        private double registrationProgress;
        /// <summary>
        /// Mirrors whether Permissions contains the Rotate flag; UpdateCanRotate refreshes it.
        /// </summary>
        private bool canRotate;

        #region Mask

        /// <summary>
        /// Polygon vertices stored as offsets from Origin, in fractions of TotalHfw and TotalVfw.
        /// This lets the mask follow the layer when it moves or is resized; see
        /// CreatePolygonOffsetCollection.
        /// </summary>
        [DataMember(Order = 14)]
        private Point[] polygonMask;

        /// <summary>
        /// Grid polygons are compared directly against the tile outlines from
        /// GetTransformTilePolygon, so they must be in the same coordinate space.
        /// </summary>
        [DataMember(Order = 18)]
        private List<List<Point>> gridMask;

        [DataMember(Order = 15)]
        private MaskShape maskShape;

        #endregion

        /// <summary>
        /// Legacy flag read from older data. OnDeserialized copies a true value into
        /// IsGeneratedLayer.
        /// </summary>
        [DataMember(Order = 2)]
        [Obsolete("Use IsGeneratedLayer instead.")]
        private bool IsMIPLayer { get; set; }

        /// <summary>
        /// The LayerRotation seen at the previous OnPropertyChanged call. It is the baseline for
        /// computing how far a rotation change turned the layer.
        /// </summary>
        private Angle previousLayerRotation;

        [DataMember(Order = 21)]
        private TileAcquisitionOrder tileAcquisitionOrder;

        /// <summary>
        /// Creates a tile layer with a default 10x10 tile grid.
        /// </summary>
        public TileLayer()
            : this(10, 10)
        {
        }

        /// <summary>
        /// Creates a tile layer with a specified grid size.
        /// </summary>
        /// <param name="columns">The number of columns in the grid.</param>
        /// <param name="rows">The number of rows in the grid.</param>
        public TileLayer(uint columns, uint rows)
            : this(columns, rows, Guid.NewGuid())
        {
        }

        /// <summary>
        /// Creates a tile layer with a specified grid size and identifier.
        /// </summary>
        /// <param name="columns">The number of columns in the grid.</param>
        /// <param name="rows">The number of rows in the grid.</param>
        /// <param name="guid">The unique identifier for this layer.</param>
        public TileLayer(uint columns, uint rows, Guid guid, string displayName = null) : base(guid, true)
        {
            // The tile array and its collection handler must exist before Resize. Resize fills the
            // array and relies on that handler to wire each new tile's property events.
            tiles = new ObservableTileDataArray(this);
            tiles.CollectionChanged += Tiles_CollectionChanged;

            DisplayName = displayName;
            numAcquisitionLocks = 0;
            suspendTileUpdates = false;

            // Both values already default to 1, so these assignments change nothing and raise no
            // notifications.
            Planes = 1;
            TimeFrames = 1;

            LayerRotation = new Angle(0, AngleUnit.Degrees);
            PreviewTileLayer = new PreviewLayer("Preview " + DisplayName);

            // The columns and rows fields are still zero, so a nonzero size passes the no-change
            // shortcut in body_Resize. The two-argument overload is simulated, so no files are
            // touched and no confirmation is asked.
            Resize(columns, rows);

            // Initialize creates PlaneInfos and the other defaults that deserialization needs as
            // well.
            Initialize();

            // Progress and the acquired flags are computed once for the new tiles. After that they
            // follow tile property changes.
            UpdateProgress();
            UpdateTilesAcquired();

            // Subscribed only now, so the property changes raised during construction do not reach
            // this_PropertyChanged.
            PropertyChanged += this_PropertyChanged;
            UpdateCanRotate();

            isUsingFailedRegistrations = true;
        }

        /// <summary>
        /// Shared by the constructor and OnDeserialized. The data contract serializer runs no
        /// constructors or field initializers, so members missing from older data arrive null and
        /// are filled here.
        /// </summary>
        void Initialize()
        {
            resizing = false;

            //assume the mask is already up to date
            AskToRefreshGridMask = true;

            if (PlaneInfos == null)
            {
                // The plane count is only a capacity hint; SetPlaneInfo adds entries as needed.
                PlaneInfos = new Dictionary<int, IPlaneInfo>(Planes);
            }

            if (PreviewTileLayer == null)
            {
                PreviewTileLayer = new PreviewLayer("Preview " + DisplayName);
            }

            if (PlaneSpacing == null)
                PlaneSpacing = Length.Zero;

            if (FirstPlaneDistance == null)
                FirstPlaneDistance = Length.Zero;
        }

        /// <summary>
        /// Gets or sets a boolean representing if the layer has tiles which registered but there was an error in registration
        /// </summary>
        public bool IsUsingFailedRegistrations
        {
            get { return isUsingFailedRegistrations; }
            set { isUsingFailedRegistrations = value; }
        }

        /// <summary>
        /// Reacts to the layer's own notifications. Permission changes refresh CanRotate, and
        /// changes to acquisition state or channels are forwarded as data-size changes.
        /// </summary>
        private void this_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Permissions":
                    UpdateCanRotate();
                    break;
                case "HasAcquiredTiles":
                    UpdateCanRotate();
                    OnDataSizeParameterChanged(e.PropertyName);
                    break;
                case "ChannelDefinitions":
                    OnDataSizeParameterChanged(e.PropertyName);
                    break;
            }
        }

        protected override void OnSerializing(StreamingContext context)
        {
            base.OnSerializing(context);

            // The format is saved as text so that OnDeserialized can rebuild it with
            // PixelFormatConverter.
            pixelFormatString = PixelFormat.ToString();
        }

        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);

            // Defaults are restored first. Then the flat tile array is turned back into the grid,
            // so the progress and flag updates further down see the real tiles.
            Initialize();
            RehydrateTiles();

            if (IsMIPLayer)
                IsGeneratedLayer = true;

            if (LayerRotation == null)
            {
                LayerRotation = new Angle(0, AngleUnit.Degrees);
            }

            // A negative reference channel is moved to the first channel, but only when at least
            // one channel exists.
            if (ReferenceChannelIndex < 0 && ChannelDefinitions.Count > 0)
            {
                ReferenceChannelIndex = 0;
            }

            if (timeFrames == 0)
            {
                timeFrames = 1;
            }

            // Order of precedence: a legacy colour depth of 16 wins, then a stored format string,
            // and Gray8 is used otherwise.
            if (compatibilityColorDepth != null && compatibilityColorDepth == 16)
            {
                pixelFormat = WindowsPixelFormats.Gray16;
            }
            else if (!String.IsNullOrEmpty(pixelFormatString))
            {
                var converter = new PixelFormatConverter();

                pixelFormat = (WindowsPixelFormat)converter.ConvertFromString(pixelFormatString);
            }
            else
            {
                pixelFormat = WindowsPixelFormats.Gray8;
            }

            UpdateProgress();
            UpdateTilesAcquired();

            // Cleared so the legacy value is not written again, since the member is not emitted
            // while null.
            compatibilityColorDepth = null;

            // Subscribed here because a deserialized object skips the constructor that normally
            // does this.
            PropertyChanged += this_PropertyChanged;
            UpdateCanRotate();

            // A layer loaded with acquired tiles loses its Rotate and Move permissions here.
            UpdatePermissionsBasedOnCurrentState();
        }

        /// <summary>
        /// Alias for Origin. The setter raises StagePosition after the notifications that Origin's
        /// own setter raises.
        /// </summary>
        public override Position StagePosition
        {
            get { return Origin; }
            set
            {
                Origin = value;
                OnPropertyChanged(nameof(StagePosition));
            }
        }

        /// <summary>
        /// The rectangle is built from the origin coordinates read as meters, the total field
        /// widths, and both the stage rotation and the layer rotation.
        /// </summary>
        public override FovRectangle GetVisibleBounds()
        {
            var centerPositionX = new Length((double)Origin.X, LinearUnit.Meters);
            var centerPositionY = new Length((double)Origin.Y, LinearUnit.Meters);
            return FovRectangleFactory.Create(centerPositionX, centerPositionY, TotalHfw, TotalVfw, StagePosition.GetRotation(), LayerRotation);
        }

        #endregion

        #region IDragLayer Members

        /// <summary>
        /// Raised each time the displayPlane is changed.
        /// </summary>
        public event EventHandler DisplayPlaneChanged;

        /// <summary>
        /// Raised each time some <see cref="Tiles"/> image filename changes. With data source pyramid.
        /// </summary>
        /// <remarks>This is what UI components subscribe to when they need to track the tile data in a tile layer.</remarks>
        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;

        /// <summary>
        /// Raised each time some <see cref="TileData"/> has a filename change resulting from a TileLayer resize.
        /// </summary>
        /// <remarks>This is what UI components subscribe to when they need to track the tile data in a tile layer.</remarks>
        public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;

        public bool CanMove => Permissions.HasFlag(LayerPermission.Move);

        /// <summary>
        /// False while any acquisition lock is held, whatever the permissions say.
        /// </summary>
        public bool CanResize => !IsLockedByAcquisition() && Permissions.HasFlag(LayerPermission.Resize);

        /// <summary>
        /// Applies the origin and grid size of a dragged template layer. The acquired state is read
        /// before the resize, because the resize can change it, and that earlier value decides
        /// whether the mask is re-applied.
        /// </summary>
        public void Resize(IDragLayer template, bool left, bool up, bool simulated, PerseusProject perseusProject)
        {
            var tileLayerHasAcquiredTiles = HasAcquiredTiles;

            var tileLayer = template as TileLayer;

            // Busy cursor while the resize runs; it is reset to the default afterwards.
            Mouse.OverrideCursor = Cursors.AppStarting;

            Resize(tileLayer.Origin, tileLayer.Columns,
                tileLayer.Rows, left, up, simulated, perseusProject);

            UpdateTilesAcquired();

            // Re-applies an ellipse or polygon mask to the new grid, unless the layer had acquired
            // tiles before the resize.
            OnMaskShapeChanged(tileLayerHasAcquiredTiles);

            Mouse.OverrideCursor = null;
        }

        public EventHandler DragStarted { get; set; }

        public EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }

        public EventHandler<LayerDraggingEventArgs> Dragging { get; set; }

        public EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }

        public int DragPointRadius { get; set; }

        public List<DragHandlerPoint> DragPoints
        {
            get { return dragPoints ?? (dragPoints = new List<DragHandlerPoint>()); }
        }

        #endregion IDragLayer Members

        #region IDragLayer Members

        IDragLayer IDragLayer.Copy()
        {
            return Copy();
        }

        /// <summary>
        /// Deep copy made by serializing this layer to memory and importing it again. With reset
        /// true, the copy comes back unacquired with new layer and channel identifiers.
        /// newPluginGuid, when given, replaces the copy's plugin identifier.
        /// </summary>
        public TileLayer Copy(bool reset = true, bool assignNewGuid = true, bool assignNewChannelGuids = true, Guid? newPluginGuid = null)
        {
            TileLayer layer = null;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                Export(memoryStream);

                // Rewinds the stream so Import reads from the start of what Export just wrote.
                memoryStream.Seek(0, SeekOrigin.Begin);

                layer = TileLayer.Import(memoryStream, reset, assignNewGuid,
                    assignNewChannelGuids);
            }

            if (newPluginGuid.HasValue)
            {
                layer.PluginGuid = newPluginGuid.Value;
            }

            return layer;
        }

        #endregion IDragLayer Members

        #region ICloneableLayer Members

        /// <summary>
        /// Copies without reset, so the acquired state and image filenames carry over. The tile
        /// image folder and then the metadata folder are copied from the source project into the
        /// folders the new layer uses in the target project.
        /// </summary>
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken)
        {
            var layer = Copy(false);

            targetProject.AssignUniqueLayerName(targetGroup, layer, true);

            // cloneTotalProgress is the offset for the current copy phase: 0 while tile images are
            // copied and 50 while metadata is copied.
            cloneTotalProgress = 0;

            var sourceDirectory = GetTilesLocation(sourceProject.FileSystemLocation);
            var targetDirectory = layer.GetTilesLocation(targetProject.FileSystemLocation);

            CopyFilesWithProgress(sourceDirectory, targetDirectory, cancellationToken);

            cloneTotalProgress = 50;

            sourceDirectory = GetTilesMetaDataLocation(sourceProject.FileSystemLocation);
            targetDirectory = layer.GetTilesMetaDataLocation(targetProject.FileSystemLocation);

            CopyFilesWithProgress(sourceDirectory, targetDirectory, cancellationToken);

            return layer;
        }

        private double cloneTotalProgress;

        /// <summary>
        /// Halves the copier's progress and adds the phase offset. A copier progress of 40 during
        /// the metadata phase is reported as 50 + 20 = 70.
        /// </summary>
        private void directoryCopier_ProgressChanged(object sender, double progress)
        {
            CloneProgressChanged?.Invoke(this, new Base.Types.EventArgs<double>(this.cloneTotalProgress + progress / 2));
        }

        public event EventHandler<Base.Types.EventArgs<double>> CloneProgressChanged;

        /// <summary>
        /// A missing source folder is skipped without error. The handler is detached in finally, so
        /// it is removed even when Start throws or is cancelled.
        /// </summary>
        private void CopyFilesWithProgress(string sourceDirectory, string targetDirectory,
            CancellationToken cancellationToken)
        {
            if (Directory.Exists(sourceDirectory))
            {
                var directoryCopier = new DirectoryCopier(sourceDirectory, targetDirectory, cancellationToken);
                try
                {
                    directoryCopier.ProgressChanged += directoryCopier_ProgressChanged;

                    directoryCopier.Start();
                }
                finally
                {
                    directoryCopier.ProgressChanged -= directoryCopier_ProgressChanged;
                }
            }
        }

        #endregion

        /// <summary>
        /// Legacy value with no change notification; it is kept only for compatibility with older
        /// data.
        /// </summary>
        public object CompatibilityAcquisitionParameters
        {
            get { return compatibilityAcquisitionParameters; }
            set
            {
                if (compatibilityAcquisitionParameters != value)
                {
                    compatibilityAcquisitionParameters = value;
                }
            }
        }

        #region tile selection

        /// <summary>
        /// Scans the whole grid each time. Order follows the tile array's enumeration.
        /// </summary>
        public List<TileData> GetSelectedTiles()
        {
            var selectedTiles = new List<TileData>();

            foreach (TileData tile in Tiles)
            {
                if (tile.IsSelected)
                {
                    selectedTiles.Add(tile);
                }
            }

            return selectedTiles;
        }

        /// <summary>
        /// Walks the grid row by row, left to right. A tile qualifies when its registration details
        /// call for manual correction.
        /// </summary>
        public List<TileData> GetFailedRegistrationTiles()
        {
            var returnTiles = new List<TileData>();

            for (int iRow = 0; iRow < Rows; iRow++)
            {
                for (int iCol = 0; iCol < Columns; iCol++)
                {
                    TileData tile = Tiles[iCol, iRow];
                    if (tile.RegistrationDetails.RequiresManualCorrection)
                    {
                        returnTiles.Add(tile);
                    }
                }
            }

            return returnTiles;
        }

        /// <summary>
        /// X is the column and Y the row, matching the Tiles[column, row] indexing.
        /// </summary>
        public void SetSingleSelectedTile(System.Drawing.Point tileXy)
        {
            SetSingleSelectedTile(Tiles[tileXy.X, tileXy.Y]);
        }

        /// <summary>
        /// Selects exactly the given tile, matched by reference, and deselects every other. A tile
        /// not in this grid, or null, deselects all. SelectedTilesChanged is raised once, and only
        /// if some tile changed.
        /// </summary>
        public void SetSingleSelectedTile(TileData tile)
        {
            bool anythingChanged = false;

            foreach (TileData t in Tiles)
            {
                bool select = ReferenceEquals(tile, t);

                if (t.IsSelected != select)
                {
                    if (select)
                    {
                        // The flag is set before subscribing and cleared after unsubscribing. So
                        // the IsSelected change itself never reaches SelectedTilePropertyChanged;
                        // SelectedTilesChanged reports it instead.
                        t.IsSelected = true;

                        //manually subscribe selected tiles, to avoid expensive loops later.
                        t.PropertyChanged += SelectedTile_PropertyChanged;
                    }
                    else
                    {
                        t.PropertyChanged -= SelectedTile_PropertyChanged;
                        t.IsSelected = false;
                    }

                    anythingChanged = true;
                }
            }

            if (anythingChanged) OnSelectedTilesChanged();
        }

        /// <summary>
        /// Sets the list of selected tiles to the given tiles.
        /// </summary>
        /// <param name="tiles"></param>
        public void SetSelectedTiles(IEnumerable<TileData> tiles)
        {
            // Contains is called once per grid tile. For a plain sequence, each call walks the
            // sequence again.
            bool anythingChanged = false;

            foreach (TileData t in Tiles)
            {
                bool select = tiles.Contains(t);

                if (t.IsSelected != select)
                {
                    if (select)
                    {
                        t.IsSelected = true;

                        //manually subscribe selected tiles, to avoid expensive loops later.
                        t.PropertyChanged += SelectedTile_PropertyChanged;
                    }
                    else
                    {
                        t.PropertyChanged -= SelectedTile_PropertyChanged;
                        t.IsSelected = false;
                    }

                    anythingChanged = true;
                }
            }

            if (anythingChanged) OnSelectedTilesChanged();
        }

        /// <summary>
        /// Selects the given tile. Change notifications are communicated.
        /// </summary>
        /// <param name="tile"></param>
        public void SelectTile(TileData tile)
        {
            // An already-selected tile returns early, which also keeps the handler from being
            // attached twice.
            if (tile.IsSelected) return;

            tile.IsSelected = true;

            //manually subscribe selected tiles, to avoid expensive loops later.
            tile.PropertyChanged += SelectedTile_PropertyChanged;

            OnSelectedTilesChanged();
        }

        /// <summary>
        /// Adds to the current selection without clearing it, and raises a single
        /// SelectedTilesChanged for the whole batch.
        /// </summary>
        public void SelectTiles(IEnumerable<TileData> tiles)
        {
            bool anythingChanged = false;
            foreach (TileData tile in tiles)
            {
                if (tile.IsSelected == false)
                {
                    tile.IsSelected = true;

                    //manually subscribe selected tiles, to avoid expensive loops later.
                    tile.PropertyChanged += SelectedTile_PropertyChanged;

                    anythingChanged = true;
                }
            }

            if (anythingChanged) OnSelectedTilesChanged();
        }

        /// <summary>
        /// Unselects the given tile. Change notifications are communicated.
        /// </summary>
        /// <param name="tile"></param>
        public void UnselectTile(TileData tile)
        {
            if (!tile.IsSelected) return;

            tile.PropertyChanged -= SelectedTile_PropertyChanged;
            tile.IsSelected = false;

            OnSelectedTilesChanged();
        }

        /// <summary>
        /// Removes only the given tiles from the selection; tiles not selected are ignored. One
        /// notification covers the batch.
        /// </summary>
        public void UnselectTiles(IEnumerable<TileData> tiles)
        {
            bool anythingChanged = false;

            foreach (TileData tile in tiles)
            {
                if (tile.IsSelected)
                {
                    tile.PropertyChanged -= SelectedTile_PropertyChanged;
                    tile.IsSelected = false;

                    anythingChanged = true;
                }
            }

            if (anythingChanged) OnSelectedTilesChanged();
        }

        #endregion

        #region Origin

        public Position Origin
        {
            get { return origin; }
            set
            {
                if (!ReferenceEquals(origin, value))
                {
                    //origin posX or posY may be null...
                    if (value.HasX || value.HasY)
                    {
                        // Each delta is the new coordinate minus the old one, or an empty length
                        // when either position lacks that axis. Moving X from 2 mm to 5 mm gives a
                        // delta of 3 mm.
                        var positionX = value.HasX && origin.HasX ? value.X - origin.X : Maps.Common.Extensions.RendarioTypesConversions.ToQuantity(Length.Empty);
                        var positionY = value.HasY && origin.HasY ? value.Y - origin.Y : Maps.Common.Extensions.RendarioTypesConversions.ToQuantity(Length.Empty);

                        // Raised before the field changes, so handlers that read Origin still see
                        // the old position.
                        OriginChanged?.Invoke(this, new Maps.Plugins.Interfaces.LocationChangedEventArgs(Maps.Common.Extensions.PluginTypeConversions.ToPluginType(positionX), Maps.Common.Extensions.PluginTypeConversions.ToPluginType(positionY)));
                    }

                    origin = value;

                    OnPropertyChanged(nameof(Origin));
                    OnPropertyChanged(nameof(StagePosition));
                }
            }
        }

        public event EventHandler<Maps.Plugins.Interfaces.LocationChangedEventArgs> OriginChanged;

        #endregion

        /// <summary>
        /// Gets the PreviewLayer for this TileLayer.
        /// </summary>
        public PreviewLayer PreviewTileLayer { get; private set; }

        /// <summary>
        /// Invoked from OnPropertyChanged with the change in rotation, not the absolute angle.
        /// </summary>
        public EventHandler<RotatedEventArgs> LayerRotationChanged { get; set; }

        private void OnLayerRotationChanged(Angle delta)
        {
            LayerRotationChanged?.Invoke(this, new RotatedEventArgs(PluginTypeConversions.ToPluginType(delta)));
        }

        #region properties

        /// <summary>
        /// Gets or sets the ScanResolution for the tiles of the layer. All tiles on a layer have the same resolution.
        /// </summary>
        public ScanResolution ScanResolution
        {
            get { return scanResolution; }
            set
            {
                if (!scanResolution.Equals(value))
                {
                    scanResolution = value;

                    // Pixel size follows the tile width. With TileHfw 100 µm and a width of 512,
                    // PixelSize becomes 100 / 512 = 0.1953125 µm.
                    PixelSize = tileHfw / (double)scanResolution.Width;

                    // Reports the new resolution to the usage tracking service when that service
                    // is registered.
                    IRevulyticsService usageTracking = MapsServices.GetService<IRevulyticsService>();

                    usageTracking?.revulyticsSDK.TrackEventText("PropertyChanges", "ResolutionSetTo", value.ToString(), "");

                    OnPropertyChanged(nameof(ScanResolution));
                    OnDataSizeParameterChanged(nameof(ScanResolution));
                }
            }
        }

        /// <summary>
        /// Gets of sets the pixel format of the tiles of the layer. All tiles on a layer have the same pixel format.
        /// </summary>
        /// <remarks>If changed during an acquisition, the tiles currently being acquired will not use the new pixel format.</remarks>
        public WindowsPixelFormat PixelFormat
        {
            get { return pixelFormat; }
            set
            {
                if (pixelFormat != value)
                {
                    pixelFormat = value;

                    OnPropertyChanged(nameof(PixelFormat));
                    OnDataSizeParameterChanged(nameof(PixelFormat));
                }
            }
        }

        /// <summary>
        /// Gets of sets the auto CB correction after acquisitions is enabled
        /// </summary>
        public bool AutoCBCorrection
        {
            get { return autoCBCorrection; }
            set
            {
                if (autoCBCorrection != value)
                {
                    autoCBCorrection = value;

                    OnPropertyChanged(nameof(AutoCBCorrection));
                }
            }
        }

        /// <summary>
        /// Gets or sets the tile pixel size.
        /// </summary>
        public Length PixelSize
        {
            get { return pixelSize; }
            set
            {
                // An infinite size is stored as NaN instead; any other value, including NaN, is
                // compared and stored as given.
                if (Double.IsInfinity(value.RawValue))
                {
                    value = new Length(Double.NaN);
                }
                if (pixelSize != value)
                {
                    pixelSize = value;
                    OnPropertyChanged(nameof(PixelSize));
                }
            }
        }

        /// <summary>
        /// Gets or sets the X field width of each tile.
        /// </summary>
        public Length TileHfw
        {
            get { return tileHfw; }
            set
            {
                // Changing the tile width also recomputes totalHfw for the current columns and
                // overlap, and PixelSize for the current scan width. TotalHfw is notified because
                // its field was written directly.
                if (tileHfw != value)
                {
                    if (value == null)
                    {
                        throw new ArgumentNullException(nameof(value), "TileHfw cannot be null");
                    }

                    tileHfw = value;
                    totalHfw = StagePositioning.GetTotalSize(Columns, tileHfw, OverlapHorizontal);
                    PixelSize = tileHfw / (double)ScanResolution.Width;

                    OnPropertyChanged(nameof(TileHfw));
                    OnPropertyChanged(nameof(TotalHfw));
                }
            }
        }

        /// <summary>
        /// Gets the Y field width of each tile.
        /// </summary>
        public Length TileVfw => tileHfw * (double)ScanResolution.Height / (double)ScanResolution.Width;

        /// <summary>
        /// Gets or sets the X field width of the tile layer.
        /// </summary>
        /// <remarks>Existing tiles will be retained, so that it may be difficult to exactly match the field width with the tile set.
        /// Consider using SetTotalHfw to acheive an exact match. Negative values for the new field width should not be specified.</remarks>
        public Length TotalHfw
        {
            get { return totalHfw; }
            set
            {
                if (totalHfw != value)
                {
                    if (value == null)
                    {
                        throw new ArgumentNullException(nameof(value), "TotalHfw cannot be null");
                    }

                    if (value.Equals(Length.Zero))
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), "TotalHfw must be greater than zero.");
                    }

                    // The column count is the number of tiles needed to cover the new width. Rows
                    // are scaled by the same factor and rounded up: 10 columns and 8 rows becoming
                    // 15 columns gives ceil(15 / 10 × 8) = 12 rows.
                    uint newColumns = StagePositioning.GetTileCount(TileHfw, value, OverlapHorizontal);
                    uint newRows =
                        (uint)Math.Ceiling((double)newColumns / Columns *
                                           Rows);

                    // The current mask is captured and scaled by the ratio of new to old total
                    // width before the grid changes. It is applied again to the resized grid.
                    TileLayerMask mask = new TileLayerMask(this);
                    mask.Scale(value / totalHfw);

                    Resize(newColumns, newRows);

                    mask.ApplyOnTileLayer(this);

                    // Tells listeners to re-evaluate which tiles are queued, now that the grid and
                    // the mask have changed.
                    OnTilesQueuedStateInvalidated();

                    OnPropertyChanged(nameof(TotalHfw));
                }
            }
        }

        /// <summary>
        /// Gets the Y field of the tile layer.
        /// </summary>
        public Length TotalVfw
        {
            // Computed on every read from the rows field, TileVfw and the vertical overlap; it has
            // no setter.
            get { return StagePositioning.GetTotalSize(rows, TileVfw, overlapVertical); }
        }

        /// <summary>
        /// Gets or sets the number of columns in the tile grid.
        /// </summary>
        /// <remarks>Increasing the number of columns will increase the total field width of the layer.
        /// Decreasing the number of columns that have tiles that have data will require confirmation.</remarks>
        public uint Columns
        {
            get { return columns; }
            set
            {
                if (columns != value)
                {
                    if (value == 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), "Columns must be greater than 0");
                    }

                    // A mask snapshot is taken only when the origin has both coordinates and a
                    // tile width is set. It is resized to the new total width and applied again
                    // after the resize.
                    var currentMask = default(TileLayerMask);
                    if (Origin.HasX && Origin.HasY && tileHfw != null && Length.Empty != tileHfw)
                    {
                        currentMask = new TileLayerMask(this);

                        var size = StagePositioning.GetTotalSize(value, tileHfw, OverlapHorizontal);
                        currentMask.SetTotalWidth(size);
                    }

                    // The two-argument Resize is simulated. Changing Columns therefore never
                    // deletes or renames files and never asks for confirmation.
                    Resize(value, Rows);

                    currentMask?.ApplyOnTileLayer(this);

                    OnTilesQueuedStateInvalidated();
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of rows in the tile grid.
        /// </summary>
        /// <remarks>Increasing the number of rows will increase the total field width of the layer.
        /// Decreasing the number of rows that have tiles that have data will require confirmation.</remarks>
        public uint Rows
        {
            get { return rows; }
            set
            {
                if (rows != value)
                {
                    if (value == 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), "Rows must be greater than 0");
                    }

                    // Same pattern as Columns, using the tile height and vertical overlap to size
                    // the mask snapshot.
                    var currentMask = default(TileLayerMask);
                    if (Origin.HasX && Origin.HasY && tileHfw != null && Length.Empty != tileHfw)
                    {
                        currentMask = new TileLayerMask(this);

                        var size = StagePositioning.GetTotalSize(value, TileVfw, OverlapVertical);
                        currentMask.SetTotalHeight(size);
                    }

                    Resize(Columns, value);

                    currentMask?.ApplyOnTileLayer(this);

                    OnTilesQueuedStateInvalidated();
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of planes that will be acquired.
        /// </summary>
        public int Planes
        {
            get
            {
                return planes;
            }
            set
            {
                if (planes != value)
                {
                    // Once tiles are acquired, planes may be added but never removed.
                    if (HasAcquiredTiles && value < planes)
                    {
                        throw new InvalidOperationException("Cannot remove planes once tiles have been acquired.");
                    }

                    if (value <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), "Planes must be greater than 0");
                    }

                    // Reference and display planes are clamped before the count changes, because
                    // their setters validate against the current count. Shrinking 5 planes
                    // starting at 0 down to 3 moves plane 4 to plane 2, which the old range still
                    // accepts.
                    if (ReferencePlane >= value + FirstPlaneIndex)
                        ReferencePlane = value + FirstPlaneIndex - 1;

                    if (DisplayPlane >= value + FirstPlaneIndex)
                        DisplayPlane = value + FirstPlaneIndex - 1;

                    int prevPlanes = planes;
                    planes = value;

                    // Remove any obsolete PlaneInfo
                    if (planes < prevPlanes)
                    {
                        // Removes the dictionary entries of the dropped planes by absolute index.
                        // With FirstPlaneIndex 1, going from 5 to 3 planes removes keys 5 and 4.
                        for (int i = prevPlanes - 1; i >= planes; i--)
                        {
                            planeInfos.Remove(i + FirstPlaneIndex);
                        }
                    }

                    OnPropertyChanged(nameof(Planes));
                    OnDataSizeParameterChanged(nameof(Planes));
                }
            }
        }

        /// <summary>
        /// Gets or sets the distance between each consecutive plane.
        /// </summary>
        public Length PlaneSpacing
        {
            get { return planeSpacing; }
            set
            {
                if (planeSpacing != value)
                {
                    planeSpacing = value;
                    OnPropertyChanged(nameof(PlaneSpacing));
                }
            }
        }

        /// <summary>
        /// Gets or sets the distance between the first plane and the negative limit.
        /// </summary>
        public Length FirstPlaneDistance
        {
            get { return firstPlaneDistance; }
            set
            {
                if (firstPlaneDistance != value)
                {
                    firstPlaneDistance = value;
                    OnPropertyChanged(nameof(FirstPlaneDistance));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether tile change notifications are suspended.
        /// When notifications are resumed, the tiles and the tile selection are reported as changed.
        /// </summary>
        public bool SuspendTileUpdates
        {
            get { return suspendTileUpdates; }
            set
            {
                if (suspendTileUpdates != value)
                {
                    suspendTileUpdates = value;

                    // Resuming raises a Tiles property change and a selection change, so listeners
                    // resynchronise once for everything done while updates were suspended.
                    if (!suspendTileUpdates)
                    {
                        OnPropertyChanged("Tiles");
                        OnSelectedTilesChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the metadata associated to each plane.
        /// </summary>
        public IDictionary<int, IPlaneInfo> PlaneInfos
        {
            get { return planeInfos; }
            private set
            {
                planeInfos = value;
                OnPropertyChanged(nameof(PlaneInfos));
            }
        }

        /// <summary>
        /// Gets or sets the number of time frames that will be acquired.
        /// </summary>
        public int TimeFrames
        {
            get { return timeFrames; }
            set
            {
                if (timeFrames != value)
                {
                    // Unlike Planes, no change in either direction is allowed once tiles are
                    // acquired.
                    if (HasAcquiredTiles)
                    {
                        throw new InvalidOperationException("Cannot change time frames count once tiles have been acquired.");
                    }

                    if (value <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), "TimeFrames must be greater than 0");
                    }

                    timeFrames = value;
                    OnPropertyChanged(nameof(TimeFrames));
                    OnDataSizeParameterChanged(nameof(TimeFrames));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether planes have been unaligned.
        /// </summary>
        public bool PlanesUnaligned
        {
            get { return planesUnaligned; }
            set
            {
                if (planesUnaligned != value)
                {
                    planesUnaligned = value;
                    OnPropertyChanged(nameof(PlanesUnaligned));
                }
            }
        }

        /// <summary>
        /// Gets or sets the plane used as reference for plane alignment.
        /// </summary>
        public int ReferencePlane
        {
            get { return referencePlane; }
            set
            {
                if (referencePlane != value)
                {
                    int maxPlane = FirstPlaneIndex + planes - 1;

                    // -1 means unset and skips the range check. With FirstPlaneIndex 1 and 4
                    // planes, the accepted range is 1 to 4.
                    if (value != -1)
                    {
                        if (value < FirstPlaneIndex || value > maxPlane)
                        {
                            throw new ArgumentOutOfRangeException(nameof(value), $"ReferencePlane must be -1 ('not set') or between {FirstPlaneIndex} and {maxPlane}");
                        }
                    }

                    referencePlane = value;
                    OnPropertyChanged(nameof(ReferencePlane));
                    OnReferencePlaneChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the reference channel used for plane alignment.
        /// </summary>
        public int ReferenceChannelIndex
        {
            get { return referenceChannelIndex; }
            set
            {
                // No range check here. FindAcquiredPlane uses the value as a channel index.
                if (referenceChannelIndex != value)
                {
                    referenceChannelIndex = value;
                    OnPropertyChanged(nameof(ReferenceChannelIndex));
                    OnReferenceChannelChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the plane being displayed in the application's current view.
        /// </summary>
        public int DisplayPlane
        {
            get { return displayPlane; }
            set
            {
                if (displayPlane != value)
                {
                    // Unlike ReferencePlane there is no unset value: anything outside
                    // FirstPlaneIndex to FirstPlaneIndex + Planes - 1 throws.
                    int maxPlane = FirstPlaneIndex + planes - 1;

                    if (value < FirstPlaneIndex || value > maxPlane)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), $"DisplayPlane must be between {FirstPlaneIndex} and {maxPlane}");
                    }

                    displayPlane = value;
                    OnPropertyChanged(nameof(DisplayPlane));
                    OnDisplayPlaneChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the plane index of the first plane in the scan (-1, 0, 1, 2, ...)
        /// </summary>
        public int FirstPlaneIndex
        {
            get { return firstPlaneIndex; }
            set
            {
                if (firstPlaneIndex != value)
                {
                    // After acquisition the index may only be lowered.
                    if (HasAcquiredTiles && value > firstPlaneIndex)
                    {
                        throw new InvalidOperationException("Cannot rise first plane index once tiles have been acquired.");
                    }

                    if (value < 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), $"First plane index must not be negative");
                    }

                    // The field is written first so that the DisplayPlane and ReferencePlane
                    // setters below validate against the new range. With 3 planes, raising the
                    // first index from 0 to 2 moves a display plane of 0 up to 2.
                    firstPlaneIndex = value;

                    if (DisplayPlane < firstPlaneIndex)
                    {
                        DisplayPlane = firstPlaneIndex;
                    }
                    else if (DisplayPlane >= firstPlaneIndex + Planes)
                    {
                        DisplayPlane = firstPlaneIndex + Planes - 1;
                    }

                    // An unset reference plane of -1 is also below the first index, so it becomes
                    // that index.
                    if (ReferencePlane < firstPlaneIndex)
                    {
                        ReferencePlane = firstPlaneIndex;
                    }
                    else if (ReferencePlane >= firstPlaneIndex + Planes)
                    {
                        ReferencePlane = firstPlaneIndex + Planes - 1;
                    }

                    OnPropertyChanged(nameof(FirstPlaneIndex));
                }
            }
        }

        /// <summary>
        /// Gets or sets the overlap as a percentage for the Y axis.
        /// </summary>
        public Percentage OverlapVertical
        {
            get { return overlapVertical; }
            set
            {
                // No other value needs updating: TotalVfw is computed on read.
                if (overlapVertical != value)
                {
                    overlapVertical = value;
                    OnPropertyChanged(nameof(OverlapVertical));
                }
            }
        }

        /// <summary>
        /// Gets or sets the overlap as a percentage for the X axis.
        /// </summary>
        public Percentage OverlapHorizontal
        {
            get { return overlapHorizontal; }
            set
            {
                if (overlapHorizontal != value)
                {
                    overlapHorizontal = value;
                    // totalHfw follows the new overlap while the column count stays the same.
                    totalHfw = StagePositioning.GetTotalSize(Columns, tileHfw, OverlapHorizontal);
                    OnPropertyChanged(nameof(OverlapHorizontal));
                    OnPropertyChanged(nameof(TotalHfw));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether any tiles have been acquired.
        /// </summary>
        public bool HasAcquiredTiles
        {
            get { return hasAcquiredTiles; }
            set
            {
                if (hasAcquiredTiles != value)
                {
                    hasAcquiredTiles = value;
                    OnPropertyChanged(nameof(HasAcquiredTiles));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether all tiles have been acquired.
        /// </summary>
        public bool AllTilesAreAcquired
        {
            get { return allTilesAreAcquired; }
            private set
            {
                if (allTilesAreAcquired != value)
                {
                    allTilesAreAcquired = value;
                    OnPropertyChanged(nameof(AllTilesAreAcquired));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating if any tiles are gone missing.
        /// </summary>
        /// <remarks>Tiles can go missing when external actions (e.g. aborting an acquisition) break the acquisition process.
        /// Sparse tiles are tiles that are neither in the Queued (to be acquired) state or the acquired state.</remarks>
        public bool IsSparse
        {
            get
            {
                // Returns at the first tile that is neither queued nor acquired. Masks set
                // excluded tiles to unqueued, so an unacquired tile outside a mask counts as well.
                foreach (TileData tile in Tiles)
                {
                    if (!tile.Queued && !tile.Acquired)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether gridlines are to be displayed for the layer.
        /// </summary>
        public bool ShowGridLines
        {
            get { return showGridLines; }
            set
            {
                if (showGridLines != value)
                {
                    showGridLines = value;
                    OnPropertyChanged(nameof(ShowGridLines));
                }
            }
        }

        /// <summary>
        /// Gets or sets a boolean determines if auto-stitching is disabled while this layer acquires
        /// </summary>
        public bool DisableAutoStitching
        {
            get { return disableAutoStitching; }
            set
            {
                if (disableAutoStitching != value)
                {
                    disableAutoStitching = value;
                    OnPropertyChanged(nameof(DisableAutoStitching));
                }
            }
        }

        /// <summary>
        /// Adds a lock to the layer which prevents it from being reset or removed from the project.
        /// </summary>
        public void AddAcquisitionLock()
        {
            // The locks are counted, so each Add needs a matching Remove. The layer stays locked
            // while the count is above zero.
            Interlocked.Increment(ref numAcquisitionLocks);
        }

        /// <summary>
        /// Removes a lock from the layer which will allow it to be reset or removed from the project
        /// </summary>
        public void RemoveAcquisitionLock()
        {
            Interlocked.Decrement(ref numAcquisitionLocks);
        }

        /// <summary>
        /// Determines if this layer is locked from removal or reset.
        /// </summary>
        /// <returns>Returns true if an acquisition lock is currently active. Otherwise, false.</returns>
        public bool IsLockedByAcquisition()
        {
            // CompareExchange with equal value and comparand changes nothing; it serves as an
            // atomic read of the counter.
            return Interlocked.CompareExchange(ref numAcquisitionLocks, 0, 0) > 0;
        }

        #endregion properties

        /// <summary>
        /// Gets or sets a boolean indicating if the layer was created by an image post-processing pipeline.
        /// </summary>
        [DataMember(Order = 2)]
        public bool IsGeneratedLayer { get; set; }

        /// <summary>
        /// Gets or sets the local project folder name speicificly dedicated to this layer instead of the default <see cref="Guid.ToString()"/>.
        /// </summary>
        /// <remarks>
        /// <para>This folder name is exclusively used to store tiles image data (*.bin files).</para>
        /// <para>Setting this value for layers that already have tiles will require a manual data move on disk and will likely result in broken layers.</para>
        /// </remarks>
        [DataMember(Order = 17)] public string FolderNameOverride { get; set; }

        #region tile resizing

        /// <summary>
        /// Like the Columns and Rows setters, but for both dimensions at once. The mask snapshot
        /// gets the new total width and height, the grid is resized through the simulated overload,
        /// and the snapshot is then applied to the new grid.
        /// </summary>
        public void ResizeWithMask(uint newColumns, uint newRows)
        {
            TileLayerMask tileLayerMask = new TileLayerMask(this);
            var xField = StagePositioning.GetTotalSize(newColumns, tileHfw, OverlapHorizontal);
            tileLayerMask.SetTotalWidth(xField);

            var yField = StagePositioning.GetTotalSize(newRows, TileVfw, OverlapVertical);
            tileLayerMask.SetTotalHeight(yField);

            Resize(newColumns, newRows);

            tileLayerMask.ApplyOnTileLayer(this);

            OnTilesQueuedStateInvalidated();
        }

        /// <summary>
        /// Simulated resize with no project: no confirmation, no file deletion or renaming, and the
        /// origin is kept.
        /// </summary>
        public void Resize(uint newColumns, uint newRows)
        {
            Resize(null, newColumns, newRows, false, false, true, null);
        }

        /// <summary>
        /// Sets resizing so that filename changes are reported as renames. When a project is given,
        /// the work runs under a lock on that project object, one at a time with any other code
        /// that locks it. The acquired flags are refreshed afterwards even if the resize was
        /// cancelled or threw.
        /// </summary>
        public void Resize(Position? newOrigin, uint newColumns, uint newRows, bool left, bool up, bool simulated, PerseusProject perseusProject, bool updateTiles = true)
        {
            resizing = true;

            try
            {
                if (perseusProject != null)
                {
                    // Critical section
                    lock (perseusProject)
                    {
                        body_Resize(newOrigin, newColumns, newRows, left, up, simulated, updateTiles, perseusProject);
                    }
                }
                else
                {
                    body_Resize(newOrigin, newColumns, newRows, left, up, simulated, updateTiles, null);
                }
            }
            finally
            {
                resizing = false;
                // With updateTiles false, only the size fields changed, so the flags are not
                // recomputed.
                if (updateTiles)
                {
                    UpdateTilesAcquired();
                }
            }
        }

        /// <summary>
        /// Determines whether the layer can be resized to the given grid size.
        /// When acquired tiles would be deleted, the user is asked to confirm.
        /// </summary>
        public bool CanResizeTileLayerAcquired(int newColumns, int newRows, int offsetX, int offsetY, out int nbTilesDeleted)
        {
            nbTilesDeleted = 0;

            int currentColumns = Tiles.GetLength(0);
            int currentRows = Tiles.GetLength(1);

            // Growing or keeping both dimensions removes nothing, so no confirmation is needed.
            if (newColumns >= currentColumns && newRows >= currentRows)
            {
                return true;
            }

            // A negative offset means the grid shrinks on the low side, so the first -offset rows
            // or columns go; otherwise the indexes at or beyond the new count go. Shrinking 7
            // columns to 5 from the left gives offsetX -2 and removes columns 0 and 1.
            Compare isRowRemoved = offsetY < 0
                ? new Compare(posY => posY < -offsetY)
                : new Compare(posY => posY >= newRows);

            Compare isColumnRemoved = offsetX < 0
                ? new Compare(posX => posX < -offsetX)
                : new Compare(posX => posX >= newColumns);

            for (int x = 0; x < currentColumns; x++)
            {
                for (int y = 0; y < currentRows; y++)
                {
                    if (isColumnRemoved(x) || isRowRemoved(y))
                    {
                        // Only tiles with image data count toward the total. Unacquired tiles are
                        // dropped without asking.
                        if (Tiles[x, y].Acquired)
                        {
                            nbTilesDeleted++;
                        }
                    }
                }
            }

            if (nbTilesDeleted > 0)
            {
                var message = String.Format("This action will delete {0} tiles which already have image data.{1}Do you want to continue ?", nbTilesDeleted, Environment.NewLine);

                // The Delete button is bound to the Yes command, so only that choice lets the
                // resize go ahead; any other result returns false.
                var dialog = MapsServices.GetService<IDialogFactoryService>().CreateSimpleMessageBoxDialog("Confirm resize", message, ButtonPreset.YesNoCancel, DialogIcon.Warning);
                dialog.AddCustomButton("Delete", dialog.YesCommand, true, false, true, "Resize with tiles deletion", "MapsUIMapsUIIdentifiersDialogDeleteButton");
                dialog.AddCustomButton("Cancel", dialog.CancelCommand, false, true, true, "Cancel the resize", "MapsUIMapsUIIdentifiersDialogCancelButton");

                MapsServices.GetService<IDialogService>().ShowCustomDialog(dialog);

                return dialog.Result == Result.Yes;
            }

            return true;
        }

        /// <summary>
        /// Does the actual resize. It maps old tiles onto the new grid, optionally confirms,
        /// renames and deletes files, swaps the array, updates the dimensions and raises events.
        /// Real resizes with file work need a project; simulated ones never use it.
        /// </summary>
        private void body_Resize(Position? newOrigin, uint newColumns, uint newRows, bool left, bool up, bool simulated, bool updateTiles, PerseusProject perseusProject)
        {
            if (updateTiles)
            {
                // Same size: only the origin may change, and no resize events are raised.
                if (newColumns == Columns && newRows == Rows)
                {
                    if (newOrigin.HasValue)
                        Origin = newOrigin.Value;
                    return;
                }

                // Receives the current size. Each return path below that follows this call raises
                // ResizeFinished to pair with it.
                OnResizeBegin(left, up, columns, rows);

                TileData[,] newTiles = new TileData[newColumns, newRows];
                int dX;
                int dY;

                // dX and dY shift the old tiles inside the new grid when it grows or shrinks on
                // the left or top. Growing 5 to 7 columns on the left gives dX 2, so old column 0
                // lands at new column 2; shrinking 7 to 5 gives dX -2, so new column 0 takes old
                // column 2.
                if (left)
                    dX = newTiles.GetLength(0) - Tiles.GetLength(0);
                else
                    dX = 0;

                if (up)
                    dY = newTiles.GetLength(1) - Tiles.GetLength(1);
                else
                    dY = 0;

                int nbTilesDeleted = 0;
                // A real resize of a layer with acquired tiles asks for confirmation before
                // anything changes. A refusal ends the resize with ResizeFinished and no other
                // effect.
                if (!simulated)
                {
                    if (HasAcquiredTiles == true)
                    {
                        if (!CanResizeTileLayerAcquired(newTiles.GetLength(0), newTiles.GetLength(1), dX, dY, out nbTilesDeleted))
                        {
                            OnResizeFinished(left, up, columns, rows);
                            return;
                        }
                    }
                }

                for (int x = 0; x < newTiles.GetLength(0); x++)
                {
                    for (int y = 0; y < newTiles.GetLength(1); y++)
                    {
                        // Cells of the new grid that fall inside the shifted old grid reuse the
                        // existing TileData objects. All other cells get new queued tiles owned by
                        // this layer.
                        if (x >= dX && x - dX < Tiles.GetLength(0) &&
                            y >= dY && y - dY < Tiles.GetLength(1))
                        {
                            newTiles[x, y] = Tiles[x - dX, y - dY];
                        }
                        else
                        {
                            newTiles[x, y] = new TileData() { TileLayer = this, Queued = true };
                        }
                    }
                }

                List<TileMoveRecord> tileMoveList = null;
                // File work happens only for real resizes. When the grid shifts, images of kept
                // tiles are renamed, because GetTileFilename builds names from the row and column.
                if (!simulated)
                {
                    if (dX != 0 || dY != 0)
                    {
                        tileMoveList = new List<TileMoveRecord>();

                        int I, iStart, iEnd, iStep;
                        int J, jStart, jEnd, jStep;

                        // Moves run in list order. When tiles shift toward higher indexes,
                        // starting from the high end empties each target name first: with dX 2,
                        // old column 4's image moves to column 6 before old column 2's image takes
                        // the column 4 name.
                        if (dX > 0)
                        {
                            iStart = (int)newColumns - 1;
                            iEnd = -1;
                            iStep = -1;
                        }
                        else
                        {
                            iStart = 0;
                            iEnd = (int)newColumns;
                            iStep = 1;
                        }

                        if (dY > 0)
                        {
                            jStart = (int)newRows - 1;
                            jEnd = -1;
                            jStep = -1;
                        }
                        else
                        {
                            jStart = 0;
                            jEnd = (int)newRows;
                            jStep = 1;
                        }

                        for (I = iStart; I != iEnd; I += iStep)
                        {
                            for (J = jStart; J != jEnd; J += jStep)
                            {
                                // Only acquired tiles have files. Each channel, plane and time
                                // frame with a recorded filename gets one move record.
                                if (newTiles[I, J].Acquired && (ChannelDefinitions.Count > 0))
                                {
                                    for (int channelIndex = 0; channelIndex < ChannelDefinitions.Count; channelIndex++)
                                    {
                                        for (int planeIndex = FirstPlaneIndex; planeIndex < FirstPlaneIndex + Planes; planeIndex++)
                                        {
                                            for (int timeFrameIndex = 0; timeFrameIndex < TimeFrames; timeFrameIndex++)
                                            {
                                                var oldFilename = newTiles[I, J].GetImageFilename(channelIndex, planeIndex, timeFrameIndex);
                                                if (String.IsNullOrEmpty(oldFilename) == false)
                                                {
                                                    var rec = new TileMoveRecord();

                                                    String timestamp = null;
                                                    String newFilename = null;
                                                    String extension = null;

                                                    rec.OldFileName = oldFilename;
                                                    // Real resizes need a project here, since its folder
                                                    // locates the files.
                                                    rec.OldFullPath = GetFullTileName(perseusProject.FileSystemLocation, oldFilename);

                                                    // The old name is split so that its base part and
                                                    // extension carry over into the name built for the
                                                    // new row and column.
                                                    FilenameBuilder.SplitTileFilename(oldFilename, ref timestamp, ref newFilename, ref extension);

                                                    newFilename = FilenameBuilder.GetTileFilename(J, I, planeIndex, channelIndex, timeFrameIndex, newFilename,
                                                        extension);

                                                    rec.NewFileName = newFilename;
                                                    rec.NewFullPath = GetFullTileName(perseusProject.FileSystemLocation, newFilename);
                                                    rec.OldColumn = I - dX;
                                                    rec.OldRow = J - dY;
                                                    rec.NewColumn = I;
                                                    rec.NewRow = J;
                                                    rec.Channel = channelIndex;
                                                    rec.Plane = planeIndex;
                                                    rec.TimeFrame = timeFrameIndex;

                                                    tileMoveList.Add(rec);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Files of tiles falling outside the new grid are deleted here, before the
                        // renames below. Their removal from the grid is reported later.
                        RefreshTileData(perseusProject, newRows, newColumns, up, left, false, false);

                        bool errorOccurred = false;

                        for (int iTileMove=0; iTileMove<tileMoveList.Count;iTileMove++)
                        {
                            var rec = tileMoveList[iTileMove];
                            // Records with an empty old path, and moves onto the same path, are
                            // skipped.
                            if (rec.OldFullPath.Length > 0)
                            {
                                if (rec.OldFullPath != rec.NewFullPath)
                                {
                                    try
                                    {
                                        // If the target name is still held by a file that is
                                        // itself due to move, that file is first moved aside to a
                                        // name ending in _temp. Its record is updated so that its
                                        // own move later starts from the temporary path.
                                        if (File.Exists(rec.NewFullPath))
                                        {
                                            var conflictingMoveRec = tileMoveList.FirstOrDefault(tileMoveRecord => tileMoveRecord.OldFileName.Equals(rec.NewFileName));
                                            if (conflictingMoveRec != null)
                                            {
                                                var tempFilename = conflictingMoveRec.OldFileName + "_temp";
                                                var tempFullpath = conflictingMoveRec.OldFullPath + "_temp";
                                                File.Move(conflictingMoveRec.OldFullPath, tempFullpath);
                                                conflictingMoveRec.OldFileName = tempFilename;
                                                conflictingMoveRec.OldFullPath = tempFullpath;
                                            }
                                        }
                                        File.Move(rec.OldFullPath, rec.NewFullPath);
                                        // The tile's stored filename is updated right after its
                                        // file moves, so a rollback can restore both together.
                                        newTiles[rec.NewColumn, rec.NewRow].SetImageFilename(
                                            rec.Channel, rec.Plane, rec.TimeFrame, rec.NewFileName);
                                    }
                                    catch (Exception)
                                    {
                                        Log.Error("Error while trying to rename file");
                                        errorOccurred = true;
                                        // Moves done so far are undone in reverse order. The
                                        // rollback stops at the first move that cannot be undone.
                                        for (int i = iTileMove - 1; i >= 0; i--)
                                        {
                                            var rollBackRecord = tileMoveList[i];
                                            try
                                            {
                                                File.Move(rollBackRecord.NewFullPath, rollBackRecord.OldFullPath);
                                                newTiles[rollBackRecord.NewColumn, rollBackRecord.NewRow].SetImageFilename(
                                                    rollBackRecord.Channel, rollBackRecord.Plane, rollBackRecord.TimeFrame, rollBackRecord.OldFileName);
                                            }
                                            catch (Exception)
                                            {
                                                Log.Error("Error while trying to rename file during rollback");
                                                break;
                                            }
                                        }
                                        break;
                                    }

                                }
                            }
                        }

                        // After a failed rename, the grid and dimensions stay as they were and
                        // only ResizeFinished is raised.
                        if (errorOccurred == true)
                        {
                            OnResizeFinished(left, up, columns, rows);
                            return;
                        }
                    }
                    else
                    {
                        // No shift: kept tiles keep their names, and only the files of tiles
                        // falling off the grid are deleted.
                        RefreshTileData(perseusProject, newRows, newColumns, up, left, false, false);
                    }
                }



                // Every tile, kept or new, records its new position; FindTileIndex relies on these
                // values.
                for (int x = 0; x < newTiles.GetLength(0); x++)
                {
                    for (int y = 0; y < newTiles.GetLength(1); y++)
                    {
                        newTiles[x, y].Row = y;
                        newTiles[x, y].Column = x;
                    }
                }

                // Filename handlers move from the old tiles to the new ones. Kept tiles are
                // detached and then attached again, so each ends up subscribed once.
                foreach (TileData tile in Tiles)
                {
                    tile.ImageFilenameChanged -= tile_ImageFilenameChanged;
                }

                for (int x = 0; x < newTiles.GetLength(0); x++)
                {
                    for (int y = 0; y < newTiles.GetLength(1); y++)
                    {
                        // Selection is cleared on every tile of the new grid; SelectedTilesChanged
                        // at the end reports it.
                        newTiles[x, y].IsSelected = false;
                        newTiles[x, y].ImageFilenameChanged += tile_ImageFilenameChanged;
                    }
                }

                // Second pass over the old grid, with file deletion off: each dropped tile is
                // reported through TileDeleted and detached from the layer. It must run before
                // Tiles.Set and resize_Dimensions, because it indexes the old grid with the old
                // sizes.
                RefreshTileData(perseusProject, newRows, newColumns, up, left, true, true);

                // Swapping the array raises CollectionChanged. Tiles_CollectionChanged then wires
                // property handlers on the tiles reported as new.
                Tiles.Set(newTiles);

                uint oldColumns = columns;
                uint oldRows = rows;

                Length oldTotalHfw = totalHfw;

                // The dimensions and totalHfw change only after the tiles are in place, and
                // notifications go out only for values that actually changed.
                resize_Dimensions(newColumns, newRows);

                if (oldRows != rows)
                {
                    OnPropertyChanged(nameof(Rows));
                    OnDataSizeParameterChanged(nameof(Rows));
                }

                if (oldColumns != columns)
                {
                    OnPropertyChanged(nameof(Columns));
                    OnDataSizeParameterChanged(nameof(Columns));
                }

                if (oldTotalHfw != totalHfw)
                {
                    OnPropertyChanged(nameof(TotalHfw));
                }

                if (newOrigin.HasValue)
                    Origin = newOrigin.Value;

                // Event order: Resized, then one TileMoved per renamed file, then ResizeFinished
                // and SelectedTilesChanged.
                OnResized(left, up, oldColumns, oldRows, nbTilesDeleted);

                if (tileMoveList != null)
                {
                    foreach (var rec in tileMoveList)
                    {
                        OnTileMoved(rec.OldColumn, rec.OldRow, rec.OldFileName, rec.NewColumn, rec.NewRow,
                            rec.NewFileName, rec.Channel, rec.Plane, rec.TimeFrame);
                    }
                }

                OnResizeFinished(left, up, oldColumns, oldRows);
                OnSelectedTilesChanged();
            }
            else
            {
                // With updateTiles false, only the size fields and totalHfw change; the tile array
                // is left untouched.
                resize_Dimensions(newColumns, newRows);
            }
        }

        /// <summary>
        /// The only place that writes columns and rows, keeping totalHfw consistent with them. It
        /// raises no notifications.
        /// </summary>
        private void resize_Dimensions(uint newColumns, uint newRows)
        {
            columns = newColumns;
            rows = newRows;
            this.totalHfw = StagePositioning.GetTotalSize(columns, tileHfw, OverlapHorizontal);
        }

        /// <summary>
        /// Works on the old grid. For each tile leaving it, the image files are deleted unless
        /// simulated is true, and with reportDeletion the tile is reported through TileDeleted and
        /// detached. Rows go first across all columns; columns are then handled only over the
        /// surviving rows, so corner tiles are visited once.
        /// </summary>
        private void RefreshTileData(PerseusProject perseusProject, uint newRows, uint newColumns, bool up, bool left, bool simulated, bool reportDeletion)
        {
            int YStart = 0;
            // Shrinking 6 rows to 4 from the top removes rows 0 and 1 and leaves rows 2 to 5 for
            // the column pass. Shrinking from the bottom removes rows 4 and 5 and leaves rows 0 to
            // 3.
            int yEnd = (int) (rows) - 1;
            if (rows > newRows)
            {
                if (up)
                {
                    for (int YTile = 0; YTile < (rows - newRows); YTile++)
                    {
                        for (int XTile = 0; XTile < columns; XTile++)
                        {
                            if (!simulated)
                            {
                                DeleteTile(XTile, YTile, perseusProject);
                            }

                            if (reportDeletion)
                            {
                                OnTileDeleted(Tiles[XTile, YTile], XTile, YTile);
                                Tiles[XTile, YTile].TileLayer = null;
                            }
                        }


                    }

                    YStart = (int) (rows - newRows);
                }
                else
                {
                    for (int YTile = (int) (newRows); YTile < rows; YTile++)
                    {
                        for (int XTile = 0; XTile < columns; XTile++)
                        {
                            if (!simulated)
                            {
                                DeleteTile(XTile, YTile, perseusProject);
                            }

                            if (reportDeletion)
                            {
                                OnTileDeleted(Tiles[XTile, YTile], XTile, YTile);
                                Tiles[XTile, YTile].TileLayer = null;
                            }
                        }

                    }

                    yEnd = (int) (newRows) - 1;
                }
            }

            if (columns > newColumns)
            {
                if (left)
                {
                    for (int XTile = 0; XTile < (columns - newColumns); XTile++)
                    {
                        for (int YTile = YStart; YTile <= yEnd; YTile++)
                        {
                            if (!simulated)
                            {
                                DeleteTile(XTile, YTile, perseusProject);
                            }

                            if (reportDeletion)
                            {
                                OnTileDeleted(Tiles[XTile, YTile], XTile, YTile);
                                Tiles[XTile, YTile].TileLayer = null;
                            }
                        }

                    }
                }

                else
                {
                    for (int XTile = (int) (newColumns); XTile < columns; XTile++)
                    {
                        for (int YTile = YStart; YTile <= yEnd; YTile++)
                        {
                            if (!simulated)
                            {
                                DeleteTile(XTile, YTile, perseusProject);
                            }

                            if (reportDeletion)
                            {
                                OnTileDeleted(Tiles[XTile, YTile], XTile, YTile);
                                Tiles[XTile, YTile].TileLayer = null;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Deletes every recorded image file of one tile across all channels, planes and time
        /// frames, skipping files that are already gone. The tile's filename entries are left
        /// unchanged.
        /// </summary>
        private void DeleteTile(Int32 XTile, Int32 YTile, PerseusProject perseusProject)
        {
            for (int iChannel = 0; iChannel < ChannelDefinitions.Count; iChannel++)
            {
                for (int iPlane = FirstPlaneIndex; iPlane < FirstPlaneIndex + Planes; iPlane++)
                {
                    for (int iTimeFrame = 0; iTimeFrame < TimeFrames; iTimeFrame++)
                    {
                        var filename = Tiles[XTile, YTile].GetImageFilename(iChannel, iPlane, iTimeFrame);
                        if (string.IsNullOrEmpty(filename) == false)
                        {
                            var fullname = GetFullTileName(perseusProject.FileSystemLocation, filename);
                            if (File.Exists(fullname))
                            {
                                File.Delete(fullname);
                            }
                        }
                    }
                }
            }
        }

        #endregion tile resizing

        #region masks

        /// <summary>
        /// Setting the shape to Ellipse applies the mask through OnMaskShapeChanged, on a
        /// thread-pool thread. If the shape is already Ellipse, the setter does nothing and tiles
        /// are not re-evaluated.
        /// </summary>
        public async Task ApplyEllipseMask()
        {
            await Task.Run(() =>
            {
                MaskShape = MaskShape.Ellipse;
            });
        }

        private void ApplyEllipseMask_Internal()
        {
            StagePositioning pos = GetCurrentStagePositioning();

            // The ellipse fits the rectangle spanned by the tile at row 0, column 0 and the tile
            // at the last row and column. Scan rotation is ignored.
            var topLeft = pos.GetTileArea_IgnoreScanRotation(0, 0);
            var bottomRight = pos.GetTileArea_IgnoreScanRotation(Rows - 1, Columns - 1);

            var ellipseArea = new RectangleLength(topLeft.Location.X, bottomRight.Y, bottomRight.Right - topLeft.Left, topLeft.Bottom - bottomRight.Top);

            // Stage lengths are scaled so that the shorter tile side spans 100 units in the
            // drawing space: 100 divided by the smaller of the raw tile width and height.
            var scaleFactor = (float)(100 / Math.Min(TileHfw.RawValue, TileVfw.RawValue));

            // Region.IsEmpty needs a Graphics object, so a 1 by 1 bitmap provides one.
            var bitmap = new Bitmap(1, 1);
            var graphics = Graphics.FromImage(bitmap);

            var ellipse = new GraphicsPath();
            ellipse.AddEllipse((float)ellipseArea.X.RawValue * scaleFactor, (float)ellipseArea.Y.RawValue * scaleFactor, (float)ellipseArea.Width.RawValue * scaleFactor,
                (float)ellipseArea.Height.RawValue * scaleFactor);

            try
            {
                SuspendTileUpdates = true;

                for (var x = 0; x < Columns; x++)
                {
                    for (var y = 0; y < Rows; y++)
                    {
                        var region = new System.Drawing.Region(ellipse);

                        var rect = pos.GetTileArea_IgnoreScanRotation((uint)y, (uint)x);

                        region.Intersect(new System.Drawing.RectangleF((float)rect.X.RawValue * scaleFactor, (float)rect.Y.RawValue * scaleFactor, (float)rect.Width.RawValue * scaleFactor,
                            (float)rect.Height.RawValue * scaleFactor));

                        // A tile stays queued when any part of it overlaps the ellipse.
                        Tiles[x, y].Queued = !(region.IsEmpty(graphics));
                        region.Dispose();
                    }
                }
            }
            finally
            {
                SuspendTileUpdates = false;
                ellipse.Dispose();
                graphics.Dispose();
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// A new shape is first converted to origin-relative fractions. If the shape is already
        /// Polygon, the setter would not fire, so the mask is applied directly; otherwise setting
        /// MaskShape applies it. Passing null re-applies the stored polygon.
        /// </summary>
        public async Task ApplyPolygonMask(Point[] polygonShape = null)
        {
            await Task.Run(() =>
            {
                if (polygonShape != null)
                    polygonMask = CreatePolygonOffsetCollection(polygonShape);

                if (MaskShape == MaskShape.Polygon)
                    ApplyPolygonMask_Internal();
                MaskShape = MaskShape.Polygon;
            });
        }

        private void ApplyPolygonMask_Internal()
        {
            var pos = GetCurrentStagePositioning();

            try
            {
                SuspendTileUpdates = true;

                if (polygonMask != null)
                {
                    // The stored fractions are turned back into stage coordinates for the current
                    // origin and size.
                    var transformedPolygon = CreatePolygonMaskFromOffsetCollection(polygonMask);

                    for (var iColumn = 0; iColumn < Columns; iColumn++)
                    {
                        for (int iRow = 0; iRow < Rows; iRow++)
                        {
                            var tilePolygon = GetTransformTilePolygon(pos, iRow, iColumn);

                            // A tile stays queued when its rotated outline intersects the polygon
                            // at all.
                            Tiles[iColumn, iRow].Queued = Maps.Common.Pyramid.Utilities.ArePolygonsIntersecting(tilePolygon, transformedPolygon);
                        }
                    }
                }
                else
                {
                    // No stored polygon: every tile is queued and the shape becomes None.
                    ClearMask();
                }
            }
            finally
            {
                SuspendTileUpdates = false;
            }
        }

        /// <summary>
        /// Converts stage points into fractions of the layer size relative to Origin. With Origin X
        /// at 1000 and a total width of 200 in the default unit, X 1050 becomes 0.25.
        /// </summary>
        private Point[] CreatePolygonOffsetCollection(Point[] stageCoordinatePolygon)
        {
            var offsetMaskPath = new Point[stageCoordinatePolygon.Length];

            for (int index = 0; index < stageCoordinatePolygon.Length; index++)
            {
                var pt = stageCoordinatePolygon[index];

                var xOffset = pt.X - (double)Origin.X;
                var yOffset = pt.Y - (double)Origin.Y;

                var offsetX = xOffset / TotalHfw.GetValue(Length.Empty.DefaultUnit);
                var offsetY = yOffset / TotalVfw.GetValue(Length.Empty.DefaultUnit);

                offsetMaskPath[index] = new Point(offsetX, offsetY);
            }

            return offsetMaskPath;
        }

        /// <summary>
        /// Inverse of CreatePolygonOffsetCollection: with the same origin and width, 0.25 becomes
        /// 1000 + 0.25 × 200 = 1050.
        /// </summary>
        public Point[] CreatePolygonMaskFromOffsetCollection(Point[] offsetCollection)
        {
            var stageCoordinatePolygon = new Point[offsetCollection.Length];

            for (int index = 0; index < offsetCollection.Length; index++)
            {
                var pt = offsetCollection[index];

                var xOffset = (double)Origin.X + pt.X * TotalHfw.GetValue(Length.Empty.DefaultUnit);
                var yOffset = (double)Origin.Y + pt.Y * TotalVfw.GetValue(Length.Empty.DefaultUnit);

                stageCoordinatePolygon[index] = new Point(xOffset, yOffset);
            }

            return stageCoordinatePolygon;
        }

        public bool AskToRefreshGridMask { get; set; }

        public bool RefreshGridMaskDefault { get; set; }

        /// <summary>
        /// Re-evaluates the tiles against the stored grid polygons on a thread-pool thread, or
        /// clears the mask when none are stored.
        /// </summary>
        public async Task UpdateGridMask()
        {
            await Task.Run(() =>
            {
                ApplyGridMask_Internal();
            });
        }

        /// <summary>
        /// A non-empty list replaces the stored polygons and applies them. A null or empty list
        /// clears the mask only when the current shape is Grid; otherwise nothing changes.
        /// </summary>
        public async Task ApplyGridMask(List<List<Point>> gridPointsRelativeToLayer)
        {
            await Task.Run(() =>
            {
                if (gridPointsRelativeToLayer?.Count > 0)
                {
                    gridMask = gridPointsRelativeToLayer;
                    ApplyGridMask_Internal();
                }
                else
                {
                    if (MaskShape == MaskShape.Grid)
                    {
                        gridMask = null;
                        ApplyGridMask_Internal();
                    }
                }
            });
        }

        /// <summary>
        /// Unlike the polygon mask, a tile must lie fully inside one of the grid polygons to stay
        /// queued. The shape is set to Grid after the tiles are updated, and OnMaskShapeChanged
        /// does nothing for Grid, so the tiles are not evaluated twice.
        /// </summary>
        private void ApplyGridMask_Internal()
        {
            var pos = GetCurrentStagePositioning();

            if (gridMask != null)
            {
                for (var iCol = 0; iCol < Columns; iCol++)
                {
                    //a tile is queued if it is fully contained in any of the grid polygons
                    for (var r = 0; r < Rows; r++)
                    {
                        // Outline of the tile in stage space, including the layer rotation, so the
                        // grid polygons must already be in that space.
                        var tilePolygon = GetTransformTilePolygon(pos, r, iCol);

                        var shouldQueue = false;

                        foreach (var polygon in gridMask)
                        {
                            if (Maps.Common.Pyramid.Utilities.IsPolygonAFullyContainedInPolygonB(tilePolygon, polygon.ToArray()))
                            {
                                shouldQueue = true;
                                break;
                            }
                        }

                        Tiles[iCol, r].Queued = shouldQueue;
                    }
                }

                MaskShape = MaskShape.Grid;
            }
            else
            {
                ClearMask();
            }
        }

        /// <summary>
        /// Builds the four corners of a tile from its area in default length units and rotates them
        /// by LayerRotation, in degrees, around the area's X and Y.
        /// </summary>
        private Point[] GetTransformTilePolygon(StagePositioning stagePositioning, int row, int column)
        {
            var tileArea = stagePositioning.GetTileArea((uint)row, (uint)column);

            var defaultUnit = PointLength.Empty.X.DefaultUnit;

            var minX = tileArea.Left.GetValue(defaultUnit);
            var maxX = tileArea.Right.GetValue(defaultUnit);

            var minY = tileArea.Top.GetValue(defaultUnit);
            // The second Y value is the top minus the height, so the corners span from Top down to
            // Top - Height.
            var maxY = tileArea.Top.GetValue(defaultUnit) - tileArea.Height.GetValue(defaultUnit);

            var upperLeft = new Point(minX, maxY);
            var lowerLeft = new Point(minX, minY);
            var lowerRight = new Point(maxX, minY);
            var upperRight = new Point(maxX, maxY);

            var rectPoints = new[] { upperLeft, lowerLeft, lowerRight, upperRight };

            var rotateMatrix = Matrix.Identity;
            rotateMatrix.RotateAt(LayerRotation.GetValue(AngleUnit.Degrees),
                tileArea.X.GetValue(defaultUnit),
                tileArea.Y.GetValue(defaultUnit));

            rotateMatrix.Transform(rectPoints);

            return rectPoints;
        }

        /// <summary>
        /// Maps points given relative to the layer's first tile into stage coordinates. Y is
        /// negated, then each point is rotated by the layer rotation, moved to the top-left of tile
        /// (0, 0), and put through the accumulated transform history.
        /// </summary>
        public Point[] CreateStageGridMaskFromLayerBasedCollection(Point[] offsetCollection)
        {
            var outputCollection = new Point[offsetCollection.Length];

            // Get the position of the top left corner of the TileLayer, without rotation.
            // This will be used to translate from the LayerRotation-coordinate system into
            // the stage coordinate system.
            var currentStagePositioning = GetCurrentStagePositioning();
            var topLeft = currentStagePositioning.GetTopLeftPositionOfTile(0, 0);

            // Now translate into the stage origin relative coordinate system. This will place
            // the point with respect to the top left corner of the TileLayer.
            // Then, translate again to place the point with respect to the left corner of the
            // stage while accounting for the original rotation of the position.
            var transformHistory = Matrix.Identity;
            // Matrix steps apply in the order they are added: rotation first, then translation,
            // then the history.
            transformHistory.Rotate(LayerRotation.RawValue);
            transformHistory.Translate(topLeft.X.RawValue, topLeft.Y.RawValue);
            transformHistory.Append(TransformHistory.Aggregate());

            for (var i = 0; i < offsetCollection.Length; i++)
            {
                //NOTE: y axis is inverted moving from stage space to canvas.
                var v = new PointLength(offsetCollection[i].X, -offsetCollection[i].Y, LinearUnit.Meters);

                // Each point goes through the same combined matrix. Output coordinates are in
                // meters.
                v = (PointLength)transformHistory.Transform((Point)v);

                outputCollection[i] = new Point(v.X.GetValue(LinearUnit.Meters), v.Y.GetValue(LinearUnit.Meters));
            }

            return outputCollection;
        }

        /// <summary>
        /// Queues every tile and sets the shape to None. The stored polygon and grid data are kept.
        /// UpdateTilesAcquired runs last because queuing tiles changes AllTilesAreAcquired.
        /// </summary>
        public void ClearMask()
        {
            SuspendTileUpdates = true;

            try
            {
                //queue all
                for (var i = 0; i < Columns; i++)
                {
                    for (var j = 0; j < Rows; j++)
                    {
                        Tiles[i, j].Queued = true;
                    }
                }

                MaskShape = MaskShape.None;
            }
            finally
            {
                SuspendTileUpdates = false;
                UpdateTilesAcquired();
            }
        }

        #endregion masks

        /// <summary>
        /// Includes the layer rotation. CreateStagePositioning builds the same thing without it.
        /// </summary>
        public StagePositioning GetCurrentStagePositioning()
        {
            return new StagePositioning(
                 new PointLength((double)Origin.X, (double)Origin.Y, LinearUnit.Meters),
                 Columns, Rows, TileHfw, TileVfw, OverlapHorizontal,
                 OverlapVertical, false, PointD.NULL, PointD.NULL,
                 LayerRotation);
        }

        /// <summary>
        /// Resets a TileLayer to an unacquired state. All tiles will be available for acquisition.
        /// </summary>
        public void Reset(string baseLocation)
        {
            // Filenames are collected before Reset(true) clears them from the tiles, and the files
            // are deleted only after the in-memory reset. Missing files are skipped.
            var removedFileNames = new List<String>();

            foreach (TileData tile in Tiles)
            {
                if (tile.Acquired)
                {
                    for (int iChannel = 0; iChannel < ChannelDefinitions.Count; iChannel++)
                    {
                        for (int iPlane = FirstPlaneIndex; iPlane < FirstPlaneIndex + Planes; iPlane++)
                        {
                            for (int iTimeFrame = 0; iTimeFrame < TimeFrames; iTimeFrame++)
                            {
                                var filename = tile.GetImageFilename(iChannel, iPlane, iTimeFrame);
                                if (String.IsNullOrEmpty(filename) == false)
                                {
                                    removedFileNames.Add(filename);
                                }
                            }
                        }
                    }
                }
            }

            // Suspending and then resuming makes listeners resynchronise once, after the whole
            // reset.
            SuspendTileUpdates = true;

            Reset(true);

            SuspendTileUpdates = false;

            foreach (String filename in removedFileNames)
            {
                var fileNameFull = GetFullTileName(baseLocation, filename);
                if (File.Exists(fileNameFull))
                {
                    File.Delete(fileNameFull);
                }
            }

            // The raw data folder is removed together with everything in it.
            var rawDataLocation = GetRawDataLocation(baseLocation);
            if (Directory.Exists(rawDataLocation))
            {
                Directory.Delete(rawDataLocation, true);
            }
        }

        /// <summary>
        /// LayerIsToReset is raised before any change and LayerReset after. Acquired tiles become
        /// queued again, while tiles that were not acquired keep their queued state, so a mask's
        /// exclusions survive. Registration results, progress values and elapsed time are cleared,
        /// and the layer is no longer marked as generated.
        /// </summary>
        void Reset(bool clearFilenames)
        {
            OnIsToReset();

            IsGeneratedLayer = false;

            foreach (TileData tile in Tiles)
            {
                tile.InProgress = false;

                if (tile.Acquired)
                {
                    tile.Queued = true;
                    tile.Acquired = false;
                }

                if (clearFilenames)
                {
                    tile.ClearImageFilenames();
                }

                tile.RegistrationDetails = RegistrationDetails.Empty;
            }

            // Assigned directly, so an explicitly set progress is also replaced with 0.
            AcquisitionProgress = 0;
            RegistrationProgress = 0;
            ElapsedAcquisitionTime = TimeSpan.Zero;
            UpdateTilesAcquired();

            Log.Info("TileLayer " + DisplayName + ": acquisition reset");

            OnReset();
        }

        /// <summary>
        /// Resets a plane and removes all of its tiles.
        /// </summary>
        /// <remarks>Deletes the tile image files if deleteFiles is true.</remarks>
        /// <param name="plane"></param>
        /// <param name="deleteFiles"></param>
        /// <param name="perseusProject"></param>
        public void ResetPlane(int plane, Boolean deleteFiles, PerseusProject perseusProject)
        {
            // Clears one plane's images on every acquired tile across all time frames and
            // channels. It then re-queues tiles left without images, and either moves the display
            // and reference planes or resets the whole layer.
            bool atLeastOneFileAffected = false;

            foreach (TileData tile in Tiles)
            {
                if (tile.Acquired)
                {
                    for (int iTimeFrame = 0; iTimeFrame < TimeFrames; iTimeFrame++)
                    {
                        for (int iChannel = 0; iChannel < ChannelDefinitions.Count; iChannel++)
                        {
                            // The filename entry is cleared before the file itself is touched. A
                            // failed delete is only logged.
                            var filename = tile.GetImageFilename(iChannel, plane, iTimeFrame);

                            if (String.IsNullOrEmpty(filename) == false)
                            {
                                atLeastOneFileAffected = true;

                                tile.ClearImageFilename(iChannel, plane, iTimeFrame);

                                var fileNameFull = GetFullTileName(perseusProject.FileSystemLocation, filename);

                                if (deleteFiles)
                                {
                                    Log.Info("Trying to delete " + fileNameFull);

                                    try
                                    {
                                        File.Delete(fileNameFull);

                                        Log.Info("Deleted " + fileNameFull);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Cannot delete " + fileNameFull, ex);
                                    }
                                }
                                else
                                {
                                    // With deleteFiles false, the image is set aside as
                                    // name.deleted, replacing any earlier file of that name.
                                    var fileNameDeleted = fileNameFull + ".deleted";

                                    if (File.Exists(fileNameFull))
                                    {
                                        File.Delete(fileNameDeleted);
                                        File.Move(fileNameFull, fileNameDeleted);
                                        Log.Info("Renamed file " + fileNameFull + " to .deleted");
                                    }
                                }
                            }
                        }
                    }
                }

                // Checks every tile, acquired or not, for an image left in any plane at the last
                // time frame. A tile with none is marked queued and not acquired.
                bool hasImageLeft = false;
                int lastPlaneIndex = FirstPlaneIndex + Planes - 1;
                for (int checkPlane = FirstPlaneIndex; checkPlane <= lastPlaneIndex && !hasImageLeft; checkPlane++)
                {
                    for (int i = 0; i < ChannelDefinitions.Count && !hasImageLeft; i++)
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(tile.GetImageFilename(i, checkPlane, TimeFrames-1)))
                            {
                                hasImageLeft = true;
                                break;
                            }
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            Log.Error(String.Format("Cannot get filename for channel {0}, plane {1}, time frame {2}",i,checkPlane,TimeFrames-1),ex);
                        }
                    }
                }

                if (!hasImageLeft)
                {
                    tile.Queued = true;
                    tile.Acquired = false;
                }

            }

            // When images remain, a display or reference plane on the cleared plane moves to the
            // nearest plane with images. When none remain, the whole layer is reset.
            if (HasAcquiredTiles)
            {
                if (plane == DisplayPlane)
                {
                    DisplayPlane = FindAcquiredPlane(plane);
                }

                if (plane == ReferencePlane)
                {
                    ReferencePlane = FindAcquiredPlane(plane);
                }

                if (atLeastOneFileAffected)
                {
                    OnPlaneReset(plane);
                }
            }
            else
            {
                if (atLeastOneFileAffected)
                {
                    OnPlaneReset(plane);
                }

                SuspendTileUpdates = true;

                Reset(true);

                SuspendTileUpdates = false;
            }
        }

        /// <summary>
        /// Searches outward from prevPlane, trying below before above at each distance. It returns
        /// the first plane where some acquired tile has a reference-channel image at the last time
        /// frame. With planes 0 to 5 and prevPlane 3, the order is 2, 4, 1, 5, 0. If none is found
        /// it returns 0.
        /// </summary>
        int FindAcquiredPlane(int prevPlane)
        {
            // The search distance is the larger of prevPlane and the number of planes above it.
            // Candidates outside the plane range are skipped.
            int distanceFactor = prevPlane;

            if (FirstPlaneIndex + Planes - prevPlane - 1 > distanceFactor)
            {
                distanceFactor = FirstPlaneIndex + Planes - prevPlane - 1;
            }

            for (int distance = 1; distance <= distanceFactor; distance++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int plane = prevPlane + sign * distance;

                    //bail out on invalid plane
                    if (plane < FirstPlaneIndex || plane >= FirstPlaneIndex + Planes)
                        continue;

                    foreach (TileData tile in Tiles)
                    {
                        if (tile.Acquired)
                        {
                            if (!String.IsNullOrEmpty(tile.GetImageFilename(ReferenceChannelIndex, plane, TimeFrames - 1)))
                            {
                                return plane;
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets the absolute location of the raw data directory, based on the project location
        /// </summary>
        /// <param name="projectLocation"></param>
        /// <returns></returns>
        public string GetRawDataLocation(string projectLocation)
        {
            // Tiles location plus the "Raw data" sub-folder.
            return Path.Combine(GetTilesLocation(projectLocation), RawSubDir);
        }

        /// <summary>
        /// Gets the absolute location of the source tiles location, based on the project location.
        /// </summary>
        /// <param name="projectLocation"></param>
        /// <returns></returns>
        public string GetTilesLocation(string projectLocation)
        {
            // SourceTilesLocation is the layer's project file system path, joined here to the
            // project folder.
            return Path.Combine(projectLocation, SourceTilesLocation);
        }

        public string GetTilesMetaDataLocation(string projectLocation)
        {
            return Path.Combine(projectLocation, MetaDataLocation);
        }

        /// <summary>
        /// When registration comes from another layer, that layer's GUID names the folder under the
        /// project. Otherwise this layer's own metadata folder is used.
        /// </summary>
        public string GetTilesStitchingMetaDataLocation(string projectLocation)
        {
            if (RegistrationOverrideLayer != null)
                return Path.Combine(projectLocation, RegistrationOverrideLayer.Value.ToString());
            else
                return GetTilesMetaDataLocation(projectLocation);
        }

        /// <summary>
        /// Gets the path to the tile, relative to the project location
        /// </summary>
        /// <param name="imageFileName"></param>
        /// <returns></returns>
        public string GetTilePathInProject(string imageFileName)
        {
            return Path.Combine(SourceTilesLocation, imageFileName);
        }

        /// <summary>
        /// Gets the absolute location of a tile, based on the project location.
        /// </summary>
        /// <param name="projectLocation">Project location (e.g. c:\projects\myproject)</param>
        /// <param name="imageFileName">Tile file name (relative path)</param>
        /// <returns></returns>
        public string GetFullTileName(string projectLocation, string imageFileName)
        {
            return Path.Combine(GetTilesLocation(projectLocation), imageFileName);
        }

        /// <summary>
        /// Transforms the origin by the inverse rotation history, and sets this value.
        /// </summary>
        /// <param name="pos"></param>
        public void SetTransformedOrigin(Position pos)
        {
            // With an empty transform history, the position is stored as given.
            var transformedOrigin = pos;

            if (TransformHistory.Count > 0)
            {
                // The aggregated history matrix is inverted and applied to the position, undoing
                // the layer's accumulated transforms before the value becomes Origin.
                var rotateMatrix = TransformHistory.Aggregate();
                rotateMatrix.Invert();
                Point[] points = { new Point((double)pos.X, (double)pos.Y) };
                rotateMatrix.Transform(points);
                transformedOrigin.X = new Rendario.Common.Quantities.Length(points[0].X);
                transformedOrigin.Y = new Rendario.Common.Quantities.Length(points[0].Y);
            }

            Origin = transformedOrigin;
        }

        /// <summary>
        /// Gets the ObservableTileDataArray for the TileLayer. There is one TileData for each tile in the TileLayer.
        /// The ObservableTileDataArray has a CollectionChanged event that can be subscribed to in order to get notified when the tiles in the TileLayer are
        /// added, removed or replaced.
        /// </summary>
        public ObservableTileDataArray Tiles
        {
            get { return tiles; }
        }

        /// <summary>
        /// Forwards a tile's filename change to layer listeners as a rename while a resize runs,
        /// and as an image change otherwise.
        /// </summary>
        void tile_ImageFilenameChanged(object sender, TileImageFilenameChangedEventArgs e)
        {
            if (resizing)
            {
                TileImageRenamed?.Invoke(this, new TileImageRenamedEventArgs(e.Column, e.Row, e.Channel, e.Plane, e.TimeFrame, e.OldFilename, e.NewFilename));
            }
            else
            {
                TileImageChanged?.Invoke(this, new TileImageChangedEventArgs(e.Column, e.Row, e.Channel, e.Plane, e.TimeFrame, e.OldFilename, e.NewFilename, e.OldSubRect, e.NewSubRect));
            }
        }

        private void OnDisplayPlaneChanged()
        {
            DisplayPlaneChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised each time the reference plane changes.
        /// </summary>
        public event EventHandler ReferencePlaneChanged;

        void OnReferencePlaneChanged()
        {
            ReferencePlaneChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised each time the reference channel changes.
        /// </summary>
        public event EventHandler ReferenceChannelChanged;

        void OnReferenceChannelChanged()
        {
            ReferenceChannelChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when a TileLayer has been resized.
        /// </summary>
        public event EventHandler<TileLayerResizedEventArgs> Resized;

        void OnResized(bool left, bool up, uint oldColumns, uint oldRows, int nbTilesDeleted)
        {
            Resized?.Invoke(this, new TileLayerResizedEventArgs(this, left, up, oldColumns, oldRows, nbTilesDeleted));
        }

        /// <summary>
        /// Raised when a TileLayer has been marked to be reset.
        /// </summary>
        public event EventHandler<TileLayerResetEventArgs> LayerIsToReset;

        void OnIsToReset()
        {
            LayerIsToReset?.Invoke(this, new TileLayerResetEventArgs(this));
        }

        /// <summary>
        /// Raised when a TileLayer has been reset.
        /// </summary>
        public event EventHandler<TileLayerResetEventArgs> LayerReset;

        void OnReset()
        {
            LayerReset?.Invoke(this, new TileLayerResetEventArgs(this));
        }

        /// <summary>
        /// Rasied when a plane of a TileLayer has been reset.
        /// </summary>
        public event EventHandler<TileLayerPlaneResetEventArgs> LayerPlaneReset;

        void OnPlaneReset(Int32 plane)
        {
            LayerPlaneReset?.Invoke(this, new TileLayerPlaneResetEventArgs(this, plane));
        }

        /// <summary>
        /// Raised when a tile file name has been changed during a resize operation.
        /// </summary>
        public event EventHandler<TileMovedEventArgs> TileMoved;

        void OnTileMoved(Int32 oldColumn, Int32 oldRow, String oldFilename, Int32 newColumn, Int32 newRow, String newFilename, Int32 channel, Int32 plane, Int32 timeFrame)
        {
            TileMoved?.Invoke(this, new TileMovedEventArgs(this, oldColumn, oldRow, oldFilename, newColumn, newRow, newFilename, channel, plane, timeFrame));
        }

        /// <summary>
        /// Raised when a tile of the TileLayer has been deleted.
        /// </summary>
        public event EventHandler<TileDeletedEventArgs> TileDeleted;

        void OnTileDeleted(TileData tile, Int32 oldColumn, Int32 oldRow)
        {
            TileDeleted?.Invoke(this, new TileDeletedEventArgs(this, tile, oldColumn, oldRow));
        }

        /// <summary>
        /// Raised at the start of a resize operation.
        /// </summary>
        public event EventHandler<TileLayerResizeEventArgs> ResizeBegin;

        void OnResizeBegin(bool left, bool up, uint oldColumns, uint oldRows)
        {
            ResizeBegin?.Invoke(this, new TileLayerResizeEventArgs(this, left, up, oldColumns, oldRows));
        }

        /// <summary>
        /// Raised after a resize operation has completed.
        /// </summary>
        public event EventHandler<TileLayerResizeEventArgs> ResizeFinished;

        void OnResizeFinished(bool left, bool up, uint oldColumns, uint oldRows)
        {
            ResizeFinished?.Invoke(this, new TileLayerResizeEventArgs(this, left, up, oldColumns, oldRows));
        }

        /// <summary>
        /// Subscribes to the property changes of tiles added to the layer and unsubscribes from tiles removed from it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Tiles_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Selected tiles also carry the selection handler, matching what the selection methods
            // attach and detach.
            if (e.OldItems != null)
            {
                foreach (TileData t in e.OldItems)
                {
                    if (t.IsSelected)
                    {
                        t.PropertyChanged -= SelectedTile_PropertyChanged;
                    }
                    t.PropertyChanged -= tile_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (TileData t in e.NewItems)
                {
                    if (t.IsSelected)
                    {
                        t.PropertyChanged += SelectedTile_PropertyChanged;
                    }
                    t.PropertyChanged += tile_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Maps tile properties to layer updates. Queued affects data size, progress and the
        /// all-acquired flag. Acquired affects progress and HasAcquiredTiles. RegistrationDetails
        /// affects progress. InProgress affects the all-acquired flag.
        /// </summary>
        void tile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Queued"))
                OnDataSizeParameterChanged(e.PropertyName);

            if (e.PropertyName.Equals("Queued") || e.PropertyName.Equals("Acquired")
                || e.PropertyName.Equals("RegistrationDetails"))
            {
                UpdateProgress();
            }

            if (e.PropertyName.Equals("Queued") || e.PropertyName.Equals("InProgress"))
            {
                UpdateAllTilesAcquired();
            }

            if (e.PropertyName.Equals("Acquired"))
            {
                UpdateHasAcquiredTiles();
            }
        }

        void SelectedTile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnSelectedTilePropertyChanged(sender as TileData, e.PropertyName);
        }

        public event EventHandler<System.EventArgs> SelectedTilesChanged;

        void OnSelectedTilesChanged()
        {
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<TilePropertyChangedEventArgs> SelectedTilePropertyChanged;

        private void OnSelectedTilePropertyChanged(TileData tile, string propertyName)
        {
            SelectedTilePropertyChanged?.Invoke(this, new TilePropertyChangedEventArgs(tile, propertyName));
        }

        /// <summary>
        /// Store our state in serializable arrays before serialization.
        /// </summary>
        /// <param name="context"></param>
        [OnSerializing]
        internal void DehydrateTiles(StreamingContext context)
        {
            // Flattens the grid row by row: position (column, row) goes to index column + columns
            // × row. In a 3-column grid, tile (2, 1) lands at index 5.
            var columns = Tiles.GetLength(0);
            this.tilesForSerialization = new TileData[columns * Tiles.GetLength(1)];

            for (var column = 0; column < columns; column++)
            {
                var length = Tiles.GetLength(1);
                for (var row = 0; row < length; row++)
                {
                    tilesForSerialization[column + columns * row] = Tiles[column, row];
                }
            }
        }

        /// <summary>
        /// Restore our state from serializable arrays after deserialization.
        /// </summary>
        void RehydrateTiles()
        {
            // Rebuilds the grid from the deserialized Columns and Rows with the same indexing as
            // DehydrateTiles.
            if (tilesForSerialization != null)
            {
                var tiles = new TileData[Columns, Rows];
                for (var column = 0; column < tiles.GetLength(0); column++)
                {
                    for (var row = 0; row < tiles.GetLength(1); row++)
                    {
                        tiles[column, row] = tilesForSerialization[column + tiles.GetLength(0) * row];
                    }
                }

                // A new observable array is created here, because a deserialized object never ran
                // the constructor that creates it.
                this.tiles = new ObservableTileDataArray(this);
                Tiles.CollectionChanged += Tiles_CollectionChanged;

                for (var i = 0; i < tiles.GetLength(0); i++)
                {
                    for (var j = 0; j < tiles.GetLength(1); j++)
                    {
                        // Filename handlers are attached per tile. Property handlers arrive
                        // through CollectionChanged when Set runs.
                        tiles[i, j].ImageFilenameChanged += tile_ImageFilenameChanged;
                    }
                }

                Tiles.Set(tiles);

                // Cleared once the grid holds the tiles, so the flat copy is not kept.
                tilesForSerialization = null;
            }
        }

        /// <summary>
        /// Reads the position stored on the tile, which body_Resize updates on every real resize.
        /// </summary>
        public System.Drawing.Point FindTileIndex(TileData tile)
        {
            return new System.Drawing.Point(tile.Column, tile.Row);
        }

        public void Export(string destinationFilename)
        {
            // FileMode.Create overwrites an existing file at the destination.
            using (FileStream fs = new FileStream(destinationFilename, FileMode.Create, FileAccess.Write))
            {
                Export(fs);
            }
        }

        public static TileLayer Import(string sourceFilename)
        {
            if (!File.Exists(sourceFilename)) throw new FileNotFoundException("File does not exist", sourceFilename);

            using (FileStream fs = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
            {
                var tileLayer = TileLayer.Import(fs);
                tileLayer.Origin = tileLayer.Origin.Copy(true, true);
                return tileLayer;
            }
        }

        /// <summary>
        /// Creates the specified TileLayer.
        /// </summary>
        /// <param name="stream">Stream to deserialize the TileLayer from</param>
        /// <param name="reset">Gets or sets a boolean value determining if the layer should be reset</param>
        /// <param name="assignNewGuid">Gets or sets a boolean value to indicate if a new GUID should be assigned</param>
        public static TileLayer Import(Stream stream, bool reset = true, bool assignNewGuid = true, bool assignNewChannelsGuids = true)
        {
            // Deserializes the layer, then either resets it (new identifiers, unacquired,
            // unselected) or only assigns new layer and channel identifiers as requested. Parent
            // GUIDs are set in both cases.
            TileLayer tileLayer = VisibleLayerBase.Import<TileLayer>(stream);
            // Detected grids are never carried into an imported layer.
            tileLayer.detectedGrids = null;


            //reset on copy
            if (reset)
            {
                tileLayer.PostImportReset();
            }
            else
            {
                if (assignNewGuid)
                {
                    tileLayer.AssignNewGuid();
                }

                if (assignNewChannelsGuids)
                {
                    tileLayer.AssignChannelsGuids();
                }
            }

            //in both cases, set the parents GUIDs.
            ParentLayerHelper.SetParentGuids(tileLayer);

            return tileLayer;
        }

        /// <summary>
        /// Gives the import new layer and channel identifiers, full permissions, an unacquired
        /// state and no selection. Tile updates are suspended meanwhile and resumed in finally.
        /// </summary>
        private void PostImportReset()
        {
            try
            {
                SuspendTileUpdates = true;

                AssignNewGuid();

                AssignChannelsGuids();

                Permissions = LayerPermission.All;

                Reset(true);

                IsSelected = false;
                foreach (TileData tileData in Tiles)
                {
                    tileData.IsSelected = false;
                }
            }
            finally
            {
                SuspendTileUpdates = false;
            }
        }

        /// <summary>
        /// Creates a new StagePositioning instance based on the values for the stage origin, columns, rows, field widths and overlaps.
        /// </summary>
        /// <returns></returns>
        public StagePositioning CreateStagePositioning()
        {
            // Same as GetCurrentStagePositioning, but without the layer rotation.
            return new StagePositioning(new PointLength((double)Origin.X, (double)Origin.Y, LinearUnit.Meters),
                Columns, Rows, TileHfw, TileVfw, OverlapHorizontal, OverlapVertical, false,
                PointD.NULL, PointD.NULL, (Angle)null);
        }

        /// <summary>
        /// Returns a count of all tiles that are queued, useful when counting the number of tiles to acquire.
        /// </summary>
        /// <returns></returns>
        public int CountTilesToAcquire()
        {
            // Each queued tile counts once per channel, plane and time frame. 12 queued tiles with
            // 2 channels, 3 planes and 1 time frame give 72.
            System.Int32 count = 0;

            foreach (TileData tile in Tiles)
            {
                if (tile.Queued)
                {
                    count += ChannelDefinitions.Count*Planes*TimeFrames;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns a count of all tiles that are backed by data.
        /// </summary>
        /// <returns></returns>
        public int CountAcquiredTiles()
        {
            // Counts recorded image filenames, so a partly acquired tile counts only the images it
            // holds.
            System.Int32 count = 0;

            foreach (TileData tile in Tiles)
            {
                if (tile.Acquired)
                {
                    for (int iChannel = 0, channelCount = ChannelDefinitions.Count; iChannel < channelCount; iChannel++)
                    {
                        for (int iPlane = FirstPlaneIndex; iPlane < FirstPlaneIndex + Planes; iPlane++)
                        {
                            for (int iTimeFrame = 0; iTimeFrame < TimeFrames; iTimeFrame++)
                            {
                                if (string.IsNullOrEmpty(tile.GetImageFilename(iChannel, iPlane, iTimeFrame)) == false)
                                {
                                    count++;
                                }
                            }
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns a count of all tiles that are visibly acquired, ignoring channels, planes and time frames
        /// </summary>
        /// <returns></returns>
        public int CountVisibleAcquiredTiles()
        {
            System.Int32 count = 0;

            foreach (TileData tile in Tiles)
            {
                if (tile.Acquired)
                {
                    count++;
                }
            }

            return count;
        }


        /// <summary>
        /// Counts all tiles schedule for acquisition
        /// </summary>
        /// <returns></returns>
        public int CountTiles()
        {
            // Queued or acquired tiles, times channels, planes and time frames. Tiles that are
            // neither are left out.
            int count = 0;

            foreach (TileData tile in Tiles)
            {
                if (tile.Queued || tile.Acquired)
                    count++;
            }

            count *= ChannelDefinitions.Count;
            count *= Planes;
            count *= TimeFrames;

            return count;
        }

        /// <summary>
        /// Sets a plane's label and depth. Will automatically create the plane info if not already created.
        /// </summary>
        /// <param name="planeIndex">Absolute plane index</param>
        /// <param name="label">Plane label</param>
        /// <param name="depth">Desired depth. If <c>null</c>, <see cref="FirstPlaneDistance"/> and <see cref="PlaneSpacing"/> will be used.</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public void SetPlaneInfo(int planeIndex, string label, Base.Types.Length? depth = null)
        {
            // The dictionary must exist and the index must be an absolute plane index inside the
            // current range.
            int maxIndex = FirstPlaneIndex + Planes - 1;

            if (null == planeInfos || planeIndex < FirstPlaneIndex || planeIndex > maxIndex)
            {
                throw new ArgumentOutOfRangeException($"Cannot set the plane info, plane index {planeIndex} out of range: {FirstPlaneIndex} - {maxIndex}");
            }

            IPlaneInfo info;
            // A missing entry is created and stored, so the info is kept and persisted.
            planeInfos.TryGetValue(planeIndex, out info);

            if (null == info)
            {
                info = new PlaneInfo();
                planeInfos[planeIndex] = info;
            }

            info.Label = label;

            if (null != depth)
            {
                info.PlaneDepth = depth.Value.ToPluginType();
            }
            else
            {
                if (null == FirstPlaneDistance || null == PlaneSpacing)
                {
                    throw new Exception("Cannot set plane info, neither depth nor FirstPlaneDistance and PlaneSpacing available.");
                }

                // Depth from the spacing: with FirstPlaneDistance 2 µm, PlaneSpacing 0.5 µm and
                // FirstPlaneIndex 1, plane 4 gets 2 + 3 × 0.5 = 3.5 µm.
                int transformedPlaneIndex = planeIndex - FirstPlaneIndex;
                info.PlaneDepth = (FirstPlaneDistance + (double)transformedPlaneIndex * PlaneSpacing).ToBaseType().ToPluginType();
            }
        }

        /// <summary>
        /// Gets the plane info or an instantiated one if not previouly set.
        /// </summary>
        /// <param name="planeIndex"></param>
        /// <param name="planeInfo">Absolute index of the plane</param>
        /// <returns>True if a matching PlaneInfo could be returned. False if the returned PlaneInfo is only partially instatiated.</returns>
        public bool GetPlaneInfo(int planeIndex, out IPlaneInfo planeInfo)
        {
            // Returns true only for a stored entry. Out-of-range indexes get an empty placeholder.
            // A missing entry gets a computed depth when spacing is known, or else a placeholder
            // labelled "Plane n+1" (index 2 gives "Plane 3") with an empty depth. Every fallback
            // returns false and none is stored.
            bool foundPlaneInfo = true;
            int maxIndex = FirstPlaneIndex + Planes - 1;

            if (planeIndex < FirstPlaneIndex || planeIndex > maxIndex)
            {
                planeInfo = new PlaneInfo()
                {
                    Label = null,
                    PlaneDepth = Base.Types.Length.Empty.ToPluginType()
                };

                return false;
            }
            planeInfos.TryGetValue(planeIndex, out planeInfo);

            // Return a 'fake' placeholder but don't notify or update the planeInfos dictionnary because
            // that would persist modifications even though they haven't been apporved by the user.
            if (null == planeInfo)
            {
                if (null != PlaneSpacing && null != FirstPlaneDistance)
                {
                    planeInfo = new PlaneInfo()
                    {
                        Label = null,
                        PlaneDepth = (FirstPlaneDistance + (double)(planeIndex - FirstPlaneIndex) * PlaneSpacing).ToPluginType()
                    };

                    // We have a valid depth even though we have no defined PlaneInfo.
                    foundPlaneInfo = false;
                }
            }

            // Indicate the problem but do not crash when the depth cannot be know.
            if (null == planeInfo)
            {
                planeInfo = new PlaneInfo()
                {
                    Label = $"Plane {planeIndex + 1}",
                    PlaneDepth = Base.Types.Length.Empty.ToPluginType()
                };

                foundPlaneInfo = false;
            }

            return foundPlaneInfo;
        }

        /// <summary>
        /// Gets the plane info or an instantiated one if not previouly set.
        /// </summary>
        /// <param name="planeIndex"></param>
        /// <returns>Plane info</returns>
        public IPlaneInfo GetPlaneInfo(int planeIndex)
        {
            IPlaneInfo pi;
            // Drops the flag that tells whether the info was stored.
            GetPlaneInfo(planeIndex, out pi);
            return pi;
        }

        public string SourceTilesLocation
        {
            get
            {
                return ProjectFileSystemPath;
            }
        }

        /// <summary>
        /// When set, GetTilesStitchingMetaDataLocation uses this layer GUID's folder for
        /// registration metadata.
        /// </summary>
        [DataMember(Order = 14)]
        public Guid? RegistrationOverrideLayer { get; set; }

        /// <summary>
        /// Gets the prpportion of tiles that are acquired.
        /// </summary>
        public double AcquisitionProgress
        {
            get
            {
                return acquisitionProgress ?? 0;
            }

            // A notification is raised only when the value differs in its first two decimals, or
            // when no value was stored yet.
            private set
            {
                if (acquisitionProgress == null || !CompareProgress(value, acquisitionProgress.Value))
                {
                    acquisitionProgress = value;
                    OnPropertyChanged(nameof(AcquisitionProgress));
                    OnDataSizeParameterChanged(nameof(AcquisitionProgress));
                }
            }
        }

        /// <summary>
        /// Gets or sets the length of time that the tiles in the layer have been acquired.
        /// </summary>
        public TimeSpan? ElapsedAcquisitionTime
        {
            get { return acquisitionTime; }
            set
            {
                // object.Equals handles null on either side.
                if (!Equals(acquisitionTime, value))
                {
                    acquisitionTime = value;
                    OnPropertyChanged(nameof(ElapsedAcquisitionTime));
                }
            }
        }

        private bool CompareProgress(double a, double b)
        {
            return CompareDoubleWithPrecision(a, b, 2);
        }

        /// <summary>
        /// Truncates both values to the given number of decimals and compares them. With 2
        /// decimals, 0.451 and 0.459 both give 45 and count as equal, while 0.46 gives 46.
        /// </summary>
        private bool CompareDoubleWithPrecision(double a, double b, int decimals)
        {
            int bigA = (int)Math.Floor(a * Math.Pow(10, decimals));
            int bigB = (int)Math.Floor(b * Math.Pow(10, decimals));

            return bigA == bigB;
        }

        /// <summary>
        /// A value pins the progress, so UpdateProgress no longer overwrites it. Null releases the
        /// pin and recomputes from the tiles.
        /// </summary>
        public void SetAcquisitionProgress(double? acquisitionProgress)
        {
            if (acquisitionProgress != null)
            {
                explicitAcquisitionProgress = true;
                AcquisitionProgress = acquisitionProgress.Value;
            }
            else
            {
                explicitAcquisitionProgress = false;
                UpdateProgress();
            }
        }

        /// <summary>
        /// Gets the proportion of acquired tiles that have been registered.
        /// </summary>
        public double RegistrationProgress
        {
            get { return registrationProgress; }
            private set
            {
                // Same two-decimal rule as AcquisitionProgress, so very small changes raise no
                // notification.
                if (!CompareProgress(value, registrationProgress))
                {
                    registrationProgress = value;
                    OnPropertyChanged(nameof(RegistrationProgress));
                }
            }
        }

        /// <summary>
        /// Acquisition progress is acquired-and-not-queued tiles over those tiles plus queued ones:
        /// 3 acquired and 1 queued give 0.75. Registration progress is registered tiles over all
        /// queued or acquired tiles.
        /// </summary>
        private void UpdateProgress()
        {
            uint numTiles = 0;
            uint numUnregistered = 0;
            uint numRegistered = 0;
            uint numAcquired = 0;
            uint numUnacquired = 0;

            foreach (TileData tile in Tiles)
            {
                numTiles++;

                if (tile.Acquired && !tile.Queued)
                {
                    numAcquired++;
                }

                if (tile.Queued)
                {
                    numUnacquired++;
                }

                if (tile.Acquired || tile.Queued)
                {
                    if (!tile.RegistrationDetails.IsRegistered)
                    {
                        numUnregistered++;
                    }
                }

                if (tile.Acquired || tile.Queued)
                {
                    if (tile.RegistrationDetails.IsRegistered)
                    {
                        numRegistered++;
                    }
                }
            }

            // Special case of 1x1 array, where reistration does nothing.
            if (1 == numTiles && 1 == numAcquired)
            {
                // A single acquired tile counts as registered, because there is nothing to
                // register it against.
                numRegistered = 1;
                numUnregistered = 0;
            }

            // Only an unset value, or one not pinned by SetAcquisitionProgress, is replaced.
            if (!explicitAcquisitionProgress || null == acquisitionProgress)
            {
                AcquisitionProgress = (double)numAcquired / (numAcquired + numUnacquired);
            }

            RegistrationProgress = (double)numRegistered / (numRegistered + numUnregistered);
        }

        /// <summary>
        /// One pass sets both flags. The loop stops as soon as some tile is acquired and some tile
        /// is still queued or in progress, since neither flag can change after that. When no tile
        /// is acquired, permissions go back to All.
        /// </summary>
        private void UpdateTilesAcquired()
        {
            bool haveAnyAcquired = false;
            bool haveAllAcquired = true;

            foreach (TileData tile in Tiles)
            {
                haveAnyAcquired |= tile.Acquired;
                haveAllAcquired &= !tile.Queued && !tile.InProgress;

                if (haveAnyAcquired && !haveAllAcquired)
                {
                    break;
                }
            }

            AllTilesAreAcquired = haveAllAcquired;
            HasAcquiredTiles = haveAnyAcquired;

            if (!hasAcquiredTiles)
            {
                Permissions = LayerPermission.All;
            }
        }

        /// <summary>
        /// Narrower version used by tile_PropertyChanged, recomputing only the all-acquired flag.
        /// </summary>
        private void UpdateAllTilesAcquired()
        {
            bool haveAllAcquired = true;

            foreach (TileData tile in Tiles)
            {
                if (tile.Queued || tile.InProgress)
                {
                    haveAllAcquired = false;
                    break;
                }
            }

            AllTilesAreAcquired = haveAllAcquired;
        }

        /// <summary>
        /// Narrower version used by tile_PropertyChanged, recomputing only HasAcquiredTiles.
        /// </summary>
        private void UpdateHasAcquiredTiles()
        {
            bool hasAcquiredTiles = false;

            foreach (TileData tile in Tiles)
            {
                if (tile.Acquired)
                {
                    hasAcquiredTiles = true;
                    break;
                }
            }

            HasAcquiredTiles = hasAcquiredTiles;
        }

        #region lollipop
        public Point LollipopCenter { get; set; }

        public Int32 LollipopRadius { get; set; }

        #endregion

        public bool CanRotate
        {
            get { return canRotate; }
            // CanRotateChanged is raised before the property notification.
            private set
            {
                if (canRotate != value)
                {
                    canRotate = value;
                    OnCanRotateChanged();
                    OnPropertyChanged(nameof(CanRotate));
                }
            }
        }
        public event EventHandler CanRotateChanged;

        private void OnCanRotateChanged()
        {
            CanRotateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Follows the Rotate permission only; UpdatePermissionsBasedOnCurrentState removes that
        /// flag once tiles are acquired.
        /// </summary>
        void UpdateCanRotate()
        {
            CanRotate = Permissions.HasFlag(LayerPermission.Rotate);
        }

        public MaskShape MaskShape
        {
            get { return maskShape; }
            set
            {
                // Only a changed value triggers OnMaskShapeChanged, so assigning the current shape
                // re-applies nothing.
                if (maskShape != value)
                {
                    maskShape = value;
                    OnMaskShapeChanged();
                }
            }
        }

        /// <summary>
        /// Applies the ellipse or polygon mask to the current grid. None and Grid need no work
        /// here, because grid tiles are set before the shape. With the flag true (acquired tiles
        /// before a drag resize), the mask is only logged, not applied.
        /// </summary>
        private void OnMaskShapeChanged(bool hasAcquiredTilesBeforeResize = false)
        {
            if (!hasAcquiredTilesBeforeResize)
            {
                switch (MaskShape)
                {
                    case MaskShape.None:
                        break;
                    case MaskShape.Ellipse:
                        ApplyEllipseMask_Internal();
                        break;
                    case MaskShape.Polygon:
                        ApplyPolygonMask_Internal();
                        break;
                    case MaskShape.Grid:
                        break;
                    default:
                        // Any new MaskShape value needs a case in this switch.
                        throw new NotImplementedException("Missing implementation for new shape type: " + MaskShape);
                }
            }
            else
            {
                Log.Info($"Mask {MaskShape} not applied on tileLayer {DisplayName} since it contains acquired tiles.");
            }
        }

        /// <summary>
        /// After the base notification, a LayerRotation change becomes a delta against the rotation
        /// seen last time: going from 10° to 25° gives 15°. The delta is raised through
        /// LayerRotationChanged and used to turn the polygon mask.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(LayerRotation))
            {
                // The first time, with no previous value, the delta is measured from an empty
                // angle.
                var layerRotationDelta = LayerRotation - (previousLayerRotation ?? Angle.Empty);
                OnLayerRotationChanged(layerRotationDelta);
                UpdatedMaskWithRotation(layerRotationDelta.ToBaseType().Degrees);
            }

            // Stored after every property change, so the next rotation change is measured from the
            // current angle.
            previousLayerRotation = LayerRotation;
        }

        /// <summary>
        /// Turns the stored polygon around Origin by the delta in degrees. Fractions become stage
        /// points, are rotated, are converted back into fractions, and the mask is applied to the
        /// tiles again.
        /// </summary>
        void UpdatedMaskWithRotation(double rotationDelta)
        {
            if (polygonMask != null)
            {
                var rotateMatrix = Matrix.Identity;

                var path = CreatePolygonMaskFromOffsetCollection(polygonMask);

                rotateMatrix.RotateAt(rotationDelta, (double)Origin.X, (double)Origin.Y);

                rotateMatrix.Transform(path);

                polygonMask = CreatePolygonOffsetCollection(path);

                ApplyPolygonMask_Internal();
            }
        }

        /// <summary>
        /// Removes the polygon mask when it no longer excludes any tile from acquisition.
        /// </summary>
        public void VerifyMaskNeeded()
        {
            // The scan stops at the first unqueued tile. Only when every tile is queued are the
            // polygon and the shape cleared.
            if (polygonMask != null)
            {
                bool allTilesQueued = true;
                for (int iColumn = 0; iColumn < Columns; iColumn++)
                {
                    for (int iRow = 0; iRow < Rows; iRow++)
                    {
                        if (Tiles[iColumn, iRow].Queued == false)
                        {
                            allTilesQueued = false;
                            break;
                        }
                    }

                    if (allTilesQueued == false)
                        break;
                }
                if (allTilesQueued)
                {
                    Log.Info("Found mask not needed for tile set. Removing..");
                    polygonMask = null;
                    MaskShape = MaskShape.None;
                }
            }
        }

        /// <summary>
        /// Carries the name of the changed property. It is raised for rows, columns, planes, time
        /// frames, resolution, pixel format, channels, acquisition state, acquisition progress and
        /// tile queuing.
        /// </summary>
        public event EventHandler<String> DataSizeParameterChanged;

        void OnDataSizeParameterChanged(string parameterName)
        {
            DataSizeParameterChanged?.Invoke(this, parameterName);
        }

        /// <summary>
        /// Only removes permissions. UpdateTilesAcquired restores them to All when no tile is
        /// acquired.
        /// </summary>
        public void UpdatePermissionsBasedOnCurrentState()
        {
            if (HasAcquiredTiles)
            {
                // if the TileLayer has acquired tiles then it would be bad to allow the user to rotate
                // the layer beyond allowed display states etc.
                Permissions &= ~LayerPermission.Rotate;

                // Also prevent the user from moving a layer with acquired tiles.
                Permissions &= ~LayerPermission.Move;
            }
        }

        public System.Drawing.PointF[] SubRegionPolygon { get; set; }

        public TileAcquisitionOrder TileAcquisitionOrder
        {
            get { return tileAcquisitionOrder; }
            set
            {
                if (tileAcquisitionOrder != value)
                {
                    tileAcquisitionOrder = value;
                    OnPropertyChanged(nameof(TileAcquisitionOrder));
                }
            }
        }
        /// <summary>
        /// Lets listeners evaluate which tiles of a newly created layer are queued.
        /// </summary>
        public void HandleAfterLayerCreation()
        {
            OnTilesQueuedStateInvalidated();
        }

        public event EventHandler TilesQueuedStateInvalidated;
        private void OnTilesQueuedStateInvalidated()
        {
            TilesQueuedStateInvalidated?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// One file rename planned during a shifted resize: old and new grid position, file name
        /// and full path, for one channel, plane and time frame. Rollback moves NewFullPath back to
        /// OldFullPath.
        /// </summary>
        private class TileMoveRecord
        {
            public Int32 OldRow { get; set; }

            public Int32 OldColumn { get; set; }

            public String OldFileName { get; set; }

            public String OldFullPath { get; set; }

            public Int32 NewRow { get; set; }

            public Int32 NewColumn { get; set; }

            public String NewFileName { get; set; }

            public String NewFullPath { get; set; }


            public Int32 Channel { get; set; }

            public Int32 Plane { get; set; }

            public Int32 TimeFrame { get; set; }

            /// <summary>
            /// Positions start at -1 and paths empty until body_Resize fills them in.
            /// </summary>
            public TileMoveRecord()
            {
                OldRow = -1;
                OldColumn = -1;
                OldFileName = "";
                OldFullPath = "";
                NewRow = -1;
                NewColumn = -1;
                NewFileName = "";
                NewFullPath = "";
                Channel = 0;
            }
        }

        /// <summary>
        /// Predicate on a row or column index; CanResizeTileLayerAcquired uses it to test whether
        /// that index is removed.
        /// </summary>
        private delegate bool Compare(int pos);

    }
}
