using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;


namespace Rendario.Applications.Perseus.Project
{
	#region TileData class
	/// <summary>
	/// Holds all image data for an acquisition tile.
	/// </summary>
	/// <remarks>
	/// Named parameters are used when serializing this class in tileExtraData.xml
	/// so the names on the left side of the equal signs must NOT be changed.
	/// </remarks>
	[DataContract(IsReference = true)]
	[KnownType(typeof(System.Drawing.Bitmap))]
	public class TileData : INotifyPropertyChanged
	{
		#region Fields

		/// <summary>
		/// Specifies whether the tile has been selected by the tile selection manager
		/// </summary>
		[DataMember]
		private bool isSelected;

		/// <summary>
		/// Specifies whether or not the tile has been acquired.
		/// </summary>
		[DataMember]
		private bool acquired;

		/// <summary>
		/// Specifies whether or not the tile is currently being acquired.
		/// </summary>
		[DataMember]
		private bool inProgress;

		/// <summary>
		/// Specifies whether or not the tile is currently queued for acquisition.
		/// </summary>
		[DataMember]
		private bool queued;

		/// <summary>
		/// The column (horizontal position within the mosaic) of this tile.
		/// </summary>
		[DataMember]
		private int column;

		/// <summary>
		/// The row (vertical position within the mosaic) of this tile.
		/// </summary>
		[DataMember]
		private int row;

		/// <summary>
		/// Contains a two dimensional array of tile image records for the tile; used in deserialization to support old format.
		/// </summary>
		[DataMember]
		private TileImageRecord[][] tileImageRecords;

		/// <summary>
		/// Hold information about registration between this tile and other neighbor tiles surrounding it.
		/// </summary>
		[DataMember]
		private RegistrationDetails registrationDetails = RegistrationDetails.Empty;

		/// <summary>
		/// Contains a list of tile image records for this tile.
		/// </summary>
		[DataMember(Order = 2)]
		private List<TileImageRecord> tileImageRecordsList = new List<TileImageRecord>();

		/// <summary>
		/// TileLayer that owns this tile; will be set by TileLayer constructor
		/// </summary>
		private TileLayer tileLayer;

		#endregion

