/*
 * Collects stateless OpenCV helpers that take and return Mat images. They cover cropping and
 * padding, channel conversion, forward and inverse FFT with amplitude and phase spectra,
 * connected-component labelling, centroids and colouring, distance transforms, gradients,
 * geometric warps, pixel-wise arithmetic and logic, image statistics and brightness normalization.
 * Many methods first pass the input through BasicSmoothingFilters.Img2Gray and compute in CV_32F,
 * converting back to a source type only where the code does so explicitly. The methods build on
 * each other: AmplitudePhaseSpectra calls ForwardFFT, AmplitudePhaseSpectra2Image ends in
 * InverseFFT, and the brightness routines chain ImageStatistics, MultiplyImages, DivideImages and
 * LinearScaleFilterMinMax. The class holds no fields, so calls share no state, but several methods
 * call ConvertTo on an argument in place and so change the caller's Mat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Holds only static methods and no fields. Each method allocates its own result Mats, and
    /// results built with new Mat(src, roi) share pixel memory with their source.
    /// </summary>
    static class BasicUtilityFilters
    {
        /// <summary>
        /// Returns a view, not a copy: new Mat(src, roi) shares src's pixels, so writing into the
        /// result changes src. The rectangle must lie inside src. For a 100-pixel-wide image,
        /// startX 10 and width 50 select columns 10 through 59.
        /// </summary>
        internal static Mat CropImage(Mat src, int startX, int startY, int width, int height)
        {
            Rect roi = new Rect(startX, startY, width, height);
            return new Mat(src, roi);
        }

        /// <summary>
        /// A negative val selects edge replication, so the default of -1 repeats the outermost rows
        /// and columns. Any val of 0 or more fills the border with a constant whose Scalar carries
        /// val in its first component. The output grows by padTop+padBottom rows and
        /// padLeft+padRight columns, and UnpadImage with the same four amounts reverses it.
        /// </summary>
        internal static Mat PadImage(Mat src, int padTop, int padBottom, int padLeft, int padRight, int val = -1)
        {
            Mat dst = new Mat();
            if (val < 0)
            {
                Cv2.CopyMakeBorder(src, dst, padTop, padBottom, padLeft, padRight, BorderTypes.Replicate,null);
            }
            else
            {
                Cv2.CopyMakeBorder(src, dst, padTop, padBottom, padLeft, padRight, BorderTypes.Constant, new Scalar(val));
            }
            return dst;
        }
        /// <summary>
        /// The conversion codes assume OpenCV's blue-green-red channel order. Inputs with one, two
        /// or more than four channels are copied unchanged, and a Mat reporting zero channels
        /// leaves the result as a new empty Mat.
        /// </summary>
        internal static Mat ColImg2Gray(Mat src)
        {
            Mat gray = new Mat();
            int numChanns = src.Channels();
            if (numChanns >= 1)
            {
                if (numChanns == 3)  //RGB image
                {
                    Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY, 0);
                }
                else if (numChanns == 4) //RGBA image
                {
                    Cv2.CvtColor(src, gray, ColorConversionCodes.BGRA2GRAY, 0);
                }
                else
                {
                    src.CopyTo(gray);
                }
            }
            return gray;
        }

        /// <summary>
        /// Reduces three- and four-channel input to one channel first, then expands that single
        /// channel into three equal channels, so the output holds one value per pixel repeated in
        /// BGR layout.
        /// </summary>
        internal static Mat Gray2ColImg(Mat src)
        {
            Mat col = new Mat();
            int numChanns = src.Channels();
            if (numChanns > 0)
            {
                if (numChanns == 3)  //RGB image
                {
                    Cv2.CvtColor(src, col, ColorConversionCodes.BGR2GRAY, 0);
                }
                else if (numChanns == 4) //RGBA image
                {
                    Cv2.CvtColor(src, col, ColorConversionCodes.BGRA2GRAY, 0);
                }
                else
                {
                    // ConvertTo with the source's own type acts as a copy here.
                    src.ConvertTo(col, src.Type());
                }
            }
            // GRAY2BGR needs a one-channel input, which the branches above arrange for three- and
            // four-channel sources. The single value is written into all three output channels.
            Cv2.CvtColor(col, col, ColorConversionCodes.GRAY2BGR, 0);
            return col;
        }

        /// <summary>
        /// Reverses PadImage given the same four amounts, and returns a view that shares src's
        /// pixels. For a 100×80 image with padY0 5, padY1 5, padX0 10 and padX1 10, the rectangle
        /// starts at (10, 5) and is 80 wide and 70 high.
        /// </summary>
        internal static Mat UnpadImage(Mat src, int padY0, int padY1, int padX0, int padX1)
        {
            Rect roi = new Rect(padX0, padY0, src.Width - (padX0+padX1), src.Height - (padY0 + padY1));
            return new Mat(src, roi);
        }

        /// <summary>
        /// Paints each label of an integer label image with a random colour, and label 0 with
        /// black. The colour table is indexed directly by label value, so it has max+1 entries: a
        /// largest label of 3 gives four colours. Random is created unseeded on each call, so
        /// colours usually differ between calls.
        /// </summary>
        internal static Mat Gray2ColComponent(Mat labelledImage)
        {
            Mat labelledInt = new Mat();
            labelledImage.ConvertTo(labelledInt, MatType.CV_32S);
            double min = double.MaxValue;
            double max = double.MinValue;
            Cv2.MinMaxLoc(labelledInt, out min, out max);
            // The largest label sets the table size, and the cast truncates a fractional maximum.
            int numLabels = (int)max;
            Mat dst = new Mat(labelledInt.Size(), MatType.CV_8UC3);

            Random rnd = new Random();
            List<Vec3b> colors = new List<Vec3b>();
            colors.Add(new Vec3b(0, 0, 0));
            for (int i = 1; i <= numLabels; i++)
            {
                // Next(1, 255) yields 1 to 254 per channel, so no label other than 0 gets pure
                // black.
                int r = rnd.Next(1, 255);
                int g = rnd.Next(1, 255);
                int b = rnd.Next(1, 255);
                colors.Add(new Vec3b((byte)r, (byte)g, (byte)b));
            }
            for (int i = 0; i < dst.Rows; i++)
            {
                for (int j = 0; j < dst.Cols; j++)
                {
                    int index = labelledInt.Get<int>(i, j);
                    // Values outside 0..max, in practice negative labels, fall back to black
                    // instead of indexing past the table.
                    if (index >= 0 && index <= max)
                    {
                        dst.Set<Vec3b>(i, j, colors[index]);
                    }
                    else
                    {
                        dst.Set<Vec3b>(i, j, colors[0]);
                    }
                }

            }
            return dst;
        }
        
        /// <summary>
        /// Computes the 2-D DFT of the Img2Gray result after zero-padding it to a dftSize×dftSize
        /// square. It returns the real and imaginary parts as separate CV_32F planes. The spectrum
        /// therefore has the padded size, not src's size, and InverseFFT returns an image of that
        /// padded size.
        /// </summary>
        internal static ComplexMat ForwardFFT(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            int dftSize = BasicSmoothingFilters.Power2Size(src);
            Mat roiImage = new Mat();
            src.CopyTo(roiImage);
            roiImage.ConvertTo(roiImage, MatType.CV_32F);
            // This allocation is replaced by the output of CopyMakeBorder below.
            Mat padded = new Mat(dftSize, dftSize, MatType.CV_32F);
            // Zeros are added only at the bottom and right, so original pixels keep their
            // coordinates. A 300-row, 200-column image with dftSize 512 gains 212 rows and 312
            // columns. dftSize must be at least as large as both dimensions, or the border amounts
            // turn negative.
            Cv2.CopyMakeBorder(roiImage, padded, 0, dftSize - src.Rows, 0, dftSize - src.Cols, BorderTypes.Constant, new Scalar(0));
            Mat[] planes = new Mat[2];
            Mat srcCopy = new Mat();
            padded.CopyTo(srcCopy);
            // The real plane is the padded image and the imaginary plane starts at zero, which
            // gives the two-channel layout that Dft takes as complex input.
            Mat[] srcPlanes = { srcCopy, Mat.Zeros(padded.Size(), MatType.CV_32FC1) };
            Mat complexMat = new Mat();

            //combine real and imaginary planes together
            Cv2.Merge(srcPlanes, complexMat);

            //apply FFT
            Cv2.Dft(complexMat, complexMat, DftFlags.ComplexOutput, 0);

            //separate real and imaginary planes again
            srcPlanes = Cv2.Split(complexMat);

            //crop to padded size
            srcPlanes[0] = new Mat(srcPlanes[0], new Rect(0, 0, padded.Cols, padded.Rows));
            srcPlanes[1] = new Mat(srcPlanes[1], new Rect(0, 0, padded.Cols, padded.Rows));
            // Clone gives each returned plane its own memory, independent of complexMat and of the
            // views created just above.
            planes[0] = srcPlanes[0].Clone();
            planes[1] = srcPlanes[1].Clone();
            return new ComplexMat(planes[0], planes[1]);
        }

        /// <summary>
        /// Merges the two planes and applies the inverse DFT with scaling by 1/(rows×cols), so
        /// ForwardFFT followed by InverseFFT reproduces the padded float input. Only the real plane
        /// is returned. The result keeps the padded square size, and cropping back to the source
        /// size is left to the caller, for example with CropImage.
        /// </summary>
        internal static Mat InverseFFT(ComplexMat src)
        {
            Mat[] srcPlanes = new Mat[2];
            srcPlanes[0] = src.Real;
            srcPlanes[1] = src.Imaginary;
            // ConvertTo on src.Real and src.Imaginary replaces the data of the caller's ComplexMat
            // planes when they are not already CV_32F.
            srcPlanes[0].ConvertTo(srcPlanes[0], MatType.CV_32F);
            srcPlanes[1].ConvertTo(srcPlanes[1], MatType.CV_32F);
            Mat complexMat = new Mat();

            //combine the two planes together
            Cv2.Merge(srcPlanes, complexMat);

            //apply inverse FFT
            Cv2.Idft(complexMat, complexMat, DftFlags.Scale, 0);

            //separate real and imaginary planes again
            Cv2.Split(complexMat, out srcPlanes);
            return srcPlanes[0];
        }

        /// <summary>
        /// Runs ForwardFFT on src and derives the per-bin magnitude sqrt(re²+im²) and phase
        /// Atan2(im, re). For example, re 3 and im 4 give magnitude 5 and phase about 0.927
        /// radians. Both outputs have the padded FFT size.
        /// </summary>
        internal static AmplitudePhase AmplitudePhaseSpectra(Mat src, bool rearrangeQuadrants = false, bool logScale = true, bool normalize = true)
        {
            Mat srcFloat = new Mat();
            src.ConvertTo(srcFloat, MatType.CV_32F);
            ComplexMat complexFFT = ForwardFFT(srcFloat);
            Mat squaredRealImg = new Mat();
            Cv2.Pow(complexFFT.Real, 2, squaredRealImg);
            Mat squaredImagImg = new Mat();
            Cv2.Pow(complexFFT.Imaginary, 2, squaredImagImg);
            Mat mag = new Mat();
            Cv2.Sqrt((Mat)(squaredRealImg + squaredImagImg), mag);
            // Quadrant rearrangement, with logScale passed through, happens before normalization,
            // so the [0,1] range applies to the rearranged magnitude.
            if (rearrangeQuadrants)
            {
                mag = BasicSmoothingFilters.RearrangeFFTQuadrants(mag, logScale);
            }
            if (normalize)
            {
                // Min-max normalization maps the smallest magnitude to 0 and the largest to 1,
                // which discards the absolute scale of the spectrum.
                Cv2.Normalize(mag, mag, 0, 1, NormTypes.MinMax);
            }
            Mat phase = new Mat(complexFFT.Real.Size(), complexFFT.Real.Type());
            // Phase comes from the unrearranged planes, in radians within [-π, π]. Math.Atan2(0,
            // 0) returns 0 for bins with no energy.
            for(int i=0; i<complexFFT.Real.Rows; i++)
            {
                for (int j = 0; j<complexFFT.Real.Cols; j++)
                {
                    float im = complexFFT.Imaginary.Get<float>(i, j);
                    float re = complexFFT.Real.Get<float>(i, j);
                    phase.Set<float>(i, j, (float)Math.Atan2(im,re));
                }
            }
            if (rearrangeQuadrants)
            {
                // The phase is rearranged with logScale false, so its angle values are moved but
                // not transformed.
                phase = BasicSmoothingFilters.RearrangeFFTQuadrants(phase, false);
            }
            return new AmplitudePhase(mag, phase);
        }

        /// <summary>
        /// Converts amplitude and phase back to real and imaginary planes by re = A·cos φ and im =
        /// A·sin φ, so amplitude 5 with phase 0.927 gives about 3 and 4. Bins stay where they are:
        /// spectra produced with rearrangeQuadrants true still have their quadrants swapped here.
        /// </summary>
        internal static ComplexMat InverseAmplitudePhaseSpectra(AmplitudePhase data)
        {
            Mat mag = data.Amplitude;
            Mat ph = data.Phase;
            // These in-place conversions change the caller's Amplitude and Phase Mats when they
            // are not already CV_32F.
            mag.ConvertTo(mag, MatType.CV_32F);
            ph.ConvertTo(ph, MatType.CV_32F);
            Mat fftR = new Mat(mag.Size(), MatType.CV_32F);
            Mat fftI = new Mat(mag.Size(), MatType.CV_32F);
            for (int i = 0; i < mag.Rows; i++)
            {
                for (int j = 0; j < mag.Cols; j++)
                {
                    float re = (float)(mag.Get<float>(i, j) * Math.Cos(ph.Get<float>(i, j)));
                    fftR.Set<float>(i, j, re);
                    float im = (float)(mag.Get<float>(i, j) * Math.Sin(ph.Get<float>(i, j)));
                    fftI.Set<float>(i, j, im);
                }
            }
            return new ComplexMat(fftR,fftI);
        }

        /// <summary>
        /// Performs the same polar-to-Cartesian step as InverseAmplitudePhaseSpectra and then runs
        /// InverseFFT, returning the real part at the padded FFT size.
        /// </summary>
        internal static Mat AmplitudePhaseSpectra2Image(AmplitudePhase data)
        {
            Mat mag = data.Amplitude;
            Mat ph = data.Phase;
            mag.ConvertTo(mag, MatType.CV_32F);
            ph.ConvertTo(ph, MatType.CV_32F);
            Mat fftR = new Mat(mag.Size(), MatType.CV_32F);
            Mat fftI = new Mat(mag.Size(), MatType.CV_32F);
            for (int i = 0; i < mag.Rows; i++)
            {
                for (int j = 0; j < mag.Cols; j++)
                {
                    float re = (float)(mag.Get<float>(i, j) * Math.Cos(ph.Get<float>(i, j)));
                    fftR.Set<float>(i, j, re);
                    float im = (float)(mag.Get<float>(i, j) * Math.Sin(ph.Get<float>(i, j)));
                    fftI.Set<float>(i, j, im);
                }
            }
            
            return InverseFFT(new ComplexMat(fftR, fftI));
        }

        /// <summary>
        /// Works on the Img2Gray result, so the output has whatever channel count that call leaves.
        /// </summary>
        internal static Mat GrayReverseImage(Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            double min = double.MinValue;
            double max = double.MaxValue;
            // The result is max - src. For example, with a maximum of 200, a pixel of 50 becomes
            // 150.
            Cv2.MinMaxLoc(src, out min, out max);
            Mat reverse = ((Scalar)max - src);
            // Every pixel is at most max, so max − src is never negative. A pixel equal to the
            // minimum becomes max − min, and the conversion keeps the converted image's type.
            reverse.ConvertTo(reverse, src.Type());
            return reverse;
        }

        /// <summary>
        /// Returns one unweighted centroid per label that has pixels, truncated to whole pixels.
        /// Pixels at x 2, 3 and 4 on row 5 give (3, 5), while x 2 and 3 give x 2, since 2.5
        /// truncates. Element 0 is the placeholder (-1, -1), and labels without pixels are skipped,
        /// so array positions match label values only when labels run without gaps.
        /// </summary>
        internal static Point[] GetObjectCenters(Mat labelledImg)
        {
            // Converts the caller's Mat in place, so the caller's label image is CV_32S
            // afterwards.
            labelledImg.ConvertTo(labelledImg, MatType.CV_32S);
            double min = double.MaxValue;
            double max = double.MinValue;
            // numLabels is the largest label value.
            Cv2.MinMaxLoc(labelledImg, out min, out max);
            int numLabels = (int)max;
            // The arrays are sized numLabels+1 so each label value indexes its own slot. Slot 0
            // stays empty because background pixels are skipped below.
            double[] xsum = new double[numLabels + 1];
            double[] ysum = new double[numLabels + 1];
            double[] labelCnt = new double[numLabels + 1];
            List<Point> points = new List<Point>();
            points.Add(new Point(-1, -1));
            for (int j = 0; j < labelledImg.Rows; j++)
            {
                for (int i = 0; i < labelledImg.Cols; i++)
                {
                    int ind = labelledImg.Get<int>(j, i);
                    // Only labels 1..numLabels are summed; 0 and negative values are treated as
                    // background.
                    if (ind > 0 && ind <= numLabels)
                    {
                        labelCnt[ind]++;
                        xsum[ind] += i;
                        ysum[ind] += j;
                    }
                }
            }
            Mat img = Mat.Zeros(labelledImg.Size(), MatType.CV_8U);
            for (int i = 1; i < labelCnt.Length; i++)
            {
                if (labelCnt[i] > 0)
                {
                    xsum[i] = xsum[i] / labelCnt[i];
                    ysum[i] = ysum[i] / labelCnt[i];
                    points.Add(new Point((int)xsum[i], (int)ysum[i]));
                    img.Set<byte>((int)ysum[i], (int)xsum[i], 255);
                }
            }
            return points.ToArray();
        }

        /// <summary>
        /// Works like GetObjectCenters, but each pixel counts by its intensity in src, which gives
        /// an intensity-weighted centre. Pixels at x 0 with weight 1 and x 3 with weight 2 give
        /// (0·1+3·2)/3 = 2. src must have the same rows and columns as labelledImg. It is read as
        /// float from a copy, so src itself is not changed, while labelledImg is converted in place
        /// to CV_32S.
        /// </summary>
        internal static Point[] GetWeightedObjectCenters(Mat labelledImg, Mat src)
        {
            labelledImg.ConvertTo(labelledImg, MatType.CV_32S);
            Mat original = new Mat();
            src.CopyTo(original);
            original.ConvertTo(original, MatType.CV_32F);
            double min = double.MaxValue;
            double max = double.MinValue;
            Cv2.MinMaxLoc(labelledImg, out min, out max);
            int numLabels = (int)max;
            double[] xcom = new double[numLabels + 1];
            double[] ycom = new double[numLabels + 1];
            double[] weights = new double[numLabels + 1];
            List<Point> points = new List<Point>();
            points.Add(new Point(-1, -1));
            for (int i = 0; i < labelledImg.Rows; i++)
            {
                for (int j = 0; j < labelledImg.Cols; j++)
                {
                    int ind = labelledImg.Get<int>(i, j);
                    if (ind > 0 && ind <= numLabels)
                    {
                        weights[ind] += original.Get<float>(i, j);
                        xcom[ind] += j * original.Get<float>(i, j);
                        ycom[ind] += i * original.Get<float>(i, j);
                    }
                }
            }
            Mat img = Mat.Zeros(labelledImg.Size(), MatType.CV_8U);
            for (int i = 1; i < weights.Length; i++)
            {
                // Labels whose total weight is zero or negative, such as regions that are all
                // black in src, are left out of the result.
                if (weights[i] > 0)
                {
                    xcom[i] = xcom[i] / weights[i];
                    ycom[i] = ycom[i] / weights[i];
                    points.Add(new Point((int)xcom[i], (int)ycom[i]));
                    img.Set<byte>((int)ycom[i], (int)xcom[i], 255);
                }
            }
            return points.ToArray();
        }

        /// <summary>
        /// Stretches the image linearly so its minimum maps to 0 and its maximum to 2^bits − 1,
        /// with bits taken from GetBitsPerPixel. With 8 bits, min 50 and max 150, a pixel of 100
        /// maps to 255·0.5 = 127.5 before it is stored in the image's own type.
        /// </summary>
        internal static Mat LinearScaleFilter (Mat src)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            int bits = BasicSmoothingFilters.GetBitsPerPixel(src);
            double scaleMax = (Math.Pow(2, bits) - 1);
            double min = double.MaxValue;
            double max = double.MinValue;
            Cv2.MinMaxLoc(src, out min, out max);
            return (Mat)(scaleMax * ((src - (Scalar)min) / (max - min)));
        }

        /// <summary>
        /// Extension method that maps the image's range [min, max] linearly onto [minVal, maxVal].
        /// It computes in CV_32F and converts back to the Img2Gray result's type, which rounds and
        /// saturates for integer types. For an 8-bit image with min 10 and max 20, minVal 0 and
        /// maxVal 255, a pixel of 15 gives 127.5 and is stored as 128.
        /// </summary>
        internal static Mat LinearScaleFilterMinMax (this Mat src, float minVal, float maxVal)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            double min = double.MaxValue;
            double max = double.MinValue;
            Cv2.MinMaxLoc(src, out min, out max);
            Mat src1 = new Mat();
            src.ConvertTo(src1, MatType.CV_32F);
            Mat sc = (Mat)((Scalar)minVal + (maxVal - minVal) * ((src1 - (Scalar)min) / (max - min)));
            Mat src2 = new Mat();
            sc.ConvertTo(src2, src.Type());
            // The float intermediates are released here because only src2 leaves the method.
            src1.Dispose();
            sc.Dispose();
            return src2;
        }

        /// <summary>
        /// Works on a copy converted to 8-bit. Each nonzero pixel receives its L2 distance to the
        /// nearest zero pixel, computed with the 3×3 approximation mask, and the result is CV_32F.
        /// </summary>
        internal static Mat DistanceTransform(Mat binaryImage)
        {
            Mat img = new Mat();
            binaryImage.CopyTo(img);
            img = BasicSmoothingFilters.Img2Gray(img);
            Mat binary = new Mat();
            img.ConvertTo(binary, MatType.CV_8U);
            // DistanceTransform reallocates its output as CV_32F, so the type given here does not
            // carry over.
            Mat distTransform = new Mat(binary.Size(), binary.Type());
            Cv2.DistanceTransform(binary, distTransform, DistanceTypes.L2, DistanceTransformMasks.Mask3);
            return distTransform;
        }

        /// <summary>
        /// Clears to 0 every pixel flagged nonzero by GetBinaryBoundary before thresholding at 0.
        /// Distances are therefore measured to those cleared pixels as well as to the zero-valued
        /// background, which keeps touching labels apart in the map.
        /// </summary>
        internal static Mat DistanceTransformLabelledImage(Mat src)
        {

            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_32S);
            double min = double.MinValue;
            double max = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);
            Mat sm = BasicSmoothingFilters.GetBinaryBoundary(src);
            for (int i = 0; i < src.Rows; i++)
            {
                for (int j = 0; j < src.Cols; j++)
                {
                    if (sm.Get<byte>(i, j) > 0)
                    {
                        src.Set<int>(i, j, 0);
                    }
                }
            }
            // DistanceTransform needs an 8-bit single-channel input, so the threshold result must
            // come in that form.
            Mat binary = BasicThresholdingFilters.ThresholdingAtThresh(src, 0);
            Mat distTransform = new Mat(src.Size(), MatType.CV_32F);
            Cv2.DistanceTransform(binary, distTransform, DistanceTypes.L2, DistanceTransformMasks.Mask3);
            return distTransform;
        }

        /// <summary>
        /// Estimates gradients by central differences taken scale pixels apart, without dividing by
        /// the spacing. With left 10, right 30 and equal up and down values, dx is 10 − 30 = −20
        /// and dy is 0, giving magnitude 20 and direction π. Both outputs are CV_32F with the
        /// input's size.
        /// </summary>
        internal static MagnitudeDirection GradientImage(Mat src, int scale = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat f = new Mat();
            src.ConvertTo(f, MatType.CV_32F);
            Mat mag = new Mat(f.Size(), MatType.CV_32F, new Scalar(0));
            Mat phase = new Mat(f.Size(), MatType.CV_32F, new Scalar(0));
            // A border of width "scale" stays 0 in mag and phase.
            for (int i = scale; i < f.Rows - scale; i++)
            {
                for (int j = scale; j < f.Cols - scale; j++)
                {
                    // dy is the upper sample minus the lower one and dx is the left sample minus
                    // the right one; the magnitude is sqrt(dy²+dx²).
                    float magnitude = (float)(Math.Sqrt(Math.Pow(f.Get<float>(i - scale, j) - f.Get<float>(i + scale, j), 2) + Math.Pow(f.Get<float>(i, j - scale) - f.Get<float>(i, j + scale), 2)));
                    mag.Set<float>(i, j, magnitude);

                    // Atan2(dy, dx) yields angles in radians within [-π, π], with dy as the first
                    // argument.
                    float angle = (float)Math.Atan2(f.Get<float>(i - scale, j) - f.Get<float>(i + scale, j), f.Get<float>(i, j - scale) - f.Get<float>(i, j + scale));
                    phase.Set<float>(i, j, angle);
                }
            }
            return new MagnitudeDirection(mag, phase);
        }

        /// <summary>
        /// Labels 8-connected foreground regions, with label 0 for the background. The final
        /// conversion to CV_8U saturates, so every label above 255 becomes 255 and merges with
        /// label 255.
        /// </summary>
        internal static Mat ComponentLabeling(Mat binaryImg)
        {
            binaryImg = BasicSmoothingFilters.Img2Gray(binaryImg);
            binaryImg.ConvertTo(binaryImg, MatType.CV_8U);
            Mat labelled = new Mat();
            Cv2.ConnectedComponents(binaryImg, labelled, PixelConnectivity.Connectivity8, MatType.CV_16U); //MatType.CV_16U restricts up to 65,535 different labels in an image
            labelled.ConvertTo(labelled, MatType.CV_8U);
            return labelled;
        }

        /// <summary>
        /// Labels objects by scanning rows top to bottom and columns left to right. Each pixel that
        /// is still nonzero in the working copy img when the scan reaches it gets the next label
        /// and is handed to GrowLabel2D, which receives both img and the label image by ref. The
        /// first object met in scan order gets label 1.
        /// </summary>
        internal static Mat LabelObjects(Mat binaryImg)
        {
            // The input is stretched to 0..255 first, so its lowest value becomes background 0,
            // and a 0/1 mask becomes 0/255.
            binaryImg = LinearScaleFilterMinMax(binaryImg, 0.0f, 255.0f);
            binaryImg.ConvertTo(binaryImg, MatType.CV_8U);
            Mat img = new Mat();
            binaryImg.CopyTo(img);
            Mat labelledImg = Mat.Zeros(binaryImg.Size(), MatType.CV_32S);
            int ind = 0;
            for (int i = 0; i < img.Rows; i++)
            {
                for (int j = 0; j < img.Cols; j++)
                {
                    if (img.Get<byte>(i, j) > 0)
                    {
                        ind++;
                        labelledImg.Set<int>(i, j, ind);
                        BasicSmoothingFilters.GrowLabel2D(ref img, ref labelledImg, ind, j, i);
                    }
                }
            }
            return labelledImg;
        }
        /// <summary>
        /// Filtering out blobs in the binary image according to the range of size
        /// </summary>
        /// <param name="binaryImg">single channel binary image</param>
        /// <param name="sizeMin">lower limt of the size</param>
        /// <param name="sizeMax">upper limit of the size</param>
        /// <returns>binary image</returns>
        internal static Mat SizeFiltering(Mat binaryImg, int sizeMin, int sizeMax)
        {
            // A component is kept when its pixel count lies in [sizeMin, sizeMax], inclusive at
            // both ends, and is cleared otherwise. With sizeMin 10 and sizeMax 100, a 5-pixel blob
            // is removed and a 100-pixel blob stays.
            binaryImg = BasicSmoothingFilters.Img2Gray(binaryImg);
            Mat labelledImg = new Mat(binaryImg.Size(), MatType.CV_16U);
            Cv2.ConnectedComponents(binaryImg, labelledImg, PixelConnectivity.Connectivity8, MatType.CV_16U); //MatType.CV_16U restricts up to 65,535 different labels in an image
            // hist is indexed by label, so hist[layer] serves as the pixel count of component
            // layer.
            int[] hist = BasicSmoothingFilters.MyHistogram(labelledImg);
            for (int i = 0; i < binaryImg.Rows; i++)
            {
                for (int j = 0; j < binaryImg.Cols; j++)
                {
                    int layer = labelledImg.Get<short>(i, j);
                    // Background pixels, label 0, are never changed.
                    if (layer > 0)
                    {
                        if (hist[layer] < sizeMin || hist[layer] > sizeMax)
                        {
                            binaryImg.Set<byte>(i, j, 0);
                        }
                    }
                }
            }
            return binaryImg;
        }
        
       /// <summary>
       /// Shifts the image right by offsetX and down by offsetY; negative offsets move it left or
       /// up. Areas uncovered by the shift are filled with 0.
       /// </summary>
       internal static Mat TranslateImage(Mat src, int offsetX, int offsetY)
        {
            src = BasicSmoothingFilters.Img2Gray(src);

            float[] m = { 1, 0, offsetX, 0, 1, offsetY };
            // The 2×3 affine matrix [1 0 offsetX; 0 1 offsetY] maps (x, y) to (x+offsetX,
            // y+offsetY), so offsets 5 and −3 send (10, 10) to (15, 7).
            Mat transformationMatrix = Mat.FromPixelData(2, 3, MatType.CV_32F, m, 0);

            Mat dst = new Mat();
            // dst is still empty, so dst.Size() is 0×0 and WarpAffine falls back to the source
            // size. The output keeps src's dimensions, and content moved past the edge is lost.
            Cv2.WarpAffine(src, dst, transformationMatrix, dst.Size());
            return dst;
        }
        /// <summary>
        /// Scales the input to a new grid with user-specified scale factors by interpolating the pixel values from the original grid.
        /// </summary>
        /// <param name="src">the input image on any multi-channel data type</param>
        /// <param name="scaleX">scale factor on X-axis</param>
        /// <param name="scaleY">scale factor on Y-axis</param>
        /// <returns>the scaled image. The output image always has the same datatype as the input image.
        /// For downsizing (e.g. when scale factors are less than 1), it is recommended to use the area averaging (inter_area) method for best result.
        /// For upscaling (usually when the scale factors are greater than 1), the bicubic interpolation is preferred.
        /// This function uses the fast inter_nearest interpolation.</returns>
        internal static Mat ResizeImage(Mat src, float scaleX, float scaleY)
        {
            // The target size truncates scale × dimension, so scaleX 0.5 on 101 columns gives 50.
            // When that size is nonzero, OpenCV derives the actual factors from it, and scaleX and
            // scaleY matter only through that size.
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat resized = new Mat();
            Cv2.Resize(src, resized, new Size( (int)(scaleX * src.Cols),(int)( scaleY * src.Rows)), scaleX, scaleY, InterpolationFlags.Nearest);
            return resized;
        }
        /// <summary>
        /// grid is resampled at a user-specified size.
        /// </summary>
        /// <param name="src">the input image on any multi-channel data type</param>
        /// <param name="newWidth">number of columns of the new image</param>
        /// <param name="newHeight">number of rows of the new image</param>
        /// <returns>the new image.</returns>
        internal static Mat ResizeImage(Mat src, int newWidth, int newHeight)
        {
            // Passing 0 for both scale factors tells Resize to take them from the requested size.
            // Nearest-neighbour sampling copies existing pixel values without blending them.
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat resized = new Mat();
            Cv2.Resize(src, resized, new Size(newWidth, newHeight), 0, 0, InterpolationFlags.Nearest);
            return resized;
        }
        /// <summary>
        /// rotate the image around the center of the image with a user-specified angle
        /// </summary>
        /// <param name="src">the input image</param>
        /// <param name="theta">angle of rotation in degree</param>
        /// <returns>the rotated image</returns>
        internal static Mat RotateImage(Mat src, float theta)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            // The centre uses integer halves, so a 101-column image rotates about x 50. In OpenCV
            // a positive theta turns the image counter-clockwise, and scale 1 keeps the content's
            // size.
            Mat TransformationMatrix = Cv2.GetRotationMatrix2D(new Point2f(src.Cols / 2, src.Rows / 2),theta,1);

            Mat dst = new Mat();
            // As in TranslateImage, the empty dst size makes the output the same size as src, so
            // rotated corners are cut off and uncovered areas are 0.
            Cv2.WarpAffine(src, dst, TransformationMatrix,dst.Size());
            return dst;
        }

        /// <summary>
        /// Subtracts src2 from src1 in CV_32F after zero-padding each converted image at the bottom
        /// and right to the common size. It then clamps negatives to 0 and returns a result with
        /// src1's size and type. With src1 at 10×10 and src2 at 20 columns by 5 rows, both are
        /// padded to 20×10 and the result is cropped back to 10×10.
        /// </summary>
        internal static Mat SubtractImageClipNegative(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            bool flag1 = false, flag2 = false;
            int maxCol = src1.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = src1.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcx = new Mat(), srcy = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(srcy, MatType.CV_32F);
            Mat dst;
            int PadX, PadY;
            // flag1 and flag2 start false, so both padding blocks run, and each flag records
            // whether its image was padded.
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag1 = true;
                    Cv2.CopyMakeBorder(srcx,srcx, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy, srcy, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            // Where src2 was padded, src1 minus 0 keeps src1's value.
            dst = srcx - srcy;
            for(int x=0; x<dst.Rows; x++)
            {
                for(int y=0; y<dst.Cols; y++)
                {
                    // Clamping in float matters for signed and floating src1 types, which would
                    // otherwise keep negative results through the final conversion.
                    if (dst.Get<float>(x, y) < 0f)
                    {
                        dst.Set<float>(x, y, 0f);
                    }
                }
            }
            Mat retVal = new Mat();
            // When src1 was padded, the common size exceeds src1's, so the result is cropped to
            // its top-left src1-sized region. Otherwise src1 already holds both maxima and dst has
            // src1's size.
            if (flag1)
            {
                Rect roiX = new Rect(0, 0, src1.Cols, src1.Rows);
                retVal = new Mat(dst, roiX);
                retVal.ConvertTo(retVal, src1.Type());
            }
            else
            {
                dst.ConvertTo(retVal, src1.Type());
            }
            
            return retVal;
        }

        /// <summary>
        /// Uses the same padding and cropping as SubtractImageClipNegative but without the clamp,
        /// so negative differences survive only if src1's type can hold them. For an 8-bit src1, 50
        /// − 80 gives −30, and the final conversion saturates it to 0.
        /// </summary>
        internal static Mat SubtractImage(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            bool flag1 = false, flag2 = false;
            int maxCol = src1.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = src1.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcx = new Mat(), srcy = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(srcy, MatType.CV_32F);
            Mat dst;
            int PadX, PadY;
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag1 = true;
                    Cv2.CopyMakeBorder(srcx, srcx, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy, srcy, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            dst = srcx - srcy;
            Mat retVal = new Mat();
            if (flag1)
            {
                Rect roiX = new Rect(0, 0, src1.Cols, src1.Rows);
                retVal = new Mat(dst, roiX);
                retVal.ConvertTo(retVal, src1.Type());
            }
            else
            {
                dst.ConvertTo(retVal, src1.Type());
            }
            
            return retVal;
        }

        /// <summary>
        /// Adds two images after zero-padding each at the bottom and right to the larger rows and
        /// columns of the two. The result stays CV_32F at that common size and is not cropped.
        /// Adding a 10×10 image and a 20-column by 5-row image gives 20×10, where areas covered by
        /// only one image hold that image's values.
        /// </summary>
        internal static Mat AddImages(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            Mat srcx = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(src2, MatType.CV_32F);
            // flag1 is a constant false, so the first padding block always runs.
            const bool flag1 = false;
            bool flag2 = false;
            int maxCol = srcx.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = srcx.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcy = new Mat();
            src2.ConvertTo(srcy, MatType.CV_32F);
            int PadX, PadY;
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    Cv2.CopyMakeBorder(srcx,srcx, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy,srcy, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            srcx = srcx + srcy;
            return srcx;
        }

        /// <summary>
        /// Averages two images with the same zero padding as AddImages and returns CV_32F at the
        /// common size. Where only one image has pixels, the padded zero halves the value, so 100
        /// becomes 50.
        /// </summary>
        internal static Mat AverageImages(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            Mat srcx = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(src2, MatType.CV_32F);
            const bool flag1 = false;
            bool flag2 = false;
            int maxCol = srcx.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = srcx.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcy = new Mat();
            src2.ConvertTo(srcy, MatType.CV_32F);
            int PadX, PadY;
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    Cv2.CopyMakeBorder(srcx, srcx, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy, srcy, 0, PadY, 0, PadX, BorderTypes.Constant);
                }
            }
            srcx = (srcx + srcy) / 2;
            return srcx;
        }

        /// <summary>
        /// Applies one element-wise operation to a CV_32F copy of src, which is not passed through
        /// Img2Gray here. The if statements are independent, and the branch matching operate sets
        /// dst; a value matching none returns the float copy unchanged.
        /// </summary>
        internal static Mat ScalarMathOperations(Mat src, float scalarVal, MathOperations operate)
        {
            Mat dst = new Mat();
            Mat sourceAsFloat = new Mat();
            src.ConvertTo(sourceAsFloat, MatType.CV_32F);
            sourceAsFloat.CopyTo(dst);
            if(operate == MathOperations.Add)
            {
                dst = sourceAsFloat + (Scalar)scalarVal;
            }
            if (operate == MathOperations.Subtract)
            {
                dst = sourceAsFloat - (Scalar)scalarVal;
            }
            if (operate == MathOperations.Multiply)
            {
                dst = sourceAsFloat * scalarVal;
            }
            if (operate == MathOperations.Divide)
            {
                dst = sourceAsFloat / scalarVal;
            }
            if (operate == MathOperations.Power)
            {
                Cv2.Pow(sourceAsFloat, scalarVal, dst);
            }
            if (operate == MathOperations.Exp)
            {
                Cv2.Exp(sourceAsFloat, dst);
            }
            if (operate == MathOperations.Log)
            {
                Cv2.Log(sourceAsFloat, dst);
            }
            if (operate == MathOperations.Reciprocal)
            {
                dst = 1/sourceAsFloat;
            }
            if (operate == MathOperations.ReverseMinMax)
            {
                // ReverseMinMax goes through GrayReverseImage, so each pixel becomes max − pixel.
                dst = GrayReverseImage(sourceAsFloat);
            }
            if (operate == MathOperations.ClipBelow)
            {
                // The threshold mask is divided by its own maximum, so a 0/255 mask becomes 0/1.
                // Multiplying by it sets pixels where the mask is 0 to 0 and leaves the others
                // unchanged.
                Mat bin = BasicThresholdingFilters.ThresholdingAtThresh(sourceAsFloat, scalarVal);
                double min = double.MaxValue;
                double max = double.MinValue;
                Cv2.MinMaxLoc(bin, out min, out max);
                bin = bin / (float)max;
                bin.ConvertTo(bin, MatType.CV_32F);
                dst = (Mat)sourceAsFloat.Mul(bin, 1);
            }
            if (operate == MathOperations.ClipAbove)
            {
                Mat bin = BasicThresholdingFilters.ThresholdingAtThresh(sourceAsFloat, scalarVal);
                // Reversing the mask with max − value swaps its zero and nonzero regions, so this
                // branch zeroes the pixels that ClipBelow keeps and keeps the rest.
                bin = GrayReverseImage(bin);
                double min = double.MaxValue;
                double max = double.MinValue;
                Cv2.MinMaxLoc(bin, out min, out max);
                bin = bin / (float)max;
                bin.ConvertTo(bin, MatType.CV_32F);
                dst = (Mat)sourceAsFloat.Mul(bin, 1);
            }
            
            return dst;
        }

        /// <summary>
        /// Computes one statistic from a CV_32F copy of src. MinMaxLoc runs for every statistic and
        /// needs a single-channel image, so src must have one channel. The dispersion statistics
        /// divide by N − 1, where N is rows × cols.
        /// </summary>
        internal static float ImageStatistics(Mat src, ImageStat operate)
        {
            float retVal = 0f;
            Mat dst = new Mat();
            Mat sourceAsFloat = new Mat();
            src.ConvertTo(sourceAsFloat, MatType.CV_32F);
            src.CopyTo(dst);
            double min = double.MinValue;
            double max = double.MaxValue;
            Cv2.MinMaxLoc(sourceAsFloat, out min, out max);
            if (operate == ImageStat.Max)
            {
                retVal = (float)max;
            }
            if (operate == ImageStat.Min)
            {
                retVal = (float)min;
            }
            if (operate == ImageStat.Mean)
            {
                retVal = (float)sourceAsFloat.Mean();
            }
            if(operate == ImageStat.Median)
            {
                // Copies all pixels into an array and sorts it. An odd count takes the middle
                // value, and an even count averages the two middle values, so 1, 3, 5, 7 gives
                // (3+5)/2 = 4.
                float[] sortedPixels = new float[sourceAsFloat.Rows * sourceAsFloat.Cols];
                for (int i = 0; i < sourceAsFloat.Rows; i++)
                {
                    for (int j = 0; j < sourceAsFloat.Cols; j++)
                    {
                        sortedPixels[i * sourceAsFloat.Cols + j] = sourceAsFloat.Get<float>(i, j);
                    }
                }
                Array.Sort(sortedPixels);
                if (sortedPixels.Length % 2 != 0)
                {
                    retVal = sortedPixels[sortedPixels.Length / 2];
                }
                else
                {
                    retVal = (sortedPixels[sortedPixels.Length / 2 - 1] + sortedPixels[sortedPixels.Length / 2]) / 2;
                }
            }
            if (operate == ImageStat.Mode)
            {
                // Works on histogram bin indices. The highest count wins and ties are averaged, so
                // equal peaks at bins 10 and 20 give 15.
                int[] hist = BasicSmoothingFilters.MyHistogram(sourceAsFloat);
                int mx = hist.Max();
                List<int> ones = new List<int>();
                for (int i = 0; i < hist.Length; i++)
                {
                    if (hist[i] == mx)
                    {
                        ones.Add(i);
                    }
                }
                retVal = (float)ones.Average();
            }
            if (operate == ImageStat.StandardDev)
            {
                // The sum of x² − mean² over all pixels equals the sum of squared deviations,
                // which is divided by N − 1. Pixels 1 and 3 give mean 2, a sum of (1−4)+(9−4) = 2,
                // variance 2/1 = 2 and deviation √2.
                float mn = (float)sourceAsFloat.Mean();
                retVal = (float)Math.Sqrt((float)((Mat)(sourceAsFloat.Mul(sourceAsFloat, 1) - (Scalar)(mn * mn))).Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1));
            }
            if (operate == ImageStat.Variance)
            {
                float mn = (float)sourceAsFloat.Mean();
                // Uses the same sum as StandardDev without the square root, so pixels 1 and 3 give
                // 2.
                retVal = (float)((Mat)(sourceAsFloat.Mul(sourceAsFloat, 1) - (Scalar)(mn * mn))).Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1);
            }
            if (operate == ImageStat.Sum)
            {
                retVal = (float)sourceAsFloat.Sum();
            }
            if (operate == ImageStat.MeanAbsoluteDev)
            {
                // Divides the sum of absolute deviations from the mean by N − 1, so pixels 1 and 3
                // give (1+1)/1 = 2.
                float mn = (float)sourceAsFloat.Mean();

                retVal = (float)((Mat)Cv2.Abs((Mat)(sourceAsFloat - (Scalar)mn))).Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1);
            }
            if (operate == ImageStat.Skewness)//Fisher's moment coefficient of skewness
            {
                // Standardizes each pixel with the sample deviation computed as in StandardDev,
                // cubes it and divides the sum by N − 1.
                float mn = (float)sourceAsFloat.Mean();
                Mat squareDiff = sourceAsFloat.Mul(sourceAsFloat, 1);
                squareDiff -= (Scalar)(mn * mn);
                float std = (float)Math.Sqrt((float)squareDiff.Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1));
                squareDiff = (sourceAsFloat - (Scalar)mn) / std;
                Cv2.Pow(squareDiff, 3, squareDiff);
                retVal = (float)squareDiff.Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1);
            }
            if (operate == ImageStat.Kurtosis)
            {
                // Applies the same standardization as Skewness with the fourth power. No 3 is
                // subtracted afterwards.
                float mn = (float)sourceAsFloat.Mean();
                Mat squareDiff = sourceAsFloat.Mul(sourceAsFloat, 1);
                squareDiff -= (Scalar)(mn * mn);
                float std = (float)Math.Sqrt((float)squareDiff.Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1));
                squareDiff = (sourceAsFloat - (Scalar)mn) / std;
                Cv2.Pow(squareDiff, 4, squareDiff);
                retVal = (float)squareDiff.Sum() / (sourceAsFloat.Cols * sourceAsFloat.Rows - 1);
            }
            if (operate == ImageStat.Entropy)
            {
                // Gives entropy in bits over histogram bins, where each bin's share p adds −p·log2
                // p. Empty bins give log of 0, which is infinite and skipped. Two equally filled
                // bins give 1.
                int[] hist = BasicSmoothingFilters.MyHistogram(sourceAsFloat);
                double numPix = hist.Sum();
                double[] prob = new double[hist.Length];
                for (int i = 0; i < hist.Length; i++)
                {
                    prob[i] = hist[i] / numPix;
                }
                double ent = 0;
                for (int x = 0; x < prob.Length; x++)
                {
                    double logVal = Math.Log10(prob[x]) / Math.Log10(2);
                    if (!double.IsNaN(logVal) && !double.IsInfinity(logVal))
                    {
                        ent += prob[x] * logVal;
                    }
                }
                retVal = (float)(-1 * ent);
            }
            if (operate == ImageStat.NonZeroMean)
            {
                // Divides the sum of all pixels by the number of pixels the threshold at 0 marks,
                // with the mask scaled by 1/255 so each marked pixel counts 1. Pixels 0, 0, 4 and
                // 6 give 10/2 = 5, and with no marked pixels the result is 0.
                float SumInt = (float)sourceAsFloat.Sum();
                float SumBin = (float)((Mat)(BasicThresholdingFilters.ThresholdingAtThresh(sourceAsFloat, 0f) / 255.0)).Sum();
                if (SumBin > 0f)
                {
                    retVal = SumInt/SumBin;
                }
                else
                {
                    retVal = 0;
                }
            }
            if (operate == ImageStat.NonZeroMode)
            {
                int[] hist = BasicSmoothingFilters.MyHistogram(sourceAsFloat);
                // Works like Mode, but the first and last histogram bins are cleared so they
                // cannot win.
                hist[0] = 0;
                hist[hist.Length - 1] = 0;
                int mx = hist.Max();
                List<int> ones = new List<int>();
                for (int i = 0; i < hist.Length; i++)
                {
                    if (hist[i] == mx)
                    {
                        ones.Add(i);
                    }
                }
                retVal = (float)ones.Average();
            }
            return retVal;
        }

        /// <summary>
        /// Applies a bitwise operation to two images, which must match in size and channels. srcy
        /// is converted in place to srcx's type, which changes the caller's Mat. An unmatched
        /// operator returns an empty Mat.
        /// </summary>
        internal static Mat ImageLogicOperations(Mat srcx, Mat srcy, logicOperator op)
        {
            
            Mat dst = new Mat();
            
            srcy.ConvertTo(srcy, srcx.Type());

            if (op == logicOperator.AND)
            {
                Cv2.BitwiseAnd(srcx, srcy, dst);
                dst.ConvertTo(dst, srcx.Type());
            }
            if (op == logicOperator.OR)
            {
                Cv2.BitwiseOr(srcx, srcy, dst);
                dst.ConvertTo(dst, srcx.Type());
            }
            
            if (op == logicOperator.NAND)
            {
                Cv2.BitwiseAnd(srcx, srcy, dst);
                // 255 − dst inverts the 0/255 masks that the thresholds of this library produce.
                dst = (Scalar)255-dst;
                dst.ConvertTo(dst, srcx.Type());
            }
            if (op == logicOperator.NOR)
            {
                Cv2.BitwiseOr(srcx,srcy,dst);
                dst = (Scalar)255 - dst;
                dst.ConvertTo(dst,srcx.Type());
            }
            if (op == logicOperator.XOR)
            {
                // On 0/255 masks, XOR gives 255 where exactly one input is set.
                Cv2.BitwiseXor(srcx, srcy, dst);
                dst.ConvertTo(dst, srcx.Type());
            }
            if (op == logicOperator.XNOR)
            {
                // XNOR gives 255 where both inputs agree, the inverse of XOR on 0/255 masks.
                Cv2.BitwiseXor(srcx, srcy, dst);
                dst = (Scalar)255-dst;
                dst.ConvertTo(dst, srcx.Type());
            }
            return dst;
        }

        /// <summary>
        /// Multiplies two images pixel by pixel in CV_32F. Each is padded at the bottom and right
        /// with 1 rather than 0 up to the larger rows and columns, so where only one image has
        /// pixels the product keeps that image's value. The result keeps the common size.
        /// </summary>
        internal static Mat MultiplyImages(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            Mat srcx = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(src2, MatType.CV_32F);
            const bool flag1 = false;
            bool flag2 = false;
            int maxCol = srcx.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = srcx.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcy = new Mat();
            src2.CopyTo(srcy);
            srcy.ConvertTo(srcy, MatType.CV_32F);
            int PadX, PadY;
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    Cv2.CopyMakeBorder(srcx, srcx, 0, PadY, 0, PadX, BorderTypes.Constant,new Scalar(1));
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy, srcy, 0, PadY, 0, PadX, BorderTypes.Constant, new Scalar(1));
                }
            }
            for(int i=0; i<srcx.Rows; i++)
            {
                for(int j=0; j< srcx.Cols; j++)
                {
                    // Every pixel is multiplied, so a 0/1 mask clears the masked-out pixels.
                    srcx.Set(i, j, srcx.Get<float>(i, j) * srcy.Get<float>(i, j));
                }
            }
            return srcx;
        }

        /// <summary>
        /// Divides src1 by src2 pixel by pixel in CV_32F, with the same padding by 1 as
        /// MultiplyImages. Where src2 is padded, src1's value is kept (8 divided by 1 stays 8);
        /// where src1 is padded, the result is 1 divided by src2.
        /// </summary>
        internal static Mat DivideImages(Mat src1, Mat src2)
        {
            src1 = BasicSmoothingFilters.Img2Gray(src1);
            src2 = BasicSmoothingFilters.Img2Gray(src2);
            Mat srcx = new Mat();
            src1.ConvertTo(srcx, MatType.CV_32F);
            src2.ConvertTo(src2, MatType.CV_32F);
            const bool flag1 = false;
            bool flag2 = false;
            int maxCol = srcx.Cols;
            if (maxCol < src2.Cols)
            {
                maxCol = src2.Cols;
            }
            int maxRow = srcx.Rows;
            if (maxRow < src2.Rows)
            {
                maxRow = src2.Rows;
            }
            Mat srcy = new Mat();
            src2.CopyTo(srcy);
            srcy.ConvertTo(srcy, MatType.CV_32F);
            int PadX, PadY;
            if (!flag1)
            {
                PadX = maxCol - srcx.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcx.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    Cv2.CopyMakeBorder(srcx, srcx, 0, PadY, 0, PadX, BorderTypes.Constant,new Scalar(1));
                }
            }
            if (!flag2)
            {
                PadX = maxCol - srcy.Cols;
                PadX = (PadX > 0) ? PadX : 0;
                PadY = maxRow - srcy.Rows;
                PadY = (PadY > 0) ? PadY : 0;
                if (PadX > 0 || PadY > 0)
                {
                    flag2 = true;
                    Cv2.CopyMakeBorder(srcy, srcy, 0, PadY, 0, PadX, BorderTypes.Constant,new Scalar(1));
                }
            }
            for (int i = 0; i < srcx.Rows; i++)
            {
                bool zeroFlag = false;
                for (int j = 0; j < srcx.Cols; j++)
                {
                    // A zero anywhere in the divisor replaces the whole result with zeros of
                    // src1's unpadded size and stops both loops, so pixels already divided are
                    // discarded.
                    if (srcy.Get<float>(i, j) != 0)
                    {
                        srcx.Set(i, j, srcx.Get<float>(i, j) / srcy.Get<float>(i, j));
                    }
                    else
                    {
                        srcx = Mat.Zeros(src1.Size(),MatType.CV_32F);
                        zeroFlag = true;
                        break; 
                    }
                }
                if (zeroFlag) break;
            }
            return srcx;
        }
        /// <summary>
        /// Linear-scales the image to 0 - 255 in gray scale and remove noise by differencing from the background image
        /// </summary>
        /// <param name="src">source image</param>
        /// <param name="forCorrelation">whether the standardization is to be used for under final cross-correlation calculation</param>
        /// <returns></returns>
        internal static Mat BrightnessNormalize(Mat src, bool forCorrelation = false)
        {
            // The min and max of the original src are kept so the result can be mapped back to
            // that range at the end. MinMaxLoc needs src to be single channel.
            double min = double.MinValue;
            double max = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);
            Mat dest = new Mat();
            src.CopyTo(dest);
            dest.ConvertTo(dest, MatType.CV_32F);
            float mean = ImageStatistics(dest, ImageStat.Mean);
            float stdev = ImageStatistics(dest, ImageStat.StandardDev);
            Mat dest2 = new Mat();
            dest.CopyTo(dest2);
            dest2.ConvertTo(dest2, MatType.CV_32F);
            // Subtracting the mean and dividing by the sample deviation gives a z-score image with
            // mean 0 and deviation 1.
            dest2 = (dest2 - (Scalar)mean) / stdev;
            if (forCorrelation)
            {
                // The threshold at 0, scaled by 1/255 into a 0/1 mask, zeroes the pixels the
                // threshold does not mark when it is multiplied in.
                Mat thr = BasicThresholdingFilters.ThresholdingAtThresh(dest2, 0f);
                thr = thr / 255;
                dest2 = MultiplyImages(dest2, thr);
            }
            dest2 = LinearScaleFilterMinMax(dest2, 0, 255);
            dest2.ConvertTo(dest2, MatType.CV_32F);
            // The background window is 1% of the larger dimension, with a floor of 11. A 2000×1500
            // image gives 20, while an 800×600 image gives 8, which is raised to 11.
            int filter_width = (int)(0.01 * (dest2.Cols > dest2.Rows ? dest2.Cols : dest2.Rows));
            filter_width = (filter_width < 11) ? 11 : filter_width;
            // Adding 1 raises every divisor by 1, so a zero background value does not trigger
            // DivideImages' all-zero result when the background is non-negative.
            Mat background = BasicSmoothingFilters.GetBackgroundImage(dest2, filter_width) + (Scalar)1;
            dest2 = DivideImages(dest2, background);
            // The quotient is stretched back to the original min..max, so the output range matches
            // the input's.
            dest2 = LinearScaleFilterMinMax(dest2, (float)min, (float)max);
            dest2.ConvertTo(dest2, dest.Type());
            return dest2;
        }

        /// <summary>
        /// Chains BrightnessNormalize with two stretches to 0..255 around
        /// AutoHistogramStretchFilter with 0.1, then converts to src's type. Unlike
        /// BrightnessNormalize, the output spans 0..255 whatever src's original range.
        /// </summary>
        public static Mat ImageStandardize(Mat src)
        {
            Mat dst = BrightnessNormalize(src);

            dst = LinearScaleFilterMinMax(dst, 0f, 255f);

            // AutoHistogramStretchFilter receives an 8-bit image here.
            dst.ConvertTo(dst, MatType.CV_8U);
            dst = LinearScaleFilterMinMax(BasicContrastFilters.AutoHistogramStretchFilter(dst, 0.1f), 0f, 255f);
            dst.ConvertTo(dst, src.Type());

            return dst;
        }
        /// <summary>
        /// Standardize brightness of a DC image and remove background pixel noise
        /// </summary>
        /// <param name="src">Input image (assumed dynamic range within the bit depth of the image)</param>
        /// <returns>Brightness normalized and background removed image (same bit depth as source)</returns>
        internal static Mat BrightnessStandardizeDCMonly(Mat src)
        {
            // Follows the forCorrelation path of BrightnessNormalize with the threshold mask
            // always applied, except that the mean and deviation come from src itself. src's min
            // and max are kept for the final stretch, and MinMaxLoc needs src to be single
            // channel.
            double min = double.MinValue;
            double max = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);
            float mean = ImageStatistics(src, ImageStat.Mean);
            float stdev = ImageStatistics(src, ImageStat.StandardDev);
            Mat dest = new Mat();
            src.CopyTo(dest);
            dest.ConvertTo(dest, MatType.CV_32F);
            dest = (dest - (Scalar)mean) / stdev;
            Mat thr = BasicThresholdingFilters.ThresholdingAtThresh(dest, 0f);
            thr = thr / 255;
            dest = MultiplyImages(dest, thr);
            dest = LinearScaleFilterMinMax(dest, 0, 255);
            dest.ConvertTo(dest, MatType.CV_32F);
            // Uses the same background window rule as BrightnessNormalize: 1% of the larger
            // dimension, at least 11.
            int filter_width = (int)(0.01 * (dest.Cols > dest.Rows ? dest.Cols : dest.Rows));
            filter_width = (filter_width < 11) ? 11 : filter_width;
            Mat background = BasicSmoothingFilters.GetBackgroundImage(dest, filter_width) + (Scalar)1;
            dest = DivideImages(dest, background);
            dest = LinearScaleFilterMinMax(dest, (float)min, (float)max);
            dest.ConvertTo(dest, src.Type());
            return dest;
        }

        /// <summary>
        /// Writes src unchanged with no encoder parameters. The file extension picks the encoder,
        /// and whether a CV_32F image can be stored depends on that format.
        /// </summary>
        internal static void Save32BitImage(Mat src, string FullPathAndFileName)
        {
            Cv2.ImWrite(FullPathAndFileName, src, (int[])null);
        }

        /// <summary>
        /// Maps the image's min to 0 and max to 255, then converts to 8-bit with rounding.
        /// </summary>
        internal static Mat Scale32BitImageForDisplay(Mat src)
        {
            Mat retVal = LinearScaleFilterMinMax(src, 0.0f, 255.0f);
            retVal.ConvertTo(retVal, MatType.CV_8U);
            return retVal;
        }

        /// <summary>
        /// Returns a converted copy and leaves src unchanged. ConvertTo saturates, so Byte clips
        /// values outside 0..255, while ByteScaled first stretches min..max onto 0..255.
        /// </summary>
        internal static Mat ImageConvertTo(Mat src, PixelType tp)
        {
            Mat retVal = new Mat();
            src.CopyTo(retVal);
            if (tp == PixelType.Byte)
            {
                retVal.ConvertTo(retVal, MatType.CV_8U);
            }
            if (tp == PixelType.ByteScaled)
            {
                retVal = LinearScaleFilterMinMax(retVal, 0.0f, 255.0f);
                retVal.ConvertTo(retVal, MatType.CV_8U);
            }
            if (tp == PixelType.Int)
            {
                // Int maps to CV_16U, an unsigned 16-bit type, so negatives become 0 and values
                // above 65535 become 65535.
                retVal.ConvertTo(retVal, MatType.CV_16U);
            }
            if (tp == PixelType.SignedInt)
            {
                retVal.ConvertTo(retVal, MatType.CV_32S);
            }
            if (tp == PixelType.Float)
            {
                retVal.ConvertTo(retVal, MatType.CV_32F);
            }
            // A PixelType matching none of the branches returns the unconverted copy.
            return retVal;
        }

        /// <summary>
        /// Builds an 8-bit mask of one label: pixels equal to label keep their value, all others
        /// become 0, and for a positive label present in the image the stretch to 0..255 turns the
        /// kept pixels into 255. Label 7 therefore gives 255 on every pixel labelled 7.
        /// labelledImage is converted in place, so the caller's Mat becomes CV_32S.
        /// </summary>
        internal static Mat FindLabelledMask(Mat labelledImage, int label)
        {
            Mat retVal = new Mat();
            labelledImage.ConvertTo(labelledImage, MatType.CV_32S);
            labelledImage.CopyTo(retVal);
            for (int i = 0; i < labelledImage.Rows; i++)
            {
                for (int j = 0; j < labelledImage.Cols; j++)
                {
                    if (labelledImage.Get<int>(i, j) != label)
                    {
                        retVal.Set<int>(i, j, 0);
                    }
                }
            }
            retVal = LinearScaleFilterMinMax(retVal, 0f, 255.0f);
            retVal.ConvertTo(retVal, MatType.CV_8U);
            return retVal;
        }
    }
}
