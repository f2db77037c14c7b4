/*
 * Pairs a reference point with a microscope point for data-contract serialization. The
 * double-precision properties are the working values: they are copied into the float legacy
 * properties before saving, and are filled from those legacy properties after loading when absent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows;
using JetBrains.Annotations;
using System.Xml.Serialization;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.Project {
	[DataContract(IsReference = true)]
	public class PointMapping {
		[Obsolete("Here for compatibility reasons but is superseded by ReferenceD"), DataMember]
		public PointF Reference { get; set; }

		[Obsolete("Here for compatibility reasons but is superseded by MicroscopeD"), DataMember]
		public PointF Microscope { get; set; }

		[DataMember]
		public Point ReferenceD { get; set; }

		[DataMember]
		public Point MicroscopeD { get; set; }

		public PointMapping(Point reference, Point microscope) {
			ReferenceD = reference;
			MicroscopeD = microscope;
		}

		public PointMapping(KeyValuePair<Point, Point> mapping) {
			ReferenceD = mapping.Key;
			MicroscopeD = mapping.Value;
		}

		[OnDeserialized]
		void OnDeserialized(StreamingContext context) {
			// A ReferenceD left at (0,0) counts as missing, so the legacy float values take its
			// place; a genuine (0,0) with nonzero legacy data gets overwritten.
			if (ReferenceD == default && Reference != default) {
				ReferenceD = new Point(Reference.X, Reference.Y);
			}
			if (MicroscopeD == default && Microscope != default) {
				MicroscopeD = new Point(Microscope.X, Microscope.Y);
			}
		}

		[OnSerializing]
		internal void OnSerializing(StreamingContext context) {
			// The float copies lose precision; for example, 0.1 is stored as about 0.100000001,
			// while ReferenceD itself stays unchanged.
			Reference = new PointF((float)ReferenceD.X, (float)ReferenceD.Y);
			Microscope = new PointF((float)MicroscopeD.X, (float)MicroscopeD.Y);
		}

		public KeyValuePair<Point, Point> ToKeyValuePair() {
			return new KeyValuePair<Point, Point>(ReferenceD, MicroscopeD);
		}
	}
}
