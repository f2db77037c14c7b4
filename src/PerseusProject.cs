using System;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A Perseus project: a folder on disk that holds the data of its layers. Each layer keeps its data in the
    /// folder named by its ProjectFileSystemPath and its metadata in the folder named by its Guid.
    /// </summary>
    public class PerseusProject : IProject
    {
        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
        }

        /// <summary>
        /// Gets the folder of the project.
        /// </summary>
        public string FileSystemLocation { get; }

        /// <summary>
        /// Gets the folder of the layer's metadata, relative to the project folder.
        /// </summary>
        public static string GetMetadataLocation(ILayer layer)
        {
            // The folder name is the Guid, so a layer with a new Guid (for example an imported
            // copy) gets a separate metadata folder.
            return layer.Guid.ToString();
        }

        /// <summary>
        /// Gets the project-relative path of the data of a layer with the given display name.
        /// </summary>
        public static string GetProjectFileSystemPath(string displayName)
        {
            // The path is the display name unchanged, so a unique name also gives the starting
            // path.
            return displayName;
        }

        /// <summary>
        /// Gets the absolute folder of the layer's data.
        /// </summary>
        public string GetLayerFolderPath(ILayer layer)
        {
            return Path.Combine(FileSystemLocation, layer.ProjectFileSystemPath);
        }

        /// <summary>
        /// Renames the layer so that no other layer of the group has its name ("name (2)", "name (3)", ...).
        /// With <paramref name="assignFileSystemPath"/> the layer also gets a data path that no other layer of
        /// the group and nothing in the project folder uses yet.
        /// </summary>
        public void AssignUniqueLayerName(ILayerGroup layerGroup, ILayer layer, bool assignFileSystemPath)
        {
            var baseName = layer.DisplayName;
            var name = baseName;
            // Names are compared ignoring case, and the suffix is always added to the base name.
            // If "Scan" and "Scan (2)" are taken, the result is "Scan (3)".
            for (var i = 2; layerGroup.Layers.Any(other => other != layer && string.Equals(other.DisplayName, name, StringComparison.InvariantCultureIgnoreCase)); i++)
            {
                name = $"{baseName} ({i})";
            }
            layer.DisplayName = name;

            if (assignFileSystemPath)
            {
                var path = GetProjectFileSystemPath(name);
                // The suffix goes onto the already unique name. For example, "Scan (2)" with a
                // folder of that name on disk becomes "Scan (2) (2)".
                for (var i = 2; IsPathInUse(layerGroup, layer, path); i++)
                {
                    path = GetProjectFileSystemPath($"{name} ({i})");
                }
                layer.ProjectFileSystemPath = path;
            }
        }

        private bool IsPathInUse(ILayerGroup layerGroup, ILayer layer, string path)
        {
            var fullPath = Path.Combine(FileSystemLocation, path);
            // A path counts as used if a folder or a file exists there, or if another layer of the
            // group has it, ignoring case.
            return Directory.Exists(fullPath) || File.Exists(fullPath)
                || layerGroup.Layers.Any(other => other != layer && string.Equals(other.ProjectFileSystemPath, path, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
