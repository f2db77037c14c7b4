using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
	/// <summary>
	/// Data that can be used to reproduce the location of an annotation.
	/// </summary>
	[DataContract(IsReference = true)]
	public class AnnotationLayerMicroscopeData
	{
		/// <summary>
		/// The Guid of the plugin that created this area
		/// </summary>
		[DataMember]
        public Guid PluginGuid { get; set; }

		/// <summary>
		/// Name of the computer that recorded this layer.Useful if the plugin can only operate the microscope interface on a certain computer. 
		/// </summary>
		[DataMember]
        public string ComputerName { get; set; }

		/// <summary>
		/// Name of the microscope.  Useful if the plugin can only operate on a certain model of microscope or if multiple microscopes are connected to the computer.
		/// </summary>
		[DataMember]
        public string MicroscopeModel { get; set; }

		/// <summary>
		/// Version of the microscope.  May be useful if the plugin only works with certain microscope models.
		/// </summary>
		[DataMember]
        public Version MicroscopeVersion { get; set; }

		/// <summary>
		/// Version of the microscope program used when this annotation was created.
		/// </summary>
		[DataMember]
        public Version ApplicationVersion { get; set; }

		/// <summary>
		/// Microscope focus when this layer was recorded.
		/// </summary>
		[DataMember]
		public Length? Focus { get; set; }
	}
}
