/*
 * Checks magnification calibration and rotation estimation on synthetic images. Each test draws a
 * pattern of known pitch or angle and compares what the library reports with it. Each test
 * instance gets its own temporary folder, made in the constructor and deleted with its contents in
 * Dispose, which holds the input image and the CSV the calibration writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenCvSharp;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    public class MagnificationTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps repeated or parallel runs from sharing files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cvl-mag-" + Guid.NewGuid().ToString("N"));

        public MagnificationTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>Gaussian dots every 20 px, turned by angle degrees.</summary>
        private static Mat DotGrid(float angle)
        {
            var grid = new Mat(256, 256, MatType.CV_8UC1, new Scalar(0));
            // Centres step by 20 from -40 to past 256, so the 20 px pitch reaches every border of
            // the 256 px image; dots whose centres lie outside it are clipped away.
            for (int y = -40; y < 300; y += 20)
                for (int x = -40; x < 300; x += 20)
                    grid.Circle(new Point(x, y), 3, new Scalar(255), -1);
            Cv2.GaussianBlur(grid, grid, new Size(0, 0), 1.5);
            return angle == 0 ? grid : BasicUtilityFilters.RotateImage(grid, angle);
        }

        private string Write(Mat image, string name)
        {
            string file = Path.Combine(folder, name);
            Cv2.ImWrite(file, image);
            return file;
        }

        [Theory]
        [InlineData(0f, false)]
        [InlineData(4f, true)]
        public void MeasuresTheGridPitch(float angle, bool rotationCorrect)
        {
            string file = Write(DotGrid(angle), "grid.png");

            // Only the values of the returned pairs are kept; the test reads them as distances and
            // needs more than 20 of them, with their mean within 1e-9 of 20e-9.
            var distances = new Applications().IntraImageMagCalAccuracy(file, folder, 20e-9f, 1e-9f, rotationCorrect).Select(kv => kv.Value).ToList();

            Assert.True(distances.Count > 20, $"{distances.Count} features");
            Assert.InRange(distances.Average(), 19e-9, 21e-9);
            // ReadAllText throws if grid_match.csv was not written, so this also checks that the
            // calibration created the file.
            Assert.NotEmpty(File.ReadAllText(Path.Combine(folder, "grid_match.csv")));
        }

        [Fact]
        public void RotationCorrectionFindsTheAngleOfARotatedGrating()
        {
            var grating = new Mat(200, 200, MatType.CV_8UC1, new Scalar(0));
            for (int y = 5; y < 200; y += 16)
                grating.Line(new Point(-100, y), new Point(300, y), new Scalar(255), 3);
            Mat rotated = BasicUtilityFilters.RotateImage(grating, 5);
            MethodInfo getAngle = typeof(ApplicationsSEM).GetMethod("GetRotationAngle", BindingFlags.NonPublic | BindingFlags.Static);

            // A grating rotated by 5 degrees must give exactly -5, the angle that turns it back;
            // the exact float equality allows no tolerance.
            Assert.Equal(-5f, (float)getAngle.Invoke(null, new object[] { rotated }));
        }
    }
}
