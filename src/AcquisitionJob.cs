/*
 * Represents a microscope acquisition job for one tile layer, serialized as a data contract with
 * reference tracking. The layer is fixed at construction, and its Guid feeds both the display
 * name's target and the Contains check.
 */
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.PerseusBase;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
	[DataContract(IsReference = true)]
	public class AcquisitionJob : ProjectBaseJob, ITileLayerJob, IJob, INotifyPropertyChanged, Maps.Common.PerseusBase.ITileLayerJob, IQueryTileLayerJob
	{
		[DataMember]
		public Guid Guid { get; private set; }

		public AcquisitionJob(TileLayer layer)
		{
			TileLayer = layer;
			Guid = Guid.NewGuid();
		}

		public string DisplayName => "Acquire: " + TileLayer.DisplayName;

		public bool UsesMicroscope => true;

		[DataMember]
		public long DataSpaceNeeded { get; private set; }

		[DataMember]
		public TileLayer TileLayer { get; private set; }
		public Guid TileLayerGuid => TileLayer.Guid;

		public bool Contains(Guid layerGuid)
		{
			return TileLayerGuid == layerGuid;
		}

		public bool ContainsAnotherLayerExcept(Guid layerGuid)
		{
			// The job holds only one layer, so no other layer is ever contained.
			return false;
		}
	}
}
