/*
 * Holds one color mapping entry: a color, a solid flag and a ushort intensity range from
 * UserMinPixelIntensity to UserMaxPixelIntensity. Each setter stores the new value and raises
 * PropertyChanged with the property name only when the value differs, so bindings get no event
 * when an equal value is assigned again. Nothing ties the minimum to the maximum, so a minimum
 * above the maximum is kept as given. ChannelDefinition.CopyFrom copies all four properties into
 * new instances.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
	[DataContract (IsReference = true)]
	public class ColorMap : INotifyPropertyChanged
	{
		[DataMember]
		private Color color;

		[DataMember]
		private bool isSolid;

		[DataMember]
		private ushort userMinPixelIntensity;

		[DataMember]
		private ushort userMaxPixelIntensity;

		public Color Color
		{
			get
			{
				return color;
			}
			set
			{
				if (color != value)
				{
					color = value;
					this.OnPropertyChanged ("Color");
				}
			}
		}

		public bool IsSolid
		{
			get
			{
				return isSolid;
			}
			set
			{
				if (isSolid != value)
				{
					isSolid = value;
					this.OnPropertyChanged ("IsSolid");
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
					this.OnPropertyChanged ("UserMinPixelIntensity");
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
					this.OnPropertyChanged ("UserMaxPixelIntensity");
				}
			}
		}

		protected void OnPropertyChanged (string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler (this, new PropertyChangedEventArgs (propertyName));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public ColorMap ()
		{
		}
	}
}
