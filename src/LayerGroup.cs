/*
 * Holds a named group of child layers and keeps their visibility, identity and storage paths
 * consistent with the group. The group's own Visible flag and the visibility pushed down from its
 * parent are combined as Visible && ParentVisible and forwarded to every child through
 * UpdateVisibilityFromParent. Newly added children also receive the group's Guid as their
 * ParentGuid. Data-contract deserialization does not run the constructor, so both the constructor
 * and the deserialization hook subscribe to Layers changes and derive the metadata location. Copy
 * and Clone build a new group from the settings and metadata but not from the child layers, and
 * Clone also copies the metadata folder on disk.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common;
using Maps.Common.Types;
using Maps.Common.Utils;
using Maps.Plugins.DataTypes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Decimal = Maps.Common.Types.Decimal;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Represents a layer group.
    /// Note! This class should be created using the LayerGroupFactory.Create static method.
    /// </summary>
    [KnownType(typeof(TileLayer))]
    [KnownType(typeof(ImageLayer))]
    [KnownType(typeof(LargeImageLayer))]
    [KnownType(typeof(PreviewLayer))]
    [KnownType(typeof(ImagePyramidLayer))]
    [KnownType(typeof(AnnotationLayer))]
    [KnownType(typeof(MeasurementLayer))]
    [KnownType(typeof(GridSquaresLayer))]
    [KnownType(typeof(HolderLayer))]
    [KnownType(typeof(HolderOutlineLayer))]
    [KnownType(typeof(HolderFiducialLayer))]
    [KnownType(typeof(LayerGroup))]
    [DataContract(IsReference = true)]
    public class LayerGroup : ILayerGroup, ILayerPermissionUpgrade, ICloneableLayer
    {
        #region Data Members

        /// <summary>
        /// Serialized; the effective visibility passed to children is this flag combined with
        /// parentVisible.
        /// </summary>
        [DataMember]
        private bool visible;
        /// <summary>
        /// Not serialized: the parent pushes it down through UpdateVisibilityFromParent, and it is
        /// reset to true after deserialization because field initializers do not run then.
        /// </summary>
        private bool parentVisible = true;

        [DataMember]
        private double opacity = 1.0;

        /// <summary>
        /// Order places this member after the members that have no Order when serialized.
        /// </summary>
        [DataMember(Order = 2)]
        private bool hiddenInTreeview;

        [DataMember]
        private bool isSelected;

        [DataMember]
        private bool isExpanded;

        [DataMember]
        private string projectFileSystemPath = string.Empty;

        /// <summary>
        /// Order 3 places it after the others; if the serialized data lacks this member it
        /// deserializes as null, which OnDeserializedPrivate replaces with an empty dictionary.
        /// </summary>
        [DataMember(Order = 3)]
        private Dictionary<string, string> metadata = new Dictionary<string, string>();

        /// <summary>
        /// Defaults to All for new groups; for stored groups UpgradePermissions may overwrite it
        /// from the obsolete flags.
        /// </summary>
        [DataMember]
        private LayerPermission permissions = LayerPermission.All;
        /// <summary>
        /// Read only by UpgradePermissions, which maps it to FixedLayerPermission and clears it.
        /// </summary>
        [DataMember]
        [Obsolete("Use LayerPermisions for more clear and granular control.")]
        private bool isFixed;
        [DataMember]
        private string displayName;

        /// <summary>
        /// Derived by PerseusProject.GetMetadataLocation from the group and recomputed whenever the
        /// Guid is replaced or a copy is made.
        /// </summary>
        [DataMember]
        private string metaDataLocation;

        /// <summary>
        /// Nullable so an unset value can be told apart from Guid.Empty; PluginGuid reports
        /// Guid.Empty while it is null.
        /// </summary>
        [DataMember]
        private Guid? pluginGuid;
        /// <summary>
        /// Takes precedence over isFixed in UpgradePermissions and maps to LayerPermission.None.
        /// </summary>
        [DataMember]
        [Obsolete("Use LayerPermisions for more clear and granular control.")]
        private bool isLocked;

        #endregion // Data Members

        #region Construction

        public LayerGroup()
            : this(Guid.NewGuid())
        {

        }

        /// <summary>
        /// Layers must exist before Visible is set, because the Visible setter walks Layers; the
        /// default false changes to true here, so that walk runs over the empty collection.
        /// ProjectFileSystemPath is derived from the default name "Layer", and the collection
        /// handler is attached last, while no items exist yet.
        /// </summary>
        public LayerGroup(Guid guid)
        {
            Guid = guid;
            Layers = new ObservableCollection<ILayer>();
            Visible = true;
            DisplayName = "Layer";
            ProjectFileSystemPath = PerseusProject.GetProjectFileSystemPath(DisplayName);
            InitMetaDataLocation();
            Layers.CollectionChanged += Layers_CollectionChanged;
        }

        /// <summary>
        /// Only added items are handled: each is adopted by setting its ParentGuid to this group
        /// and is told the group's effective visibility. Removed items keep their ParentGuid and
        /// visibility.
        /// </summary>
        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                // Computed once per event; for example, a group with Visible true under a hidden
                // parent passes false to every new child.
                var parentReallyVisible = Visible && ParentVisible;
                foreach (var item in e.NewItems)
                {
                    var visibleLayer = (ILayer)item;
                    visibleLayer.ParentGuid = this.Guid;
                    visibleLayer.UpdateVisibilityFromParent(parentReallyVisible);
                }
            }
        }

        /// <summary>
        /// Data-contract deserialization runs neither constructors nor field initializers, so this
        /// hook restores what the constructor would otherwise have set up.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedPrivate(StreamingContext context)
        {
            // The private field is written directly, so re-deriving the path here raises no
            // property change.
            if (projectFileSystemPath == null || (!projectFileSystemPath.EndsWith(DisplayName)))
            {
                //There was a bug where we changed LayerGroups rename to not change filenames, so resync DisplayName with Filename for LayerGroups
                projectFileSystemPath = PerseusProject.GetProjectFileSystemPath(DisplayName);
            }

            if (metadata == null)
            {
                metadata = new Dictionary<string, string>();
            }

            // Resubscribes because the constructor's subscription never happened for a
            // deserialized instance.
            Layers.CollectionChanged += Layers_CollectionChanged;
            InitMetaDataLocation();

            // Visible until the parent pushes its state; because parentVisible is true at this
            // point, passing Visible equals the combined value used elsewhere.
            parentVisible = true;
            foreach (var layer in Layers)
            {
                layer.UpdateVisibilityFromParent(Visible);
            }
        }

        /// <summary>
        /// Assigns a new layer group guid. 
        /// This has not only an influence to the properties of the layer group itself
        /// but also need to be propagated to its inner layer items.
        /// </summary>
        public virtual void AssignNewGuid()
        {
            // The metadata location is recomputed after the new Guid is in place, and each child
            // gets its own AssignNewGuid call, so nested groups renew their whole subtree.
            Guid = Guid.NewGuid();
            InitMetaDataLocation();
            foreach (ILayer layer in Layers)
            {
                layer.AssignNewGuid();
            }
        }

        private void InitMetaDataLocation()
        {
            MetaDataLocation = PerseusProject.GetMetadataLocation(this);
        }

        /// <summary>
        /// Joins the project location with the relative MetaDataLocation; Clone uses it for both
        /// the source and the target group.
        /// </summary>
        public string GetTilesMetaDataLocation(string projectLocation)
        {
            return Path.Combine(projectLocation, MetaDataLocation);
        }

        /// <summary>
        /// Converts the obsolete isLocked and isFixed flags into Permissions. isLocked wins: locked
        /// gives None and clears both flags, otherwise fixed gives FixedLayerPermission, otherwise
        /// All, which replaces whatever Permissions held.
        /// </summary>
        void ILayerPermissionUpgrade.UpgradePermissions()
        {
            if (isLocked)
            {
                isLocked = false;
                isFixed = false;
                Permissions = LayerPermission.None;
            }
            else if (isFixed)
            {
                isFixed = false;
                Permissions = FixedLayerPermission;
            }
            else
            {
                Permissions = LayerPermission.All;
            }
        }

        /// <summary>
        /// The parameterless constructor gives the copy a fresh Guid and the name "Layer", and
        /// keepGuid and keepName can override these. Visible, Opacity, Permissions, IsExpanded and
        /// the metadata entries are carried over. Child layers, selection, tree visibility and
        /// plugin Guid are not, so the copy starts with an empty Layers collection.
        /// </summary>
        public LayerGroup Copy(bool keepGuid = false, bool keepName = false)
        {
            var layerGroup = new LayerGroup
            {
                Visible = this.Visible,
                Opacity = this.Opacity,
                Permissions = this.Permissions,
                IsExpanded = this.IsExpanded
            };

            if (keepGuid)
            {
                layerGroup.Guid = this.Guid;
            }

            if (keepName)
            {
                layerGroup.DisplayName = this.DisplayName;
            }

            // The constructor's paths were based on the default name and Guid, so they are
            // re-derived once both are final; the fields are written directly, so no change
            // notifications fire.
            layerGroup.projectFileSystemPath = PerseusProject.GetProjectFileSystemPath(layerGroup.DisplayName);
            layerGroup.metaDataLocation = PerseusProject.GetMetadataLocation(layerGroup);
              
            // Entries go into the copy's own dictionary, so later edits to either group's Metadata
            // do not affect the other.
            foreach (var entry in metadata)
            {
                layerGroup.metadata.Add(entry.Key, entry.Value);
            }

            return layerGroup;
        }

        #endregion // Construction

        #region ILayerGroup implementation

        /// <summary>
        /// Public and mutable static; UpgradePermissions reads its current value, Move by default,
        /// when converting a fixed group.
        /// </summary>
        public static LayerPermission FixedLayerPermission = LayerPermission.Move;

        /// <summary>
        /// The collection of layers contained in this group.
        /// </summary>
        [DataMember]
        public ObservableCollection<ILayer> Layers { get; private set; }

        /// <summary>
        /// ParentVisible's setter cascades to children only when the value actually changes.
        /// </summary>
        public void UpdateVisibilityFromParent(bool parentReallyVisible)
        {
            ParentVisible = parentReallyVisible;
        }

        [DataMember]
        public Guid ParentGuid { get; set; }

        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                // Only a real change notifies and pushes the combined value to every child; each
                // child then cascades further through its own UpdateVisibilityFromParent.
                if (visible != value)
                {
                    visible = value;
                    OnPropertyChanged("Visible");
                    var parentReallyVisible = Visible && ParentVisible;
                    foreach (var layer in Layers)
                    {
                        layer.UpdateVisibilityFromParent(parentReallyVisible);
                    }
                }
            }
        }

        public bool ParentVisible
        {
            get
            {
                return parentVisible;
            }
            private set
            {
                // The setter is private, so only UpdateVisibilityFromParent changes this through
                // the property.
                if (parentVisible != value)
                {
                    parentVisible = value;
                    OnPropertyChanged("ParentVisible");
                    var parentReallyVisible = Visible && ParentVisible;
                    foreach (var layer in Layers)
                    {
                        layer.UpdateVisibilityFromParent(parentReallyVisible);
                    }
                }
            }
        }

        public bool HiddenInTreeview
        {
            get
            {
                return hiddenInTreeview;
            }
            set
            {
                if (hiddenInTreeview != value)
                {
                    hiddenInTreeview = value;
                    OnPropertyChanged("HiddenInTreeview");
                }
            }
        }

        public double Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                // Values within 1e-14 of the current opacity count as equal and are ignored, so
                // rounding noise raises no Opacity notification.
                if (!Decimal.DoubleEqualsWithDelta(value, opacity, 1e-14))
                {
                    opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// The setter is protected; AssignNewGuid and Copy change the value, and deserialization
        /// restores it.
        /// </summary>
        [DataMember]
        public Guid Guid { get; protected set; }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public string MetaDataLocation
        {
            get
            {
                return metaDataLocation;
            }
            set
            {
                if (metaDataLocation != value)
                {
                    metaDataLocation = value;
                    OnPropertyChanged("MetaDataLocation");
                }
            }
        }

        public string ProjectFileSystemPath
        {
            get
            {
                return projectFileSystemPath;
            }

            set
            {
                // Compared case-insensitively, so a change of casing alone is ignored and the
                // stored casing stays. A real change raises detailed event args that carry both
                // the old and the new path.
                if (!string.Equals(projectFileSystemPath, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    var oldValue = projectFileSystemPath;
                    projectFileSystemPath = value;
                    OnPropertyChanged(new DetailedPropertyChangedEventArgs<string>("ProjectFileSystemPath", oldValue, projectFileSystemPath));
                }
            }
        }

        public Guid PluginGuid
        {
            get
            {
                return pluginGuid ?? Guid.Empty;
            }
            set
            {
                // The first assignment always stores and notifies, even with Guid.Empty; after
                // that, only a different value does.
                if (!pluginGuid.HasValue || (pluginGuid != value))
                {
                    pluginGuid = value;
                    OnPropertyChanged("PluginGuid");
                }
            }
        }

        /// <summary>
        /// Gets or sets the permissions for a layer.
        /// </summary>
        public LayerPermission Permissions
        {
            get
            {
                return permissions;
            }
            set
            {
                if (permissions != value)
                {
                    permissions = value;
                    OnPropertyChanged("Permissions");
                }
            }
        }

        /// <summary>
        /// Gets a editable collection of user defined tags/keys.
        /// </summary>
        public IDictionary<string, string> Metadata
        {
            // Returns the live dictionary, so callers' edits change the group directly and raise
            // no notification.
            get { return metadata; }
        }

        #endregion // ILayerGroup implementation

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// Raised when any property in this object changes value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Call this method when a property changes value.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Call this method when a property changes value.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        #endregion // INotifyPropertyChanged implementation

        #region ICloneableLayer Implementation

        /// <summary>
        /// Copies the group with a new Guid but the same name, and lets the target project make the
        /// name unique within targetGroup. It then copies the source group's metadata folder to the
        /// clone's location if that folder exists. Child layers are not cloned here, so the
        /// returned group is empty.
        /// </summary>
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken)
        {
            var clone = this.Copy(keepGuid:false, keepName:true);
            targetProject.AssignUniqueLayerName(targetGroup, clone, true);
            string sourceMetaDataLocation = this.GetTilesMetaDataLocation(sourceProject.FileSystemLocation);
            if (Directory.Exists(sourceMetaDataLocation))
            {
                // The target path comes from the MetaDataLocation that Copy derived for the clone.
                string targetMetaDataLocation = clone.GetTilesMetaDataLocation(targetProject.FileSystemLocation);
                var directoryCopier = new DirectoryCopier(sourceMetaDataLocation, targetMetaDataLocation, cancellationToken);

                // The finally block detaches the handler even when copying throws or is cancelled,
                // so the copier holds no reference to this group afterwards.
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
            return clone;
        }   

        private void directoryCopier_ProgressChanged(object sender, double progress)
        {
            // Forwards the copier's progress value unchanged, with the source group as sender.
            CloneProgressChanged?.Invoke(this, new EventArgs<double>(progress));
        }

        public event EventHandler<EventArgs<double>> CloneProgressChanged;
        #endregion // ICloneableLayer Implementation
    }
}
