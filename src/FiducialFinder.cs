/*
 * Locates a fiducial mark in an image by template matching and reports where it lies relative to
 * the image centre, both in pixels and as a length. Find chooses one of three paths: built-in flat
 * or tilt template pairs chosen from image metadata, a caller-supplied template with pixel sizes
 * from the parameters or the metadata, or a caller-supplied template for an image with no
 * metadata. Each path first rescales the original so that its pixels cover the same length as the
 * template's. It then runs both images through StandardizeMat, which turns them into
 * contrast-equalized edge maps. Matching runs on the image as given and on copies flipped about
 * each axis, and the centres are averaged and mapped back into original pixel coordinates. The
 * centre is converted to an offset from the image centre and returned in a FiducialFinderResults
 * value, whose IsSuccessful and FailureMessage report threshold misses and caught exceptions.
 */
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Acquisition;
using Rendario.Common.Metadata.Instrument;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Common.Metadata.QuantifiedInterfaces;
using Rendario.Common.Metadata.StageSettings;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using OpenCvSharp.WpfExtensions;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Holds no state beyond its constants, so each call works only on its arguments and locals.
    /// </summary>
    internal class FiducialFinder : IFiducialFinder
    {
        #region Private Constants
        /// <summary>
        /// Used both as the median blur aperture and as the Sobel aperture in StandardizeMat.
        /// OpenCV requires both of these to be odd.
        /// </summary>
        const int medianKernelSize = 3;
        /// <summary>
        /// The Gaussian kernel side is this value times the per-image factor, and the factor is
        /// also the sigma. That gives 3 x 3 = 9 for the original image and 3 x 1 = 3 for templates.
        /// </summary>
        const int gaussianKernelSizeOriginal = 3;
        const int gaussianKernelSizeTemplate = 1;
        /// <summary>
        /// Equal weights with no offset average the absolute X and Y gradients into a single edge
        /// image.
        /// </summary>
        const double sobelWeightedAlpha = 0.5;
        const double sobelWeightedBeta = 0.5;
        const double sobelWeightedGamma = 0;
        const int clipLimit = 0;
        /// <summary>
        /// CLAHE equalizes histograms over a grid of this many tiles per side, here 4 x 4.
        /// </summary>
        const int tileGridOneSize = 4;
        const int cannyThreshold = 10;
        const int fiducialValidThreshold = 400;
        /// <summary>
        /// Boundary for the stage alpha value in IsImageTilt. A value equal to it counts as at or
        /// above the boundary.
        /// </summary>
        const double alphaTilt = 0.001;
        /// <summary>
        /// Acceptance floors for the first and second template of a built-in pair in
        /// GetXYCenterCoordinates. A score must be strictly above its floor to be accepted. The
        /// second, lower floor is also the fixed floor in GetXYCenterCoordinatesByTemplateImage.
        /// </summary>
        const double thresholdMatchingScore1 = 0.16;
        const double thresholdMatchingScore2 = 0.08;
        /// <summary>
        /// Pixel sizes assumed for the built-in flat and tilt templates. The original image's pixel
        /// size divided by one of these gives the zoom that rescales the image to template scale.
        /// </summary>
        const double pixelSizeXFlat = 7.32422E-08;
        const double pixelSizeYFlat = 7.32422E-08;
        const double pixelSizeXTilt = 3.90625E-08;
        const double pixelSizeYTilt = 3.90625E-08;
        /// <summary>
        /// Manifest resource names read by GetImageFromEmbeddedResource. Each must match an
        /// embedded resource name exactly.
        /// </summary>
        const string templateFlat1 = "ComputerVisionLibrary.FiducialTemplates.Template_Flat_1.tif";
        const string templateFlat2 = "ComputerVisionLibrary.FiducialTemplates.Template_Flat_2.tif";
        const string templateTilt1 = "ComputerVisionLibrary.FiducialTemplates.Template_Tilt_1.tif";
        const string templateTilt2 = "ComputerVisionLibrary.FiducialTemplates.Template_Tilt_2.tif";
        /// <summary>
        /// Compared against the instrument class ignoring case. A match forces the flat templates.
        /// </summary>
        const string instrumentClassExSolve = "ExSolve";
        /// <summary>
        /// Subtracted from the size ratio in the crop step, so a template ends up strictly inside
        /// the original even when the two are the same size.
        /// </summary>
        const double scalarPadding = 0.01;
        /// <summary>
        /// Number of decimal places kept in pixel centres, which are rounded half away from zero.
        /// </summary>
        const int floatingPointDigits = 3;
        /// <summary>
        /// Divisor that scales 16-bit pixel values down into 8-bit range.
        /// </summary>
        const int imageColorCount = 256;
        #endregion


        #region Private Methods
        /// <summary>
        /// Turns an image into a contrast-equalized edge map, so that template and original are
        /// compared by their structure rather than their brightness. The steps are gray conversion,
        /// a 3 x 3 median, a Gaussian blur (wider for originals), Sobel in X and Y, absolute
        /// values, a 50/50 average, and then CLAHE. The input Mat is not disposed here, and the
        /// caller owns the returned Mat.
        /// </summary>
        public Mat StandardizeMat(Mat inputMat, bool isTemplate)
        {
            Mat outputMat = new Mat();
            Mat grayMat = new Mat();
            Mat medianedMat = new Mat();
            Mat gaussianMat = new Mat();
            Mat sobelXMat = new Mat();
            Mat absSobelXMat = new Mat();
            Mat sobelYMat = new Mat();
            Mat absSobelYMat = new Mat();
            Mat weightedMat = new Mat();
            int gaussianKernelSize = 0;

            if (inputMat == null)
            {
                throw new ArgumentNullException(nameof(inputMat));
            }
            
            // CLAHE below takes one channel only, so a colour input (such as a template that
            // libgdiplus decodes as 24-bit RGB) is reduced to gray first.
            grayMat = BasicSmoothingFilters.Img2Gray(inputMat);
            // The median runs before the Gaussian so that isolated outlier pixels are removed
            // rather than spread into their neighbours.
            Cv2.MedianBlur(grayMat, medianedMat, medianKernelSize);
            if(isTemplate)
            {
                gaussianKernelSize = gaussianKernelSizeTemplate;
            }
            else
            {
                gaussianKernelSize = gaussianKernelSizeOriginal;
            }
            // Templates get a 3 x 3 kernel with sigma 1, and originals get a 9 x 9 kernel with
            // sigma 3.
            Cv2.GaussianBlur(medianedMat, gaussianMat, new OpenCvSharp.Size(gaussianKernelSizeOriginal * gaussianKernelSize , gaussianKernelSizeOriginal * gaussianKernelSize), gaussianKernelSize, gaussianKernelSize);

            // The CV_64F output keeps negative gradients, which an 8-bit output would clip to
            // zero. ConvertScaleAbs below folds them into positive 8-bit magnitudes.
            Cv2.Sobel(gaussianMat, sobelXMat, MatType.CV_64F, 1, 0, medianKernelSize, 1, 0, BorderTypes.Default);
            Cv2.Sobel(gaussianMat, sobelYMat, MatType.CV_64F, 0, 1, medianKernelSize, 1, 0, BorderTypes.Default);
  
            
            
            Cv2.ConvertScaleAbs(sobelXMat, absSobelXMat);
            Cv2.ConvertScaleAbs(sobelYMat, absSobelYMat);
            // Each output pixel is 0.5 * |dx| + 0.5 * |dy|. For |dx| = 100 and |dy| = 40 the
            // result is 70.
            Cv2.AddWeighted(absSobelXMat, sobelWeightedAlpha, absSobelYMat, sobelWeightedBeta, sobelWeightedGamma, weightedMat);
            // CLAHE wraps a native object, so it is disposed in the finally block even if Apply
            // throws.
            CLAHE clahe = OpenCvSharp.Cv2.CreateCLAHE();
            try
            {
                clahe.ClipLimit = clipLimit;
                clahe.TilesGridSize = new OpenCvSharp.Size(tileGridOneSize, tileGridOneSize);
                clahe.Apply(weightedMat, outputMat);
            }
            finally
            {
                clahe?.Dispose();
            }

            // Releases the native buffers of the intermediates now instead of leaving them to
            // finalization. outputMat is kept because it is returned.
            if (medianedMat != null)
            {
                medianedMat.Dispose();
            }
            if (gaussianMat != null)
            {
                gaussianMat.Dispose();
            }
            if (sobelXMat != null)
            {
                sobelXMat.Dispose();
            }
            if (sobelYMat != null)
            {
                sobelYMat.Dispose();
            }
            if (absSobelXMat != null)
            {
                absSobelXMat.Dispose();
            }
            if (absSobelYMat != null)
            {
                absSobelYMat.Dispose();
            }
            if (weightedMat != null)
            {
                weightedMat.Dispose();
            }
            if (grayMat != null)
            {
                grayMat.Dispose();
            }

            return outputMat;
        }

        /// <summary>
        /// Decides whether the tilt templates apply. An instrument class of ExSolve, ignoring case,
        /// always means flat. Otherwise the rule depends on the beam: an electron beam counts as
        /// tilted when alpha is below 0.001, and an ion beam when alpha is 0.001 or more. For
        /// example, Ion with alpha 0.5 gives true, while Electron with 0.5 gives false. Any other
        /// beam type gives false. instrumentClass must not be null, because ToUpper is called on
        /// it.
        /// </summary>
        public bool IsImageTilt(BeamType beamType, double alphaValue, string instrumentClass)
        {
            bool isImageTilt = false;

            if (instrumentClass.ToUpper() == instrumentClassExSolve.ToUpper())
            {
                isImageTilt = false;
            }
            else if(beamType == BeamType.Electron && alphaValue >= alphaTilt)
            {
                isImageTilt = false;
            }
            else if (beamType == BeamType.Electron && alphaValue < alphaTilt)
            {
                isImageTilt = true;
            }
            else if (beamType == BeamType.Ion && alphaValue >= alphaTilt)
            {
                isImageTilt = true;
            }
            else if (beamType == BeamType.Ion && alphaValue < alphaTilt)
            {
                isImageTilt = false;
            }

            return isImageTilt; 

        }
        /// <summary>
        /// MatchTemplate needs a template no larger than the image, so a template that does not fit
        /// is cut down around its centre. The aspect ratio is kept, and the scale is the smaller
        /// size ratio minus 0.01. For example, with an original of 500 x 400 and a template of 600
        /// x 300, the ratios are 0.833 and 1.333 and the scale is 0.823. That gives a 494 x 247
        /// crop at offset (53, 26), where Convert.ToInt32 rounds 26.5 to the even 26. A template
        /// already more than 1 percent smaller on both axes is returned unchanged.
        /// </summary>
        private Mat CropTemplateImage(Mat originalMat, Mat templateMat)
        {
            int originalWidth = originalMat.Width;
            int originalHeight = originalMat.Height;

            int templateWidth = templateMat.Width;
            int templateHeight = templateMat.Height;

            double widthRatio = originalWidth / Convert.ToDouble(templateWidth);
            double heightRatio = originalHeight / Convert.ToDouble(templateHeight);

            double minimumRatio = Math.Min(widthRatio, heightRatio) - scalarPadding;

            if (minimumRatio < 1)
            {
                double cropedHeight = templateHeight * minimumRatio;
                double cropedWidth = templateWidth * minimumRatio;

                double yCenter = (templateHeight - cropedHeight) / 2;
                double xCenter = (templateWidth - cropedWidth) / 2;

                templateMat = templateMat.Clone(new OpenCvSharp.Rect(Convert.ToInt32(xCenter), Convert.ToInt32(yCenter), Convert.ToInt32(cropedWidth), Convert.ToInt32(cropedHeight)));
            }
            return templateMat;


        }
        /// <summary>
        /// Matches both templates of a built-in pair and keeps one centre. The higher-scoring
        /// template wins if it clears its own floor (above 0.16 for the first, above 0.08 for the
        /// second); otherwise the other template is tried against its own floor. For example, with
        /// scores 0.14 and 0.10, the first is higher but not above 0.16, so the second wins because
        /// 0.10 &gt; 0.08. When neither template clears its floor, IsSuccessful is false, but the
        /// position fields are still computed from a centre of (0, 0).
        /// </summary>
        private void GetXYCenterCoordinates(Mat originalMat, Mat templateMat1, Mat templateMat2, double zoomX, double zoomY, double pixelSizeXOriginal, double originalWidth, double originalHeight, out FiducialFinderResults fiducialFinderStruct)
        {
            // The result starts as a success. Only a threshold miss or a caught exception clears
            // it.
            fiducialFinderStruct = new FiducialFinderResults
            {
                IsSuccessful = true,
                FailureMessage = string.Empty
            };

            double template1_CenterX = 0;
            double template1_CenterY = 0;
            double template1_MaximumMatchingScore = 0;
            double template2_CenterX = 0;
            double template2_CenterY = 0;
            double template2_MaximumMatchingScore = 0;
            double actualCenterX = 0;
            double actualCenterY = 0;
            double actualMaximumMatchingScore = 0;

            // Null inputs throw before the try block, so they reach the caller as exceptions
            // rather than as a FailureMessage.
            if (originalMat == null)
            {
                throw new ArgumentNullException(nameof(originalMat));
            }
            else if (templateMat1 == null)
            {
                throw new ArgumentNullException(nameof(templateMat1));
            }
            else if (templateMat2 == null)
            {
                throw new ArgumentNullException(nameof(templateMat2));
            }

            try
            {
                // Each template is cropped against the original before it is matched. The cropped
                // Mat replaces only the local reference.
                templateMat1 = CropTemplateImage(originalMat, templateMat1);
                FindCenterXYMaximumMatchingScoreAfterFlip(originalMat, templateMat1, zoomX, zoomY, originalWidth, originalHeight, out template1_CenterX, out template1_CenterY, out template1_MaximumMatchingScore);
                templateMat2 = CropTemplateImage(originalMat, templateMat2);
                FindCenterXYMaximumMatchingScoreAfterFlip(originalMat, templateMat2, zoomX, zoomY, originalWidth, originalHeight, out template2_CenterX, out template2_CenterY, out template2_MaximumMatchingScore);
                if (template1_MaximumMatchingScore >= template2_MaximumMatchingScore)
                {
                    if (template1_MaximumMatchingScore > thresholdMatchingScore1)
                    {
                        actualCenterX = template1_CenterX;
                        actualCenterY = template1_CenterY;
                        actualMaximumMatchingScore = template1_MaximumMatchingScore;
                    }
                    else if (template2_MaximumMatchingScore > thresholdMatchingScore2)
                    {
                        actualCenterX = template2_CenterX;
                        actualCenterY = template2_CenterY;
                        actualMaximumMatchingScore = template2_MaximumMatchingScore;
                    }
                    else
                    {
                        fiducialFinderStruct.IsSuccessful = false;
                        fiducialFinderStruct.FailureMessage = "Calculated maximum matching scores is less or equal to threshold matching scores.";
                    }

                }
                else
                {
                    if (template2_MaximumMatchingScore > thresholdMatchingScore2)
                    {
                        actualCenterX = template2_CenterX;
                        actualCenterY = template2_CenterY;
                        actualMaximumMatchingScore = template2_MaximumMatchingScore;
                    }
                    else if (template1_MaximumMatchingScore > thresholdMatchingScore1)
                    {
                        actualCenterX = template1_CenterX;
                        actualCenterY = template1_CenterY;
                        actualMaximumMatchingScore = template1_MaximumMatchingScore;
                    }
                    else
                    {
                        fiducialFinderStruct.IsSuccessful = false;
                        fiducialFinderStruct.FailureMessage = "Calculated maximum matching scores is less or equal to threshold matching scores.";
                    }

                }
                Point<Length> featurePosition = CalculatePointDistanceFromCenterOriginalMat(originalWidth, originalHeight, pixelSizeXOriginal, actualCenterX, actualCenterY);
                fiducialFinderStruct.FeaturePosition = featurePosition;
                System.Windows.Point pixelLocation = new System.Windows.Point(actualCenterX, actualCenterY);
                fiducialFinderStruct.PixelLocation = pixelLocation;
                // The raw CCoeffNormed score, which lies between -1 and 1, is stored as a
                // fractional percent.
                Percent matchingScore = new Percent(actualMaximumMatchingScore, PercentType.Fractional);
                fiducialFinderStruct.MatchingScore = matchingScore;
            }
            catch (Exception ex)
            {
                fiducialFinderStruct.IsSuccessful = false;
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }

        }
        /// <summary>
        /// Single-template variant used with a caller-supplied template and threshold. Only a
        /// strictly lower score fails, so a score equal to the threshold passes. Position, pixel
        /// location and score are filled in whether or not the threshold is met. The score is
        /// wrapped with PercentType.Unspecified, unlike the Fractional used on the other paths.
        /// </summary>
        private void GetXYCenterCoordinates(Mat originalMat, Mat templateMat, double thresholdMatchingScore, double zoomX, double zoomY, double pixelSizeXOriginal, double originalWidth, double originalHeight, out FiducialFinderResults fiducialFinderStruct)
        {
            fiducialFinderStruct = new FiducialFinderResults
            {
                IsSuccessful = true,
                FailureMessage = string.Empty
            };
            double actualCenterX = 0;
            double actualCenterY = 0;
            double actualMaximumMatchingScore = 0;
            if (originalMat == null)
            {
                throw new ArgumentNullException(nameof(originalMat));
            }
            else if (templateMat == null)
            {
                throw new ArgumentNullException(nameof(templateMat));
            }
            try
            {
                templateMat = CropTemplateImage(originalMat, templateMat);
                FindCenterXYMaximumMatchingScoreAfterFlip(originalMat, templateMat, zoomX, zoomY, originalWidth, originalHeight, out actualCenterX, out actualCenterY, out actualMaximumMatchingScore);
                if (actualMaximumMatchingScore < thresholdMatchingScore)
                {
                    fiducialFinderStruct.IsSuccessful = false;
                    fiducialFinderStruct.FailureMessage = "Calculated maximum matching scores is less or equal to threshold matching scores.";
                }
                Point<Length> featurePosition = CalculatePointDistanceFromCenterOriginalMat(originalWidth, originalHeight, pixelSizeXOriginal, actualCenterX, actualCenterY);
                fiducialFinderStruct.FeaturePosition = featurePosition;
                System.Windows.Point pixelLocation = new System.Windows.Point(actualCenterX, actualCenterY);
                fiducialFinderStruct.PixelLocation = pixelLocation;
                Percent matchingScore = new Percent(actualMaximumMatchingScore, PercentType.Unspecified);
                fiducialFinderStruct.MatchingScore = matchingScore;

            }
            catch (Exception ex)
            {
                fiducialFinderStruct.IsSuccessful = false;
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }
           
            
        }
        /// <summary>
        /// Used by the no-metadata path. It crops the template with the same rule as
        /// CropTemplateImage, but truncates the rectangle with int casts instead of rounding. It
        /// then performs the three-way flip matching itself, without rounding the averaged centre.
        /// Success requires the unflipped score to be above the fixed floor of 0.08; the caller's
        /// ThresholdMatchingScore plays no part here.
        /// </summary>
        private void GetXYCenterCoordinatesByTemplateImage(Mat originalMat, Mat templateMat, double zoomX, double zoomY, double pixelSizeXOriginal, double originalWidth, double originalHeight, out FiducialFinderResults fiducialFinderStruct)
        {
            // Starts from default values, so IsSuccessful stays false if an exception is caught
            // before it is set below.
            fiducialFinderStruct = new FiducialFinderResults();

            if (originalMat == null)
            {
                throw new ArgumentNullException(nameof(originalMat));
            }
            else if (templateMat == null)
            {
                throw new ArgumentNullException(nameof(templateMat));
            }
            try
            {
                int originalWidth_Images = originalMat.Width;
                int originalHeight_Images = originalMat.Height;

                int templateWidth = templateMat.Width;
                int templateHeight = templateMat.Height;

                double widthRatio = originalWidth_Images / Convert.ToDouble(templateWidth);
                double heightRatio = originalHeight_Images / Convert.ToDouble(templateHeight);

                double minimumRatio = Math.Min(widthRatio, heightRatio) - scalarPadding;

                if (minimumRatio < 1)
                {
                    double cropedHeight = templateHeight * minimumRatio;
                    double cropedWidth = templateWidth * minimumRatio;

                    double yCenter = (templateHeight - cropedHeight) / 2;
                    double xCenter = (templateWidth - cropedWidth) / 2;

                    templateMat = templateMat.Clone(new OpenCvSharp.Rect((int)xCenter, (int)yCenter, (int)cropedWidth, (int)cropedHeight));
                }

                double unFlippedCenterX = 0;
                double unFlippedCenterY = 0;
                double unFlippedMatchingScore = 0;
                FindCenterXYMaximumMatchingScore(originalMat, templateMat, zoomX, zoomY, out unFlippedCenterX, out unFlippedCenterY, out unFlippedMatchingScore);

                Mat originalMat_FlipY = new Mat(originalMat.Rows, originalMat.Cols, MatType.CV_8UC1);
                double flipYCenterX = 0;
                double flipYCenterY = 0;
                double flipYMaximumMatchingScore = 0;
               
                // FlipMode.Y mirrors the image left to right, so only the X estimate from this
                // match is used.
                originalMat_FlipY = originalMat.Flip(FlipMode.Y);
                FindCenterXYMaximumMatchingScore(originalMat_FlipY, templateMat, zoomX, zoomY, out flipYCenterX, out flipYCenterY, out flipYMaximumMatchingScore);
                // flipYCenterX has already been divided by the zoom, so it is mirrored back using
                // the unscaled width.
                double actualFlipYCenterX = originalWidth - flipYCenterX;

                // Same averaging as in FindCenterXYMaximumMatchingScoreAfterFlip, but the result
                // is left unrounded.
                double actualCenterX = (unFlippedCenterX + actualFlipYCenterX) / 2;

                Mat originalMat_FlipX = new Mat(originalMat.Rows, originalMat.Cols, MatType.CV_8UC1);
                double flipXCenterX = 0;
                double flipXCenterY = 0;
                double flipXMaximumMatchingScore = 0;
                // FlipMode.X mirrors the image top to bottom, which gives the second Y estimate in
                // the same way.
                originalMat_FlipX = originalMat.Flip(FlipMode.X);
                FindCenterXYMaximumMatchingScore(originalMat_FlipX, templateMat, zoomX, zoomY, out flipXCenterX, out flipXCenterY, out flipXMaximumMatchingScore);
                double actualFlipXCenterY = originalHeight - flipXCenterY;

                double actualCenterY = (unFlippedCenterY + actualFlipXCenterY) / 2;
                
                Point<Length> featurePosition = CalculatePointDistanceFromCenterOriginalMat(originalWidth, originalHeight, pixelSizeXOriginal, actualCenterX, actualCenterY);
                fiducialFinderStruct.FeaturePosition = featurePosition;
                System.Windows.Point pixelLocation = new System.Windows.Point(actualCenterX, actualCenterY);
                fiducialFinderStruct.PixelLocation = pixelLocation;
                // Only the unflipped match score is reported. The flipped scores are not used.
                Percent matchingScore = new Percent(unFlippedMatchingScore, PercentType.Fractional);
                fiducialFinderStruct.MatchingScore = matchingScore;
                fiducialFinderStruct.IsSuccessful = true;
                fiducialFinderStruct.FailureMessage = string.Empty;

                // This check runs after all fields are set, so a failed result still carries the
                // computed position.
                if (unFlippedMatchingScore <= thresholdMatchingScore2)
                {
                    fiducialFinderStruct.IsSuccessful = false;
                    fiducialFinderStruct.FailureMessage = "Calculated maximum matching score is less or equal to threshold matching score.";
                }

            }
            catch (Exception ex)
            {
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }
        }
        /// <summary>
        /// Runs three matches: on the image as given, mirrored left to right, and mirrored top to
        /// bottom. Each axis is averaged from the direct estimate and the estimate mirrored back
        /// through originalWidth or originalHeight. Both width and height must be in original-image
        /// pixels, matching the centres that FindCenterXYMaximumMatchingScore has already divided
        /// by the zoom. The returned score is the unflipped one.
        /// </summary>
        private void FindCenterXYMaximumMatchingScoreAfterFlip(Mat originalMat, Mat templateMat, double zoomX, double zoomY, double originalWidth, double originalHeight, out double centerX, out double centerY, out double maximumMatchingScore)
        {
            double unFlippedCenterX = 0;
            double unFlippedCenterY = 0;
            double unFlippedMatchingScore = 0;
            FindCenterXYMaximumMatchingScore(originalMat, templateMat, zoomX, zoomY, out unFlippedCenterX, out unFlippedCenterY, out unFlippedMatchingScore);

            Mat originalMat_FlipY = new Mat(originalMat.Rows, originalMat.Cols, MatType.CV_8UC1);
            double flipYCenterX = 0;
            double flipYCenterY = 0;
            double flipYMaximumMatchingScore = 0;

            originalMat_FlipY = originalMat.Flip(FlipMode.Y);
            FindCenterXYMaximumMatchingScore(originalMat_FlipY, templateMat, zoomX, zoomY, out flipYCenterX, out flipYCenterY, out flipYMaximumMatchingScore);
            double actualFlipYCenterX = originalWidth - flipYCenterX;

            // For example, with a width of 1000, a direct estimate of 402 and a flipped estimate
            // of 602, the flipped estimate mirrors back to 398 and the mean is 400. For a
            // mirror-symmetric mark, an offset of the match inside the template enters the two
            // estimates with opposite signs, so it cancels.
            centerX = (unFlippedCenterX + actualFlipYCenterX) / 2;
            centerX = Math.Round(centerX, floatingPointDigits, MidpointRounding.AwayFromZero);

            Mat originalMat_FlipX = new Mat(originalMat.Rows, originalMat.Cols, MatType.CV_8UC1);
            double flipXCenterX = 0;
            double flipXCenterY = 0;
            double flipXMaximumMatchingScore = 0;
            originalMat_FlipX = originalMat.Flip(FlipMode.X);
            FindCenterXYMaximumMatchingScore(originalMat_FlipX, templateMat, zoomX, zoomY, out flipXCenterX, out flipXCenterY, out flipXMaximumMatchingScore);
            double actualFlipXCenterY = originalHeight - flipXCenterY;

            centerY = (unFlippedCenterY + actualFlipXCenterY) / 2;
            centerY = Math.Round(centerY, floatingPointDigits, MidpointRounding.AwayFromZero);

            maximumMatchingScore = unFlippedMatchingScore;
        }
        /// <summary>
        /// Slides the template over the image using normalized correlation coefficient matching and
        /// takes the best position. MinMaxLoc gives the top-left corner of the best window, so half
        /// the template size is added to reach its centre. The sum is then divided by the zoom to
        /// map from resized pixels to original pixels. For example, a best corner X of 300, a
        /// template width of 100 and a zoomX of 2 give (300 + 50) / 2 = 175.
        /// </summary>
        private void FindCenterXYMaximumMatchingScore(Mat originalMat, Mat templateMat, double zoomX, double zoomY, out double centerX, out double centerY, out double maximumMatchingScore)
        {
            centerX = 0;
            centerY = 0;
            maximumMatchingScore = 0;

            Mat outputArray = new Mat();
            // The score map is (W - w + 1) x (H - h + 1). This only exists when the template fits
            // inside the image, which is why templates are cropped first.
            Cv2.MatchTemplate(originalMat, templateMat, outputArray, TemplateMatchModes.CCoeffNormed);

            outputArray.MinMaxLoc(out double minMatchingScore, out double maxMatchingScore, out OpenCvSharp.Point minLocation, out OpenCvSharp.Point maxLocation);
            // Only the maximum is needed, so the score map is freed as soon as it has been read.
            outputArray.Dispose();

            centerX = Convert.ToDouble((maxLocation.X + ((double)templateMat.Width / 2)) / zoomX);
            centerX = Math.Round(centerX, floatingPointDigits, MidpointRounding.AwayFromZero);
            centerY = Convert.ToDouble((maxLocation.Y + ((double)templateMat.Height / 2)) / zoomY);
            centerY = Math.Round(centerY, floatingPointDigits, MidpointRounding.AwayFromZero);

            maximumMatchingScore = maxMatchingScore;
        }
        /// <summary>
        /// Converts a pixel centre into an offset from the image centre. X grows to the right, and
        /// Y is reversed so that it grows upward. Both offsets are multiplied by
        /// pixelSizeXOriginal. For example, for a 1024 x 768 image, a centre of (612, 284) and a
        /// pixel size of 1e-8: x = (612 - 512) * 1e-8 = 1e-6 and y = (384 - 284) * 1e-8 = 1e-6.
        /// </summary>
        private Point<Length> CalculatePointDistanceFromCenterOriginalMat(double originalWidth, double originalHeight, double pixelSizeXOriginal, double pixelXCenter, double pixelYCenter)
        {
            double originalImageXCenter = 0;

            originalImageXCenter = originalWidth / 2;
            double originalImageYCenter = originalHeight / 2;
            originalImageXCenter = pixelXCenter - originalImageXCenter;
            double originalImageYCenterActual = originalImageYCenter - pixelYCenter;
            
            Length xPosition = new Length(originalImageXCenter * pixelSizeXOriginal);
            Length yPosition = new Length(originalImageYCenterActual * pixelSizeXOriginal);

            Point<Length> pointObject = new Point<Length>(xPosition, yPosition);

            return pointObject;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Chooses among three paths. With a template bitmap, the no-metadata path runs when the
        /// image has no metadata and both pixel sizes are non-zero; otherwise FindByTemplateImage
        /// runs. Without a template, the built-in template path FindMain runs only when both pixel
        /// sizes are zero. For example, no template with PixelSizeOriginal (1e-8, 0) matches
        /// neither branch and returns a failure message.
        /// </summary>
        public FiducialFinderResults Find(FiducialFinderParameters fiducialFinderParameters)
        {
            FiducialFinderResults fiducialFinderStruct = new FiducialFinderResults();
            AdornedBitmapSource originalAdorned = fiducialFinderParameters.AdornedBitmapSource;
            System.Drawing.Bitmap templateBitmap = fiducialFinderParameters.TemplateBitmap;
            System.Windows.Point pixelSizeOriginal = fiducialFinderParameters.PixelSizeOriginal;
            FiducialType fiducialType = fiducialFinderParameters.FiducialType;

            if (originalAdorned == null)
            {
                throw new ArgumentNullException("adornedBitmapSource");
            }

            if (templateBitmap != null)
            {
                if (originalAdorned.Metadata == null && pixelSizeOriginal.X != 0 && pixelSizeOriginal.Y != 0)
                {
                    fiducialFinderStruct = FindByTemplateImageWithoutMetadata(originalAdorned, templateBitmap, pixelSizeOriginal, fiducialType);
                }
                else
                {
                    fiducialFinderStruct = FindByTemplateImage(fiducialFinderParameters);
                }
            }
            else if (pixelSizeOriginal.X == 0 && pixelSizeOriginal.Y == 0)
            {
                fiducialFinderStruct = FindMain(originalAdorned, fiducialType);
            }
            else
            {
                // IsSuccessful keeps its default value of false here, so this message reports a
                // failure.
                fiducialFinderStruct.FailureMessage = "A template image is required for original fiducial image without metadata.";
            }
            return fiducialFinderStruct;
        }
        /// <summary>
        /// Built-in template path. It needs the pixel size, stage tilt alpha, beam type and
        /// instrument class from metadata. A missing piece throws inside the inner try and ends the
        /// call with a failure message. The tilt decision selects the template pair and the pixel
        /// size it is assumed to have, and the zoom rescales the original to that pixel size before
        /// both images are standardized and matched.
        /// </summary>
        private FiducialFinderResults FindMain(AdornedBitmapSource originalAdorned, FiducialType fiducialType)
        {
            double originalPixelSizeX = 0;
            double originalPixelSizeY = 0;
            double templatePixelSizeX = 0;
            double templatePixelSizeY = 0;
            double alpha = 0;
            // Starts empty. Metadata without a beam type leaves it empty, which is turned into an
            // exception below and reported by the outer catch.
            BeamType? beamType = new BeamType?();
            string instrumentClass = string.Empty;
            FiducialFinderResults fiducialFinderStruct = new FiducialFinderResults();
            try
            {
                try
                {
                    originalPixelSizeX = originalAdorned.Metadata.BinaryResult.PixelSize.Value.X;
                    originalPixelSizeY = originalAdorned.Metadata.BinaryResult.PixelSize.Value.Y;
                    alpha = originalAdorned.Metadata.StageSettings.StagePosition.Tilt.Value.Alpha;
                    beamType = ((IAcquisition)originalAdorned.Metadata.Acquisition).BeamType;
                    instrumentClass = ((IInstrument)originalAdorned.Metadata.Instrument).InstrumentClass;
                }
                catch (Exception exMetadata)
                {
                    fiducialFinderStruct.FailureMessage = "There is not metadata for this fiducial image. " + exMetadata;
                    return fiducialFinderStruct;
                }
                System.Drawing.Bitmap templateBitmap1 = null;
                System.Drawing.Bitmap templateBitmap2 = null;

                if (!beamType.HasValue)
                {
                    throw new ArgumentNullException(nameof(beamType));
                }

                if (!IsImageTilt(beamType.Value, alpha, instrumentClass))
                {
                    templateBitmap1 = GetImageFromEmbeddedResource(templateFlat1);
                    templateBitmap2 = GetImageFromEmbeddedResource(templateFlat2);
                    templatePixelSizeX = pixelSizeXFlat;
                    templatePixelSizeY = pixelSizeYFlat;
                }
                else
                {
                    templateBitmap1 = GetImageFromEmbeddedResource(templateTilt1);
                    templateBitmap2 = GetImageFromEmbeddedResource(templateTilt2);
                    templatePixelSizeX = pixelSizeXTilt;
                    templatePixelSizeY = pixelSizeYTilt;
                }

                Mat unStandTemplateMat1 = BitmapConverter.ToMat(templateBitmap1);
                Mat unStandTemplateMat2 = BitmapConverter.ToMat(templateBitmap2);

                #region Standardize Template Image
                // Templates are standardized with the narrow Gaussian; the original is
                // standardized below with the wide one.
                Mat templateMat1 = StandardizeMat(unStandTemplateMat1, true);
                Mat templateMat2 = StandardizeMat(unStandTemplateMat2, true);
                #endregion

                #region resize original image to the same pixel size as template image
                double originalWidth_Images = originalAdorned.Image.PixelWidth;
                double originalHeight_Images = originalAdorned.Image.PixelHeight;

                // zoom = original pixel size / template pixel size. For example, if the original's
                // pixel is twice the template's, the zoom is 2 and a 1024 x 768 image is resized
                // to 2048 x 1536. One resized pixel then covers the same length as one template
                // pixel.
                double zoomX = originalPixelSizeX / templatePixelSizeX;
                double zoomY = originalPixelSizeY / templatePixelSizeY;


                // Convert.ToInt32 rounds halves to the nearest even integer.
                int resizeWidth = Convert.ToInt32(originalWidth_Images * zoomX);
                int resizeHeight = Convert.ToInt32(originalHeight_Images * zoomY);

                Mat originalUnStandMat = BitmapSourceConverter.ToMat(originalAdorned.Image);
                Mat resizedMat = new Mat();
                OpenCvSharp.Size resizeWinForm = new OpenCvSharp.Size(resizeWidth, resizeHeight);
                OpenCvSharp.Cv2.Resize(originalUnStandMat, resizedMat, resizeWinForm, 0, 0, InterpolationFlags.Linear);
                #endregion

                #region Standardize Original Image
                // Standardizing after the resize makes the blur and Sobel apertures act on pixels
                // at template scale.
                Mat originalStandardizedMat = StandardizeMat(resizedMat, false);
                #endregion

                // The centres come back in original, unresized pixels. The unscaled width and
                // height and the original pixel size are therefore passed for the conversion to a
                // position.
                GetXYCenterCoordinates(originalStandardizedMat, templateMat1, templateMat2, zoomX, zoomY, originalPixelSizeX, originalWidth_Images, originalHeight_Images, out fiducialFinderStruct);
            }
            catch (Exception ex)
            {
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }
            return fiducialFinderStruct;
        }
        /// <summary>
        /// Caller-template path. Pixel sizes normally come from the parameters. If any of the four
        /// is zero or negative, the original's sizes are read from metadata and the template's are
        /// taken from the flat or tilt constants chosen by the bitmap's Tag. Matching uses the
        /// caller's ThresholdMatchingScore.
        /// </summary>
        private FiducialFinderResults FindByTemplateImage(FiducialFinderParameters fiducialFinderParameters)
        {
            double originalPixelSizeX = fiducialFinderParameters.PixelSizeOriginal.X;
            double originalPixelSizeY = fiducialFinderParameters.PixelSizeOriginal.Y;
            double templatePixelSizeX = fiducialFinderParameters.PixelSizeTemplate.X;
            double templatePixelSizeY = fiducialFinderParameters.PixelSizeTemplate.Y;

            AdornedBitmapSource originalAdorned = fiducialFinderParameters.AdornedBitmapSource;
            System.Drawing.Bitmap templateBitmap = fiducialFinderParameters.TemplateBitmap;
            FiducialFinderResults fiducialFinderStruct = new FiducialFinderResults();
            try
            {
                if (fiducialFinderParameters.PixelSizeOriginal.X <= 0 || fiducialFinderParameters.PixelSizeOriginal.Y <= 0 || fiducialFinderParameters.PixelSizeTemplate.Y <= 0 || fiducialFinderParameters.PixelSizeTemplate.X <= 0)
                {
                    try
                    {
                        originalPixelSizeX = originalAdorned.Metadata.BinaryResult.PixelSize.Value.X;
                        originalPixelSizeY = originalAdorned.Metadata.BinaryResult.PixelSize.Value.Y;
                    }
                    catch (Exception exMetadata)
                    {
                        fiducialFinderStruct.FailureMessage = "There is not metadata for this image. " + exMetadata.ToString();
                        return fiducialFinderStruct;
                    }
                    
                    bool isTiltImage = false;
                    // Tag is parsed with Convert.ToBoolean, so it must read True or False in any
                    // letter case. Any other non-empty text throws a FormatException, which the
                    // outer catch reports. A null or empty Tag means flat.
                    if(templateBitmap.Tag != null && !string.IsNullOrEmpty(templateBitmap.Tag.ToString()))
                    {
                        isTiltImage = Convert.ToBoolean(templateBitmap.Tag.ToString());
                    }


                    if (!isTiltImage)
                    {
                        templatePixelSizeX = pixelSizeXFlat;
                        templatePixelSizeY = pixelSizeYFlat;
                    }
                    else
                    {
                        templatePixelSizeX = pixelSizeXTilt;
                        templatePixelSizeY = pixelSizeYTilt;
                    }
                }

                

                Mat unStandTemplateMat = BitmapConverter.ToMat(templateBitmap);

                #region Standardize Template Image
                Mat templateMat = StandardizeMat(unStandTemplateMat, true);
                #endregion

                #region resize original image to the same pixel size as template image
                double originalWidth_Images = originalAdorned.Image.PixelWidth;
                double originalHeight_Images = originalAdorned.Image.PixelHeight;

                double zoomX = originalPixelSizeX / templatePixelSizeX;
                double zoomY = originalPixelSizeY / templatePixelSizeY;


                int resizeWidth = Convert.ToInt32(originalWidth_Images * zoomX);
                int resizeHeight = Convert.ToInt32(originalHeight_Images * zoomY);

                Mat originalUnStandMat = BitmapSourceConverter.ToMat(originalAdorned.Image);
                Mat resizedMat = new Mat();
                OpenCvSharp.Size resizeWinForm = new OpenCvSharp.Size(resizeWidth, resizeHeight);
                OpenCvSharp.Cv2.Resize(originalUnStandMat, resizedMat, resizeWinForm, 0, 0, InterpolationFlags.Linear);
                #endregion

                #region Standardize Original Image
                Mat originalStandardizedMat = StandardizeMat(resizedMat, false);
                #endregion

                GetXYCenterCoordinates(originalStandardizedMat, templateMat, fiducialFinderParameters.ThresholdMatchingScore, zoomX, zoomY, originalPixelSizeX, originalWidth_Images, originalHeight_Images, out fiducialFinderStruct);
            }
            catch (Exception ex)
            {
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }
            return fiducialFinderStruct;
        }
        /// <summary>
        /// Path for an image without metadata. The template is taken to share the original's pixel
        /// size, so the zoom is 1 on both axes and the resize keeps the image size. Before
        /// resizing, 3-channel 8-bit images are converted to gray, and 16-bit single-channel images
        /// are divided by 256 into 8-bit range; for example, 51200 becomes 200. Other types pass
        /// through unchanged.
        /// </summary>
        private FiducialFinderResults FindByTemplateImageWithoutMetadata(AdornedBitmapSource originalAdorned, System.Drawing.Bitmap templateBitmap, System.Windows.Point pixelSizeOriginal, FiducialType fiducialType)
        {
            double originalPixelSizeX = 0;
            double templatePixelSizeX = 0;
            double templatePixelSizeY = 0;
            FiducialFinderResults fiducialFinderStruct = new FiducialFinderResults();

            try
            {
                originalPixelSizeX = pixelSizeOriginal.X;
                double originalPixelSizeY = pixelSizeOriginal.Y;
                // Setting the template size equal to the original's forces the zoom to 1. A zero
                // size would make the zoom NaN, but Find sends only non-zero sizes here.
                templatePixelSizeX = originalPixelSizeX;
                templatePixelSizeY = originalPixelSizeY;

                Mat unStandTemplateMat = BitmapConverter.ToMat(templateBitmap);

                #region Standardize Template Image
                Mat templateMat = StandardizeMat(unStandTemplateMat, true);
                #endregion

                #region resize original image to the same pixel size as template image
                double originalWidth_Images = originalAdorned.Image.PixelWidth;
                double originalHeight_Images = originalAdorned.Image.PixelHeight;

                double zoomX = originalPixelSizeX / templatePixelSizeX;
                double zoomY = originalPixelSizeY / templatePixelSizeY;


                int resizeWidth = Convert.ToInt32(originalWidth_Images * zoomX);
                int resizeHeight = Convert.ToInt32(originalHeight_Images * zoomY);

                Mat originalUnStandMat = BitmapSourceConverter.ToMat(originalAdorned.Image);

                try
                {
                    if (originalUnStandMat.Type() == MatType.CV_8UC3)
                    {
                        originalUnStandMat = originalUnStandMat.CvtColor(ColorConversionCodes.BGR2GRAY);
                    }
                    else if (originalUnStandMat.Type() == MatType.CV_16UC1)
                    {
                        // Dividing by 256 maps the 16-bit range 0..65535 onto roughly 0..255
                        // before the data is narrowed to 8-bit.
                        originalUnStandMat = (Mat)(originalUnStandMat / imageColorCount);
                        originalUnStandMat.ConvertTo(originalUnStandMat, MatType.CV_8UC1);
                    }
                }
                catch (Exception exMatType)
                {
                    // A conversion failure returns at once, with the failure flag and message set.
                    fiducialFinderStruct.IsSuccessful = false;
                    fiducialFinderStruct.FailureMessage = "Unable to convert the showerdrain image from CV_16SC1 to CV_8UC1 data type. " + exMatType.Message;
                    return fiducialFinderStruct;
                }
                Mat resizedMat = new Mat();
                OpenCvSharp.Size resizeWinForm = new OpenCvSharp.Size(resizeWidth, resizeHeight);
                OpenCvSharp.Cv2.Resize(originalUnStandMat, resizedMat, resizeWinForm, 0, 0, InterpolationFlags.Linear);
                #endregion

                #region Standardize Original Image
                Mat originalStandardizedMat = StandardizeMat(resizedMat, false);
                #endregion

                // Uses the variant that checks the fixed 0.08 floor rather than a caller
                // threshold.
                GetXYCenterCoordinatesByTemplateImage(originalStandardizedMat, templateMat, zoomX, zoomY, originalPixelSizeX, originalWidth_Images, originalHeight_Images, out fiducialFinderStruct);
            }
            catch (Exception ex)
            {
                fiducialFinderStruct.FailureMessage = ex.ToString();
            }
            return fiducialFinderStruct;

        }
        private bool IsOriginalImageValid(Mat originalMat)
        {
            bool isOriginalValid = false;
            Mat blurred = new Mat();
            Mat edged = new Mat();

            Cv2.GaussianBlur(originalMat.Clone(), blurred, new OpenCvSharp.Size(9, 9), gaussianKernelSizeOriginal, gaussianKernelSizeOriginal, BorderTypes.Default);
            Cv2.Canny(blurred, edged, cannyThreshold, cannyThreshold * 3, 3);
            OpenCvSharp.Point[][] findedContours;
            HierarchyIndex[] findedHier;
            Cv2.FindContours(edged, out findedContours, out findedHier, mode: RetrievalModes.External, method: ContourApproximationModes.ApproxSimple, offset: new OpenCvSharp.Point(0, 0));

            if (findedContours.Length >= fiducialValidThreshold)
            {
                isOriginalValid = true;
            }
            return isOriginalValid;
        }                
        #endregion

        #region Other
        /// <summary>
        /// Loads a built-in template from the assembly's manifest resources. FindMain calls it once
        /// for each template of the chosen pair, and the caller owns each returned Bitmap.
        /// </summary>
        private Bitmap GetImageFromEmbeddedResource(string imageName)
        {
            Bitmap bitmap = null;


            System.Reflection.Assembly assembly = typeof(FiducialFinder).Assembly;
            // GetManifestResourceStream returns null for a resource name that does not exist, and
            // the Bitmap constructor then throws. A bitmap reads its stream for as long as it
            // lives, so it is given a memory copy that stays open, not the resource stream.
            using (Stream resFilestream = assembly.GetManifestResourceStream(imageName))
            {
                MemoryStream bitmapStream = new MemoryStream();
                resFilestream.CopyTo(bitmapStream);
                bitmapStream.Position = 0;
                bitmap = new Bitmap(bitmapStream);
            }

            return bitmap;
        }
        private void SaveMatImageToImageFile(Mat matImage, string folderPath, string imageName)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    string outputPath = Path.Combine(folderPath, imageName);
                    matImage.SaveImage(outputPath);
                }
            }
            catch (Exception ex)
            {
                string temp = ex.Message;
            }
        }
        #endregion
    }
}
