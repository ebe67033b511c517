/*
 * Tests FiducialFinder through its public StandardizeMat and IsImageTilt and, by reflection, its
 * private resource loader, using synthetic squares from Images and the four embedded template
 * images. The tilt cases fix a threshold for each beam type, and expect the given instrument
 * class, in either letter case, not to count as tilted.
 */
using System.Drawing;
using System.Reflection;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Rendario.Common.Metadata.Acquisition;
using Xunit;

namespace ComputerVisionLibrary.Tests
{
    public class FiducialFinderTests
    {
        [Fact]
        public void StandardizeMatGivesAnEdgeMapOfTheSameSize()
        {
            // Images.Square(120, 40) puts the square at columns 40 to 79, so (60, 40) lies on its
            // left edge and (60, 60) inside it.
            using (Mat image = Images.Square(120, 40))
            using (Mat edges = new FiducialFinder().StandardizeMat(image, false))
            {
                Assert.Equal(image.Size(), edges.Size());
                Assert.Equal(MatType.CV_8UC1, edges.Type());
                // The square's edge is bright in the map, its flat inside is not.
                Assert.True(edges.At<byte>(60, 40) > edges.At<byte>(60, 60));
            }
        }

        /// <summary>
        /// For Electron, alpha 0 is tilted and 0.001 is not; for Ion, 0.0009 is not and 0.001 is.
        /// </summary>
        [Theory]
        [InlineData(BeamType.Electron, 0.0, "", true)]
        [InlineData(BeamType.Electron, 0.001, "", false)]
        [InlineData(BeamType.Ion, 0.0009, "", false)]
        [InlineData(BeamType.Ion, 0.001, "", true)]
        [InlineData(BeamType.Electron, 0.0, "exsolve", false)]
        [InlineData(BeamType.Ion, 1.0, "ExSolve", false)]
        public void IsImageTiltFollowsBeamTypeAndTiltThreshold(BeamType beam, double alpha, string instrumentClass, bool tilt)
        {
            Assert.Equal(tilt, new FiducialFinder().IsImageTilt(beam, alpha, instrumentClass));
        }

        [Theory]
        [InlineData("ComputerVisionLibrary.FiducialTemplates.Template_Flat_1.tif")]
        [InlineData("ComputerVisionLibrary.FiducialTemplates.Template_Flat_2.tif")]
        [InlineData("ComputerVisionLibrary.FiducialTemplates.Template_Tilt_1.tif")]
        [InlineData("ComputerVisionLibrary.FiducialTemplates.Template_Tilt_2.tif")]
        public void TemplateResourcesLoadAndStandardize(string name)
        {
            // The loader is private, so it is fetched by name; if it is renamed, GetMethod returns
            // null and Invoke throws.
            MethodInfo load = typeof(FiducialFinder).GetMethod("GetImageFromEmbeddedResource", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var bitmap = (Bitmap)load.Invoke(new FiducialFinder(), new object[] { name }))
            using (Mat template = bitmap.ToMat())
            using (Mat standardized = new FiducialFinder().StandardizeMat(template, true))
            {
                Assert.False(template.Empty());
                Assert.Equal(MatType.CV_8UC1, standardized.Type());
            }
        }
    }
}
