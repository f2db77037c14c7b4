using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.LargeImage;
using Maps.Common.Utils;
using Maps.Plugins.DataTypes;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Serializable class representing the data of a large image layer.
    /// </summary>
    [DataContract(IsReference = true)]
    public class LargeImageLayer : ImageLayerBase, ICloneableLayer
    {
        #region Data Members

        /// <summary>
        /// Underlying bitmap used to display image in this layer.
        /// </summary>
        private ILargeImage largeImage;

        private double cloneTotalProgress;

        #endregion // Data Members

        #region Enumerations

        /// <summary>
        /// Enum values of the enum that indicates where an imported image came from.
        /// </summary>
        public enum ImageSource
        {
            /// <summary>
            /// No Imported as NavCam
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Manually imported by user
            /// </summary>
            Import,

            /// <summary>
            /// NavCam 2.0 snapshot
            /// </summary>
            NavCam
        };

        #endregion // Enumerations

        #region Properties

        /// <summary>
        /// Gets or sets the file name associated with this layer.
        /// </summary>
        [DataMember]
        public string Filename { get; set; }

        /// <summary>
        /// Gets or sets the file system path of the layer data. This is a relative path to the FileSystemLocation of the PerseusProject.
        /// </summary>
        public override string ProjectFileSystemPath
        {
            get
            {
                return base.ProjectFileSystemPath;
            }

            set
            {
                // Setting the path also overwrites Filename, so Filename always mirrors the last
                // path set, including the placeholder guid string the constructors assign.
                base.ProjectFileSystemPath = value;
                Filename = value;
            }
        }

        /// <summary>
        /// Where this image was imported from (NavCam...)
        /// </summary>
        [DataMember]
        public ImageSource Source { get; set; }

        /// <summary>
        /// Stays null when the layer is built from a guid alone, and after UnloadImageContent. The
        /// field is not marked as a data member.
        /// </summary>
        public ILargeImage LargeImage
        {
            get
            {
                return largeImage;
            }

            private set
            {
                if (this.largeImage != value)
                {
                    this.largeImage = value;
                }
            }
        }

        /// <summary>
        /// Gets underlying Image.
        /// </summary>
        public override Image Image
        {
            get
            {
                // This layer never exposes a System.Drawing image; pixel data is reached through
                // LargeImage.
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the vertical width of a single field (tile) in this layer.
        /// </summary>
        [DataMember]
        public Length VerticalFieldWidth { get; set; }

        /// <summary>
        /// For this layer the total vertical field width is the single field width.
        /// </summary>
        public override Length TotalVfw { get { return VerticalFieldWidth; } }

        #endregion // Properties

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="LargeImageLayer"/> class.
        /// </summary>
        public LargeImageLayer() : this(Guid.NewGuid()) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="LargeImageLayer"/> class with given guid.
        /// This constructor is called when importing (binary) PerseusProject or PerseusPlugin (guid is saved with them).
        /// </summary>
        /// <param name="guid">The unique identifier of this layer.</param>
        public LargeImageLayer(Guid guid)
            : base(guid)
        {
            // ProjectFileSystemPath gets overwritten when loading.
            // This value is here to keep the layer in a valid state before loading.
            ProjectFileSystemPath = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LargeImageLayer"/> class.
        /// </summary>
        /// <param name="fullPath">The full file path.</param>
        public LargeImageLayer(string fullPath)
            : this("", fullPath)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LargeImageLayer"/> class.
        /// </summary>
        /// <param name="baseLocation">The base location.</param>
        /// <param name="filename">The filename.</param>
        public LargeImageLayer(string baseLocation, string filename)
            : this(baseLocation, filename, Guid.NewGuid())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LargeImageLayer"/> class
        /// with the given guid.
        /// This constructor is called when creating a LargeImage layer from an image file.
        /// </summary>
        /// <param name="baseLocation">The base location.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="guid">The unique identifier of this layer.</param>
        /// <exception cref="System.IO.FileNotFoundException">File name given cannot be found</exception>
        public LargeImageLayer(string baseLocation, string filename, Guid guid)
            : base(guid)
        {
            // Get full filespec that corresponds to the one given.
            string fileFullPath = GetFullImagePath(baseLocation, filename);

            // If nothing found -- exception.
            if (!File.Exists(fileFullPath))
            {
                throw new FileNotFoundException("File name given cannot be found", fileFullPath);
            }

            // Initialize by default file name without extension.
            DisplayName = Path.GetFileNameWithoutExtension(filename);

            // ProjectFileSystemPath gets overwritten when layer gets added to project. 
            // This value is here to keep the layer in a valid state before being added to a project.
            ProjectFileSystemPath = Guid.NewGuid().ToString();

            // location on the stage X & Y
            StagePosition = new Position
            {
                X = new Rendario.Common.Quantities.Length(0.0),
                Y = new Rendario.Common.Quantities.Length(0.0)
            };

            // width of FOV against actual stage dimensions
            HorizontalFieldWidth = new Length(1.0, LinearUnit.Millimeters);
            // LargeImage must be loaded here, because the aspect ratio below reads its Width and
            // Height.
            LoadImage(fileFullPath);

            // calculate Y-Width of field to maintain aspect ratio
            double aspectRatio = (double)LargeImage.Width / LargeImage.Height;
            // VerticalFieldWidth keeps the pixel aspect ratio. A 4000 x 3000 image gives a ratio
            // of 1.333, so with a 1 mm horizontal field the vertical field is 0.75 mm.
            VerticalFieldWidth = HorizontalFieldWidth / aspectRatio;
        }

        #endregion // Construction

        #region Methods

        /// <summary>
        /// Load Image from file
        /// </summary>
        /// <param name="fullFilePath"> full file path of the image </param>
        private void LoadImage(string fullFilePath)
        {
            // A prefix test so that both ".tif" and ".tiff" take the TIFF path. TIFF images are
            // recoded to 8 bit, ".raw" files go to a LargeStreamImage, and every other extension
            // is decoded through System.Drawing.
            if (Path.GetExtension(fullFilePath).ToLowerInvariant().StartsWith(".tif")) // .tiff etc.
            {
                // Metadata is read before the pixels, from the same file.
                TryReadRendarioImageMetadata(fullFilePath);

                // bitmap image layers are 8 bit
                using (var tiffReader = new TiffFileReader(fullFilePath))
                {
                    var image = RecodeTo8Bit(tiffReader.Read());
                    LargeImage = new LargeRawImage(image);
                }
            }
            else
            {
                if (Path.GetExtension(fullFilePath).ToLower().StartsWith(".raw"))
                {
                    LargeImage = LargeStreamImage.CreateFrom(fullFilePath);
                }
                else
                {
                    // The using disposes the decoded Bitmap once the LargeRawImage has been built
                    // from it.
                    using (var image = Image.FromFile(fullFilePath))
                    {
                        var rawImage = new RawImage((Bitmap)image);
                        LargeImage = new LargeRawImage(rawImage);
                    }
                }
            }
        }

        public void UnloadImageContent()
        {
            LargeImage = null;
        }

        public override FovRectangle GetVisibleBounds()
        {
            // StagePosition X and Y are taken as meters here, while the field widths keep their
            // own units.
            var x = new Length(StagePosition.X, LinearUnit.Meters);
            var y = new Length(StagePosition.Y, LinearUnit.Meters);
            return FovRectangleFactory.Create(x, y, HorizontalFieldWidth, VerticalFieldWidth, StagePosition.GetRotation(), LayerRotation);
        }

        private static string GetFullImagePath(string baseLocation, string filename)
        {
            return Path.Combine(baseLocation, filename);
        }

        /// <summary>
        /// Updates the 'IsAligned' property by checking whether the layer's image has been aligned to another layer via metadata in its image file (.tif metadata) or has had a transform applied to it.
        /// </summary>
        protected override void UpdateIsAligned()
        {
            // Any one of three conditions marks the layer aligned: a NavCam source, alignment
            // found in the file metadata, or at least one applied transform.
            IsAligned = Source == ImageSource.NavCam || AlignedFromMetaData || TransformHistory.Count >= 1;
        }

        #endregion // Methods

        #region ICloneableLayer Implementation

        /// <summary>
        /// Clones this <see cref="LargeImageLayer"/> (including the associated image file)
        /// and adds it to the given <paramref name="targetProject"/>
        /// </summary>
        /// <param name="sourceProject">The source project from which this layer is cloned.</param>
        /// <param name="targetProject">The target project the cloned layer gets added to.</param>
        /// <param name="targetGroup">The target group the cloned layer gets assigned to.</param>
        /// <param name="cancellationToken">A cancellationToken to be used for cancelling the clone operation.</param>
        /// <returns>The <see cref="ILayer"/> instance.</returns>
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken)
        {
            // Copy(true) gives the clone a new guid and a recomputed metadata location, so its
            // folders are resolved separately from the source's.
            LargeImageLayer clone = Copy(true);
            targetProject.AssignUniqueLayerName(targetGroup, clone, true);
            cloneTotalProgress = 0;
            // Both folder paths are resolved only after the clone has its new guid and its unique
            // name.
            string projectImagepath = sourceProject.GetLayerFolderPath(this);
            string newProjectImagepath = targetProject.GetLayerFolderPath(clone);
            // The image folder copy reports the first half of the progress. A missing source
            // folder is skipped without error.
            CopyFilesWithProgress(projectImagepath, newProjectImagepath, cancellationToken);
            // From here the metadata copy reports the second half, offset by 50.
            cloneTotalProgress = 50;

            var metaDataLocation = Path.Combine(sourceProject.FileSystemLocation, this.MetaDataLocation);
            var cloneMetaDataLocation = Path.Combine(targetProject.FileSystemLocation, clone.MetaDataLocation);
            CopyFilesWithProgress(metaDataLocation, cloneMetaDataLocation, cancellationToken);
            return clone;
        }

        /// <summary>
        /// Returns at once when the source directory does not exist. The handler is attached only
        /// while Start runs, and the finally detaches it even if Start throws.
        /// </summary>
        private void CopyFilesWithProgress(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                return;
            }

            var directoryCopier = new DirectoryCopier(sourceDirectory, targetDirectory, cancellationToken);
            try
            {
                directoryCopier.ProgressChanged += directoryCopier_ProgressChanged;
                directoryCopier.Start();
            } finally {
                directoryCopier.ProgressChanged -= directoryCopier_ProgressChanged;    
            }
        }

        private void directoryCopier_ProgressChanged(object sender, double progress)
        {
            // Each copy's progress is halved and added to the current offset. A progress of 40 is
            // reported as 20 during the first copy and as 70 during the second.
            CloneProgressChanged?.Invoke(this, new EventArgs<double>(cloneTotalProgress + progress / 2));
        }

        /// <summary>
        /// Rise when the clone progress changed.
        /// </summary>
        public event EventHandler<EventArgs<double>> CloneProgressChanged;

        #endregion // ICloneableLayer Implementation

        #region Copying

        /// <summary>
        /// Gets this instance copied to another <see cref="LargeImageLayer"/>.
        /// </summary>
        /// <param name="assignNewGuid">if set to <c>true</c> a new GUID for the copied layer will be assigned to it.</param>
        /// <returns>The copy of this <see cref="LargeImageLayer"/></returns>
        private LargeImageLayer Copy(bool assignNewGuid = true)
        {
            // Copying is a serialize and deserialize round trip through memory. The stream is
            // rewound before reading, or Import would start at the end of the written data.
            using (var stream = new MemoryStream())
            {
                Export(stream);
                stream.Seek(0, SeekOrigin.Begin);
                return Import(stream, assignNewGuid);
            }
        }

        /// <summary>
        /// Imports from given stream a <see cref="LargeImageLayer"/>
        /// </summary>
        /// <param name="stream">The stream from which to deserialize the image layer.</param>
        /// <param name="assignNewGuid">if set to <c>true</c> a new GUID gets assigned to the imported layer.</param>
        /// <returns>The serialized <see cref="LargeImageLayer"/></returns>
        private LargeImageLayer Import(Stream stream, bool assignNewGuid)
        {
            LargeImageLayer deserializedLayer = Import<LargeImageLayer>(stream);
            if (assignNewGuid)
            {
                // The metadata location is recomputed only after the new guid is set, replacing
                // the value carried over from the source.
                deserializedLayer.Guid = Guid.NewGuid();
                deserializedLayer.MetaDataLocation = PerseusProject.GetMetadataLocation(deserializedLayer);
            }
            return deserializedLayer;
        }

        #endregion // Copying
    }
}
