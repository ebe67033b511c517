/*
 * Declares template matching in two forms. Single-template correlation returns a position and a
 * score. Multi feature space matching over several templates returns a list of richer results and
 * is configured by a parameter set and a feature-space selection filled in by the caller. Simple
 * results give positions as IPointFloat, and multi feature space results use OpenCvSharp Point2f.
 */
using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Result of a template match
    /// </summary>
    public interface ITemplateMatchResults
    {
        IPointFloat Position { get; }
        double MatchingScore { get; }
    }

    /// <summary>
    /// Matches templates in images
    /// </summary>
    public interface ITemplateMatcher
    {
        /// <summary>
        /// These three correlators take the concrete AdornedBitmapSource class rather than the
        /// interface, and weightedCentroid defaults to true.
        /// </summary>
        ITemplateMatchResults PhaseCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true);
        ITemplateMatchResults CrossCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true);
        ITemplateMatchResults DCMCorrelation(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true);
        /// <summary>
        /// Defaults: both pixel sizes 1, ccfThresh 1, and BrightnessNormalized matching. The return
        /// shape matches IApplications.IntraImageMagCalAccuracy.
        /// </summary>
        List<KeyValuePair<IPointFloat, float>> TemplatePatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource template, float imagePixelSize = 1f, float templatePixelSize = 1f, float ccfThresh = 1f, TemplateMatchType matchType = TemplateMatchType.BrightnessNormalized);
        List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs);
        /// <summary>
        /// The ROI is given as left, right, top, bottom. That order differs from CropImage's
        /// startX, startY, width, height, so values cannot be passed across unchanged.
        /// </summary>
        List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, int roi_left, int roi_right, int roi_top, int roi_bottom, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs);
        List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource mask, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs);
    }

    /// <summary>
    /// Result of a multi feature space template match
    /// </summary>
    public interface IMSFTemplateMatchResults
    {
        Point2f Position { get; }
        double MatchingScore { get; }
        /// <summary>
        /// MSFTemplateMatchResults keeps the arrays passed to its constructor by reference. Its
        /// parameterless constructor leaves these arrays and BestMatchedTemplate null.
        /// </summary>
        double[] IndividualScores { get; }
        double MatchingAngle { get; }
        double[] PixelSizeScale { get; }
        double[] MatchingScale { get; }
        double MatchPosGrayScale { get; }
        double MatchPosNeighborhoodGrayScale { get; }
        string BestMatchedTemplate { get; }
    }

    /// <summary>
    /// Selection of the feature spaces used for matching
    /// </summary>
    public interface IMSFTemplateMatcherFeatureSpaceSelect
    {
        /// <summary>
        /// MSFTemplateMatcherFeatureSpaceSelect's parameterless constructor leaves all five flags
        /// false. Its five-argument constructor takes them in the order declared here.
        /// </summary>
        bool OriginalGrayMatch { get; set; }
        bool BoundarySobelMatch { get; set; }
        bool VarianceFilteredMatch { get; set; }
        bool BackgroundCorrectedMatch { get; set; }
        bool CBNormalizedMatch { get; set; }
    }

    /// <summary>
    /// Parameters of a multi feature space template match
    /// </summary>
    public interface IMSFTemplateMatcherParams
    {
        double image_pixelSizeX { get; set; }
        double image_pixelSizeY { get; set; }
        double templateImage_pixelSizeX { get; set; }
        double templateImage_pixelSizeY { get; set; }
        double startScale { get; set; }
        double ccf { get; set; }
        bool rotationMatch { get; set; }
        double rotationMin { get; set; }
        double rotationMax { get; set; }
        double rotationStep { get; set; }
        bool scaledMatch { get; set; }
        double scaleMin { get; set; }
        double scaleMax { get; set; }
        double scaleStep { get; set; }
        bool nonMaximaSuppression { get; set; }
        double nonMaxSuppressionDistance { get; set; }
        bool writeFeatureSpaceImages { get; set; }
        bool writeCSVFiles { get; set; }
        string outFile { get; set; }
        /// <summary>
        /// tFiles and ExtendedConfScore have only getters, so they cannot be set through this
        /// interface.
        /// </summary>
        string[] tFiles { get; }
        bool ExtendedConfScore { get; }
    }
}
