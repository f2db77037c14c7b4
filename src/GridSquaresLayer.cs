/*
 * Groups the grid squares detected on a tile layer into child annotation rectangles that share the
 * parent's position and rotation. The constructor maps each detected rectangle into stage
 * coordinates and rotates its corners about its center by the difference between its angle and the
 * parent's rotation. It then builds a hidden, unselectable area layer from the result and keeps
 * that layer's corner points. Setting Color pushes the color into every child. Visible bounds come
 * from the stored parent bounds, or, for data without them, from the children's corners combined.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
	[DataContract(IsReference = true)]
	public class GridSquaresLayer : VisibleLayerBase, IVisibleLayer, ILayer, INotifyPropertyChanged, IPluginOwned
	{
		[DataMember]
		private Position stagePosition;

		[DataMember]
		private string notes;

		[DataMember]
		private System.Drawing.Color color = System.Drawing.Color.Lime;

		/// <summary>
		/// All detected grids must be within the parentLayer's grid mask.
		/// </summary>
		public GridSquaresLayer(TileLayer parentLayer, IEnumerable<FovRectangle> detectedGrids)
		{
			// The parent bounds are captured once here, and GetVisibleBounds returns them
			// unchanged afterwards.
			gridBounds = parentLayer.GetVisibleBounds();

			DisplayName = "Squares detected for " + parentLayer.DisplayName;
			StagePosition = parentLayer.StagePosition;
			LayerRotation = parentLayer.LayerRotation;

			Permissions = LayerPermission.Move | LayerPermission.Visible;

			DetectedGridsPoints = new List<List<Point>>();

			var count = 0;
			foreach (var detectedGrid in detectedGrids)
			{
				// The first four points are the stage corners and the fifth is used as the pivot
				// for the rotation below.
				var transformedPoints = parentLayer.CreateStageGridMaskFromLayerBasedCollection(detectedGrid.GetTransformedCornersAndCenter());
				var corners = transformedPoints.Take(4).ToArray();

				var matrix = Matrix.Identity;
				// For example, a square angle of 30 with a parent rotation of 10 turns the corners
				// by 20 about the fifth point.
				matrix.RotateAt(detectedGrid.RotationAngle.ToRendarioType().RawValue - parentLayer.LayerRotation.RawValue, transformedPoints[4].X, transformedPoints[4].Y);
				matrix.Transform(corners);

				var fovRectangle = FovRectangle.FromPointMeters(corners);


				// Color = Color copies this layer's current color, which is Lime by default
				// because field initializers run before the constructor body.
				var annotationLayer = new AnnotationLayer
				{
					StagePosition = new Position(fovRectangle.X.ToQuantity(), fovRectangle.Y.ToQuantity(), parentLayer.StagePosition.Z, parentLayer.StagePosition.R, parentLayer.StagePosition.AT),
					LayerRotation = parentLayer.LayerRotation - detectedGrid.RotationAngle.ToRendarioType(),
					DisplayName = $"Square {count + 1}",
					Size = fovRectangle.GetAsSizeLength(),
					IsArea = true,
					HiddenInTreeview = true,
					Permissions = LayerPermission.NotSelectable,
					Color = Color,
					ShowCenterCrosshairs = false
				};

				Layers.Add(annotationLayer);

				DetectedGridsPoints.Add(annotationLayer.GetVisibleBounds().GetTransformedCorners().ToList());

				count++;
			}
		}

		public override Position StagePosition
		{
			get => stagePosition;
			set
			{
				if (stagePosition != value)
				{
					stagePosition = value;
					OnPropertyChanged(nameof(StagePosition));
				}
			}
		}

		public string Notes
		{
			get => notes;
			set
			{
				if (notes != value)
				{
					notes = value;
					OnPropertyChanged(nameof(Notes));
				}
			}
		}

		public System.Drawing.Color Color
		{
			get
			{
				return color;
			}
			set
			{
				if (color != value)
				{
					color = value;
					// Every child must be an AnnotationLayer, otherwise the cast throws
					// InvalidCastException.
					foreach (var layer in this.Layers)
					{
						((AnnotationLayer)layer).Color = value;
					}

					OnPropertyChanged(nameof(Color));
				}
			}
		}

		[DataMember]
		private List<List<Point>> detectedGridsPoints;

		public List<List<Point>> DetectedGridsPoints
		{
			get
			{
				return detectedGridsPoints;
			}

			private set
			{
				if (detectedGridsPoints != value)
				{
					detectedGridsPoints = value;
					OnPropertyChanged(nameof(DetectedGridsPoints));
				}
			}
		}

		[DataMember(IsRequired = false)]
		[Obsolete("Field deprecated since 3.9")]
		private PointLength parentCenter;
		[DataMember(Order = 6)]
		private FovRectangle gridBounds;
		public override FovRectangle GetVisibleBounds()
		{
			// Since v3.9
			if (this.gridBounds != null)
			{
				return this.gridBounds;
			}

			// Before v3.9
			if (Layers.Count != 0 && this.parentCenter != null)
			{

				// Older data without gridBounds rebuilds the bounds here: child corners are
				// rotated back by the layer rotation about the old parent center and by the stage
				// rotation about the stage position, then enclosed in one rectangle.
				var points = new List<Point>();
				var matrix = System.Windows.Media.Matrix.Identity;
				matrix.RotateAt(-LayerRotation.GetValue(AngleUnit.Degrees), this.parentCenter.X.RawValue, this.parentCenter.Y.RawValue);
				matrix.RotateAt(-StagePosition.R.ToBaseType().Degrees, StagePosition.X.ToBaseType().Meters, StagePosition.Y.ToBaseType().Meters);

				foreach (var layer in Layers.ToList())
				{
					var layerPoints = ((AnnotationLayer)layer).GetVisibleBounds().GetOriginalCorners();
					matrix.Transform(layerPoints);
					points.AddRange(layerPoints);
				}

				var bounds = FovRectangle.FromPointMeters(points.ToArray());
				bounds.Angle = StagePosition.HasR ? StagePosition.R.ToPluginType() : Rendario.Types.Angle.Empty.ToPluginType();
				bounds.RotationAngle = LayerRotation.ToPluginType();
				return bounds;
			}

			// With neither stored bounds nor children plus an old parent center, an empty
			// rectangle is returned.
			return new FovRectangle();
		}
	}
}
