/*
 * Walks a layer group tree depth-first, setting each layer's and nested group's ParentGuid to the
 * Guid of the group that directly holds it.
 */
using System;

namespace Rendario.Applications.Perseus.Project
{
  public static class ParentLayerHelper
  {
    public static void SetParentGuids( ILayerGroup layerGroup )
    {
      foreach( ILayer layer in layerGroup.Layers )
      {
        ILayerGroup subGroup = layer as ILayerGroup;
        if( null != subGroup )
        {
          subGroup.ParentGuid = layerGroup.Guid;

          SetParentGuids( subGroup );
        }
        else
        {
          layer.ParentGuid = layerGroup.Guid;
        }
      }
    }
  }
}
