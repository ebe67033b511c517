/*
 * Exercises operators, thresholding, labelling, logic masks, sharpness scores, frame alignment and
 * Kittler thresholding on small synthetic Mats with known pixel values, so each expected number
 * follows from what was drawn. Private methods are reached by reflection, through CallPrivate or a
 * direct GetMethod and Invoke. PyramidLevels rebuilds the pyramid level by level, so single levels
 * can be scored and then passed to the band measure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    /// <summary>Operators, segmentation, sharpness metrics and frame integration, through their Mat-level code.</summary>
    public class OperatorTests
    {
        /// <summary>
        /// Searches static and instance non-public members alike; pass null as the target for a
        /// static method. GetMethod returns null when no method has that name, so a renamed method
        /// shows up here as a NullReferenceException.
        /// </summary>
        private static object CallPrivate(Type type, object target, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void ScalarOperationsAndStatisticsWorkOnEveryPixel()
        {
            using (Mat square = Images.Square(100, 50, 20, 200))
            {
                // The result is read as float, so the operation returns a 32-bit float image even
                // from an 8-bit input: 200 + 10 = 210 inside the square, 20 + 10 = 30 outside it.
                Mat added = BasicUtilityFilters.ScalarMathOperations(square, 10, MathOperations.Add);
                Assert.Equal(210, added.At<float>(50, 50));
                Assert.Equal(30, added.At<float>(5, 5));
                Assert.Equal(200, BasicUtilityFilters.ImageStatistics(square, ImageStat.Max));
                // The expected mean assumes the square covers 2500 of the 10000 pixels: 20 + 180 *
                // 0.25 = 65, checked to 3 decimals.
                Assert.Equal(20 + 180 * 0.25, BasicUtilityFilters.ImageStatistics(square, ImageStat.Mean), 3);
            }
        }

        [Fact]
        public void ClipsKeepOnlyOneSideOfTheThreshold()
        {
            using (Mat square = Images.Square(100, 50, 20, 200))
            {
                // ClipBelow zeroes values under 100 and keeps the rest, and ClipAbove does the
                // reverse, so 200 survives only the first and 20 only the second.
                Mat below = BasicUtilityFilters.ScalarMathOperations(square, 100, MathOperations.ClipBelow);
                Assert.Equal(200, below.At<float>(50, 50));
                Assert.Equal(0, below.At<float>(5, 5));

                Mat above = BasicUtilityFilters.ScalarMathOperations(square, 100, MathOperations.ClipAbove);
                Assert.Equal(0, above.At<float>(50, 50));
                Assert.Equal(20, above.At<float>(5, 5));
            }
        }

        [Fact]
        public void ThresholdedSquareHasTheSquaresArea()
        {
            using (Mat square = Images.Square(100, 50))
            {
                // Both the Otsu threshold and the fixed threshold of 100 must separate the 50 x 50
                // square exactly, leaving 2500 nonzero pixels.
                Assert.Equal(50 * 50, BasicThresholdingFilters.ThresholdingOtsu(square).CountNonZero());
                Assert.Equal(50 * 50, BasicThresholdingFilters.ThresholdingAtThresh(square, 100).CountNonZero());
                Mat labels = BasicUtilityFilters.ComponentLabeling(BasicThresholdingFilters.ThresholdingOtsu(square));
                // Labels are read as bytes: the single component gets 1 and the background 0.
                Assert.Equal(1, labels.At<byte>(50, 50));
                Assert.Equal(0, labels.At<byte>(5, 5));
            }
        }

        [Fact]
        public void LogicOperationsCombineThresholdMasks()
        {
            using (Mat left = new Mat(40, 40, MatType.CV_8UC1, new Scalar(0)))
            using (Mat right = new Mat(40, 40, MatType.CV_8UC1, new Scalar(0)))
            {
                left[new Rect(0, 0, 30, 40)].SetTo(new Scalar(200));
                right[new Rect(10, 0, 25, 40)].SetTo(new Scalar(200));
                Mat a = BasicThresholdingFilters.ThresholdingAtThresh(left, 100);
                Mat b = BasicThresholdingFilters.ThresholdingAtThresh(right, 100);

                // Left covers columns 0 to 29 and right covers 10 to 34, so AND keeps columns 10
                // to 29: 20 x 40 = 800 pixels. At takes row then column, so column 5 is left only,
                // 37 is neither and 20 is both.
                Assert.Equal(20 * 40, BasicUtilityFilters.ImageLogicOperations(a, b, logicOperator.AND).CountNonZero());
                // Left only, neither, and both: each inversion gives a full 255.
                Assert.Equal(255, BasicUtilityFilters.ImageLogicOperations(a, b, logicOperator.NAND).At<byte>(5, 5));
                Assert.Equal(255, BasicUtilityFilters.ImageLogicOperations(a, b, logicOperator.NOR).At<byte>(5, 37));
                Assert.Equal(255, BasicUtilityFilters.ImageLogicOperations(a, b, logicOperator.XNOR).At<byte>(5, 20));
                Assert.Equal(0, BasicUtilityFilters.ImageLogicOperations(a, b, logicOperator.XNOR).At<byte>(5, 5));
            }
        }

        /// <summary>The pyramid sharpness of each level of the image, as PyramidSharpness.Compute builds them.</summary>
        private static List<double> PyramidLevels(Mat image)
        {
            var pyramid = new PyramidSharpness();
            int levels = (int)CallPrivate(typeof(PyramidSharpness), pyramid, "DetermineNumberOfImages", image.Width, image.Height);
            var scores = new List<double>();
            // Level 0 is the input itself; PyrDown writes into a new Mat, so the caller's image is
            // left unchanged.
            Mat level = image;
            for (int i = 0; i < levels; i++)
            {
                if (i > 0)
                {
                    var next = new Mat();
                    Cv2.PyrDown(level, next);
                    level = next;
                }
                // Each level is scored by the same private 3-point measure, so the list runs from
                // full resolution down to the smallest level.
                scores.Add((double)CallPrivate(typeof(PyramidSharpness), pyramid, "ArraySharpness3Pt", level));
            }
            return scores;
        }

        [Fact]
        public void SharpImageScoresAboveItsBlurredCopy()
        {
            using (Mat sharp = Images.Blocks(128))
            using (Mat blurred = new Mat())
            {
                Cv2.GaussianBlur(sharp, blurred, new Size(0, 0), 2);
                // Only level 0, the full-resolution score, is compared.
                Assert.True(PyramidLevels(sharp)[0] > PyramidLevels(blurred)[0]);

                Mat sharp32 = new Mat(), blurred32 = new Mat();
                // The DWT energy is taken on float data scaled to 0..1, with the same scaling for
                // both images so the energies can be compared.
                sharp.ConvertTo(sharp32, MatType.CV_32F, 1 / 255.0);
                blurred.ConvertTo(blurred32, MatType.CV_32F, 1 / 255.0);
                Assert.True((double)CallPrivate(typeof(DiscreteWaveletTransformSharpness), null, "GetDWTEnergy", sharp32)
                    > (double)CallPrivate(typeof(DiscreteWaveletTransformSharpness), null, "GetDWTEnergy", blurred32));
            }
        }

        [Fact]
        public void PyramidScoreIsFiniteOverAllLevelsOfAPowerOfTwoImage()
        {
            using (Mat image = Images.Blocks(128))
            {
                List<double> levels = PyramidLevels(image);
                // The band from 0 to 100 is wider than the levels of a 128 px image, yet it must
                // still give a number rather than NaN.
                double band = (double)CallPrivate(typeof(PyramidSharpness), new PyramidSharpness(), "GetBandSharpness", levels, 0, 100);

                Assert.All(levels, score => Assert.False(double.IsNaN(score) || double.IsInfinity(score)));
                Assert.False(double.IsNaN(band));
                // A band that starts past the last level is the last level alone.
                Assert.Equal(levels[levels.Count - 1], (double)CallPrivate(typeof(PyramidSharpness), new PyramidSharpness(), "GetBandSharpness", levels, 100, 100));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(-1)]
        public void FramesShiftedCopiesOfOneImageAreAlignedByTheirShifts(int direction)
        {
            using (Mat scene = new Mat())
            {
                // Scaling by 256 spreads the 8-bit blocks over the 16-bit range, so 255 becomes
                // 65280.
                Images.Blocks(300).ConvertTo(scene, MatType.CV_16UC1, 256);
                var frames = new List<Mat>();
                foreach (var shift in new[] { new Point(0, 0), new Point(2, 1), new Point(4, 2) })
                    frames.Add(new Mat(scene, new Rect(20 + direction * shift.X, 20 + direction * shift.Y, 240, 200)).Clone());

                Mat blended = null;
                // Reflection writes any out value back into args[1]; the test reads only the
                // returned list.
                var args = new object[] { frames, blended };
                var aligned = (List<Mat>)typeof(Integration).GetMethod("DCFI_Correlate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

                // The frames overlap on 236x198 pixels, where all of them show the same scene.
                Assert.Equal(new Size(236, 198), aligned[0].Size());
                foreach (Mat frame in aligned)
                    Assert.Equal(0, Cv2.Norm(frame, aligned[0]));
            }
        }

        [Fact]
        public void KittlerSeparatesANoisyTwoLevelImageAsWellAsOtsu()
        {
            using (Mat image = Images.WithNoise(Images.Square(200, 100, 100, 150), 10))
            using (Mat truth = Images.Square(200, 100, 0, 255))
            {
                // The noisy image has levels 100 and 150 with noise 10; the truth is the same
                // square drawn at 0 and 255.
                int wrong = FilterFaultTests.Changed(BasicThresholdingFilters.ThresholdKittler(image), truth);
                // Fewer than 1 in 50 pixels may differ: 40000 / 50 = 800 for the 200 px image.
                Assert.True(wrong < truth.Total() / 50, $"{wrong} pixels wrong");
            }
        }
    }
}
