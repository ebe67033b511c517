/*
 * Exposes a large set of image filters on IAdornedBitmapSource images, mostly as thin adapters.
 * Each adapter copies the WPF BitmapSource into an OpenCvSharp Mat with CopyBitmapSourceToMat and
 * hands it to a static helper class such as BasicSmoothingFilters, BasicContrastFilters,
 * BasicUtilityFilters or AdvancedSmoothingFilters. It then converts the returned Mat back with
 * CopyMatToBitmapSource and pairs it with the input's Metadata in a new AdornedBitmapSource.
 * GradientTrendCorrection is the exception: it blurs the image with Cv2.GaussianBlur and writes a
 * clamped, mid-gray-centred difference through unsafe pointers. Filters that yield two planes
 * (magnitude and direction, real and imaginary, amplitude and phase) wrap each plane separately
 * and bundle them into a paired result type. The class has no fields, so calls share no state and
 * need no particular order.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using ComputerVisionLibrary;
using Rendario.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Implements IFilters with no fields of its own. It is declared without an access modifier, so
    /// it is internal, and code outside the assembly reaches it only through IFilters.
    /// </summary>
    class Filters : IFilters
    {
        #region IFilters Members

        /// <summary>
        /// <para>Removes a trend in gray value across an input image by subtracting a smoothed copy of it
        /// and re-centering the result around mid-gray.</para>
        ///
        /// <para>
        /// Similar to adjusting the illumination translationally in Matlab.
        /// </para>
        /// </summary>
        /// <param name="inputImage"> The grayscale input image for which to correct the lighting trend. </param>
        /// <param name="gausSigma"> The sigma of the Gaussian applied to the input image to smooth it out. </param>
        /// <param name="trendImageSavePath"> If the argument is not <c>null</c> and points to a filepath,
        /// the algorithm will save an image of the calculated trend, before its application to the input image. </param>
        public unsafe IAdornedBitmapSource GradientTrendCorrection(IAdornedBitmapSource inputImage, float gausSigma = 0, string trendImageSavePath = "")
        {
            // Only the WPF bitmap is read here. Its Format picks the pixel loop below, and the
            // input's Metadata is attached again to the result at the end.
            BitmapSource src1 = inputImage.Image;
            int y, x;
            int width = src1.PixelWidth;
            int height = src1.PixelHeight;
            // Stride is counted in pixels, not bytes. It is used as an element offset into byte or
            // ushort pointers, so one row advances by width elements in both the 8-bit and the
            // 16-bit branch. This depends on the Mat rows being packed with no padding between
            // them.
            int stride = src1.PixelWidth;

            // A sigma of zero or below selects an automatic value of one tenth of the image width.
            // For a 640-pixel-wide image that gives 64.0, so the trend follows only very slow
            // brightness changes across the frame.
            if (gausSigma <= 0)
            {
                gausSigma = width * 0.1f;
            }

            // srcMat keeps the unsmoothed pixels for the whole method. inMat first receives the
            // blur and is later overwritten in place with the corrected result.
            var srcMat = src1.CopyBitmapSourceToMat();
            var inMat = new Mat();

            // Size(0, 0) lets OpenCV derive the kernel size from gausSigma, and a sigmaY of 0
            // makes the vertical sigma equal the horizontal one, so the blur is the same in both
            // directions. The output Mat has the same size and depth as srcMat, which the pointer
            // loops need because they read both buffers with one shared index.
            Cv2.GaussianBlur(srcMat, inMat, new Size(0, 0), gausSigma, 0, BorderTypes.Default);

            // A null path and an empty path both skip saving, so calling with the default argument
            // writes no file.
            if (!string.IsNullOrEmpty(trendImageSavePath))
            {
                // The extension comparison ignores case, so "trend.BMP" is accepted. A path ending
                // in ".png", or one with no extension at all, throws before any file is written.
                if (!System.IO.Path.GetExtension(trendImageSavePath).Equals(".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"The file path must have an extension of .bmp.", nameof(trendImageSavePath));
                }

                // The trend is saved from inMat before the loops overwrite it, so the file holds
                // the smoothed image and not the corrected one. This step runs before the
                // bit-depth switch, so the file is written even when the method then throws for a
                // depth other than 8 or 16 bits.
                inMat.ToBitmap().Save(trendImageSavePath, System.Drawing.Imaging.ImageFormat.Bmp);
            }

            // Only the bit count is tested, not whether the pixel format is grayscale. Any 8-bit
            // or 16-bit format enters one of the two branches and is processed as single-channel
            // data.
            switch (src1.Format.BitsPerPixel)
            {
                case 8: // 8 - bit grayscale
                    {
                        // Both pointers address the start of the first row. With packed rows, the
                        // single index x + y * stride reaches every pixel of the image in each
                        // buffer.
                        byte* ptrDst = (byte*)inMat.Ptr(0).ToPointer();
                        byte* ptrSrc = (byte*)srcMat.Ptr(0).ToPointer();

                        // 127 shifts the difference to mid-gray so that pixels darker than their
                        // smoothed surroundings keep a visible value instead of all collapsing to
                        // zero.
                        byte edgeValue = 127;
                        for (y = 0; y < height; y++) // rows
                        {
                            for (x = 0; x < width; x++) // columns
                            {
                                // The byte operands are promoted to int, so the sum cannot wrap
                                // before it is clamped. Example: source 100 with trend 90 gives
                                // 127 + 100 - 90 = 137. Source 10 with trend 200 gives -63, which
                                // the next test clamps to 0.
                                int val = edgeValue + ptrSrc[x + y * stride] - ptrDst[x + y * stride];
                                if (val < 0)
                                {
                                    val = 0;
                                }
                                else if (val > 255)
                                {
                                    val = 255;
                                }

                                // Overwriting the blurred buffer in place works because each
                                // position's trend value is read just before it is replaced, and
                                // no other position's trend value is needed afterwards.
                                ptrDst[x + y * stride] = (byte)val;
                            }
                        }
                    }
                    break;

                case 16: // 16 - bit grayscale
                    {
                        // With ushort pointers the same element index steps two bytes per pixel,
                        // so the stride in pixels still addresses one row correctly.
                        ushort* ptrDst = (ushort*)inMat.Ptr(0).ToPointer();
                        ushort* ptrSrc = (ushort*)srcMat.Ptr(0).ToPointer();

                        // 32767 plays the same role as 127 in the 8-bit branch: it sits at the
                        // middle of the 0 to 65535 range, so equal source and trend values map to
                        // mid-gray.
                        ushort edgeValue = 32767;
                        for (y = 0; y < height; y++) // rows
                        {
                            for (x = 0; x < width; x++) // columns
                            {
                                // Calculate the new difference and truncate it to a 16 - bit range.
                                int val = edgeValue + ptrSrc[x + y * stride] - ptrDst[x + y * stride];
                                // Example: source 1000 with trend 500 gives 32767 + 1000 - 500 =
                                // 33267, inside the range. Source 40000 with trend 1000 gives
                                // 71767, which is clamped to 65535.
                                if (val < 0)
                                {
                                    val = 0;
                                }
                                else if (val > 65535)
                                {
                                    val = 65535;
                                }

                                // After clamping the value fits in 16 bits, so the cast to ushort
                                // loses nothing.
                                ptrDst[x + y * stride] = (ushort)val;
                            }
                        }
                    }
                    break;

                default:
                    // Any other depth, such as 24-bit or 32-bit colour, ends here. Because the
                    // blur and any trend file have already run, an unsupported image still costs
                    // the full smoothing pass before this exception.
                    throw new ArgumentOutOfRangeException(nameof(inputImage), @"The image must be a grayscale bitdepth of 8 or 16 bits.");
            }

            // The corrected pixels are in inMat, which is converted back to a BitmapSource. The
            // input's Metadata is handed to the new AdornedBitmapSource, so the caller gets a new
            // object rather than a modified input.
            return new Rendario.Imaging.AdornedBitmapSource(BitmapSourceMatConverter.CopyMatToBitmapSource(inMat), inputImage.Metadata);
        }

        /// <summary>
        /// As in the window filters below, windowWidth and windowHeight reach the helper exactly as
        /// given. This class checks neither their range nor whether they are odd, so any such rule
        /// is left to the helper.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MeanFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            // Copy to Mat, filter, copy back, then attach src.Metadata: the pattern most methods
            // below repeat. The metadata is reused whatever size or depth the helper's Mat has.
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MeanFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource HarmonicMeanFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.HarmonicMeanFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Q is forwarded unchanged, with no check here on its sign or size.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ContraHarmonicMeanFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, float Q)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.ContraHarmonicMeanFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, Q).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource GeometricMeanFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.GeometricMeanFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The two trim percentages are plain ints passed through as given. Nothing in this method
        /// checks that they lie between 0 and 100, or that together they leave any window values
        /// untrimmed.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource TrimmedMeanFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight,
            int percentageLowerTrim, int percentageHigherTrim)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.TrimmedMeanFilter(src.Image.CopyBitmapSourceToMat(),
                windowWidth, windowHeight, percentageLowerTrim, percentageHigherTrim).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Unlike most window filters in this class, this one takes one windowSize instead of
        /// separate width and height values.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MedianFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowSize)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MedianFilter(src.Image.CopyBitmapSourceToMat(), windowSize).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The neighbourhood is given as a radius here, not as a window size, and it is forwarded
        /// as is.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource WeightedMedianFilter(Rendario.Imaging.IAdornedBitmapSource src, int radius)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.WeightedMedianFilter(src.Image.CopyBitmapSourceToMat(), radius).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// meanWeight is a float forwarded unchanged alongside the window size.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MeanVarianceFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, float meanWeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MeanVarianceFilter(src.Image.CopyBitmapSourceToMat(),
                windowWidth, windowHeight, meanWeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// This comes from BasicEdgeEnhancementFilters, not from BasicSmoothingFilters like its
        /// neighbours, so a change to the smoothing helpers leaves it unaffected.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource VarianceFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.VarianceFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same adapter pattern; the width and height go straight to
        /// BasicSmoothingFilters.MaxFilter.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MaxFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MaxFilter(src.Image.CopyBitmapSourceToMat(),
                windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same adapter pattern as MaxFilter, calling the MinFilter helper with the same window
        /// arguments.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MinFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MinFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The window arguments are forwarded; no window size is chosen in this class.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource RangeFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.RangeFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same adapter pattern and the same window arguments as MaxFilter and MinFilter.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MaxMinFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.MaxMinFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Takes no window or threshold arguments, so any neighbourhood size is fixed inside the
        /// helper and cannot be set through this interface.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource EntropyFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.EntropyFilter(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Single-sigma overload; a call with one float resolves here, while a call with two floats
        /// resolves to the overload below.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource GaussianFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.GaussianFilter(src.Image.CopyBitmapSourceToMat(), sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Separate sigmas for the two axes, forwarded unchanged to the two-sigma helper overload.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource GaussianFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigmaX, float sigmaY)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.GaussianFilter(src.Image.CopyBitmapSourceToMat(),
                sigmaX, sigmaY).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Comes from BasicEdgeEnhancementFilters even though it takes the same window arguments as
        /// the smoothing filters.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MinimumMeanSquaredErrorFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.MinimumMeanSquaredErrorFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Takes no parameters, so any kernel choice is made inside the helper.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LaplacianFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.LaplacianFilter(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// sigma is the only control exposed, forwarded as a float.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LaplacianOfGaussianFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.LaplacianOfGaussianFilter(src.Image.CopyBitmapSourceToMat(), sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// clipNeg defaults to true, so callers who omit it get the helper's clipping behaviour for
        /// negative results unless they pass false.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DifferenceOfGaussianFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigma1, float sigma2, bool clipNeg = true)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.DifferenceOfGaussianFilter(
                src.Image.CopyBitmapSourceToMat(), sigma1, sigma2, clipNeg).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// sharpWeight and sigma are forwarded in that order; swapping them at a call site still
        /// compiles, since both are floats.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource SharpenByLaplacianFilter(Rendario.Imaging.IAdornedBitmapSource src, float sharpWeight, float sigma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.SharpenByLaplacianFilter(
                src.Image.CopyBitmapSourceToMat(), sharpWeight, sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Returns the helper's background estimate as an image, with src.Metadata attached like
        /// any other filter.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource GetBackgroundImage(Rendario.Imaging.IAdornedBitmapSource src, int windowSize)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.GetBackgroundImage(src.Image.CopyBitmapSourceToMat(), windowSize).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Uses the same single windowSize argument as GetBackgroundImage, forwarded to a different
        /// helper.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource BackgroundLevellingFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowSize)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.BackgroundLevellingFilter(src.Image.CopyBitmapSourceToMat(), windowSize).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// minRange and maxRange are ints while theta is a float; all three reach the contrast
        /// helper unchanged.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LinearRangeContrastStretchFilter(Rendario.Imaging.IAdornedBitmapSource src, int minRange, int maxRange, float theta)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.LinearRangeContrastStretchFilter(
                src.Image.CopyBitmapSourceToMat(), minRange, maxRange, theta).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// distance is an int and sigma a float, forwarded as is.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LocalContrastStretchFilter(Rendario.Imaging.IAdornedBitmapSource src, int distance, float sigma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.LocalContrastStretchFilter(src.Image.CopyBitmapSourceToMat(), distance, sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// gamma is forwarded as given; this method does not reject zero or negative values.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource GammaContrastFilter(Rendario.Imaging.IAdornedBitmapSource src, float gamma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.GammaContrastFilter(src.Image.CopyBitmapSourceToMat(), gamma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Takes no parameters; the image alone reaches BasicContrastFilters.HistogramEqualization.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource HistogramEqualization(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.HistogramEqualization(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The window size is passed to the helper; no tiling is computed in this class.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource AdaptiveHistogramEqualization(Rendario.Imaging.IAdornedBitmapSource src,
            int windowWidth, int windowHeight)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.AdaptiveHistogramEqualization(src.Image.CopyBitmapSourceToMat(),
                windowWidth, windowHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// cLimit is forwarded with the window size; no limit on its range is enforced here.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource ContrastLimitingAdaptiveHistogramEqualization(Rendario.Imaging.IAdornedBitmapSource src,
            int windowWidth, int windowHeight, float cLimit)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.ContrastLimitingAdaptiveHistogramEqualization(
                src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, cLimit).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// lowLimit and highLimit are ints passed as given; this method does not check that
        /// lowLimit is below highLimit.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource HistogramStretchFilter(Rendario.Imaging.IAdornedBitmapSource src, int lowLimit, int highLimit)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.HistogramStretchFilter(src.Image.CopyBitmapSourceToMat(),
                lowLimit, highLimit).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// ptg defaults to 0.1f when omitted, and the helper receives that value directly.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource AutoHistogramStretchFilter(Rendario.Imaging.IAdornedBitmapSource src, float ptg = 0.1f)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicContrastFilters.AutoHistogramStretchFilter(src.Image.CopyBitmapSourceToMat(), ptg).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// No parameters; only the image reaches BasicUtilityFilters.LinearScaleFilter.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LinearScaleFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.LinearScaleFilter(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// minVal and maxVal are floats forwarded in that order, with no ordering check here.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource LinearScaleFilterMinMax(Rendario.Imaging.IAdornedBitmapSource src, float minVal, float maxVal)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.LinearScaleFilterMinMax(src.Image.CopyBitmapSourceToMat(), minVal, maxVal).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The defaults 11 and 0.4f apply when callers omit sigmaS and sigmaR.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource EdgePreservingSmoothing(Rendario.Imaging.IAdornedBitmapSource src, float sigmaS = 11, float sigmaR = 0.4f)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.EdgePreservingSmoothing(src.Image.CopyBitmapSourceToMat(), sigmaS, sigmaR).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Ten iterations are used when none is given; the count is forwarded unchanged.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource HeatEquationSmoothingFilter(Rendario.Imaging.IAdornedBitmapSource src, int iterations = 10)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.HeatEquationSmoothingFilter(src.Image.CopyBitmapSourceToMat(), iterations).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Only a sigma is supplied; the helper receives it with the image.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource WienerFilterGaussianPSF(Rendario.Imaging.IAdornedBitmapSource src, float sigma)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.WienerFilterGaussianPSF(src.Image.CopyBitmapSourceToMat(), sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The PSF image is converted to a Mat as well, but only src.Metadata is carried to the
        /// result; psf.Metadata is not used.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource WienerFilterImagePSF(Rendario.Imaging.IAdornedBitmapSource src, Rendario.Imaging.IAdornedBitmapSource psf)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.WienerFilterImagePSF(src.Image.CopyBitmapSourceToMat(), psf.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// iter defaults to 20 when omitted.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource PeronaMalikAnisotropicSmoothing(Rendario.Imaging.IAdornedBitmapSource src, int iter = 20)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.PeronaMalikAnisotropicSmoothing(src.Image.CopyBitmapSourceToMat(), iter).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// iterations defaults to 100, a larger default than the other iterative smoothers in this
        /// class.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource AnisotropicSmoothingFilter(Rendario.Imaging.IAdornedBitmapSource src, int iterations = 100)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.AnisotropicSmoothingFilter(src.Image.CopyBitmapSourceToMat(), iterations).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Both radii are floats, and iterations defaults to 1, so a plain call runs the helper
        /// with a single iteration.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MeanShiftFilter(Rendario.Imaging.IAdornedBitmapSource src, float spatialWindowRadius, float grayscaleWindowRadius, int iterations = 1)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.MeanShiftFilter(src.Image.CopyBitmapSourceToMat(), spatialWindowRadius, grayscaleWindowRadius, iterations).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// iterations has no default here, unlike most iterative filters in this class, so callers
        /// must always supply it.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource BilateralSmoothingFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigmaGray, float sigmaSpace, int iterations)
        {
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.BilateralSmoothingFilter(src.Image.CopyBitmapSourceToMat(), sigmaGray, sigmaSpace, iterations).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// This and the morphology methods below default shape to FilterShape.RECT and forward
        /// width, height and shape unchanged to BasicMorphologyFilters.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource WhiteTopHatFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.WhiteTopHatFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same arguments and default shape as WhiteTopHatFilter, calling the BlackTopHatFilter
        /// helper instead.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource BlackTopHatFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.BlackTopHatFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Uses the same width, height and shape arguments as the top-hat filters.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource RollBallFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.RollBallFilter(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// The window width and height and the shape go to the erosion helper as given.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MorphologicalErosion(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.MorphologicalErosion(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same argument order as MorphologicalErosion, calling the dilation helper.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MorphologicalDilation(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.MorphologicalDilation(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same arguments as the other morphology adapters, forwarded to MorphologicalClosing.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MorphologicalClosing(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.MorphologicalClosing(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same arguments as MorphologicalClosing, forwarded to the opening helper.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource MorphologicalOpening(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.MorphologicalOpening(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Uses one window and one shape for both parts of the test; HitB0andMissB1 below takes
        /// separate ones.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource HitMiss(Rendario.Imaging.IAdornedBitmapSource src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.HitMiss(src.Image.CopyBitmapSourceToMat(), windowWidth, windowHeight, shape).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Takes separate sizes and shapes for the hit and miss windows, both shapes defaulting to
        /// RECT, and forwards all six values in the order declared.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource HitB0andMissB1(Rendario.Imaging.IAdornedBitmapSource src, int windowWidthHit,
            int windowHeightHit, int windowWidthMiss, int windowHeightMiss, FilterShape shapeHit = FilterShape.RECT, FilterShape shapeMiss = FilterShape.RECT)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicMorphologyFilters.HitB0andMissB1(src.Image.CopyBitmapSourceToMat(),
                windowWidthHit, windowHeightHit, windowWidthMiss, windowHeightMiss, shapeHit, shapeMiss).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// No parameters; the image alone reaches BasicUtilityFilters.DistanceTransform.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DistanceTransform(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.DistanceTransform(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Same shape as DistanceTransform but calls the labelled-image helper, so the input is
        /// expected to be a labelled image.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource DistanceTransformLabelledImage(Rendario.Imaging.IAdornedBitmapSource src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.DistanceTransformLabelledImage(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        /// <summary>
        /// Returns two images instead of one, so the result type is IMagnitudeDirectionBitMap
        /// rather than IAdornedBitmapSource.
        /// </summary>
        public IMagnitudeDirectionBitMap GradientImage(Rendario.Imaging.IAdornedBitmapSource src, int scale = 1)
        {
            // The helper returns both planes at once. Each plane is converted to its own
            // BitmapSource and each gets src.Metadata, so the two outputs carry the same metadata.
            MagnitudeDirection md = BasicUtilityFilters.GradientImage(src.Image.CopyBitmapSourceToMat(), scale);
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public IMagnitudeDirectionBitMap RobertsEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // Same two-plane packaging as GradientImage, but without a scale argument.
            MagnitudeDirection md = BasicEdgeEnhancementFilters.RobertsEdgeFilter(src.Image.CopyBitmapSourceToMat());
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public IMagnitudeDirectionBitMap KirschEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // Same two-plane packaging as RobertsEdgeFilter, calling the Kirsch helper.
            MagnitudeDirection md = BasicEdgeEnhancementFilters.KirschEdgeFilter(src.Image.CopyBitmapSourceToMat());
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public IMagnitudeDirectionBitMap DirectionalEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {

            // Unlike the neighbouring edge filters, this one comes from
            // AdvancedEdgeEnhancementFilters; the packaging of the two planes is the same.
            MagnitudeDirection md = AdvancedEdgeEnhancementFilters.DirectionalEdgeFilter(src.Image.CopyBitmapSourceToMat());
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public IMagnitudeDirectionBitMap ZeroCrossingEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // The value 3 is fixed here, so callers of this interface method cannot change that
            // helper argument.
            MagnitudeDirection md = BasicEdgeEnhancementFilters.ZeroCrossingEdgeFilter(src.Image.CopyBitmapSourceToMat(), 3);
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public IMagnitudeDirectionBitMap SobelEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // Returns both planes, whereas SobelEdgeMagFilter below returns a single image.
            MagnitudeDirection md = BasicEdgeEnhancementFilters.SobelEdgeFilter(src.Image.CopyBitmapSourceToMat());
            return new MagnitudeDirectionBitMap(new Rendario.Imaging.AdornedBitmapSource(md.Magnitude.CopyMatToBitmapSource(), src.Metadata),
                new Rendario.Imaging.AdornedBitmapSource(md.Direction.CopyMatToBitmapSource(), src.Metadata));
        }
        public Rendario.Imaging.IAdornedBitmapSource SobelEdgeMagFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // A single-image variant: the helper returns one Mat, which is wrapped directly.
            return new Rendario.Imaging.AdornedBitmapSource(BasicEdgeEnhancementFilters.SobelEdgeMagFilter(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource CannyEdgeFilter(Rendario.Imaging.IAdornedBitmapSource src, float thr1, float thr2, float sigma = 1)
        {
            // sigma defaults to 1; thr1 and thr2 are forwarded in the order given, with no check
            // that one is below the other.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedEdgeEnhancementFilters.CannyEdgeFilter(src.Image.CopyBitmapSourceToMat(), thr1, thr2, sigma).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource RidgeFilter(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // No parameters; the helper comes from AdvancedEdgeEnhancementFilters.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedEdgeEnhancementFilters.RidgeFilter(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource LabelObjects(Rendario.Imaging.IAdornedBitmapSource binaryImg)
        {
            // The parameter name says a binary image is expected; nothing here checks that, and
            // the result keeps binaryImg.Metadata.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.LabelObjects(binaryImg.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), binaryImg.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource SizeFiltering(Rendario.Imaging.IAdornedBitmapSource binaryImg, int sizeMin, int sizeMax)
        {
            // sizeMin and sizeMax go to the helper as given, with no ordering check in this
            // method.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.SizeFiltering(binaryImg.Image.CopyBitmapSourceToMat(), sizeMin, sizeMax).CopyMatToBitmapSource(), binaryImg.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource TranslateImage(Rendario.Imaging.IAdornedBitmapSource src, int offsetX, int offsetY)
        {
            // Offsets are ints in pixels, forwarded unchanged, and may be negative as far as this
            // method is concerned.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.TranslateImage(src.Image.CopyBitmapSourceToMat(), offsetX, offsetY).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource ResizeImage(Rendario.Imaging.IAdornedBitmapSource src, float scaleX, float scaleY)
        {
            // Scale overload: with float arguments the call resolves here, not to the int overload
            // below.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.ResizeImage(src.Image.CopyBitmapSourceToMat(), scaleX, scaleY).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource ResizeImage(Rendario.Imaging.IAdornedBitmapSource src, int newWidth, int newHeight)
        {
            // Size overload: int arguments select this one and are taken as the new width and
            // height.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.ResizeImage(src.Image.CopyBitmapSourceToMat(), newWidth, newHeight).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource RotateImage(Rendario.Imaging.IAdornedBitmapSource src, float theta)
        {
            // theta is forwarded as a float; its unit is decided by the helper.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.RotateImage(src.Image.CopyBitmapSourceToMat(), theta).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource SubtractImageClipNegative(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // This and the other two-image operations below attach src1.Metadata only, so src2's
            // metadata is dropped from the result.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.SubtractImageClipNegative(src1.Image.CopyBitmapSourceToMat(), src2.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource SubtractImage(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // Same two-image pattern as SubtractImageClipNegative, calling the plain subtraction
            // helper.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.SubtractImage(src1.Image.CopyBitmapSourceToMat(), src2.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource AddImages(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // The order of src1 and src2 matters here only for which metadata is kept.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.AddImages(src1.Image.CopyBitmapSourceToMat(), src2.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource AverageImages(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // src1.Metadata is kept, as in the other two-image adapters.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.AverageImages(src1.Image.CopyBitmapSourceToMat(), src2.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource GaborFilter(Rendario.Imaging.IAdornedBitmapSource src, float sigma, float theta, float lambda, float gamma = 1, float psi = 0)
        {
            // gamma defaults to 1 and psi to 0; sigma, theta and lambda must be supplied.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedUtilityFilters.GaborFilter(src.Image.CopyBitmapSourceToMat(), sigma, theta, lambda, gamma, psi).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource ColImg2Gray(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // The converted Mat is wrapped like any other filter output, keeping src.Metadata.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.ColImg2Gray(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource Gray2ColImg(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // Same adapter pattern as ColImg2Gray, in the opposite direction.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.Gray2ColImg(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource Gray2ColComponent(Rendario.Imaging.IAdornedBitmapSource labelledImage)
        {
            // Takes a labelled image, and the result keeps labelledImage.Metadata.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.Gray2ColComponent(labelledImage.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), labelledImage.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource GrayReverseImage(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // No parameters; the image alone reaches the helper.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.GrayReverseImage(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Point[] GetObjectCenters(Rendario.Imaging.IAdornedBitmapSource labelledImg)
        {
            // Returns the helper's point array directly, with no image conversion back and no
            // metadata.
            return BasicUtilityFilters.GetObjectCenters(labelledImg.Image.CopyBitmapSourceToMat());
        }
        public Point[] GetWeightedObjectCenters(Rendario.Imaging.IAdornedBitmapSource labelledImg, Rendario.Imaging.IAdornedBitmapSource src)
        {
            // Both images are converted; the labelled image comes first and the source second,
            // matching the helper's argument order.
            return BasicUtilityFilters.GetWeightedObjectCenters(labelledImg.Image.CopyBitmapSourceToMat(), src.Image.CopyBitmapSourceToMat());
        }
        public IComplexBitMap ForwardFFT(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // The complex result is split into two separate bitmaps, one per plane.
            ComplexMat cFFT = BasicUtilityFilters.ForwardFFT(src.Image.CopyBitmapSourceToMat());
            // Both planes get src.Metadata, so the pair carries the same metadata.
            IAdornedBitmapSource real = new Rendario.Imaging.AdornedBitmapSource(cFFT.Real.CopyMatToBitmapSource(), src.Metadata);
            IAdornedBitmapSource imag = new Rendario.Imaging.AdornedBitmapSource(cFFT.Imaginary.CopyMatToBitmapSource(), src.Metadata);
            return new ComplexBitMap(real, imag);
        }
        /// <summary>
        /// The two planes are rebuilt into a ComplexMat before inversion, and only the real plane's
        /// metadata is kept in the result.
        /// </summary>
        public Rendario.Imaging.IAdornedBitmapSource InverseFFT(IComplexBitMap src)
        {
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.InverseFFT(new ComplexMat(src.Real.Image.CopyBitmapSourceToMat(),
                src.Imaginary.Image.CopyBitmapSourceToMat())).CopyMatToBitmapSource(), src.Real.Metadata);
        }

        public IAmplitudePhaseBitMap AmplitudePhaseSpectra(Rendario.Imaging.IAdornedBitmapSource src,
            bool rearrangeQuadrants = false, bool logScale = true, bool normalize = true)
        {
            // rearrangeQuadrants, logScale and normalize default to false, true and true, and are
            // forwarded in that order.
            AmplitudePhase c = BasicUtilityFilters.AmplitudePhaseSpectra(src.Image.CopyBitmapSourceToMat(), rearrangeQuadrants, logScale, normalize);
            return new AmplitudePhaseBitMap(new Rendario.Imaging.AdornedBitmapSource(c.Amplitude.CopyMatToBitmapSource(), src.Metadata), new Rendario.Imaging.AdornedBitmapSource(c.Phase.CopyMatToBitmapSource(), src.Metadata));
        }
        public IComplexBitMap InverseAmplitudePhaseSpectra(IAmplitudePhaseBitMap src)
        {
            // Amplitude and phase bitmaps are converted separately and joined into an
            // AmplitudePhase value for the helper.
            ComplexMat cMat = BasicUtilityFilters.InverseAmplitudePhaseSpectra(new AmplitudePhase(src.Amplitude.Image.CopyBitmapSourceToMat(), src.Phase.Image.CopyBitmapSourceToMat()));
            // The real plane takes the amplitude's metadata and the imaginary plane takes the
            // phase's metadata, so the two outputs can carry different metadata.
            IAdornedBitmapSource real = new Rendario.Imaging.AdornedBitmapSource(cMat.Real.CopyMatToBitmapSource(), src.Amplitude.Metadata);
            IAdornedBitmapSource imag = new Rendario.Imaging.AdornedBitmapSource(cMat.Imaginary.CopyMatToBitmapSource(), src.Phase.Metadata);
            return new ComplexBitMap(real, imag);
        }
        public Rendario.Imaging.IAdornedBitmapSource AmplitudePhaseSpectra2Image(IAmplitudePhaseBitMap src)
        {
            // The result keeps only the amplitude plane's metadata.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.AmplitudePhaseSpectra2Image(new AmplitudePhase(src.Amplitude.Image.CopyBitmapSourceToMat(), src.Phase.Image.CopyBitmapSourceToMat())).CopyMatToBitmapSource(), src.Amplitude.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource MultiplyImages(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // Both inputs are converted into locals before the call; the result keeps
            // src1.Metadata.
            Mat mat1 = src1.Image.CopyBitmapSourceToMat();
            Mat mat2 = src2.Image.CopyBitmapSourceToMat();

            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.MultiplyImages(mat1, mat2).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource DivideImages(Rendario.Imaging.IAdornedBitmapSource src1, Rendario.Imaging.IAdornedBitmapSource src2)
        {
            // Same structure as MultiplyImages, calling the division helper.
            Mat mat1 = src1.Image.CopyBitmapSourceToMat();
            Mat mat2 = src2.Image.CopyBitmapSourceToMat();

            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.DivideImages(mat1, mat2).CopyMatToBitmapSource(), src1.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource NonLinearContrastEnhancementFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowSize, float thr = 0)
        {
            // thr defaults to 0 when omitted, and windowSize is forwarded unchanged.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedContrastFilters.NonLinearContrastEnhancementFilter(src.Image.CopyBitmapSourceToMat(), windowSize, thr).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource SplitAndMergeFiltering(Rendario.Imaging.IAdornedBitmapSource src, double diffRange, int minSize = 9)
        {
            // diffRange is a double, unlike most numeric arguments here, and minSize defaults to
            // 9.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.SplitAndMergeFiltering(src.Image.CopyBitmapSourceToMat(), diffRange, minSize).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource DirectionalReactionDiffusion(Rendario.Imaging.IAdornedBitmapSource src, int iter = 2)
        {
            // iter defaults to 2.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.DirectionalReactionDiffusion(src.Image.CopyBitmapSourceToMat(), iter).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource EnhanceDirectional(Rendario.Imaging.IAdornedBitmapSource src, int iter = 3)
        {
            // iter defaults to 3.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.EnhanceDirectional(src.Image.CopyBitmapSourceToMat(), iter).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource SmoothBeltrami(Rendario.Imaging.IAdornedBitmapSource src, float Scale, float Accln, float beta)
        {
            // Scale, Accln and beta are all floats forwarded in the order declared, so the order
            // of call arguments matters.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.SmoothBeltrami(src.Image.CopyBitmapSourceToMat(), Scale, Accln, beta).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource BrightnessNormalize(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // The helper's second argument is fixed to false, so callers cannot choose it through
            // this interface.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.BrightnessNormalize(src.Image.CopyBitmapSourceToMat(), false).CopyMatToBitmapSource(), src.Metadata);
        }

        public void Save32BitImage(Rendario.Imaging.IAdornedBitmapSource src, string FullPathAndFileName)
        {
            // Returns nothing: the Mat is handed to the helper with the given path, and no
            // extension check happens here, unlike the trend file in GradientTrendCorrection.
            BasicUtilityFilters.Save32BitImage(src.Image.CopyBitmapSourceToMat(), FullPathAndFileName);
        }
        public Rendario.Imaging.IAdornedBitmapSource Scale32BitImageForDisplay(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // The helper's output is wrapped with src.Metadata like any other filter result.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.Scale32BitImageForDisplay(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource ImageConvertTo(Rendario.Imaging.IAdornedBitmapSource src, PixelType tp)
        {
            // tp is forwarded to the helper, so the returned bitmap's pixel format is whatever the
            // helper produces for that type.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.ImageConvertTo(src.Image.CopyBitmapSourceToMat(), tp).CopyMatToBitmapSource(), src.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource FindLabelledMask(Rendario.Imaging.IAdornedBitmapSource labelledImage, int label)
        {
            // label is an int forwarded as given; the result keeps the labelled image's metadata.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.FindLabelledMask(labelledImage.Image.CopyBitmapSourceToMat(), label).CopyMatToBitmapSource(), labelledImage.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource CropImage(Rendario.Imaging.IAdornedBitmapSource src, int startX, int startY, int width, int height)
        {
            // Crop bounds are forwarded without range checks in this method.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.CropImage(src.Image.CopyBitmapSourceToMat(), startX, startY, width, height).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource PadImage(Rendario.Imaging.IAdornedBitmapSource src, int padTop, int padBottom, int padLeft, int padRight, int val = -1)
        {
            // val defaults to -1, which is passed on unchanged to the helper.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.PadImage(src.Image.CopyBitmapSourceToMat(), padTop, padBottom, padLeft, padRight, val).CopyMatToBitmapSource(), src.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource CoherenceEnhancingFilter(Rendario.Imaging.IAdornedBitmapSource src, int ksize, int neighbSize = 3, int iter = 10, float blend = 0.5f)
        {
            // Only ksize is required; neighbSize, iter and blend default to 3, 10 and 0.5f.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedSmoothingFilters.CoherenceEnhancingFilter(src.Image.CopyBitmapSourceToMat(), ksize, neighbSize, iter, blend).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource ImageStandardize(Rendario.Imaging.IAdornedBitmapSource src)
        {
            // No parameters; only the image reaches the helper.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.ImageStandardize(src.Image.CopyBitmapSourceToMat()).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource HampelFilter(Rendario.Imaging.IAdornedBitmapSource src, int windowSize, float t = 0)
        {
            // t defaults to 0 and is forwarded with windowSize.
            return new Rendario.Imaging.AdornedBitmapSource(BasicSmoothingFilters.HampelFilter(src.Image.CopyBitmapSourceToMat(), windowSize, t).CopyMatToBitmapSource(), src.Metadata);
        }
        public Rendario.Imaging.IAdornedBitmapSource UnpadImage(Rendario.Imaging.IAdornedBitmapSource src, int padTop, int padBottom, int padLeft, int padRight)
        {
            // Takes the same four margins in the same order as PadImage.
            return new Rendario.Imaging.AdornedBitmapSource(BasicUtilityFilters.UnpadImage(src.Image.CopyBitmapSourceToMat(), padTop, padBottom, padLeft, padRight).CopyMatToBitmapSource(), src.Metadata);
        }

        public Rendario.Imaging.IAdornedBitmapSource CandBnormalization(Rendario.Imaging.IAdornedBitmapSource inImage, double bgMin, double bgMax, Size window, bool equalize, double stretchLowEnd, double stretchHighEnd)
        {
            // IAdornedBitmapSource overload: converts to Mat, calls the same helper as the Mat
            // overload below, and attaches inImage.Metadata.
            return new Rendario.Imaging.AdornedBitmapSource(AdvancedUtilityFilters.CandBnormalization(inImage.Image.CopyBitmapSourceToMat(), bgMin, bgMax, window, equalize, stretchLowEnd, stretchHighEnd).CopyMatToBitmapSource(), inImage.Metadata);
        }
        public Mat CandBnormalization(Mat inImage, double bgMin, double bgMax, Size window, bool equalize, double stretchLowEnd, double stretchHighEnd)
        {
            // Mat overload: no BitmapSource conversion or metadata, just a direct call to the
            // helper with every argument unchanged.
            return AdvancedUtilityFilters.CandBnormalization(inImage, bgMin, bgMax, window, equalize, stretchLowEnd, stretchHighEnd);
        }
        #endregion
    }
}
