using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Arguments for the event fired when a layer is being removed from <see cref="PerseusProject"/>.
    /// </summary>
    public class LayerBeingRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the <see cref="ILayer"/> being removed.
        /// </summary>
        public ILayer Layer { get; set; }
    }
}
