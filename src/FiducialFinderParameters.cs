using Rendario.Common.Quantities;
using Rendario.Imaging;
using System.Drawing;
using System.Windows;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Input to IFiducialFinder.Find. Leaving TemplateBitmap null and both pixel sizes at 0 selects
    /// the built-in templates chosen from the image metadata.
    /// </summary>
    public struct FiducialFinderParameters
    {
        /// <summary>
        /// This is a mandatory parameter which have to be set.
        /// </summary>
        public AdornedBitmapSource AdornedBitmapSource { get; set; }

        /// <summary>
        /// Optional template. If it is null, the built-in templates are used. When
        /// PixelSizeTemplate is not given, its Tag may hold "True" to mark a tilt template.
        /// </summary>
        public System.Drawing.Bitmap TemplateBitmap { get; set; }

        /// <summary>
        /// This is the given fiducial threshold matching score.
        /// </summary>
        public double ThresholdMatchingScore { get; set; }

        /// <summary>
        /// This parameter specifies the pixel size of the original image.
        /// </summary>
        public System.Windows.Point PixelSizeOriginal { get; set; }

        /// <summary>
        /// This parameter specifies the pixel size of the template.
        /// </summary>
        public System.Windows.Point PixelSizeTemplate { get; set; }

        /// <summary>
        /// Passed through to the search but not used in the matching.
        /// </summary>
        public FiducialType FiducialType { get; set; }
        
    }
}
