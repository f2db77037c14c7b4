/*
 * Keeps a layer's channel definitions and channel groups in observable collections. Changes to
 * either collection, or to any item in it, become property-change notifications and the
 * ChannelsChanged and ChannelGroupsChanged events. Initialize wires the collection handlers and
 * subscribes the items already present; from then on the collection handlers subscribe added items
 * and unsubscribe removed ones. After deserialization, missing collections are recreated, filled
 * from the deprecated collections when empty, and rewired through Initialize. AssignChannelsGuids
 * renews every guid while keeping definitions linked to their groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public abstract class MultiChannelVisibleLayer : VisibleLayerBase, IMultiChannelVisibleLayer
    {
        #region Data Members

        /// <summary>
        /// Serialized under a name that differs from the field; the initializer does not run on
        /// deserialization, so OnDeserialized replaces a null value.
        /// </summary>
        [DataMember(Name = "NewChannelDefinitions")]
        private ObservableCollection<ChannelDefinition> channelDefinitions = new ObservableCollection<ChannelDefinition>();

        [DataMember(Name = "NewChannelGroups")]
        private ObservableCollection<ChannelGroup> channelGroups = new ObservableCollection<ChannelGroup>();

        #endregion

        #region Construction

        protected MultiChannelVisibleLayer(bool createChannelDefinition)
            : this(Guid.NewGuid(), createChannelDefinition) { }

        /// <summary>
        /// The optional definition is added before Initialize attaches the collection handler, so
        /// it raises no ChannelDefinitions notification; the loop in Initialize subscribes it
        /// instead.
        /// </summary>
        protected MultiChannelVisibleLayer(Guid guid, bool createChannelDefinition)
            : base(guid)
        {
            if (createChannelDefinition)
            {
                ChannelDefinitions.Add(new ChannelDefinition());
            }

            Initialize();
        }

        private void Initialize()
        {
            // Register for collection changed events.
            channelDefinitions.CollectionChanged += ChannelDefinitions_CollectionChanged;
            foreach (var definition in ChannelDefinitions)
            {
                // Handle deserialized entries:
                definition.Changed += ChannelDefinition_Changed;
            }
            channelGroups.CollectionChanged += ChannelGroups_CollectionChanged;
            foreach (var group in channelGroups)
            {
                // Handle deserialized entries:
                group.PropertyChanged += ChannelGroup_PropertyChanged;
            }
        }


        #endregion // Construction

        #region Event Handling

        private void ChannelGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Register/Unregister for individual property change events.
            if (e.NewItems != null)
            {
                foreach (var o in e.NewItems)
                {
                    ((ChannelGroup)o).PropertyChanged += ChannelGroup_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (var o in e.OldItems)
                {
                    ((ChannelGroup)o).PropertyChanged -= ChannelGroup_PropertyChanged;
                }
            }

            // Raised for every collection change, after the item subscriptions have been updated.
            OnPropertyChanged("ChannelGroups");
            ChannelGroupsChanged?.Invoke(this, e);
        }

        private void ChannelGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A group that is no longer in the collection gives -1 and is ignored. For a group at
            // index 2 whose property P changes, the raised name is "ChannelGroups[2].P".
            var index = ChannelGroups.IndexOf((ChannelGroup)sender);
            if (index >= 0)
            {
                OnPropertyChanged(string.Format("ChannelGroups[{0}].{1}", index, e.PropertyName));
            }
        }

        private void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Register/Unregister for individual property change events.
            if (e.NewItems != null)
            {
                foreach (var o in e.NewItems)
                {
                    ((ChannelDefinition)o).Changed += ChannelDefinition_Changed;
                }
            }
            if (e.OldItems != null)
            {
                foreach (var o in e.OldItems)
                {
                    ((ChannelDefinition)o).Changed -= ChannelDefinition_Changed;
                }
            }

            OnPropertyChanged("ChannelDefinitions");
            ChannelsChanged?.Invoke(this, e);
        }

        private void ChannelDefinition_Changed(object sender, EventArgs e)
        {
            if (!channelDefinitions.Contains((ChannelDefinition)sender))
            {
                // Removed by a Reset, which names no old items.
                ((ChannelDefinition)sender).Changed -= ChannelDefinition_Changed;
                return;
            }
            // One fixed property name covers a change to any definition, without its index.
            OnPropertyChanged("ChannelDefinitions.ChangesApplied");
        }

        #endregion // Event Handling

        #region Methods

        /// <summary>
        /// Gives every definition and every group a new Guid, mapping old group guids to new ones
        /// so each definition's GroupGuid follows its group; Guid.Empty is left as is. For example,
        /// if group g1 becomes n1, a definition with GroupGuid g1 then gets n1. Two groups sharing
        /// a Guid make map.Add throw, and a definition naming the Guid of no group makes the lookup
        /// throw KeyNotFoundException.
        /// </summary>
        public virtual void AssignChannelsGuids()
        {
            if (channelDefinitions != null)
            {
                foreach (var definition in channelDefinitions)
                {
                    definition.Guid = Guid.NewGuid();
                }
            }

            if (channelGroups != null)
            {
                var map = new Dictionary<Guid, Guid>();
                foreach (var group in channelGroups)
                {
                    var newGuid = Guid.NewGuid();
                    map.Add(group.Guid, newGuid);
                    group.Guid = newGuid;
                }

                // Update the group guids within each channel definition.
                if (channelDefinitions != null)
                {
                    foreach (var definition in channelDefinitions)
                    {
                        if (definition.GroupGuid != Guid.Empty)
                        {
                            definition.GroupGuid = map[definition.GroupGuid];
                        }
                    }
                }
            }
        }

        protected override void OnDeserialized(StreamingContext context)
        {
            // Base handling runs first. The deprecated collections are copied only when the
            // current definitions are empty, groups come along only together with definitions, and
            // both deprecated fields are cleared either way.
            base.OnDeserialized(context);

            if (channelDefinitions == null)
            {
                channelDefinitions = new ObservableCollection<ChannelDefinition>();
            }

            if (channelGroups == null)
            {
                channelGroups = new ObservableCollection<ChannelGroup>();
            }

            if (channelDefinitions.Count == 0 && deprecated_ChannelDefinitions != null)
            {
                // Copy all items.
                foreach (var definition in deprecated_ChannelDefinitions)
                {
                    channelDefinitions.Add(definition);
                }
                if (deprecated_ChannelGroups != null)
                    foreach (var group in deprecated_ChannelGroups)
                    {
                        channelGroups.Add(group);
                    }
            }
            deprecated_ChannelGroups = null;
            deprecated_ChannelDefinitions = null;

            // Runs after the copying, so the migrated items raise no collection notifications but
            // are still subscribed by the loops in Initialize; a deserialized instance had no
            // subscriptions yet because its constructor did not run.
            Initialize();
        }

        #endregion // Methods

        #region Properties

        /// <summary>
        /// Gets the collection of channel definitions in this multi-channel layer.
        /// </summary>
        public ObservableCollection<ChannelDefinition> ChannelDefinitions
        {
            get
            {
                return channelDefinitions;
            }
        }

        /// <summary>
        /// Gets the list of channel groups created in this layer.
        /// </summary>
        public ObservableCollection<ChannelGroup> ChannelGroups
        {
            get
            {
                return channelGroups;
            }
        }

        #endregion // Properties

        #region Events

        /// <summary>
        /// Raised when the collection of ChannelDefinitions or an existing ChannelDefinition has changed in this layer.
        /// </summary>
        public event EventHandler<NotifyCollectionChangedEventArgs> ChannelsChanged;

        /// <summary>
        /// Raised when the collection of ChannelGroups or a ChannelGroup has changed in this layer.
        /// </summary>
        public event EventHandler<NotifyCollectionChangedEventArgs> ChannelGroupsChanged;

        #endregion // Events
    }
}
