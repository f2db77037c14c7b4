/*
 * Serializable, observable template that holds a tile layer and plugin settings. It stores default
 * and factory flags, an app version, a Guid identity, a display name and a mode. It also keeps a
 * serialized processing-plugin string and per-plugin serialized strings keyed by plugin Guid.
 * Changes inside the tile layer, or inside a plugin parameters object that implements
 * INotifyPropertyChanged, are re-raised with a prefix such as "TileLayer." so one subscriber sees
 * nested edits. Live external plugin parameter objects are kept in a dictionary that is not
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class TileSetTemplate : INotifyPropertyChanged
    {
        public static readonly string DefaultTemplateName = "Factory Template";

        /// <summary>
        /// A new template gets a fresh Guid, while the other constructor lets a caller keep an
        /// existing identity.
        /// </summary>
        public TileSetTemplate()
        {
            Guid = Guid.NewGuid();
        }

        public TileSetTemplate(Guid guid)
        {
            Guid = guid;
        }

        #region Fields

        /// <summary>
        /// Members with an Order are written after the unordered ones in the data contract, so
        /// changing these values changes the serialized layout.
        /// </summary>
        [DataMember(Order = 2)]
        bool isDefault;

        [DataMember(Order = 3)]
        bool isFactory; 

        [DataMember]
        Version appVersion;

        [DataMember]
        TileLayer tileLayer;

        [DataMember]
        Guid guid;

        [DataMember]
        string displayName;

        /// <summary>
        /// This is a serialized string for the processing plugin. May be outdated if PluginParametersObject is not null.
        /// </summary>
        [DataMember]
        string serializedPluginParameters;

        [DataMember]
        string mode;

        /// <summary>
        /// This should be set and used by our hosting code. Factory templates shouldn't have serialized plugin parameters. 
        /// </summary>
        [DataMember(Order=4)]
        Dictionary<Guid, string> serializedExternalPluginParameters = new Dictionary<Guid, string>();

        /// <summary>
        /// Not a DataMember, so live parameter objects are never serialized. OnDeserialized
        /// replaces it with an empty dictionary, because field initializers do not run during
        /// data-contract deserialization.
        /// </summary>
        Dictionary<Guid, object> externalPluginParameters = new Dictionary<Guid, object>();
        
        /// <summary>
        /// If this value is not null, PluginParametersObject.Serialize().ToString() should be set to SerializedPluginParameters
        /// </summary>
        object pluginParametersObject;
        
        #endregion

        #region Properties

        public bool IsDefault
        {
            get => isDefault;
            set
            {
                // Assigning an equal value raises nothing, and every setter in this class follows
                // that pattern.
                if (isDefault != value)
                {
                    isDefault = value;
                    OnPropertyChanged("IsDefault");
                }
            }
        }

        public bool IsFactory
        {
            get => isFactory;
            set
            {
                if (isFactory != value)
                {
                    isFactory = value;
                    OnPropertyChanged("IsFactory");
                }
            }
        }

        public Version AppVersion
        {
            get => appVersion;
            set
            {
                if (appVersion != value)
                {
                    appVersion = value;
                    OnPropertyChanged("AppVersion");
                }
            }
        }

        /// <summary>
        /// Swapping layers moves the forwarding subscription from the old layer to the new one, so
        /// the old layer's changes stop being relayed.
        /// </summary>
        public TileLayer TileLayer
        {
            get => tileLayer;
            set
            {
                if (tileLayer != value)
                {
                    if (tileLayer != null)
                        tileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                    tileLayer = value;
                    if (tileLayer != null)
                        tileLayer.PropertyChanged += TileLayer_PropertyChanged;
                    OnPropertyChanged("TileLayer");
                }
            }
        }

        public Guid Guid
        {
            get => guid;
            set
            {
                if (guid != value)
                {
                    guid = value;
                    OnPropertyChanged("Guid");
                }
            }
        }

        public string DisplayName
        {
            get => displayName;
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public string SerializedPluginParameters
        {
            get => serializedPluginParameters;
            set
            {
                if (serializedPluginParameters != value)
                {
                    serializedPluginParameters = value;
                    OnPropertyChanged("SerializedPluginParameters");
                }
            }
        }

        public string Mode
        {
            get => mode;
            set
            {
                if (mode != value)
                {
                    mode = value;
                    OnPropertyChanged("Mode");
                }
            }
        }

        /// <summary>
        /// Replacing the whole dictionary notifies, but adding entries to or removing them from the
        /// existing one does not.
        /// </summary>
        public Dictionary<Guid, string> SerializedExternalPluginParameters
        {
            get => serializedExternalPluginParameters;
            set
            {
                if (serializedExternalPluginParameters != value)
                {
                    serializedExternalPluginParameters = value;
                    OnPropertyChanged("SerializedExternalPluginParameters");
                }
            }
        }

        /// <summary>
        /// The setter is private. Entries change through AddOrUpdateExternallParameters and
        /// RemoveExternallParameters, which raise the notification themselves because the
        /// dictionary reference stays the same.
        /// </summary>
        public Dictionary<Guid, object> ExternalPluginParameters
        {
            get => externalPluginParameters;
            private set
            {
                if (externalPluginParameters != value)
                {
                    externalPluginParameters = value;
                    OnPropertyChanged("ExternalPluginParameters");
                }
            }
        }

        public object PluginParametersObject
        {
            get => pluginParametersObject;
            set
            {
                if (pluginParametersObject != value)
                {
                    // Only objects that implement INotifyPropertyChanged are hooked; others are
                    // stored without any forwarding.
                    if (pluginParametersObject != null && pluginParametersObject is INotifyPropertyChanged)
                    {
                        ((INotifyPropertyChanged)pluginParametersObject).PropertyChanged -= PluginParametersObject_PropertyChanged;
                    }

                    pluginParametersObject = value;
                    
                    if (pluginParametersObject != null && pluginParametersObject is INotifyPropertyChanged)
                    {
                        ((INotifyPropertyChanged)pluginParametersObject).PropertyChanged += PluginParametersObject_PropertyChanged;
                    }

                    OnPropertyChanged("PluginParametersObject");
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Indexer assignment adds a new Guid or overwrites an existing entry, and the notification
        /// fires even when the value is unchanged.
        /// </summary>
        public void AddOrUpdateExternallParameters(Guid pluginGuid, object parameters)
        {
            ExternalPluginParameters[pluginGuid] = parameters;
            OnPropertyChanged("ExternalPluginParameters");
        }
        /// <summary>
        /// Removing a Guid that is not present changes nothing in the dictionary but still raises
        /// the notification.
        /// </summary>
        public void RemoveExternallParameters(Guid pluginGuid)
        {
            ExternalPluginParameters.Remove(pluginGuid);
            OnPropertyChanged("ExternalPluginParameters");
        }

        /// <summary>
        /// Prefixing the layer's property name lets subscribers tell a nested change apart from one
        /// on the template itself.
        /// </summary>
        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("TileLayer." + e.PropertyName);
        }

        private void PluginParametersObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("PluginParametersObject." + e.PropertyName);
        }

        /// <summary>
        /// Deserialization fills the tileLayer field directly and bypasses the TileLayer setter, so
        /// the forwarding subscription is attached here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (TileLayer != null)
                TileLayer.PropertyChanged += TileLayer_PropertyChanged;
            ExternalPluginParameters = new Dictionary<Guid, object>();
        }

        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        } 
        #endregion

        /// <summary>
        /// Returns the display name, so it is null until a name has been set.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
        
    }
}
