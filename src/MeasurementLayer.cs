/*
 * Keeps a measurement drawn over an image as a list of points in meters, along with notes, color,
 * font format and a stage position, and persists it by data contract serialization. Two point
 * lists are kept in step: originalPoints holds the untransformed coordinates, and
 * measurementPoints holds those points passed through the aggregate of TransformHistory. Setting
 * MeasurementPoints backs the transforms out to refresh originalPoints, while a change to the
 * transform history pushes originalPoints forward into measurementPoints. Initialize runs after
 * both construction and deserialization to fill in missing state and hook change handlers. Copies
 * and clones round-trip the layer through Export and Import, and each receives a new Guid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project.Properties;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Maps.Common.Types;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Common.Quantities.Length;
using Rendario.Types;
using Point = System.Windows.Point;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Holds a list of measurement (x,y) points representing an measurement on an external image
	/// </summary>
	[DataContract (IsReference = true)]
	public class MeasurementLayer : VisibleLayerBase, IDragLayer, ICloneableLayer, IFontFormatLayer,
									IRotatableLayer
	{
		#region Fields

		[DataMember] private string notes;

		[DataMember] private Position stagePosition;

		// The original coordinates of the point
		[DataMember (Order = 1)] private IList<Point> originalPoints;

		/// <summary>
		/// This field is not a data member, and field initializers do not run on deserialization,
		/// so it is null afterwards; the DragPoints getter recreates it on demand.
		/// </summary>
		private List<DragHandlerPoint> dragPoints = new List<DragHandlerPoint> ();

		/// <summary>
		/// Holds the current, transformed points in meters. Entry i corresponds to
		/// originalPoints[i], so both lists must keep the same order and length.
		/// </summary>
		[DataMember] private IList<PointLength> measurementPoints;

		#endregion

		public MeasurementLayer (MeasurementType measurementType, IList<PointLength> points)
		{
			Initialize (measurementType,points);
		}

		/// <summary>
		/// The constructor and OnDeserialized both call this, so it runs once per instance. On the
		/// deserialization path the serializer has already filled stagePosition, originalPoints and
		/// fontFormat, and the checks below keep those values. A null points argument becomes an
		/// empty list.
		/// </summary>
		private void Initialize (MeasurementType measurementType, IList<PointLength> points)
		{
			this.measurementType = measurementType;
			this.measurementPoints = points ?? (new List<PointLength> ());

			// Only a stage position equal to Position.Empty is replaced, by one with zero X, Y and
			// rotation.
			if (stagePosition == Position.Empty)
				StagePosition = new Position
									{
										X = new Length (0.0),
										Y = new Length (0.0),
										R = new Angle(0.0)
									};
			// The original points are copied straight from measurementPoints in meters, without
			// applying the inverse of TransformHistory as SetOriginalPoints does.
			if (this.originalPoints == null)
			{
				this.originalPoints = new List<Point> ();
				foreach (PointLength point in measurementPoints)
				{
					this.originalPoints.Add (new Point
					 (point.X.GetValue (LinearUnit.Meters),
					  point.Y.GetValue (LinearUnit.Meters)));
				}
			}

			// On construction fontFormat is still null. After deserialization a stored font format
			// gets its change handler here, because the FontFormat setter was not used to set it.
			if (fontFormat != null)
			{
				this.fontFormat.PropertyChanged += FontFormatPropertyChanged;
			}

			// The layer listens to its own PropertyChanged so that a change to Permissions
			// re-evaluates CanRotate.
			this.PropertyChanged += this_PropertyChanged;

			UpdateCanRotate ();
		}

		private void FontFormatPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Forwards a nested change with a prefix, so a change to a FontFormat property named X
			// is raised as FontFormat:X.
			OnPropertyChanged ("FontFormat:" + e.PropertyName);
		}

		private void this_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Permissions")
			{
				UpdateCanRotate ();
			}
		}

		protected override void OnDeserialized (StreamingContext context)
		{
			base.OnDeserialized (context);
			// Passes the deserialized type and points back through Initialize, which leaves them
			// as they are, except that a null point list becomes empty.
			Initialize (MeasurementType, measurementPoints);
		}

		#region Layer properties

		public string Notes
		{
			get { return notes; }
			set
			{
				if (notes != value)
				{
					notes = value;
					OnPropertyChanged ("Notes");
				}
			}
		}

		public override Position StagePosition
		{
			get { return stagePosition; }
			set
			{
				if (stagePosition != value)
				{
					stagePosition = value;
					OnPropertyChanged ("StagePosition");
				}
			}
		}

		public bool CanResize
		{
			get { return false; }
		}

		public bool CanMove
		{
			get { return true; }
		}

		public Rendario.Types.Length TotalHfw { get; }
		public Rendario.Types.Length TotalVfw { get; }

		/// <summary>
		/// Makes a deep copy by serializing the whole layer into memory with Export, rewinding the
		/// stream and deserializing it. The private Import gives the result a new Guid, so the copy
		/// never shares an identity with its source.
		/// </summary>
		public IDragLayer Copy ()
		{
			using (var ms = new MemoryStream ())
			{
				// Serialize this layer
				Export (ms);
				ms.Seek (0, SeekOrigin.Begin);
				return Import (ms);
			}
		}

		public void Resize(IDragLayer template, bool left, bool up, bool simulated, PerseusProject perseusProject) {}

		#endregion

		#region Implement IDragLayer interface

		public int DragPointRadius { get; set; }

		public List<DragHandlerPoint> DragPoints
		{
			get
			{
				if (dragPoints == null)
				{
					dragPoints = new List<DragHandlerPoint> ();
				}

				return dragPoints;
			}
		}

		public EventHandler DragStarted { get; set; }
		public EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging { get; set; }
		public EventHandler<LayerDraggingEventArgs> Dragging { get; set; }
		public EventHandler<LayerDraggedEventArgs> DragFinished { get; set; }

		#endregion

		#region IVisibleLayer Implementation: importing, bounds

		private static MeasurementLayer Import (Stream stream)
		{
			// Deserialize and composite this layer onto the FOV
			var layer = Import<MeasurementLayer> (stream);
			layer.Guid = Guid.NewGuid ();
			return layer;
		}

		/// <summary>
		/// Throws FileNotFoundException before opening anything when the file is missing. The
		/// imported layer gets a fresh Guid, and its stage position is replaced by Copy (true,
		/// true) of itself.
		/// </summary>
		public static MeasurementLayer Import (string sourceFilename)
		{
			if (!File.Exists (sourceFilename))
			{
				throw new FileNotFoundException ("File does not exist", sourceFilename);
			}

			using (Stream fileStream = File.Open (sourceFilename, FileMode.Open, FileAccess.Read))
			{
				var layer = Import (fileStream);

				// Copy the layer's original stage position
				layer.StagePosition = layer.StagePosition.Copy (true, true);

				return layer;
			}
		}

		/// <summary>
		/// The bounds come from originalPoints rather than measurementPoints, so TransformHistory
		/// is not applied to them. The method returns null when measurementPoints is null.
		/// </summary>
		public override FovRectangle GetVisibleBounds()
		{
			if (measurementPoints != null)
			{
				// The following code makes a copy of originalPoints and casts it to an array in one go
				Point[] points = new Point[originalPoints.Count];
				for (int i = 0; i < originalPoints.Count; ++i)
				{
					points[i] = new Point
								{
									X = originalPoints[i].X,
									Y = originalPoints[i].Y
								};
				}

				return FovRectangle.FromPointMeters(points);
			}

			return null;
		}

		#endregion
		#region Point calculation

		/// <summary>
		/// Recomputes each measurement point by applying the aggregate transform to the matching
		/// original point, writing into the existing list by index. measurementPoints must
		/// therefore be writable and hold at least originalPoints.Count entries. Example: with a
		/// translation of one meter in X, original point (2, 2) becomes measurement point (3, 2).
		/// </summary>
		protected override void OnTransformHistoryChanged ()
		{
			// Aggregate the transforms and apply them to the original points to make measurement points
			var aggregateMatrix = TransformHistory.Aggregate ();
			for (int i = 0; i < originalPoints.Count; i++)
			{
				Point transformedPoint = aggregateMatrix.Transform (originalPoints[i]);
				measurementPoints[i] = new PointLength (transformedPoint.X, transformedPoint.Y, LinearUnit.Meters);
			}
			OnPropertyChanged ("MeasurementPoints");

			base.OnTransformHistoryChanged ();
		}

		/// <summary>
		/// Does the inverse of OnTransformHistoryChanged: it inverts the aggregate transform and
		/// applies it to each measurement point. Example: with the same one-meter X translation,
		/// measurement point (3, 2) gives original point (2, 2), and a later history change maps it
		/// back to (3, 2).
		/// </summary>
		private void SetOriginalPoints ()
		{
			// Back out transforms to set original points
			var inverseMatrix = TransformHistory.Aggregate ();
			inverseMatrix.Invert ();
			originalPoints = new List<Point> ();
			for (int i = 0; i < measurementPoints.Count; i++)
			{
				var point = new Point (
				 measurementPoints[i].X.GetValue (LinearUnit.Meters),
				 measurementPoints[i].Y.GetValue (LinearUnit.Meters));
				originalPoints.Add (inverseMatrix.Transform (point));
			}
		}

		#endregion

		#region Measurement points

		public IList<PointLength> MeasurementPoints
		{
			get { return measurementPoints; }
			set
			{
				// Only list references are compared, so editing items inside the current list
				// neither recomputes originalPoints nor raises PropertyChanged. Assigning a new
				// list does both.
				if (measurementPoints != value)
				{
					measurementPoints = value;
					SetOriginalPoints ();
					OnPropertyChanged ("MeasurementPoints");
				}
			}
		}

		#endregion

		[DataMember] private MeasurementType measurementType;

		public MeasurementType MeasurementType
		{
			get { return measurementType; }
			set
			{
				if (measurementType != value)
				{
					measurementType = value;
					OnPropertyChanged ("MeasurementType");
				}
			}
		}

		/// <summary>
		/// The setter raises PropertyChanged on every assignment, even when the color is unchanged.
		/// </summary>
		[DataMember] private System.Drawing.Color color = System.Drawing.Color.Lime;

		public System.Drawing.Color Color
		{
			get { return color; }
			set
			{
				color = value;
				OnPropertyChanged ("Color");
			}
		}

		/// <summary>
		/// Each call returns a fresh read-only wrapper over the live list, so later point changes
		/// show through an existing Measurement.
		/// </summary>
		public Measurement Measurement => new Measurement (measurementPoints);

        [DataMember] private FontFormat fontFormat;

		public FontFormat FontFormat
		{
			get { return fontFormat; }
			set
			{
				if (fontFormat != value)
				{
					// Moves the change handler from the old font format to the new one, so only
					// the current font format forwards its changes. Null is allowed for either the
					// old or the new value.
					if (fontFormat != null)
						fontFormat.PropertyChanged -= FontFormatPropertyChanged;
					fontFormat = value;
					if (fontFormat != null)
						fontFormat.PropertyChanged += FontFormatPropertyChanged;
					OnPropertyChanged ("FontFormat");
				}
			}
		}

		public Point LollipopCenter { get; set; }

		public int LollipopRadius { get; set; }

		private bool canRotate;
		public bool CanRotate
		{
			get
			{
				return canRotate;
			}
			private set
			{
				if(canRotate != value)
				{
					canRotate = value;
					CanRotateChanged?.Invoke (this, EventArgs.Empty);
					OnPropertyChanged ("CanRotate");
				}
			}
		}

		public event EventHandler CanRotateChanged;

		/// <summary>
		/// CanRotate follows the Rotate flag of Permissions. Its setter raises CanRotateChanged and
		/// PropertyChanged only when the value flips.
		/// </summary>
		private void UpdateCanRotate()
		{
			CanRotate = Permissions.HasFlag (LayerPermission.Rotate);
		}

		/// <summary>
		/// Edits each PointLength object in place, from its raw X and Y values; points the
		/// transform cannot map are left as they are. originalPoints is not updated and no
		/// PropertyChanged is raised, so the next transform history change recomputes the
		/// measurement points from originalPoints. Any exception is logged and swallowed, and
		/// points already processed stay changed.
		/// </summary>
		public void TransformMeasurementPoints (Transform transform)
		{
			try
			{
				foreach (PointLength pointLength in MeasurementPoints)
				{
					Point point;
					if (transform.TryTransform (new Point (pointLength.X.RawValue, pointLength.Y.RawValue), out point))
					{
						pointLength.X = (Rendario.Types.Length) new Length (point.X);
						pointLength.Y = (Rendario.Types.Length) new Length (point.Y);
					}
				}
			}
			catch (Exception e)
			{
				Log.Error ("Couldn`t transform measurement points", e);
			}
		}

		#region Implementation of ICloneableLayer

		public ILayer Clone (
		 PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup,
		 CancellationToken cancellationToken)
		{
			// Reports progress 0 and then 100 around Copy. The project arguments, target group and
			// cancellation token are not used, and the clone carries a new Guid.
			this.CloneProgressChanged?.Invoke (this, new EventArgs<double> (0));
			var clone = Copy ();
			this.CloneProgressChanged?.Invoke (this, new EventArgs<double> (100));
			return clone;
		}

		public event EventHandler<EventArgs<double>> CloneProgressChanged;

		#endregion
	}
}
