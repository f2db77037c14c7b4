using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Contains the filename of the image for a single tile and its position within a <see cref="TileData"/> instance
	/// along with timestamp associated with it.
	/// </summary>
	[DataContract(IsReference = true)]
	public class TileImageRecord : INotifyPropertyChanged
	{
		/// <summary>
		/// The <see cref="TileData"/> object that this record belongs to.
		/// </summary>
		[DataMember]
		private TileData tileData;

		/// <summary>
		/// Stores a string containing the file name of the image acquired at a particular position
		/// within the tile.
		/// </summary>
		[DataMember]
		private string filename;

		/// <summary>
		/// Records the last time the file was modified. Used to determine if the image needs to be reloaded.
		/// </summary>
		[DataMember]
		private DateTime fileChangeTime = DateTime.MinValue;

		/// <summary>
		/// Stores a number identifying the channel this image was acquired in.
		/// </summary>
		[DataMember(Order = 2)]
		private int channel;

		/// <summary>
		/// Stores a number indicating the Z plane this image was acquired in.
		/// </summary>
		[DataMember(Order = 2)]
		private int plane;
		/// <summary>
		/// Members with Order 2 are serialized after the members without an order, and subRect with
		/// Order 3 comes last.
		/// </summary>
		[DataMember(Order = 2)]
		private int timeFrame;

		/// <summary>
		/// Stores the sub-rectangle indicating the bounds of the actual image data within <see cref="Filename"/>.
		/// </summary>
		[DataMember(Order = 3)]
		private Rectangle subRect;

		/// <summary>
		/// Gets or sets the <see cref="TileData"/> this image record belongs to.
		/// </summary>
		/// <value>
		/// The tile data the owns this image record.
		/// </value>
		public TileData TileData
		{
			get
			{
				return tileData;
			}
			// Only code in this assembly assigns the owner. While it is null, OnPropertyChanged
			// never suppresses notifications.
			internal set
			{
				tileData = value;
			}
		}

		/// <summary>
		/// Gets or sets the file name of the image for this record.
		/// </summary>
		/// <value>
		/// The file name of the image to associate with this tile image record.
		/// </value>
		public string Filename
		{
			get
			{
				return filename;
			}
			set
			{
				if (filename != value)
				{
					filename = value;
					// The disk time is read only for a non-empty name.
					if (filename != null && filename.Length > 0)
						// Get time that file was last modified
						fileChangeTime = GetFileChangeTime(filename);
					OnPropertyChanged("Filename");
				}
				else if (filename != null)
				{
					// File name hasn't changed, but maybe the file has
					DateTime changeTime = GetFileChangeTime(filename);
					// Assigning the same name again works as a refresh. A different write time
					// raises Filename so listeners can reload. This includes a file that has since
					// vanished, which reads as MinValue.
					if (fileChangeTime != changeTime)
					{
						fileChangeTime = changeTime;
						OnPropertyChanged("Filename");
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the channel index of the image for this record.
		/// </summary>
		/// <value>
		/// The channel index of the image to associate with this tile image record.
		/// </value>
		public int Channel
		{
			get
			{
				return channel;
			}
			set
			{
				if (channel != value)
				{
					channel = value;
					OnPropertyChanged("Channel");
				}
			}
		}

		/// <summary>
		/// Gets or sets the plane for the image within this record.
		/// </summary>
		/// <value>
		/// The plane number of the image to record in this tile image record.
		/// </value>
		public int Plane
		{
			get
			{
				return plane;
			}
			set
			{
				if (plane != value)
				{
					plane = value;
					OnPropertyChanged("Plane");
				}
			}
		}

		/// <summary>
		/// Gets or sets the time frame for the image within this record.
		/// </summary>
		/// <value>
		/// The time frame number of the image to record in this tile image record.
		/// </value>
		public int TimeFrame
		{
			get
			{
				return timeFrame;
			}
			set
			{
				if (timeFrame != value)
				{
					timeFrame = value;
					OnPropertyChanged("TimeFrame");
				}
			}
		}

		/// <summary>
		/// Gets or sets the sub-rectangle indicating the bounds of the actual image data within <see cref="Filename"/>.
		/// </summary>
		/// <value>
		/// The rectangular bounds within <see cref="Filename"/> indicating where the actual image data is located.
		/// </value>
		public Rectangle SubRect
		{
			get
			{
				return subRect;
			}
			set
			{
				// Rectangle equality compares position and size, so assigning an equal rectangle
				// raises no event.
				if (subRect != value)
				{
					subRect = value;
					OnPropertyChanged("SubRect");
				}
			}
		}

		/// <summary>
		/// Returns the last modified time of the indicated file.
		/// </summary>
		/// <param name="filename">The file for which a modified time is requested.</param>
		/// <returns>The last modified time of the indicated file</returns>
		private static DateTime GetFileChangeTime(string filename)
		{
			// Missing files, and paths File.Exists rejects, give MinValue, the same as the field's
			// initial value. UTC keeps comparisons stable across time zone or daylight-saving
			// changes.
			if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
				return File.GetLastWriteTimeUtc(filename);
			return DateTime.MinValue;
		}

		/// <summary>
		/// Occurs when a property has been changed on the object. 
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called when a property is changed on this object.
		/// </summary>
		/// <param name="propertyName">Name of the property that was changed.</param>
		/// <remarks>
		/// Calls all handlers registered for the PropertyChanged event unless we're suspended.
		/// </remarks>
		private void OnPropertyChanged(string propertyName)
		{
			// Only send updates when we're not suspended.
			if (tileData == null || !tileData.SuspendTileUpdates)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
