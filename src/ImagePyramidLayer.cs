/*
 * Represents an image pyramid stored in its own project folder as a layer with planes, time frames
 * and a reference channel, carried through DataContract serialization. Unlike file-backed image
 * layers it holds no bitmap. Its bounds and vertical extent come from the stored horizontal and
 * vertical field widths. Calibration is read from a TIFF source image's metadata only when one is
 * given. Deserialization fills in defaults for members absent from the saved data. Cloning
 * round-trips the layer through its exported form under a new Guid and metadata location, then
 * copies the layer folder and the metadata folder, reporting progress in two halves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common.Utils;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;



namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class ImagePyramidLayer : ImageLayerBase, ICloneableLayer
    {
        /// <summary>
        /// Order values set where these members appear in the serialized form; Name values fix the
        /// element names independently of the field names.
        /// </summary>
        [DataMember(Order = 3)]
        private bool pyramidAsSource;

        [DataMember(Order = 2, Name = "NumTimeFrames")]
        private int numTimeFrames;

        [DataMember]
        private string filename;
        [DataMember]
        private string originalFilename;

        [DataMember(Order = 2)]
        private int currentPlane;

        [DataMember(Order = 2)]
        private int currentTimeFrame;

        [DataMember(Order = 5, Name = "ReferenceChannelIndex")]
        private int referenceChannelIndex;

        [DataMember(Order = 2, Name = "NumPlanes")]
        private int numPlanes;

        [DataMember(Order = 4)]
        private Length planeSpacing;

        [DataMember(Order = 4)]
        private Length firstPlaneDistance;

        /// <summary>
        /// Base value, 0 or 50, to which half of the current copier progress is added; it is not
        /// serialized.
        /// </summary>
        private double cloneTotalProgress;

        [DataMember()]
        public Length VerticalFieldWidth { get; set; }

        #region IPyramidLayer Members
        [DataMember(Order = 4)]
        private IDictionary<int, PlaneInfo> planeInfos = new Dictionary<int, PlaneInfo>();

        public ImagePyramidLayer(string filename, bool filenameWithExtension) :
                this(filename, filenameWithExtension, null)
        {
        }

        public ImagePyramidLayer(string filename, bool filenameWithExtension, string sourceImagePath) :
                this(filename, filenameWithExtension, sourceImagePath, Guid.NewGuid())
        {
        }

        public ImagePyramidLayer(string filename, bool filenameWithExtension, string sourceImagePath, Guid guid) :
            base(guid)
        {
            // Setting the project path also sets the filename field.
            ProjectFileSystemPath = filename;
            // When the flag is set, the directory and extension are stripped: a path ending in
            // scan.tif displays as scan.
            DisplayName = (filenameWithExtension ? Path.GetFileNameWithoutExtension(filename) : filename);
            StagePosition = Position.Empty;
            HorizontalFieldWidth = Length.Empty;
            VerticalFieldWidth = Length.Empty;
            NumPlanes = 1;
            NumTimeFrames = 1;
            CurrentPlane = 0;
            CurrentTimeFrame = 0;

            // Metadata is read only for a TIFF source path; otherwise stage position and field
            // widths keep their empty defaults.
            if (!string.IsNullOrEmpty(sourceImagePath))
            {
                bool isTiff = Path.GetExtension(sourceImagePath).ToLowerInvariant().StartsWith(".tif");
                if (isTiff)
                {
                    // Can set horizontal field width, stage position, rotation and the aligned
                    // flags; VerticalFieldWidth is left untouched.
                    TryReadRendarioImageMetadata(sourceImagePath);
                }
            }           
        }
        /// <summary>
        /// Method called after object is deserialized using DataContract. This gives the object a chance
        /// to intialize default values for properties which did not need to be saved
        /// </summary>
        /// <param name="context"></param>
        protected override void OnDeserialized(StreamingContext context)
        {
            // A layer saved without a metadata location is treated as using the pyramid as its
            // source. This check runs before base deserialization.
            if (MetaDataLocation == null)
            {
                PyramidAsSource = true;
            }
            
            base.OnDeserialized(context);
            // A member missing from the saved data deserializes as 0, which is replaced by 1 so
            // that plane and frame counts are at least one.
            if (NumPlanes == 0)
            {
                NumPlanes = 1;
            }
            if (NumTimeFrames == 0)
            {
                NumTimeFrames = 1;
            }
            if (planeInfos == null)
            {
                planeInfos = new Dictionary<int, PlaneInfo>();
            }
        }

        public bool PyramidAsSource
        {
            get { return pyramidAsSource; }
            set
            {
                if (pyramidAsSource != value)
                {
                    pyramidAsSource = value;
                    OnPropertyChanged("PyramidAsSource");
                }
            }
        }

        public int NumTimeFrames
        {
            get { return numTimeFrames; }
            set
            {
                if (numTimeFrames != value)
                {
                    numTimeFrames = value;
                    OnPropertyChanged("NumTimeFrames");
                }
            }
        }

        public string Filename
        {
            get { return filename; }
            set
            {
                if (filename != value)
                {
                    filename = value;
                    OnPropertyChanged("Filename");
                }
            }
        }
        public string OriginalFilename
        {
            get { return originalFilename; }
            set
            {
                if (originalFilename != value)
                {
                    originalFilename = value;
                    OnPropertyChanged("OriginalFilename");
                }
            }
        }

        public override string ProjectFileSystemPath
        {
            get { return base.ProjectFileSystemPath; }
            set
            {
                base.ProjectFileSystemPath = value;
                // Writes the field directly, so no Filename change notification is raised.
                filename = value;
            }
        }

        public int CurrentPlane
        {
            get { return currentPlane; }
            set
            {
                if (currentPlane != value)
                {
                    currentPlane = value;
                    OnPropertyChanged("CurrentPlane");
                }
            }
        }

        public int CurrentTimeFrame
        {
            get { return currentTimeFrame; }
            set
            {
                if (currentTimeFrame != value)
                {
                    currentTimeFrame = value;
                    OnPropertyChanged("CurrentTimeFrame");
                }
            }
        }

        public int ReferenceChannelIndex
        {
            get { return referenceChannelIndex; }
            set
            {
                if (referenceChannelIndex != value)
                {
                    referenceChannelIndex = value;
                    OnPropertyChanged("ReferenceChannelIndex");
                }
            }
        }

        public int NumPlanes
        {
            get { return numPlanes; }
            set
            {
                if (numPlanes != value)
                {
                    numPlanes = value;
                    OnPropertyChanged("NumPlanes");
                }
            }
        }

        public Length PlaneSpacing
        {
            get { return planeSpacing; }
            set
            {
                if (planeSpacing != value)
                {
                    planeSpacing = value;
                    OnPropertyChanged("PlaneSpacing");
                }
            }
        }

        public Length FirstPlaneDistance
        {
            get { return firstPlaneDistance; }
            set
            {
                if (firstPlaneDistance != value)
                {
                    firstPlaneDistance = value;
                    OnPropertyChanged("FirstPlaneDistance");
                }
            }
        }

        public IDictionary<int, PlaneInfo> PlaneInfos
        {
            get
            {
                return planeInfos;
            }
            private set
            {
                planeInfos = value;
                OnPropertyChanged("PlaneInfos");
            }
        }

        /// <summary>
        /// No bitmap is held, so the base members that read Image, namely bounds and vertical
        /// extent, are overridden here.
        /// </summary>
        public override System.Drawing.Image Image { get { return null; } }

        public override Length TotalVfw { get { return VerticalFieldWidth; } }

        #endregion

        protected override void UpdateIsAligned()
        {
            // When metadata supplied calibration, the flag stays as TryReadRendarioImageMetadata
            // set it, and the transform history is ignored.
            if (!AlignedFromMetaData) // Only if not aligned from metadata.
            {
                base.UpdateIsAligned();
            }
        }

        public void OnPreprocessParametersChanged()
        {
            // Raised only when a caller invokes this method.
            PreprocessParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler PreprocessParametersChanged;

        public void SetPlaneInfo(int planeIndex, string label, Base.Types.Position? position, Base.Types.Length? depth)
        {
            // Valid indices run from 0 to NumPlanes - 1; with 3 planes, 2 is accepted and 3
            // throws.
            var maxPlaneIndex = NumPlanes - 1;
            if (planeIndex < 0 || planeIndex > maxPlaneIndex)
            {
                throw new ArgumentOutOfRangeException("planeIndex", string.Format("Cannot set the plane info, plane index {0} out of range: 0 - {1}",
                    planeIndex, maxPlaneIndex));
            }
            var planeInfo = new PlaneInfo
            {
                Label = label,
                Depth = depth,
                Position = position,
            };
            // Overwrites any earlier entry for the same plane. Because it writes through the
            // dictionary, no PlaneInfos change notification is raised.
            this.PlaneInfos[planeIndex] = planeInfo;
        }

        public PlaneInfo GetPlaneInfo(int planeIndex)
        {
            var maxPlaneIndex = NumPlanes - 1;
            if (planeIndex < 0 || planeIndex > maxPlaneIndex)
            {
                throw new ArgumentOutOfRangeException("planeIndex", string.Format("Cannot set the plane info, plane index {0} out of range: 0 - {1}",
                    planeIndex, maxPlaneIndex));
            }
            PlaneInfo result;
            // A plane with no entry yields the default PlaneInfo value rather than throwing.
            this.PlaneInfos.TryGetValue(planeIndex, out result);
            return result;
        }

        public override FovRectangle GetVisibleBounds()
        {
            var centerPositionX = new Length(StagePosition.X, LinearUnit.Meters);
            var centerPositionY = new Length(StagePosition.Y, LinearUnit.Meters);

            // Uses the stored vertical field width instead of deriving height from an aspect
            // ratio.
            return FovRectangleFactory.Create(centerPositionX, centerPositionY, HorizontalFieldWidth, VerticalFieldWidth,
                                                           StagePosition.GetRotation(), LayerRotation);
        }

        #region ICloneableLayer Interface Methods
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup targetGroup, CancellationToken cancellationToken)
        {
            // Copy assigns a new Guid and metadata location before the folder paths are resolved,
            // so the target paths belong to the clone.
            var clonedLayer = this.Copy(true);
            targetProject.AssignUniqueLayerName(targetGroup, clonedLayer, true);
            // When the copier reports 0 to 100, the first copy reports 0 to 50 and the second 50
            // to 100. For example, 40 during the metadata copy reports 70.
            cloneTotalProgress = 0;
            var sourceLayerPath = sourceProject.GetLayerFolderPath(this);
            var targetLayerPath = targetProject.GetLayerFolderPath(clonedLayer);
            CopyFilesWithProgress(sourceLayerPath, targetLayerPath, cancellationToken);
            cloneTotalProgress = 50;
            // Each project's folder is combined with the relevant metadata location; the clone's
            // location differs because Import recomputed it.
            var sourceMetaDataLocation = Path.Combine(sourceProject.FileSystemLocation, this.MetaDataLocation);
            var targetMetaDataLocation = Path.Combine(targetProject.FileSystemLocation, clonedLayer.MetaDataLocation);
            CopyFilesWithProgress(sourceMetaDataLocation, targetMetaDataLocation, cancellationToken);
            return clonedLayer;
        }

        private void CopyFilesWithProgress(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken)
        {
            // A missing source folder is skipped without error.
            if (Directory.Exists(sourceDirectory))
            {
                var directoryCopier = new DirectoryCopier(sourceDirectory, targetDirectory, cancellationToken, null);
                try
                {
                    directoryCopier.ProgressChanged += directoryCopier_ProgressChanged;
                    directoryCopier.Start();
                }
                finally
                {
                    // Unsubscribing in finally removes the handler even when Start throws.
                    directoryCopier.ProgressChanged -= directoryCopier_ProgressChanged;
                }
            }
        }

        void directoryCopier_ProgressChanged(object sender, double progress)
        {
            // Nothing is reported when no handler is attached.
            if (this.CloneProgressChanged != null)
            {
                this.CloneProgressChanged(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<double>(cloneTotalProgress + (progress/2)));
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<double>> CloneProgressChanged;
        #endregion

        #region

        private ImagePyramidLayer Copy(bool assignNewGuid = true)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                this.Export(stream);
                // Export leaves the stream at its end, so it must be rewound before Import reads
                // it.
                stream.Seek(0, SeekOrigin.Begin);
                return this.Import(stream, assignNewGuid);
            }
        }

        private ImagePyramidLayer Import(Stream stream, bool assignNewGuid)
        {
            var clonedLayer = VisibleLayerBase.Import<ImagePyramidLayer>(stream);
            if (assignNewGuid)
            {
                // The Guid is replaced first, and the metadata location is then computed from the
                // clone carrying its new Guid.
                clonedLayer.Guid = Guid.NewGuid();
                clonedLayer.MetaDataLocation = PerseusProject.GetMetadataLocation(clonedLayer);
            }
            // With assignNewGuid false, the copy keeps the source's Guid and metadata location.
            return clonedLayer;
        }

        #endregion
    }
}
