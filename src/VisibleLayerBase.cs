/*
 * Base class for project layers. It holds identifiers, display state, permissions, metadata,
 * legend, child layers and the alignment transform history, and saves them with DataContract
 * serialization. Setters raise PropertyChanged only when a value changes. Visibility flows down
 * the tree: each child is told whether its parent is really shown, meaning both Visible and
 * ParentVisible are true. Deserialization skips constructors, so Initialize runs from both the
 * constructor and OnDeserialized to fill defaults and to attach collection and TransformChanged
 * handlers. ExtensionData keeps unknown members so older data can be read back on import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Types;
using JetBrains.Annotations;
using Maps.Plugins.DataTypes;
using System.Windows.Media;
using Maps.UsageTracking;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using DataContractSerializer = Maps.Common.Utils.DataContractSerializer;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;

using Rendario.Applications.Perseus.Project.Properties;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Common.Utils;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project {
	[DataContract(IsReference = true), DebuggerDisplay("{DisplayName}")]
	public abstract class VisibleLayerBase :
		IVisibleLayer,
		INotifyPropertyChanged,
		IPluginOwned,
		ILayerGroup,
		ILayerPermissionUpgrade,
#pragma warning disable CS0618  // Disable the obsolete warning
		IExtensibleDataObject	// Needed for backwards compatability 
#pragma warning restore CS0618 
	{

		/// <summary>
		/// Not a data member, so it always loads as false.
		/// </summary>
		private bool isDotDrawn;

		/// <summary>
		/// Only read by UpgradePermissions, which turns it into a Permissions value.
		/// </summary>
		[Obsolete("Use LayerPermisions for more clear and granular control.")]
		[DataMember]
		private bool isLocked;
		
		[DataMember(Order = 2)] private Angle rotation;

		[DataMember(Order = 4)] private Guid? pluginGuid;

		[DataMember(Order = 5)]
		private bool hiddenInTreeview;

		[DataMember] private bool isSelected;
		[DataMember] private bool isExpanded;
		[DataMember(Order = 6)] private bool paintOverChildren;

		/// <summary>
		/// A rotation stored under the member name "Angle"; Initialize moves it into
		/// StagePosition's rotation and then clears it.
		/// </summary>
		[DataMember(Name = "Angle", IsRequired = false)]
		private Angle old_angle;

		/// <summary>
		/// Names in the data differ from field names: displayName is stored as "RealDisplayName",
		/// and the path below is stored as "displayName". Renaming either would stop existing files
		/// from loading.
		/// </summary>
		[DataMember(Order = 3, Name = "RealDisplayName")]
		private string displayName;
		[DataMember(Name = "AdditiveOpacity")]
		private double? additiveOpacity;

		[DataMember(Name = "displayName")]
		private string projectFileSystemPath;

		[DataMember(Order = 4)] 
		private string metaDataLocation;

		/// <summary>
		/// The initializer only runs on construction; OnDeserialized recreates the collection when
		/// the data has none.
		/// </summary>
		[DataMember] private ObservableCollection<TransformData> transformHistory = new ObservableCollection<TransformData>();

		[DataMember] 
		private bool visible = true;

		/// <summary>
		/// Not serialized, and an uninitialized object holds false, so OnDeserialized resets it to
		/// true.
		/// </summary>
		private bool parentVisible = true;

		[DataMember]
		private double opacity = 1;

		[DataMember(Name = "channelDefinitions")] protected ObservableCollection<ChannelDefinition> deprecated_ChannelDefinitions;

		[DataMember] private LayerPermission permissions = LayerPermission.All;

		[DataMember(Order = 8)] private Dictionary<string, string> metadata = new Dictionary<string, string>();

		[DataMember(Name = "channelGroups", Order = 7)] protected ObservableCollection<ChannelGroup> deprecated_ChannelGroups;

		[DataMember(Order = 1)] private List<Tuple<string, Color>> legend = new List<Tuple<string, Color>>();

		protected VisibleLayerBase() : this(Guid.NewGuid()) { }

		/// <summary>
		/// Opacity and Visible already hold 1 and true from the field initializers, so these
		/// setters raise nothing and the Visible setter never walks Layers before Initialize
		/// creates it.
		/// </summary>
		protected VisibleLayerBase(Guid guid) {
			this.Guid = guid;
			Opacity = 1.0;
			Visible = true;
			Initialize();
		}

		/// <summary>
		/// On a fresh layer projectFileSystemPath is null, so Path.GetFileName returns null and
		/// displayName stays null.
		/// </summary>
		private void Initialize() {
			if (displayName == null)
				displayName = System.IO.Path.GetFileName(projectFileSystemPath);
			if (rotation == null)
				rotation = UnitBase<AngleUnit, Angle>.Empty;
			if (MetaDataLocation == null) {
				InitMetaDataLocation();
			}
			if (Layers == null) {
				Layers = new ObservableCollection<ILayer>();
			}

			// The loaded angle becomes the rotation of a new Position that keeps X, Y, Z and AT;
			// clearing it stops the move from repeating.
			if (old_angle != null) {
				StagePosition = new Position(StagePosition.X, StagePosition.Y, StagePosition.Z, old_angle.ToQuantity(), StagePosition.AT);
				old_angle = null;
			}
			// Handlers are attached on every run, which happens once per object: from the
			// constructor, or from OnDeserialized after loading.
			Layers.CollectionChanged += Layers_CollectionChanged;
			transformHistory.CollectionChanged += transformHistory_CollectionChanged;
			foreach (var tform in TransformHistory) {
				tform.TransformChanged += transformHistory_Changed;
			}
		}

		/// <summary>
		/// Added children take this layer as parent and receive its effective visibility; removed
		/// children are left as they are.
		/// </summary>
		private void Layers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
			if (e.NewItems != null) {
				var parentReallyVisible = Visible && ParentVisible;
				foreach (ILayer li in e.NewItems) {
					li.ParentGuid = Guid;
					li.UpdateVisibilityFromParent(parentReallyVisible);
				}
			}
		}


		public void InitMetaDataLocation() {
			MetaDataLocation = PerseusProject.GetMetadataLocation(this);
		}

		/// <summary>
		/// Handlers are moved with the entries so that removed transforms no longer notify this
		/// layer.
		/// </summary>
		private void transformHistory_CollectionChanged(Object sender,
			System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
			if (e.NewItems != null) {
				foreach (TransformData td in e.NewItems) {
					td.TransformChanged += transformHistory_Changed;
				}
			}
			if (e.OldItems != null) {
				foreach (TransformData td in e.OldItems) {
					td.TransformChanged -= transformHistory_Changed;
				}
			}
			OnTransformHistoryChanged();
			OnPropertyChanged("TransformHistory");
		}

		/// <summary>
		/// These private callbacks forward to virtual methods, so subclasses can hook serialization
		/// by overriding them without their own attributes.
		/// </summary>
		[OnSerializing]
		internal void OnSerializingPrivate(StreamingContext context) {
			OnSerializing(context);
		}

		[OnDeserialized]
		internal void OnDeserializedPrivate(StreamingContext context) {
			OnDeserialized(context);
		}

#pragma warning disable CS0618 // Disable the warning about using obsolete members
		/// <summary>
		/// A locked legacy layer loses every permission and has its flag cleared; otherwise
		/// Permissions is set to All, replacing any loaded value.
		/// </summary>
		void ILayerPermissionUpgrade.UpgradePermissions()
		{
			if (isLocked)
			{
				isLocked = false;
				// Locked was true so remove all permissions.
				Permissions = LayerPermission.None;
			}
			else
			{
				// Locked was false so set the all permissions to true.
				Permissions = LayerPermission.All;
			}
		}
#pragma warning restore CS0618

		/// <summary>
		/// Assigns a new guid to this layer and recursively to all its children.
		/// </summary>
		public virtual void AssignNewGuid() {
			// The metadata location is recomputed after the Guid changes, then each child is given
			// a new Guid recursively.
			Guid = Guid.NewGuid();
			InitMetaDataLocation();
			foreach (var lyr in Layers) {
				lyr.AssignNewGuid();
			}
		}

		protected virtual void OnSerializing(StreamingContext context) { }

		/// <summary>
		/// May overridden to create graceful backwards compatibility.
		/// </summary>
		/// <param name="context"></param>
		protected virtual void OnDeserialized(StreamingContext context) {

			//Workaround to import data stored by older versions
			if (metaDataLocation == null || pluginGuid == null) {
                // Older data may hold these members where the current contract does not read them,
                // so they are looked up by name in ExtensionData. A pluginGuid that does not parse
                // stays null. Clearing ExtensionData keeps those leftovers from being written
                // again on the next save.
                if (ExtensionData != null) {
                    if (metaDataLocation == null) {
                        var memberValue = ExtensionData.GetMemberValue("metaDataLocation") as string;
                        if (memberValue != null) {
                            this.metaDataLocation = memberValue;
                        }
                    }
                    if (pluginGuid == null) {
                        var mVal = ExtensionData.GetMemberValue("pluginGuid") as string;
                        Guid g;
                        if (mVal != null && Guid.TryParse(mVal, out g)) {
                            pluginGuid = g;
                        }
                    }
                    this.ExtensionData = null;
                }
            }
			//End data workaround

			if (transformHistory == null)
				transformHistory = new ObservableCollection<TransformData>();
			// These defaults must exist before Initialize, which subscribes to transformHistory.
			if (metadata == null)
				metadata = new Dictionary<string, string>();

			Initialize();

			// Children get only this layer's own Visible here; the full chain is applied when this
			// layer is added to a parent's Layers.
			parentVisible = true;
			foreach (var childLayer in Layers) {
				childLayer.UpdateVisibilityFromParent(Visible);
			}
		}

		protected virtual void Export(Stream stream) {
			DataContractSerializer.Serialize(stream, this);
		}

		protected static T Import<T>(Stream stream) {
			return DataContractSerializer.Deserialize<T>(stream);
		}

		public bool IsDotDrawn {
			get { return isDotDrawn; }
			set {
				if (isDotDrawn != value) {
					isDotDrawn = value;
					OnPropertyChanged("IsDotDrawn");
				}
			}
		}

		/// <summary>
		/// Returns the live ObservableCollection, so adding or removing through this IList still
		/// raises CollectionChanged and updates the handlers.
		/// </summary>
		public IList<TransformData> TransformHistory {
			get { return transformHistory; }
		}

		private void transformHistory_Changed(Object sender, EventArgs e) {
			OnTransformHistoryChanged();
		}


		protected virtual void OnTransformHistoryChanged() {
			OnPropertyChanged("TransformHistory");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			var args = new PropertyChangedEventArgs(propertyName);
			OnPropertyChanged(args);
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e) {
			PropertyChanged?.Invoke(this, e);
		}

		[DataMember] public Guid ParentGuid {
			get; set;
		}

		/// If True, the layer is visible in the GUI and displayed on the screen
		public bool Visible {
			get {
				return visible;
			}
			// Children receive Visible && ParentVisible and pass it on through their ParentVisible
			// setters, stopping where nothing changes. If a parent is hidden, a grandchild also
			// gets false even when the child itself is visible.
			set {
				if (visible != value) {
					visible = value;
					OnPropertyChanged("Visible");
					var parentReallyVisible = Visible && ParentVisible;
					foreach (var childLayer in Layers) {
						childLayer.UpdateVisibilityFromParent(parentReallyVisible);
					}
				}
			}
		}

		public void UpdateVisibilityFromParent(bool parentReallyVisible) {
			this.ParentVisible = parentReallyVisible;
		}

		/// Whether the parent of this layer is drawn. If parent visible is false, then this layer really should not be drawn.
		public bool ParentVisible {
			get { return parentVisible; }
			private set {
				if (parentVisible != value) {
					parentVisible = value;
					OnPropertyChanged("ParentVisible");
					var parentReallyVisible = Visible && ParentVisible;
					foreach (var childLayer in Layers) {
						childLayer.UpdateVisibilityFromParent(parentReallyVisible);
					}
				}
			}
		}

		/// <summary>
		/// If True, the layer will not display in the tree view. The layer might still be drawn. It is purely for the purposes of display in the tree view.
		/// </summary>
		/// Note that HiddenInTree view takes priority over Visible.
		public bool HiddenInTreeview {
			get { return hiddenInTreeview; }
			set {
				if (hiddenInTreeview != value) {
					hiddenInTreeview = value;
					OnPropertyChanged("HiddenInTreeview");
				}
			}
		}

		public double Opacity {
			get {
				return opacity;
			}
			set {
				// Changes smaller than 1e-14 are ignored; the value is not clamped to any range.
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, opacity, 1e-14)) {
					opacity = value;
					OnPropertyChanged("Opacity");
				}
			}
		}

		public bool IsSelected {
			get {
				return isSelected;
			}
			set {
				if (isSelected != value) {
					isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		public bool IsExpanded {
			get {
				return isExpanded;
			}
			set {
				if (isExpanded != value) {
					isExpanded = value;
					OnPropertyChanged("IsExpanded");
				}
			}
		}

		public bool PaintOverChildren {
			get { return paintOverChildren; }
			set {
				if (paintOverChildren != value) {
					paintOverChildren = value;
					OnPropertyChanged("PaintOverChildren");
				}
			}
		}

		/// <summary>
		/// The unique ID for this layer
		/// </summary>
		/// DataMember is required for private setters.
		[DataMember]
		public Guid Guid { get; protected set; }

		public string DisplayName {
			get { return displayName; }
			set {
				// Old and new names travel in the event args; the first name also seeds
				// ProjectFileSystemPath while it is null.
				var displayNameChanged = displayName != value;
				if (displayNameChanged) {
					var old = displayName;
					displayName = value;
					OnPropertyChanged(new DetailedPropertyChangedEventArgs<String>("DisplayName", old, displayName));
					if (ProjectFileSystemPath == null) {
						ProjectFileSystemPath = value;
					}
				}
			}
		}

		public virtual string ProjectFileSystemPath {
			get {
				return projectFileSystemPath;
			}
			set {
				// The comparison ignores case, so a change of letter case alone is neither stored
				// nor reported.
				if (!string.Equals(projectFileSystemPath, value, StringComparison.InvariantCultureIgnoreCase)) {
					var old = projectFileSystemPath;
					projectFileSystemPath = value;
					OnPropertyChanged(new DetailedPropertyChangedEventArgs<String>("ProjectFileSystemPath", old, projectFileSystemPath));
				}
			}
		}

		public LayerPermission Permissions {
			get {
				return permissions;
			}
			set {
				if (permissions != value) {
					permissions = value;
					OnPropertyChanged("Permissions");
				}
			}
		}

		public IDictionary<String, String> Metadata {
			get { return metadata; }
		}

		/// <summary>
		/// With an empty history StagePosition is returned unchanged. Otherwise only X and Y pass
		/// through the composed history matrix; Z and rotation stay as they are.
		/// </summary>
		public Position GetTransformedOrigin() {
			var tempPos = StagePosition;
			if (TransformHistory.Count > 0) {
				var pts = new[] { new System.Windows.Point((double)StagePosition.X, (double)StagePosition.Y) };
				var historyTransform = TransformHistory.Aggregate();
				historyTransform.Transform(pts);
				tempPos.X = new Rendario.Common.Quantities.Length(pts[0].X);
				tempPos.Y = new Rendario.Common.Quantities.Length(pts[0].Y);
			}
			return tempPos;
		}

		/// <summary>
		/// Used to control stage angle, could be save and load of angle to physical stage in a stage calibration scenario.
		/// Rotation stored with layer settings
		/// </summary>
		public Angle LayerRotation {
			get { return rotation; }
			set {
				// The change check compares the raw value, and what is stored is the value after
				// Unwind180ToNeg180.
				if (value == null)
					throw new ArgumentException("Rotation angle cannot be null.");
				if (rotation != value) {
					rotation = value.Unwind180ToNeg180();
					OnPropertyChanged("LayerRotation");
				}
			}
		}

		/// <summary>
		/// Legend entries are a list of name value pairs. In order to avoid name collisions override the names
		/// with class name qualification.
		/// </summary>
		public List<Tuple<string, Color>> Legend {
			get { return legend; }
		}

		public Guid PluginGuid {
			// Unset reads as Guid.Empty, while the first assignment is always stored and reported,
			// even Guid.Empty.
			get { return pluginGuid ?? Guid.Empty; }
			set {
				if (!pluginGuid.HasValue || pluginGuid.Value != value) {
					pluginGuid = value;
					OnPropertyChanged("PluginGuid");
				}
			}
		}

		public string MetaDataLocation {
			get { return metaDataLocation; }
			// Raises no PropertyChanged.
			set {
				metaDataLocation = value;
			}
		}

		[DataMember(Order = 4)]
		public ObservableCollection<ILayer> Layers { get; private set; }


		[DataMember]
		public abstract Position StagePosition { get; set; }

		public abstract FovRectangle GetVisibleBounds();

		#region Inheritance
		/// <summary>
		/// Holds members the current contract does not know; OnDeserialized reads from it and then
		/// clears it.
		/// </summary>
		public ExtensionDataObject ExtensionData { get; set; }


		/// <summary>
		/// Used to control opacity of individual layers. Add to opacity instead of overwriting opacity
		/// </summary>
		public double? AdditiveOpacity {
			get {
				return additiveOpacity;
			}
			set {
				// Nullable Equals treats two nulls as equal, so only a real change is stored and
				// reported.
				if (!additiveOpacity.Equals(value)) {
					additiveOpacity = value;
					OnPropertyChanged("AdditiveOpacity");
				}
			}
		}
		#endregion Inheritance

	}
}
