/*
 * Exposes two sharpness measures of an image: one runs a fresh PyramidSharpness over a band of
 * pyramid levels, the other hands the image to DiscreteWaveletTransformSharpness.
 */
using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    internal class Metrics : IMetrics
    {
        public double PyramidSharpness(IAdornedBitmapSource image, int startSample, int endSample, bool absolute = false)
        {
            var pyramidSharpness = new PyramidSharpness();
            return pyramidSharpness.Compute(image, startSample, endSample, absolute);
        }

        public double DWTSharpness(IAdornedBitmapSource image)
        {
            return DiscreteWaveletTransformSharpness.Measure(image);
        }
    }
}
