/*
 * Models a sample holder inside a project as a layer group: the constructor builds one
 * FiducialInfo per fiducial definition, an optional fiducial image group and an outline layer, and
 * loads the active plugin's holder definition plus any local calibration and local offset through
 * the holder definition manager. Coordinates are converted between holder and stage space with an
 * offset matrix chosen from the holder definition, the plugin definition or the local offset,
 * combined with the outline's transform history and stage rotation. Deserialized data must go
 * through InitializeContent, which converts the legacy position-based initial offset into matrix
 * form when no format version is stored. Saving or deleting calibration or offset always ends with
 * LoadLocalCalibration, so the cached offset and the Calibrated and LocalOffsetAvailable flags
 * follow the stored state, and property setters raise change events only on real changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Configuration;

using Maps.Plugins.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Extensions;
using Maps.Common.Various;
using Maps.Common.Services;

using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.HolderManager;

using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Types;

using Angle = Rendario.Common.Quantities.Angle;
using AngleUnit = Rendario.Common.Quantities.AngleUnit;
using LinearUnit = Rendario.Types.LinearUnit;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// IsReference keeps object identity during serialization, so the child layers' Holder
    /// back-references are written as references to this same object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class HolderLayer : LayerGroup, IHolderInfo
    {
        public event EventHandler<EventArgs> HolderDefinitionUpdated;
        public event EventHandler<EventArgs> FiducialChanged;

        public event EventHandler<EventArgs> CalibratedChanged;
        public event EventHandler<EventArgs> LocalOffsetAvailableChanged;
        public event EventHandler<EventArgs> LocalOffsetChanged;

        /// <summary>
        /// These services are fetched from the service locator on every access rather than cached.
        /// </summary>
        private IHolderManagerService holderManagerService
        {
            get
            {
                return MapsServices.GetService<IHolderManagerService>();
            }
        }

        private IHolderService holderService
        {
            get
            {
                return MapsServices.GetService<IHolderService>();
            }
        }

        private IApplicationService applicationService
        {
            get
            {
                return MapsServices.GetService<IApplicationService>();
            }
        }

        /// <summary>
        /// The offset GetOffset uses when the acquisition plugin matches activePlugin.
        /// LoadLocalCalibration sets it to the saved local offset, or to the defined offset when
        /// none is saved.
        /// </summary>
        private Matrix localCalibrationOffset;
        /// <summary>
        /// Set by SetLocalCalibration and cleared by every LoadLocalCalibration, so any reload
        /// drops the flag.
        /// </summary>
        private bool calibrationSaveRequired = false;
        /// <summary>
        /// Plugin whose holder definition is held in PluginHolderDefinition; GetOffset compares it
        /// with the current acquisition plugin.
        /// </summary>
        private Guid? activePlugin;

        /// <summary>
        /// Created only when the definition lists fiducials, so it may be null.
        /// </summary>
        [DataMember]
        private HolderFiducialLayer fiducialGroup;

        [DataMember]
        private HolderOutlineLayer holderOutline;

        private const string holderDataDirectory = "Holder";
        /// <summary>
        /// The order of steps matters. HolderDefinition and PluginHolderDefinition must be set
        /// before LoadLocalCalibration computes the defined offset. The fiducials list must exist
        /// before the outline is built, because the HolderOutlineLayer constructor calls back into
        /// GetCurrentOffset and GetInitialTransform, and the latter enumerates fiducials.
        /// </summary>
        public HolderLayer(HolderDefinition holderDefinition, string projectPath)
        {
            ProjectFileSystemPath = HolderDataDirectory;

            this.HolderDefinition = holderDefinition;
            this.DisplayName = ((Definition)holderDefinition).Name;

            // Uses the plugin of the current holder acquisition. With no acquisition or no plugin,
            // PluginHolderDefinition stays null.
            this.SetActivePluginInternal(holderService.CurrentHolderAcquisition?.PluginGuid, projectPath);

            // A new holder carries no legacy position offset; only old serialized data fills this
            // field.
            this.InitialOffset = null;
            this.LoadLocalCalibration();

            // Fiducials get consecutive indices starting at 0, in definition order.
            int indx = 0;
            this.fiducials = new List<FiducialInfo>(holderDefinition.FiducialDefinitions.Count);
            foreach (FiducialDefinition fiducialDefinition in holderDefinition.FiducialDefinitions)
            {
                FiducialInfo fiducialInfo = new FiducialInfo(fiducialDefinition, this, indx++);
                this.fiducials.Add(fiducialInfo);
            }

            if (holderDefinition.FiducialDefinitions.Count > 0)
            {
                this.fiducialGroup = new HolderFiducialLayer(this);
                this.Layers.Add(this.fiducialGroup);
            }

            this.holderOutline = new HolderOutlineLayer(this, holderDefinition);
            this.Layers.Add(this.holderOutline);

            // Stamps format version 2.1, so a later InitializeContent call on this object skips
            // the legacy conversion branch.
            this.InitializeInternal();
        }

        [DataMember]
        public HolderDefinition HolderDefinition { get; private set; }

        public IHolderDefinition PluginHolderDefinition { get; private set; }

        public IHolderDefinition LocalCalibration { get; private set; }

        public string HolderDataDirectory => holderDataDirectory;

        public HolderOutlineLayer HolderOutline => holderOutline;

        /// <summary>
        /// Matrix form of the initial holder offset. Initialize fills it from the current offset;
        /// InitializeContent fills it by converting InitialOffset.
        /// </summary>
        [DataMember(Order = 2)]
        private SerializableMatrix InitialOffsetMatrix = null;
        /// <summary>
        /// Null for data written before versioning. InitializeContent uses that to decide whether
        /// InitialOffset must be converted.
        /// </summary>
        [DataMember(Order = 2)]
        public Version HolderFormatVersion { get; private set; } = null;

        // keep for serialization backwards compatibility
        [DataMember]
        private Position? InitialOffset = null;

        [DataMember]
        private List<FiducialInfo> fiducials;

        public List<FiducialInfo> Fiducials
        {
            get
            {
                return fiducials;
            }
        }

        public bool HasFiducials
        {
            get
            {
                return ((fiducials != null) && (fiducials.Count > 0));
            }
        }

        public bool Aligned { get; set; }

        /// <summary>
        /// True as soon as any one fiducial is initialized; an empty list gives false.
        /// </summary>
        public bool Initialized => fiducials.Any(fid => fid.Initialized);

        private bool calibrated = false;
        /// <summary>
        /// The setter raises CalibratedChanged only when the value actually flips, so reloads with
        /// the same outcome stay silent. LocalOffsetAvailable below follows the same pattern.
        /// </summary>
        public bool Calibrated
        {
            get { return calibrated; }
            private set
            {
                if (calibrated != value)
                {
                    calibrated = value;
                    CalibratedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool localOffsetAvailable = false;
        public bool LocalOffsetAvailable
        {
            get { return localOffsetAvailable; }
            private set
            {
                if (localOffsetAvailable != value)
                {
                    localOffsetAvailable = value;
                    LocalOffsetAvailableChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CalibrationSaveRequired => calibrationSaveRequired;

        /// <summary>
        /// Checks run in order: the definition has fiducials, the active plugin supplied a holder
        /// definition, and every fiducial has a plugin definition. The first failed check sets
        /// reasonWhyNot and returns false. On success reasonWhyNot is null.
        /// </summary>
        public bool GetAlignmentSupported(out string reasonWhyNot)
        {
            if (HolderDefinition.HasFiducials == false)
            {
                reasonWhyNot = "The holder has no fiducials.";
                return false;
            }
            
            if (this.PluginHolderDefinition == null)
            {
                reasonWhyNot = "The active plugin does not support this holder type.";
                return false;
            }

            foreach (FiducialInfo fiducial in fiducials)
            {
                if (!fiducial.PluginDefinitionAvailable)
                {
                    reasonWhyNot = ($"The active plugin does not provide definition for fiducial {fiducial.Name}.");
                    return false;
                }
            }

            reasonWhyNot = null;
            return true;
        }

        /// <summary>
        /// Filtered lazily, so each enumeration reads the Located state at that moment.
        /// </summary>
        public IEnumerable<FiducialInfo> LocatedFiducials
        {
            get
            {
                foreach (FiducialInfo fid in fiducials)
                    if (fid.Located)
                        yield return fid;
                yield break;
            }
        }

        public IEnumerable<FiducialInfo> InitializedFiducials
        {
            get
            {
                foreach (FiducialInfo fid in fiducials)
                    if (fid.Initialized)
                        yield return fid;
                yield break;
            }
        }

        /// <summary>
        /// All returns true on an empty list, so a holder without fiducials counts as fully located
        /// here and in AllFiducialsInitialized.
        /// </summary>
        public bool AllFiducialsLocated => fiducials.All(fid => fid.Located);

        public int LocatedFiducialsNumber => fiducials.Count(fid => fid.Located);

        public bool AllFiducialsInitialized => fiducials.All(fid => fid.Initialized);

        /// <summary>
        /// Replaces the definition on this layer and on the outline before raising
        /// HolderDefinitionUpdated. The fiducial list and fiducial group are left as they are.
        /// </summary>
        public void UpdateHolderDefinition(HolderDefinition holderDefinition)
        {
            this.HolderDefinition = holderDefinition;
            this.HolderOutline.UpdateHolderDefinition(holderDefinition);
            OnHolderDefinitionUpdated();
        }

        /// <summary>
        /// Takes the project path from the application's current project. It reloads the plugin
        /// definition and local calibration, then reinitializes each fiducial's content without
        /// subscribing to their events again.
        /// </summary>
        public void SetActivePlugin(Guid? pluginGuid)
        {
            var projectPath = applicationService.CurrentProject.FileSystemLocation;
            SetActivePluginInternal(pluginGuid, projectPath);
            this.LoadLocalCalibration();

            foreach (var fiducial in Fiducials)
            {
                fiducial.InitializeContent();
            }
        }

        /// <summary>
        /// Entry point for deserialized holders. Only data with no HolderFormatVersion goes through
        /// the legacy conversion before InitializeInternal marks it current.
        /// </summary>
        public void InitializeContent(string projectPath)
        {
            SetActivePluginInternal(holderService.CurrentHolderAcquisition?.PluginGuid, projectPath);
            this.LoadLocalCalibration();

            if (this.HolderFormatVersion == null)
            {
                // Builds a translate-then-rotate matrix from the legacy X and Y (base units via
                // NoPrefix) and the optional R in degrees. WPF's Rotate turns about the origin
                // after the translation. For example, X = 0.01, Y = 0, R = 90 moves the holder
                // origin to (0.01, 0) and then rotates it to (0, 0.01).
                if (this.InitialOffset != null)
                {
                    Matrix matPosition = Matrix.Identity;
                    matPosition.Translate(this.InitialOffset.Value.X.GetValue(SIPrefix.NoPrefix),
                                          this.InitialOffset.Value.Y.GetValue(SIPrefix.NoPrefix));
                    if (this.InitialOffset.Value.HasR)
                    {
                        matPosition.Rotate(this.InitialOffset.Value.R.GetValue(AngleUnit.Degrees));
                    }

                    this.InitialOffsetMatrix = matPosition;

                    // Each existing history transform T becomes Rot(-R) * T * Rot(R), so older
                    // entries are re-expressed against the rotated frame. Without R both matrices
                    // are identity and the history stays unchanged.
                    Matrix matPre = Matrix.Identity;
                    Matrix matPost = Matrix.Identity;
                    if (this.InitialOffset.Value.HasR)
                    {
                        matPre.RotatePrepend(-this.InitialOffset.Value.R.GetValue(AngleUnit.Degrees));
                        matPost.RotatePrepend(this.InitialOffset.Value.R.GetValue(AngleUnit.Degrees));
                    }

                    for (int indx = 0; indx < this.HolderOutline.TransformHistory.Count; indx++)
                    {
                        this.HolderOutline.TransformHistory[indx].UpdateTransform(matPre * this.HolderOutline.TransformHistory[indx].Transform * matPost);
                    }

                    // Initialize(Matrix) inserts the converted offset at the front of the
                    // outline's history and keeps the existing entries.
                    this.HolderOutline.Initialize(this.InitialOffsetMatrix);
                }
                else
                {
                    // Without a legacy offset, the outline clears its history and rebuilds it from
                    // the offset and the fiducial fit.
                    this.HolderOutline.Initialize();
                }
            }

            InitializeInternal();
        }

        /// <summary>
        /// Shared final step of the constructor and InitializeContent. It grants the user
        /// permissions, clears Aligned, reloads calibration and subscribes to each fiducial's
        /// change event so it can be forwarded as FiducialChanged.
        /// </summary>
        private void InitializeInternal()
        {
            this.HolderFormatVersion = new Version(2, 1);
            this.Permissions = LayerPermission.VisibilityAllowed | LayerPermission.ContentAllowed | LayerPermission.RenamingAllowed | LayerPermission.DeletionAllowed;
            this.Aligned = false;

            this.LoadLocalCalibration();

            foreach (FiducialInfo fiducial in fiducials)
            {
                fiducial.InitializeContent();
                fiducial.FiducialChanged += fiducialInfo_FiducialChanged;
            }
        }

        /// <summary>
        /// With no plugin, PluginHolderDefinition is cleared, so GetOffset falls back to the holder
        /// definition's own offset.
        /// </summary>
        private void SetActivePluginInternal(Guid? pluginGuid, string projectPath)
        {
            this.activePlugin = pluginGuid;

            if (pluginGuid.HasValue)
            {
                var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
                this.PluginHolderDefinition = holderDefinitionManager.LoadPluginHolderDefinition(projectPath, this, pluginGuid.Value);
            }
            else
            {
                this.PluginHolderDefinition = null;
            }
        }

        private void OnHolderDefinitionUpdated()
        {
            HolderDefinitionUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the plugin calibration and the saved local offset from the definition manager.
        /// Calibrated only reports whether a calibration exists. When no local offset is saved, the
        /// defined offset (plugin or holder definition, never the local one) is used instead and
        /// LocalOffsetAvailable becomes false.
        /// </summary>
        public void LoadLocalCalibration()
        {
            calibrationSaveRequired = false;

            var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
            LocalCalibration = holderDefinitionManager.LoadPluginLocalCalibration(this);

            var localOffset = holderDefinitionManager.LoadLocalOffset(this);
            if (LocalCalibration == null)
            {
                Calibrated = false;
            }
            else
            {
                Calibrated = true;
            }

            if (localOffset != null)
            {
                localCalibrationOffset = localOffset.Value;
                LocalOffsetAvailable = true;
            }
            else
            {
                localCalibrationOffset = GetDefinedOffset();
                LocalOffsetAvailable = false;
            }
        }

        /// <summary>
        /// Holds the calibration in memory only and flags it for saving. A null argument is
        /// ignored, and any later LoadLocalCalibration replaces the held value with the stored one.
        /// </summary>
        public void SetLocalCalibration(IHolderDefinition calibratedDefinition)
        {
            if (calibratedDefinition != null)
            {
                calibrationSaveRequired = true;
                LocalCalibration = calibratedDefinition;
            }
        }

        /// <summary>
        /// Stores the aggregate of the outline's transform history as the local offset. It then
        /// reloads, so localCalibrationOffset and LocalOffsetAvailable already show the saved value
        /// when LocalOffsetChanged fires.
        /// </summary>
        public void SaveLocalOffset()
        {
            var transform = this.HolderOutline.TransformHistory.Aggregate();

            var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
            holderDefinitionManager.SaveLocalOffset(this, transform);
            LoadLocalCalibration();
            OnLocalOffsetChanged();
        }

        public void DeleteLocalOffset()
        {
            var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
            holderDefinitionManager.DeleteLocalOffset(this);
            LoadLocalCalibration();
            OnLocalOffsetChanged();
        }

        /// <summary>
        /// Skips the write when no calibration is held but reloads either way, which also clears
        /// calibrationSaveRequired.
        /// </summary>
        public void SaveLocalCalibration()
        {
            if (LocalCalibration != null)
            {
                var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
                holderDefinitionManager.SavePluginLocalCalibration(this, LocalCalibration);
            }

            LoadLocalCalibration();
        }

        public void DeleteLocalCalibration()
        {
            var holderDefinitionManager = holderManagerService.GetHolderDefinitionManager();
            holderDefinitionManager.DeletePluginLocalCalibration(this);
            LoadLocalCalibration();
        }

        private void OnLocalOffsetChanged()
        {
            LocalOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The result is in meters, the unit HolderToStage computes in.
        /// </summary>
        public PointLength HolderToStageLength(PointLength location, Angle stageAngle, bool asDefined)
        {
            Point stagePoint = HolderToStage(location, stageAngle, asDefined);
            return new PointLength(stagePoint.X, stagePoint.Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Maps a holder point, read in meters, through the current or defined offset. When a stage
        /// angle is given, it then rotates the point about the origin by the outline's stage
        /// rotation minus that angle. For example, outline rotation 0 and stageAngle 90 give a
        /// rotation of -90 degrees.
        /// </summary>
        private Point HolderToStage(PointLength location, Angle stageAngle, bool asDefined)
        {
            Matrix mat = GetOffset(asDefined);

            Point[] points = new Point[] { new Point(location.X.GetValue(LinearUnit.Meters), location.Y.GetValue(LinearUnit.Meters)) };

            mat.Transform(points);

            if (stageAngle != null)
            {
                Matrix matR = new Matrix(1, 0, 0, 1, 0, 0);
                Angle angle = this.holderOutline.StagePosition.GetRotation().ToQuantity() - stageAngle;
                matR.Rotate(angle.GetValue(AngleUnit.Degrees));
                matR.Transform(points);
            }

            return points[0];
        }

        /// <summary>
        /// Reverses the forward mapping for the current offset. It first rotates by angle minus the
        /// outline rotation, the opposite sign of HolderToStage, and then applies the inverted
        /// offset. WPF's Invert throws for a matrix that cannot be inverted.
        /// </summary>
        public PointLength StageToHolder(PointLength location, Angle angle)
        {
            Matrix mat = GetCurrentOffset();

            Point[] points = new Point[] { new Point(location.X.GetValue(LinearUnit.Meters), location.Y.GetValue(LinearUnit.Meters)) };

            Matrix matR = Matrix.Identity;
            Angle angleRet = angle - this.HolderOutline.StagePosition.GetRotation().ToQuantity();
            matR.Rotate(angleRet.GetValue(AngleUnit.Degrees));
            matR.Transform(points);

            Matrix matInverse = mat.Clone();
            matInverse.Invert();
            matInverse.Transform(points);

            return new PointLength(points[0].X, points[0].Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Unlike HolderToStage, this uses the outline's live transform history when it has entries
        /// and appends the stage rotation difference to that matrix. stageAngle is dereferenced, so
        /// it cannot be null here.
        /// </summary>
        public PointLength HolderToStageCurrent(PointLength location, Angle stageAngle)
        {
            Point[] points = new Point[] { new Point(location.X.GetValue(LinearUnit.Meters), location.Y.GetValue(LinearUnit.Meters)) };
            Matrix mat = GetCurrentHolderTransform();
            mat.Rotate(this.HolderOutline.StagePosition.GetRotation().GetValue(Rendario.Types.AngleUnit.Degrees) - stageAngle.GetValue(AngleUnit.Degrees));
            mat.Transform(points);

            return new PointLength(points[0].X, points[0].Y, LinearUnit.Meters);
        }

        /// <summary>
        /// Transforms the caller's array in place and returns that same array.
        /// </summary>
        public Point[] HolderToStageCurrent(Point[] points, Angle stageAngle)
        {
            Matrix mat = GetCurrentHolderTransform();
            mat.Rotate(this.HolderOutline.StagePosition.GetRotation().GetValue(Rendario.Types.AngleUnit.Degrees) - stageAngle.GetValue(AngleUnit.Degrees));
            mat.Transform(points);

            return points;
        }

        public Matrix GetCurrentOffset() => GetOffset(false);

        public Matrix GetDefinedOffset() => GetOffset(true);

        /// <summary>
        /// Priority rises down the method. The holder definition's offset is replaced by the
        /// plugin's offset when a plugin definition is loaded. Unless asDefined is set, that is
        /// replaced again by the local offset when the current acquisition plugin equals this
        /// layer's plugin.
        /// </summary>
        private Matrix GetOffset(bool asDefined)
        {
            Matrix matPosition = this.HolderDefinition.HolderOffsetMatrix;
            if (this.PluginHolderDefinition != null)
            {
                matPosition = DefinitionUtils.CreateMatrix(this.PluginHolderDefinition.HolderOffset);
            }

            if (!asDefined)
            {
                Guid? pluginGuid = holderService.CurrentHolderAcquisition?.PluginGuid;
                // Two null Guids compare equal, so the extra null check keeps the local offset out
                // when no plugin is active.
                if((pluginGuid == activePlugin) && activePlugin != null)
                {
                    matPosition = this.localCalibrationOffset;
                }
            }

            return matPosition;
        }

        /// <summary>
        /// Prefers the outline's history, which after Initialize already begins with the
        /// offset-based entry. The current offset is only the fallback for an empty history.
        /// </summary>
        public Matrix GetCurrentHolderTransform()
        {
            if (this.HolderOutline.TransformHistory.Count > 0)
            {
                return this.HolderOutline.TransformHistory.Aggregate();
            }
            else
            {
                return GetCurrentOffset();
            }
        }

        /// <summary>
        /// Finds the holder rotation by mapping (-30, 0) and (30, 0) through the current offset and
        /// taking atan2 of the resulting segment; translation cancels in the difference. For
        /// example, a 30 degree rotation gives a difference of (51.96, 30) and a result of 30
        /// degrees. A matrix that shrinks the segment below 1e-9 throws ArgumentException.
        /// </summary>
        public Angle GetHolderAngle()
        {
            Matrix matHolder = GetCurrentOffset();
            Double[] mXy = { -30.0, 0.0, 30.0, 0.0 };
            Point[] aptX = { new Point(mXy[0], mXy[1]), new Point(mXy[2], mXy[3]) };
            matHolder.Transform(aptX);
            Double dX0 = aptX[0].X;
            Double dY0 = aptX[0].Y;
            Double dX1 = aptX[1].X;
            Double dY1 = aptX[1].Y;
            Double dDifX = dX1 - dX0;
            Double dDifY = dY1 - dY0;
            Double dR = Math.Sqrt(Math.Pow(dDifX, 2) + Math.Pow(dDifY, 2));
            if (dR < 0.000000001)
                throw new ArgumentException("Points are too close to be of value");
            return new Angle(180.0 * Math.Atan2(dDifY, dDifX) / Math.PI, AngleUnit.Degrees);
        }

        /// <summary>
        /// The point count comes from the InitialHolderPointNumber app setting, defaulting to 3.
        /// When at least that many fiducials are initialized, the definition locations of the first
        /// N are paired with their initial locations (raw values) and TransformData.CreateMatrix
        /// fits a matrix. If the count is zero or negative, or too few fiducials are initialized,
        /// identity is returned.
        /// </summary>
        public Matrix GetInitialTransform()
        {
            int initialPointNumber = 3;
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["InitialHolderPointNumber"]))
                initialPointNumber = Convert.ToInt32(ConfigurationManager.AppSettings["InitialHolderPointNumber"].Trim());

            var initializedFiducials = InitializedFiducials.ToArray();
            if (initialPointNumber > 0 && initializedFiducials.Count() >= initialPointNumber)
            {
                List<PointMapping> pointMappings = new List<PointMapping>();

                for (int indx = 0; indx < initialPointNumber && indx < initializedFiducials.Length; indx++)
                {
                    pointMappings.Add(new PointMapping(
                        new Point(initializedFiducials[indx].Definition.Location.X.RawValue, initializedFiducials[indx].Definition.Location.Y.RawValue),
                        new Point(initializedFiducials[indx].InitialLocation.X.RawValue, initializedFiducials[indx].InitialLocation.Y.RawValue)));
                }

                return TransformData.CreateMatrix(pointMappings);
            }

            return Matrix.Identity;
        }

        /// <summary>
        /// Forwards with the fiducial as sender, not this layer.
        /// </summary>
        private void fiducialInfo_FiducialChanged(object sender, System.EventArgs e)
        {
            // pass on fiducial changed event
            FiducialChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Requires the fiducial group, which exists only when the holder definition has fiducials.
        /// </summary>
        public void AddFiducilaLayer(ImageLayer fiducialLayer)
        {
            this.fiducialGroup.Layers.Add(fiducialLayer);
        }

        /// <summary>
        /// Does nothing when there is no fiducial group or no layer.
        /// </summary>
        public void RemoveFiducialLayer(ImageLayer fiducialLayer)
        {
            if (this.fiducialGroup != null)
            {
                if (fiducialLayer != null)
                {
                    this.fiducialGroup.Layers.Remove(fiducialLayer);
                }
            }
        }

        /// <summary>
        /// Initializes new holder layer
        /// </summary>
        public void Initialize()
        {
            // Records the current offset before the outline clears and rebuilds its history;
            // subscribers to Initialized are notified last.
            this.InitialOffsetMatrix = GetCurrentOffset();
            this.holderOutline.Initialize();
            OnPropertyChanged("Initialized");
        }

        /// <summary>
        /// Calls FinishLocation on every fiducial, in list order.
        /// </summary>
        public void CleanUp()
        {
            foreach (FiducialInfo fiducial in this.fiducials)
            {
                fiducial.FinishLocation();
            }
        }

        /// <summary>
        /// Initialize serialized holder layer
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The data directory is a constant, so it is reassigned to this layer and its children
            // after deserialization. The fiducial group is null for holders without fiducials.
            ProjectFileSystemPath = HolderDataDirectory;
            this.holderOutline.ProjectFileSystemPath = HolderDataDirectory;
            if (this.fiducialGroup != null)
            {
                this.fiducialGroup.ProjectFileSystemPath = HolderDataDirectory;
            }
        }

        /// <summary>
        /// These IHolderInfo members delegate to the held HolderDefinition, some through casts to
        /// Definition or IHolderInfo.
        /// </summary>
        public Guid HolderGuid => ((Definition)HolderDefinition).Guid;

        public string Manufacturer => HolderDefinition.Manufacturer;

        public string MfrPartNumber => HolderDefinition.MfrPartNumber;

        public string Name => ((Definition)HolderDefinition).Name;

        public DateTime TimeStamp => HolderDefinition.TimeStamp;

        public bool UserDefined => HolderDefinition.UserDefined;

        public string VersionNumber => HolderDefinition.VersionNumber;

        public List<ISampleAreaDefinition> SampleAreaDefinitons => ((IHolderInfo)HolderDefinition).SampleAreaDefinitons;
    }
}
