using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Media;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
	/// Note that all of these properties are DataMembers. When a ChannelDefinition is saved independently of an XmlProject, the Guid property must be persisted as well!
	[DataContract (IsReference = true)]
	public class ChannelDefinition : IChannelDefinition, INotifyPropertyChanged, ICloneable
	{
		#region Fields

		/// <summary>
		/// A new Guid is made per construction and overwritten on load. CopyFrom never copies it,
		/// so Copy() and Clone() produce a distinct identity.
		/// </summary>
		[DataMember] private Guid guid = Guid.NewGuid ();

		/// <summary>
		/// Members with an Order are written after the unordered ones, in ascending order. Data
		/// without such a member loads the CLR default, not the initializer value shown here.
		/// </summary>
		[DataMember (Order = 6)] private Guid groupGuid = Guid.Empty;

		[DataMember] private string displayName = "Default";

		[DataMember] private bool displayNameLocked;

		[DataMember (Order = 7)] private int displayOrder;

		[DataMember] private Color displayColor = Colors.Gray;

		[DataMember] private Color intensityColor = Colors.White;

		[DataMember] private bool isVisible = true;

		[DataMember] private bool isAdditive;

		[DataMember] private double opacity = 1.0;

		[DataMember] private double gamma = 1.0;

		[DataMember] private bool invertIntensity;

		/// <summary>
		/// Never written. OnSerializing nulls it, and EmitDefaultValue = false then omits it from
		/// the output.
		/// </summary>
		[DataMember(EmitDefaultValue = false, IsRequired = false)] 
		[Obsolete]
		private Histogram histogram;

		[DataMember] private ushort userMinPixelIntensity;

		[DataMember] private ushort userMaxPixelIntensity;

		/// <summary>
		/// True only for newly constructed instances. Data that lacks this member loads it as
		/// false.
		/// </summary>
		[DataMember (Order = 2)] private bool zeroIsTransparent = true;

		[DataMember (Order = 3)] private bool sourceZeroIsTransparent;

		[DataMember]
		private Dictionary<string, string> metaData = new Dictionary<string, string> ();

		[DataMember] private ObservableCollection<ColorMap> colorMaps = new ObservableCollection<ColorMap> ();

        [DataMember(Order = 4)] private bool saturationWarningEnabled;

        [DataMember(Order = 5)] private string lutName; 

		/// <summary>
		/// Nullable so a missing member can be told apart on load. OnDeserialized turns null into
		/// true.
		/// </summary>
		[DataMember (Order = 8)]  private bool? canBeStitched = true;

        /// <summary>
        /// Stored inverted so that the default false means selectable, including for data written
        /// without this member.
        /// </summary>
        [DataMember] private bool isNotSelectable;

		#endregion

		#region Constructors

		public ChannelDefinition ()
		{
		}

		#endregion
		
		public IReadOnlyDictionary<string, string> Metadata => metaData;

		/// <summary>
		/// Adds the key or overwrites its value. A null key throws, as with Dictionary.
		/// </summary>
		public void SetMetadata (string key, string value)
		{
			if (metaData.ContainsKey (key))
			{
				metaData[key] = value;
				return;
			}

			metaData.Add (key, value);
		}

		/// <summary>
		/// Raises Changed, which is separate from PropertyChanged. Within this class only the
		/// IsSelectable setter calls it.
		/// </summary>
		public void ApplyChanges ()
		{
			var handler = Changed;
			if (handler != null)
			{
				handler (this, EventArgs.Empty);
			}
		}

		public event EventHandler Changed;

		#region Properties

		/// <summary>
		/// Unique ID of this ChannelDefinition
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
		/// ChannelDefinitions are clustered together in ChannelGroups. If this guid is Guid.Empty then this ChannelDefinition has not been assigned to a ChannelGroup.
		/// </summary>
		public Guid GroupGuid
		{
			get
			{
				return groupGuid;
			}
			set
			{
				if (groupGuid != value)
				{
					groupGuid = value;
					OnPropertyChanged ("GroupGuid");
				}
			}
		}

		/// <summary>
		/// Name that is displayed on the LayerPanel. This string will be editable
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
		/// By default, this flag is false, meaning that if the image is Scaled and this ChannelDefinition.DisplayName gets set more than once, the DisplayName will change. But, you can call ChannelDefinition.LockDisplayName (), which will set this flag to true - which will get persisted - and thus any changes to DisplayName will create a new ChannelDefinition.
		/// </summary>
		public bool DisplayNameLocked
		{
			get
			{
				return displayNameLocked;
			}
			set
			{
				if (displayNameLocked != value)
				{
					displayNameLocked = value;
					OnPropertyChanged ("DisplayNameLocked");
				}
			}
		}

		/// <summary>
		/// For ordering the channels in the user interface. Lower numbers are shown at the top of the channel panel. Two channels may have the same order, in which case they are sorted alphabetically. Default is 0, which puts things on top, which puts them at the end of the order if they weren't loaded with an order property.
		/// </summary>
		public int DisplayOrder
		{
			get
			{
				return displayOrder;
			}
			set
			{
				if (displayOrder != value)
				{
					displayOrder = value;
					OnPropertyChanged ("DisplayOrder");
				}
			}
		}

		/// <summary>
		/// Default color that is shown in the Layers Panel when a channel is added
		/// </summary>
		public Color DisplayColor
		{
			get
			{
				return displayColor;
			}
			set
			{
				if (displayColor != value)
				{
					displayColor = value;
					OnPropertyChanged ("DisplayColor");
				}
			}
		}

		/// <summary>
		/// Default color for the channel on the canvas. This color is only taken into account if the colorSelection
		/// strategy is set to color all intensities.
		/// </summary>
		public Color IntensityColor
		{
			get
			{
				return intensityColor;
			}
			set
			{
				if (intensityColor != value)
				{
					intensityColor = value;
					OnPropertyChanged ("IntensityColor");
					var handler = IntensityColorChanged;
					if (handler != null)
					{
						handler (this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler IntensityColorChanged;

		/// <summary>
		/// Whether or not the channel should appear enabled in the Layers UI
		/// </summary>
		public bool IsVisible
		{
			get { return isVisible; }
			set
			{
				if (isVisible != value)
				{
					isVisible = value;
					OnPropertyChanged ("IsVisible");
					var handler = IsVisibleChanged;
					if (handler != null)
					{
						handler (this, EventArgs.Empty);
					}
				}
			}
		}


		public event EventHandler IsVisibleChanged;

		/// <summary>
		/// Determines whether this channel should be drawn additively to lower channels
		/// </summary>
		public bool IsAdditive
		{
			get { return isAdditive; }
			set
			{
				if (isAdditive != value)
				{
					isAdditive = value;
					// Turning additive on forces ZeroIsTransparent off, and that notification
					// fires before IsAdditive's. Turning additive off does not restore it.
					if (isAdditive)
					{
						// Stop ZeroIsTransparent
						ZeroIsTransparent = false;
					}
					OnPropertyChanged ("IsAdditive");
				}
			}
		}

		/// <summary>
		/// The transparency/ alpha of this channel, with 0 being fully transparent and 1 being fully opaque
		/// </summary>
		public double Opacity
		{
			get { return opacity; }
			set
			{
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta (value, opacity))
				{
					opacity = value;
					OnPropertyChanged ("Opacity");
				}
			}
		}

		/// <summary>
		/// The channel rendering object has a default Gamma of 50% which is equivalent to a Gamma of 1. Adjusting the channels Gamma is the equivalent to moving the slider on the histogram that looks like a triangle. Moving this slider to the left, causes the raw intensity values to be mapped to higher output values, and vice versa. 
		/// </summary>
		public double Gamma
		{
			get
			{
				return gamma;
			}
			set
			{
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta (value, gamma))
				{
					gamma = value;
					OnPropertyChanged ("Gamma");
				}
			}
		}

		/// <summary>
		/// Inverts the intensity of the channel
		/// </summary>
		public bool InvertIntensity
		{
			get
			{
				return invertIntensity;
			}
			set
			{
				if (invertIntensity != value)
				{
					invertIntensity = value;
					OnPropertyChanged ("InvertIntensity");
				}
			}
		}

		/// <summary>
		/// Calculates the histogram in a certain range, normally 2%-98%
		/// </summary>
		public Histogram Histogram
		{
			get
			{
				return histogram;
			}
			set
			{
				if (histogram != value)
				{
					histogram = value;
					OnPropertyChanged ("Histogram");
				}
			}
		}

		public ushort UserMinPixelIntensity
		{
			get
			{
				return userMinPixelIntensity;
			}
			set
			{
				if (userMinPixelIntensity != value)
				{
					userMinPixelIntensity = value;
					OnPropertyChanged ("UserMinPixelIntensity");
				}
			}
		}

		public ushort UserMaxPixelIntensity
		{
			get
			{
				return userMaxPixelIntensity;
			}
			set
			{
				if (userMaxPixelIntensity != value)
				{
					userMaxPixelIntensity = value;
					OnPropertyChanged ("UserMaxPixelIntensity");
				}
			}
		}

		public bool ZeroIsTransparent
		{
			get
			{
				return zeroIsTransparent;
			}
			set
			{
				if (zeroIsTransparent != value)
				{
					zeroIsTransparent = value;
					OnPropertyChanged ("ZeroIsTransparent");
				}
			}
		}

		public bool SourceZeroIsTransparent
		{
			get
			{
				return sourceZeroIsTransparent;
			}
			set
			{
				if (sourceZeroIsTransparent != value)
				{
					sourceZeroIsTransparent = value;
					OnPropertyChanged ("SourceZeroIsTransparent");
				}
			}
		}

		public ObservableCollection<ColorMap> ColorMaps => colorMaps;

        /// <summary>
        /// Determines if saturation point will be displayed as red
        /// </summary>
        public bool SaturationWarningEnabled
        {
            get
            {
                return saturationWarningEnabled;
            }
            set
            {
                if (saturationWarningEnabled != value)
                {
                    saturationWarningEnabled = value;
                    OnPropertyChanged("SaturationWarningEnabled");
                }
            }
        }

        /// <summary>
        /// Current LookUp table is stored here.
        /// </summary>
	    public string LookupTableName
	    {
	        get { return lutName; }
	        set
	        {
	            if (lutName != value)
	            {
	                lutName = value;
	                OnPropertyChanged("LookupTableName");
	            }
	        }
	    }

	    /// <summary>
        /// Determines if a given channel should be selectable by the user.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                return !isNotSelectable;
            }
            set
            {
                // Equality here means the stored negation matches the new value, which is exactly
                // when the visible value changes.
                if (isNotSelectable == value) // note inversion
                {
                    isNotSelectable = !value;
                    OnPropertyChanged("IsSelectable");
                    ApplyChanges();
                }
            }
        }

		public bool CanBeStitched
		{
			// Throws if canBeStitched is null. The initializer and OnDeserialized rule that out,
			// but CopyFrom copies the other instance's nullable unchanged.
			get { return canBeStitched.Value; }
			set
			{
				if (canBeStitched.Value != value)
				{
					canBeStitched = value;
					OnPropertyChanged("CanBeStitched");
				}
			}
		}
		#endregion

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

		public override string ToString ()
		{
			return DisplayName;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copies fields directly, so no PropertyChanged, IntensityColorChanged, IsVisibleChanged
		/// or Changed event is raised. Guid and histogram are not copied.
		/// </summary>
		public void CopyFrom(ChannelDefinition other)
		{
			this.groupGuid = other.groupGuid;
			this.displayName = other.displayName;
			this.displayNameLocked = other.displayNameLocked;
			this.lutName = other.lutName;
			this.displayOrder = other.displayOrder;
			this.displayColor = other.displayColor;
			this.intensityColor = other.intensityColor;
			this.isVisible = other.isVisible;
			this.isNotSelectable = other.isNotSelectable;
			this.isAdditive = other.isAdditive;
			this.opacity = other.opacity;
			this.gamma = other.gamma;
			this.invertIntensity = other.invertIntensity;
			this.userMinPixelIntensity = other.userMinPixelIntensity;
			this.userMaxPixelIntensity = other.userMaxPixelIntensity;
			this.zeroIsTransparent = other.zeroIsTransparent;
			this.sourceZeroIsTransparent = other.sourceZeroIsTransparent;
			this.saturationWarningEnabled = other.saturationWarningEnabled;
			this.canBeStitched = other.canBeStitched;

			// Only copy items, don't replace
			this.metaData.Clear();
			foreach (var item in other.metaData)
			    this.metaData.Add(item.Key, item.Value);

			if (other.colorMaps != null)
			{
				// A new collection replaces the old one, so handlers attached to the previous
				// ColorMaps collection see none of the copied items. Each map copies only its four
				// settings.
				this.colorMaps = new ObservableCollection<ColorMap>();
				foreach (var otherColorMap in other.colorMaps)
				{
					ColorMap colorMapCopy = new ColorMap()
					{
						Color = otherColorMap.Color,
						IsSolid = otherColorMap.IsSolid,
						UserMinPixelIntensity = otherColorMap.UserMinPixelIntensity,
						UserMaxPixelIntensity = otherColorMap.UserMaxPixelIntensity,
					};
					this.colorMaps.Add(colorMapCopy);
				}
			}
			else
				this.colorMaps = null;

		}

		/// <summary>
		/// The data contract serializer calls this during serialization. As a side effect it drops
		/// the in-memory histogram.
		/// </summary>
		[OnSerializing]
		internal void OnSerializingPrivate (StreamingContext context)
		{
			OnSerializing(context);
		}

		private void OnSerializing(StreamingContext context)
		{
			histogram = null;
		}

		[OnDeserialized]
		private void OnDeserialized (StreamingContext context)
		{
			// Deserialization skips the field initializer, so data without metadata would
			// otherwise leave this null.
			if(metaData == null)
			{
				metaData = new Dictionary<string, string> ();
			}

            if (!canBeStitched.HasValue)
            {
                canBeStitched = true;
            }
		}

		#endregion

		/// <summary>
		/// Creates a copy of the current instance.
		/// </summary>
		/// <returns>The copied properties (intentionally not a reference).</returns>
		public ChannelDefinition Copy()
		{
			var result = new ChannelDefinition();
			result.CopyFrom(this);
			return result;
		}

		/// <summary>
		/// Creates a copy of the current instance.
		/// </summary>
		/// <returns>The copied properties (intentionally not a reference).</returns>
		public object Clone()
		{
			return Copy();
		}
    }
}
