using System;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    /// <summary>One test per family of CVL.Filters, through the Mat-level routine each facade method calls.</summary>
    public class FilterTests
    {
        private static double Std(Mat image)
        {
            Cv2.MeanStdDev(image, out Scalar _, out Scalar std);
            return std.Val0;
        }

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
                Rect flat = new Rect(5, 5, 15, 15);
                double before = Std(noisy[flat]);

                Assert.True(Std(BasicSmoothingFilters.MedianFilter(noisy, 5)[flat]) < before / 2);
                Assert.True(Std(BasicSmoothingFilters.MeanFilter(noisy, 5, 5)[flat]) < before / 2);
            }
        }

        [Fact]
        public void SobelFindsTheSquaresEdge()
        {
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
                Assert.Equal(46 * 46 * 255, Cv2.Sum(eroded).Val0);

                Mat distance = BasicUtilityFilters.DistanceTransform(square);
                distance.ConvertTo(distance, MatType.CV_32F);
                Assert.InRange(distance.At<float>(50, 50), 23, 27);
                Assert.InRange(distance.At<float>(50, 25), 0.9, 1.1);
            }
        }

        [Fact]
        public void BlobsAreLabelledFilteredBySizeAndCentred()
        {
            using (Mat binary = new Mat(100, 100, MatType.CV_8UC1, new Scalar(0)))
            {
                binary[new Rect(10, 10, 20, 20)].SetTo(new Scalar(255));
                binary[new Rect(60, 50, 4, 4)].SetTo(new Scalar(255));

                Mat labels = BasicUtilityFilters.LabelObjects(binary);
                Point[] centres = BasicUtilityFilters.GetObjectCenters(labels);
                Assert.Contains(new Point(19, 19), centres);
                Assert.Contains(new Point(61, 51), centres);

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
                Assert.Equal(100, moved.At<byte>(45, 50));
                Assert.Equal(0, moved.At<byte>(40, 40));

                Mat sum = BasicUtilityFilters.AddImages(square, square);
                sum.ConvertTo(sum, MatType.CV_32F);
                Assert.Equal(200, sum.At<float>(50, 50));
            }
        }

        [Fact]
        public void FourierTransformsReturnTheImage()
        {
            using (Mat image = Images.Texture(64, 64))
            using (Mat expected = new Mat())
            {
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

                Assert.NotEqual(0, Cv2.Norm(mmse, variance));
                // The square's inside stays brighter than the background.
                Assert.True(mmse.At<byte>(50, 50) > mmse.At<byte>(10, 10) + 50);
            }
        }

        [Fact]
        public void BordersTheLoopsSkipAreDefined()
        {
            using (Mat square = Images.Square(40, 20))
            {
                foreach (MagnitudeDirection edges in new[] { BasicEdgeEnhancementFilters.RobertsEdgeFilter(square), BasicUtilityFilters.GradientImage(square) })
                {
                    Assert.Equal(0, edges.Magnitude.Row(0).CountNonZero());
                    Assert.Equal(0, edges.Direction.Col(0).CountNonZero());
                }
                foreach (Mat smoothed in new[] { AdvancedSmoothingFilters.DirectionalReactionDiffusion(square), AdvancedSmoothingFilters.EnhanceDirectional(square) })
                    Assert.Equal(20, smoothed.At<float>(0, 0));

                Mat first = AdvancedSmoothingFilters.SmoothBeltrami(square, 1f, 1f, 45f);
                Mat second = AdvancedSmoothingFilters.SmoothBeltrami(square, 1f, 1f, 45f);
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
        public void SizeFilteringLeavesAKeptNeighbourWhole()
        {
            using (Mat binary = new Mat(40, 40, MatType.CV_8UC1, new Scalar(0)))
            {
                binary[new Rect(10, 10, 2, 2)].SetTo(new Scalar(255));
                binary[new Rect(13, 5, 20, 20)].SetTo(new Scalar(255));

                Mat kept = BasicUtilityFilters.SizeFiltering(binary, 100, 1000);
                Assert.Equal(20 * 20 * 255, Cv2.Sum(kept).Val0);
            }
        }

        [Fact]
        public void GeometricMeanOfAFlatImageIsItsValue()
        {
            using (Mat flat = new Mat(30, 30, MatType.CV_8UC1, new Scalar(100)))
                Assert.Equal(100, BasicSmoothingFilters.GeometricMeanFilter(flat, 3, 3).At<byte>(15, 15));
        }
    }
}
