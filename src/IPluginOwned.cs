using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Plugin that owns this layer. Used for drawing.
    /// </summary>
    public interface IPluginOwned
    {
        /// <summary>
        /// Identifies the owning plugin by Guid so drawing can find it.
        /// </summary>
        Guid PluginGuid { get; set; }
    }
}
