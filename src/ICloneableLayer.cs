using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Threading;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A layer that can be cloned (copied) into another project.
    /// Cloning cannot be done trivially because resources must first be loaded.
    /// </summary>
    public interface ICloneableLayer
    {
        /// <summary>
        /// Both projects are passed because resources must be loaded from the source before the
        /// copy joins targetGroup.
        /// </summary>
        ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken);
        /// <summary>
        /// Reports clone progress as a double.
        /// </summary>
        event EventHandler<EventArgs<double>> CloneProgressChanged;
    }
}
