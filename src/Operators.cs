using System.Collections.Generic;
using System.Drawing;
using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Facade over the integration and pixel filters; image results carry the metadata of the first
    /// or only source image.
    /// </summary>
    internal class Operators : IOperators
    {
        public Rendario.Imaging.IAdornedBitmapSource Integrate(List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources)
        {
            return Integration.Integrate(bitmapSources);
        }

        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedRegionIntegration(Rendario.Imaging.IAdornedBitmapSource sourceImage, Rectangle templateArea, List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources)
        {
            return Integration.DriftCorrectedRegionIntegration(sourceImage, templateArea, bitmapSources);
        }

        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedFrameIntegrationRealTime(
            Rendario.Imaging.IAdornedBitmapSource sourceBlendImage,
            Rendario.Imaging.IAdornedBitmapSource destinationImage,
            Rectangle? regionOfInterest,
            int weightIndex)
        {
            return Integration.DriftCorrectedFrameIntegrationRealTime(sourceBlendImage, destinationImage, regionOfInterest, weightIndex);
        }

        public OpenCvSharp.Mat DriftCorrectedFrameIntegrationRealTimeMat(
            OpenCvSharp.Mat sourceBlendImage,
            Rendario.Imaging.IAdornedBitmapSource destinationImage,
            Rectangle? regionOfInterest,
            int weightIndex)
        {
            return Integration.DriftCorrectedFrameIntegrationRealTimeMat(sourceBlendImage, destinationImage, regionOfInterest, weightIndex);
        }

        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedFrameIntegration(Rendario.Imaging.IAdornedBitmapSource sourceImage, Rectangle templateArea, List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources)
        {
            return Integration.DriftCorrectedFrameIntegration(sourceImage, templateArea, bitmapSources);
        }

        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedFrameIntegrationAdvanced(List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources, float sigma = 0.3f)
        {
            return Integration.DriftCorrectedFrameIntegrationAdvanced(bitmapSources, sigma);
        }

        public Rendario.Imaging.IAdornedBitmapSource ScalarMathOperations(Rendario.Imaging.IAdornedBitmapSource src, float scalarVal, MathOperations operate)
        {
            // Round trip BitmapSource to Mat and back; the result takes src.Metadata unchanged.
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicUtilityFilters.ScalarMathOperations(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), scalarVal, operate)), src.Metadata);
        }

        /// <summary>
        /// Returns one statistic chosen by operate, computed over a Mat copy of the image.
        /// </summary>
        public float ImageStatistics(Rendario.Imaging.IAdornedBitmapSource src, ImageStat operate)
        {
            return BasicUtilityFilters.ImageStatistics(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), operate);
        }

        /// <summary>
        /// Combines two binary images; the output keeps only the first image's metadata.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ImageLogicOperations(Rendario.Imaging.IAdornedBitmapSource binaryImage1, Rendario.Imaging.IAdornedBitmapSource binaryImage2, logicOperator op)
        {
            var m1 = BitmapSourceMatConverter.CopyBitmapSourceToMat(binaryImage1.Image);
            var m2 = BitmapSourceMatConverter.CopyBitmapSourceToMat(binaryImage2.Image);

            return new AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicUtilityFilters.ImageLogicOperations(m1, m2, op)), binaryImage1.Metadata);
        }
    }
}
