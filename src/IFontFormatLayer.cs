using Maps.Common.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Format the font
    /// </summary>
    public interface IFontFormatLayer 
    {
        /// <summary>
        /// The format of the font
        /// </summary>
        FontFormat FontFormat { get; set; }
    }
}
