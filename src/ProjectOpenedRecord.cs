/*
 * A serializable record of one opening of a project: the computer, microscope model and version,
 * application version, plugin, and when it happened.
 */
using Rendario.Applications.Perseus.Base;
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class ProjectOpenedRecord
    {
        [DataMember]
        public string ComputerName { get; set; }

        /// <summary>
        /// Marked obsolete as an error, so code cannot use it, but it keeps its DataMember so the
        /// serializer still reads and writes it.
        /// </summary>
        [Obsolete("Use PluginGuid instead.", true)]
        [DataMember]
        public MicroscopePlatform MicroscopePlatform { get; set; }

        [DataMember]
        public string MicroscopeModel { get; set; }

        [DataMember]
        public Version MicroscopeVersion { get; set; }

        [DataMember]
        public Version ApplicationVersion { get; set; }

        [DataMember]
        public DateTime DateTime { get; set; }

        [DataMember]
        public Guid PluginGuid { get; set; }
    }
}
