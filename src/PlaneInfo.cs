/*
 * Serializable description of one plane, made of a label, an optional depth and an optional
 * position. It is exposed to plugins through IPlaneInfo by converting between the base and plugin
 * value types on each get and set.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.DataTypes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [Serializable]
    [DataContract(IsReference = true)]
    public class PlaneInfo : IPlaneInfo
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public Length? Depth { get; set; }

        /// <summary>
        /// This should have been PlanePosition, but the cat is already out of the bag
        /// </summary>
        [DataMember(Order = 1)]
        public Position? Position { get; set; }

        public LengthValue PlaneDepth 
        {
             // An unset depth is reported to plugins as Length.Empty rather than as null.
             get => (Depth ?? Length.Empty).ToPluginType(); 
             set { Depth = value.ToBaseType(); } 
        }

        PositionValue IPlaneInfo.PlanePosition 
        {
             // An unset position is converted from the default Position.
             get => Position.GetValueOrDefault().ToPluginType(); 
             set { Position = value.ToBaseType(); } 
        }

    }
}
