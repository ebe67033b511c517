using Rendario.Common.Quantities;
using System.Windows;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// This is an output parameter which stores the fiducial location.
    /// </summary>
    public struct FiducialFinderResults
    {
        /// <summary>
        /// This parameter returns the actual coordinate on the image. It uses the center of image as a reference point.
        /// Unit: meters
        /// </summary>
        public Point<Length> FeaturePosition { get; set; }

        /// <summary>
        /// The match centre, given in pixels of the original, unresized image.
        /// </summary>
        public System.Windows.Point  PixelLocation { get; set; }

        /// <summary>
        /// This parameter returns the maximum matching score while calculating the fiducial location.
        /// </summary>
        public Percent MatchingScore { get; set; }

        /// <summary>
        /// This parameter returns the fiducial calculation status, if it is failed or successful.
        /// </summary>
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// This parameter returns the failure message if its calculation status is failed.
        /// </summary>
        public string FailureMessage { get; set; }
    }
}
