/*
 * Event data for tile image changes. The renamed form records a tile's column, row, channel, plane
 * and time frame together with its old and new filenames. The changed form derives from it and
 * adds the old and new sub-rectangles. Every value is set once in a constructor and is read-only
 * afterwards.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// This class contains data specific to the <see cref="TileLayer.TileImageChanged"/> event.
    /// </summary>
    public class TileImageChangedEventArgs : TileImageRenamedEventArgs
    {
        public Rectangle OldSubRect { get; private set; }
        public Rectangle NewSubRect { get; private set; }

        /// <summary>
        /// The shared location and filename values go to the base constructor, and only the two
        /// sub-rectangles are stored here.
        /// </summary>
        public TileImageChangedEventArgs(int column, int row, int channel, int plane, int timeFrame, string oldFilename, string newFilename, Rectangle oldSubRect, Rectangle newSubRect)
            :base(column, row, channel, plane, timeFrame, oldFilename, newFilename)
        {
            OldSubRect = oldSubRect;
            NewSubRect = newSubRect;
        }

    }

    public class TileImageRenamedEventArgs : EventArgs
    {
        public int Column { get; private set; }
        public int Row { get; private set; }

        public int Channel { get; private set; }
        public int Plane { get; private set; }
        public int TimeFrame { get; private set; }

        public string OldFilename { get; private set; }
        public string NewFilename { get; private set; }

        public TileImageRenamedEventArgs(int column, int row, int channel, int plane, int timeFrame, string oldFilename, string newFilename)
        {
            Column = column;
            Row = row;
            Channel = channel;
            Plane = plane;
            TimeFrame = timeFrame;
            OldFilename = oldFilename;
            NewFilename = newFilename;
        }
    }
}
