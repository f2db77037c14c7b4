// Stand-in for the parts of WPF's PresentationCore that the project uses (Mono has no PresentationCore):
// colours, pixel formats and transforms in System.Windows.Media, the mouse cursor in System.Windows.Input.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace System.Windows.Media
{
    [DataContract]
    public struct Color : IEquatable<Color>
    {
        [DataMember]
        public byte A { get; set; }

        [DataMember]
        public byte R { get; set; }

        [DataMember]
        public byte G { get; set; }

        [DataMember]
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

        public override bool Equals(object obj) => obj is Color && Equals((Color)obj);

        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

        public static bool operator ==(Color a, Color b) => a.Equals(b);

        public static bool operator !=(Color a, Color b) => !a.Equals(b);
    }

    public static class Colors
    {
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);

        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }

    /// <summary>A pixel format, known by its name (as WPF writes it).</summary>
    [DataContract]
    [TypeConverter(typeof(PixelFormatConverter))]
    public struct PixelFormat : IEquatable<PixelFormat>
    {
        [DataMember]
        private string name;

        internal PixelFormat(string name)
        {
            this.name = name;
        }

        public override string ToString() => name ?? "Default";

        public bool Equals(PixelFormat other) => ToString() == other.ToString();

        public override bool Equals(object obj) => obj is PixelFormat && Equals((PixelFormat)obj);

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(PixelFormat a, PixelFormat b) => a.Equals(b);

        public static bool operator !=(PixelFormat a, PixelFormat b) => !a.Equals(b);
    }

    public static class PixelFormats
    {
        public static PixelFormat Gray8 => new PixelFormat("Gray8");

        public static PixelFormat Gray16 => new PixelFormat("Gray16");
    }

    /// <summary>Reads a pixel format back from the name PixelFormat.ToString() gives.</summary>
    public class PixelFormatConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            switch (value as string)
            {
                case "Default": return default(PixelFormat);
                case "Gray8": return PixelFormats.Gray8;
                case "Gray16": return PixelFormats.Gray16;
                default: throw new NotSupportedException("Unknown pixel format: " + value);
            }
        }
    }

    /// <summary>A 2-D transform given by its matrix.</summary>
    public abstract class Transform
    {
        public abstract Matrix Value { get; }

        public bool TryTransform(Point inPoint, out Point result)
        {
            result = Value.Transform(inPoint);
            return true;
        }
    }
}

namespace System.Windows.Input
{
    public sealed class Cursor
    {
        internal Cursor()
        {
        }
    }

    public static class Cursors
    {
        public static readonly Cursor AppStarting = new Cursor();
    }

    /// <summary>The mouse of the host's user interface; this stand-in has no cursor to show and drops the one that is set.</summary>
    public static class Mouse
    {
        public static Cursor OverrideCursor
        {
            set { }
        }
    }
}
