/*
 * Tracks one fiducial on a holder: its fixed definition, the plugin data used to acquire it, a
 * temporary target found during a locating pass, and the saved first and latest found positions.
 * The constructor and OnDeserialized both call InitializeContent, which looks up the plugin
 * definition from the holder and clears all target state, so targets are never restored from
 * storage. A locating pass calls SetTarget, which turns a fractional image offset into a holder
 * coordinate. SaveLocation then copies the target image into the holder data directory, records
 * the initial values on the first save and the last values on every save, registers a fiducial
 * layer on the holder and clears the target. Most setters raise FiducialChanged with the property
 * name, and Dispose unregisters the fiducial layer.
 */
using Maps.Plugins.Interfaces;
using Maps.Common.Extensions;
using System;
using System.Linq;
using Rendario.Types;
using Rendario.Common.Quantities;
using System.IO;
using System.Windows;
using System.Runtime.Serialization;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.DataTypes;

using Definition = Rendario.Applications.Perseus.HolderManager.Definition;
using Length = Rendario.Types.Length;
using Angle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project
{  
    /// <summary>
    /// IsReference keeps object identity when serializing, so the shared Holder and image layers
    /// are written once and referenced elsewhere, and cycles are allowed.
    /// </summary>
    [DataContract(IsReference = true)]
    public class FiducialInfo : IFiducialInfo, IDisposable
    {
        /// <summary>
        /// The saved fiducial image layer, registered with Holder. SaveLocation and
        /// SetFiducialImage replace it, and Dispose removes it.
        /// </summary>
        [DataMember]
        private ImageLayer fiducialLayer;

        /// <summary>
        /// Not serialized; LoadPluginFiducialDefinition rebuilds it after construction and after
        /// deserialization.
        /// </summary>
        IFiducialDefition pluginDefinition = null;

        /// <summary>
        /// Resolved from the service locator on every access rather than cached.
        /// </summary>
        private IApplicationService applicationService 
        { 
            get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.IApplicationService>(); }
        }

        private IHolderDefinitonManager holderDefinitionManager
        {
            get { return MapsServices.GetService<IHolderDefinitonManager>(); }
        }

        /// <summary>
        /// Falls back to a one-based label from Index, so Index 2 with an empty definition name
        /// gives "Fiducial[3]". Name is also the data directory and file base name, so renaming the
        /// definition changes where files are read and written.
        /// </summary>
        public string Name
        {
            get 
            {
                if (string.IsNullOrEmpty(((Definition)this.Definition).Name))
                {
                    return string.Format("Fiducial[{0}]", Index + 1);
                }
                return ((Definition)this.Definition).Name; 
            }
        }
        /// <summary>
        /// Key for the plugin and calibration lookups; Guid.Empty makes
        /// LoadPluginFiducialDefinition match by Name instead.
        /// </summary>
        public Guid FiducialGuid { get { return ((Definition)this.Definition).Guid; } }

        /// <summary>
        /// Holder, Definition and Index must be set before InitializeContent, because the plugin
        /// lookup reads Holder, FiducialGuid and possibly the Index-based Name.
        /// </summary>
        public FiducialInfo(Rendario.Applications.Perseus.HolderManager.FiducialDefinition definition, HolderLayer holder, int index)
        {
            this.Holder = holder;
            this.Definition = definition;
            this.Initialized = false;
            this.Index = index;
            this.InitializeContent();
        }

        /// <summary>
        /// DataContract deserialization runs no constructor, so the unserialized plugin definition
        /// and target fields have to be rebuilt here, after the members are restored.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
            this.InitializeContent();
        }

        /// <summary>
        /// Initialized is left alone, so saved initial data stays valid across reloads.
        /// </summary>
        internal void InitializeContent()
        {
            this.LoadPluginFiducialDefinition();
            
            this.TargetLocation = null;
            this.TargetBaseLocation = null;
            this.TargetOffset = null;
            this.TargetImage = null;
            this.TargetAngle = null;
        }

        /// <summary>
        /// Expects Holder to be non-null. A Guid match uses TryGetValue, which leaves def null on a
        /// miss, so PluginDefinition becomes null. The name match takes the first definition whose
        /// Name equals this.Name, which may be the generated "Fiducial[n]" label.
        /// </summary>
        void LoadPluginFiducialDefinition()
        {
            if (this.Holder.PluginHolderDefinition == null)
            {
                this.PluginDefinition = null;
                return;
            }

            if (this.FiducialGuid != Guid.Empty)
            {
                IFiducialDefition def;
                this.Holder.PluginHolderDefinition.FiducialDefinitions.TryGetValue(this.FiducialGuid, out def);
                this.PluginDefinition = def;
            }
            else
            {
                this.PluginDefinition = this.Holder.PluginHolderDefinition.FiducialDefinitions.Values.FirstOrDefault(def => def.Name == this.Name);
            }
        }

        /// <summary>
        /// Serialized so the Index-based fallback name is the same after a reload.
        /// </summary>
        [DataMember]
        int Index { get; set; }

        [DataMember]
        public HolderLayer Holder { get; private set; }

        [DataMember]
        public Rendario.Applications.Perseus.HolderManager.FiducialDefinition Definition { get; set; }

        /// <summary>
        /// The change event fires only when the reference actually changes.
        /// </summary>
        public IFiducialDefition PluginDefinition 
        {
            get { return this.pluginDefinition; }
            private set 
            {
                if (this.pluginDefinition != value) 
                { 
                    this.pluginDefinition = value;
                    this.OnFiducialChanged("PluginDefinition");
                }
            }
        }

        public string DataDirectoryName { get { return this.Name; } }

        public string DataTargetDirectoryName {  get { return "Targets"; } }

        /// <summary>
        /// Needs a current project; this is the root that relative image paths are resolved
        /// against.
        /// </summary>
        private string ProjectFileSystemLocation { get { return this.applicationService.CurrentProject.FileSystemLocation; } }
        
        /// <summary>
        /// False until the first SaveLocation. It chooses between the initial-capture branch and
        /// the replace-previous-layer branch there.
        /// </summary>
        [DataMember]
        public bool Initialized { get; private set; }

        /// <summary>
        /// True once SetTargetLocationOffset has produced a holder location from a non-null offset.
        /// </summary>
        public bool Located { get { return this.TargetLocation != null; } }

        internal bool PluginDefinitionAvailable { get { return this.PluginDefinition != null; } }

        /// <summary>
        /// Pixel size of the target image, used for the aspect ratio in SetTargetLocationOffset.
        /// The values are kept from the previous image when TargetImage becomes null.
        /// </summary>
        private int targetImageWidth;
        private int targetImageHeight;

        /// <summary>
        /// The defined position from Definition, unlike InitialLocation, which is the position
        /// found at the first save.
        /// </summary>
        public PointLength Location { get { return Definition.Location; } }

        /// <summary>
        /// Stored under the key "Location", so existing project files depend on that name.
        /// </summary>
        [DataMember(Name="Location")]
        private PointLength initialLocation;
        public PointLength InitialLocation
        {
            get { return this.initialLocation; }
            set 
            {
                if (this.initialLocation != value)
                { 
                    this.initialLocation = value; this.OnFiducialChanged("InitialLocation");
                }
            }
        }

        [DataMember]
        ImageLayer initialImage;
        public ImageLayer InitialImage
        {
            get { return this.initialImage; }
            set
            {
                if (this.initialImage != value)
                {
                    this.initialImage = value;
                    this.OnFiducialChanged("InitialImage");
                }
            }
        }

        /// <summary>
        /// Without an explicit Name, DataMember stores each field under its own field name, so
        /// renaming any of these fields changes the stored key.
        /// </summary>
        [DataMember]
        private Point? initialLocationOffset;
        public Point? InitialLocationOffset
        {
            get { return initialLocationOffset; }
            set
            {
                if (initialLocationOffset != value)
                {
                    initialLocationOffset = value;
                    OnFiducialChanged("InitialLocationOffset");
                }
            }
        }

        [DataMember]
        private PointLength initialLocationBase;
        public PointLength InitialLocationBase
        {
            get { return initialLocationBase; }
            set
            {
                if (initialLocationBase != value)
                {
                    initialLocationBase = value;
                    OnFiducialChanged("InitialLocationBase");
                }
            }
        }

        [DataMember]
        private Angle intialLocationAngle;
        public Angle InitialLocationAngle
        {
            get { return intialLocationAngle; }
            set
            {
                if (intialLocationAngle != value)
                {
                    intialLocationAngle = value;
                    OnFiducialChanged("InitialLocationAngle");
                }
            }
        }

        /// <summary>
        /// The Last* values are overwritten on every SaveLocation, while the Initial* values are
        /// written only on the first.
        /// </summary>
        [DataMember]
        private Point? lastLocationOffset;
        public Point? LastLocationOffset
        {
            get { return lastLocationOffset; }
            set
            {
                if (lastLocationOffset != value)
                {
                    lastLocationOffset = value;
                    OnFiducialChanged("LastLocationOffset");
                }
            }
        }

        [DataMember]
        private PointLength lastLocationBase;
        public PointLength LastLocationBase
        {
            get { return lastLocationBase; }
            set
            {
                if (lastLocationBase != value)
                {
                    lastLocationBase = value;
                    OnFiducialChanged("LastLocationBase");
                }
            }
        }

        [DataMember]
        private Angle lastLocationAngle;
        public Angle LastLocationAngle
        {
            get { return lastLocationAngle; }
            set
            {
                if (lastLocationAngle != value)
                {
                    lastLocationAngle = value;
                    OnFiducialChanged("LastLocationAngle");
                }
            }
        }

        /// <summary>
        /// Not serialized. The setter raises the event even when the value is unchanged, and
        /// FinishLocation clears it.
        /// </summary>
        Rendario.Applications.SAL.Position? userLocation;
        public Rendario.Applications.SAL.Position? UserLocation
        {
            get { return userLocation; }
            set 
            { 
                userLocation = value; 
                OnFiducialChanged("UserLocation"); 
            }
        }

        /// <summary>
        /// A plain flag: not serialized and raises no change event.
        /// </summary>
        bool isLocationExpected;
        public bool IsLocationExpected
        {
            get { return isLocationExpected; }
            set { isLocationExpected = value; }
        }

        /// <summary>
        /// Setting a non-null image refreshes the cached pixel size before subscribers are
        /// notified.
        /// </summary>
        ImageLayer targetImage;
        public ImageLayer TargetImage
        {
            get { return targetImage; }
            set
            {
                if (this.targetImage != value)
                {
                    this.targetImage = value;
                    if(this.targetImage != null)
                    {
                        this.targetImageWidth = this.targetImage.ImageSize.Width;
                        this.targetImageHeight = this.targetImage.ImageSize.Height;
                    }
                    this.OnFiducialChanged("TargetImage");
                }
            }
        }

        /// <summary>
        /// Holder coordinate computed by SetTargetLocationOffset; null means the fiducial was not
        /// found.
        /// </summary>
        PointLength targetLocation;
        internal PointLength TargetLocation 
        {
            get { return this.targetLocation; }
            set 
            {
                if (this.targetLocation != value) 
                {
                    this.targetLocation = value; this.OnFiducialChanged("TargetLocation");
                }
            }
        }

        /// <summary>
        /// Stage position where the target image was taken. It raises no event and is read by
        /// SetTargetLocationOffset.
        /// </summary>
        PointLength targetBaseLocation;

        internal PointLength TargetBaseLocation
        {
            get { return this.targetBaseLocation; }
            set { this.targetBaseLocation = value; }
        }

        Point? targetOffset;
        public Point? TargetOffset
        {
            get { return this.targetOffset; }
            set
            {
                if (this.targetOffset != value)
                {
                    this.targetOffset = value; this.OnFiducialChanged("TargetOffset");
                }
            }
        }

        /// <summary>
        /// Raises the change event on every set, even when the value is the same.
        /// </summary>
        Angle targetAngle;
        public Angle TargetAngle
        {
            get { return targetAngle; }
            set { this.targetAngle = value; this.OnFiducialChanged("TargetAngle"); }
        }

        bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    this.isSelected = value;
                    this.OnFiducialChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void OnFiducialChanged(string propertyName)
        {
            if (this.FiducialChanged != null)
            {
                FiducialChanged(this, new FiducialChangedEventArgs(propertyName));
            }
        }

        public event EventHandler<FiducialChangedEventArgs> FiducialChanged;

        /// <summary>
        /// This and GetExpectedStageLocation both convert the defined Location; they differ only in
        /// which holder conversion they call.
        /// </summary>
        public PointLength GetProjectStageLocation(Angle stageAngle)
        {
            return this.Holder.HolderToStageCurrent(this.Location, stageAngle);
        }

        /// <summary>
        /// Returns null until a target has been located.
        /// </summary>
        public PointLength GetFoundStageLocation(Angle stageAngle)
        {
            if (this.TargetLocation == null)
            {
                return null;
            }

            return this.Holder.HolderToStageLength(TargetLocation, stageAngle, false);
        }

        public PointLength GetExpectedStageLocation(Angle stageAngle)
        {
            return this.Holder.HolderToStageLength(this.Location, stageAngle, false);
        }

        public object GetDefinedAcquisitionParameters()
        {
            if (this.PluginDefinition != null)
            {
                return this.PluginDefinition.FiducialParameters;
            }

            return null;
        }

        /// <summary>
        /// Reads the holder's local calibration by FiducialGuid, not the plugin definition. It
        /// returns null when there is no calibration or no entry for this Guid.
        /// </summary>
        public object GetCalibratedAcquisitionParameters()
        {
            if (this.Holder.LocalCalibration != null)
            {
                IFiducialDefition fidDef;
                this.Holder.LocalCalibration.FiducialDefinitions.TryGetValue(this.FiducialGuid, out fidDef);
                if (fidDef != null)
                {
                    return fidDef.FiducialParameters;
                }
            }

            return null;
        }

        /// <summary>
        /// All three angles are in the same unit. For example, holder 10, defined 5 and stage 30
        /// give -(10 + 5 - 30) = 15.
        /// </summary>
        public Angle GetFiducialAngle(Angle currentStageAngle)
        {
            return -(this.Holder.GetHolderAngle() + this.GetDefinedFiducialAngle() - currentStageAngle);
        }

        /// <summary>
        /// Returns null when there is no plugin definition or it requires no stage angle.
        /// </summary>
        public Angle GetRequiredAcquisitionStageAngle()
        {
            Angle retAngle = null;
            if (this.PluginDefinition != null)
            {
                if (this.PluginDefinition.RequiredStageAngle.HasValue)
                {
                    retAngle = this.PluginDefinition.RequiredStageAngle.Value.ToQuantity();
                }
            }
            return retAngle;
        }

        /// <summary>
        /// Falls back to zero when no plugin definition is loaded.
        /// </summary>
        public Angle GetDefinedFiducialAngle()
        {
            if (this.PluginDefinition != null)
            {
                return this.PluginDefinition.ReferenceImage.Rotation.ToQuantity();
            }

            return new Angle(0);
        }

        /// <summary>
        /// These paths are relative to Holder.HolderDataDirectory. SaveLocation prefixes them with
        /// the project location, giving &lt;Name&gt;/&lt;Name&gt;.tiff,
        /// &lt;Name&gt;/&lt;Name&gt;.initial.tiff and &lt;Name&gt;/Targets/&lt;Name&gt;.tiff.
        /// </summary>
        public string GetFiducialTargetFilename()
        {
            return Path.Combine(GetFiducialTargetDirectory(), this.Name + ".tiff");
        }

        public string GetFiducialFilename()
        {
            return Path.Combine(Holder.HolderDataDirectory, this.DataDirectoryName, this.Name + ".tiff");
        }

        public string GetFiducialInitialFilename()
        {
            return Path.Combine(Holder.HolderDataDirectory, this.DataDirectoryName, this.Name + ".initial.tiff");
        }

        public string GetFiducialTargetDirectory()
        {
            return Path.Combine(Holder.HolderDataDirectory, this.DataDirectoryName, this.DataTargetDirectoryName);
        }

        /// <summary>
        /// The image is set first so the cached pixel size is current, and the base location and
        /// angle are set before the offset because SetTargetLocationOffset reads them.
        /// SetTargetImage deletes the previous target image file.
        /// </summary>
        public void SetTarget(PointLength location, Point? offset, Angle angle, ImageLayer image)
        {
            SetTargetImage(image);

            this.TargetBaseLocation = location;
            this.TargetOffset = offset;
            this.TargetAngle = angle;
            
            SetTargetLocationOffset(offset);
        }

        /// <summary>
        /// Same as the PointLength overload after converting the SAL position to a PointLength.
        /// </summary>
        public void SetTarget(SAL.Position location, Point? offset, Angle angle, ImageLayer image)
        {
            SetTargetImage(image);

            this.TargetBaseLocation = location.ToBaseType().ToPointLength();
            this.TargetOffset = offset;
            this.TargetAngle = angle;

            SetTargetLocationOffset(offset);
        }

        /// <summary>
        /// The offset is a fraction of the image field. With a field width of 100 µm and a
        /// 2000×1000 px image, the height is 50 µm, so an offset of (0.1, -0.2) adds (10 µm, -10
        /// µm) to TargetBaseLocation before StageToHolder is applied with TargetAngle. A non-null
        /// offset needs a TargetImage with a non-zero cached width.
        /// </summary>
        public void SetTargetLocationOffset(Point? offset)
        {
            // if the offset is null then we cannot determine the location of the fiducial
            // this means that the fiducial was not found and we need to reset the members 
            this.TargetOffset = offset;

            if (offset != null)
            {
                double imageWidth = this.TargetImage.HorizontalFieldWidth.GetValue(LinearUnit.Meters);
                double imageHeight = imageWidth * ((double)this.targetImageHeight / (double)this.targetImageWidth);
                
                Length x = new Length(imageWidth * offset.Value.X, LinearUnit.Meters);
                Length y= new Length(imageHeight * offset.Value.Y, LinearUnit.Meters);

                TargetLocation = Holder.StageToHolder(TargetBaseLocation + new PointLength(x, y), TargetAngle);
            }
            else
            {
                TargetLocation = null;
            }
        }

        /// <summary>
        /// Expects TargetImage to be non-null and a project to be open. The temporary target image
        /// is copied into the holder data directory, and File.Copy does not create missing
        /// directories.
        /// </summary>
        public void SaveLocation()
        {
            Rendario.Types.PointLength pl = this.TargetLocation;

            string tempImageFilepath = this.TargetImage.GetFullImagePath(this.ProjectFileSystemLocation);

            if (!Initialized)
            {
                this.InitialLocation = pl;

                string savedInitialFilepath = Path.Combine(this.ProjectFileSystemLocation, this.GetFiducialInitialFilename());
                File.Copy(tempImageFilepath, savedInitialFilepath, true);

                this.InitialImage = new ImageLayer(this.ProjectFileSystemLocation,this.GetFiducialInitialFilename())
                {
                    HorizontalFieldWidth = this.TargetImage.HorizontalFieldWidth, StagePosition = this.TargetImage.StagePosition, IsAligned = true
                };
                this.InitialLocationBase = this.TargetBaseLocation;
                this.InitialLocationAngle = this.TargetAngle;
                this.InitialLocationOffset = this.TargetOffset;
            }
            else
            {
                // On later saves the previous fiducial layer is unregistered, disposed and its
                // file deleted before the new copy is written to the same path. This branch
                // expects fiducialLayer to be non-null.
                string savedFilepath = this.fiducialLayer.GetFullImagePath(this.ProjectFileSystemLocation);
                
                this.Holder.RemoveFiducialLayer(this.fiducialLayer);
                this.fiducialLayer.Dispose();

                if (File.Exists(savedFilepath))
                {
                    File.Delete(savedFilepath);
                }
            }
            
            string newSavedFilepath = Path.Combine(this.ProjectFileSystemLocation, this.GetFiducialFilename());
            File.Copy(tempImageFilepath, newSavedFilepath, true);

            this.fiducialLayer = new ImageLayer(this.ProjectFileSystemLocation, this.GetFiducialFilename())
            {
                HorizontalFieldWidth = this.TargetImage.HorizontalFieldWidth, StagePosition = this.TargetImage.StagePosition, IsAligned = true
            };
            // The new layer's transform history starts with an identity entry.
            this.fiducialLayer.TransformHistory.Add(new Rendario.Applications.Perseus.Project.TransformData(System.Windows.Media.Matrix.Identity, "identity"));
            this.Holder.AddFiducilaLayer(this.fiducialLayer);

            // The target values are copied into the Last* values before they are cleared below.
            this.LastLocationBase = this.TargetBaseLocation;
            this.LastLocationOffset = this.TargetOffset;
            this.LastLocationAngle = this.TargetAngle;

            this.TargetLocation = null;
            this.TargetBaseLocation = null;
            this.TargetOffset = null;
            this.TargetAngle = null;
            // This deletes the temporary target image file, so it must come after the copies
            // above.
            this.SetTargetImage(null);

            // Set last, so if a copy throws, Initialized stays false and the next save runs the
            // first-save branch again.
            this.Initialized = true;
        }

        /// <summary>
        /// Discards the current target without saving it and deletes the temporary target image
        /// file. Unlike SaveLocation, it also clears UserLocation and leaves the Initial* and Last*
        /// values untouched.
        /// </summary>
        public void FinishLocation()
        {
            this.UserLocation = null;
            this.TargetLocation = null;
            this.TargetBaseLocation = null;
            this.TargetOffset = null;
            this.TargetAngle = null;
            this.SetTargetImage(null);
        }

        /// <summary>
        /// The previous target image file is deleted from disk. Setting TargetImage to null first
        /// means subscribers see two change events when the image is replaced.
        /// </summary>
        public void SetTargetImage(ImageLayer newTargetFiducialLayer)
        {
            if (TargetImage != null)
            {
                string tempImageFilepath = this.TargetImage.GetFullImagePath(this.ProjectFileSystemLocation);
                this.TargetImage = null; 
                if (File.Exists(tempImageFilepath))
                {
                    File.Delete(tempImageFilepath);
                }
            }

            this.TargetImage = newTargetFiducialLayer;
        }

        /// <summary>
        /// Unregisters the current layer and disposes it unless it is the same instance as the new
        /// one, so null clears the layer and the same instance is simply re-registered. Files on
        /// disk are not touched.
        /// </summary>
        public void SetFiducialImage(ImageLayer newFiducialLayer)
        {
            this.Holder.RemoveFiducialLayer(this.fiducialLayer);
            if (this.fiducialLayer != newFiducialLayer)
                this.fiducialLayer?.Dispose();

            if (newFiducialLayer != null)
            {
                this.Holder.AddFiducilaLayer(newFiducialLayer);
            }

            this.fiducialLayer = newFiducialLayer;
        }

        public ImageLayer FiducialImageLayer
        {
            get { return this.fiducialLayer; }
        }

        public IFiducialReferenceImage GetReferenceImage()
        {
            if(this.PluginDefinition != null)
            {
                return this.PluginDefinition.ReferenceImage;
            }
            return null;
        }

        /// <summary>
        /// Falls back to the origin when the plugin definition or its reference image is missing.
        /// </summary>
        public System.Windows.Point GetReferenceImageLocationOffset()
        {
            //CTD dll methods must return something in the case of null data. 
            return (this.PluginDefinition?.ReferenceImage?.LocationOffset != null) ? this.PluginDefinition.ReferenceImage.LocationOffset : new System.Windows.Point(0.0, 0.0);
        }

        /// <summary>
        /// Falls back to the reference image offset, which in turn falls back to the origin.
        /// </summary>
        public System.Windows.Point GetGuidanceImageLocationOffset()
        {
            //CTD dll methods must return something in the case of null data. 
            return (this.PluginDefinition?.GuidanceImage?.LocationOffset != null) ? this.PluginDefinition.GuidanceImage.LocationOffset : GetReferenceImageLocationOffset();
        }

        /// <summary>
        /// Prefers the guidance image file and otherwise uses the reference image. Once a plugin
        /// definition exists, at least one of the two images must be present.
        /// </summary>
        public string GetGuidanceImagePath()
        {
            if (this.PluginDefinition == null)
                return null;
            if (GetGuidanceImage() != null)
                return GetGuidanceImage().FilePath;
            else return this.GetReferenceImage().FilePath;
        }

        public IFiducialGuidanceImage GetGuidanceImage()
        {
            if (this.PluginDefinition != null)
            {
                return this.PluginDefinition.GuidanceImage;
            }
            return null;
        }

        public bool GetPromptForUser()
        {
            if (this.PluginDefinition != null)
            {
                return this.PluginDefinition.PromptForUser;
            }
            return false;
        }


        #region IDisposable Support
        private bool disposed = false;

        /// <summary>
        /// Repeated calls do nothing, and the finalizer is suppressed after the first.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);

                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Only the disposing path touches the holder and the layer, since other managed objects
        /// may already be finalized when the finalizer runs.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {


            if (disposing)
            {
                if(fiducialLayer != null && Holder != null)
                {
                    Holder.RemoveFiducialLayer(fiducialLayer);
                    fiducialLayer.Dispose();
                    fiducialLayer = null;
                }

            }
        }

        /// <summary>
        /// OnDispose(false) does no work here; subclasses can override OnDispose for unmanaged
        /// cleanup.
        /// </summary>
        ~FiducialInfo()
        {
            OnDispose(false);
        }
        #endregion
    }

    /// <summary>
    /// A value type with public fields holding a parameter key, its value and a Global flag, so
    /// each copy carries its own values.
    /// </summary>
    public struct ChangedParameterInfo
    {
        public ChangedParameterInfo(string key, object value, bool global)
        {
            this.Key = key;
            this.Value = value;
            this.Global = global;
        }
        public string Key;
        public object Value;
        public bool Global;
    }
}
