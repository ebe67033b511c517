/*
 * Checks the filter routines on small synthetic images whose expected output can be worked out by
 * hand: a centred square from Images, its noisy copy, a ramp or a few blobs. FilterTests covers
 * one routine family per test, and FilterFaultTests pins down borders, repeatability, colour
 * input, window limits and exact values. Pixels are read as At(row, column), and results of
 * unfixed depth are converted to CV_32F before they are read as float.
 */
using System;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    /// <summary>One test per family of CVL.Filters, through the Mat-level routine each facade method calls.</summary>
    public class FilterTests
    {
        internal static double Std(Mat image)
        {
            Cv2.MeanStdDev(image, out Scalar _, out Scalar std);
            return std.Val0;
        }

        /// <summary>
        /// Adds a quarter of a blurred uniform texture, whose quarter has a mean near 32, and
        /// subtracts 32, so levels stay near the clean ones. The result keeps 8-bit depth, so a
        /// background of 20 clips to 0 wherever the texture is below 48.
        /// </summary>
        internal static Mat Noisy(Mat image)
        {
            var noisy = new Mat();
            using (Mat noise = Images.Texture(image.Width, image.Height, 3))
                Cv2.AddWeighted(image, 1, noise, 0.25, -32, noisy);
            return noisy;
        }

        [Fact]
        public void SmoothingReducesNoiseOnFlatAreas()
        {
            using (Mat noisy = Noisy(Images.Square(100, 50)))
            {
                // Square(100, 50) starts at 25, so this patch is background only, and both 5 by 5
                // smoothers must at least halve its noise.
                Rect flat = new Rect(5, 5, 15, 15);
                double before = Std(noisy[flat]);

                Assert.True(Std(BasicSmoothingFilters.MedianFilter(noisy, 5)[flat]) < before / 2);
                Assert.True(Std(BasicSmoothingFilters.MeanFilter(noisy, 5, 5)[flat]) < before / 2);
            }
        }

        [Fact]
        public void SobelFindsTheSquaresEdge()
        {
            // The square covers rows and columns 25 to 74, so (50, 25) is on its left edge while
            // (50, 50) and (10, 10) are flat.
            using (Mat square = Images.Square(100, 50))
            {
                Mat magnitude = BasicEdgeEnhancementFilters.SobelEdgeFilter(square).Magnitude;
                magnitude.ConvertTo(magnitude, MatType.CV_32F);

                Assert.True(magnitude.At<float>(50, 25) > 100, $"edge {magnitude.At<float>(50, 25)}");
                Assert.Equal(0, magnitude.At<float>(50, 50));
                Assert.Equal(0, magnitude.At<float>(10, 10));
            }
        }

        [Fact]
        public void ContrastIsStretchedToTheFullRange()
        {
            // Levels 100 and 140 span only 40 of 256, so a 0 to 255 output shows a real stretch.
            using (Mat dull = Images.Square(100, 50, 100, 140))
            {
                Cv2.MinMaxLoc(BasicUtilityFilters.LinearScaleFilter(dull), out double min, out double max);
                Assert.Equal(0, min);
                Assert.Equal(255, max);

                Cv2.MinMaxLoc(AdvancedUtilityFilters.CandBnormalization(Noisy(dull), 0.75, 3, new Size(3, 3), false, 0, 0), out min, out max);
                Assert.True(max - min > 200, $"range {min}..{max}");
            }
        }

        [Fact]
        public void ErosionShrinksTheSquareAndDistanceGrowsToItsCentre()
        {
            using (Mat square = Images.Square(100, 50, 0, 255))
            {
                Mat eroded = BasicMorphologyFilters.MorphologicalErosion(square, 5, 5);
                // A 5 by 5 erosion trims 2 pixels from each side of the 0/255 square, leaving 46
                // by 46 pixels of 255.
                Assert.Equal(46 * 46 * 255, Cv2.Sum(eroded).Val0);

                Mat distance = BasicUtilityFilters.DistanceTransform(square);
                distance.ConvertTo(distance, MatType.CV_32F);
                // The centre is 25 pixels from the background column 75 and 26 from the other
                // sides; the range allows for the distance metric.
                Assert.InRange(distance.At<float>(50, 50), 23, 27);
                Assert.InRange(distance.At<float>(50, 25), 0.9, 1.1);
            }
        }

        [Fact]
        public void BlobsAreLabelledFilteredBySizeAndCentred()
        {
            using (Mat binary = new Mat(100, 100, MatType.CV_8UC1, new Scalar(0)))
            {
                // This blob spans 10 to 29 with centre 19.5, expected as (19, 19); the 4 by 4 one
                // at x 60 to 63, y 50 to 53 is expected at (61, 51).
                binary[new Rect(10, 10, 20, 20)].SetTo(new Scalar(255));
                binary[new Rect(60, 50, 4, 4)].SetTo(new Scalar(255));

                Mat labels = BasicUtilityFilters.LabelObjects(binary);
                Point[] centres = BasicUtilityFilters.GetObjectCenters(labels);
                Assert.Contains(new Point(19, 19), centres);
                Assert.Contains(new Point(61, 51), centres);

                // With bounds 100 and 1000, the 400-pixel blob stays and the 16-pixel one goes,
                // leaving 400 × 255.
                Mat kept = BasicUtilityFilters.SizeFiltering(binary.Clone(), 100, 1000);
                Assert.Equal(20 * 20 * 255, Cv2.Sum(kept).Val0);
            }
        }

        [Fact]
        public void TranslationAndArithmeticMoveAndCombinePixels()
        {
            using (Mat square = Images.Square(100, 20, 0, 100))
            {
                Mat moved = BasicUtilityFilters.TranslateImage(square, 10, 5);
                // These values hold if the square, which fills 40 to 59, moves 10 right and 5
                // down: its corner goes from (40, 40) to row 45, column 50, and (40, 40) is left
                // empty.
                Assert.Equal(100, moved.At<byte>(45, 50));
                Assert.Equal(0, moved.At<byte>(40, 40));

                Mat sum = BasicUtilityFilters.AddImages(square, square);
                sum.ConvertTo(sum, MatType.CV_32F);
                Assert.Equal(200, sum.At<float>(50, 50));

                // A 0/1 mask keeps its left half and clears the rest.
                using (Mat mask = new Mat(100, 100, MatType.CV_32FC1, new Scalar(0)))
                {
                    mask[new Rect(0, 0, 50, 100)].SetTo(new Scalar(1));
                    Mat masked = BasicUtilityFilters.MultiplyImages(square, mask);
                    // Column 45 lies in both the square and the mask's ones, and column 50 in the
                    // square only, so the product, read directly as float, gives 100 and 0.
                    Assert.Equal(100, masked.At<float>(50, 45));
                    Assert.Equal(0, masked.At<float>(50, 50));
                }
            }
        }

        [Fact]
        public void FourierTransformsReturnTheImage()
        {
            using (Mat image = Images.Texture(64, 64))
            using (Mat expected = new Mat())
            {
                // Norm needs both images of one type, so the reference is made CV_32F; with INF it
                // gives the largest absolute pixel difference.
                image.ConvertTo(expected, MatType.CV_32F);

                Mat back = BasicUtilityFilters.InverseFFT(BasicUtilityFilters.ForwardFFT(image));
                Assert.True(Cv2.Norm(back, expected, NormTypes.INF) < 0.01);

                Mat fromSpectra = BasicUtilityFilters.AmplitudePhaseSpectra2Image(BasicUtilityFilters.AmplitudePhaseSpectra(image, false, false, false));
                Assert.True(Cv2.Norm(fromSpectra, expected, NormTypes.INF) < 0.01);
            }
        }
    }

    /// <summary>Faults mended in the filter routines.</summary>
    public class FilterFaultTests
    {
        [Fact]
        public void MinimumMeanSquaredErrorFilterSmoothsFlatAreasUnlikeTheVarianceMap()
        {
            using (Mat noisy = FilterTests.Noisy(Images.Square(100, 50)))
            {
                Mat mmse = BasicEdgeEnhancementFilters.MinimumMeanSquaredErrorFilter(noisy, 5, 5);
                Mat variance = BasicEdgeEnhancementFilters.VarianceFilter(noisy, 5, 5);

                // A nonzero norm means the MMSE output differs from the variance map somewhere.
                Assert.NotEqual(0, Cv2.Norm(mmse, variance));
                // The square's inside stays brighter than the background.
                Assert.True(mmse.At<byte>(50, 50) > mmse.At<byte>(10, 10) + 50);
            }
        }

        [Fact]
        public void BordersTheLoopsSkipAreDefined()
        {
            // Square(40, 20) fills rows and columns 10 to 29 with 200 on a background of 20.
            using (Mat square = Images.Square(40, 20))
            {
                foreach (MagnitudeDirection edges in new[] { BasicEdgeEnhancementFilters.RobertsEdgeFilter(square), BasicUtilityFilters.GradientImage(square) })
                {
                    // Row 0 of each magnitude and column 0 of each direction must be all zero.
                    Assert.Equal(0, edges.Magnitude.Row(0).CountNonZero());
                    Assert.Equal(0, edges.Direction.Col(0).CountNonZero());
                }
                // Both directional smoothers must leave the corner (0, 0) at the background level
                // 20.
                foreach (Mat smoothed in new[] { AdvancedSmoothingFilters.DirectionalReactionDiffusion(square), AdvancedSmoothingFilters.EnhanceDirectional(square) })
                    Assert.Equal(20, smoothed.At<float>(0, 0));

                Mat first = AdvancedSmoothingFilters.SmoothBeltrami(square, 1f, 1f, 45f);
                Mat second = AdvancedSmoothingFilters.SmoothBeltrami(square, 1f, 1f, 45f);
                // Two runs on the same input must match exactly, and CheckRange rejects NaN and
                // infinite values.
                Assert.Equal(0, Cv2.Norm(first, second));
                Assert.True(Cv2.CheckRange(first));
            }
        }

        [Fact]
        public void HitB0andMissB1TakesEveryHitShape()
        {
            using (Mat square = Images.Square(40, 20))
            {
                foreach (FilterShape shape in new[] { FilterShape.CROSS, FilterShape.ELLIPSE })
                    Assert.Equal(square.Size(), BasicMorphologyFilters.HitB0andMissB1(square, 3, 3, 3, 3, shape).Size());
            }
        }

        [Fact]
        public void HitB0andMissB1FindsOnlyTheCentreOfAnIsolatedSquare()
        {
            using (Mat binary = new Mat(40, 40, MatType.CV_8UC1, new Scalar(0)))
            {
                // This 3 by 3 square at rows and columns 5 to 7 stands alone, so its centre (6, 6)
                // is the only hit.
                binary[new Rect(5, 5, 3, 3)].SetTo(new Scalar(255));
                // A square that touches another blob is not isolated.
                binary[new Rect(20, 20, 3, 3)].SetTo(new Scalar(255));
                // This block starts at column 23, next to the second square's column 22, so the 5
                // by 5 window around (21, 21) is not empty.
                binary[new Rect(23, 18, 6, 8)].SetTo(new Scalar(255));

                Mat hits = BasicMorphologyFilters.HitB0andMissB1(binary, 3, 3, 5, 5);
                Assert.Equal(1, hits.CountNonZero());
                Assert.Equal(255, hits.At<byte>(6, 6));
            }
        }

        [Fact]
        public void LabelledDistanceIsMeasuredToEachLabelsOwnEdge()
        {
            using (Mat labels = new Mat(40, 60, MatType.CV_8UC1, new Scalar(0)))
            {
                labels[new Rect(10, 10, 20, 20)].SetTo(new Scalar(1));
                labels[new Rect(30, 10, 20, 20)].SetTo(new Scalar(2));

                Mat distance = BasicUtilityFilters.DistanceTransformLabelledImage(labels);
                // (20, 20) is 10 pixels from label 1's bottom row and from column 30, where label
                // 2 begins.
                Assert.InRange(distance.At<float>(20, 20), 8, 10);
                // Column 30 is label 2's first column, beside label 1, so its distance is 0; a
                // transform of the merged nonzero area would give about 10 there.
                Assert.Equal(0, distance.At<float>(20, 30));
            }
        }

        [Fact]
        public void RollBallFilterLeavesANonNegativeImageUnchanged()
        {
            using (Mat spot = new Mat(20, 20, MatType.CV_8UC1, new Scalar(0)))
            {
                // A 3 by 3 spot of 200 on zero; the output must match it at every pixel.
                spot[new Rect(8, 8, 3, 3)].SetTo(new Scalar(200));
                Assert.Equal(0, Changed(spot, BasicMorphologyFilters.RollBallFilter(spot, 5, 5)));
            }
        }

        [Fact]
        public void SizeFilteringLeavesAKeptNeighbourWhole()
        {
            using (Mat binary = new Mat(40, 40, MatType.CV_8UC1, new Scalar(0)))
            {
                // The 2 by 2 blob ends at column 11 and the 20 by 20 one starts at 13, so one
                // empty column keeps them apart.
                binary[new Rect(10, 10, 2, 2)].SetTo(new Scalar(255));
                binary[new Rect(13, 5, 20, 20)].SetTo(new Scalar(255));

                Mat kept = BasicUtilityFilters.SizeFiltering(binary, 100, 1000);
                // Only the 4-pixel blob is below 100, so the big blob's full 400 × 255 must
                // remain.
                Assert.Equal(20 * 20 * 255, Cv2.Sum(kept).Val0);
            }
        }

        [Fact]
        public void MedianAndHampelTakeAWindowOverHalfTheImageWidth()
        {
            // 15 is bounded by the 20 px width to 9, not to the even 10 that median blur refuses.
            using (Mat noisy = FilterTests.Noisy(Images.Square(20, 10)))
            {
                Assert.Equal(noisy.Size(), BasicSmoothingFilters.MedianFilter(noisy, 15).Size());
                Assert.Equal(noisy.Size(), BasicSmoothingFilters.HampelFilter(noisy, 15, 3).Size());
            }
        }

        [Fact]
        public void NonLinearContrastEnhancementKeepsARampRising()
        {
            // Each pixel of a ramp equals its window mean, the case where the quadratic is linear.
            using (Mat ramp = new Mat(40, 60, MatType.CV_8UC1))
            {
                for (int x = 0; x < ramp.Cols; x++)
                    ramp.Col(x).SetTo(new Scalar(50 + 2 * x));
                Mat enhanced = AdvancedContrastFilters.NonLinearContrastEnhancementFilter(ramp, 5);

                // Comparisons start with column 2 against 1, leaving column 0 out; each output
                // must be no lower than its left neighbour.
                for (int x = 2; x < ramp.Cols; x++)
                    Assert.True(enhanced.At<byte>(20, x) >= enhanced.At<byte>(20, x - 1), $"{enhanced.At<byte>(20, x)} after {enhanced.At<byte>(20, x - 1)} at {x}");
            }
        }

        [Fact]
        public void AutoHistogramStretchOfADarkFrameIsALinearStretch()
        {
            // Both levels lie in the outer tenths of the histogram, so no peak limits the stretch.
            using (Mat dark = Images.Square(100, 50, 5, 100))
            {
                // These values match mapping 0 to 100 onto 0 to 255: 5 × 255 / 100 = 12.75,
                // rounded to 13, and 100 to 255.
                Mat stretched = BasicContrastFilters.AutoHistogramStretchFilter(dark);
                Assert.Equal(13, stretched.At<byte>(5, 5));
                Assert.Equal(255, stretched.At<byte>(50, 50));
            }
        }

        [Fact]
        public void CoherenceEnhancingFilterTakesAColourImage()
        {
            using (Mat gray = FilterTests.Noisy(Images.Square(40, 20)))
            using (Mat colour = new Mat())
            {
                // The colour input repeats the gray image in three channels, so its output must
                // equal the gray image's output.
                Cv2.CvtColor(gray, colour, ColorConversionCodes.GRAY2BGR);
                Mat fromColour = AdvancedSmoothingFilters.CoherenceEnhancingFilter(colour, 3, 3, 2);
                Assert.Equal(0, Changed(fromColour, AdvancedSmoothingFilters.CoherenceEnhancingFilter(gray, 3, 3, 2)));
            }
        }

        [Fact]
        public void GeometricMeanOfAFlatImageIsItsValue()
        {
            // A geometric mean of equal values is that value, so the centre of a flat 100 image
            // must stay 100.
            using (Mat flat = new Mat(30, 30, MatType.CV_8UC1, new Scalar(100)))
                Assert.Equal(100, BasicSmoothingFilters.GeometricMeanFilter(flat, 3, 3).At<byte>(15, 15));
        }

        /// <summary>The number of pixels where the two images differ.</summary>
        internal static int Changed(Mat a, Mat b)
        {
            // Compare needs a and b of one size and type; NE writes 255 at each differing pixel,
            // and CountNonZero counts these.
            using (Mat differs = new Mat())
            {
                Cv2.Compare(a, b, differs, CmpTypes.NE);
                return differs.CountNonZero();
            }
        }

        [Fact]
        public void HampelReplacesSpikesAndKeepsNormalPixels()
        {
            using (Mat image = Images.WithNoise(new Mat(40, 40, MatType.CV_8UC1, new Scalar(100)), 3))
            {
                image.Set<byte>(10, 10, 250);
                image.Set<byte>(30, 25, 250);
                Mat filtered = BasicSmoothingFilters.HampelFilter(image, 5, 3);

                // Each spike of 250 must be replaced by a value near the level of 100, between 95
                // and 105.
                Assert.InRange(filtered.At<byte>(10, 10), 95, 105);
                Assert.InRange(filtered.At<byte>(30, 25), 95, 105);
                // Fewer than 80 of the 1600 pixels, 5 %, may change, so ordinary noise must mostly
                // pass through.
                int changed = Changed(image, filtered);
                Assert.True(changed < 80, $"{changed} pixels changed");
            }
        }

        [Fact]
        public void WeightedMedianWithItsConstantGuideIsAPlainMedian()
        {
            using (Mat noisy = FilterTests.Noisy(Images.Square(60, 30)))
            {
                Rect inner = new Rect(2, 2, 56, 56);
                Mat weighted = BasicSmoothingFilters.WeightedMedianFilter(noisy, 1);
                // Outside a 2-pixel frame, the weighted median with argument 1 must equal the 3 by
                // 3 median at every pixel.
                Assert.Equal(0, Changed(weighted[inner], BasicSmoothingFilters.MedianFilter(noisy, 3)[inner]));
            }
        }

        [Fact]
        public void EntropyIsMinusPLogPOfEachLevelInFloat()
        {
            using (Mat square = Images.Square(100, 50))
            {
                Mat entropy = BasicEdgeEnhancementFilters.EntropyFilter(square);

                Assert.Equal(MatType.CV_32FC1, entropy.Type());
                // The square holds 2500 of 10000 pixels, so -0.25 ln 0.25 ≈ 0.3466 inside and
                // -0.75 ln 0.75 ≈ 0.2158 outside, checked to 3 decimals.
                Assert.Equal(-0.25 * Math.Log(0.25), entropy.At<float>(50, 50), 3);
                Assert.Equal(-0.75 * Math.Log(0.75), entropy.At<float>(5, 5), 3);
            }
        }

        [Fact]
        public void DirectionalEdgeFilterIsZeroOnFlatAreas()
        {
            using (Mat square = Images.Square(60, 30))
            {
                // Square(60, 30) spans 15 to 44, so (5, 5) is flat and (30, 15) is on its left
                // edge.
                Mat magnitude = AdvancedEdgeEnhancementFilters.DirectionalEdgeFilter(square).Magnitude;

                Assert.True(magnitude.At<float>(5, 5) < 1e-3, $"flat {magnitude.At<float>(5, 5)}");
                Assert.True(magnitude.At<float>(30, 15) > 50, $"edge {magnitude.At<float>(30, 15)}");
            }
        }

        /// <summary>The largest step between neighbours in the left half of the middle row, as a fraction of the row's range, and the column it starts at.</summary>
        private static (int Column, double Step) SteepestStep(Mat image)
        {
            // Dividing by the row's range makes steps comparable across contrast. For Square(64,
            // 24), the row jumps from 20 to 200 between columns 19 and 20, giving (19, 1.0). On a
            // flat row the range is 0, each step is NaN, no comparison passes, and (0, 0) is
            // returned.
            using (Mat row = new Mat())
            {
                image.Row(image.Rows / 2).ConvertTo(row, MatType.CV_32F);
                Cv2.MinMaxLoc(row, out double min, out double max);
                var steepest = (Column: 0, Step: 0.0);
                // Only the left half is scanned, so the step found is the square's left edge.
                for (int x = 0; x < row.Cols / 2; x++)
                {
                    double step = Math.Abs(row.At<float>(0, x + 1) - row.At<float>(0, x)) / (max - min);
                    if (step > steepest.Step)
                        steepest = (x, step);
                }
                return steepest;
            }
        }

        [Fact]
        public void SharpenByLaplacianMakesEdgesSteeper()
        {
            using (Mat blurred = new Mat())
            {
                // Size (0, 0) lets the kernel size follow from sigma 2.
                Cv2.GaussianBlur(Images.Square(64, 24), blurred, new Size(0, 0), 2);
                double sharpened = SteepestStep(BasicEdgeEnhancementFilters.SharpenByLaplacianFilter(blurred, 0.5f)).Step;
                double before = SteepestStep(blurred).Step;

                Assert.True(sharpened > before, $"{sharpened} vs {before}");
            }
        }

        [Fact]
        public void WienerDeconvolutionSharpensABlurredSquareInPlace()
        {
            using (Mat square = Images.Square(64, 24))
            using (Mat blurred = new Mat())
            {
                Cv2.GaussianBlur(square, blurred, new Size(0, 0), 2);
                var restored = SteepestStep(AdvancedSmoothingFilters.WienerFilterGaussianPSF(blurred, 2));
                double before = SteepestStep(blurred).Step;
                // The clean edge is at column 19, and the restored edge must lie within one column
                // of it, so the restoration is not shifted.
                int edge = SteepestStep(square).Column;

                Assert.True(restored.Step > before, $"{restored.Step} vs {before}");
                Assert.InRange(restored.Column, edge - 1, edge + 1);

                // The restored image follows the square, with no phase error in the divisor.
                using (Mat similarity = new Mat())
                {
                    // A template of the image's own size gives a 1 by 1 result: the normalized
                    // correlation of the whole restored image with the clean square.
                    Cv2.MatchTemplate(AdvancedSmoothingFilters.WienerFilterGaussianPSF(blurred, 2), square, similarity, TemplateMatchModes.CCoeffNormed);
                    Assert.True(similarity.At<float>(0, 0) > 0.9, $"correlation {similarity.At<float>(0, 0)}");
                }
            }
        }

        [Theory]
        [InlineData(2f)]
        [InlineData(25f)]
        public void SmoothBeltramiKeepsTheBackgroundEvenToTheBorderAndSmoothsNoise(float scale)
        {
            // The square spans 10 to 29, so rows 0 to 4 are background with levels 60 and 180 and
            // noise of sigma 8.
            using (Mat noisy = Images.WithNoise(Images.Square(40, 20, 60, 180), 8))
            {
                Mat smoothed = AdvancedSmoothingFilters.SmoothBeltrami(noisy, scale, 1f, 45f);
                double Contrast(Mat image) => image[new Rect(15, 15, 10, 10)].Mean().Val0 - image[new Rect(0, 0, 40, 5)].Mean().Val0;
                // Noise is the spread of background rows 2 to 6 divided by contrast, so lowering
                // the square's contrast raises it rather than passing as smoothing.
                double Noise(Mat image) => FilterTests.Std(image[new Rect(2, 2, 36, 5)]) / Contrast(image);

                // At both scales, rows 0 and 4 must differ by less than a tenth of the contrast,
                // about 12 here.
                Assert.InRange(smoothed.Row(0).Mean().Val0 - smoothed.Row(4).Mean().Val0, -0.1 * Contrast(smoothed), 0.1 * Contrast(smoothed));
                Assert.True(Noise(smoothed) < Noise(noisy), $"noise {Noise(smoothed)} vs {Noise(noisy)}");
            }
        }
    }
}
