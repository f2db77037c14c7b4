/*
 * Describes a deep-focus job on one tile layer. The constructor stores the layer and gives the job
 * a fresh Guid. DisplayName and TileLayerGuid are read from the layer on each access, so a null
 * layer makes them throw. The job needs no microscope, can always be started, and contains only
 * its layer's Guid.
 */
using System;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base;

namespace Rendario.Applications.Perseus.Project
{
	[DataContract(IsReference = true)]
	public class DeepFocusJob : ProjectBaseJob, ITileLayerJob
	{
		#region IJob Implementation
		
		public string DisplayName
		{
			get
			{
				return "Deep focus on " + TileLayer.DisplayName;
			}
		}

		public Guid Guid { get; private set; }

		public bool UsesMicroscope
		{
			get { return false; }
		}

		public bool Contains(Guid layerGuid)
		{
			return layerGuid == TileLayerGuid;
		}

		public bool ContainsAnotherLayerExcept(Guid layerGuid)
		{
			return false;
		}

		#endregion
		
		#region ProjectBaseJob overrides

		public override bool CanBeStarted
		{
			get
			{
				return true;
			}
		}

		#endregion

		#region ITileLayerJob Implementation
		
		public DeepFocusJob(TileLayer tileLayer)
		{
			TileLayer = tileLayer;
			Guid = Guid.NewGuid();
		}
		

		public Guid TileLayerGuid { get { return TileLayer.Guid; } }
		
		public TileLayer TileLayer { get; private set; }
		#endregion
	}
}
