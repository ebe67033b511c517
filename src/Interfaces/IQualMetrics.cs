/*
 * Declares two overloads that score an image under an IQualMetricSelect; the second also takes an
 * earlier ExtendedQualityMetric.
 */
using System.Collections.Generic;

namespace ComputerVisionLibrary.Interfaces
{
    public interface IQualMetrics
    {
        ExtendedQualityMetric DoQualityMetricEvaluation(
            OpenCvSharp.Mat srcRef,
            IQualMetricSelect sm,
            ref List<float> ref_sp,
            OpenCvSharp.Mat mask = null,
            string outFileName= null);

        /// <summary>
        /// Here ref_sp is passed by value, so the caller's list reference cannot be replaced, and
        /// the optional arguments default to null.
        /// </summary>
        ExtendedQualityMetric DoQualityMetricEvaluation(
            OpenCvSharp.Mat src,
            IQualMetricSelect sm,
            ExtendedQualityMetric refScore,
            List<float> ref_sp,
            OpenCvSharp.Mat mask = null,
            OpenCvSharp.Mat srcRef = null,
            string outFileName = null);
    }
}
