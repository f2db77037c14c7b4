using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project.VectorGraphics;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Common.Utils;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Vector graphics layer that has properties to display an area
	/// </summary>
	[DataContract(IsReference = true)]
	public class AnnotationLayer : VectorGraphicsLayer, IDragLayer, IVisibleLayer, ILayer, INotifyPropertyChanged, IPluginOwned, IRotatableLayer, ICloneableLayer, IFontFormatLayer
	{
		/// <summary>
		/// Fields marked DataMember are written by the data contract serializer. Unmarked fields
		/// are skipped, and on load they keep their CLR default, because field initializers and
		/// constructors do not run.
		/// </summary>
		[DataMember]
		private bool isArea;

		[DataMember]
		private bool showCenterCrosshairs;

		[DataMember]
		private string notes;

		/// <summary>
		/// This field has no DataMember, so it is not saved. After a load, or after Copy(), it
		/// reads as false.
		/// </summary>
		bool displayNotesInCenter;

		[DataMember]
		private ObservableDictionary<string, object> acquisitionParameters;

		/// <summary>
		/// Microscope data that can be used to recreate the position of this layer on the microscope.
		/// </summary>
		[DataMember(Order = 2)]
		private AnnotationLayerMicroscopeData microscopeData = null;

		/// <summary>
		/// Width and height of the rectangle
		/// </summary>
		[DataMember]
		private SizeLength size;

		/// <summary>
		/// Indifies whether this layer is an ellipse instead of a rectangle.
		/// </summary>
		[DataMember]
		private bool isEllipse = false;

		[DataMember]
		private FontFormat fontFormat;

		[DataMember]
		private System.Drawing.Color color = System.Drawing.Color.White;

		[DataMember]
		private double fillOpacity = 0.5;

		/// <summary>
		/// This field is not a DataMember, so a deserialized instance starts with null here instead
		/// of the empty list. The DragPoints getter makes up for that.
		/// </summary>
		private List<DragHandlerPoint> dragPoints = new List<DragHandlerPoint>();

		[DataMember]
		private Position stagePosition;

		public AnnotationLayer()
		{
			Initialize();
		}

		/// <summary>
		/// Runs from the constructor and again from OnDeserialized, because deserialization
		/// bypasses the constructor. Each call adds handlers again, so it must run only once per
		/// instance. The ?? keeps a dictionary that was loaded and creates one only for a new
		/// layer.
		/// </summary>
		private void Initialize()
		{
			acquisitionParameters = acquisitionParameters ?? new ObservableDictionary<string, object>();
			acquisitionParameters.CollectionChanged += acquisitionParameters_CollectionChanged;
			foreach (var kvp in acquisitionParameters)
			{
				var notifyPropertyChanged = kvp.Value as INotifyPropertyChanged;
				if (notifyPropertyChanged != null)
				{
					// The key is copied into a local so each handler reports the entry it was
					// attached to.
					var key = kvp.Key;
					notifyPropertyChanged.PropertyChanged += (o, e1) => AcquisitionParameterPropertyChanged(key, e1.PropertyName);
				}
			}

			if (fontFormat != null)
			{
				fontFormat.PropertyChanged += FontFormatPropertyChanged;
			}
			// CanRotate is derived from Permissions. Listening to this object's own
			// PropertyChanged keeps the two in step.
			PropertyChanged += this_PropertyChanged;

			UpdateCanRotate();
		}

		private void FontFormatPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A change to property P of the font format is raised on this layer as "FontFormat:P".
			OnPropertyChanged($"{nameof(FontFormat)}:{e.PropertyName}");
		}

		private void this_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Permissions))
			{
				UpdateCanRotate();
			}
		}

		/// <summary>
		/// Adds event handlers for the new items when the dictionary changes.
		/// </summary>
		private void acquisitionParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only added items are handled. Removals, replacements and resets raise no
			// notification from here.
			if (e.NewItems != null)
			{
				foreach (KeyValuePair<string, object> kvp in e.NewItems)
				{
					var notifyPropertyChanged = kvp.Value as INotifyPropertyChanged;
					if (notifyPropertyChanged != null)
					{
						var key = kvp.Key;
						notifyPropertyChanged.PropertyChanged += (o, e1) => AcquisitionParameterPropertyChanged(key, e1.PropertyName);
					}

					// Raised for every added key, even when the value does not notify on its own.
					OnPropertyChanged($"{nameof(AcquisitionParameters)}:{kvp.Key}");
				}
			}
		}

		/// <summary>
		/// Event listener for updating when AcquisitionParameters properties change.
		/// </summary>
		private void AcquisitionParameterPropertyChanged(string key, string propertyName)
		{
			// Example: key "k" whose value raises "P" produces "AcquisitionParameters:k:P".
			var eventName = $"{nameof(AcquisitionParameters)}:{key}:{propertyName}";
			OnPropertyChanged(eventName);
		}

		protected override void OnDeserialized(StreamingContext context)
		{
			base.OnDeserialized(context);
			Initialize();
		}

		/// <summary>
		/// Gets the path to the metadata location on disk
		/// </summary>
		public string GetMetaDataLocation(string projectLocation)
		{
			return Path.Combine(projectLocation, MetaDataLocation);
		}

		/// <summary>
		/// Indicates that the layer represents an area of interest instead of a single position of interest
		/// </summary>
		public bool IsArea
		{
			get
			{
				return isArea;
			}
			set
			{
				if (isArea != value)
				{
					isArea = value;
					OnPropertyChanged(nameof(IsArea));
				}
			}
		}

		/// <summary>
		/// Indicates whether to display crosshairs in the center of the layer.  This can only be true if IsArea is true.
		/// </summary>
		public bool ShowCenterCrosshairs
		{
			get
			{
				return showCenterCrosshairs;
			}
			set
			{
				if (showCenterCrosshairs != value)
				{
					showCenterCrosshairs = value;
					OnPropertyChanged(nameof(ShowCenterCrosshairs));
				}
			}
		}

		/// <summary>
		/// The notes on this area or position layer 
		/// </summary>
		public string Notes
		{
			get
			{
				return notes;
			}
			set
			{
				if (notes != value)
				{
					notes = value;
					OnPropertyChanged(nameof(Notes));
				}
			}
		}

		public bool DisplayNotesInCenter
		{
			get => displayNotesInCenter;

			set
			{
				if (displayNotesInCenter != value)
				{
					displayNotesInCenter = value;
					OnPropertyChanged(nameof(DisplayNotesInCenter));
				}
			}
		}

		/// <summary>
		/// Parameters used to generate this annotation.  It can contain parameters of various types.
		/// </summary>
		public IDictionary<string, object> AcquisitionParameters => acquisitionParameters;

		/// <summary>
		/// Microscope data that can be used to recreate the position of this layer on the microscope.
		/// </summary>
		public AnnotationLayerMicroscopeData MicroscopeData
		{
			get
			{
				return microscopeData;
			}
			set
			{
				if (microscopeData != value)
				{
					microscopeData = value;
					OnPropertyChanged(nameof(MicroscopeData));
				}
			}
		}

		/// <summary>
		/// Width and height of the rectangle
		/// </summary>
		public SizeLength Size
		{
			get
			{
				return size;
			}
			set
			{
				// There is no equality check, so every assignment notifies. TotalHfw and TotalVfw
				// are raised too because they read straight from Size.
				size = value;
				OnPropertyChanged(nameof(Size));
				OnPropertyChanged(nameof(TotalHfw));
				OnPropertyChanged(nameof(TotalVfw));
			}
		}

		/// <summary>
		/// Color of the area's background
		/// </summary>
		public System.Drawing.Color Color
		{
			get { return color; }
			set
			{
				color = value;
				OnPropertyChanged(nameof(Color));
			}
		}

		/// <summary>
		/// Opacity of the area's background [0-1]
		/// </summary>
		public double FillOpacity
		{
			get => fillOpacity;

			set
			{
				// A tolerance comparison keeps floating-point noise from raising change
				// notifications.
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, fillOpacity))
				{
					fillOpacity = value;
					OnPropertyChanged(nameof(FillOpacity));
				}
			}
		}

		/// <summary>
		/// Indifies whether this layer is an ellipse instead of a rectangle.
		/// </summary>
		public bool IsEllipse
		{
			get => isEllipse;

			set
			{
				if (isEllipse != value)
				{
					isEllipse = value;
					OnPropertyChanged(nameof(IsEllipse));
				}
			}
		}

		/// <summary>
		/// Text stylings to apply to the notes text.
		/// </summary>
		public FontFormat FontFormat
		{
			get => fontFormat;

			set
			{
				if (fontFormat != value)
				{
					// The old font format is detached first so it stops forwarding its changes to
					// this layer.
					if (fontFormat != null)
						fontFormat.PropertyChanged -= FontFormatPropertyChanged;
					fontFormat = value;
					if (fontFormat != null)
						fontFormat.PropertyChanged += FontFormatPropertyChanged;
					OnPropertyChanged(nameof(FontFormat));
				}
			}
		}

		/// <summary>
		/// Position on the stage where the center of this layer should be.
		/// </summary>
		public override Position StagePosition
		{
			get
			{
				return stagePosition;
			}
			set
			{
				if (stagePosition != value)
				{
					stagePosition = value;
					OnPropertyChanged(nameof(StagePosition));
				}
			}
		}

		public override FovRectangle GetVisibleBounds()
		{
			// With vector graphics present, the base bounds win. Otherwise the bounds are a
			// Size-sized rectangle centred on StagePosition, which must then be non-null.
			if (VectorGraphics.Count > 0)
			{
				return base.GetVisibleBounds();
			}

			// Return the rectangle about the center
			return new FovRectangle(
					   StagePosition.X.ToBaseType(),
					   StagePosition.Y.ToBaseType(),
					   size.Width.ToBaseType(),
					   size.Height.ToBaseType(),
					   StagePosition.GetRotation().ToBaseType(),
					   LayerRotation.ToBaseType()
				   );
		}


		//IDragLayer
		public bool CanResize
		{
			get
			{
				// Resizing needs an area layer, the DragResize permission and no vector graphics.
				// Only then does Size drive the bounds in GetVisibleBounds.
				return IsArea
					   &&
					   Permissions.HasFlag(LayerPermission.DragResize)
					   &&
					   VectorGraphics.Count == 0;
			}
		}
		public bool CanMove
		{
			get
			{
				return Permissions.HasFlag(LayerPermission.DragMove);
			}
		}

		public void Resize(IDragLayer template, bool left, bool up, bool simulated, PerseusProject perseusProject)
		{
			// The template must be an AnnotationLayer. Otherwise templateRect is null and the next
			// line throws. The other parameters are not used.
			AnnotationLayer templateRect = template as AnnotationLayer;

			// This assigns the template's SizeLength instance itself, so TotalHfw or TotalVfw
			// edits on either layer change both.
			Size = templateRect.Size;
			StagePosition = templateRect.StagePosition;
		}


		/// <summary>
		/// Event notification for the UI to initialize the drag operation.
		/// </summary>
		public EventHandler DragStarted { get; set; }

		/// <summary>
		/// Event notification for the UI to preview the movement of the mask.
		/// If HidePreviewDrag is false, The UI shows a preview of the layer as if it were being dragged
		/// </summary>
		public EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }

		/// <summary>
		/// Event that notifies the UI that the layer's is being dragged.
		/// </summary>
		public EventHandler<LayerDraggingEventArgs> Dragging { get; set; }

		/// <summary>
		/// Event that notifies the UI that the layer has stopped being dragged.
		/// </summary>
		public EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }

		/// <summary>
		/// Radius of the drag points in pixels.
		/// </summary>
		public int DragPointRadius { get; set; }

		public List<DragHandlerPoint> DragPoints
		{
			get
			{
				// Recreated lazily for instances that came from deserialization.
				if (dragPoints == null)
				{
					dragPoints = new List<DragHandlerPoint>();
				}

				return dragPoints;
			}
		}

		/// <summary>
		/// Synonym for Size.Width (MwPerseus calls it the total HFW)
		/// </summary>
		public Rendario.Types.Length TotalHfw
		{
			get
			{
				return Size.Width;
			}
			set
			{
				if (Size.Width != value)
				{
					// Width is changed on the existing SizeLength instance. Size must be non-null,
					// and every holder of that instance sees the new value.
					Size.Width = value;
					OnPropertyChanged(nameof(TotalHfw));
					OnPropertyChanged(nameof(Size));
				}
			}
		}

		/// <summary>
		/// Synonym for Size.Height (MwPerseus calls it the total VFW)
		/// </summary>
		public Rendario.Types.Length TotalVfw
		{
			get
			{
				return Size.Height;
			}
			set
			{
				if (Size.Height != value)
				{
					Size.Height = value;
					OnPropertyChanged(nameof(TotalVfw));
					OnPropertyChanged(nameof(Size));
				}
			}
		}

		/// <summary>
		/// Makes a deep copy by serializing and reading back. Import gives the copy a new Guid and
		/// metadata location, and its child layers are dropped.
		/// </summary>
		public IDragLayer Copy()
		{
			AnnotationLayer rl;
			using (var ms = new MemoryStream())
			{
				Export(ms);
				// Export leaves the stream at its end, so it is rewound before reading.
				ms.Seek(0, SeekOrigin.Begin);
				rl = Import(ms);
			}
			rl.Layers.Clear();
			return rl;
		}

		private static AnnotationLayer Import(Stream stream)
		{
			var layer = Import<AnnotationLayer>(stream);
			// A fresh Guid keeps the copy from colliding with its source. The metadata location is
			// computed afterwards, so it sees the copy's Guid.
			layer.Guid = Guid.NewGuid();
			layer.MetaDataLocation = PerseusProject.GetMetadataLocation(layer);
			return layer;
		}

		public static AnnotationLayer Import(string sourceFilename)
		{
			// Checked up front so the exception carries the missing file name.
			if (!File.Exists(sourceFilename))
			{
				throw new FileNotFoundException("File does not exist", sourceFilename);
			}
			using (var stream = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
			{
				var layer = Import(stream);
				// Only a file import replaces the loaded stage position with a copy. Copy() keeps
				// the deserialized one.
				layer.StagePosition = layer.StagePosition.Copy(true, true);
				return layer;
			}
		}

		public System.Windows.Point LollipopCenter { get; set; }

		/// <summary>
		/// Radius of the lollipops in pixels.
		/// </summary>
		public int LollipopRadius { get; set; }

		/// <summary>
		/// Indicates that we want to rotate it
		/// </summary>
		private bool canRotate;
		public bool CanRotate
		{
			get
			{
				return canRotate;
			}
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
			this.CanRotateChanged?.Invoke(this, EventArgs.Empty);
		}

		private void UpdateCanRotate()
		{
			// Rotation depends only on the Rotate permission flag. The setter is private, so this
			// is the single place it changes.
			CanRotate = Permissions.HasFlag(LayerPermission.Rotate);
		}

		public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken)
		{
			AnnotationLayer newLayer = Copy() as AnnotationLayer;
			if (newLayer != null)
			{
				var sourceFolder = GetMetaDataLocation(sourceProject.FileSystemLocation);
				if (!Directory.Exists(sourceFolder))
				{
					// If the source has no metadata folder, the copy is returned without copying
					// any files.
					return newLayer;
				}

				// The target folder is taken from the copy, so it uses the copy's new Guid under
				// the target project.
				var targetFolder = newLayer.GetMetaDataLocation(targetProject.FileSystemLocation);
				var copier = new DirectoryCopier(sourceFolder, targetFolder, cancellationToken);
				try
				{
					copier.ProgressChanged += directoryCopier_ProgressChanged;
					copier.Start();
				}
				finally
				{
					// The handler is detached in finally so a failed or cancelled copy does not
					// keep raising CloneProgressChanged.
					copier.ProgressChanged -= directoryCopier_ProgressChanged;
				}

			}

			return newLayer;
		}

		public event EventHandler<EventArgs<double>> CloneProgressChanged;

		private void directoryCopier_ProgressChanged(object sender, double progress)
		{
			CloneProgressChanged?.Invoke(this, new EventArgs<double>(progress));
		}
	}
}
