using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;


namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Contains information about an <see cref="TileData.ImageFilenameChanged"/> event.
	/// </summary>
	public class TileImageFilenameChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the column index of the tile within the tile layer where the change occurred.
		/// </summary>
		public int Column { get; private set; }

		/// <summary>
		/// Gets the row index of the tile within the tile layer where the change occurred.
		/// </summary>
		public int Row { get; private set; }

		/// <summary>
		/// Gets the channel index within the tile where the change occurred.
		/// </summary>
		public int Channel { get; private set; }

		/// <summary>
		/// Gets the plane index within the tile where the change occurred.
		/// </summary>
		public int Plane { get; private set; }

		/// <summary>
		/// Gets the time frame index within the tile where the change occurred.
		/// </summary>
		public int TimeFrame { get; private set; }

		/// <summary>
		/// Gets the old image filename at the indicated position.
		/// </summary>
		public string OldFilename { get; private set; }

		/// <summary>
		/// Gets the new image filename at the indicated position.
		/// </summary>
		public string NewFilename { get; private set; }

		/// <summary>
		/// Gets the old image sub-rectangle at the indicated position.
		/// </summary>
		public Rectangle OldSubRect { get; private set; }

		/// <summary>
		/// Gets the new image sub-rectangle at the indicated position.
		/// </summary>
		public Rectangle NewSubRect { get; private set; }

		/// <summary>
		/// Creates a new instance of this class using the indicated parameters.
		/// </summary>
		/// <param name="column">Column index of the tile within the tile layer where the change occurred.</param>
		/// <param name="row">Row index of the tile within the tile layer where the change occurred.</param>
		/// <param name="channel">Channel index within the tile where the change occurred.</param>
		/// <param name="plane">Index plane within the tile where the change occurred.</param>
		/// <param name="timeFrame">Index timeFrame within the tile where the change occurred.</param>
		/// <param name="oldFilename">Old image file name before the change occurred.</param>
		/// <param name="newFilename">New image file name after the change occurred.</param>
		/// <param name="oldSubRect">Old sub-rectangle before the change occurred.</param>
		/// <param name="newSubRect">New sub-rectangle after the change occurred.</param>
		public TileImageFilenameChangedEventArgs(int column, int row, int channel, int plane, int timeFrame, 
																string oldFilename, string newFilename, Rectangle oldSubRect, Rectangle newSubRect)
		{
			// Values are stored exactly as passed, with no range or null checks, so negative
			// indices or null filenames reach handlers unchanged. The private setters keep them
			// fixed after construction.
			Column = column;
			Row = row;
			Channel = channel;
			Plane = plane;
			TimeFrame = timeFrame;
			OldFilename = oldFilename;
			NewFilename = newFilename;
			// Rectangle is a value type, so both sub-rectangles are copies, and later changes to
			// the caller's rectangles do not alter this event.
			OldSubRect = oldSubRect;
			NewSubRect = newSubRect;
		}
	}
}
