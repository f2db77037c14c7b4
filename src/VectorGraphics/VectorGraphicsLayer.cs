/*
 * Base for layers that hold a serialized list of vector graphics objects and report the field of
 * view they cover. GetVisibleBounds merges the bounds of each object at the current stage position
 * into one axis-aligned box. It returns the box's centre and size with the stage and layer
 * rotations, or a zero-size rectangle at the stage position when no object has bounds.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.Interfaces.VectorGraphics;
using Maps.UsageTracking;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project.VectorGraphics {
	/// <summary>
	/// Class will be used as a base for communicating with adorners
	/// </summary>
	[DataContract(IsReference = true)]
	[KnownType(typeof(PolyLineObject))]
	[KnownType(typeof(EllipseObject))]
	[KnownType(typeof(CurveObject))]
	[KnownType(typeof(RectangleObject))]
	[KnownType(typeof(PolygonObject))]
	[KnownType(typeof(Maps.Plugins.Interfaces.VectorGraphics.CrossHairObject))]
	public abstract class VectorGraphicsLayer : VisibleLayerBase {
		[DataMember]
		public List<VectorGraphicsObject> VectorGraphics { get; protected set; }

		/// <summary>
		/// The minimum length of the field to be displayed. Adorner should be shown if the FOV length is longer than this mininimum
		/// </summary>
		[DataMember]
		public Length? MinVisibleLength { get; set; }

		protected VectorGraphicsLayer() {
			Initialize();
		}

		private void Initialize() {
			this.VectorGraphics = new List<VectorGraphicsObject>();
		}

		/// <summary>
		/// The serializer skips constructors, so Initialize never runs on load; a missing list is
		/// restored here after the base class has finished.
		/// </summary>
		protected override void OnDeserialized(StreamingContext context) {
			base.OnDeserialized(context);
			if (this.VectorGraphics == null)
				this.VectorGraphics = new List<VectorGraphicsObject>();
		}

		public override Position StagePosition { get; set; }

		/// <summary>
		/// Minima start at +1 m and maxima at −1 m, so the first object's edges replace them, e.g.
		/// Left 2 mm, Right 5 mm, Top 4 mm, Bottom 1 mm gives centre (3.5, 2.5) mm and size 3×3 mm.
		/// </summary>
		public override FovRectangle GetVisibleBounds() {
			var minX = Length.FromMeters(1);
			var maxX = Length.FromMeters(-1);
			var minY = Length.FromMeters(1);
			var maxY = Length.FromMeters(-1);
			if (VectorGraphics == null)
			{
				return new FovRectangle();
			}
			var hasVisibleGraphics = false;
			foreach (var vgo in VectorGraphics) {
				var r = vgo.GetBounds(StagePosition);
				// Objects that return null bounds are skipped. Top is taken as the larger Y and
				// Bottom as the smaller.
				if (r != null) {
					if (r.Left.ToBaseType() < minX)
						minX = r.Left.ToBaseType();
					if (r.Right.ToBaseType() > maxX)
						maxX = r.Right.ToBaseType();
					if (r.Top.ToBaseType() > maxY)
						maxY = r.Top.ToBaseType();
					if (r.Bottom.ToBaseType() < minY)
						minY = r.Bottom.ToBaseType();
					hasVisibleGraphics = true;
				}
			}

			if (!hasVisibleGraphics) {
				return new FovRectangle(StagePosition.X.ToBaseType(), StagePosition.Y.ToBaseType(), 
					Length.FromMeters(0), Length.FromMeters(0),StagePosition.GetRotation().ToBaseType(), LayerRotation.ToBaseType());
			}

			var width = maxX - minX;
			var height = maxY - minY;

			return new FovRectangle(minX + width / 2, minY + height / 2,
				width, height, StagePosition.GetRotation().ToBaseType(), LayerRotation.ToBaseType());
		}
	}
}
