/*
 * Joins the shared tile layer job and query job contracts with IJob and change notification, and
 * binds each job to a TileLayer.
 */
using Maps.Common.PerseusBase;
using System.ComponentModel;
using ITileLayerJobCommon = Maps.Common.PerseusBase.ITileLayerJob;
using IQueryTileLayerJobCommon = Maps.Common.PerseusBase.IQueryTileLayerJob;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerJob : IJob, INotifyPropertyChanged, ITileLayerJobCommon, IQueryTileLayerJobCommon
    {
        TileLayer TileLayer { get; }
    }
}
