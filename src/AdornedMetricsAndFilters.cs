/*
 * Exposes image quality evaluation and image conversion through library interfaces, mostly by
 * forwarding calls. QualMetrics hands both of its evaluation overloads to
 * AdvancedUtilityFilters.DoQualityMetricEvaluation and passes a set of boolean flags along as sm.
 * The reference overload takes ref_sp by reference, so the callee may fill it. The other overload
 * accepts a reference score and that list, so results for a reference image can be reused when
 * scoring another image. ComplexBitMap pairs a real and an imaginary image, and Conversions
 * forwards Mat and BitmapSource copies to BitmapSourceMatConverter.
 */
using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;
using System;
using OpenCvSharp.WpfExtensions;
using System.Windows.Media.Imaging;
using ComputerVisionLibrary.Interfaces;
using static ComputerVisionLibrary.AdornedConversions;

namespace ComputerVisionLibrary
{
    public class QualMetrics : IQualMetrics
    {
        /// <summary>
        /// Because ref_sp is passed by reference, whatever list the callee leaves in it is visible
        /// to the caller afterwards; mask and outFileName default to null and are passed through
        /// unchanged.
        /// </summary>
        public ExtendedQualityMetric DoQualityMetricEvaluation(Mat srcRef, IQualMetricSelect sm, ref List<float> ref_sp, Mat mask = null, string outFileName = null)
        {
            return AdvancedUtilityFilters.DoQualityMetricEvaluation(srcRef, sm, ref ref_sp, mask, outFileName);
        }

        /// <summary>
        /// Here ref_sp and refScore are passed by value, so the list and score from the reference
        /// overload can be supplied; srcRef is optional and defaults to null.
        /// </summary>
        public ExtendedQualityMetric DoQualityMetricEvaluation(Mat src, IQualMetricSelect sm, ExtendedQualityMetric refScore, List<float> ref_sp, Mat mask = null, Mat srcRef = null, string outFileName = null)
        {
            return AdvancedUtilityFilters.DoQualityMetricEvaluation(src, sm, refScore, ref_sp, mask, srcRef, outFileName);
        }
    }

    /// <summary>
    /// These are plain settable flags with no validation; the parameterless constructor leaves
    /// every flag false, the default for bool.
    /// </summary>
    public class QualMetricSelect : IQualMetricSelect
    {
        public bool Sharpness { get; set; }
        public bool Stigger { get; set; }
        public bool RadialSharp { get; set; }
        public bool RadialStig { get; set; }
        public bool Curtain { get; set; }
        public bool Energy { get; set; }
        public bool SMatch { get; set; }
        public bool IQR { get; set; }
        public bool Brightness { get; set; }
        public bool SNR { get; set; }
        public bool CNR { get; set; }
        public bool ContrastDiff { get; set; }
        public bool ContrastRatio { get; set; }
        public bool VarianceContrast { get; set; }
        public bool EllfitStiggerAngle { get; set; }
        public bool HistDist { get; set; }
        public bool Vignette { get; set; }
        public bool StructAmpHistDist { get; set; }
        public bool Texture { get; set; }
        public bool ExecTime { get; set; }

        public QualMetricSelect() { }

        /// <summary>
        /// Each parameter sets the property in the same position of the declaration order, from
        /// Sharpness through ExecTime.
        /// </summary>
        public QualMetricSelect(bool xsharpness, bool xstigger, bool xRadialSharp, bool xRadialStig, bool xCurtain, bool xEnergy, bool xSMatch, bool xIQR, bool xBrightness, bool xSNR, bool xCNR, bool xContrastDiff, bool xContrastRatio, bool xVarianceContrast, bool xellfitStiggerAngle, bool xhistDist, bool xvignette, bool xStructAmpHistDist, bool xTexture, bool xExecTime)
        {
            Sharpness = xsharpness;
            Stigger = xstigger;
            RadialSharp = xRadialSharp;
            RadialStig = xRadialStig;
            Curtain = xCurtain;
            Energy = xEnergy;
            SMatch = xSMatch;
            IQR = xIQR;
            Brightness = xBrightness;
            SNR = xSNR;
            CNR = xCNR;
            ContrastDiff = xContrastDiff;
            ContrastRatio = xContrastRatio;
            VarianceContrast = xVarianceContrast;
            EllfitStiggerAngle = xellfitStiggerAngle;
            HistDist = xhistDist;
            Vignette = xvignette;
            StructAmpHistDist = xStructAmpHistDist;
            Texture = xTexture;
            ExecTime = xExecTime;
        }
    }

    /// <summary>
    /// Class used to return complex values.
    /// </summary>
    internal class ComplexBitMap : IComplexBitMap
    {
        public IAdornedBitmapSource Real { get; set; }
        public IAdornedBitmapSource Imaginary { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="R">real image</param>
        /// <param name="I">imaginary image</param>
        public ComplexBitMap(IAdornedBitmapSource R, IAdornedBitmapSource I)
        {
            Real = R;
            Imaginary = I;
        }
    }

    /// <summary>
    /// This class contains conversions between BitmapSource
    /// and Mat images
    /// </summary>
    internal class Conversions : IConversions
    {
        #region OpenCV Conversions

        /// <summary>
        /// Copy bitmapsource to Mat image
        /// </summary>
        /// <param name="image">Bitmap source image</param>
        /// <returns>Mat image</returns>
        public Mat CopyBitmapSourceToMat(BitmapSource image)
        {
            // Goes through the converter's extension method, which calls OpenCvSharp's ToMat.
            return BitmapSourceMatConverter.CopyBitmapSourceToMat(image);
        }

        /// <summary>
        /// Convert Mat image to BitmapSource image
        /// </summary>
        /// <param name="image">Mat image</param>
        /// <returns>Bitmap Source image</returns>
        public BitmapSource CopyMatToBitmapSource(Mat image)
        {
            // The converter turns a CV_32SC1 Mat into float values first and, if ToBitmapSource
            // throws, builds the bitmap with BitmapSource.Create instead.
            return BitmapSourceMatConverter.CopyMatToBitmapSource(image);
        }
        #endregion
    }
}
