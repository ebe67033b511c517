/*
 * Grayscale edge and texture filters built on OpenCvSharp, each a stateless static method that
 * first passes its input through BasicSmoothingFilters.Img2Gray and then works in 32-bit float.
 * The variance, minimum-mean-squared-error, Laplacian-of-Gaussian and difference-of-Gaussian
 * filters pad the image, filter it, crop back out at the padding offset and then min-max rescale
 * into the input's own range and type. The Roberts, Kirsch and Sobel operators return float
 * magnitude and direction maps in a MagnitudeDirection pair without rescaling.
 * ZeroCrossingEdgeFilter reuses SobelEdgeFilter for its gradient strength and direction.
 */
using System;
using System.Linq;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// The basic edge enhancement filters
    /// </summary>
    internal class BasicEdgeEnhancementFilters
    {
        /// <summary>
        /// The variance filter
        /// </summary>
        /// <param name="src">The source src</param>
        /// <param name="windowWidth">Width of the window</param>
        /// <param name="windowHeight">Height of the window</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat VarianceFilter(Mat src, int windowWidth, int windowHeight)
        {
            // Every later step, including the final ConvertTo back to src.Type(), works on the
            // image returned by Img2Gray rather than on the caller's original.
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat dst = new Mat();

            // The window sizes are passed by ref, so whatever values CheckWindowParameter leaves
            // are the ones the padding, both blurs and the crop offset below all share.
            BasicSmoothingFilters.CheckWindowParameter(src, ref windowWidth, ref windowHeight);

            double dMaxIm = double.MinValue;
            double dMinIm = double.MaxValue;
            // The input's own gray range is taken before padding and float conversion; step 54
            // maps the result back into exactly this range.
            Cv2.MinMaxLoc(src, out dMinIm, out dMaxIm);

            Mat srcPadImage = BasicSmoothingFilters.PadImage(src, windowWidth, windowHeight);
            // Float is needed because squared pixel values and the later differences would
            // saturate or clip in an 8-bit type.
            srcPadImage.ConvertTo(srcPadImage, MatType.CV_32FC1, 1.0, 0);

            // creat n x n filter plus its square filter
            Mat avgImage = new Mat();
            // Box blur gives the local mean E[x] over each window.
            Cv2.Blur(srcPadImage, avgImage, new Size(windowWidth, windowHeight), null, BorderTypes.Replicate);

            // creat n x n filter plus its square filter
            Mat squareImage = new Mat();
            Cv2.Blur((Mat)srcPadImage.Mul(srcPadImage, 1.0), squareImage, new Size(windowWidth, windowHeight), null, BorderTypes.Replicate);
            // Local variance is E[x²] − E[x]²; for a window holding 2 and 4, the mean is 3 and the
            // mean of squares is 10, so the variance is 10 − 9 = 1.
            squareImage = squareImage - avgImage.Mul(avgImage, 1.0);

            dst = new Mat(src.Rows, src.Cols, src.Type());
            Rect rt = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            // The Rect constructor makes a header onto squareImage without copying, skipping
            // windowWidth columns and windowHeight rows of padding to return to the unpadded size.
            dst = new Mat(squareImage, rt);


            // normalize
            double dMax = double.MinValue;
            double dMin = double.MaxValue;
            Cv2.MinMaxLoc(dst, out dMin, out dMax);
            // First maps the variance to [0,1]: the smallest value becomes 0 and the largest
            // becomes 1.
            dst = (dst - (Scalar)dMin) / (dMax - dMin);
            // Then stretches into the input range; with dMinIm 10 and dMaxIm 200, a normalized 0.5
            // becomes 10 + 0.5·190 = 105.
            dst = (Scalar)dMinIm + dst * (dMaxIm - dMinIm);
            // Rounds back to the input's pixel type so the result matches the source image.
            dst.ConvertTo(dst, src.Type(), 1.0, 0);

            srcPadImage.Dispose();
            avgImage.Dispose();

            return dst;
        }
        /// <summary>
        /// The minimum mean squared error filter
        /// </summary>
        /// <param name="src">The source src</param>
        /// <param name="windowWidth">Width of the window</param>
        /// <param name="windowHeight">Height of the window</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat MinimumMeanSquaredErrorFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat dst = new Mat();
            BasicSmoothingFilters.CheckWindowParameter(src, ref windowWidth, ref windowHeight);

            double dMaxIm = double.MinValue;
            double dMinIm = double.MaxValue;
            // As in VarianceFilter, the original range is recorded so the output can be mapped
            // back into it at the end.
            Cv2.MinMaxLoc(src, out dMinIm, out dMaxIm);

            Mat srcPadImage = BasicSmoothingFilters.PadImage(src, windowWidth, windowHeight);
            srcPadImage.ConvertTo(srcPadImage, MatType.CV_32FC1, 1.0, 0);

            Mat dst1 = new Mat(new Size(srcPadImage.Cols, srcPadImage.Rows), srcPadImage.Type());

            // creat n x n filter plus its square filter
            Mat avgImage = new Mat();
            Cv2.Blur(srcPadImage, avgImage, new Size(windowWidth, windowHeight), null, BorderTypes.Replicate);

            // creat n x n filter plus its square filter
            Mat squareImage = new Mat();
            Cv2.Blur((Mat)srcPadImage.Mul(srcPadImage, 1.0), squareImage, new Size(windowWidth, windowHeight), null, BorderTypes.Replicate);
            // Same E[x²] − E[x]² local variance as in VarianceFilter, computed on the padded float
            // image.
            squareImage = squareImage - avgImage.Mul(avgImage, 1.0);
            double dMax = double.MinValue;
            double dMin = double.MaxValue;
            Cv2.MinMaxLoc(squareImage, out dMin, out dMax);
            // The ratio of the smallest local variance in the image to each pixel's own variance
            // is at most 1 wherever the variance is positive, and it shrinks as local contrast
            // grows.
            Mat bTmp = (float)dMin / squareImage;

            Mat wImage = bTmp.Mul((Mat)(srcPadImage - avgImage), 1.0);

            // The output is x − ratio·(x − mean); with min variance 4, local variance 100, x 50
            // and mean 40, the ratio is 0.04 and the result is 50 − 0.4 = 49.6. Where the local
            // variance equals the minimum, the ratio is 1 and the pixel becomes its local mean.
            Mat sharpImage = srcPadImage - wImage;
            dst = new Mat(src.Rows, src.Cols, src.Type());
            Rect rt = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            // The returned image is cropped from the filtered image, at the same offset as the
            // padding.
            dst = new Mat(sharpImage, rt);


            // normalize
            dMax = double.MinValue;
            dMin = double.MaxValue;
            // The cropped result is rescaled into the input's original range in the same two steps
            // as VarianceFilter.
            Cv2.MinMaxLoc(dst, out dMin, out dMax);
            dst = (dst - (Scalar)dMin) / (dMax - dMin);
            dst = (Scalar)dMinIm + dst * (dMaxIm - dMinIm);
            // Conversion back to the input type comes last, after the float arithmetic.
            dst.ConvertTo(dst, src.Type(), 1.0, 0);


            return dst;
        }
        /// <summary>
        /// The entropy filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat EntropyFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat inputImage = new Mat();
            src.CopyTo(inputImage);
            inputImage.ConvertTo(inputImage, MatType.CV_32FC1, 1.0, 0);
            Mat outputImage = new Mat(new Size(inputImage.Cols, inputImage.Rows), MatType.CV_32FC1);

            // The histogram gets one bin per representable level; 8 bits per pixel gives 2⁸ = 256
            // bins covering [0, 256).
            int grayLevels = BasicSmoothingFilters.GetBitsPerPixel(src);
            int histSize = (int)Math.Pow(2, grayLevels);
            Mat hist = new Mat();
            int[] histSizeArray = new int[1] { histSize };
            Rangef[] rfArray = new Rangef[] { new Rangef(0, histSize) };
            // CalcHist counts src directly, so each pixel value must fall inside [0, histSize) for
            // the bin lookup in the loop to find its count.
            Cv2.CalcHist(new Mat[] { src }, new int[] { 0 }, null, hist, 1, histSizeArray, rfArray);
            // Dividing by the pixel count turns counts into probabilities. The small 0.0001 offset
            // keeps the logarithm below finite for empty bins.
            Mat histNormalize1 = (Scalar)0.0001 + (hist / src.Total());
            Mat histNormalize2 = new Mat();
            // Cv2.Log is the natural logarithm; for example, a level with probability about 0.25
            // gives −0.2501·ln(0.2501) ≈ 0.347 per pixel.
            Cv2.Log(histNormalize1, histNormalize2);
            inputImage.ConvertTo(inputImage, MatType.CV_32FC1, 1.0, 0);
            for (int row = 0; row < inputImage.Rows; row++)
            {
                for (int col = 0; col < inputImage.Cols; col++)
                {
                    // Each pixel is replaced by -p·log(p) of its own gray level, with the pixel
                    // value used directly as the bin index.
                    float temp = -histNormalize1.Get<float>((int)inputImage.Get<float>(row, col)) * histNormalize2.Get<float>((int)inputImage.Get<float>(row, col));
                    outputImage.Set(row, col, temp);
                }
            }

            Rect rt = new Rect(0, 0, src.Cols, src.Rows);
            // The rectangle spans the whole image, so tmpDst is a header over outputImage with the
            // same size.
            Mat tmpDst = new Mat(outputImage, rt);

            // -p·log(p) is at most 1/e, so the map stays float: the input type would round it to 0.
            return tmpDst;
        }
        /// <summary>
        /// The laplacian gaussian operator filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat LaplacianFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            var dst = new Mat();
            // An aperture of 1 applies the 3×3 kernel [0,1,0;1,−4,1;0,1,0]. Because the output
            // depth is the input type, negative responses saturate to 0 for 8-bit images.
            Cv2.Laplacian(src, dst, src.Type(), 1, 1, 0, BorderTypes.Replicate);
            return dst;
        }
        /// <summary>
        /// The laplacian of gaussian filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="sigma">The sigma</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat LaplacianOfGaussianFilter(Mat src, float sigma)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            double dMaxIm = double.MinValue;
            double dMinIm = double.MaxValue;
            Cv2.MinMaxLoc(src, out dMinIm, out dMaxIm);

            // Padding grows with sigma; sigma 1.5 gives (int)(4.5 + 1) = 5 pixels on the sides the
            // crop below skips.
            int size = (int)(3 * sigma + 1);

            Mat srcPadImage = BasicSmoothingFilters.PadImage(src, size, size);
            srcPadImage.ConvertTo(srcPadImage, MatType.CV_32FC1, 1.0, 0);

            Mat gaussianImage = new Mat(srcPadImage.Size(), srcPadImage.Type());
            var ksz = new Size(0, 0);
            // A zero kernel size lets OpenCV derive the Gaussian kernel size from sigma.
            Cv2.GaussianBlur(srcPadImage, gaussianImage, ksz, sigma, sigma, BorderTypes.Replicate);


            Mat logImage = new Mat(srcPadImage.Size(), srcPadImage.Type());
            Cv2.Laplacian(gaussianImage, logImage, srcPadImage.Type(), 1, 1, 0, BorderTypes.Replicate);
            // Taking the absolute value keeps both sides of each zero crossing as positive
            // response.
            logImage = Cv2.Abs(logImage);

            Rect rt = new Rect(size, size, src.Cols, src.Rows);
            // The crop starts at (size, size) to remove the padding and return the original frame.
            Mat tmpDst = new Mat(logImage, rt);


            // normalize
            double dMax = double.MinValue;
            double dMin = double.MaxValue;
            Cv2.MinMaxLoc(tmpDst, out dMin, out dMax);
            // Unlike the variance filters, the output range is [0, dMaxIm]; with dMaxIm 255, the
            // strongest response becomes 255 and the weakest becomes 0.
            Mat dst = (tmpDst - (Scalar)dMin) / (dMax - dMin) * dMaxIm;
            dst.ConvertTo(dst, src.Type(), 1.0, 0);

            return dst;
        }
        /// <summary>
        /// The difference of gaussian filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="sigma1">The sigma1</param>
        /// <param name="sigma2">The sigma2</param>
        /// <param name="clipNeg">If true, clip negative value</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat DifferenceOfGaussianFilter(Mat src, float sigma1, float sigma2, bool clipNeg = true)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            double dMaxIm = double.MinValue;
            double dMinIm = double.MaxValue;
            Cv2.MinMaxLoc(src, out dMinIm, out dMaxIm);

            // Padding uses the larger of 3·sigma1 and 3·sigma2; sigma1 1 and sigma2 2 give 3, then
            // 6.
            int size = (int)(3 * sigma1);
            if (size < (3 * sigma2))
            {
                size = (int)(3 * sigma2);
            }

            Mat srcPadImage = BasicSmoothingFilters.PadImage(src, size, size);
            srcPadImage.ConvertTo(srcPadImage, MatType.CV_32FC1, 1.0, 0);

            Mat gaussianImage1 = new Mat(srcPadImage.Rows, srcPadImage.Cols, MatType.CV_32FC1);
            var ksz = new Size(0, 0);
            Cv2.GaussianBlur(srcPadImage, gaussianImage1, ksz, sigma1, sigma1, BorderTypes.Replicate);

            Mat gaussianImage2 = new Mat(srcPadImage.Rows, srcPadImage.Cols, MatType.CV_32FC1);
            // The second blur runs on the first blurred image, not on the padded source, so the
            // two blurs are cascaded.
            Cv2.GaussianBlur(gaussianImage1, gaussianImage2, ksz, sigma2, sigma2, BorderTypes.Replicate);

            Mat dogImage = new Mat(srcPadImage.Size(), srcPadImage.Type());
            Mat tmpDog = new Mat(srcPadImage.Size(), srcPadImage.Type());
            // The difference is computed in float so negative values survive until clipNeg
            // decides.
            Cv2.Subtract(gaussianImage1, gaussianImage2, dogImage, null, (int)MatType.CV_32FC1);

            if (clipNeg == true)
            {
                Mat mask = Mat.Zeros(dogImage.Size(), dogImage.Type());
                // A per-pixel maximum against a zero image sets every negative difference to 0.
                Cv2.Max(dogImage, mask, tmpDog);
            }
            else
            {
                dogImage.CopyTo(tmpDog);
            }

            Rect rt = new Rect(size, size, src.Cols, src.Rows);
            Mat tmpDst = new Mat(tmpDog, rt);

            // normalize
            double dMax = double.MinValue;
            double dMin = double.MaxValue;
            Cv2.MinMaxLoc(tmpDst, out dMin, out dMax);
            // Rescales to [0, dMaxIm] as in LaplacianOfGaussianFilter, then converts to the input
            // type.
            Mat dst = (tmpDst - (Scalar)dMin) / (dMax - dMin) * dMaxIm;
            dst.ConvertTo(dst, src.Type(), 1.0, 0);
            return dst;
        }
        /// <summary>
        /// The sharpen by laplacian gaussian operator filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="sharpWeight">The sharpWeight</param>
        /// <param name="sigma">The sigma</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat SharpenByLaplacianFilter(Mat src, float sharpWeight, float sigma = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            double dMaxIm = double.MinValue;
            double dMinIm = double.MaxValue;
            Cv2.MinMaxLoc(src, out dMinIm, out dMaxIm);

            Mat dImg = new Mat();
            src.CopyTo(dImg);
            dImg.ConvertTo(dImg, MatType.CV_32FC1, 1.0, 0);

            // The float copy is mapped to [0,1] using the input range, so sharpWeight blends
            // quantities on a common scale.
            dImg = (dImg - (Scalar)dMinIm) / (dMaxIm - dMinIm);

            Mat sImg = new Mat(dImg.Rows, dImg.Cols, dImg.Type());
            Mat fImg = new Mat(dImg.Rows, dImg.Cols, dImg.Type());

            var ksz = new Size(0, 0);
            Cv2.GaussianBlur(dImg, sImg, ksz, sigma, sigma, BorderTypes.Replicate);
            // The Laplacian runs on the Gaussian-smoothed copy, so sigma sets how coarse the
            // sharpened detail is.
            Cv2.Laplacian(sImg, fImg, dImg.Type(), 1, 1, 0, BorderTypes.Replicate);

            // The result is a weighted blend, for example sharpWeight 0.3 gives 0.7·image -
            // 0.3·Laplacian; the Laplacian is negative at a bright peak, so subtracting it sharpens.
            Mat dstImg = (1 - sharpWeight) * dImg - sharpWeight * fImg;

            double dMax = double.MinValue;
            double dMin = double.MaxValue;
            Cv2.MinMaxLoc(dstImg, out dMin, out dMax);
            // The blend is rescaled to [0, dMaxIm] before conversion, which also absorbs values
            // pushed below 0 or above 1.
            Mat dst = (dstImg - (Scalar)dMin) / (dMax - dMin) * dMaxIm;
            dst.ConvertTo(dst, src.Type(), 1.0, 0);
            return dst;
        }
        /// <summary>
        /// The roberts edge filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static MagnitudeDirection RobertsEdgeFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat gImage = new Mat();
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);

            // Both maps start at zero, and only interior pixels are written below.
            Mat dRMagImg = new Mat(gImage.Size(), gImage.Type(), new Scalar(0));
            Mat dRDirImg = new Mat(gImage.Size(), gImage.Type(), new Scalar(0));
            // The loops start at 1 and stop one short of the last row and column, so the outer
            // frame stays 0, and the (rs+1, cs+1) reads stay in range.
            for (int rs = 1; rs < src.Rows - 1; rs++)
            {
                for (int cs = 1; cs < src.Cols - 1; cs++)
                {
                    float temp1 = gImage.Get<float>(rs, cs) - gImage.Get<float>(rs + 1, cs + 1);
                    float temp2 = gImage.Get<float>(rs, cs + 1) - gImage.Get<float>(rs + 1, cs);
                    // Diagonal differences; with 10 at (rs,cs), 4 at (rs+1,cs+1), 7 at (rs,cs+1)
                    // and 3 at (rs+1,cs), temp1 = 6, temp2 = 4 and the magnitude is √52 ≈ 7.21.
                    float tempM = (float)Math.Sqrt(Math.Pow(temp1, 2) + Math.Pow(temp2, 2));
                    dRMagImg.Set(rs, cs, tempM);
                    // atan2 returns (−π, π], so after subtracting 3π/4 the stored direction lies
                    // in (−7π/4, π/4].
                    dRDirImg.Set(rs, cs, (float)(Math.Atan2(temp2, temp1) - (Math.PI * 0.75)));
                }
            }

            return new MagnitudeDirection(dRMagImg, dRDirImg);
        }
        /// <summary>
        /// The kirsch edge filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static MagnitudeDirection KirschEdgeFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat gImage = new Mat();
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);
            // theta[i] is the direction reported when mask i (kirF[i]) gives the strongest
            // response.
            float[] theta = { (float)Math.PI / 2, (float)Math.PI / 4, 0, -(float)Math.PI / 4, -(float)Math.PI / 2, -(float)Math.PI / 4 * 3, (float)Math.PI, (float)Math.PI / 4 * 3 };
            Mat[] kirF = new Mat[8];

            // 1 filter
            float[] data1 = { 5, 5, 5, -3, 0, -3, -3, -3, -3 };
            // FromPixelData reads the nine values row-major into a 3×3 kernel. Filter2D applies it
            // as a correlation, so the kernel is not flipped. Each later mask moves the run of 5s
            // one place clockwise around the ring.
            Mat dKirschMask1 = Mat.FromPixelData(3, 3, gImage.Type(), data1);
            kirF[0] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[0], gImage.Type(), dKirschMask1, null, 0.0, BorderTypes.Replicate);

            // 2 filter
            float[] data2 = { -3, 5, 5, -3, 0, 5, -3, -3, -3 };
            Mat dKirschMask2 = Mat.FromPixelData(3, 3, gImage.Type(), data2);
            kirF[1] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[1], gImage.Type(), dKirschMask2, null, 0.0, BorderTypes.Replicate);

            // 3 filter
            float[] data3 = { -3, -3, 5, -3, 0, 5, -3, -3, 5 };
            Mat dKirschMask3 = Mat.FromPixelData(3, 3, gImage.Type(), data3);
            kirF[2] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[2], gImage.Type(), dKirschMask3, null, 0.0, BorderTypes.Replicate);

            // 4 filter
            float[] data4 = { -3, -3, -3, -3, 0, 5, -3, 5, 5 };
            Mat dKirschMask4 = Mat.FromPixelData(3, 3, gImage.Type(), data4);
            kirF[3] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[3], gImage.Type(), dKirschMask4, null, 0.0, BorderTypes.Replicate);

            // 5 filter
            float[] data5 = { -3, -3, -3, -3, 0, -3, 5, 5, 5 };
            Mat dKirschMask5 = Mat.FromPixelData(3, 3, gImage.Type(), data5);
            kirF[4] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[4], gImage.Type(), dKirschMask5, null, 0.0, BorderTypes.Replicate);

            //6 filter
            float[] data6 = { -3, -3, -3, 5, 0, -3, 5, 5, -3 };
            Mat dKirschMask6 = Mat.FromPixelData(3, 3, gImage.Type(), data6);
            kirF[5] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[5], gImage.Type(), dKirschMask6, null, 0.0, BorderTypes.Replicate);

            //7 filter
            float[] data7 = { 5, -3, -3, 5, 0, -3, 5, -3, -3 };
            Mat dKirschMask7 = Mat.FromPixelData(3, 3, gImage.Type(), data7);
            kirF[6] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[6], gImage.Type(), dKirschMask7, null, 0.0, BorderTypes.Replicate);

            //8 filter
            float[] data8 = { 5, 5, -3, 5, 0, -3, -3, -3, -3 };
            Mat dKirschMask8 = Mat.FromPixelData(3, 3, gImage.Type(), data8);
            kirF[7] = new Mat(gImage.Size(), gImage.Type());
            Cv2.Filter2D(gImage, kirF[7], gImage.Type(), dKirschMask8, null, 0.0, BorderTypes.Replicate);

            //find the maximum
            Mat dKirschMagImg = new Mat(gImage.Size(), gImage.Type());
            Mat dKirschDirImg = new Mat(gImage.Size(), MatType.CV_32FC1);
            // Holds the eight responses for one pixel.
            float[] f = new float[8];
            for (int rs = 0; rs < gImage.Rows; rs++)
            {
                for (int cs = 0; cs < gImage.Cols; cs++)
                {
                    for (int i = 0; i < f.Length; i++)
                    {
                        f[i] = kirF[i].Get<float>(rs, cs);
                    }

                    // The magnitude is the largest of the eight compass responses. Each mask sums
                    // to 0, so a flat region gives 0.
                    dKirschMagImg.Set(rs, cs, f.Max());

                    // Every mask that matches the maximum overwrites the direction, so on ties the
                    // highest index wins; a flat region ties all eight and gets theta[7] = 3π/4.
                    for (int i = 0; i < f.Length; i++)
                    {
                        if (f[i] == f.Max())
                        {
                            dKirschDirImg.Set(rs, cs, theta[i]);
                        }
                    }
                }
            }

            return new MagnitudeDirection(dKirschMagImg, dKirschDirImg);
        }
        /// <summary>
        /// The zero crossing edge filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="sigma">The sigma</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static MagnitudeDirection ZeroCrossingEdgeFilter(Mat src, float sigma = 3)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat gImage = new Mat();
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);

            Cv2.GaussianBlur(gImage, gImage, new Size(0, 0), 0.3, 0.3, BorderTypes.Replicate);
            // The gradient magnitude and direction come from a lightly blurred (sigma 0.3) copy,
            // kept separate from the heavier blur below.
            MagnitudeDirection db = SobelEdgeFilter(gImage);

            Mat dMag = db.Magnitude;

            // The float image is rebuilt from src, so the next blur starts from the unblurred gray
            // values.
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);

            Cv2.GaussianBlur(gImage, gImage, new Size(0, 0), sigma, sigma, BorderTypes.Replicate);
            Mat dzcImg = new Mat();

            Cv2.Laplacian(gImage, dzcImg, MatType.CV_32FC1, 1, 1, 0, BorderTypes.Reflect101);
            // The absolute Laplacian of the sigma-blurred image is small near its zero crossings.
            dzcImg = Cv2.Abs(dzcImg);

            Mat ss = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3), new Point(1, 1));

            Mat erodeImg = new Mat();
            // A 3×3 rectangular erosion replaces each pixel with the minimum of its neighbourhood,
            // widening the low values found near crossings.
            Cv2.Erode(dzcImg, erodeImg, ss, null, 1, BorderTypes.Constant);

            dzcImg = BasicUtilityFilters.GrayReverseImage(erodeImg);

            // The result of GrayReverseImage on the eroded map is weighted by the Sobel magnitude,
            // so pixels with a weak gradient stay weak.
            dzcImg = dzcImg.Mul(dMag, 1.0);

            // The weighted map is passed to LinearScaleFilterMinMax with the bounds 0 and 255.
            dzcImg = BasicUtilityFilters.LinearScaleFilterMinMax(dzcImg, 0, 255);

            // The direction is the Sobel direction from the lightly blurred image, not one taken
            // from the Laplacian.
            return new MagnitudeDirection(dzcImg, db.Direction);
        }
        /// <summary>
        /// The sobel edge filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static MagnitudeDirection SobelEdgeFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat gImage = new Mat();
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);
            Mat gx = new Mat();
            // A 3×3 Sobel derivative in x (and in y below) on the float image, with replicated
            // borders.
            Cv2.Sobel(gImage, gx, gImage.Type(), 1, 0, 3, 1.0, 0.0, BorderTypes.Replicate);
            Mat gx2 = new Mat();
            Cv2.Pow(gx, 2.0, gx2);
            Mat gy = new Mat();
            Cv2.Sobel(gImage, gy, gImage.Type(), 0, 1, 3, 1.0, 0.0, BorderTypes.Replicate);
            Mat gy2 = new Mat();
            Cv2.Pow(gy, 2.0, gy2);

            Mat gSobelMag = new Mat();
            // The magnitude is √(gx² + gy²); gx 3 and gy 4 give 5.
            Cv2.Sqrt((Mat)(gx2 + gy2), gSobelMag);
            gx2.Dispose();
            gy2.Dispose();

            Mat gSobelDir = new Mat(gSobelMag.Size(), MatType.CV_32FC1);
            for (int rc = 0; rc < gImage.Rows; rc++)
            {
                for (int cc = 0; cc < gImage.Cols; cc++)
                {
                    // atan2(gy, gx) gives the gradient angle in radians within (−π, π].
                    float tempG = (float)Math.Atan2(gy.Get<float>(rc, cc), gx.Get<float>(rc, cc));
                    gSobelDir.Set(rc, cc, tempG);
                }
            }

            // Only temporaries are disposed; the two returned maps belong to the caller.
            gImage.Dispose();
            gx.Dispose();
            gy.Dispose();

            return new MagnitudeDirection(gSobelMag, gSobelDir);
        }
        /// <summary>
        /// The sobel magnitude filter
        /// </summary>
        /// <param name="src">The image</param>
        /// <returns>Returns the image after the specified filter</returns>
        internal static Mat SobelEdgeMagFilter(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            Mat gImage = new Mat();
            src.ConvertTo(gImage, MatType.CV_32FC1, 1.0, 0);
            Mat gx = new Mat();
            Cv2.Sobel(gImage, gx, gImage.Type(), 1, 0, 3, 1.0, 0.0, BorderTypes.Replicate);
            Mat gx2 = new Mat();
            Cv2.Pow(gx, 2.0, gx2);
            Mat gy = new Mat();
            Cv2.Sobel(gImage, gy, gImage.Type(), 0, 1, 3, 1.0, 0.0, BorderTypes.Replicate);
            Mat gy2 = new Mat();
            Cv2.Pow(gy, 2.0, gy2);
            Mat gSobelMag = new Mat();
            // Same magnitude as SobelEdgeFilter, without the per-pixel direction loop.
            Cv2.Sqrt((Mat)(gx2 + gy2), gSobelMag);
            gx2.Dispose();
            gy2.Dispose();
            // Disposal of the float copy and both derivatives leaves only gSobelMag, which the
            // caller owns.
            gImage.Dispose();
            gx.Dispose();
            gy.Dispose();

            return gSobelMag;
        }

    }
}
