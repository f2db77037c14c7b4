/*
 * Locates a fiducial in a project image by template matching. The fiducial's reference image and
 * the target layer's image file are each read from TIFF and recoded to unsigned 16-bit. A scale
 * factor is derived from their pixel sizes, and the pattern match runs over a small rotation
 * range. The best-scoring location is then shifted by the reference image's location offset, which
 * is scaled by the same factor and divided by the target image dimensions. One instance, created
 * by the static constructor, serves the static entry point, and the project folder is taken from
 * the application service's current project on each call.
 */
using System;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging.IO;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using RawImage = Rendario.Imaging.RawImage;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderUtils
    {
        private static HolderUtils instance;
        /// <summary>
        /// Score threshold used when the reference image defines none. The caller applies it, and
        /// MatchImages applies it again.
        /// </summary>
        private const double defaultMatchThreshold = 0.3;

        #region Properties

        /// <summary>
        /// Looked up from the service registry on every access rather than cached.
        /// </summary>
        private IApplicationService applicationService
        {
            get { return MapsServices.GetService<IApplicationService>(); }
        }

        #endregion

        #region Constructor
        static HolderUtils()
        {
            HolderUtils.instance = new HolderUtils();
        }
        #endregion

        #region Public Methods

        public static Point? FindFiducialLocation(FiducialInfo fiducial)
        {
            return instance.FindFiducialLocationInternal(fiducial);
        }

        #endregion

        private Point? FindFiducialLocationInternal(FiducialInfo fiducial)
        {
            var fiducialReferenceImage = fiducial.GetReferenceImage();
            var referenceImage = LoadImage(fiducialReferenceImage.FilePath);
            var liveImage = LoadImage(fiducial.TargetImage.GetFullImagePath(((IProjectInfo)applicationService.CurrentProject).FileSystemLocation));
            var scale = CalculateScale(fiducialReferenceImage, fiducial.TargetImage);
            // The rotation search is centred on Angle.Empty, and the reference image's maximum
            // clipped width and height are passed through to the matcher.
            var location = MatchImages(referenceImage, liveImage, scale, Angle.Empty, fiducialReferenceImage.MaxClippedWidth, fiducialReferenceImage.MaxClippedHeight, fiducialReferenceImage.MatchingThreshold ?? defaultMatchThreshold);
            // When there is no match, location stays null and no offset is applied.
            if (location != null)
            {
                var locationOffset = instance.CalculateReferenceImageLocationOffset(fiducialReferenceImage, scale, fiducial.TargetImage);
                location = new Point(location.Value.X + locationOffset.X, location.Value.Y + locationOffset.Y);
            }

            return location;
        }

        private double CalculateScale(IFiducialReferenceImage referenceImageDefinition, ImageLayer targetImageLayer)
        {
            // Ratio of the reference pixel width to the layer's pixel size. For example, a 10 nm
            // reference pixel against a layer with 20 µm field width over 1000 px (20 nm per
            // pixel) gives 0.5.
            return referenceImageDefinition.PixelSizeWidth / CalculateLayerPixelSize(targetImageLayer);
        }
        private Length CalculateLayerPixelSize(ImageLayer layer)
        {
            // Meters per pixel: the field width in meters divided by the image width in pixels.
            return Length.FromMeters(layer.HorizontalFieldWidth.GetValue(LinearUnit.Meters) / layer.ImageSize.Width);
        }
        private RawImage LoadImage(string filePath)
        {
            using (var reader = new TiffFileReader(filePath))
            {
                // Both images are recoded to unsigned 16-bit so the matcher compares them in one
                // encoding. The reader is disposed once the image has been read.
                return reader.Read().Recode(RawImage.Encoding.Unsigned, 16);
            }
        }
        private Point? MatchImages(RawImage patternImage, RawImage targetImage, double scale, Angle angle , int maxClippedWidth, int maxClippedHeight, double? threshold)
        {
            var matchPatternTask = new MatchPatternTask
            {
                PatternRawImage = patternImage,
                InputRawImage = targetImage,
                Scale = scale,
                RotationalCorrectionEnabled = true,
                SearchRangeAngle = 4 * Math.PI / 180,
                IncrementAngle = 0.3 * Math.PI / 180,
                NominalAngle = -1 * Math.PI / 180 * angle.Degrees,
                ScoreThreshold = threshold ?? defaultMatchThreshold,
                EdgeDetect = false,
                MaxClippedWidth = maxClippedWidth,
                MaxClippedHeight = maxClippedHeight
            };
            var matchResults = matchPatternTask.Run();
            if( matchResults.Count > 0)
            {
                MatchResult resultWithHighestSimilarity = null;
                foreach(var matchResult in matchResults)
                {
                    // Strict greater-than keeps the earliest result when scores tie.
                    if( resultWithHighestSimilarity == null || matchResult.Score > resultWithHighestSimilarity.Score)
                    {
                        resultWithHighestSimilarity = matchResult;
                    }
                }
                return resultWithHighestSimilarity?.Location;
            }
            else
            {
                return null;
            }
        }
        private Point CalculateReferenceImageLocationOffset(IFiducialReferenceImage referenceImageDefinition, double scale, ImageLayer targetImage)
        {
            var locationOffset = referenceImageDefinition.LocationOffset;
            // The offset is scaled and then divided by the target size. For example, offset X 200
            // at scale 0.5 on a 1000 px wide image gives 0.1.
            var x = locationOffset.X * scale / targetImage.ImageSize.Width;
            var y = locationOffset.Y * scale / targetImage.ImageSize.Height;
            return new Point(x, y);
        }
    }
}
