/*
 * Represents an image file on disk as a project layer. Construction sets an empty stage position
 * and field width, then loads the file relative to a base folder, reading Rendario metadata from
 * TIFFs that can replace those defaults. TIFF pixels are recoded to 8 bits and held as a 32-bit
 * ARGB bitmap, while other formats are redrawn into a new bitmap of that format. The loaded
 * bitmap's size and the field width give the visible bounds, whose height follows the image aspect
 * ratio. The file name is kept equal to the project path, including after deserialization, and
 * disposal releases the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Angle = Rendario.Common.Quantities.Angle;
using Size = System.Drawing.Size;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;
using RawImage = Rendario.Imaging.RawImage;


namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class ImageLayer : ImageLayerBase , IDisposable
    {
        protected System.Drawing.Image image;

        #region Public Constructors

        public ImageLayer(string baseLocation, string filename) :
            this(baseLocation, filename,  Guid.NewGuid())
        {
        }

        public ImageLayer(string baseLocation, string filename, Guid guid) :
            base(guid)
        {
            // Defaults are set before Initialize so that metadata read during loading can replace
            // them.
            StagePosition = Position.Empty;
            HorizontalFieldWidth = Length.Empty;
            DisplayName = Path.GetFileName(filename);
            ProjectFileSystemPath = filename;
            Initialize(baseLocation, true);
        }

        #endregion

        #region Public Methods

        public virtual void Initialize(string baseLocation, bool readMetadata)
        {
            string filePath = GetFullImagePath(baseLocation);
            // Throws before any loading takes place, leaving image null.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File name given cannot be found", filePath);
            }

            LoadImage(filePath, readMetadata );
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Method called after object is deserialized using DataContract. This gives the object a chance
        /// to intialize default values for properties which did not need to be saved
        /// </summary>
        /// <param name="context"></param>
        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            // Only Filename is serialized, so the project path is restored from it. The setter
            // then writes the same value back into Filename.
            this.ProjectFileSystemPath = this.Filename;
        }
        public override bool IsAligned 
        { 
            get 
            { 
                // The layer counts as aligned when the stored flag is set or more than one
                // transform is recorded. The base rule treats a single entry as enough.
                return base.IsAligned || TransformHistory.Count > 1; 
            } 
            set 
            { 
                base.IsAligned = value; 
            } 
        }
        protected override void UpdateIsAligned()
        {
            // Only raises the change notification. The stored flag is not recomputed because the
            // getter derives part of its value from the transform history.
            this.OnPropertyChanged("IsAligned");
        }
        protected void LoadImage(string filePath, bool readMetadata)
        {
            // Matches both .tif and .tiff, in any letter case.
            bool isTiff = Path.GetExtension(filePath).ToLowerInvariant().StartsWith(".tif");
            if ( isTiff )
            {
                if (readMetadata)
                {
                    // Metadata parsing can set field width, stage position, layer rotation and the
                    // aligned flags.
                    TryReadRendarioImageMetadata(filePath);
                }
                using (var tiffFileReader = new Rendario.Imaging.IO.TiffFileReader(filePath))
                {
                    RawImage rawImage = tiffFileReader.Read();
                    // A 16-bit image read here is disposed inside RecodeTo8Bit and replaced by the
                    // 8-bit copy; other depths pass through unchanged.
                    rawImage = RecodeTo8Bit(rawImage);
                    this.image = rawImage.ToBitmap(PixelFormat.Format32bppArgb); 
                }                
            }
            else
            {
                using (var loadedImage = System.Drawing.Image.FromFile(filePath))
                {
                    // Copying into a new bitmap lets the loaded image, and the file it holds open,
                    // be disposed when the using block ends. It also gives both branches the same
                    // pixel format.
                    this.image = new Bitmap(loadedImage.Width, loadedImage.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(this.image))
                    {
                        g.DrawImage(loadedImage, new System.Drawing.Rectangle(0, 0, this.image.Width, this.image.Height));
                    }
                }
            }
            // Set after either branch so that ImageSize matches the bitmap just loaded.
            this.ImageSize = this.image.Size;            
        }

        #endregion

        #region Public Properties

        [DataMember()]
        public string Filename { get; private set; }

        public override string ProjectFileSystemPath
        {
            get { return base.ProjectFileSystemPath; }
            set
            {
                base.ProjectFileSystemPath = value;
                // Keeps the serialized Filename equal to the project path.
                Filename = value;
            }
        }
        public override System.Drawing.Image Image { get { return image; } }

        public Size ImageSize { get; private set;  }

        #endregion

        #region Public Methods

        public string GetFullImagePath(string projectLocation )
        {
            return GetFullImagePath(projectLocation, ProjectFileSystemPath);
        }

        #endregion

        private static string GetFullImagePath(string baseLocation, string filename)
        {
            // When filename is rooted, Path.Combine returns it unchanged and baseLocation is
            // ignored.
            return Path.Combine(baseLocation, filename);
        }
        public override FovRectangle GetVisibleBounds()
        {
            if (image == null)
            {
                throw new InvalidOperationException("Image not loaded yet. Call Initialize first.");
            }

            // Height keeps the aspect ratio, with the raw width value treated as meters. For
            // example, a 1024×768 image with raw field width 1e-4 gives 7.5e-5 m.
            var height = new Length(image.Height * (this.HorizontalFieldWidth.RawValue / image.Width), LinearUnit.Meters);

            var centerPositionX = new Length(StagePosition.X, LinearUnit.Meters);
            var centerPositionY = new Length(StagePosition.Y, LinearUnit.Meters);

            return FovRectangleFactory.Create(centerPositionX, centerPositionY, HorizontalFieldWidth, height,
                                                           StagePosition.GetRotation(), LayerRotation);
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releases and nulls the bitmap, after which GetVisibleBounds throws. A second call
            // does nothing.
            if (disposing && image != null)
            {
                image.Dispose();
                image = null;
            }
        }

        #endregion
    }
}
