using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Channels are clustered together in Groups. For example, the Confocal Framework may use several channels to display the data collected by separate PMTs. By clustering those channels together in a group, the user is able to get more information about which PMTs were used in the current image.
	/// </summary>
	[DataContract (IsReference = true)]
	public class ChannelGroup : IChannelGroup, INotifyPropertyChanged
	{
		[DataMember] private Guid guid = Guid.NewGuid ();

		[DataMember] private string displayName = "Channel Group";

		[DataMember] private bool isVisible = true;

		[DataMember] private bool isExpanded = true;

		/// <summary>
		/// Created in the constructor, which deserialization does not run. Data without this member
		/// leaves MetaData null.
		/// </summary>
		[DataMember] private Dictionary<string, string> metaData;
        
        public ChannelGroup ()
		{
			metaData = new Dictionary<string, string> ();
		}

		public ChannelGroup Copy()
		{
			var result = new ChannelGroup();
			result.CopyFrom(this);
			return result;
		}
		
		/// <summary>
		/// Goes through the setters, so PropertyChanged fires for each changed value. Guid is not
		/// copied. Metadata becomes a new dictionary with the same entries, and null stays null.
		/// </summary>
		public void CopyFrom(ChannelGroup other)
		{
			this.DisplayName = other.DisplayName;
			this.IsVisible = other.IsVisible;
			this.IsExpanded = other.IsExpanded;
			this.metaData = other.metaData == null ? null : other.metaData.ToDictionary(x => x.Key, x => x.Value);
		}
		
		/// <summary>
		/// Unique ID of this grouping
		/// </summary>
		public Guid Guid
		{
			get
			{
				return guid;
			}
			set
			{
				if (guid != value)
				{
					guid = value;
					OnPropertyChanged ("Guid");
				}
			}
		}

		/// <summary>
		/// Name that is displayed on the ChannelPanel. This string will be editable!
		/// </summary>
		public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				if (displayName != value)
				{
					displayName = value;
					OnPropertyChanged ("DisplayName");
				}
			}
		}

		/// <summary>
		/// Whether or not the channels in this grouping should appear enabled at all in the Layers UI.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return isVisible;
			}
			set
			{
				if (isVisible != value)
				{
					isVisible = value;
					OnPropertyChanged ("IsVisible");
				}
			}
		}

		/// <summary>
		/// Whether or not the channels in this group should be shown in the Layers UI.
		/// </summary>
		public bool IsExpanded
		{
			get
			{
				return isExpanded;
			}
			set
			{
				if (isExpanded != value)
				{
					isExpanded = value;
					OnPropertyChanged ("IsExpanded");
				}
			}
		}
		 
		public IDictionary<string, string> MetaData { get { return metaData; } }

		#region OnPropertyChanged
		protected void OnPropertyChanged (string propertyName)
		{
			// Allows the databinding to update when the properties are changed
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler (this,
						 new PropertyChangedEventArgs (propertyName));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
