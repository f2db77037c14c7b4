/*
 * Wraps a list of measurement points in a read-only view that still shows later changes to that
 * list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
	public class Measurement
	{
		public readonly IList<PointLength> PointList;

		public Measurement (IList<PointLength> pointList)
		{
			// ReadOnlyCollection wraps the list rather than copying it, and throws
			// ArgumentNullException when the list is null.
			PointList = new ReadOnlyCollection<PointLength> (pointList);
		}
	}
}
