/*
 * Wraps thresholding, foreground extraction and component labelling for bitmaps behind
 * ISegmentation. Each method copies the input's image into an OpenCV Mat and runs one
 * BasicThresholdingFilters or BasicUtilityFilters routine on it. It then copies the returned Mat
 * into a new bitmap and pairs that bitmap with the input's Metadata object.
 */
using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    internal class Segmentation : ISegmentation
    {
        /// <summary>
        /// Otsu's method picks the threshold from the image histogram, so no threshold argument is
        /// taken.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ThresholdingOtsu(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingOtsu(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))), src.Metadata);
        }

        /// <summary>
        /// windowSize goes to the filter unchanged; any limits on it are set in
        /// BasicThresholdingFilters.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ThresholdingAdaptiveGaussian(Rendario.Imaging.IAdornedBitmapSource src, int windowSize)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingAdaptiveGaussian(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), windowSize)), src.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource ThresholdingAdaptiveMean(Rendario.Imaging.IAdornedBitmapSource src, int windowSize)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingAdaptiveMean(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), windowSize)), src.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource ThresholdingAtMean(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingAtMean(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))), src.Metadata);
        }

        /// <summary>
        /// alpha defaults to 1 and goes to the filter unchanged.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ThresholdingAtMeanPlusStd(Rendario.Imaging.IAdornedBitmapSource src, float alpha = 1)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingAtMeanPlusStd(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), alpha)), src.Metadata);
        }

        /// <summary>
        /// thresh is a float passed to the filter as given; nothing here checks it against the
        /// image's value range.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ThresholdingAtThresh(Rendario.Imaging.IAdornedBitmapSource src, float thresh)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdingAtThresh(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), thresh)), src.Metadata);
        }

        /// <summary>
        /// binaryImg's Mat goes to BasicUtilityFilters.ComponentLabeling rather than to a
        /// thresholding filter, and the labelled result keeps binaryImg's metadata.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ComponentLabeling(Rendario.Imaging.IAdornedBitmapSource binaryImg)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicUtilityFilters.ComponentLabeling(BitmapSourceMatConverter.CopyBitmapSourceToMat(binaryImg.Image))), binaryImg.Metadata);
        }

        /// <summary>
        /// Takes no threshold argument; the filter works from the image alone.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ThresholdKittler(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.ThresholdKittler(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))), src.Metadata);
        }

        /// <summary>
        /// val is passed to GetForeground unchanged, and the result keeps src's metadata.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource GetForeground(Rendario.Imaging.IAdornedBitmapSource src, int val)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(BasicThresholdingFilters.GetForeground(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), val)), src.Metadata);
        }
    }
}
