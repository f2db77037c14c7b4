/*
 * Keeps a layer's alignment history as a list of 2D affine matrices, each stored with a
 * description and the point pairs that produced it. CreateMatrix builds a matrix that maps
 * reference coordinates onto microscope coordinates from one, two or three point pairs. The
 * history extensions compose the entries in list order and find the newest entry that has points.
 * TransformData saves its matrix through serializer callbacks: OnSerializing copies it into two
 * six-element arrays, and OnDeserialized rebuilds it from them. Copy clones an entry by
 * serializing it and reading it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;
using JetBrains.Annotations;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.UsageTracking;
using Point = System.Windows.Point;
using DataContractSerializer = Maps.Common.Utils.DataContractSerializer;


namespace Rendario.Applications.Perseus.Project {


	public static class TransformHistoryExtensions {
		/// <summary>
		/// Starts from identity and appends each entry in list order, so a point is moved by the
		/// first entry first and by the last entry last; an empty list gives identity.
		/// </summary>
		public static System.Windows.Media.Matrix Aggregate(this IList<TransformData> self) {
			var transform = System.Windows.Media.Matrix.Identity;
			foreach (var td in self) {
				transform.Append(td.Transform);
			}
			return transform;
		}

		/// <summary>
		/// Scans backwards and returns the point count of the newest entry whose Points list is
		/// non-null and non-empty, or 0 when no entry has any.
		/// </summary>
		public static int LatestNumberOfPoints(this IList<TransformData> self) {
			var count = 0;
			for (var i = self.Count - 1; i >= 0; i--) {
				var td = self[i];
				if (td.Points != null && td.Points.Count > 0) {
					count = td.Points.Count;
					break;
				}
			}
			return count;
		}

		/// <summary>
		/// Same backward scan as LatestNumberOfPoints, but returns the list itself, or null when no
		/// entry has points.
		/// </summary>
		public static IList<PointMapping> LatestPoints(this IList<TransformData> self) {
			IList<PointMapping> points = null;
			for (var i = self.Count - 1; i >= 0; i--) {
				var td = self[i];
				if (td.Points != null && td.Points.Count > 0) {
					points = td.Points;
					break;
				}
			}
			return points;
		}

		/// <summary>
		/// Appends to target without clearing it. The new entries share the source Points list by
		/// reference and get no TransformChanged subscribers.
		/// </summary>
		public static void CopyTo(this IList<TransformData> self, IList<TransformData> target) {
			foreach (var td in self) {
				target.Add(new TransformData(td.Transform.Clone(), td.Description, td.Points));
			}
		}
	}

	[DataContract(IsReference = true)]
	public class TransformData {

		public TransformData(Matrix transform, string desc) :
			this(transform, desc, null) { }

		/// <summary>
		/// The live matrix is not a data member, so it only survives serialization through the two
		/// arrays below.
		/// </summary>
		private Matrix transform;

		/// <summary>
		/// Both arrays use the order M11, M12, M21, M22, OffsetX, OffsetY; the double array keeps
		/// full precision and takes priority when loading.
		/// </summary>
		[DataMember] private float[] matrixValues = new float[6];
		[DataMember]
		private double[] matrixValuesD = new double[6];

		public TransformData(Matrix transform, string desc, IList<PointMapping> points) {
			this.transform = transform;
			this.Points = points;
			this.Description = desc;
		}

		[OnDeserialized]
		internal void OnDeserialized(StreamingContext context) {
			// The serializer does not run field initializers, so these arrays are null unless
			// present in the data; without the float array the matrix is not rebuilt.
			if (matrixValues != null) {
				if (matrixValuesD == null) {
					// Data that holds only float values is widened to doubles, so the rebuild
					// below uses a single path.
					matrixValuesD = new double[] { matrixValues[0], matrixValues[1], matrixValues[2], matrixValues[3], matrixValues[4], matrixValues[5] };
				}
				transform = new Matrix(matrixValuesD[0], matrixValuesD[1], matrixValuesD[2], matrixValuesD[3], matrixValuesD[4], matrixValuesD[5]);
			}
		}

		[OnSerializing]
		internal void OnSerializing(StreamingContext context)
		{
			// Values are narrowed to float for the float array, while the double array below keeps
			// them exact.
			matrixValues[0] = (float)Transform.M11;
			matrixValues[1] = (float)Transform.M12;
			matrixValues[2] = (float)Transform.M21;
			matrixValues[3] = (float)Transform.M22;
			matrixValues[4] = (float)Transform.OffsetX;
			matrixValues[5] = (float)Transform.OffsetY;
			matrixValuesD[0] = Transform.M11;
			matrixValuesD[1] = Transform.M12;
			matrixValuesD[2] = Transform.M21;
			matrixValuesD[3] = Transform.M22;
			matrixValuesD[4] = Transform.OffsetX;
			matrixValuesD[5] = Transform.OffsetY;
		}

		public Matrix Transform { get { return transform; } }

		[DataMember]
		public string Description { get; private set; }

		[DataMember]
		public IList<PointMapping> Points { get; private set; }

		public event EventHandler TransformChanged;

		public void UpdateTransform(Matrix updatedTransform)
		{
			transform = updatedTransform;
			TransformChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Replaces matrix and points together and raises TransformChanged once.
		/// </summary>
		public void Update(Matrix updatedTransform, IList<PointMapping> updatedPoints) {
			transform = updatedTransform;
			Points = updatedPoints;
			TransformChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// With zero points the result is identity; with one point it is a pure translation, e.g.
		/// reference (1,2) and microscope (4,6) give an offset of (3,4). Points beyond the third
		/// are ignored.
		/// </summary>
		public static Matrix CreateMatrix(IList<PointMapping> points) {
			var transform = Matrix.Identity;
			if (points.Count == 1) {
				// Identity matrix with translation
				transform.Translate(points[0].MicroscopeD.X - points[0].ReferenceD.X, points[0].MicroscopeD.Y - points[0].ReferenceD.Y);
			}
			// 2 pt and 3 pt alignment
			else if (points.Count >= 2) {
				var beginRef = points[0].ReferenceD;
				var beginRx = beginRef.X;
				var beginRy = beginRef.Y;
				var beginScope = points[0].MicroscopeD;
				var beginSx = beginScope.X;
				var beginSy = beginScope.Y;

				var endRef = points[1].ReferenceD;
				var endRx = endRef.X;
				var endRy = endRef.Y;
				var endScope = points[1].MicroscopeD;
				var endSx = endScope.X;
				var endSy = endScope.Y;
				double thirdRx, thirdRy, thirdSx, thirdSy;

				if (points.Count == 2) {
					// Third point derived by rotating the second point 90 degrees about the first point
					var width = endRx - beginRx;
					var height = endRy - beginRy;

					var widthS = endSx - beginSx;
					var heightS = endSy - beginSy;

					thirdRx = beginRx - height;
					thirdRy = beginRy + width;

					thirdSx = beginSx - heightS;
					thirdSy = beginSy + widthS;
				}
				else {
					// 3 point alignment, full affine matrix
					var ptRef = points[2].ReferenceD;
					thirdRx = ptRef.X;
					thirdRy = ptRef.Y;
					var ptS = points[2].MicroscopeD;
					thirdSx = ptS.X;
					thirdSy = ptS.Y;
				}
				// toOrigin maps the unit basis (1,0), (0,1) and origin onto the end, third and
				// begin reference points. Collinear or coincident reference points make it
				// singular.
				var toOrigin = new Matrix(endRx - beginRx, endRy - beginRy,
					thirdRx - beginRx, thirdRy - beginRy, beginRx, beginRy);
				if (!toOrigin.HasInverse64())
					throw new MatrixNotInvertibleException();
				var fromOrigin = toOrigin.Invert64();
				// Appending fromOrigin and then remap sends the reference triangle to the unit
				// basis and from there onto the microscope triangle.
				var remap = new Matrix(endSx - beginSx, endSy - beginSy,
					thirdSx - beginSx, thirdSy - beginSy, beginSx, beginSy);
				transform.Append(fromOrigin);
				transform.Append(remap);
			}

			// Also rejects a degenerate microscope triangle, such as two equal microscope points.
			if (!transform.HasInverse64())
			{
				throw new MatrixNotInvertibleException();
			}

			return transform;
		}


		/// <summary>
		/// Any exception, including one from a null list, is logged and turned into false with an
		/// identity matrix.
		/// </summary>
		public static bool TryCreateMatrix(IList<PointMapping> points, out Matrix matrix) {
			try {
				matrix = TransformData.CreateMatrix(points);
				return true;
			}
			catch (Exception e) {
				Project.Properties.Log.Error("Failed to create alignment matrix", e);
			}

			matrix = Matrix.Identity;
			return false;
		}

		/// <summary>
		/// The round trip yields an independent entry with its own arrays and Points list and no
		/// TransformChanged subscribers.
		/// </summary>
		public TransformData Copy() {
			using (var stream = new MemoryStream()) {
				DataContractSerializer.Serialize(stream, this);
				stream.Seek(0, SeekOrigin.Begin);
				return DataContractSerializer.Deserialize<TransformData>(stream);
			}
		}

	}

	public class MatrixNotInvertibleException : Exception {
		public MatrixNotInvertibleException() { }

		public override string Message {
			get {
				return "Resulting matrix is not invertible.";
			}
		}
	}
}
