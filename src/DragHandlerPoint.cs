/*
 * Pairs a point with an edge mode, both set in the constructor and afterwards only read.
 */
using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
	public class DragHandlerPoint
	{
		public DragHandlerPoint (Point point, EdgeMode edge)
		{
			ViewerPoint = point;
			Edge = edge;
		}

		public Point ViewerPoint { get; private set; }
		public EdgeMode Edge { get; private set; }
	}
}
