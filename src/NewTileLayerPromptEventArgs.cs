/*
 * Carries the suggested name and manager into a prompt for a new tile layer and brings the answer
 * back through settable properties; NewTileLayerPromptResults holds the same answer as a read-only
 * value.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class NewTileLayerPromptEventArgs : EventArgs
    {
        #region Construction

        public NewTileLayerPromptEventArgs(string initialName, ITileLayerManager initialManager)
        {
            InitialTileLayerName = initialName;
            InitialTileLayerManager = initialManager;
        }

        #endregion // Construction

        #region Coordination

        public string InitialTileLayerName { get; private set; }

        public ITileLayerManager InitialTileLayerManager { get; private set; }


        /// <summary>
        /// Set by whoever handles the prompt; together with the three properties below it forms the
        /// answer.
        /// </summary>
        public bool Ok { get; set; }

        public string TileLayerName { get; set; }

        public TileSetTemplate TileSetTemplate { get; set; }

        public ITileLayerManager TileLayerManager { get; set; }

        #endregion // Coordination
    }

    public class NewTileLayerPromptResults
    {
        /// <summary>
        /// Read-only after construction; the values are stored as given, without checks.
        /// </summary>
        public NewTileLayerPromptResults(bool ok, string tileLayerName, 
            ITileLayerManager tileLayerManager, TileSetTemplate tileSetTemplate)
        {
            Ok = ok;
            TileLayerName = tileLayerName;
            TileLayerManager = tileLayerManager;
            TileSetTemplate = tileSetTemplate;
        }

        public bool Ok { get; private set; }

        public string TileLayerName { get; private set; }

        public ITileLayerManager TileLayerManager { get; private set; }

        public TileSetTemplate TileSetTemplate { get; private set; }
    }
}
