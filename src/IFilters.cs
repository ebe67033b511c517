/*
 * Declares the library's filtering, morphology, edge, geometry, arithmetic, frequency-domain and
 * conversion operations as one interface over IAdornedBitmapSource. Most members take a source
 * image and return a new IAdornedBitmapSource, so calls can be chained by passing one result into
 * the next. Paired results come back in the holder types IMagnitudeDirectionBitMap, IComplexBitMap
 * and IAmplitudePhaseBitMap. Some members also accept these types as input, so a forward transform
 * and its inverse share one type. A few members use OpenCvSharp types directly: object centres are
 * returned as Point arrays, and one normalization overload works on Mat.
 */
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Image filters and transforms
    /// </summary>
    public interface IFilters
    {
        /// <summary>
        /// Both optional arguments have defaults, so a call that passes only the image is valid.
        /// The sigma is a float and the save path is a plain string.
        /// </summary>
        IAdornedBitmapSource GradientTrendCorrection(IAdornedBitmapSource imageToCorrect, float gausSigma = 0f, string trendImageSavePath = "");
        IAdornedBitmapSource MeanFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource HarmonicMeanFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource ContraHarmonicMeanFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, float Q);
        IAdornedBitmapSource GeometricMeanFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        /// <summary>
        /// Lower and upper trims are separate ints named as percentages, so a caller can ask for
        /// asymmetric trimming, for example 5 below and 10 above.
        /// </summary>
        IAdornedBitmapSource TrimmedMeanFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, int percentageLowerTrim, int percentageHigherTrim);
        IAdornedBitmapSource MedianFilter(IAdornedBitmapSource src, int windowSize);
        IAdornedBitmapSource WeightedMedianFilter(IAdornedBitmapSource src, int radius);
        /// <summary>
        /// meanWeight defaults to 0.5 when omitted.
        /// </summary>
        IAdornedBitmapSource MeanVarianceFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, float meanWeight = 0.5f);
        IAdornedBitmapSource VarianceFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource MinimumMeanSquaredErrorFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource MaxFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource MinFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource RangeFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource EntropyFilter(IAdornedBitmapSource src);
        IAdornedBitmapSource GaussianFilter(IAdornedBitmapSource src, float sigma);
        /// <summary>
        /// This overload takes separate horizontal and vertical sigmas. The one-sigma overload
        /// above is picked when only one float follows the image.
        /// </summary>
        IAdornedBitmapSource GaussianFilter(IAdornedBitmapSource src, float sigmaX, float sigmaY);
        IAdornedBitmapSource MaxMinFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource LaplacianFilter(IAdornedBitmapSource src);
        IAdornedBitmapSource LaplacianOfGaussianFilter(IAdornedBitmapSource src, float sigma);
        /// <summary>
        /// clipNeg defaults to true, so a caller must pass false explicitly to request the
        /// unclipped form.
        /// </summary>
        IAdornedBitmapSource DifferenceOfGaussianFilter(IAdornedBitmapSource src, float sigma1, float sigma2, bool clipNeg = true);
        IAdornedBitmapSource SharpenByLaplacianFilter(IAdornedBitmapSource src, float sharpWeight, float sigma = 1f);
        IAdornedBitmapSource GetBackgroundImage(IAdornedBitmapSource src, int windowSize);
        IAdornedBitmapSource BackgroundLevellingFilter(IAdornedBitmapSource src, int windowSize);
        IAdornedBitmapSource LinearRangeContrastStretchFilter(IAdornedBitmapSource src, int minRange, int maxRange, float theta);
        IAdornedBitmapSource LocalContrastStretchFilter(IAdornedBitmapSource src, int distance, float sigma);
        IAdornedBitmapSource GammaContrastFilter(IAdornedBitmapSource src, float gamma);
        IAdornedBitmapSource HistogramEqualization(IAdornedBitmapSource src);
        IAdornedBitmapSource AdaptiveHistogramEqualization(IAdornedBitmapSource src, int windowWidth, int windowHeight);
        IAdornedBitmapSource ContrastLimitingAdaptiveHistogramEqualization(IAdornedBitmapSource src, int windowWidth, int windowHeight, float cLimit);
        IAdornedBitmapSource HistogramStretchFilter(IAdornedBitmapSource src, int lowLimit, int highLimit);
        /// <summary>
        /// ptg defaults to 0.1 and is a float, unlike the int limits of HistogramStretchFilter
        /// above.
        /// </summary>
        IAdornedBitmapSource AutoHistogramStretchFilter(IAdornedBitmapSource src, float ptg = 0.1f);
        IAdornedBitmapSource LinearScaleFilter(IAdornedBitmapSource src);
        IAdornedBitmapSource LinearScaleFilterMinMax(IAdornedBitmapSource src, float minVal, float maxVal);
        IAdornedBitmapSource EdgePreservingSmoothing(IAdornedBitmapSource src, float sigmaS = 11f, float sigmaR = 0.4f);
        IAdornedBitmapSource HeatEquationSmoothingFilter(IAdornedBitmapSource src, int iterations = 10);
        IAdornedBitmapSource WienerFilterGaussianPSF(IAdornedBitmapSource src, float sigma);
        IAdornedBitmapSource WienerFilterImagePSF(IAdornedBitmapSource src, IAdornedBitmapSource psf);
        IAdornedBitmapSource PeronaMalikAnisotropicSmoothing(IAdornedBitmapSource src, int iter = 20);
        IAdornedBitmapSource AnisotropicSmoothingFilter(IAdornedBitmapSource src, int iterations = 100);
        IAdornedBitmapSource MeanShiftFilter(IAdornedBitmapSource src, float spatialWindowRadius, float grayscaleWindowRadius, int iterations = 1);
        IAdornedBitmapSource BilateralSmoothingFilter(IAdornedBitmapSource src, float sigmaGray, float sigmaSpace, int iterations);
        /// <summary>
        /// The morphology members from here through HitMiss share one pattern: a window width and
        /// height plus a FilterShape of RECT, CROSS or ELLIPSE. Omitting the shape selects
        /// FilterShape.RECT.
        /// </summary>
        IAdornedBitmapSource WhiteTopHatFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource BlackTopHatFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource RollBallFilter(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource MorphologicalErosion(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource MorphologicalDilation(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource MorphologicalClosing(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource MorphologicalOpening(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        IAdornedBitmapSource HitMiss(IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT);
        /// <summary>
        /// The hit and miss parts each get their own width, height and shape, and both shapes
        /// default to FilterShape.RECT.
        /// </summary>
        IAdornedBitmapSource HitB0andMissB1(IAdornedBitmapSource src, int windowWidth_Hit, int windowHeight_Hit, int windowWidth_Miss, int windowHeight_Miss, FilterShape shapeHit = FilterShape.RECT, FilterShape shapeMiss = FilterShape.RECT);
        IAdornedBitmapSource DistanceTransform(IAdornedBitmapSource binaryImage);
        IAdornedBitmapSource DistanceTransformLabelledImage(IAdornedBitmapSource src);
        /// <summary>
        /// scale defaults to 1. This member and the edge filters after it return an
        /// IMagnitudeDirectionBitMap pair, except SobelEdgeMagFilter, which returns a single image.
        /// </summary>
        IMagnitudeDirectionBitMap GradientImage(IAdornedBitmapSource src, int scale = 1);
        IMagnitudeDirectionBitMap RobertsEdgeFilter(IAdornedBitmapSource src);
        IMagnitudeDirectionBitMap KirschEdgeFilter(IAdornedBitmapSource src);
        IMagnitudeDirectionBitMap DirectionalEdgeFilter(IAdornedBitmapSource src);
        IMagnitudeDirectionBitMap ZeroCrossingEdgeFilter(IAdornedBitmapSource src);
        IMagnitudeDirectionBitMap SobelEdgeFilter(IAdornedBitmapSource src);
        IAdornedBitmapSource SobelEdgeMagFilter(IAdornedBitmapSource src);
        /// <summary>
        /// The two thresholds are required, while sigma defaults to 1.
        /// </summary>
        IAdornedBitmapSource CannyEdgeFilter(IAdornedBitmapSource src, float thr1, float thr2, float sigma = 1f);
        IAdornedBitmapSource RidgeFilter(IAdornedBitmapSource src);
        /// <summary>
        /// Takes a parameter named binaryImg and returns an IAdornedBitmapSource. That result type
        /// matches the parameters named labelledImg or labelledImage in GetObjectCenters,
        /// Gray2ColComponent and FindLabelledMask.
        /// </summary>
        IAdornedBitmapSource LabelObjects(IAdornedBitmapSource binaryImg);
        IAdornedBitmapSource SizeFiltering(IAdornedBitmapSource binaryImg, int sizeMin, int sizeMax);
        IAdornedBitmapSource TranslateImage(IAdornedBitmapSource src, int offsetX, int offsetY);
        IAdornedBitmapSource ResizeImage(IAdornedBitmapSource src, float scaleX, float scaleY);
        /// <summary>
        /// This overload differs from the one above only by int versus float arguments, so C#
        /// overload resolution decides which runs. For example, ResizeImage(src, 2, 2) binds here
        /// and asks for a 2 by 2 image, while ResizeImage(src, 2f, 2f) binds to the scale-factor
        /// overload.
        /// </summary>
        IAdornedBitmapSource ResizeImage(IAdornedBitmapSource src, int newWidth, int newHeight);
        IAdornedBitmapSource RotateImage(IAdornedBitmapSource src, float theta);
        /// <summary>
        /// Two subtraction variants exist: this one is named for clipping negatives, and
        /// SubtractImage has no such qualifier. Callers choose explicitly.
        /// </summary>
        IAdornedBitmapSource SubtractImageClipNegative(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource SubtractImage(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource AddImages(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource AverageImages(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource GaborFilter(IAdornedBitmapSource src, float sigma, float theta, float lambda, float gamma = 1f, float psi = 0f);
        IAdornedBitmapSource ColImg2Gray(IAdornedBitmapSource src);
        IAdornedBitmapSource Gray2ColImg(IAdornedBitmapSource src);
        IAdornedBitmapSource Gray2ColComponent(IAdornedBitmapSource labelledImage);
        IAdornedBitmapSource GrayReverseImage(IAdornedBitmapSource src);
        /// <summary>
        /// Returns OpenCvSharp Point, whose coordinates are ints, so sub-pixel centre positions
        /// cannot be carried in this return type.
        /// </summary>
        Point[] GetObjectCenters(IAdornedBitmapSource labelledImg);
        /// <summary>
        /// Takes the source intensity image alongside the labelled image, but still returns integer
        /// Point centres.
        /// </summary>
        Point[] GetWeightedObjectCenters(IAdornedBitmapSource labelledImg, IAdornedBitmapSource src);
        /// <summary>
        /// The IComplexBitMap returned here is the type InverseFFT accepts, so the two calls can be
        /// chained directly.
        /// </summary>
        IComplexBitMap ForwardFFT(IAdornedBitmapSource src);
        IAdornedBitmapSource InverseFFT(IComplexBitMap src);
        /// <summary>
        /// By default quadrants are not rearranged, while log scaling and normalization are on. The
        /// result feeds InverseAmplitudePhaseSpectra, whose IComplexBitMap output can go on to
        /// InverseFFT, or it can go to AmplitudePhaseSpectra2Image.
        /// </summary>
        IAmplitudePhaseBitMap AmplitudePhaseSpectra(IAdornedBitmapSource src, bool rearrangeQuadrants = false, bool logScale = true, bool normalize = true);
        IComplexBitMap InverseAmplitudePhaseSpectra(IAmplitudePhaseBitMap data);
        IAdornedBitmapSource AmplitudePhaseSpectra2Image(IAmplitudePhaseBitMap data);
        IAdornedBitmapSource MultiplyImages(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource DivideImages(IAdornedBitmapSource src1, IAdornedBitmapSource src2);
        IAdornedBitmapSource NonLinearContrastEnhancementFilter(IAdornedBitmapSource src, int windowSize, float thr = 0f);
        /// <summary>
        /// diffRange is a double, unlike most numeric arguments here, and minSize defaults to 9.
        /// </summary>
        IAdornedBitmapSource SplitAndMergeFiltering(IAdornedBitmapSource src, double diffRange, int minSize = 9);
        IAdornedBitmapSource DirectionalReactionDiffusion(IAdornedBitmapSource src, int iter = 2);
        IAdornedBitmapSource EnhanceDirectional(IAdornedBitmapSource src, int iter = 3);
        IAdornedBitmapSource SmoothBeltrami(IAdornedBitmapSource src, float Scale, float Accln, float beta);
        IAdornedBitmapSource BrightnessNormalize(IAdornedBitmapSource src);
        /// <summary>
        /// Returns nothing and takes the full path including the file name as one string.
        /// </summary>
        void Save32BitImage(IAdornedBitmapSource src, string FullPathAndFileName);
        IAdornedBitmapSource Scale32BitImageForDisplay(IAdornedBitmapSource src);
        /// <summary>
        /// tp is one of the PixelType values Byte, ByteScaled, Int, Float or SignedInt.
        /// </summary>
        IAdornedBitmapSource ImageConvertTo(IAdornedBitmapSource src, PixelType tp);
        IAdornedBitmapSource FindLabelledMask(IAdornedBitmapSource labelledImage, int label);
        IAdornedBitmapSource CropImage(IAdornedBitmapSource src, int startX, int startY, int width, int height);
        /// <summary>
        /// val defaults to -1 and is an int.
        /// </summary>
        IAdornedBitmapSource PadImage(IAdornedBitmapSource src, int padTop, int padBottom, int padLeft, int padRight, int val = -1);
        IAdornedBitmapSource CoherenceEnhancingFilter(IAdornedBitmapSource src, int ksize, int neighbSize = 3, int iter = 10, float blend = 0.5f);
        IAdornedBitmapSource ImageStandardize(IAdornedBitmapSource src);
        IAdornedBitmapSource HampelFilter(IAdornedBitmapSource src, int windowSize, float t = 0f);
        /// <summary>
        /// Takes its four margins in the same order as PadImage (top, bottom, left, right), so the
        /// same four values can be passed to both.
        /// </summary>
        IAdornedBitmapSource UnpadImage(IAdornedBitmapSource src, int unpadTop, int unpadBottom, int unpadLeft, int unpadRight);
        /// <summary>
        /// The window is an OpenCvSharp Size. This overload and the next take identical arguments
        /// apart from the image type.
        /// </summary>
        IAdornedBitmapSource CandBnormalization(IAdornedBitmapSource inImage, double bgMin, double bgMax, Size window, bool equalize, double stretchLowEnd, double stretchHighEnd);
        /// <summary>
        /// Takes and returns Mat, so callers that already hold a Mat can use it without an
        /// IAdornedBitmapSource.
        /// </summary>
        Mat CandBnormalization(Mat inImage, double bgMin, double bgMax, Size window, bool equalize, double stretchLowEnd, double stretchHighEnd);
    }
}
