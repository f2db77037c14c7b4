/*
 * Shared base for image layers. It holds stage position and horizontal field width, tracks whether
 * the layer is aligned, and reads calibration from image metadata. Metadata is tried first through
 * the metadata service, then from INI text stored in a TIFF's private data; success marks the
 * layer as aligned from metadata. Otherwise alignment is recomputed from the transform history
 * whenever that history changes and after deserialization. The drag interface is implemented only
 * to refuse resizing and moving. A static helper normalizes 16-bit images down to 8 bits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Imaging.IO;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;
using RawImage = Rendario.Imaging.RawImage;
using RIPL = Rendario.Imaging.RIPL;


namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public abstract class ImageLayerBase : MultiChannelVisibleLayer, IDragLayer
    {
        #region Private Fields

        /// <summary>
        /// Message shared by the drag members that refuse an operation.
        /// </summary>
        const string invalidResizeOperation = "Resize operation is not allowed on Image layers.";

        /// <summary>
        /// Both alignment flags are serialized so they survive save and load; dragPoints is not
        /// serialized.
        /// </summary>
        [DataMember]
        private bool isAligned;
        [DataMember]
        private bool alignedFromMetaData;
        private List<DragHandlerPoint> dragPoints;
        #endregion

        #region Public Constructor

        protected ImageLayerBase()
            : base(true)
        {
        }
        protected ImageLayerBase(Guid guid)
            : base(guid, true)
        {
        }
        
        #endregion

        #region Public Properties

        public abstract System.Drawing.Image Image { get; }

        [DataMember]
        public override SAL.Position StagePosition { get; set; }
        [DataMember]
        public Length HorizontalFieldWidth { get; set; }
        public virtual bool IsAligned 
        { 
            get { return isAligned; }
            set
            {
                // The notification is raised only on an actual change.
                if (isAligned != value)
                {
                    isAligned = value;
                    OnPropertyChanged("IsAligned");
                }
            }
        }
        public override Base.Types.FovRectangle GetVisibleBounds()
        {
            if (this.Image == null)
            {
                throw new InvalidOperationException("Image not loaded yet. Call Initialize first.");
            }

            // Height is the width times the image aspect ratio, the same formula TotalVfw uses.
            var height = new Length(Image.Height * (this.HorizontalFieldWidth.RawValue / Image.Width), LinearUnit.Meters);

            var centerPositionX = new Length(StagePosition.X, LinearUnit.Meters);
            var centerPositionY = new Length(StagePosition.Y, LinearUnit.Meters);

            return FovRectangleFactory.Create(centerPositionX, centerPositionY, HorizontalFieldWidth, height,
                                                           StagePosition.GetRotation(), LayerRotation);
        }
        #endregion
        #region Protected Methods
        protected override void OnTransformHistoryChanged()
        {
            // Alignment is recomputed before the base handler runs.
            UpdateIsAligned();
            base.OnTransformHistoryChanged();
        }
        protected virtual void UpdateIsAligned()
        {
            // The layer is aligned when metadata supplied calibration or at least one transform is
            // recorded. For example, an empty history with no metadata gives false.
            IsAligned = AlignedFromMetaData || !(this.TransformHistory.Count < 1);
        }
        /// <summary>
        /// Method called after object is deserialized using DataContract. This gives the object a chance
        /// to intialize default values for properties which did not need to be saved
        /// </summary>
        /// <param name="context"></param>
        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);                        
            // In this base implementation, the deserialized isAligned value is overwritten by the
            // flag recomputed from the restored history and metadata flag.
            UpdateIsAligned();
        }
        protected bool AlignedFromMetaData
        {
            get { return alignedFromMetaData; }
            private set { alignedFromMetaData = value; }
        }
        #endregion
        #region IDragLayer Interface Methods And Properties
        /// <summary>
        /// Image layers cannot be resized or moved by dragging. DragPointRadius, Copy and Resize
        /// throw for the same reason.
        /// </summary>
        public bool CanResize
        {
            get { return false; }
        }

        public bool CanMove
        {
            get { return false; }
        }

        public Length TotalHfw
        {
            get { return HorizontalFieldWidth; }
        }

        public virtual Length TotalVfw
        {
            // Uses the image aspect ratio and dereferences Image, so it throws when Image is null;
            // ImagePyramidLayer overrides it.
            get { return new Length(Image.Height * (this.HorizontalFieldWidth.RawValue / Image.Width), LinearUnit.Meters); }
        }

        public int DragPointRadius
        {
            get 
            {
                throw new InvalidOperationException(invalidResizeOperation);
            }
            set 
            {
                throw new InvalidOperationException(invalidResizeOperation);
            }
        }

        public List<DragHandlerPoint> DragPoints
        {
            get 
            {
                // Created on first access, after which the same list is returned.
                if (dragPoints == null)
                {
                    dragPoints = new List<DragHandlerPoint>();
                }
                return dragPoints;
            }
        }

        public EventHandler DragStarted
        {
            get;
            set;
        }

        public EventHandler<Maps.Plugins.Interfaces.PreviewLayerDraggingEventArgs> PreviewDragging
        {
            get;
            set;
        }

        public EventHandler<Maps.Plugins.Interfaces.LayerDraggingEventArgs> Dragging
        {
            get;
            set;
        }

        public EventHandler<Maps.Plugins.Interfaces.LayerDraggedEventArgs> DragFinished
        {
            get;
            set;
        }

        public IDragLayer Copy()
        {
            throw new InvalidOperationException(invalidResizeOperation);
        }

        public void Resize(IDragLayer template, bool left, bool up, bool simulated, PerseusProject perseusProject)
        {
            throw new InvalidOperationException(invalidResizeOperation);
        }
        #endregion
        #region Protected non-interface Methods and Properties
        protected virtual bool TryReadRendarioImageMetadata(string sourceImagePath)
        {
            // XML metadata is tried first, and the INI private data is used only when that fails.
            bool result = TryReadRendarioXmlImageMetadata(sourceImagePath);
            if (!result)
            { 
                result = TryReadRendarioXtImageMetadata(sourceImagePath);
            }
            // Both flags follow the outcome, so a failed read clears any alignment set by an
            // earlier read.
            this.AlignedFromMetaData = result;
            IsAligned = result;
            return result;
        }
        private bool TryReadRendarioXmlImageMetadata(string sourceImagePath)
        {
            var metadataService = MapsServices.GetService<IMetadataService>();
            // The stream is opened outside any try/catch, so open or read failures propagate to
            // the caller, unlike on the INI path.
            using (var stream = new FileStream(sourceImagePath, FileMode.Open, FileAccess.Read))
            {
                var metadata = metadataService.GetImageMetadata<Rendario.Common.Metadata.MetadataQuantified>(stream);
                if (metadata != null)
                {
                    // Field width is taken from the X component of the full scan field of view
                    // only when that value is present; otherwise the previous width stays.
                    if ((metadata.Optics.FullScanFieldOfView != null) && metadata.Optics.FullScanFieldOfView.HasValue)
                    {
                        HorizontalFieldWidth = metadata.Optics.FullScanFieldOfView.Value.X;
                    }
                    var position = new Position();
                    position.X = metadata.StageSettings.StagePosition.X;
                    position.Y = metadata.StageSettings.StagePosition.Y;
                    position.Z = metadata.StageSettings.StagePosition.Z;
                    position.R = metadata.StageSettings.StagePosition.Rotation;
                    // Tilt is optional; without it, AT and BT keep the new Position's default
                    // values.
                    if (metadata.StageSettings.StagePosition.Tilt.HasValue)
                    {
                        position.AT = metadata.StageSettings.StagePosition.Tilt.Value.Alpha;
                        position.BT = metadata.StageSettings.StagePosition.Tilt.Value.Beta;
                    }
                    StagePosition = position;

                    if (metadata.ScanSettings.ScanRotation != null)
                    {
                        LayerRotation = metadata.ScanSettings.ScanRotation;
                    }
                }
                // Any non-null metadata counts as success, even when optional fields were absent.
                return (metadata != null);
            }
        }

        private bool TryReadRendarioXtImageMetadata(string sourceImagePath)
        {
            // Any exception in this block is caught and false is returned. Values assigned before
            // the failure, such as field width, stay set.
            try
            {
                using (TiffFileReader tiffFile = new TiffFileReader(sourceImagePath))
                {
                    // The private data is INI text in which the key Beam in section Beam names the
                    // section that holds the calibration values.
                    if (tiffFile.HasRendarioXtPrivateData)
                    {
                        string iniText = tiffFile.RendarioXtPrivateData;
                        if (iniText != string.Empty)
                        {
                            IniParser iniFile = new IniParser(new StringReader(iniText));
                            string beamSection = iniFile.GetSetting("Beam", "Beam");
                            if (!string.IsNullOrEmpty(beamSection))
                            {
                                string value = iniFile.GetSetting(beamSection, "HFW");
                                // Values are parsed with the invariant culture, so a decimal point
                                // is read the same way on any locale.
                                HorizontalFieldWidth = new Length(ParseCultureInvariant(value), Rendario.Types.LinearUnit.Meters);
                                Position position = new Position();
                                value = iniFile.GetSetting(beamSection, "StageX");
                                position.X = new Rendario.Common.Quantities.Length(ParseCultureInvariant(value));
                                value = iniFile.GetSetting(beamSection, "StageY");
                                position.Y = new Rendario.Common.Quantities.Length(ParseCultureInvariant(value));
                                value = iniFile.GetSetting(beamSection, "StageZ");
                                position.Z = new Rendario.Common.Quantities.Length(ParseCultureInvariant(value));
                                value = iniFile.GetSetting(beamSection, "StageR");
                                position.R = new Angle(ParseCultureInvariant(value));
                                value = iniFile.GetSetting(beamSection, "StageTa");
                                position.AT = new Angle(ParseCultureInvariant(value));
                                value = iniFile.GetSetting(beamSection, "StageTb");
                                position.BT = new Angle(ParseCultureInvariant(value));
                                StagePosition = position;
                                value = iniFile.GetSetting(beamSection, "ScanRotation");
                                // Scan rotation is read as radians.
                                Rendario.Types.Angle scanRotation = new Rendario.Types.Angle(ParseCultureInvariant(value), Rendario.Types.AngleUnit.Radians);
                                LayerRotation = scanRotation;
                            }
                        }
                        // Returns true for any non-empty INI text, even when the beam section is
                        // missing and nothing was set.
                        return (!string.IsNullOrEmpty(iniText));
                    }
                }
            }
            catch (Exception)
            {
                // Just leave image with no calibration if we can't read it.
            }
            return false;
        }

        protected static RawImage RecodeTo8Bit(RawImage rawImage)
        {
            // Only 16-bit images are converted; any other depth is returned as the same instance.
            if (rawImage.Descriptor.Bits == 16)
            {
                RIPL RIPL = new RIPL();
                RawImage normalized = RIPL.Basic.Normalize(rawImage);
                // The input is disposed as soon as the normalized copy exists, so callers must not
                // use the image they passed after a 16-bit call.
                rawImage.Dispose();
                // Keeps width, height and encoding, changing only the bit depth, which becomes 8.
                RawImage recoded = RIPL.Conversions.Recode(normalized, new RawImage.DescriptorData(normalized.Descriptor.Width, normalized.Descriptor.Height, 8, normalized.Descriptor.Encoding));
                normalized.Dispose();
                return recoded;
            }
            else
            {
                return rawImage;
            }
        }
        private double ParseCultureInvariant(string setting)
        {
            // Throws on null or malformed text; the INI reader catches such errors.
            return double.Parse(setting, CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
