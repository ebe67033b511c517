using Rendario.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using OpenCvSharp.XPhoto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Basic contrast filters.
    /// </summary>
    internal class BasicContrastFilters
    {
        /// <summary>
        /// Applies a linear range contrast based on 3 inputs: (1) min range separation, (2) max range separation
        /// and (3) contrast adjustment angle between min and max levels
        /// </summary>
        /// <param name="src">The input 8-bit or 16-bit gray-scale image.</param>
        /// <param name="minRange">Smallest contrast intensity between this value and max range will be amplified with respect to 
        /// angle change</param>
        /// <param name="maxRange">Largest contrast intensity between this value and min range will be amplified with respect to 
        /// angle change</param>
        /// <param name="theta">Angle with respect to the X axis, which controls the contrast between min and max
        /// ranges by means of a linear mapping with slope relative to this angle input (in degrees)</param>
        /// <returns></returns>
        internal static Mat LinearRangeContrastStretchFilter(Mat src, int minRange, int maxRange, float theta)
        {
            src = src.Img2Gray();
            // Get the amount of bits per pixel for the image, ex.: 8 or 16 bits per pixel
            float val = 0;
            int bitsPerPixel = src.GetBitsPerPixel();
            // The top level for the bit depth: 255 for 8 bits, 65535 for 16 bits.
            float numLevels = (float)Math.Pow(2, bitsPerPixel) - 1;
            Mat dstLocal = new Mat();
            src.ConvertTo(dstLocal, MatType.CV_32FC1, 1, 0);
            Mat result = dstLocal * 0.0;
            //
            // Correct all pixels intensity
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gabbc7ef1aa2edfaa87772f1202d67e0ce
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gafafb2513349db3bcff51f54ee5592a19
            for (int i = 0; i < dstLocal.Cols; i++)
            {
                for (int j = 0; j < dstLocal.Rows; j++)
                {
                    val = dstLocal.Get<float>(j, i);
                    // The bounds are exclusive. A value equal to minRange becomes 0 and a value
                    // equal to maxRange becomes numLevels.
                    if (val > minRange && val < maxRange)
                    {
                        // The value is scaled by tan(theta). At 45 degrees it is unchanged, and
                        // above 45 degrees it can exceed numLevels. ConvertTo saturates such
                        // values when returning to the source type.
                        val *= (float)Math.Tan(theta * Math.PI / 180.0);
                    }
                    else if (val <= minRange)
                    {
                        val = 0;
                    }
                    else if (val >= maxRange)
                    {
                        val = numLevels;
                    }
                    result.Set<float>(j, i, val);
                }
            }
            //
            // Restores original pixel bit range for "dst" output Mat
            Mat dst = new Mat();
            result.ConvertTo(dst, src.Type(), 1, 0);
            return dst;
        }
        /// <summary>
        /// Image local contrast stretching
        /// (1) Compute sigma-filtered image;
        /// (2) For each pixel in right half-disk window of size d:
        ///     1) For pixel values larger than the maximum difference between the input image and it's sigma-filtered copy (however
        ///     allowing for filter with smaller values), replace the value of sigma by half the value of that difference (all right-most
        ///     bright areas in a dark window get brighter)
        ///     2) Compute local intensity value that defines the high (lim-high), low (lim-low) cutoffs based on mid-range intensity 
        ///     (sigma) and window size
        ///     3) Remap so when the pixel has an intensity that is larger than the cutoffs are assigned to 255
        ///         I_new = (I_ij - lim_low) / d * 255
        /// </summary>
        /// <param name="src">8-bit or 16-bit gray scale image input</param>
        /// <param name="distance">width width w of right side half-disk window size.</param>
        /// <param name="sigma">standard deviation</param>
        /// <returns>Adjusted contrast, a local contrast stretch image in the input image bit range</returns>
        internal static Mat LocalContrastStretchFilter(Mat src, int distance, float sigma)
        {
            src = src.Img2Gray();
            Mat dst = new Mat();
            // Convert from 8bits to 32 bit float for accurate calculations
            src.ConvertTo(dst, MatType.CV_32FC1, 1, 0);
            // Output image accumulator
            Mat cumulative = new Mat(dst.Rows, dst.Cols, dst.Type());
            Size mySize = new OpenCvSharp.Size(0, 0); // Autocalculate with
            //Step One: Calculate the mid-range intensity value for each pixel in the ORIGINAL 
            // image using a GLOBAL Gaussian convolution kernel maskKernel for mid-range intensity
            // values over source image, src, with sigma parameter over global spatial scale
            Cv2.GaussianBlur(dst, dst, mySize, 1, 1, BorderTypes.Replicate);
            Cv2.GaussianBlur(dst, cumulative, mySize, sigma, sigma, BorderTypes.Replicate);
            float val;
            float mid, lim_low, lim_high;
            int distHalfWin = distance / 2;
            // The window width doubles as the allowed input-to-mid difference and as the divisor
            // of the remap.
            float maxDifInputGauss = distance;
            int bitsPerPixel = src.GetBitsPerPixel();
            float MaxOutRange = (float)Math.Pow(2, bitsPerPixel) - 1;
            Mat dstLocal = new Mat(dst.Rows, dst.Cols, dst.Type());
            //
            // Correct all pixels intensity
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gabbc7ef1aa2edfaa87772f1202d67e0ce
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gafafb2513349db3bcff51f54ee5592a19
            //
            for (int i = 0; i < dst.Cols; i++)
            {
                for (int j = 0; j < dst.Rows; j++)
                {
                    val = dst.Get<float>(j, i);
                    mid = cumulative.Get<float>(j, i);
                    //
                    // Insures that the mid-tone value is less than the widest distance (the value that matched
                    // the maximum difference range resposible for severe Gaussian averaging toward "mid").
                    // Equivalent to window, that means, all pixels < mid-tone window should be assigned to
                    // Intensity 0 or darkest, 0, outside the window)
                    if (val - mid > maxDifInputGauss) mid += (val - mid) * 0.5F;
                    // Define strict limits on the window range to use in the next steps, by asserting 
                    // that the mid-tone is NOT < half-window, nor is it > MaxOutRange - (half-window)
                    if (mid < distHalfWin) { mid = distHalfWin; }
                    // Example for 8 bits with distance 40: mid 250 gives lim_high 270, clipped to
                    // 255, and lim_low 215. A value of 235 then maps to (235 - 215) / 40 * 255 =
                    // 127.5.
                    lim_high = mid + distHalfWin;
                    if (lim_high > MaxOutRange) { lim_high = MaxOutRange; }
                    // lim_low is derived from the clipped lim_high, so the window keeps its full
                    // width at the top of the range.
                    lim_low = lim_high - distance;
                    if (lim_low < 0) { lim_low = 0; }
                    // Only pixels between high and low limit values should be adjusted in grayscale,
                    // forcing Gaussian kernel effect closer to 50% effect there. All other intensity level
                    //pixels should not be adjusted, thus configured to never lower their intensities 
                    // below 0 levels nor above 255 levels.
                    if (val >= lim_low && val <= lim_high)
                        dstLocal.Set<float>(j, i, (val - lim_low) / maxDifInputGauss * MaxOutRange);
                    else if (val < lim_low) dstLocal.Set<float>(j, i, 0);
                    else if (val > lim_high) dstLocal.Set<float>(j, i, MaxOutRange);
                }
            }
            //
            // Restores original pixel bit range for "dst" output Mat
            Mat dstLocal1 = new Mat();
            dstLocal.ConvertTo(dstLocal1, src.Type(), 1, 0);
            return dstLocal1;
        }
        /// <summary>
        /// Contrast gamma correction
        /// This function normalizes all input pixel values between 0 and 1 and applies a gamma nonlinear
        /// gray-scale transformation filter that results in an output image.
        /// </summary>
        /// <param name="src">8-bit or 16-bit gray scale image input</param>
        /// <param name="gamma">gamma value >= 0. A value of "1" results in an output image identical to input image.
        /// A value "gamma" > 1 results in an output image that is less intense brighter compared the the input image.
        /// A value "gamma" < 1 results in an output image that is more intense brighter than the input image.</param>
        /// <returns></returns>
        internal static Mat GammaContrastFilter(Mat src, float gamma)
        {
            src = src.Img2Gray();
            //
            // Calculates global maximum and minimum in input image
            double minLocal = Double.MinValue;
            double maxlocal = Double.MaxValue;
            Cv2.MinMaxLoc(src, out minLocal, out maxlocal);

            Mat dstLocal = new Mat();
            src.ConvertTo(dstLocal, MatType.CV_32FC1, 1, 0); // Converts to 32-bit float
            // Normalises to 0..1 using the global min and max, so Pow works on the unit range.
            dstLocal = (Mat)((dstLocal - (Scalar)minLocal) / (maxlocal - minLocal));

            Mat dstLocal1 = new Mat(dstLocal.Size(), dstLocal.Type());
            Cv2.Pow(dstLocal, gamma, dstLocal1);

            double minLocal2 = Double.MinValue;
            double maxlocal2 = Double.MaxValue;
            Cv2.MinMaxLoc(dstLocal1, out minLocal2, out maxlocal2);
            // After renormalising, the result is mapped back to the original min..max range.
            // Example for 8 bits with min 10, max 250 and gamma 2: a pixel of 130 gives 0.5, then
            // 0.25, then 10 + 0.25 * 240 = 70.
            dstLocal1 = (Mat)((dstLocal1 - (Scalar)minLocal2) / (maxlocal2 - minLocal2));
            dstLocal1 = (Mat)((Scalar)(minLocal) + dstLocal1 * (maxlocal - minLocal));

            Mat dstLocal2 = new Mat();
            dstLocal1.ConvertTo(dstLocal2, src.Type(), 1, 0);
            return dstLocal2;
        }
        /// <summary>
        /// Global histogram equalization filter
        /// Transforms an image such that, it reassigns its' pixel intensity values, so as to maximize the (monotonic) histogram 
        /// for the image. Images with histograms that have available bins are good candidates for this filter.
        /// Especially usefull in microscopy images that often saturates at specific high intensity level bins.
        /// </summary>
        /// <param name="src">8-bit or 16-bit gray scale image input</param>
        /// <returns>Histogram maximized image</returns>
        internal static Mat HistogramEqualization(Mat src)
        {
            src = src.Img2Gray();
            //
            // Creates copy source image
            Mat src1 = new Mat();
            src.CopyTo(src1);
            // EqualizeHist needs 8-bit input, so the image is first scaled to 0..255.
            src1 = src1.LinearScaleFilterMinMax(0, 255);
            src1.ConvertTo(src1, MatType.CV_8UC1, 1, 0); // Converts to 8-bit
            //
            // Creates output container
            Mat dstLocal = new Mat(src1.Size(), src1.Type());
            Cv2.EqualizeHist(src1, dstLocal);
            // Converting back keeps the values in 0..255. A 16-bit input therefore returns 16-bit
            // data that uses only the 0..255 range.
            dstLocal.ConvertTo(dstLocal, src.Type(), 1, 0);
            return dstLocal;
        }
        /// <summary>
        /// Adaptive Histogram equalization
        /// 
        /// Adaptive histogram equalization applied ot the input image, with windowing applied to the entire
        /// images. No local contrast limiting is applied using this filter. Windowing emphasizes denser
        /// intensity gray scales than lower intensities.
        /// </summary>
        /// <param name="src">8-bit or 16-bit gray scale image input</param>
        /// <returns>Lower lighting artifacts are emphasized; while, clipping is more visible due to lack of local
        /// contrast definition.</returns>
        internal static Mat AdaptiveHistogramEqualization(Mat src, int windowWidth, int windowHeight)
        {
            src = src.Img2Gray();
            //
            // Creates copy source image
            Mat src1 = new Mat();
            src.CopyTo(src1);
            src1 = src1.LinearScaleFilterMinMax(0, 255);
            src1.ConvertTo(src1, MatType.CV_8UC1, 1, 0); // Converts to 8-bit
            //
            // Creates output container
            Mat dstLocal = new Mat(src1.Size(), src1.Type());
            // The clip limit is fixed at 40 here, unlike the cLimit parameter of the next filter.
            var clahe = Cv2.CreateCLAHE(40);
            // For CLAHE, TilesGridSize is the number of tiles across and down, not the tile size
            // in pixels.
            clahe.TilesGridSize = new OpenCvSharp.Size(windowWidth, windowHeight);
            clahe.Apply(src1, dstLocal);
            dstLocal.ConvertTo(dstLocal, src.Type(), 1, 0);
            return dstLocal;
        }
        /// <summary>
        /// Contrast limiting adaptive histogram equalization
        /// 
        /// Adaptive histogram equalization applied ot the input image, with widowing and adaptive contrast limiting applied to the entire
        /// image.
        /// </summary>
        /// <param name="src">8-bit or 16-bit gray scale image input</param>
        /// <param name="windowSize">Filter window size, before applying aggressive adaptive histogram equalization</param>
        /// <param name="cLimit">Cutoff value after which regions of high contrast are mapped to other levels in the grayscale range.</param>
        /// <returns>Lower lighting artifacts are emphasized; while, clipping is more visible due to lack of local
        /// contrast definition.</returns>
        internal static Mat ContrastLimitingAdaptiveHistogramEqualization(Mat src, int windowWidth ,
            int windowHeight, float cLimit)
        {
            src = src.Img2Gray();
            //
            // Creates copy source image
            Mat src1 = new Mat();
            src.CopyTo(src1);
            src1 = src1.LinearScaleFilterMinMax(0, 255);
            src1.ConvertTo(src1, MatType.CV_8UC1, 1, 0); // Converts to 8-bit
            //
            // Creates output container
            Mat dstLocal = new Mat(src1.Size(), src1.Type());
            var clahe = Cv2.CreateCLAHE(cLimit);
            clahe.TilesGridSize = new OpenCvSharp.Size(windowWidth, windowHeight);
            clahe.Apply(src1, dstLocal);
            dstLocal.ConvertTo(dstLocal, src.Type(), 1, 0);
            return dstLocal;
        }
        /// <summary>
        /// histogram stretch filter
        /// This filter is similar to linear contrast filter, but only two limits are used and a segmentation of the 
        /// image accordingly, that is, all the intensities below the low-limit are assigned to 0, whereas 
        /// intensities above the high-limit are assigned to (2^bits - 1) value, with a smooth linear transformation
        /// for other intensities between these limits.
        /// </summary>
        /// <param name="src">input image</param>
        /// <param name="lowLimit">low limit cutoff value for which lower intensities need to be assigned</param>
        /// <param name="highLimit">high limit cutoff value for which higher intensities need to be assigned</param>
        /// <returns></returns>
        internal static Mat HistogramStretchFilter(Mat src, int lowLimit, int highLimit)
        {
            src = src.Img2Gray();
            int bits = src.GetBitsPerPixel();
            double maxIntensity = Math.Pow(2, bits) - 1;
            // Corrects all pixels intensity
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gabbc7ef1aa2edfaa87772f1202d67e0ce
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gafafb2513349db3bcff51f54ee5592a19
            Mat src1 = new Mat();
            src.ConvertTo(src1, MatType.CV_32FC1, 1, 0);
            for (int j = 0; j < src1.Rows; j++)
                for (int i = 0; i < src1.Cols; i++)
                {
                    // Values are clamped to the limits first, so the linear map below stays within
                    // 0..maxIntensity. Example for 8 bits with limits 20 and 220: 120 maps to 100
                    // / 200 * 255 = 127.5.
                    if (src1.Get<float>(j, i) < lowLimit)
                        src1.Set<float>(j, i, lowLimit);
                    if (src1.Get<float>(j, i) > highLimit)
                        src1.Set<float>(j, i, highLimit);
                }
            Mat img = (Mat)(((src1 - (Scalar)lowLimit) / (highLimit - lowLimit)) * maxIntensity);
            Mat dst1 = new Mat();
            img.ConvertTo(dst1, src.Type(), 1, 0);
            return dst1;
        }
        /// <summary>
        /// automatic histogram stretch filter
        /// This filter is similar to linear contrast filter, but only two limits are used and a segmentation of the 
        /// image accordingly, that is, all the intensities below the low-limit are assigned to 0, whereas 
        /// intensities above the high-limit are assigned to (2^bits - 1) value, with a smooth linear transformation
        /// for other intensities between these limits. The algorithm automatically evaluates the histogram bins
        /// to compute the high and low limits. Uses peak intensity positions.
        /// </summary>
        /// <param name="src">input image</param>
        /// <param name="ptg">max height threshold between global histogram stretch limits</param>
        /// <returns>a stretch filtered image between its high and low contrast limits</returns>
        internal static Mat AutoHistogramStretchFilter(Mat src, float ptg = 0.1f)
        {
            src = src.Img2Gray();
            //
            // Create container for output
            int bits = src.GetBitsPerPixel();
            double maxIntensity = Math.Pow(2, bits) - 1;
            int[] hist = src.MyHistogram();
            // The lowest and highest tenth of the bins are zeroed, so the peak is searched only in
            // the middle. With 256 bins, bins 0..24 and 230..255 are cleared.
            int firstQ = hist.Length / 10;
            int thirdQ = 9 * hist.Length / 10;
            for (int n = 0; n < firstQ; n++) hist[n] = 0;
            for (int n = thirdQ; n < hist.Length; n++) hist[n] = 0;
            int maxHist = hist.Max();
            int hindex = 0;
            for (int n = 0; n < hist.Length; n++)
            {
                // The first bin holding the maximum count is taken as the histogram peak.
                if (hist[n] == maxHist)
                {
                    hindex = n;
                    break;
                }
            }
            float threshold = ptg * maxHist;
            int lowLimit = 0;
            // Walks down from the peak to the first bin below ptg times the peak count.
            for (int n = hindex; n >= 0; n--)
            {
                if (hist[n] < threshold)
                {
                    lowLimit = n;
                    break;
                }
            }
            // That bin is averaged with the first bin from the bottom that lies above the
            // threshold, and the average becomes the low limit.
            for (int n = 0; n < hindex; n++)
            {
                if (hist[n] > threshold)
                {
                    lowLimit = (lowLimit + n) / 2;
                    break;
                }
            }
            threshold = ptg * maxHist;
            // Without a peak in the middle bins (all intensities in the outer tenths) no limit is
            // found, and the limits stay 0 and the image maximum: a plain linear stretch.
            int highLimit = hist.Length - 1;
            // Mirrors the low-limit search. The zeroed top bins fall below any positive threshold,
            // so with a non-zero peak the upward walk stops within the histogram.
            for (int n = hindex; n < hist.Length; n++)
            {
                if (hist[n] < threshold)
                {
                    highLimit = n;
                    break;
                }
            }
            for (int n = (hist.Length - 1); n >= hindex; n--)
            {
                if (hist[n] > threshold)
                {
                    highLimit = (highLimit + n) / 2;
                    break;
                }
            }
            // Corrects all pixels intensity
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gabbc7ef1aa2edfaa87772f1202d67e0ce
            // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#gafafb2513349db3bcff51f54ee5592a19
            Mat src1 = new Mat();
            src.ConvertTo(src1, MatType.CV_32FC1, 1, 0);
            for (int j = 0; j < src1.Rows; j++)
                for (int i = 0; i < src1.Cols; i++)
                {
                    if (src1.Get<float>(j, i) < lowLimit)
                        src1.Set<float>(j, i, lowLimit);
                    if (src1.Get<float>(j, i) > highLimit)
                        src1.Set<float>(j, i, highLimit);
                }
            // The same clamp-then-scale mapping as HistogramStretchFilter, using the automatically
            // found limits.
            Mat img = (Mat)(((src1 - (Scalar)lowLimit) / (highLimit - lowLimit)) * maxIntensity);
            Mat dst1 = new Mat();
            img.ConvertTo(dst1, src.Type(), 1, 0);
            return dst1;
        }
    }
}
