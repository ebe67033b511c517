using OpenCvSharp;
using System;
using System.Collections.Generic;
using ComputerVisionLibrary.Interfaces;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Class AdvancedUtilityFilters comprises of advanced image processing utility filters that are employed for image analysis. <br></br>
    /// Examples are the image quality analysis filters including so-called no-reference qualioty metrics, <br></br>
    /// New pattern recognitioin algorithms as in the template match syste.<br></br>
    /// </summary>
    public class AdvancedUtilityFilters
    {
        /// <summary> GaborFilter produce Gabor filtered images by specifying the various parameters inherent to a Gabor filter generation<br></br>
        /// </summary>
        /// <param name="src">Input image to be filtered </param>
        /// <param name="sigma">Standard deviation for the gaussian part of gabor function, determines local influence</param>
        /// <param name="theta">Orientation with respect to y-axis in the image, unit is degrees</param>
        /// <param name="lambda">Wave length of the harmonic part of gabor filter</param>
        /// <param name="gamma">Shape of the 2D gaussian function outline</param>
        /// <param name="psi">Phase factor of the harmonic part of the spatial function</param>
        /// <returns> Filtered Image</returns>

        internal static Mat GaborFilter(Mat src, float sigma, float theta, float lambda, float gamma = 1, float psi = 0)
        {
            // The kernel is built and applied to a single-channel image, so colour input is
            // reduced to gray first.
            src = BasicSmoothingFilters.Img2Gray(src);
            int filter_size;
            // The kernel side is five sigma, at least 5 and always odd so it has a centre pixel.
            // For example sigma 2.2 gives 11, sigma 2.0 gives 10, which becomes 11, and sigma 0.5
            // gives 5.
            filter_size = (int)(5 * sigma);
            filter_size = (filter_size >= 5) ? filter_size : 5;
            if (filter_size % 2 == 0)
                filter_size++;
            // The theta parameter is taken in degrees, but the Gabor kernel expects radians. For
            // example 90 becomes about 1.5708.
            theta = (float)(theta * Math.PI / 180);
            Mat gaborKernel = Cv2.GetGaborKernel(new Size(filter_size, filter_size), sigma, theta, lambda, gamma, psi, OpenCvSharp.MatType.CV_32F);
            Mat filtered = new Mat();
            // Replicate borders keep edge pixels from taking on a dark fringe that a zero border
            // would add to the response. The output is float, so negative responses are kept.
            Cv2.Filter2D(src, filtered, MatType.CV_32F, gaborKernel, null, 0, BorderTypes.Replicate);
            return filtered;
        }

        /// <summary>
        /// DoQualityMetricEvaluation void function that evaluates the various qualitymetrics of the given image with respect to a reference function<br></br>
        /// </summary>
        /// <param name="src">Image to be analyzed </param>
        /// <param name="sm">QualityMetric selection set, all false will indicate full measurement</param>
        /// <param name="mask">Image mask specifying what to include in analysis and what to exclude</param>
        /// <param name="srcRef">Reference image for comparison purpose</param>
        /// <param name="refScore">Quality metric of refernce image to be used for comparison</param>
        /// <param name="ref_sp">Reference structure Measurement to be used as a template to compare QM</param>
        /// <param name="outFileName">Output file name where  the metrics can be outputted</param>
        /// <returns> calls QualityMetric (Mat src, SelectMetrics sm, Mat mask, bool maskImpose, Mat srcRef) function </returns>
        public static ExtendedQualityMetric DoQualityMetricEvaluation(Mat src, IQualMetricSelect sm, ExtendedQualityMetric refScore, List<float> ref_sp, Mat mask = null, Mat srcRef = null, string outFileName = null)
        {
            bool impose = false;
            if (mask != null)
            {
                try
                {
                    // The mask goes through the same gray, centred power-of-two crop and halving
                    // as the analysed image, so the two end up the same size in QualityMetric.
                    mask = BasicSmoothingFilters.Img2Gray(mask);
                    if (mask != null)
                        mask = GetMinPower2Size(mask);
                    // Dividing by the maximum scales the mask to 0..1, so multiplying by it
                    // weights pixels and does not change the overall brightness range. An all-zero
                    // mask has a maximum of 0, and the division then gives NaN or infinite values.
                    mask.ConvertTo(mask, OpenCvSharp.MatType.CV_32F);
                    double min, max;
                    Cv2.MinMaxLoc(mask, out min, out max);
                    mask = mask / (float)max;
                    Cv2.Resize(mask, mask, new Size(mask.Width / 2, mask.Height / 2), 0.5, 0.5);
                    // The impose flag is set only when every preparation step succeeds. Any
                    // exception is swallowed and leaves impose false, so the metric then runs
                    // without a mask.
                    impose = true;
                }
                catch
                {
                }
            }

            if (srcRef != null)
            {
                try
                {
                    srcRef = BasicSmoothingFilters.Img2Gray(srcRef);
                    if (srcRef != null)
                        srcRef = GetMinPower2Size(srcRef);
                    // The reference is halved and turned into float, matching what QualityMetric
                    // does to the source, so CalculateQualityMetricExtended compares images of
                    // equal size and type. A failure here is swallowed and leaves srcRef partly
                    // prepared.
                    Cv2.Resize(srcRef, srcRef, new Size(srcRef.Width / 2, srcRef.Height / 2), 0.5, 0.5);
                    srcRef.ConvertTo(srcRef, OpenCvSharp.MatType.CV_32F);
                }
                catch
                {
                }
            }
            ExtendedQualityMetric retVal = new ExtendedQualityMetric();
            
            // Any exception from the metric run is written to the console, and a default
            // ExtendedQualityMetric is returned. Callers cannot tell a failed run apart from a
            // real result of all defaults.
            try
            {
                retVal = AdvancedUtilityFilters.QualityMetric(src, sm, mask, ref impose, srcRef, refScore, ref_sp, outFileName);
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    String mesg = "Failed to execute...Quitting" + e.ToString();
                    Console.WriteLine(mesg);
                }
            }
            return retVal;
        }

        /// <summary>
        /// DoQualityMetricEvaluation void function that evaluates the various qualitymetrics of the given image with respect to a reference function<br></br>
        /// </summary>
        /// <param name="srcRef">Reference image for comparison purpose</param>
        /// <param name="sm">QualityMetric selection set, all false will indicate full measurement</param>
        /// <param name="ref_sp">Reference structure Measurement to be used as a template to compare QM</param>
        /// <param name="mask">Image mask specifying what to include in analysis and what to exclude</param>
        /// <param name="outFileName">Output file name where  the metrics can be outputted</param>
        /// <returns> calls QualityMetric (Mat src, SelectMetrics sm, Mat mask, bool maskImpose, Mat srcRef) function </returns>
        public static ExtendedQualityMetric DoQualityMetricEvaluation(Mat srcRef, IQualMetricSelect sm, ref List<float> ref_sp, Mat mask = null, string outFileName = null)
        {
            // This overload scores the reference image on its own. It prepares the mask the same
            // way as the comparison overload above.
            bool impose = false;
            if (mask != null)
            {
                try
                {
                    mask = BasicSmoothingFilters.Img2Gray(mask);
                    if (mask != null)
                        mask = GetMinPower2Size(mask);
                    mask.ConvertTo(mask, OpenCvSharp.MatType.CV_32F);
                    double min, max;
                    Cv2.MinMaxLoc(mask, out min, out max);
                    mask = mask / (float)max;
                    Cv2.Resize(mask, mask, new Size(mask.Width / 2, mask.Height / 2), 0.5, 0.5);
                    impose = true;
                }
                catch
                {
                }
            }

            if (srcRef != null)
            {
                try
                {
                    srcRef = BasicSmoothingFilters.Img2Gray(srcRef);
                    if (srcRef != null)
                        srcRef = GetMinPower2Size(srcRef);
                    Cv2.Resize(srcRef, srcRef, new Size(srcRef.Width / 2, srcRef.Height / 2), 0.5, 0.5);
                    srcRef.ConvertTo(srcRef, OpenCvSharp.MatType.CV_32F);
                }
                catch
                {
                }
            }
            ExtendedQualityMetric retVal = new ExtendedQualityMetric();

            try
            {
                // The ref_sp list is passed by reference, so the structure measurement of this
                // reference run is returned to the caller. The caller can later give it to the
                // comparison overload as ref_sp.
                retVal = AdvancedUtilityFilters.QualityMetric(srcRef, sm, mask, ref impose, ref ref_sp, outFileName);
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    String mesg = "Failed to execute...Quitting" + e.ToString();
                    Console.WriteLine(mesg);
                }
            }
            return retVal;
        }

        /// <summary>
        /// QualityMetric (Mat src, SelectMetrics sm, Mat masker, bool maskImpose, Mat srcRef) void function that evaluates the various qualitymetrics of the given image with respect to a reference function<br></br>
        /// </summary>
        /// <param name="src">Image to be analyzed </param>
        /// <param name="sm">QualityMetric selection set, all false will indicate full measurement</param>
        /// <param name="masker">Image mask specifying what to include in analysis and what to exclude</param>
        /// <param name="maskImpose">Decide whether the mask is to be executed or not. It is possible to supply a mask but not impose it</param>
        /// <param name="srcRef">Reference image for comparison purpose</param>
        /// <param name="refScore"> analysis </param>
        /// <param name="ref_sp"> analsysis</param>
        /// <param name="outName"> analysis</param>
        /// <returns> calls QualityMetric (Mat src, SelectMetrics sm, Mat masker, bool maskImpose, Mat srcRef) function </returns>
        public static ExtendedQualityMetric QualityMetric(Mat src, IQualMetricSelect sm, Mat masker, ref bool maskImpose, Mat srcRef, ExtendedQualityMetric refScore, List<float> ref_sp, string outName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            sm = FullWhenNoneSelected(sm);

            // The blurred copy of masker lives in mask and is what weights the image. The raw
            // masker is still what gets passed to CalculateQualityMetricExtended.
            Mat mask = new Mat();

            if (maskImpose)
            {
                // A Gaussian blur with sigma 1 and a 5x5 kernel softens the mask edges, so a hard
                // mask boundary does not create artificial edges that the sharpness metrics would
                // pick up.
                if (masker != null)
                    Cv2.GaussianBlur(masker, mask, new Size(5, 5), 1, 1, OpenCvSharp.BorderTypes.Reflect101);
                else
                    maskImpose = false;
            }
            ExtendedQualityMetric score = new ExtendedQualityMetric();
            var values = new List<double>();
            var sp = new List<float>();
            // The source is prepared exactly like srcRef in DoQualityMetricEvaluation. This means
            // a gray image, the largest centred square whose side is a power of two, then halved
            // and float. For example a 1000x800 image gives a 512x512 crop, which becomes 256x256.
            src = BasicSmoothingFilters.Img2Gray(src);
            src = AdvancedUtilityFilters.GetMinPower2Size(src);
            Cv2.Resize(src, src, new Size(src.Width / 2, src.Height / 2), 0.5, 0.5);
            src.ConvertTo(src, OpenCvSharp.MatType.CV_32F);

            if (maskImpose && (masker != null))
            {
                // Both the blurred mask and the raw masker are resized to the source, so that the
                // weighting here and the masker passed on have matching sizes.
                if ((mask.Width != src.Width) || (mask.Height != src.Height))
                {
                    Cv2.Resize(mask, mask, src.Size());
                    Cv2.Resize(masker, masker, src.Size());
                }
                src = src.Mul(mask);
            }

            // Without a reference an all-zero image of the same size and type takes its place. The
            // callee therefore always receives two images of the same size and type.
            if (srcRef != null)
            {
                score = qm.CalculateQualityMetricExtended(src, srcRef, masker, ref sp, ref ref_sp, sm);

            }
            else
            {
                Mat tmp = Mat.Zeros(src.Size(), src.Type());
                score = qm.CalculateQualityMetricExtended(src, tmp, masker, ref sp, ref ref_sp, sm);
            }

            // The order in which metrics are added here must stay the same as in the valuesRef
            // block below. The two lists are compared index by index, so the i-th entry of each
            // must be the same metric.
            if (sm.Sharpness)
            {
                values.Add(score.Sharpness);
            }
            if (sm.Stigger)
            {
                values.Add(score.Stigger);
            }
            if (sm.Curtain)
            {
                values.Add(score.Curtain);
            }
            if (sm.RadialSharp)
            {
                values.Add(score.RadialSharp);
            }
            if (sm.RadialStig)
            {
                values.Add(score.RadialStig);
            }
            if (sm.Energy)
            {
                values.Add(score.Energy);
            }
            if (sm.SMatch)
            {
                values.Add(score.Match);
            }
            if (sm.IQR)
            {
                values.Add(score.IQrange);
            }
            if (sm.Brightness)
            {
                values.Add(score.Brightness);
            }
            if (sm.SNR)
            {
                values.Add(score.SNR);
            }
            if (sm.ContrastDiff)
            {
                values.Add(score.ContrastDiff);
            }
            if (sm.ContrastRatio)
            {
                values.Add(score.ContrastRatio);
            }
            if (sm.CNR)
            {
                values.Add(score.CNR);
            }
            if (sm.VarianceContrast)
            {
                values.Add(score.VarianceContrast);
            }
            if (sm.EllfitStiggerAngle)
            {
                values.Add(score.ellfitStiggerAngle);
            }
            if (sm.HistDist)
            {
                values.Add(score.histDist);
            }
            if (sm.Vignette)
            {
                values.Add(score.vignette);
            }
            if (sm.StructAmpHistDist)
            {
                values.Add(score.StructAmpHistDist);
            }
            // Texture adds ten values at once, so the list length is not simply the number of
            // selected flags.
            if (sm.Texture)
            {
                values.Add(score.TxMatrix_contrast);
                values.Add(score.TxMatrix_entropy);
                values.Add(score.TxMatrix_homogeneity);
                values.Add(score.TxMatrix_asm);
                values.Add(score.TxMatrix_dissimilarity);
                values.Add(score.TxMatrix_maxProb);
                values.Add(score.TxMatrix_variance);
                values.Add(score.TxMatrix_mean);
                values.Add(score.TxMatrix_energy);
                values.Add(score.TxMatrix_correlation);
            }
            if (sm.ExecTime)
            {
                values.Add(sw.ElapsedMilliseconds / 1000.0);
            }
            var valuesRef = new List<double>();
            // The reference vector is built only when srcRef is given. Its values come from
            // refScore, not from srcRef itself, so refScore must be non-null here.
            if (srcRef != null)
            {
                if (sm.Sharpness)
                {
                    valuesRef.Add(refScore.Sharpness);
                }
                if (sm.Stigger)
                {
                    valuesRef.Add(refScore.Stigger);
                }
                if (sm.Curtain)
                {
                    valuesRef.Add(refScore.Curtain);
                }
                if (sm.RadialSharp)
                {
                    valuesRef.Add(refScore.RadialSharp);
                }
                if (sm.RadialStig)
                {
                    valuesRef.Add(refScore.RadialStig);
                }
                if (sm.Energy)
                {
                    valuesRef.Add(refScore.Energy);
                }
                if (sm.SMatch)
                {
                    valuesRef.Add(refScore.Match);
                }
                if (sm.IQR)
                {
                    valuesRef.Add(refScore.IQrange);
                }
                if (sm.Brightness)
                {
                    valuesRef.Add(refScore.Brightness);
                }
                if (sm.SNR)
                {
                    valuesRef.Add(refScore.SNR);
                }
                if (sm.ContrastDiff)
                {
                    valuesRef.Add(refScore.ContrastDiff);
                }
                if (sm.ContrastRatio)
                {
                    valuesRef.Add(refScore.ContrastRatio);
                }
                if (sm.CNR)
                {
                    valuesRef.Add(refScore.CNR);
                }
                if (sm.VarianceContrast)
                {
                    valuesRef.Add(refScore.VarianceContrast);
                }
                if (sm.EllfitStiggerAngle)
                {
                    valuesRef.Add(refScore.ellfitStiggerAngle);
                }
                if (sm.HistDist)
                {
                    valuesRef.Add(refScore.histDist);
                }
                if (sm.Vignette)
                {
                    valuesRef.Add(refScore.vignette);
                }
                if (sm.StructAmpHistDist)
                {
                    valuesRef.Add(refScore.StructAmpHistDist);
                }
                if (sm.Texture)
                {
                    valuesRef.Add(refScore.TxMatrix_contrast);
                    valuesRef.Add(refScore.TxMatrix_entropy);
                    valuesRef.Add(refScore.TxMatrix_homogeneity);
                    valuesRef.Add(refScore.TxMatrix_asm);
                    valuesRef.Add(refScore.TxMatrix_dissimilarity);
                    valuesRef.Add(refScore.TxMatrix_maxProb);
                    valuesRef.Add(refScore.TxMatrix_variance);
                    valuesRef.Add(refScore.TxMatrix_mean);
                    valuesRef.Add(refScore.TxMatrix_energy);
                    valuesRef.Add(refScore.TxMatrix_correlation);
                }
                if (sm.ExecTime)
                {
                    valuesRef.Add(refScore.execTime);
                }
                // Both vectors are divided by the reference maximum, so they are normalised on the
                // same scale. Nothing selected means every measure, so the list is not empty. A
                // reference maximum of zero (RadialStig alone: the reference is measured against
                // itself) leaves the vectors unscaled; one below zero distorts the histogram
                // comparison.
                double maxVal1 = valuesRef.Max();
                if (maxVal1 == 0)
                    maxVal1 = 1;
                Mat hist1 = new Mat(1, valuesRef.Count, MatType.CV_32F);
                Mat hist2 = new Mat(1, valuesRef.Count, MatType.CV_32F);

                for (int i = 0; i < valuesRef.Count; i++)
                {
                    hist1.Set<float>(0, i, (float)(valuesRef[i] / maxVal1));
                    hist2.Set<float>(0, i, (float)(values[i] / maxVal1));
                }

                // The Bhattacharyya distance is 0 for identical vectors. Its complement is 1 for a
                // perfect match, and the fourth power makes small differences count for more. For
                // example a distance of 0.1 gives 0.9^4, which is about 0.656.
                double similarity = 1 - Cv2.CompareHist(hist1, hist2, HistCompMethods.Bhattacharyya);
                score.Total = Math.Pow(similarity, 4);

            }
            else
            {
                // Without a reference there is nothing to compare against, so the total is fixed
                // at 1.
                score.Total = 1;
            }


            sw.Stop();
            // ElapsedMilliseconds is divided by 1000.0 to give seconds, so the resolution is one
            // millisecond.
            double elapsed = sw.ElapsedMilliseconds / 1000.0;
            Console.WriteLine("seconds: " + elapsed.ToString());
            score.execTime = elapsed;
            return score;
        }

        /// <summary>
        /// QualityMetric (Mat srcRef, SelectMetrics sm, Mat masker, bool maskImpose, Mat srcRef) void function that evaluates the various qualitymetrics of the given image with respect to a reference function<br></br>
        /// </summary>
        /// <param name="srcRef">Reference image for comparison purpose</param>
        /// <param name="sm">QualityMetric selection set, all false will indicate full measurement</param>
        /// <param name="masker">Image mask specifying what to include in analysis and what to exclude</param>
        /// <param name="maskImpose">Decide whether the mask is to be executed or not. It is possible to supply a mask but not impose it</param>
        /// <param name="ref_sp"> analysis </param>
        /// <param name="outName"> analysis</param>
        /// <returns> calls QualityMetric (Mat src, SelectMetrics sm, Mat masker, bool maskImpose, Mat srcRef) function </returns>
        public static ExtendedQualityMetric QualityMetric(Mat srcRef, IQualMetricSelect sm, Mat masker, ref bool maskImpose, ref List<float> ref_sp, string outName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            sm = FullWhenNoneSelected(sm);

            Mat mask = new Mat();

            if (maskImpose)
            {
                if (masker != null)
                    Cv2.GaussianBlur(masker, mask, new Size(5, 5), 1, 1, OpenCvSharp.BorderTypes.Reflect101);
                else
                    maskImpose = false;
            }
            ExtendedQualityMetric score = new ExtendedQualityMetric();


            try
            {
                // The mask is only applied when a reference is present. A null srcRef then makes
                // the metric call throw, which lands in the catch block below.
                if (maskImpose && (masker != null) && (srcRef != null))
                {
                    if ((mask.Width != srcRef.Width) || (mask.Height != srcRef.Height))
                    {
                        Cv2.Resize(mask, mask, srcRef.Size());
                        Cv2.Resize(masker, masker, srcRef.Size());
                    }
                    srcRef = srcRef.Mul(mask);
                }
                // The reference is passed as both the source and the reference, and ref_sp is
                // passed for both structure-measurement slots. The result is a reference
                // measurement that describes the image against itself.
                score = qm.CalculateQualityMetricExtended(srcRef, srcRef, masker, ref ref_sp, ref ref_sp, sm);
            }
            catch
            {
                Console.WriteLine("It appears correct reference image is not provided");
                Console.WriteLine("Quality metric values have no reference and may have lost all meaning");
            }
            sw.Stop();
            double elapsed = sw.ElapsedMilliseconds / 1000.0;
            Console.WriteLine("seconds: " + elapsed.ToString());
            score.execTime = elapsed;
            return score;
        }

        /// <summary>
        /// A selection with every flag false stands for a full measurement, so every measure is
        /// then selected; any other selection is returned unchanged.
        /// </summary>
        private static IQualMetricSelect FullWhenNoneSelected(IQualMetricSelect sm)
        {
            var flags = typeof(IQualMetricSelect).GetProperties();
            if (flags.Any(flag => (bool)flag.GetValue(sm)))
                return sm;
            var all = new QualMetricSelect();
            foreach (var flag in flags)
                flag.SetValue(all, true);
            return all;
        }

        /// <summary> MSFPatternMatch restricted to a rectangular region of interest; pixels outside the region are masked out.<br></br>
        /// </summary>
        /// <param name="image">Image on which matching is to be performed </param>
        /// <param name="ROI_Left">Left column of the region of interest</param>
        /// <param name="ROI_Right">Right column (exclusive) of the region of interest</param>
        /// <param name="ROI_Top">Top row of the region of interest</param>
        /// <param name="ROI_Bottom">Bottom row (exclusive) of the region of interest</param>
        /// <param name="templates">templates to match</param>
        /// <param name="parameters">sp<see cref="IMSFTemplateMatcherParams"/></param>
        /// <param name="fs">spec<see cref="IMSFTemplateMatcherFeatureSpaceSelect"/></param>
        /// <returns> Positions of the image that may contain the object that needs to be searched </returns>
        public static List<IMSFTemplateMatchResults> MSFPatternMatch(Mat image, int ROI_Left, int ROI_Right, int ROI_Top, int ROI_Bottom, Mat[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            // The ROI is drawn as 255 inside an otherwise zero 8-bit mask. Right and bottom are
            // exclusive. Coordinates that fall outside the image make Set write out of range, so
            // the caller must clamp them first.
            Mat roiMask = Mat.Zeros(image.Size(), MatType.CV_8UC1);
            for (int row = ROI_Top; row < ROI_Bottom; row++)
            {
                for (int col = ROI_Left; col < ROI_Right; col++)
                {
                    roiMask.Set<byte>(row, col, 255);
                }
            }
            return MSFPatternMatch(image, roiMask, templates, parameters, fs);
        }

        /// <summary> MSFPatternMatch (Mat image,Mat mask, Mat[] templates, float ccfThreshold, bool SubPixel = false)can be used for an object if objectSize is less than sqrt[image Height*Image width]. int templates = specifies the number of templates at which it tries to match in image, float ccfThreshold = specifies the threshold at which it tries to match<br></br>
        /// </summary>
        /// <param name="image">Image on which matching is to be performed </param>
        /// <param name="mask ">Specifying whether or not to consider these regions of the image while matching</param>
        /// <param name="templates">templates to match</param>
        /// <param name="parameters">sp<see cref="IMSFTemplateMatcherParams"/></param>
        /// <param name="fs">spec<see cref="IMSFTemplateMatcherFeatureSpaceSelect"/></param>
        /// <returns> Positions of the image that may contain the object that needs to be searched </returns>
        public static List<IMSFTemplateMatchResults> MSFPatternMatch(Mat image, Mat mask, Mat[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            float image_pixelSizeX = (float)parameters.image_pixelSizeX;
            float image_pixelSizeY = (float)parameters.image_pixelSizeY;
            float templateImage_pixelSizeX = (float)parameters.templateImage_pixelSizeX;
            float templateImage_pixelSizeY = (float)parameters.templateImage_pixelSizeY;
            float startScale = (float)parameters.startScale;
            // The start scale is clamped to the range 0.25 to 2. Every size derived from it,
            // including the suppression distance below, uses this clamped value.
            startScale = startScale < 0.25 ? 0.25f : startScale;
            startScale = startScale > 2 ? 2f : startScale;
            float ccfThreshold = (float)parameters.ccf;
            bool rotationMatch = parameters.rotationMatch;
            float rotationAngleMin = (float)parameters.rotationMin;
            float rotationAngleMax = (float)parameters.rotationMax;
            float rotationAngleStep = (float)parameters.rotationStep;
            bool scaledMatch = parameters.scaledMatch;
            float scaleMin = (float)parameters.scaleMin;
            float scaleMax = (float)parameters.scaleMax;
            float scaleStep = (float)parameters.scaleStep;
            bool writeFeatureSpaceImages = parameters.writeFeatureSpaceImages;
            bool writeCSVFiles = parameters.writeCSVFiles;
            string csvFile = parameters.outFile;
            string[] templateFiles = parameters.tFiles;
            bool extended = parameters.ExtendedConfScore;
            bool nonMaximaSuppression = parameters.nonMaximaSuppression;
            // The suppression distance is given in original image pixels. It is multiplied by the
            // start scale because matching runs on the resized image.
            double nonMaxSuppressionDistance = parameters.nonMaxSuppressionDistance* startScale;

            Stopwatch sw = Stopwatch.StartNew();
            float startScale1 = startScale;
            int scaleLevels = 0;
            float runningScale = startScale;
            // This counts how many halvings it takes for the start scale to fall below 0.25, which
            // gives the number of pyramid levels. The count is then capped at 1 to 4. For example
            // start 1 gives 1, 0.5, 0.25, 0.125, which is 3 levels, and start 2 gives 4 levels.
            do
            {
                runningScale = runningScale / 2;
                scaleLevels += 1;
            } while (runningScale >= 0.25);
            scaleLevels = scaleLevels < 1 ? 1 : scaleLevels;
            scaleLevels = scaleLevels > 4 ? 4 : scaleLevels;

            Mat img = BasicSmoothingFilters.Img2Gray(image);
            Mat img32f = new Mat();
            img.CopyTo(img32f);
            // The image and the templates are resized by the same start scale, so match
            // coordinates stay consistent between them.
            Cv2.Resize(img32f, img32f, new Size(img32f.Width * startScale1, img32f.Height * startScale1), startScale1, startScale1, InterpolationFlags.Cubic);
            if (mask == null)
                mask = Mat.Ones(img32f.Size(), MatType.CV_8UC1);
            // Area interpolation keeps the fraction of mask coverage when the mask is shrunk to
            // the resized image.
            Cv2.Resize(mask, mask, img32f.Size(), 0, 0, InterpolationFlags.Area);
            mask.ConvertTo(mask, MatType.CV_8UC1);
            List<TemplateInfo> tis = new List<TemplateInfo>();
            int maxX = 0, maxY = 0;
            // pxScale is the ratio of image pixel size to template pixel size. Dividing template
            // dimensions by it brings the template to the image's pixel grid. For example an image
            // pixel of 2 and a template pixel of 1 give a scale of 2, so a 100-pixel template
            // becomes 50.
            double[] pxScale = new double[] { (image_pixelSizeX / templateImage_pixelSizeX), (image_pixelSizeY / templateImage_pixelSizeY) };
            double[] defaultScale = new double[] { 1, 1 };
            for (int i = 0; i < templates.Length; i++)
            {
                Mat temp = templates[i];
                temp = BasicSmoothingFilters.Img2Gray(temp);
                // Templates that would shrink below 10 pixels on either axis are skipped, so they
                // never enter tis. tIndex is the position in tis; the name still comes from the
                // template's own entry in templateFiles, which must be at least as long as templates.
                if ((temp.Width / pxScale[0] >= 10) && (temp.Height / pxScale[1] >= 10))
                {
                    // The tolerance band avoids resampling when the pixel sizes already match, so
                    // a template is not blurred by a no-op resize.
                    if ((pxScale[0] > 1.000001f || pxScale[0] < 0.99999f))
                        Cv2.Resize(temp, temp, (new Size((int)(temp.Width / pxScale[0]), temp.Height)));
                    if (pxScale[1] > 1.000001f || pxScale[1] < 0.99999f)
                        Cv2.Resize(temp, temp, new Size(temp.Width, (int)(temp.Height / pxScale[1])));
                    Cv2.Resize(temp, temp, new Size(temp.Width * startScale1, temp.Height * startScale1), startScale1, startScale1, InterpolationFlags.Cubic);
                    maxX = maxX < temp.Cols ? temp.Cols : maxX;
                    maxY = maxY < temp.Rows ? temp.Rows : maxY;
                    TemplateInfo ti = new TemplateInfo(temp, templateFiles[i], tis.Count, defaultScale, 0, pxScale);
                    tis.Add(ti);
                }
            }
            // If no template survives the size filter, the method returns an empty list. When CSV
            // output is on, it writes a header and an explanatory line so the file still records
            // the failed run.
            if ((maxX < 10 || maxY < 10) || tis.Count <= 0)
            {
                // Write an empty one that shows no match
                if (writeCSVFiles)
                {
                    // The file is opened for append. Each call therefore adds its own header line,
                    // and repeated runs pile up in one file.
                    StreamWriter sOut = new StreamWriter(csvFile, true);
                    sOut.WriteLine("MatchPosX, MatchPosY, MatchScore, ConfScore,  PearsonCoeff, GradMagDistScore, GradDirDistScore, pixSclX, pixSclY, SclX, SclY, Rotation, templateName, posPixVal, posPixAvgVal");
                    sOut.WriteLine("Image and template pixel size is highly mis matched. This reduces the template dimension to be less than 10 pixels. Abondoning");
                    sOut.Close();
                }
                return new List<IMSFTemplateMatchResults>();
            }

            // The start scale is passed along so the matcher can report positions and scales
            // relative to the original image.
            List<IMSFTemplateMatchResults> results = TemplateMatch.MultiTemplateMultiFeatureMultiScaleMatch(img32f, mask, tis, scaleLevels, ccfThreshold, scaledMatch, scaleMin, scaleMax, scaleStep, rotationMatch, rotationAngleMin, rotationAngleMax, rotationAngleStep, startScale1, extended, nonMaximaSuppression, nonMaxSuppressionDistance, writeFeatureSpaceImages, csvFile, fs);
            sw.Stop();
            double elapsed = sw.ElapsedMilliseconds / 1000.0;
            Console.WriteLine("seconds: " + elapsed.ToString());
            if (writeCSVFiles)
            {
                StreamWriter sOut = new StreamWriter(csvFile, true);
                sOut.WriteLine("MatchPosX, MatchPosY, MatchScore, ConfScore,  PearsonCoeff, GradMagDistScore, GradDirDistScore, pixSclX, pixSclY, SclX, SclY, Rotation, templateName, posPixVal, posPixAvgVal");
                for (int i = 0; i < results.Count; i++)
                {
                    // IndividualScores is read at indices 0 to 3, so every result must carry at
                    // least four scores. The column order must match the header line written
                    // above.
                    sOut.WriteLine(results[i].Position.X.ToString() + "," + results[i].Position.Y.ToString() + "," + results[i].MatchingScore + ","
                        + results[i].IndividualScores[0] + "," + results[i].IndividualScores[1] + "," + results[i].IndividualScores[2] + "," + results[i].IndividualScores[3] + ","
                        + results[i].PixelSizeScale[0] + "," + results[i].PixelSizeScale[1] + "," + results[i].MatchingScale[0] + "," + results[i].MatchingScale[1] + "," + results[i].MatchingAngle + "," + results[i].BestMatchedTemplate
                        + "," + results[i].MatchPosGrayScale + "," + results[i].MatchPosNeighborhoodGrayScale);
                }
                sOut.Close();
            }
            return results;
        }

        /// <summary> MSFPatternMatch (Mat image,Mat mask, Mat[] templates, float ccfThreshold, bool SubPixel = false)can be used for an object if objectSize is less than sqrt[image Height*Image width]. int templates = specifies the number of templates at which it tries to match in image, float ccfThreshold = specifies the threshold at which it tries to match<br></br>
        /// </summary>
        /// <param name="image">Image on which matching is to be performed </param>
        /// <param name="templates">templates to match</param>
        /// <param name="parameters">sp<see cref="IMSFTemplateMatcherParams"/></param>
        /// <param name="fs">spec<see cref="IMSFTemplateMatcherFeatureSpaceSelect"/></param>
        /// <returns> Positions of the image that may contain the object that needs to be searched </returns>
        public static List<IMSFTemplateMatchResults> MSFPatternMatch(Mat image, Mat[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            float image_pixelSizeX = (float)parameters.image_pixelSizeX;
            float image_pixelSizeY = (float)parameters.image_pixelSizeY;
            float templateImage_pixelSizeX = (float)parameters.templateImage_pixelSizeX;
            float templateImage_pixelSizeY = (float)parameters.templateImage_pixelSizeY;
            float startScale = (float)parameters.startScale;
            startScale = startScale < 0.25 ? 0.25f : startScale;
            startScale = startScale > 2 ? 2f : startScale;
            float ccfThreshold = (float)parameters.ccf;
            bool rotationMatch = parameters.rotationMatch;
            float rotationAngleMin = (float)parameters.rotationMin;
            float rotationAngleMax = (float)parameters.rotationMax;
            float rotationAngleStep = (float)parameters.rotationStep;
            bool scaledMatch = parameters.scaledMatch;
            float scaleMin = (float)parameters.scaleMin;
            float scaleMax = (float)parameters.scaleMax;
            float scaleStep = (float)parameters.scaleStep;
            bool writeFeatureSpaceImages = parameters.writeFeatureSpaceImages;
            bool writeCSVFiles = parameters.writeCSVFiles;
            string csvFile = parameters.outFile;
            string[] templateFiles = parameters.tFiles;
            bool extended = parameters.ExtendedConfScore;
            bool nonMaximaSuppression = parameters.nonMaximaSuppression;
            double nonMaxSuppressionDistance = parameters.nonMaxSuppressionDistance * startScale;

            Stopwatch sw = Stopwatch.StartNew();
            float startScale1 = startScale;
            int scaleLevels = 0;
            float runningScale = startScale;
            do
            {
                runningScale = runningScale / 2;
                scaleLevels += 1;
            } while (runningScale >= 0.25);
            // This overload caps the pyramid depth at 2 to 3 levels, unlike the 1 to 4 range used
            // by the overload that takes a mask.
            scaleLevels = scaleLevels < 2 ? 2 : scaleLevels;
            scaleLevels = scaleLevels > 3 ? 3 : scaleLevels;

            Mat img = BasicSmoothingFilters.Img2Gray(image);
            Mat img32f = new Mat();
            img.CopyTo(img32f);
            Cv2.Resize(img32f, img32f, new Size(img32f.Width * startScale1, img32f.Height * startScale1), startScale1, startScale1, InterpolationFlags.Cubic);
            // There is no caller mask here, so every pixel of the resized image is allowed.
            Mat mask = Mat.Ones(img32f.Size(), MatType.CV_8UC1);
            mask.ConvertTo(mask, MatType.CV_8UC1);
            List<TemplateInfo> tis = new List<TemplateInfo>();
            int maxX = 0, maxY = 0;
            double pixSclX = (image_pixelSizeX / templateImage_pixelSizeX);
            double pixSclY = (image_pixelSizeY / templateImage_pixelSizeY);
            double[] pxScale = new double[] {pixSclX,pixSclY };
            double[] defaultScale = new double[] { 1, 1 };
            for (int i = 0; i < templates.Length; i++)
            {
                Mat temp = templates[i];
                temp = BasicSmoothingFilters.Img2Gray(temp);
                if ((temp.Width / pixSclX >= 10) && (temp.Height / pixSclY >= 10))
                {
                    if ((pixSclX > 1.000001f || pixSclX < 0.99999f))
                        Cv2.Resize(temp, temp, (new Size((int)(temp.Width / pixSclX), temp.Height)));
                    if (pixSclY > 1.000001f || pixSclY < 0.99999f)
                        Cv2.Resize(temp, temp, new Size(temp.Width, (int)(temp.Height / pixSclY)));
                    Cv2.Resize(temp, temp, new Size(temp.Width * startScale1, temp.Height * startScale1), startScale1, startScale1, InterpolationFlags.Cubic);
                    maxX = maxX < temp.Cols ? temp.Cols : maxX;
                    maxY = maxY < temp.Rows ? temp.Rows : maxY;
                    TemplateInfo ti = new TemplateInfo(temp, templateFiles[i], tis.Count, defaultScale, 0,pxScale);
                    tis.Add(ti);
                }
            }
            if (writeFeatureSpaceImages)
            {
                // Feature-space output goes next to the CSV file. The directory is created on
                // demand, so csvFile must have a directory part.
                string dirN = Path.GetDirectoryName(csvFile);
                if (!Directory.Exists(dirN))
                    Directory.CreateDirectory(dirN);
                for (int i = 0; i < tis.Count; i++)
                {
                    qm.writeImage(dirN + "\\" + "template_0.00_0.00_0_" + (i + 1).ToString() + ".tif", tis[i].template);
                }
            }
            if ((maxX < 10 || maxY < 10) || tis.Count <= 0)
            {
                // Write an empty one that shows no match
                if (writeCSVFiles)
                {
                    StreamWriter sOut = new StreamWriter(csvFile, true);
                    sOut.WriteLine("MatchPosX, MatchPosY, MatchScore, ConfScore,  PearsonCoeff, GradMagDistScore, GradDirDistScore, pixSclX, pixSclY, SclX, SclY, Rotation, templateName, posPixVal, posPixAvgVal");
                    sOut.WriteLine("Image and template pixel size is highly mis matched. This reduces the template dimension to be less than 10 pixels. Abondoning");
                    sOut.Close();
                }
                return new List<IMSFTemplateMatchResults>();
            }

            List<IMSFTemplateMatchResults> results = TemplateMatch.MultiTemplateMultiFeatureMultiScaleMatch(img32f, mask, tis, scaleLevels, ccfThreshold, scaledMatch, scaleMin, scaleMax, scaleStep, rotationMatch, rotationAngleMin, rotationAngleMax, rotationAngleStep, startScale1, extended, nonMaximaSuppression, nonMaxSuppressionDistance, writeFeatureSpaceImages, csvFile, fs);
            sw.Stop();
            double elapsed = sw.ElapsedMilliseconds / 1000.0;
            Console.WriteLine("seconds: " + elapsed.ToString());
            if (writeCSVFiles)
            {
                StreamWriter sOut = new StreamWriter(csvFile, true);
                sOut.WriteLine("MatchPosX, MatchPosY, MatchScore, ConfScore,  PearsonCoeff, GradMagDistScore, GradDirDistScore, pixSclX, pixSclY, SclX, SclY, Rotation, templateName, posPixVal, posPixAvgVal");
                for (int i = 0; i < results.Count; i++)
                {
                    sOut.WriteLine(results[i].Position.X.ToString() + "," + results[i].Position.Y.ToString() + "," + results[i].MatchingScore + ","
                        + results[i].IndividualScores[0] + "," + results[i].IndividualScores[1] + "," + results[i].IndividualScores[2] + "," + results[i].IndividualScores[3] + ","
                        + results[i].PixelSizeScale[0] + "," + results[i].PixelSizeScale[1] + "," + results[i].MatchingScale[0] + "," + results[i].MatchingScale[1] + "," + results[i].MatchingAngle + "," + results[i].BestMatchedTemplate
                        + "," + results[i].MatchPosGrayScale + "," + results[i].MatchPosNeighborhoodGrayScale);
                }
                sOut.Close();
            }
            return results;
        }

        /// <summary> TemplatePatternMatch (Mat src, Mat template,float imagePixelSize = 1, float templatePixelSize = 1, float ccf = 1, TemplateMatchType matchType = TemplateMatchType.BrightnessNormalized ) is the major function that enables several template match algorithms to be used with single call<br></br>
        /// </summary>
        /// <param name="src">3D Matrix with first channel being image and 2nd chnnel illustrating a masked region</param>
        /// <param name="template">List of templates to match</param>
        /// <param name="imagePixelSize ">Pixel size of the source</param>
        /// <param name="templatePixelSize">Pixels size of the template</param>
        /// <param name="ccf">Cross-correllation factor (0.1 to 1)</param>
        /// <param name="matchType"><see cref="TemplateMatchType"/>Type of Template Match</param>
        /// <returns> list<KeyValuePair<PointFloat, float>> </returns> 
        public static List<KeyValuePair<PointFloat, float>> TemplatePatternMatch(Mat src, Mat template, float imagePixelSize = 1, float templatePixelSize = 1, float ccf = 1, TemplateMatchType matchType = TemplateMatchType.BrightnessNormalized)
        {
            List<KeyValuePair<PointFloat, float>> results = new List<KeyValuePair<PointFloat, float>>();

            if (matchType == TemplateMatchType.Simple)
            {
                results = TemplateMatchSimple(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.PhaseOnly)
            {
                results = TemplateMatchPhaseOnly(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.ContrastCorrected)
            {
                results = TemplateMatchContrastCorrected(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.EdgeWeighted)
            {
                results = TemplateMatchEdgeWeighted(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.EdgeOnly)
            {
                results = TemplateMatchEdgeOnly(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.BrightnessNormalized)
            {
                results = TemplateMatchBrightnessNormalized(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.BrightnessNormalizedEdgeOnly)
            {
                results = TemplateMatchBrightnessNormalizedEdgeOnly(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            else if (matchType == TemplateMatchType.HitMiss)
            {
                results = TemplateMatchHitMiss(src, imagePixelSize, template, templatePixelSize, ccf);
            }
            return results;
        }

        /// <summary>
        /// GetMatchPositions produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="matchImage">Match image in 32-bit</param>
        /// <param name="template">query template</param>
        /// <param name="ccf">Cross Correlation factor</param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        /// 
        private static List<KeyValuePair<PointFloat, float>> GetMatchPositions(Mat matchImage, Mat template, float ccf)
        {
            List<KeyValuePair<PointFloat, float>> results = new List<KeyValuePair<PointFloat, float>>();
            // The merge radius is 0.1% of the template size but never less than 11, so for any
            // template below 11000 pixels it is simply 11.
            int numberOfRowsForMerge = (int)(0.001 * template.Rows);
            numberOfRowsForMerge = numberOfRowsForMerge < 11 ? 11 : numberOfRowsForMerge;
            int numberOfColsForMerge = (int)(0.001 * template.Cols);
            numberOfColsForMerge = numberOfColsForMerge < 11 ? 11 : numberOfColsForMerge;
            // A ccf of exactly 1 means only the single best match is wanted. Any lower value is a
            // threshold for finding several matches.
            if (ccf == 1)
            {
                double matchMax = Double.MinValue, matchMin = Double.MaxValue;
                OpenCvSharp.Point matchPos = new OpenCvSharp.Point();
                OpenCvSharp.Point dummy = new OpenCvSharp.Point();
                Cv2.MinMaxLoc(matchImage, out matchMin, out matchMax, out dummy, out matchPos);
                float valX = matchPos.X * (float)matchMax;
                float valY = matchPos.Y * (float)matchMax;
                float curMatchVal = (float)matchMax;
                float curTotVal = (float)matchMax;
                float count = 1;
                // Around the global maximum, pixels that tie with it are averaged into the
                // position. Because each is weighted by the same maximum, the result is the plain
                // mean of the tied coordinates. The check uses strict greater-than against zero,
                // so row 0 and column 0 are never included.
                for (int yIndex = matchPos.Y - numberOfRowsForMerge; yIndex < matchPos.Y + numberOfRowsForMerge; yIndex++)
                {
                    for (int xIndex = matchPos.X - numberOfColsForMerge; xIndex < matchPos.X + numberOfColsForMerge; xIndex++)
                    {
                        if (yIndex > 0 && xIndex > 0 && yIndex < matchImage.Rows && xIndex < matchImage.Cols)
                        {
                            if (matchImage.Get<float>(yIndex, xIndex) >= matchMax)
                            {
                                valX += (float)(xIndex * matchMax);
                                valY += (float)(yIndex * matchMax);
                                curMatchVal += matchImage.Get<float>(yIndex, xIndex);
                                curTotVal += (float)matchMax;
                                count++;
                            }
                        }
                    }
                }
                PointFloat pos = new PointFloat((float)(valX / curTotVal), (float)(valY / curTotVal));
                curMatchVal = curMatchVal / count;
                results.Add(new KeyValuePair<PointFloat, float>(pos, (float)curMatchVal));
            }
            else
            {
                // Multiplying by zero gives a zero image of the same size and type, which holds
                // the binary map of values above the threshold.
                Mat thresholdImage = matchImage * 0;
                for (int iRow = 0; iRow < matchImage.Rows; iRow++)
                {
                    for (int iCol = 0; iCol < matchImage.Cols; iCol++)
                    {
                        if (matchImage.Get<float>(iRow, iCol) > ccf)
                        {
                            thresholdImage.Set<float>(iRow, iCol, 255);
                        }
                    }
                }
                // A closing with the merge size joins nearby over-threshold pixels into one blob,
                // so one match does not produce many centres.
                thresholdImage = BasicMorphologyFilters.MorphologicalClosing(thresholdImage, numberOfColsForMerge, numberOfRowsForMerge,FilterShape.ELLIPSE);
                OpenCvSharp.Point[] centers = BasicUtilityFilters.GetWeightedObjectCenters(BasicUtilityFilters.LabelObjects(thresholdImage), matchImage);
                for (int indexMP = 0; indexMP < centers.Length; indexMP++)
                {
                    // Centres with negative coordinates are skipped. The score is read at the
                    // centre pixel, not averaged over the blob.
                    if (centers[indexMP].X < 0 || centers[indexMP].Y < 0)
                    {
                        continue;
                    }
                    results.Add(new KeyValuePair<PointFloat, float>(new PointFloat(centers[indexMP].X, centers[indexMP].Y), matchImage.Get<float>(centers[indexMP].Y, centers[indexMP].X)));
                }
                List<KeyValuePair<PointFloat, float>> morderedVals = new List<KeyValuePair<PointFloat, float>>();
                List<float> mres = new List<float>();
                // The results are reordered from the highest score to the lowest. Each matched
                // entry is marked with float.MinValue so that equal scores map to distinct
                // results. An entry whose score is float.MinValue would be dropped.
                for (int ires = 0; ires < results.Count; ires++)
                {
                    mres.Add(results[ires].Value);
                }
                mres.Sort();
                mres.Reverse();
                for (int ires = 0; ires < mres.Count; ires++)
                {
                    for (int jres = 0; jres < results.Count; jres++)
                    {
                        if (mres[ires] == results[jres].Value)
                        {
                            morderedVals.Add(new KeyValuePair<PointFloat, float>(results[jres].Key, results[jres].Value));
                            results[jres] = new KeyValuePair<PointFloat, float>(results[jres].Key, float.MinValue);
                            break;
                        }
                    }
                }
                results.Clear();
                for (int ijres = 0; ijres < morderedVals.Count; ijres++)
                {
                    results.Add(morderedVals[ijres]);
                }
            }
            return results;
        }

        /// <summary>
        /// MatchRes produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">source file</param>
        /// <param name="imagePixelSize">image pixel size in physical dimensions</param>
        /// <param name="template">query template</param>
        /// <param name="templatePixelSize">Matched position in template pixel size</param>
        /// <param name="ccfThresh">CrossCorrelation factor based on where mProfile needs to be identified </param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchSimple(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            template = BasicSmoothingFilters.Img2Gray(template);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);

            // The template is cropped to its central 80% until it is smaller than the source on
            // both axes, because MatchTemplate needs the template to fit. For example a 600-pixel
            // template against a 500-pixel source becomes 480.
            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }
            Mat s = new Mat();
            src.CopyTo(s);
            Mat srcFloat = new Mat();
            s.ConvertTo(srcFloat, MatType.CV_32F, 1, 0);
            Mat templateFloat = new Mat();
            template.ConvertTo(templateFloat, MatType.CV_32F, 1, 0);
            Mat returnVal = new Mat();
            // The template is scaled by the ratio of template pixel size to image pixel size,
            // bringing it to the source's pixel grid.
            double imRat = templatePixelSize / imagePixelSize;

            Mat fixedMat2 = new Mat();
            Cv2.Resize(templateFloat, fixedMat2, new Size((int)(imRat * templateFloat.Cols), (int)(imRat * templateFloat.Rows)), imRat, imRat, InterpolationFlags.Cubic);

            Cv2.MatchTemplate(srcFloat, fixedMat2, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);


            // Padding by half the template size shifts the correlation map so that each value sits
            // at the template centre, not at its top-left corner. Positions are then in source
            // coordinates. The border is -1, the lowest score, so it holds no mirrored peak.
            int rMid = fixedMat2.Cols / 2;
            int cMid = fixedMat2.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);
            // The merge radius is derived from the template before resizing.
            return GetMatchPositions(returnVal, template, ccfThresh);
        }

        /// <summary>
        /// MatchRes produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">source file</param>
        /// <param name="imagePixelSize">image pixel size in physical dimensions</param>
        /// <param name="template">query template</param>
        /// <param name="templatePixelSize">Matched position in template pixel size</param>
        /// <param name="ccfThresh">CrossCorrelation factor based on where mProfile needs to be identified </param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchContrastCorrected(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            src.ConvertTo(src, OpenCvSharp.MatType.CV_8U, 1, 0);
            template = BasicSmoothingFilters.Img2Gray(template);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);
            template.ConvertTo(template, OpenCvSharp.MatType.CV_8U, 1, 0);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            double imRat = templatePixelSize / imagePixelSize;
            Mat fixedMat2 = new Mat();
            Cv2.Resize(template, fixedMat2, new Size((int)(imRat * template.Cols), (int)(imRat * template.Rows)), imRat, imRat, InterpolationFlags.Cubic);
            fixedMat2.ConvertTo(fixedMat2, OpenCvSharp.MatType.CV_8U, 1, 0);
            Mat histMatchedSrc = new Mat();
            src.CopyTo(histMatchedSrc);
            Mat nSrc = new Mat();
            // A blur with sigma 3 and histogram equalisation on both images remove noise and
            // global contrast differences before correlation. EqualizeHist needs 8-bit input,
            // which is why the images are converted to 8-bit first.
            Cv2.GaussianBlur(histMatchedSrc, nSrc, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);
            nSrc.ConvertTo(nSrc, OpenCvSharp.MatType.CV_8U, 1, 0);
            Mat calcSrc = new Mat();
            Cv2.EqualizeHist(nSrc, calcSrc);
            Mat nFixedMat2 = new Mat();
            Cv2.GaussianBlur(fixedMat2, nFixedMat2, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);
            nFixedMat2.ConvertTo(nFixedMat2, OpenCvSharp.MatType.CV_8U, 1, 0);
            fixedMat2 = new Mat();
            Cv2.EqualizeHist(nFixedMat2, fixedMat2);
            Mat returnVal = new Mat();
            Cv2.MatchTemplate(calcSrc, fixedMat2, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            // Half-sizes are taken from the blurred template, which has the same size as the
            // equalised one actually matched.
            int rMid = nFixedMat2.Cols / 2;
            int cMid = nFixedMat2.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);

            return GetMatchPositions(returnVal, template, ccfThresh);
        }

        /// <summary>
        /// MatchRes produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">source file</param>
        /// <param name="imagePixelSize">image pixel size in physical dimensions</param>
        /// <param name="template">query template</param>
        /// <param name="templatePixelSize">Matched position in template pixel size</param>
        /// <param name="ccfThresh">CrossCorrelation factor based on where mProfile needs to be identified </param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchEdgeWeighted(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            template = BasicSmoothingFilters.Img2Gray(template);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            Mat s = new Mat();
            src.CopyTo(s);
            Mat srcMeanVariance = new Mat();
            // The mean-variance filter brings out local structure in the image. Unlike the other
            // modes, the template is not resized to the image pixel size here.
            srcMeanVariance = BasicSmoothingFilters.MeanVarianceFilter(s, 11, 11, 0.5f);
            Mat srcEqualized = new Mat();
            Cv2.EqualizeHist(srcMeanVariance, srcEqualized);
            srcEqualized.ConvertTo(srcEqualized, OpenCvSharp.MatType.CV_8U, 1, 0);
            Mat templateMeanVariance = new Mat();
            templateMeanVariance = BasicSmoothingFilters.MeanVarianceFilter(template, 11, 11, 0.5f);
            Mat templateEqualized = new Mat();
            Cv2.EqualizeHist(templateMeanVariance, templateEqualized);
            templateEqualized.ConvertTo(templateEqualized, OpenCvSharp.MatType.CV_8U, 1, 0);
            Mat returnVal = new Mat();
            Cv2.MatchTemplate(srcEqualized, templateEqualized, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            int rMid = templateEqualized.Cols / 2;
            int cMid = templateEqualized.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);

            return GetMatchPositions(returnVal, template, ccfThresh);
        }


        /// <summary>
        /// MatchEdge produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">source file</param>
        /// <param name="imagePixelSize">image pixel size in physical dimensions</param>
        /// <param name="template">query template</param>
        /// <param name="templatePixelSize">Matched position in template pixel size</param>
        /// <param name="ccfThresh">CrossCorrelation factor based on where mProfile needs to be identified </param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchEdgeOnly(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);

            template = BasicSmoothingFilters.Img2Gray(template);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            Mat src1 = new Mat();
            src.CopyTo(src1);

            // The ridge filter is applied to the Sobel magnitude, so only edge lines remain. The
            // blur with sigma 3 widens them so that small misalignments still correlate.
            Mat edgedSrc = ((AdvancedEdgeEnhancementFilters.RidgeFilter(BasicEdgeEnhancementFilters.SobelEdgeFilter(src1).Magnitude)));
            Mat srcBlurred = new Mat();
            Cv2.GaussianBlur(edgedSrc, srcBlurred, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);
            Mat src8U = new Mat();
            // The ridge output is scaled to 0..255 before it is made 8-bit, so it does not
            // saturate.
            BasicUtilityFilters.LinearScaleFilterMinMax(srcBlurred, 0, 255).CopyTo(src8U);
            src8U.ConvertTo(src8U, OpenCvSharp.MatType.CV_8U, 1, 0);

            Mat edgedTemplate = AdvancedEdgeEnhancementFilters.RidgeFilter(BasicEdgeEnhancementFilters.SobelEdgeFilter(template).Magnitude);
            Mat templateBlurred = new Mat();
            Cv2.GaussianBlur(edgedTemplate, templateBlurred, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);
            Mat template8U = new Mat();
            BasicUtilityFilters.LinearScaleFilterMinMax(templateBlurred, 0, 255).CopyTo(template8U);
            template8U.ConvertTo(template8U, OpenCvSharp.MatType.CV_8U, 1, 0);

            Mat returnVal = new Mat();
            Cv2.MatchTemplate(src8U, template8U, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            int rMid = template8U.Cols / 2;
            int cMid = template8U.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);

            return GetMatchPositions(returnVal, template, ccfThresh);
        }


        /// <summary>
        /// MatchRes produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">source file</param>
        /// <param name="imagePixelSize">image pixel size in physical dimensions</param>
        /// <param name="template">query template</param>
        /// <param name="templatePixelSize">Matched position in template pixel size</param>
        /// <param name="ccfThresh">CrossCorrelation factor based on where mProfile needs to be identified </param>
        /// </summary>
        /// <returns> list of image positions along with assocaited confidence score</returns>
        internal static List<KeyValuePair<PointFloat, float>> TemplateMatchHitMiss(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            // Hit-or-miss takes an 8-bit source, whatever the input's depth.
            src.ConvertTo(src, MatType.CV_8U);
            template = BasicSmoothingFilters.Img2Gray(template);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);
            template.ConvertTo(template, MatType.CV_8U);

            // The template is cropped to its central 80% until it is smaller than the source on
            // both axes, as in the other modes.
            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            List<KeyValuePair<PointFloat, float>> retVal = new List<KeyValuePair<PointFloat, float>>();

            if (ccfThresh < 1)
            {
                float currentCCF = 0;
                float numberOfPixels = (float)src.Cols * (float)src.Rows;
                float numberOftemplatePixels = 0;
                Mat src1 = new Mat();
                src.CopyTo(src1);
                do
                {
                    KeyValuePair<PointFloat, float> res = new KeyValuePair<PointFloat, float>();
                    Mat s = new Mat();
                    src1.CopyTo(s);
                    Mat fixedMat1 = new Mat();
                    template.CopyTo(fixedMat1);
                    double imRat = templatePixelSize / imagePixelSize;
                    Mat fixedMat2 = new Mat();
                    Cv2.Resize(fixedMat1, fixedMat2, new Size((int)(imRat * fixedMat1.Cols), (int)(imRat * fixedMat1.Rows)), imRat, imRat, InterpolationFlags.Cubic);
                    double matMax = Double.MinValue, matMin = Double.MaxValue;
                    Cv2.MinMaxLoc(fixedMat2, out matMin, out matMax);
                    // The hit-or-miss kernel is +1 where the template is bright and -1 where it is
                    // dark, split at its mid-range.
                    Cv2.Threshold(fixedMat2, fixedMat2, (matMin + matMax) / 2, 2, ThresholdTypes.Binary);
                    fixedMat2.ConvertTo(fixedMat2, MatType.CV_32S, 1, -1);
                    Mat returnVal = new Mat();
                    Cv2.MorphologyEx(s, returnVal, MorphTypes.HitMiss, fixedMat2, null, 1, BorderTypes.Replicate, null);
                    returnVal.ConvertTo(returnVal, OpenCvSharp.MatType.CV_32F, 1, 0);
                    returnVal = returnVal / 255;
                    double retValMax = Double.MinValue, retvalMin = Double.MaxValue;
                    OpenCvSharp.Point retValPos = new OpenCvSharp.Point();
                    OpenCvSharp.Point dummy = new OpenCvSharp.Point();
                    Cv2.MinMaxLoc(returnVal, out retvalMin, out retValMax, out dummy, out retValPos, null);
                    PointFloat tmp = new PointFloat(retValPos.X, retValPos.Y);
                    res = new KeyValuePair<PointFloat, float>(tmp, (float)retValMax);
                    currentCCF = res.Value;
                    retVal.Add(res);
                    // Each pass adds one template area to the running total. The loop stops once
                    // the total reaches the image area, even if scores stay above the threshold,
                    // so it always ends.
                    numberOftemplatePixels += template.Cols * template.Rows;
                    PointFloat resPoint = res.Key;
                    int rowIndex1 = (int)(resPoint.Y - template.Rows / 3);
                    int rowIndex2 = (int)(resPoint.Y + template.Rows / 3);
                    int colIndex1 = (int)(resPoint.X - template.Cols / 3);
                    int colIndex2 = (int)(resPoint.X + template.Cols / 3);
                    // A window spanning a third of the template size around each found match is
                    // cleared, so the next pass finds a different maximum. The bounds check is
                    // strict, so row 0 and column 0 stay untouched. src1 is 8-bit, as hit-or-miss
                    // needs.
                    for (int i = rowIndex1; i < rowIndex2; i++)
                    {
                        for (int j = colIndex1; j < colIndex2; j++)
                        {
                            if (i > 0 && j > 0 && i < src1.Rows && j < src1.Cols)
                            {
                                src1.Set<byte>(i, j, 0);
                            }
                        }
                    }
                    // The match that fell below the threshold has already been added, so the list
                    // ends with one entry under ccf.
                    if (currentCCF <= ccfThresh)
                    {
                        break;
                    }
                } while (numberOftemplatePixels < numberOfPixels);
            }
            else
            {
                Mat s = new Mat();
                src.CopyTo(s);
                Mat fixedMat1 = new Mat();
                template.CopyTo(fixedMat1);
                double imRat = templatePixelSize / imagePixelSize;
                Mat fixedMat2 = new Mat();
                Cv2.Resize(fixedMat1, fixedMat2, new Size((int)(imRat * fixedMat1.Cols), (int)(imRat * fixedMat1.Rows)), imRat, imRat, InterpolationFlags.Cubic);
                double matMax = Double.MinValue, matMin = Double.MaxValue;
                Cv2.MinMaxLoc(fixedMat2, out matMin, out matMax);
                Cv2.Threshold(fixedMat2, fixedMat2, (matMin + matMax) / 2, 2, ThresholdTypes.Binary);
                fixedMat2.ConvertTo(fixedMat2, MatType.CV_32S, 1, -1);
                Mat returnVal = new Mat();
                Cv2.MorphologyEx(s, returnVal, MorphTypes.HitMiss, fixedMat2, null, 1, BorderTypes.Replicate, null);
                returnVal.ConvertTo(returnVal, OpenCvSharp.MatType.CV_32F);
                returnVal = returnVal / 255;
                double retValMax = Double.MinValue, retvalMin = Double.MaxValue;
                OpenCvSharp.Point retValPos = new OpenCvSharp.Point();
                OpenCvSharp.Point dummy = new OpenCvSharp.Point();
                Cv2.MinMaxLoc(returnVal, out retvalMin, out retValMax, out dummy, out retValPos, null);
                PointFloat tmp = new PointFloat(retValPos.X, retValPos.Y);
                retVal.Add(new KeyValuePair<PointFloat, float>(tmp, (float)retValMax));
            }
            return retVal;
        }

        /// <summary>
        /// MatchPhase produces the match position from a 32-bit floating point image with template.<br></br>
        /// <param name="src">Source file</param>
        /// <param name="template">Query template</param>
        /// <param name="weightedCentroid">Compute centroid based on edge or weighted area</param>
        /// </summary>
        /// <returns> image offset in the form of a key value pair</returns>
        /// 
        private static KeyValuePair<PointFloat, float> MatchPhase(Mat src, Mat template, bool weightedCentroid)
        {
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            src = BasicSmoothingFilters.Img2Gray(src);
            // Both images are zero-padded to a square of side l. This lets their DFTs be
            // multiplied element by element.
            int l = BasicSmoothingFilters.Power2Size(src);
            Mat fixedMat2 = new Mat();
            src.CopyTo(fixedMat2);
            fixedMat2.ConvertTo(fixedMat2, OpenCvSharp.MatType.CV_32F);
            template.ConvertTo(template, OpenCvSharp.MatType.CV_32F);
            // The template's mean is removed so the zero padding around it does not correlate
            // with the source's brightness.
            template = template - Cv2.Mean(template);
            
            Mat tempPadded = new Mat(l, l, OpenCvSharp.MatType.CV_32F);
            Cv2.CopyMakeBorder(fixedMat2, tempPadded, 0, l - src.Rows, 0, l - src.Cols, BorderTypes.Constant, new Scalar(0));
            Mat realTemp = new Mat();
            tempPadded.CopyTo(realTemp);
            Mat[] realTempChannels = new Mat[2] { realTemp, Mat.Zeros(tempPadded.Size(), MatType.CV_32F) };
            Mat comb = new Mat();
            Cv2.Merge(realTempChannels, comb);
            Cv2.Dft(comb, comb, DftFlags.ComplexOutput);
            realTempChannels = Cv2.Split(comb);

            ComplexMat fftTemp = new ComplexMat(realTempChannels[0], realTempChannels[1]);

            Mat fixedMat1 = new Mat();
            template.CopyTo(fixedMat1);
            Mat paddedMat = new Mat(l, l, MatType.CV_32F);
            Cv2.CopyMakeBorder(fixedMat1, paddedMat, 0, l - template.Rows, 0, l - template.Cols, BorderTypes.Constant, new Scalar(0));
            Mat realTemplate = new Mat();
            paddedMat.CopyTo(realTemplate);
            Mat[] templateChannels = new Mat[2] { realTemplate, Mat.Zeros(paddedMat.Size(), MatType.CV_32F) };
            Mat comb2 = new Mat();
            Cv2.Merge(templateChannels, comb2);
            Cv2.Dft(comb2, comb2, DftFlags.ComplexOutput);
            templateChannels = Cv2.Split(comb2);
            ComplexMat fftTest = new ComplexMat(templateChannels[0], templateChannels[1]);

            // Multiplying by the conjugate of the template spectrum gives cross-correlation rather
            // than convolution.
            ComplexMat fftTest2 = new ComplexMat(fftTest.Real, -1 * fftTest.Imaginary);
            Mat corrReal = fftTemp.Real.Mul(fftTest2.Real, 1) - fftTemp.Imaginary.Mul(fftTest2.Imaginary, 1);
            Mat corrImaginary = fftTemp.Real.Mul(fftTest2.Imaginary, 1) + fftTemp.Imaginary.Mul(fftTest2.Real, 1);

            Mat p1 = new Mat();
            Mat p2 = new Mat();
            Cv2.Pow(fftTemp.Real, 2, p1);
            Cv2.Pow(fftTemp.Imaginary, 2, p2);
            Mat pd = new Mat();
            Cv2.Sqrt((Mat)(p1 + p2), pd);
            // The division is by the source magnitude plus 1, not the full cross-power magnitude.
            // Adding 1 avoids dividing by zero on empty frequencies.
            pd = pd + (Scalar)1;// To avoid divide by 0
            corrReal = corrReal.Mul((Mat)(1 / pd), 1);
            corrImaginary = corrImaginary.Mul((Mat)(1 / pd), 1);
            ComplexMat norm = new ComplexMat(corrReal, corrImaginary);

            Mat[] resChannels = new Mat[2];
            resChannels[0] = norm.Real;
            resChannels[1] = norm.Imaginary;
            comb = new Mat();
            Cv2.Merge(resChannels, comb);
            Cv2.Idft(comb, comb, DftFlags.Scale, 0);
            Cv2.Split(comb, out resChannels);
            Mat returnVal = resChannels[0];
            // Only the region the size of the source is kept, so the padding does not produce
            // false peaks.
            Rect r1 = new Rect(0, 0, src.Cols, src.Rows);
            returnVal = new Mat(returnVal, r1);

            KeyValuePair<PointFloat, float> result = new KeyValuePair<PointFloat, float>(new PointFloat(-1, -1), 0);
            List<KeyValuePair<PointFloat, float>> resultList = new List<KeyValuePair<PointFloat, float>>();
            double matMax = Double.MinValue, matMin = Double.MaxValue;
            OpenCvSharp.Point matMaxPos = new OpenCvSharp.Point();
            OpenCvSharp.Point dummy = new OpenCvSharp.Point();
            Cv2.MinMaxLoc(returnVal, out matMin, out matMax, out dummy, out matMaxPos, null);
            // After dividing by the peak, the maximum is 1. The second MinMaxLoc therefore returns
            // 1 and the same position.
            returnVal = returnVal / matMax;
            Cv2.MinMaxLoc(returnVal, out matMin, out matMax, out dummy, out matMaxPos, null);
            float posX = matMaxPos.X;
            float posY = matMaxPos.Y;

            // The search window around the peak is 10% of the template size, capped at 100 pixels
            // per side.
            int rowExt = (int)(0.1 * template.Rows);
            rowExt = rowExt < 100 ? rowExt : 100;
            int colExt = (int)(0.1 * template.Cols);
            colExt = colExt < 100 ? colExt : 100;
            // Values within 5% of the peak are collected for the centroid.
            float breakVal = (float)(matMax - matMax / 20);
            int rowIndex1 = matMaxPos.Y - rowExt > 0 ? matMaxPos.Y - rowExt : 0;
            int rowIndex2 = matMaxPos.Y + rowExt < returnVal.Rows ? matMaxPos.Y + rowExt : returnVal.Rows - 1;
            int colIndex1 = matMaxPos.X - colExt > 0 ? matMaxPos.X - colExt : 0;
            int colIndex2 = matMaxPos.X + colExt < returnVal.Cols ? matMaxPos.X + colExt : returnVal.Cols - 1;
            for (int i = rowIndex1; i < rowIndex2; i++)
            {
                for (int j = colIndex1; j < colIndex2; j++)
                {
                    if (returnVal.Get<float>(i, j) >= breakVal)
                    {
                        resultList.Add(new KeyValuePair<PointFloat, float>(new PointFloat(j, i), returnVal.Get<float>(i, j)));
                    }
                }
            }
            if (weightedCentroid)
            {
                posX = 0;
                posY = 0;
                float totV = 0;
                for (int i = 0; i < resultList.Count; i++)
                {
                    posX += resultList[i].Key.X * resultList[i].Value;
                    posY += resultList[i].Key.Y * resultList[i].Value;
                    totV += resultList[i].Value;
                }
                // The phase peak marks the template's top-left corner, so half the template size
                // is added to report its centre. The score becomes the mean of the collected
                // values, which is at most 1.
                posX = posX / totV + template.Cols/2;
                posY = posY / totV + template.Rows/2;
                matMax = totV / resultList.Count;
            }
            float maxPearsonVal = (float)matMax;
            PointFloat pos = new PointFloat(posX, posY);
            result = new KeyValuePair<PointFloat, float>(pos, maxPearsonVal);
            return result;
        }
        /// <summary> MatchAmplitudePhase<br></br>This approach utilizes both regular template matching with phase cross correlation to do match completion task.
        /// </summary>
        /// <param name="src">
        /// 3D Matrix with first channel being image and 2nd chnnel illustrating a masked region
        /// </param>
        /// <param name="template">3D Matrix with first channel being template and 2nd channel being a master</param>
        /// <param name="weightedCentroid">Identify if template has to be matched based on highest matching correlation or based on a weighted centroid of all highest point within some tolerance of the break condition. For common applications where the profile lies sqaure in the radiogram, 
        /// the weightedCentroid = true and for drastic changes in brightness, noisy imagery weightedCentriod = false. Default is to choose weightedCentroid = true
        /// </param>
        /// <returns>Produces the floating point (x,y) position and match value in the image based on the supplied template</returns> 
        private static KeyValuePair<PointFloat, float> MatchAmplitudePhase(Mat src, Mat template, bool weightedCentroid)
        {
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            Mat fixedMat1 = new Mat();
            src.CopyTo(fixedMat1);
            fixedMat1.ConvertTo(fixedMat1, OpenCvSharp.MatType.CV_32F, 1, 0);
            Mat fixedMat2 = new Mat();
            template.CopyTo(fixedMat2);
            fixedMat2.ConvertTo(fixedMat2, OpenCvSharp.MatType.CV_32F, 1, 0);
            Mat retVal1 = new Mat();
            // The correlation is padded by half the template, so the reported maximum position is
            // the template centre.
            Cv2.MatchTemplate(fixedMat1, fixedMat2, retVal1, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            int rMid = fixedMat2.Cols / 2;
            int cMid = fixedMat2.Rows / 2;
            retVal1 = BasicSmoothingFilters.PadImage(retVal1, rMid, cMid);

            KeyValuePair<PointFloat, float> result = new KeyValuePair<PointFloat, float>(new PointFloat(-1, -1), 0);
            double retValMax = Double.MinValue, retvalMin = Double.MaxValue;
            OpenCvSharp.Point retValPos = new OpenCvSharp.Point();
            OpenCvSharp.Point dummy = new OpenCvSharp.Point();
            Cv2.MinMaxLoc(retVal1, out retvalMin, out retValMax, out dummy, out retValPos, null);

            float posX = retValPos.X;
            float posY = retValPos.Y;
            float maxPearsonVal = (float)retValMax;
            PointFloat pos = new PointFloat(posX, posY);
            result = new KeyValuePair<PointFloat, float>(pos, maxPearsonVal);
            return result;
        }
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchPhaseOnly(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            template = BasicSmoothingFilters.Img2Gray(template);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            List<KeyValuePair<PointFloat, float>> retVal = new List<KeyValuePair<PointFloat, float>>();
            float breakValue = 0;
            float numberOfPixels = (float)src.Cols * (float)src.Rows;
            float numberOftemplatePixels = 0;
            Mat src1 = new Mat();
            src.ConvertTo(src1, OpenCvSharp.MatType.CV_32F);
            do
            {
                Mat fixedMat1 = new Mat();
                src1.ConvertTo(fixedMat1, OpenCvSharp.MatType.CV_32F, 1, 0);
                Mat fixedMat2 = new Mat();
                template.ConvertTo(fixedMat2, OpenCvSharp.MatType.CV_32F, 1, 0);
                double imRat = templatePixelSize / imagePixelSize;
                Mat fixedMat3 = new Mat();
                Cv2.Resize(fixedMat2, fixedMat3, new Size((int)(imRat * fixedMat2.Cols), (int)(imRat * fixedMat2.Rows)), imRat, imRat, InterpolationFlags.Cubic);
                KeyValuePair<PointFloat, float> res = MatchPhase(fixedMat1, fixedMat3, true);
                // If ccf is below 1, the loop stops before recording a match under the threshold.
                // If ccf is 1 or more, only the first match is kept.
                if (ccfThresh < 1)
                {
                    if (res.Value < ccfThresh)
                        break;
                }
                breakValue = res.Value;
                retVal.Add(res);
                if (ccfThresh>= 1)
                    break;
                numberOftemplatePixels += template.Cols * template.Rows;
                PointFloat resPoint = res.Key;
                // A whole template-sized area around each match is zeroed. Indices are clamped to
                // the image edges, so a match near the border writes repeatedly into the edge row
                // or column, not outside it.
                int rowIndex1 = (int)(resPoint.Y - template.Rows / 2);
                int rowIndex2 = (int)(resPoint.Y + template.Rows / 2);
                int colIndex1 = (int)(resPoint.X - template.Cols / 2);
                int colIndex2 = (int)(resPoint.X + template.Cols / 2);
                for (int i = rowIndex1; i < rowIndex2; i++)
                {
                    for (int j = colIndex1; j < colIndex2; j++)
                    {
                        int t1 = i < 0 ? 0 : i;
                        int t2 = j < 0 ? 0 : j;
                        t1 = t1 >= src1.Rows ? src1.Rows - 1 : t1;
                        t2 = t2 >= src1.Cols ? src1.Cols - 1 : t2;
                        src1.Set<float>(t1, t2, 0);
                    }
                }

            } while ((breakValue > ccfThresh) && (numberOftemplatePixels < numberOfPixels));



            return retVal;
        }

        private static List<KeyValuePair<PointFloat, float>> TemplateMatchBrightnessNormalized(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            src.ConvertTo(src, OpenCvSharp.MatType.CV_32F, 1, 0);

            template = BasicSmoothingFilters.Img2Gray(template);

            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);
            template.ConvertTo(template, OpenCvSharp.MatType.CV_32F, 1, 0);
        
            Mat s = new Mat();
            src.CopyTo(s);
            // Both images get the same background flattening, with a range of 0.75 to 3 and a 3x3
            // window, before correlation. This removes slow brightness drift. Unlike the other
            // modes, the template is neither cropped nor resized to the pixel size.
            Mat candbS = CandBnormalization(s, 0.75, 3, new Size(3, 3), false, 0, 0);
            Mat candBNormalised = CandBnormalization(template, 0.75, 3, new Size(3, 3), false, 0, 0);
            candbS.ConvertTo(candbS, OpenCvSharp.MatType.CV_32F, 1, 0);
            candBNormalised.ConvertTo(candBNormalised, OpenCvSharp.MatType.CV_32F, 1, 0);
            Mat returnVal = new Mat();

            Cv2.MatchTemplate(candbS, candBNormalised, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            int rMid = candBNormalised.Cols / 2;
            int cMid = candBNormalised.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);
            return GetMatchPositions(returnVal, template, ccfThresh);
        }
        private static List<KeyValuePair<PointFloat, float>> TemplateMatchBrightnessNormalizedEdgeOnly(Mat src, float imagePixelSize, Mat template, float templatePixelSize, float ccfThresh = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            template = BasicSmoothingFilters.Img2Gray(template);
            src = BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            src.ConvertTo(src, OpenCvSharp.MatType.CV_8U, 1, 0);
            template = BasicUtilityFilters.LinearScaleFilterMinMax(template, 0, 255);
            template.ConvertTo(template, OpenCvSharp.MatType.CV_8U, 1, 0);

            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                Rect r = new Rect((int)(template.Cols * 0.1), (int)(template.Rows * 0.1), (int)(template.Cols * 0.8), (int)(template.Rows * 0.8));
                template = new Mat(template, r);
            }

            Mat s = new Mat();
            src.CopyTo(s);
            // The background kernel is 10% of the larger template side. The variance kernel is 10%
            // of that, at least 3 and at most 21. For example a 300-pixel template gives 30 and
            // then 3.
            int kSize = (int)(0.1 * (template.Cols > template.Rows ? template.Cols : template.Rows));
            // Adding 1 to the background keeps the division away from zero.
            Mat bg = BasicSmoothingFilters.GetBackgroundImage(src, kSize) + (Scalar)1;
            bg.ConvertTo(bg, OpenCvSharp.MatType.CV_32F, 1, 0);
            Mat norm = new Mat();
            s.CopyTo(norm);
            norm.ConvertTo(norm, OpenCvSharp.MatType.CV_32F, 1, 0);
            norm = BasicUtilityFilters.DivideImages(norm, bg);
            norm = BasicUtilityFilters.LinearScaleFilterMinMax(norm, 0, 255);
            Mat newMat = new Mat();
            Cv2.GaussianBlur(norm, newMat, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);

            int ksize = (int)(0.1 * kSize > 21 ? 21 : (0.1 * kSize));
            ksize = ksize < 3 ? 3 : ksize;
            newMat = BasicEdgeEnhancementFilters.VarianceFilter(newMat, ksize, ksize);
            newMat.ConvertTo(newMat, OpenCvSharp.MatType.CV_8U, 1, 0);
            Mat s2 = new Mat();
            template.ConvertTo(s2, OpenCvSharp.MatType.CV_32F, 1, 0);
            bg = BasicSmoothingFilters.GetBackgroundImage(s2, kSize) + (Scalar)1;
            bg.ConvertTo(bg, OpenCvSharp.MatType.CV_32F, 1, 0);
            s2.ConvertTo(s2, OpenCvSharp.MatType.CV_32F, 1, 0);
            norm = BasicUtilityFilters.DivideImages(s2, bg);
            norm = BasicUtilityFilters.LinearScaleFilterMinMax(norm, 0, 255);
            Mat newMat2 = new Mat();
            Cv2.GaussianBlur(norm, newMat2, new Size(0, 0), 3.0, 3.0, BorderTypes.Replicate);
            newMat2 = BasicEdgeEnhancementFilters.VarianceFilter(newMat2, ksize, ksize);
            newMat2.ConvertTo(newMat2, OpenCvSharp.MatType.CV_8U, 1, 0);

            Mat returnVal = new Mat();
            Cv2.MatchTemplate(newMat, newMat2, returnVal, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
            int rMid = newMat2.Cols / 2;
            int cMid = newMat2.Rows / 2;
            returnVal = BasicSmoothingFilters.PadImage(returnVal, rMid, cMid, -1);
            return GetMatchPositions(returnVal, template, ccfThresh);
        }
        #region RandomFilters
        private static Mat GetMinPower2Size(Mat src)
        {
            // This picks the largest power of two that does not exceed the shorter side and
            // returns a square of that size, cut from the centre. For example 1000x800 gives 512,
            // offset by (244, 144). The result is a view into src, not a copy.
            int val = src.Cols < src.Rows ? src.Cols : src.Rows;
            int levels = val;
            for (int i = 1; i < 100; i++)
            {
                if (Math.Pow(2, i) > val)
                {
                    levels = (int)Math.Pow(2, i - 1);
                    break;
                }

            }
            Rect r = new Rect(src.Width / 2 - levels / 2, src.Height / 2 - levels / 2, levels, levels);
            Mat returnVal = new Mat(src, r);
            Console.WriteLine(returnVal.Width.ToString() + ",(" + src.Width.ToString() + "); " + returnVal.Height.ToString() + ", (" + src.Height.ToString() + ")");
            return returnVal;
        }


        public static Mat CandBnormalization(Mat inImage, double bgMin, double bgMax, Size window, bool equalize, double stretchLowEnd, double stretchHighEnd)
        {
            Mat img = BasicSmoothingFilters.Img2Gray(inImage);

            double iMax = Double.MinValue, iMin = Double.MaxValue;
            Cv2.MinMaxLoc(img, out iMin, out iMax);
            // Working on 0..255 8-bit data keeps the flattening and the optional equalisation on a
            // fixed range. At the end the output is scaled back to the range of that 8-bit image,
            // not the range of the input.
            img = BasicUtilityFilters.LinearScaleFilterMinMax(img, 0, 255);
            img.ConvertTo(img, OpenCvSharp.MatType.CV_8UC1, 1, 0);

            /************begin BackgroundFlatten****************/
            Mat im0 = new Mat();
            img.CopyTo(im0);
            double iMax2 = Double.MinValue, iMin2 = Double.MaxValue;
            Cv2.MinMaxLoc(im0, out iMin2, out iMax2);
            im0.ConvertTo(im0, OpenCvSharp.MatType.CV_32FC1, 1, 0);
            // The image is divided by its scaled-down local mean, which flattens uneven
            // illumination.
            BackgroundFlatten(ref im0, (float)bgMin, (float)bgMax, window);
            im0 = BasicUtilityFilters.LinearScaleFilterMinMax(im0, (float)iMin2, (float)iMax2);
            im0.ConvertTo(im0, OpenCvSharp.MatType.CV_8UC1, 1, 0);
            /*************end BackgroundFlatten*****************/

            if (equalize)
                im0 = BasicContrastFilters.AdaptiveHistogramEqualization(im0, 16, 16);

            if (stretchLowEnd > 0)
                im0 = autoHistogramStretchFilter_low(im0, (float)stretchLowEnd);
            if (stretchHighEnd > 0)
                im0 = autoHistogramStretchFilter_high(im0, (float)stretchHighEnd);
            im0.ConvertTo(im0, OpenCvSharp.MatType.CV_32FC1, 1, 0);
            im0 = BasicUtilityFilters.LinearScaleFilterMinMax(im0, (float)iMin2, (float)iMax2);
            im0.ConvertTo(im0, img.Type(), 1, 0);

            img.Dispose();
            return im0;
        }


        /// <summary>
        /// BackgroundFlatten produces a flattend field with the help of user specified parameter as opposed to default value<br></br>
        /// </summary>
        /// <param name="srcx">Source file, by default has to be a 32-bit floating point image </param>
        /// <param name="min">Minimum value of the background</param>
        /// <param name="max">Maximum value of the background</param>
        /// <param name="box">Size of the moving kernel in pixels</param>
        /// <returns>void, modifies the source image from it's background values.</returns>
        private static void BackgroundFlatten(ref Mat srcx, float min, float max, OpenCvSharp.Size box)
        {
            int sizeX = box.Width;
            int sizeY = box.Height;
            Mat dest1 = new Mat();
            
            // The mean is taken on a quarter-size copy, so the window covers four times the area
            // in the original. The result is enlarged with nearest interpolation, which leaves a
            // blocky background.
            Cv2.Resize(srcx, dest1, new Size((int)(0.25 * srcx.Cols), (int)(0.25 * srcx.Rows)), 0.25, 0.25, InterpolationFlags.Cubic);

            dest1 = BasicSmoothingFilters.MeanFilter(dest1, sizeX, sizeY);
            Cv2.Resize(dest1, dest1, new Size(srcx.Width, srcx.Height), 0, 0, InterpolationFlags.Nearest);
            dest1.ConvertTo(dest1, OpenCvSharp.MatType.CV_32F, 1, 0);
            // The background is rescaled to the range min to max, so the divisor stays at least
            // min. With min 0.75 there is no division by zero.
            dest1 = BasicUtilityFilters.LinearScaleFilterMinMax(dest1, min, max);

            Cv2.Divide(srcx, dest1, srcx);
        }

        private static Mat autoHistogramStretchFilter_low(Mat src, float ptg = 0.10f)
        {
            double matMax = Double.MinValue, matMin = Double.MaxValue;
            Cv2.MinMaxLoc(src, out matMin, out matMax);
            int bitsPerPixelImage = BasicSmoothingFilters.GetBitsPerPixel(src);
            float f = (float)Math.Pow(2, bitsPerPixelImage) - 1;
            int[] hist = BasicSmoothingFilters.MyHistogram(src);
            // The lowest and highest 10% of histogram bins are zeroed, so saturated or empty
            // extremes cannot be chosen as the peak.
            int lowerLimit = (int)(hist.Length / 10);
            int upperLimit = (int)((9 * hist.Length) / 10);
            for (int i = 0; i < lowerLimit; i++)
            {
                hist[i] = 0;
            }
            for (int i = upperLimit; i < hist.Length; i++)
            {
                hist[i] = 0;
            }
            int histMax = hist.Max();

            int peakHistLoc = 0;
            for (int i = 0; i < hist.Length; i++)
            {
                if (hist[i] == histMax)
                {
                    peakHistLoc = i;
                    break;
                }
            }

            // The cut-off is found by walking down from the peak to the first bin below ptg times
            // the peak. It is then averaged with the first bin from the bottom that rises above
            // that level.
            float threshV = ptg * histMax;
            int lowestLocation = 0;
            for (int i = peakHistLoc; i >= 0; i--)
            {
                if (hist[i] < threshV)
                {
                    lowestLocation = i;
                    break;
                }
            }
            for (int i = 0; i < peakHistLoc; i++)
            {
                if (hist[i] > threshV)
                {
                    lowestLocation = (lowestLocation + i) / 2;
                    break;
                }
            }

            Mat converted = new Mat();
            src.ConvertTo(converted, OpenCvSharp.MatType.CV_32F, 1, 0);
            for (int i = 0; i < converted.Rows; i++)
            {
                for (int j = 0; j < converted.Cols; j++)
                {

                    if (converted.Get<float>(i, j) < lowestLocation)
                    {
                        converted.Set<float>(i, j, lowestLocation);
                    }
                }
            }

            // Values below the cut-off are clamped to it, then stretched linearly so the cut-off
            // maps to 0 and the old maximum maps to the full bit range.
            Mat temp2 = ((converted - (Scalar)lowestLocation) / (matMax - lowestLocation)) * f;
            Mat returnValue = new Mat();
            temp2.ConvertTo(returnValue, src.Type(), 1, 0);
            return returnValue;
        }
        private static Mat autoHistogramStretchFilter_high(Mat src, float ptg = 0.10f)
        {
            double matMax = Double.MinValue, matMin = Double.MaxValue;
            Cv2.MinMaxLoc(src, out matMin, out matMax);
            int bitsPerPixelImage = BasicSmoothingFilters.GetBitsPerPixel(src);
            float f = (float)Math.Pow(2, bitsPerPixelImage) - 1;
            int[] hist = BasicSmoothingFilters.MyHistogram(src);
            int lowerLimit = (int)(hist.Length / 10);
            int upperLimit = (int)((9 * hist.Length) / 10);
            for (int i = 0; i < lowerLimit; i++)
            {
                hist[i] = 0;
            }
            for (int i = upperLimit; i < hist.Length; i++)
            {
                hist[i] = 0;
            }
            int histMax = hist.Max();

            int peakHistLoc = 0;
            for (int i = 0; i < hist.Length; i++)
            {
                if (hist[i] == histMax)
                {
                    peakHistLoc = i;
                    break;
                }
            }

            // This mirrors the low stretch: the cut-off is found above the peak, higher values are
            // clamped to it, and the range from the minimum to the cut-off is stretched to full
            // scale.
            float maxHist = ptg * histMax;
            int distantLocation = 0;

            for (int i = peakHistLoc; i < hist.Length; i++)
            {
                if (hist[i] < maxHist)
                {
                    distantLocation = i;
                    break;
                }
            }
            for (int i = hist.Length - 1; i >= peakHistLoc; i--)
            {
                if (hist[i] > maxHist)
                {
                    distantLocation = (distantLocation + i) / 2;
                    break;
                }
            }

            Mat converted = new Mat();
            src.ConvertTo(converted, OpenCvSharp.MatType.CV_32F, 1, 0);
            for (int i = 0; i < converted.Rows; i++)
            {
                for (int j = 0; j < converted.Cols; j++)
                {

                    if (converted.Get<float>(i, j) > distantLocation)
                    {
                        converted.Set<float>(i, j, distantLocation);
                    }
                }
            }

            Mat temp2 = ((converted - (Scalar)matMin) / (distantLocation - matMin)) * f;
            Mat returnValue = new Mat();
            temp2.ConvertTo(returnValue, src.Type(), 1, 0);
            return returnValue;
        }
        #endregion
    }

}
