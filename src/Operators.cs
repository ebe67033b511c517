/*
 * Exposes image integration and per-pixel arithmetic, logic and statistics behind IOperators. The
 * integration methods forward their arguments unchanged to Integration. The other three copy each
 * bitmap into an OpenCV Mat and run a BasicUtilityFilters routine on it. Where an image comes
 * back, they copy the result into a new bitmap that reuses an input's metadata. Every Mat made
 * here sits in a using block and is released before the method returns.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    internal class Operators : IOperators
    {
        public Rendario.Imaging.IAdornedBitmapSource Integrate(List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources)
        {
            return Integration.Integrate(bitmapSources);
        }

        /// <summary>
        /// Forwards the source image, the template rectangle and the frame list to Integration
        /// unchanged.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedRegionIntegration(Rendario.Imaging.IAdornedBitmapSource sourceImage, Rectangle templateArea, List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources)
        {
            return Integration.DriftCorrectedRegionIntegration(sourceImage, templateArea, bitmapSources);
        }

        /// <summary>
        /// regionOfInterest may be null, as the nullable Rectangle allows; it and weightIndex go to
        /// Integration unchanged.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedFrameIntegrationRealTime(
            Rendario.Imaging.IAdornedBitmapSource sourceBlendImage,
            Rendario.Imaging.IAdornedBitmapSource destinationImage,
            Rectangle? regionOfInterest,
            int weightIndex)
        {
            return Integration.DriftCorrectedFrameIntegrationRealTime(sourceBlendImage, destinationImage, regionOfInterest, weightIndex);
        }

        /// <summary>
        /// Unlike its neighbours this returns the Mat from Integration as is, with no copy back
        /// into a bitmap.
        /// </summary>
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

        /// <summary>
        /// The default sigma of 0.3 is passed through as given.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DriftCorrectedFrameIntegrationAdvanced(List<Rendario.Imaging.IAdornedBitmapSource> bitmapSources, float sigma = 0.3f)
        {
            return Integration.DriftCorrectedFrameIntegrationAdvanced(bitmapSources, sigma);
        }

        public Rendario.Imaging.IAdornedBitmapSource ScalarMathOperations(Rendario.Imaging.IAdornedBitmapSource src, float scalarVal, MathOperations operate)
        {
            // Round trip BitmapSource to Mat and back; the result takes src.Metadata unchanged.
            // Both Mats are released once the bitmap holds its own copy.
            using (var m = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
            using (var result = BasicUtilityFilters.ScalarMathOperations(m, scalarVal, operate))
                return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(result), src.Metadata);
        }

        public float ImageStatistics(Rendario.Imaging.IAdornedBitmapSource src, ImageStat operate)
        {
            // Only a number comes back, so the Mat is released as soon as the statistic has been
            // read.
            using (var m = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
                return BasicUtilityFilters.ImageStatistics(m, operate);
        }

        /// <summary>
        /// Both binary images are copied to Mats before the logic operation; the result takes
        /// binaryImage1's metadata, and binaryImage2's metadata is dropped.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ImageLogicOperations(Rendario.Imaging.IAdornedBitmapSource binaryImage1, Rendario.Imaging.IAdornedBitmapSource binaryImage2, logicOperator op)
        {
            using (var m1 = BitmapSourceMatConverter.CopyBitmapSourceToMat(binaryImage1.Image))
            using (var m2 = BitmapSourceMatConverter.CopyBitmapSourceToMat(binaryImage2.Image))
            using (var result = BasicUtilityFilters.ImageLogicOperations(m1, m2, op))
                return new AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(result), binaryImage1.Metadata);
        }
    }
}
