/*
 * Declares the contract every project layer shares: a Guid identity plus a settable ParentGuid,
 * display name, opacity, visibility, tree view state, permissions, file path and metadata, with
 * change notification through INotifyPropertyChanged.
 */
using Maps.Plugins.DataTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Project
{

    public interface ILayer : INotifyPropertyChanged
    {
        /// <summary>
        /// Call parent layer visibility to update actual visisbility, not just parent visibility.
        /// </summary>
        /// <param name="parentReallyVisible"></param>
        void UpdateVisibilityFromParent(bool parentReallyVisible);
        /// <summary>
        /// Guid has no setter on this interface, so this call is its only way to give a layer a new
        /// identity.
        /// </summary>
        void AssignNewGuid();
        Guid ParentGuid { get; set; }
        Guid Guid { get; }
        string DisplayName { get; set; }
        double Opacity { get; set; }
        bool Visible { get; set; }
        /// <summary>
        /// Read-only here, so callers change it only through UpdateVisibilityFromParent.
        /// </summary>
        bool ParentVisible { get; }
        bool HiddenInTreeview { get; set; }
        bool IsSelected { get; set; }
        bool IsExpanded { get; set; }
        LayerPermission Permissions { get; set; }
        string ProjectFileSystemPath { get; set; }
        IDictionary<string, string> Metadata { get; }
    }
}
