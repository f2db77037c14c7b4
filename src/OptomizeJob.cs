/*
 * Describes a serializable job tied to one tile layer and a project location. Equality and hash
 * code use only the tile layer's Guid, so jobs for the same layer are equal whatever their
 * ProjectLocation.
 */
using Rendario.Applications.Common;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
  [DataContract( IsReference = true )]
  public class OptomizeJob : JobBase
  {
    public OptomizeJob( string projectLocation, TileLayer tileLayer ) : base()
    {
      this.ProjectLocation = projectLocation;
      this.TileLayer = tileLayer;
    }

    [DataMember]
    public string ProjectLocation { get; set; }

    [DataMember]
    public TileLayer TileLayer { get; private set; }

    public override bool Equals( object obj )
    {
      var other = obj as OptomizeJob;
      // Both jobs need a non-null TileLayer, because its Guid is read without a check.
      return other != null && other.TileLayer.Guid == this.TileLayer.Guid;
    }

    public override int GetHashCode()
    {
      return this.TileLayer.Guid.GetHashCode();
    }
  }
}
