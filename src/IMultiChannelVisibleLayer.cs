using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The two events fire only when the collections gain or lose items. Edits to an individual
    /// channel or group do not raise them.
    /// </summary>
    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
        /// <summary>
        /// Both collections are get-only, so callers change their contents rather than swapping in
        /// new instances.
        /// </summary>
        ObservableCollection<ChannelDefinition> ChannelDefinitions { get; }
        ObservableCollection<ChannelGroup> ChannelGroups { get; }

        /// <summary>
        /// Event handler invoked when the collection of channel definitions is
        /// changed (added or removed; NOT indicative of any individual channel changing)
        /// </summary>
        event System.EventHandler<System.Collections.Specialized.NotifyCollectionChangedEventArgs> ChannelsChanged;

        /// <summary>
        /// Event handler invoked when the collection of channel groups is
        /// changed (added or removed; NOT indicative of any individual channel group changing)
        /// </summary>
        event System.EventHandler<System.Collections.Specialized.NotifyCollectionChangedEventArgs> ChannelGroupsChanged;
    }
}
