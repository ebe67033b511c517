/*
 * Declares scalar sharpness measures, operations that combine or transform images, and
 * thresholding and labelling for segmentation. Sharpness members return one double per image. The
 * operators either fold a list of frames into one image or take a MathOperations, ImageStat or
 * logicOperator value to choose what they compute.
 */
using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Sharpness metrics of an image
    /// </summary>
    public interface IMetrics
    {
        /// <summary>
        /// startSample and endSample are ints, and absolute defaults to false.
        /// </summary>
        double PyramidSharpness(IAdornedBitmapSource image, int startSample, int endSample, bool absolute = false);
        double DWTSharpness(IAdornedBitmapSource image);
    }

    /// <summary>
    /// Operations on one or more images
    /// </summary>
    public interface IOperators
    {
        /// <summary>
        /// The region is a nullable Rectangle, so a call can pass null. weightIndex is a plain int.
        /// </summary>
        IAdornedBitmapSource DriftCorrectedFrameIntegrationRealTime(IAdornedBitmapSource sourceBlendImage, IAdornedBitmapSource destinationImage, System.Drawing.Rectangle? regionOfInterest, int weightIndex);
        /// <summary>
        /// Mirrors the member above but takes and returns Mat for the blended image, while the
        /// destination stays an IAdornedBitmapSource.
        /// </summary>
        Mat DriftCorrectedFrameIntegrationRealTimeMat(Mat sourceBlendImage, IAdornedBitmapSource destinationImage, System.Drawing.Rectangle? regionOfInterest, int weightIndex);
        IAdornedBitmapSource Integrate(List<IAdornedBitmapSource> bitmapSources);
        IAdornedBitmapSource DriftCorrectedRegionIntegration(IAdornedBitmapSource sourceImage, System.Drawing.Rectangle templateArea, List<IAdornedBitmapSource> bitmapSources);
        IAdornedBitmapSource DriftCorrectedFrameIntegration(IAdornedBitmapSource sourceImage, System.Drawing.Rectangle templateArea, List<IAdornedBitmapSource> bitmapSources);
        /// <summary>
        /// sigma defaults to 0.3.
        /// </summary>
        IAdornedBitmapSource DriftCorrectedFrameIntegrationAdvanced(List<IAdornedBitmapSource> bitmapSources, float sigma = 0.3f);
        IAdornedBitmapSource ScalarMathOperations(IAdornedBitmapSource src, float scalarVal, MathOperations operate);
        /// <summary>
        /// Returns a single float for any ImageStat value, including the non-zero variants.
        /// </summary>
        float ImageStatistics(IAdornedBitmapSource src, ImageStat operate);
        IAdornedBitmapSource ImageLogicOperations(IAdornedBitmapSource binaryImage1, IAdornedBitmapSource binaryImage2, logicOperator op);
    }

    /// <summary>
    /// Segmentation of an image
    /// </summary>
    public interface ISegmentation
    {
        IAdornedBitmapSource ThresholdingOtsu(IAdornedBitmapSource src);
        IAdornedBitmapSource ThresholdingAdaptiveGaussian(IAdornedBitmapSource src, int windowSize);
        IAdornedBitmapSource ThresholdingAdaptiveMean(IAdornedBitmapSource src, int windowSize);
        IAdornedBitmapSource ThresholdingAtMean(IAdornedBitmapSource src);
        IAdornedBitmapSource ThresholdingAtMeanPlusStd(IAdornedBitmapSource src, float alpha = 1f);
        IAdornedBitmapSource ThresholdingAtThresh(IAdornedBitmapSource src, float thresh);
        /// <summary>
        /// Takes binaryImg, as LabelObjects in IFilters does.
        /// </summary>
        IAdornedBitmapSource ComponentLabeling(IAdornedBitmapSource binaryImg);
        IAdornedBitmapSource ThresholdKittler(IAdornedBitmapSource src);
        IAdornedBitmapSource GetForeground(IAdornedBitmapSource src, int val);
    }
}