		/// <summary>
		/// Specifies whether or not the tile has been selected by the tile selection manager (used to show tile selected in FileAcquisitionProgressForm)
		/// </summary>
		public bool IsSelected
		{
			get
			{
				return isSelected;
			}
			set
			{
				// Change is raised only on an actual change. TileLayer matches these names as
				// string literals, so a renamed property must keep its literal in step.
				if (isSelected != value)
				{
					isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		/// <summary>
		/// Specifies whether or not the tile has been acquired.
		/// </summary>
		public bool Acquired
		{
			get
			{
				return acquired;
			}
			set
			{
				if (this.Acquired != value)
				{
					acquired = value;
					// TileLayer.tile_PropertyChanged uses this literal to refresh progress and
					// HasAcquiredTiles.
					OnPropertyChanged("Acquired");
				}
			}
		}

		/// <summary>
		/// Specifies whether or not the tile is currently being acquired.
		/// </summary>
		public bool InProgress
		{
			get
			{
				return inProgress;
			}
			set
			{
				if (this.InProgress != value)
				{
					inProgress = value;
					// TileLayer uses "InProgress" to recompute AllTilesAreAcquired.
					OnPropertyChanged("InProgress");
				}
			}
		}

		/// <summary>
		/// Specifies whether or not the tile is currently queued for acquisition.
		/// </summary>
		public bool Queued
		{
			get
			{
				return queued;
			}
			set
			{
				if (this.Queued != value)
				{
					queued = value;
					// TileLayer uses "Queued" to raise a data-size change, refresh progress and
					// recompute AllTilesAreAcquired.
					OnPropertyChanged("Queued");
				}
			}
		}

		/// <summary>
		/// The column (horizontal position within the mosaic) of this tile.
		/// </summary>
		public int Column
		{
			get
			{
				return this.column;
			}
			set
			{
				if (this.column != value)
				{
					this.column = value;
					OnPropertyChanged("Column");
				}
			}
		}

		/// <summary>
		/// The row (vertical position within the mosaic) of this tile.
		/// </summary>
		public int Row
		{
			get
			{
				return this.row;
			}
			set
			{
				if (this.row != value)
				{
					this.row = value;
					OnPropertyChanged("Row");
				}
			}
		}

		/// <summary>
		/// Hold information about registration between this tile and other neighbor tiles surrounding it.
		/// </summary>
		public RegistrationDetails RegistrationDetails
		{
			get
			{
				return registrationDetails;
			}
			set
			{
				if (this.registrationDetails != value)
				{
					registrationDetails = value;
					// TileLayer recomputes registration progress when this name is raised.
					OnPropertyChanged("RegistrationDetails");
				}
			}
		}
		/// <summary>
		/// Handles OnDeserialized events. Used to convert data from an old format to a new one.
		/// </summary>
		/// <param name="context">Not used</param>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// DataContract deserialization runs no constructors or field initializers, so data
			// without this member leaves the list null.
			if (tileImageRecordsList == null)
			{
				// Old format, convert TileImageRecord[][] to List<TileImageRecord>
				tileImageRecordsList = new List<TileImageRecord>();
			}
			if (tileImageRecords != null)
			{
				// Each legacy entry gets Channel = outer index, Plane = inner index and TimeFrame
				// 0. For example, tileImageRecords[1][2] becomes channel 1, plane 2. The plane
				// starts at 0 regardless of the layer's FirstPlaneIndex.
				for (int ch = 0; ch < tileImageRecords.Length; ++ch)
				{
					for (int plane = 0; plane < tileImageRecords[ch].Length; ++plane)
					{
						TileImageRecord rec = tileImageRecords[ch][plane];
						rec.Channel = ch;
						rec.Plane = plane;
						rec.TimeFrame = 0;
						tileImageRecordsList.Add(rec);
					}
					tileImageRecords[ch] = null;	// Release memory as we convert, since tile sets can be large
				}
				tileImageRecords = null;	// Release memory as we convert, since tile sets can be large
			}
		}

		/// <summary>
		/// Clear out all image file names.
		/// </summary>
		public void ClearImageFilenames()
		{
			// Each record reports its name changing to empty before the list is emptied, so
			// listeners see every removal.
			foreach (TileImageRecord rec in tileImageRecordsList)
			{
				string oldName = rec.Filename;
				rec.Filename = string.Empty;
				OnImageFilenameChanged(rec.Channel, rec.Plane, rec.TimeFrame, oldName, string.Empty, rec.SubRect, Rectangle.Empty);
			}
			tileImageRecordsList.Clear();
		}

		/// <summary>
		/// Clear an image file name from a position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the image file name to clear.</param>
		/// <param name="plane">The plane index of the image file name to clear.</param>
		/// <param name="timeFrame">The time frame index of the image file name to clear.</param>
		public void ClearImageFilename(int channel, int plane, int timeFrame)
		{
			TileImageRecord rec = GetRecord(channel, plane, timeFrame);
			if (rec != null)
			{
				string oldName = rec.Filename;
				// Raised while the record is still in the list, so a handler that reads the name
				// back still gets the old one.
				OnImageFilenameChanged(channel, plane, timeFrame, oldName, string.Empty, rec.SubRect, Rectangle.Empty);
				tileImageRecordsList.Remove(rec);
			}
		}

		/// <summary>
		/// Sets the image file name at a position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the image file name to set.</param>
		/// <param name="plane">The plane index of the image file name to set.</param>
		/// <param name="timeFrame">The time frame index of the image file name to set.</param>
		/// <param name="filename">The image file name to set.</param>
		public void SetImageFilename(int channel, int plane, int timeFrame, string filename)
		{
			// A newly created record reports string.Empty, not null, as its old name, and
			// Rectangle.Empty as its old sub-rectangle.
			string oldName = string.Empty;
			Rectangle oldSubRect = Rectangle.Empty;
			TileImageRecord rec = GetRecord(channel, plane, timeFrame);
			if (rec == null)
			{
				// Make sure there's a placeholder in the array
				rec = new TileImageRecord() { TileData = this, Filename = filename, Channel = channel, Plane = plane, TimeFrame = timeFrame };
				tileImageRecordsList.Add(rec);
			}
			else
			{
				oldName = rec.Filename;
				oldSubRect = rec.SubRect;
				rec.Filename = filename;
			}
			// Raised even when the name did not change.
			OnImageFilenameChanged(channel, plane, timeFrame, oldName, filename, oldSubRect, rec.SubRect);
		}

		/// <summary>
		/// Sets the image file name at a position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the image file name to set.</param>
		/// <param name="plane">The plane index of the image file name to set.</param>
		/// <param name="timeFrame">The time frame index of the image file name to set.</param>
		/// <param name="filename">The image file name to set.</param>
		/// <param name="subRect">The sub-rectangle to set within the image indicated by <i>filename</i>.</param>
		public void SetImageFilename(int channel, int plane, int timeFrame, string filename, Rectangle subRect)
		{
			string oldName = string.Empty;
			Rectangle oldSubRect = Rectangle.Empty;
			TileImageRecord rec = GetRecord(channel, plane, timeFrame);
			if (rec == null)
			{
				rec = new TileImageRecord() { TileData = this, Filename = filename, Channel = channel, Plane = plane, TimeFrame = timeFrame, SubRect = subRect };
				tileImageRecordsList.Add(rec);
			}
			else
			{
				oldName = rec.Filename;
				oldSubRect = rec.SubRect;
				rec.Filename = filename;
				// Also replaces the sub-rectangle; the overload without subRect leaves an existing
				// one untouched.
				rec.SubRect = subRect;
			}
			OnImageFilenameChanged(channel, plane, timeFrame, oldName, filename, oldSubRect, rec.SubRect);
		}

		/// <summary>
		/// Gets the image file name from a position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the image file name to get.</param>
		/// <param name="plane">The plane index of the image file name to get.</param>
		/// <param name="timeFrame">The time frame index of the image file name to get.</param>
		/// <returns>The image file name at the indicated position.</returns>
		public string GetImageFilename(int channel, int plane, int timeFrame)
		{
			TileImageRecord rec = GetRecord(channel, plane, timeFrame);
			// Null means no record exists for this position.
			if (rec == null)
				return null;
			return rec.Filename;
		}

		/// <summary>
		/// Gets the sub-rectangle from an image file indicated by the position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the image file sub-rectangle to get.</param>
		/// <param name="plane">The plane index of the image file sub-rectangle to get.</param>
		/// <param name="timeFrame">The time frame index of the image file sub-rectangle to get.</param>
		/// <returns>The sub-rectangle from the image file at the indicated position.</returns>
		public Rectangle GetImageSubRect(int channel, int plane, int timeFrame)
		{
			TileImageRecord rec = GetRecord(channel, plane, timeFrame);
			if (rec == null)
				return Rectangle.Empty;
			return rec.SubRect;
		}

		/// <summary>
		/// Gets a tile image record from a position within the tile.
		/// </summary>
		/// <param name="channel">The channel index of the tile image record to get.</param>
		/// <param name="plane">The plane index of the tile image record to get.</param>
		/// <param name="timeFrame">The time frame index of the tile image record to get.</param>
		/// <returns>The tile image record at the indicated position or null if record not available.</returns>
		/// <exception cref="ArgumentOutOfRangeException">If <i>channel</i>, <i>plane</i> or <i>timeFrame</i> are out of range.</exception>
		private TileImageRecord GetRecord(int channel, int plane, int timeFrame)
		{
			// Every index is checked against the owning layer, so TileLayer must be set; an
			// out-of-range index throws even for reads.
			if (channel < 0 || channel >= TileLayer.ChannelDefinitions.Count)
				throw new ArgumentOutOfRangeException("channel", string.Format("Channel index must be in interval (0, {0}). Instead it is {1}.", TileLayer.ChannelDefinitions.Count, channel));
			// Planes use absolute indices. With FirstPlaneIndex 2 and 3 planes, this accepts 2, 3
			// and 4.
			int lastPlane = TileLayer.FirstPlaneIndex + TileLayer.Planes - 1;
			if (plane < TileLayer.FirstPlaneIndex || plane > lastPlane)
				throw new ArgumentOutOfRangeException("plane", string.Format("Plane index must be in interval ({0}, {1}). Instead it is {2}.", TileLayer.FirstPlaneIndex, lastPlane, plane));
			if (timeFrame < 0 || timeFrame >= TileLayer.TimeFrames)
				throw new ArgumentOutOfRangeException("timeFrame", string.Format("Timeframe index must be in interval (0, {0}). Instead it is {1}.", TileLayer.TimeFrames, timeFrame));
			// Linear search; the first matching record wins, and null means none.
			return tileImageRecordsList.Find(rec =>
						rec.Channel == channel && rec.Plane == plane && rec.TimeFrame == timeFrame);
		}

		/// <summary>
		/// Determines whether tiles should not report updates back to TileLayer.
		/// </summary>
		/// <value>
		/// true if this instance should suspend tile updates; otherwise, false.
		/// </value>
		public bool SuspendTileUpdates
		{
			get
			{
				// A tile without a layer never suspends its notifications.
				return tileLayer != null && tileLayer.SuspendTileUpdates;
			}
		}
		/// <summary>
		/// Raised when the file name for a tile's data has changed.
		/// </summary>
		public event EventHandler<TileImageFilenameChangedEventArgs> ImageFilenameChanged;

		/// <summary>
		/// Call this method when an image filename has changed in some way. 
		/// Raises the <see cref="ImageFilenameChanged"/> event.
		/// </summary>
		/// <param name="channel">The channel index of the image filename to set.</param>
		/// <param name="plane">The plane index of the image filename to set.</param>
		/// <param name="timeFrame">The time frame index of the image filename to set.</param>
		/// <param name="oldFilename">The old image filename.</param>
		/// <param name="newFilename">The new image filename.</param>
		/// <param name="oldSubRect">The old image sub-rectangle.</param>
		/// <param name="newSubRect">The new image sub-rectangle.</param>
		private void OnImageFilenameChanged(int channel, int plane, int timeFrame, string oldFilename, 
												string newFilename, Rectangle oldSubRect, Rectangle newSubRect)
		{
			// Only send updates when we're not suspended.
			if (!SuspendTileUpdates)
			{
				// Carries the tile's current column and row fields, so these must be correct
				// before names change.
				ImageFilenameChanged?.Invoke(this, new TileImageFilenameChangedEventArgs(column, row,
															channel, plane, timeFrame, oldFilename, newFilename, 
															oldSubRect, newSubRect));
			}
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
			if (tileLayer == null || !tileLayer.SuspendTileUpdates)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The TileLayer that this tile belongs to.
		/// </summary>
		public TileLayer TileLayer
		{
			get
			{
				return tileLayer;
			}
			// Set by the layer when it creates a tile; cleared when a resize cuts the tile off.
			internal set
			{
				tileLayer = value;
			}
		}
	}
	#endregion	// class TileData
}
