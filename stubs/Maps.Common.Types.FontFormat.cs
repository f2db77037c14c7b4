// Stand-in for Maps.Common.Types.FontFormat: the text style of a layer's notes, which tells when it changes.
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Maps.Common.Types
{
    /// <summary>Font family and size in points; each change raises PropertyChanged with the property's name.</summary>
    [DataContract]
    public class FontFormat : INotifyPropertyChanged
    {
        [DataMember]
        private string fontFamily;

        [DataMember]
        private double fontSize;

        public FontFormat(string fontFamily, double fontSize)
        {
            this.fontFamily = fontFamily;
            this.fontSize = fontSize;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FontFamily
        {
            get => fontFamily;
            set => Set(ref fontFamily, value, nameof(FontFamily));
        }

        public double FontSize
        {
            get => fontSize;
            set => Set(ref fontSize, value, nameof(FontSize));
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
