using OpenCvSharp;
using System;
using ComputerVisionLibrary.Interfaces;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Matched Template Results for object
    /// </summary>
    class MSFTemplateMatchResults : IMSFTemplateMatchResults
    {
        /// <summary>
        /// Position of matched template
        /// </summary>
        public Point2f Position { get; }

        /// <summary>
        /// Confidence score returned by the match
        /// using the weighing sum method.
        /// </summary>
        public double MatchingScore { get; }

        /// <summary>
        /// Index contains scores for each matching space
        /// Multiple features spaces tend to be more like human vision)
        /// They contain main Matching Score
        /// 0 : Gray Template Match
        /// 1: Sobel Filtered Template Match
        /// 2: Variance Filtered Template Match
        /// 3: Background corrected Template Match
        /// 4: C and B Normalized Template Match
        /// When the match is not made for a certain image
        /// 0 is assigned to the score to ensure uniform length
        /// of the array for joint analysis
        /// </summary>
        public double[] IndividualScores { get; }

        /// <summary>
        /// Matching angle based on template rotations
        /// </summary>
        public double MatchingAngle { get; }

        /// <summary>
        /// X: Pixel scale (nm) matching for each method in 
        /// IndividualScores[i] (including 0s for no match)
        /// 
        /// Y: Resolution matching based on difference between
        /// the template pixel size and image pixel size.
        /// e.g if a image has a pixel size of 10 pm and
        /// template has a pixel size of 10 pm, then match = 1
        /// </summary>
        public double[] PixelSizeScale { get; }

        /// <summary>
        /// Index contains x,y matching scale
        /// Only valid if the scale matching is enabled)
        /// Match rectangular ROIs (important if stretching the axes)
        /// Peform Scale matching for each method in IndividualScores[i]
        /// </summary>
        public double[] MatchingScale { get; }

        /// <summary>
        /// Gray value of image at peak matching position
        /// </summary>
        public double MatchPosGrayScale { get; }

        /// <summary>
        /// Gray value of image at peak matching position where the
        /// template is mean-subtracted. (Local Change at the pixel position)
        /// </summary>
        public double MatchPosNeighborhoodGrayScale { get; }

        /// <summary>
        /// Implies which template was best matched with the image
        /// This is only valid when multiple templates for the same
        /// material are provided.
        /// </summary>
        public String BestMatchedTemplate { get; }

        /// <summary>
        /// Parameter-less Constructor
        /// </summary>
        public MSFTemplateMatchResults()
        {

        }
        /// <summary>
        /// Template Matching Results for Match Threshold
        /// </summary>
        public MSFTemplateMatchResults(Point2f pos, double matchingScore, double[] indivScores, double angle, double[] pixscale, double[] scale, double posGray, double posNeighbGray, string bestTemplate)
        {
            // The arrays are stored as given, not copied, so a caller changing them afterwards
            // changes this result too.
            Position = pos;
            MatchingScore = matchingScore;
            // Slot order is gray, Sobel, variance, background corrected, C and B normalized; an
            // unused space holds 0 so every result has the same length.
            IndividualScores = indivScores;
            MatchingAngle = angle;
            // PixelSizeScale and MatchingScale are expected to follow the same per-method indexing
            // as IndividualScores.
            PixelSizeScale = pixscale;
            MatchingScale = scale;
            MatchPosGrayScale = posGray;
            MatchPosNeighborhoodGrayScale = posNeighbGray;
            // Only meaningful when several templates were supplied; with one template it names
            // that template.
            BestMatchedTemplate = bestTemplate;
        }
    }
}
