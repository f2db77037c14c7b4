/*
 * Serializable bundle that pairs a tile layer with an application version and a plugin parameter
 * string, all as settable properties.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.DataTypes;
using Rendario.Common;

namespace Rendario.Applications.Perseus.Project
{
    [Serializable]
    public class TileLayerExport
    {
        public Version AppVersion { get; set; }
        public TileLayer TileLayer { get; set; }
        public string PluginParameters { get; set; }
    }
}
