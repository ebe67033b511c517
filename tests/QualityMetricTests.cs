/*
 * Tests the quality metrics through IQM.Qualmetrics.DoQualityMetricEvaluation. Evaluate scores one
 * image alone; Compare first scores a reference, then scores an image against that score and
 * spectrum list. Images are synthetic blocks passed through Images.Acquire, with 0 for the copies
 * the tests call sharp and 4 for those they call blurred. Each test therefore checks an ordering
 * or a finite range rather than an exact value. A QualMetricSelect picks the measures, and an
 * empty one is expected to measure everything.
 */
using System;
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
            // refSp is passed by ref and may be filled by the call; Evaluate discards it, while
            // Compare keeps it for the second evaluation.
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

        [Fact]
        public void MeasuresThatRestOnAnotherWorkerAreFiniteWhenSelectedAlone()
        {
            using (Mat image = Images.Acquire(Images.Blocks(256), 1))
            {
                // Each measure is selected on its own, so anything it depends on has to be
                // computed without being selected.
                double snr = Evaluate(image, new QualMetricSelect { SNR = true }).SNR;
                double contrastDiff = Evaluate(image, new QualMetricSelect { ContrastDiff = true }).ContrastDiff;
                double radialStig = Evaluate(image, new QualMetricSelect { RadialStig = true }).RadialStig;

                // SNR and ContrastDiff must be positive and finite; RadialStig only has to avoid
                // NaN.
                Assert.True(snr > 0 && !double.IsInfinity(snr), $"SNR {snr}");
                Assert.True(contrastDiff > 0 && !double.IsInfinity(contrastDiff), $"ContrastDiff {contrastDiff}");
                Assert.False(double.IsNaN(radialStig), "RadialStig is NaN");
            }
        }

        private static ExtendedQualityMetric Compare(Mat image, Mat reference, QualMetricSelect select)
        {
            var refSp = new List<float>();
            // The reference must be scored first, so that its score and the filled refSp can be
            // passed into the comparison.
            ExtendedQualityMetric refScore = IQM.Qualmetrics.DoQualityMetricEvaluation(reference, select, ref refSp);
            return IQM.Qualmetrics.DoQualityMetricEvaluation(image, select, refScore, refSp, null, reference);
        }

        [Fact]
        public void ComparisonGivesAScoreForMeasuresItDidNotList()
        {
            using (Mat image = Images.Acquire(Images.Blocks(256), 0))
            {
                foreach (var select in new[]
                {
                    new QualMetricSelect { RadialSharp = true },
                    new QualMetricSelect { RadialStig = true },
                    new QualMetricSelect { Energy = true },
                    new QualMetricSelect { ExecTime = true },
                })
                {
                    ExtendedQualityMetric score = Compare(image, image, select);
                    // NotEqual compares with a default ExtendedQualityMetric, so at least one
                    // field must be set. Total must lie in 0..1 even though each selection names a
                    // single measure.
                    Assert.NotEqual(new ExtendedQualityMetric(), score);
                    Assert.True(score.Total >= 0 && score.Total <= 1, $"Total {score.Total}");
                }
            }
        }

        [Fact]
        public void NothingSelectedMeasuresEverything()
        {
            using (Mat image = Images.Acquire(Images.Blocks(256), 0))
            {
                // An empty selection must still yield a positive Sharpness when one image is
                // scored.
                Assert.True(Evaluate(image, new QualMetricSelect()).Sharpness > 0);

                ExtendedQualityMetric score = Compare(image, image, new QualMetricSelect());
                Assert.True(score.Sharpness > 0 && score.TxMatrix_entropy > 0, $"Sharpness {score.Sharpness}");
                // Comparing an image with itself should score near the top, so Total has to exceed
                // 0.9.
                Assert.True(score.Total > 0.9, $"Total {score.Total}");
            }
        }

        [Fact]
        public void ContrastMeasuresSplitAtKittlersMinimumErrorThreshold()
        {
            // Levels 100 and 150 with noise 10 span about 0..255 when stretched: means near 77
            // and 170, sigma near 20, and weights 3:1 put the minimum-error threshold near 128.
            using (Mat image = Images.WithNoise(Images.Square(200, 100, 100, 150), 10))
                Assert.InRange(qm.KittlerValue(image), 125, 133);
        }

        [Fact]
        public void ComparisonRanksABlurredCopyBelowItsSharpOriginal()
        {
            using (Mat specimen = Images.Blocks(1024))
            using (Mat sharp = Images.Acquire(specimen, 0))
            using (Mat blurred = Images.Acquire(specimen, 4))
            {
                var select = new QualMetricSelect { Sharpness = true, Brightness = true, VarianceContrast = true, RadialSharp = true };
                double sharpTotal = Compare(sharp, sharp, select).Total;
                // The blurred copy is scored against the sharp one as reference and the sharp one
                // against itself; the self comparison must rank higher.
                double blurredTotal = Compare(blurred, sharp, select).Total;

                Assert.True(sharpTotal > blurredTotal, $"sharp {sharpTotal}, blurred {blurredTotal}");
            }
        }

        [Fact]
        public void HistogramDistanceTellsAnImageFromItsBlurredCopy()
        {
            using (Mat specimen = Images.Blocks(256))
            using (Mat sharp = Images.Acquire(specimen, 0))
            using (Mat blurred = Images.Acquire(specimen, 4))
            {
                var select = new QualMetricSelect { HistDist = true };
                double sharpDistance = Evaluate(sharp, select).histDist;
                double blurredDistance = Evaluate(blurred, select).histDist;

                // Only the size of the gap counts, not its sign: the two distances must differ by
                // more than 0.1.
                Assert.True(Math.Abs(sharpDistance - blurredDistance) > 0.1, $"sharp {sharpDistance}, blurred {blurredDistance}");
            }
        }

        [Fact]
        public void TextureCorrelationIsNearOneForASmoothImageAndLowerWhenNoisy()
        {
            using (Mat smooth = new Mat())
            {
                Cv2.GaussianBlur(Images.Blocks(256), smooth, new Size(0, 0), 4);
                var select = new QualMetricSelect { Texture = true };
                double smoothCorrelation = Evaluate(smooth, select).TxMatrix_correlation;
                // Noise of 60 on the blurred image must drop the texture correlation by more than
                // 0.1 below the smooth value, which itself must lie in 0.9 to 1.0.
                double noisyCorrelation = Evaluate(Images.WithNoise(smooth, 60), select).TxMatrix_correlation;

                Assert.InRange(smoothCorrelation, 0.9, 1.0);
                Assert.True(noisyCorrelation < smoothCorrelation - 0.1, $"noisy {noisyCorrelation}, smooth {smoothCorrelation}");
            }
        }

        [Fact]
        public void SharpnessAndCurtainOfASmallImageAreMeasured()
        {
            // 50 px is cut to 32, halved, and halved again by each measure: an 8 px spectrum.
            using (Mat small = Images.Acquire(Images.Blocks(50), 0))
            {
                // Sharpness and Curtain are selected together on the 50 px image, and both must
                // come out positive and finite.
                ExtendedQualityMetric score = Evaluate(small, new QualMetricSelect { Sharpness = true, Curtain = true });
                Assert.True(score.Sharpness > 0 && !double.IsInfinity(score.Sharpness), $"Sharpness {score.Sharpness}");
                Assert.True(score.Curtain > 0 && !double.IsInfinity(score.Curtain), $"Curtain {score.Curtain}");
            }
        }

        [Fact]
        public void MaskLimitsWhatIsMeasured()
        {
            using (Mat image = Images.Square(256, 128))
            using (Mat mask = new Mat(256, 256, MatType.CV_8UC1, new Scalar(0)))
            {
                // The mask leaves only background, which has far less contrast than the whole.
                mask[new Rect(0, 0, 256, 40)].SetTo(new Scalar(255));
                var select = new QualMetricSelect { ContrastDiff = true };
                double whole = Evaluate(image, select).ContrastDiff;
                // The mask keeps rows 0 to 39 across the full width; with it, ContrastDiff must
                // fall below half of the unmasked value.
                double masked = Evaluate(image, select, mask).ContrastDiff;

                Assert.True(masked < whole / 2, $"whole {whole}, masked {masked}");
            }
        }
    }
}
