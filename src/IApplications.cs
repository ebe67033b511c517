using System.Collections.Generic;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Applications built on the library
    /// </summary>
    public interface IApplications
    {
        /// <summary>
        /// Defaults are in metres: an expected spacing of 4e-07 is 400 nm, and 3.255e-09 is a pixel
        /// of about 3.3 nm, so the spacing spans about 123 pixels.
        /// </summary>
        List<KeyValuePair<IPointFloat, float>> IntraImageMagCalAccuracy(string filename, string path, float expectedDist = 4e-07f, float pixelSize = 3.255e-09f, bool RotationCorrect = false, bool writeDebugImage = false);
    }

    /// <summary>
    /// Conversions between bitmap sources and matrices
    /// </summary>
    public interface IConversions
    {
        /// <summary>
        /// Copies pixel data between WPF and OpenCV, so the result does not share memory with the
        /// source.
        /// </summary>
        Mat CopyBitmapSourceToMat(System.Windows.Media.Imaging.BitmapSource image);
        System.Windows.Media.Imaging.BitmapSource CopyMatToBitmapSource(Mat image);
    }

    /// <summary>
    /// Access to the feature recognition tools
    /// </summary>
    public interface IFeatureRecognition
    {
        IFiducialFinder FiducialFinder { get; }
        ITemplateMatcher TemplateMatcher { get; }
        ISegmentation Segmentation { get; }
    }

    /// <summary>
    /// Finds fiducials in an image
    /// </summary>
    public interface IFiducialFinder
    {
        /// <summary>
        /// A single call takes all options in one parameter object and returns one results object.
        /// </summary>
        FiducialFinderResults Find(FiducialFinderParameters fiducialFinderParameters);
    }
}
