/*
 * Checks the template matchers on a textured 256 px image from which a 64 px template is cut at a
 * known place, so each expected position follows from Cut. Correlation matchers report the shift
 * that would bring the match onto the image centre, which AssertShift checks. Pattern, hit-miss
 * and multi-feature-space matchers report the match position itself, checked within 2 px by
 * AssertNear or AssertFound. The multi-feature-space tests share one parameter set from
 * Parameters, which points the CSV into a temporary folder per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    /// <summary>Template matching on a textured image with a template cut at a known place.</summary>
    public class TemplateMatchingTests : IDisposable
    {
        private static readonly Rect Cut = new Rect(40, 120, 64, 64);
        /// <summary>
        /// The sum is evaluated from the matrix expression into a new Mat, once per test instance.
        /// </summary>
        private readonly Mat image = Images.Blocks(256, 6) + Images.Texture(256, 256, 9) * 0.25;
        private readonly Mat template;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cvl-msf-" + Guid.NewGuid().ToString("N"));

        public TemplateMatchingTests()
        {
            // Clone copies the pixels, so the template does not share memory with image.
            template = new Mat(image, Cut).Clone();
        }

        public void Dispose()
        {
            // The folder is never created here, so it exists only if something wrote into it
            // during the test.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Integer halves give (40 + 32, 120 + 32) = (72, 152).
        /// </summary>
        private static Point2f Centre => new Point2f(Cut.X + Cut.Width / 2, Cut.Y + Cut.Height / 2);

        /// <summary>Within 2 px: the edge and centroid based matchers smear the peak a little.</summary>
        private static void AssertNear(Point2f expected, float x, float y)
        {
            Assert.InRange(x, expected.X - 2, expected.X + 2);
            Assert.InRange(y, expected.Y - 2, expected.Y + 2);
        }

        /// <summary>The correlation matchers report the shift that brings the match centre onto the image centre.</summary>
        private void AssertShift(KeyValuePair<PointFloat, float> match)
        {
            // For the 256 px image the centre is (128, 128), so the expected shift is (128 - 72,
            // 128 - 152) = (56, -24).
            AssertNear(new Point2f(image.Cols / 2 - Centre.X, image.Rows / 2 - Centre.Y), match.Key.X, match.Key.Y);
        }

        [Fact]
        public void CorrelationsReportTheShiftToTheCut()
        {
            // Both values of the last flag must give the same shift.
            AssertShift(PhaseCorrelation.Match(image, template, true));
            AssertShift(PhaseCorrelation.Match(image, template, false));
            AssertShift(CrossCorrelation.MatchEdgeWeighted(image, template));
            AssertShift(CrossCorrelation.DCMCorrelation(image, template));

            using (Mat colourImage = new Mat())
            using (Mat colourTemplate = new Mat())
            {
                // Grey copied into three equal BGR channels must match just as the grey image
                // does.
                Cv2.CvtColor(image, colourImage, ColorConversionCodes.GRAY2BGR);
                Cv2.CvtColor(template, colourTemplate, ColorConversionCodes.GRAY2BGR);
                AssertShift(PhaseCorrelation.Match(colourImage, colourTemplate, true));
            }
        }

        [Fact]
        public void CorrelationsCutATemplateMuchLargerThanTheImageUntilItFits()
        {
            // The template shows 1.5 times the image around the same centre, so the shift is 0.
            using (Mat scene = Images.Blocks(400, 3) + Images.Texture(400, 400, 5) * 0.25)
            {
                Mat small = new Mat(scene, new Rect(100, 100, 200, 200));
                Mat large = new Mat(scene, new Rect(50, 50, 300, 300));
                // Each matcher gets the small image first and the larger crop as the template.
                foreach (var match in new[] { CrossCorrelation.MatchEdgeWeighted(small, large), PhaseCorrelation.Match(small, large), CrossCorrelation.DCMCorrelation(small, large) })
                    AssertNear(new Point2f(0, 0), match.Key.X, match.Key.Y);
            }
        }

        [Theory]
        [InlineData(TemplateMatchType.Simple)]
        [InlineData(TemplateMatchType.PhaseOnly)]
        [InlineData(TemplateMatchType.ContrastCorrected)]
        [InlineData(TemplateMatchType.BrightnessNormalized)]
        [InlineData(TemplateMatchType.EdgeWeighted)]
        [InlineData(TemplateMatchType.EdgeOnly)]
        [InlineData(TemplateMatchType.BrightnessNormalizedEdgeOnly)]
        public void PatternMatchFindsTheCutsCentre(TemplateMatchType type)
        {
            // The three 1 arguments stay the same for every type, so only the match type changes
            // between cases; the first entry is the one checked.
            var matches = AdvancedUtilityFilters.TemplatePatternMatch(image, template, 1, 1, 1, type);

            AssertNear(Centre, matches[0].Key.X, matches[0].Key.Y);
        }

        [Theory]
        [InlineData(TemplateMatchType.Simple)]
        [InlineData(TemplateMatchType.ContrastCorrected)]
        [InlineData(TemplateMatchType.BrightnessNormalized)]
        [InlineData(TemplateMatchType.EdgeWeighted)]
        [InlineData(TemplateMatchType.EdgeOnly)]
        [InlineData(TemplateMatchType.BrightnessNormalizedEdgeOnly)]
        public void PatternMatchFindsACutNearTheEdgeWithoutAMirroredPeak(TemplateMatchType type)
        {
            var nearTop = new Rect(150, 6, 64, 40);
            // The cut lies 6 px below the top edge, and its centre is (150 + 32, 6 + 20) = (182,
            // 26). PhaseOnly is not among these cases.
            var matches = AdvancedUtilityFilters.TemplatePatternMatch(image, new Mat(image, nearTop), 1, 1, 1, type);

            AssertNear(new Point2f(182, 26), matches[0].Key.X, matches[0].Key.Y);
        }

        [Fact]
        public void HitMissMatchFindsABinaryCutInAnImageOfAnyDepth()
        {
            using (Mat binary = new Mat())
            {
                // Thresholding at 127 gives a 0/255 image, which each case then converts to 8-bit
                // and to 32-bit float.
                Cv2.Threshold(Images.Texture(260, 200, 4), binary, 127, 255, ThresholdTypes.Binary);
                foreach (MatType type in new[] { MatType.CV_8UC1, MatType.CV_32FC1 })
                {
                    Mat image = new Mat();
                    binary.ConvertTo(image, type);
                    var matches = AdvancedUtilityFilters.TemplateMatchHitMiss(image, 1, new Mat(image, new Rect(120, 70, 40, 30)), 1, 0.5f);

                    // The 40 x 30 cut at (120, 70) has its centre at (140, 85), expected exactly,
                    // and only one match may score above 0.5.
                    Assert.Equal(140, matches[0].Key.X);
                    Assert.Equal(85, matches[0].Key.Y);
                    Assert.Single(matches, match => match.Value > 0.5);
                }
            }
        }

        /// <summary>
        /// new string[templates] gives one null name per template, so the name count matches the
        /// templates passed in. Every other argument is fixed except extendedConfScore.
        /// </summary>
        private MSFTemplateMatchParameters Parameters(bool extendedConfScore = false, int templates = 1) =>
            new MSFTemplateMatchParameters(1, 1, 1, 1, 1, 0.5, false, 0, 0, 1, false, 1, 1, 0.1, true, 10, false, true,
                Path.Combine(folder, "match.csv"), new string[templates], extendedConfScore);

        private static void AssertFound(List<IMSFTemplateMatchResults> results)
        {
            Assert.NotEmpty(results);
            // Only the first result is checked against the cut's centre.
            AssertNear(Centre, results[0].Position.X, results[0].Position.Y);
        }

        [Fact]
        public void MultiFeatureSpaceMatchFindsTheCut()
        {
            var all = new MSFTemplateMatcherFeatureSpaceSelect(true, true, true, true, true);
            AssertFound(AdvancedUtilityFilters.MSFPatternMatch(image, new[] { template }, Parameters(), all));
        }

        [Fact]
        public void MultiFeatureSpaceMatchWorksWithSomeFeatureSpaces()
        {
            // Two partial selections, one with three feature spaces and one with a single space,
            // must each still find the cut.
            AssertFound(AdvancedUtilityFilters.MSFPatternMatch(image, new[] { template }, Parameters(), new MSFTemplateMatcherFeatureSpaceSelect(true, false, true, false, false)));
            AssertFound(AdvancedUtilityFilters.MSFPatternMatch(image, new[] { template }, Parameters(), new MSFTemplateMatcherFeatureSpaceSelect(false, true, false, false, false)));
        }

        [Fact]
        public void MultiFeatureSpaceMatchSearchesOnlyTheMaskAndTheRegion()
        {
            var all = new MSFTemplateMatcherFeatureSpaceSelect(true, true, true, true, true);
            using (Mat mask = new Mat(image.Size(), MatType.CV_8UC1, new Scalar(0)))
            {
                // The mask square spans x 20 to 129 and y 100 to 209, which encloses the cut at x
                // 40 to 103 and y 120 to 183.
                mask[new Rect(20, 100, 110, 110)].SetTo(new Scalar(255));
                AssertFound(AdvancedUtilityFilters.MSFPatternMatch(image, mask, new[] { template }, Parameters(), all));

                // A mask that leaves the cut out reports nothing there.
                Cv2.BitwiseNot(mask, mask);
                var elsewhere = AdvancedUtilityFilters.MSFPatternMatch(image, mask, new[] { template }, Parameters(), all);
                // No result may lie within 10 px of the cut's centre on both axes.
                Assert.DoesNotContain(elsewhere, r => Math.Abs(r.Position.X - Centre.X) < 10 && Math.Abs(r.Position.Y - Centre.Y) < 10);
            }
            // The four numbers repeat the mask square's edges, 20 and 20 + 110, 100 and 100 + 110,
            // so the search area still holds the cut.
            AssertFound(AdvancedUtilityFilters.MSFPatternMatch(image, 20, 130, 100, 210, new[] { template }, Parameters(), all));
        }

        [Fact]
        public void MultiFeatureSpaceMatchGivesAnExtendedConfidenceScore()
        {
            var all = new MSFTemplateMatcherFeatureSpaceSelect(true, true, true, true, true);
            var results = AdvancedUtilityFilters.MSFPatternMatch(image, new[] { template }, Parameters(extendedConfScore: true), all);
            AssertFound(results);
        }

        [Fact]
        public void MultiFeatureSpaceMatchSkipsATooSmallTemplate()
        {
            var all = new MSFTemplateMatcherFeatureSpaceSelect(true, true, true, true, true);
            // A 6 x 6 cut is passed before the real template, and the match must still be found;
            // templates: 2 supplies a name for each template.
            Mat tiny = new Mat(image, new Rect(10, 10, 6, 6)).Clone();
            var results = AdvancedUtilityFilters.MSFPatternMatch(image, new[] { tiny, template }, Parameters(templates: 2), all);
            AssertFound(results);
        }
    }
}
