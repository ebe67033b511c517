using System.Collections.Generic;
using ComputerVisionLibrary.Interfaces;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    public class QualityMetricTests
    {
        private static ExtendedQualityMetric Evaluate(Mat image, QualMetricSelect select, Mat mask = null)
        {
            var refSp = new List<float>();
            return IQM.Qualmetrics.DoQualityMetricEvaluation(image, select, ref refSp, mask);
        }

        [Fact]
        public void SharpImageScoresSharperThanItsBlurredCopy()
        {
            using (Mat specimen = Images.Blocks(1024))
            using (Mat sharp = Images.Acquire(specimen, 0))
            using (Mat blurred = Images.Acquire(specimen, 4))
            {
                var select = new QualMetricSelect { Sharpness = true };
                double sharpScore = Evaluate(sharp, select).Sharpness;
                double blurredScore = Evaluate(blurred, select).Sharpness;

                Assert.True(sharpScore > blurredScore, $"sharp {sharpScore}, blurred {blurredScore}");
            }
        }
    }
}
