/*
 * A plugin-owned layer that holds child layers in a change-notifying collection.
 */
using Maps.Plugins.Interfaces;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerGroup : ILayer, IPluginOwned
    {
        ObservableCollection<ILayer> Layers { get; }
        string MetaDataLocation { get; set; }
    }
}
