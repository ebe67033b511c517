/*
 * Grayscale image-processing helpers built on OpenCvSharp: neighbourhood smoothing filters, a
 * Wiener deconvolution built on forward and inverse FFT helpers, background levelling,
 * heat-equation diffusion, and label utilities for boundaries, region growing and split-and-merge
 * flattening. Every filter except Wiener first reduces its input to one channel with Img2Gray. The
 * filter then either calls an OpenCV routine directly, or pads by the whole window size with
 * PadImage, works in 32-bit float and crops the centre back with a Rect offset by the window size.
 * CheckWindowParameter makes window sizes odd before the filters that need a centre pixel. The
 * class holds no fields, so calls share no state; Wiener depends on ForwardFFT, InverseFFT and
 * Recomb in that order.
 */
using System;
using OpenCvSharp;
using OpenCvSharp.XImgProc; //loaded via nuget: OpenCvSharp4.Contrib
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Stateless helpers; each method allocates its own Mats and returns a new result or writes
    /// into the Mats passed by reference.
    /// </summary>
    internal static class BasicSmoothingFilters
    {
        /// <summary>
        /// Gets label boundary mask
        /// </summary>
        /// <param name="src">label image</param>
        /// <returns>output image</returns>
        internal static Mat GetBinaryBoundary(Mat src)
        {
            // The label image is copied and converted to float, so every comparison below uses one
            // element type whatever the source depth.
            Mat srcF = new Mat();
            src.CopyTo(srcF);
            srcF.ConvertTo(srcF, MatType.CV_32F);

            Mat dst = new Mat(src.Size(), MatType.CV_8UC1, new Scalar(0));
            // The outer rows and columns are skipped so the 3x3 neighbourhood always stays inside
            // the image; those border pixels therefore always stay 0 in the output.
            for (int i = 1; i < src.Rows - 1; i++)
            {
                for (int j = 1; j < src.Cols - 1; j++)
                {
                    // Only nonzero labels are tested, so background pixels are never marked.
                    if (srcF.Get<float>(i, j) > 0)
                    {
                        bool flag = false;
                        for (int k = i - 1; k <= i + 1; k++)
                        {
                            for (int l = j - 1; l <= j + 1; l++)
                            {
                                // The centre pixel is compared with itself too, but it is always
                                // equal, so only a differing neighbour sets the flag. Example: a
                                // pixel of label 3 beside a label-5 pixel is marked 255, and so is
                                // the label-5 pixel when it is reached.
                                if (srcF.Get<float>(k, l) != srcF.Get<float>(i, j))
                                {
                                    flag = true;
                                    break;
                                }
                            }
                            if (flag)
                                break;
                        }
                        if (flag == true)
                        {
                            dst.Set<byte>(i, j, 255);
                        }
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// Flood-fills one 8-connected region with an explicit stack instead of recursion. j is the
        /// seed column and i the seed row, stored in that order in each stack entry. binImg is
        /// consumed: each foreground pixel reached is set to 0 as it is labelled, which also
        /// ensures it is pushed at most once. label is written as an int, so lImg must have a
        /// 32-bit integer element type.
        /// </summary>
        internal static void GrowLabel2D(ref Mat binImg, ref Mat lImg, int label, int j, int i)
        {
            int offsetVertical = 1; //half of the height of the local neighbourhood, default 1. if offsetVertical=1, then the local neighbourhood will be 1+1+1=3.
            int offsetHorizontal = 1; //half of the width of the local neighbourhood, default 1. if offsetHorizontal=1, then the local neighbourhood will be 1+1+1=3.
            Stack<int[]> stack = new Stack<int[]>();
            stack.Push(new[] { j, i });

            while (stack.Count > 0)
            {
                var point = stack.Pop();

                // The neighbourhood is clamped to the image, so pixels on the edge get a smaller
                // window instead of going out of range. The seed pixel itself is not tested first,
                // so a seed on a zero pixel still grows into adjacent foreground.
                var top = Math.Max(point[1] - offsetVertical, 0);
                var bottom = Math.Min(point[1] + offsetVertical, lImg.Rows - 1);
                var left = Math.Max(point[0] - offsetHorizontal, 0);
                var right = Math.Min(point[0] + offsetHorizontal, lImg.Cols - 1);

                for (int m = top; m <= bottom; ++m)
                    for (int n = left; n <= right; ++n)
                    {
                        if (binImg.Get<byte>(m, n) > 0)
                        {
                            binImg.Set<byte>(m, n, 0);
                            lImg.Set(m, n, label);
                            stack.Push(new[] { n, m });
                        }
                    }
            }
        }

        /// <summary>
        /// Cuts src into a ds by ds grid of equal tiles in row-major order and appends each tile's
        /// top-left corner to pt, in the same order as the returned list; pt is appended to, not
        /// cleared. Tile sizes use integer division, so leftover pixels on the right and bottom are
        /// not covered. Example: 100 columns with ds 3 gives tiles 33 wide covering columns 0 to
        /// 98.
        /// </summary>
        internal static List<Mat> GetQuadrants(Mat src, int ds, ref List<Point> pt)
        {
            List<Mat> Qpict = new List<Mat>();

            int Qw = src.Cols / ds;
            int Qh = src.Rows / ds;
            for (int i = 0; i < ds; i++)
            {
                for (int j = 0; j < ds; j++)
                {
                    Rect region = new Rect(j * Qw, i * Qh, Qw, Qh);
                    Mat Qbox = new Mat(src, region);
                    Qbox.ConvertTo(Qbox, MatType.CV_32F);
                    Qpict.Add(Qbox);
                    pt.Add(new Point(j * Qw, i * Qh));
                }
            }
            return Qpict;
        }

        /// <summary>
        /// Flattens srcx region by region in place: each tile whose value range is small enough, or
        /// which has at most minSize pixels, is filled with a single value, and the other tiles are
        /// split again recursively. srcx must be single-channel 32-bit float, because the results
        /// are written back as floats.
        /// </summary>
        internal static void SplitAndMerge(Mat srcx, ref int ds, double rangeDiff, int minSize = 9)
        {
            List<Point> Qpt = new List<Point>();
            List<Mat> Qpict = GetQuadrants(srcx, ds, ref Qpt);
            List<double> rangel = new List<double>();
            List<double> thresh = new List<double>();
            List<double> bl = new List<double>();
            List<double> wl = new List<double>();
            for (int k = 0; k < Qpict.Count; k++)
            {
                // The starting values are overwritten by MinMaxLoc; the tile's midpoint between
                // min and max becomes its threshold.
                double max = double.MinValue, min = double.MaxValue;
                Cv2.MinMaxLoc(Qpict[k], out min, out max);
                rangel.Add(max - min);
                thresh.Add(min + (max - min) / 2);

                bl.Add(min);
                wl.Add(max);
            }

            for (int k = 0; k < Qpict.Count; k++)
            {
                // Recursive calls pass 9 as minSize whatever value this call received; the
                // recursion stops once tiles reach that pixel count or their range drops to
                // rangeDiff or less.
                if (Qpict[k].Rows * Qpict[k].Cols > minSize)
                {
                    if (rangel[k] > rangeDiff)
                        SplitAndMerge(Qpict[k], ref ds, rangeDiff, 9);
                    else
                    {
                        // A tile whose mean lies above its midpoint is filled with its minimum,
                        // otherwise with its maximum. Example: values from 10 to 30 give midpoint
                        // 20; a mean of 25 fills the tile with 10.
                        if (thresh[k] < Qpict[k].Mean().Val0)
                            Qpict[k] = Qpict[k] * 0 + (Scalar)(float)bl[k];
                        else
                            Qpict[k] = Qpict[k] * 0 + (Scalar)(float)wl[k];
                    }
                }
                else
                {
                    if (thresh[k] < Qpict[k].Mean().Val0)
                        Qpict[k] = Qpict[k] * 0 + (Scalar)(float)bl[k];
                    else
                        Qpict[k] = Qpict[k] * 0 + (Scalar)(float)wl[k];
                }
            }

            // The tiles are copied back pixel by pixel at their recorded offsets, which puts both
            // the flattened tiles and the recursively processed tiles into srcx.
            for (int k = 0; k < Qpict.Count; k++)
            {
                int rowOffset = Qpt[k].Y;
                int colOffset = Qpt[k].X;

                for (int i = 0; i < Qpict[k].Rows; ++i)
                    for (int j = 0; j < Qpict[k].Cols; ++j)
                        srcx.Set(i + rowOffset, j + colOffset, Qpict[k].Get<float>(i, j));
            }
        }

        internal static Mat Img2Gray(this Mat src)
        {
            Mat dst = new Mat();

            // Three channels are read as BGR and four as BGRA; any other count is copied, so the
            // result is always a new Mat that callers may change without touching src.
            if (src.Channels() == 3)
                Cv2.CvtColor(src, dst, ColorConversionCodes.BGR2GRAY);
            else if (src.Channels() == 4)
                Cv2.CvtColor(src, dst, ColorConversionCodes.BGRA2GRAY);
            else
                src.CopyTo(dst);

            return dst;
        }

        /// <summary>
        /// Mirrors the border, with padX columns added on the left and right and padY rows on the
        /// top and bottom. Example: a 10x8 image with padX 3 and padY 2 becomes 16x12.
        /// </summary>
        internal static Mat PadImage(Mat src, int padX, int padY)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(src, dst, padY, padY, padX, padX, BorderTypes.Reflect);
            return dst;
        }

        /// <summary>
        /// Same layout as the reflecting overload, but the border is filled with the constant val.
        /// </summary>
        internal static Mat PadImage(Mat src, int padX, int padY, int val)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(src, dst, padY, padY, padX, padX, BorderTypes.Constant, new Scalar(val));
            return dst;
        }

        /// <summary>
        /// Undoes PadImage with the same padX and padY; the result is a view sharing memory with
        /// src, not a copy.
        /// </summary>
        internal static Mat UnpadImage(Mat src, int padX, int padY)
        {
            int w = src.Width - 2 * padX;
            int h = src.Height - 2 * padY;
            Rect cropRect = new Rect(padX, padY, w, h);
            Mat dst = new Mat(src, cropRect);
            return dst;
        }

        /// <summary>
        /// An even size is raised to the next odd value, so the window has a centre pixel. Example:
        /// 4 becomes 5. The size is then bounded to 1 through the largest odd value at most half
        /// the column count, so it stays odd. Both x and y are compared against Cols.
        /// </summary>
        internal static void CheckWindowParameter(Mat I, ref int x, ref int y)
        {
            if ((x % 2) == 0)
                x = x + 1;

            if (x < 1)
                x = 1;
            // Example: with 20 columns the cap is 10, so x = 15 becomes (10 - 1) | 1 = 9. An even
            // negative input such as -2 becomes -1 and is then raised to 1.
            if (x > (I.Cols / 2))
                x = (I.Cols / 2 - 1) | 1;

            if ((y % 2) == 0)
                y = y + 1;

            if (y < 1)
                y = 1;
            if (y > (I.Cols / 2))
                y = (I.Cols / 2 - 1) | 1;
        }

        /// <summary>
        /// Reads the bit depth from the type's text form, such as CV_16UC1: the part after the
        /// underscore starts with 16, and its first two characters are parsed. A depth starting
        /// with 8 keeps the default of 8. If parsing fails, TryParse sets bpp to 0.
        /// </summary>
        internal static int GetBitsPerPixel(this Mat src)
        {
            int bpp = 8;
            string s = src.Type().ToString();
            string[] split = s.Split('_');
            char[] dataType = split[1].ToCharArray();
            if (dataType[0] != '8')
            {
                int.TryParse(new string(new char[] { dataType[0], dataType[1] }), out bpp);
            }
            return bpp;
        }

        /// <summary>
        /// Builds one bin for each integer value from 0 up to the image maximum; values are
        /// truncated to int before counting. Pixels must be non-negative, because a negative value
        /// would index outside the array. Example: pixels {0, 2, 2} give max 2, an array of 3 bins
        /// and counts [1, 0, 2].
        /// </summary>
        internal static int[] MyHistogram(this Mat src)
        {
            double max = double.MinValue, min = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);

            Mat dstX = new Mat();
            src.ConvertTo(dstX, MatType.CV_32F);

            int[] histogram = new int[(int)max + 1];

            for (int i = 0; i < dstX.Rows; ++i)
                for (int j = 0; j < dstX.Cols; ++j)
                {
                    int pix = (int)dstX.Get<float>(i, j);
                    histogram[pix]++;
                }

            return histogram;
        }

        /// <summary>
        /// Zeros are padded on the left and the original size is cropped from the top-left, so
        /// result column c holds input column c - numRight and the first numRight columns are 0.
        /// The result is a view into the padded Mat.
        /// </summary>
        internal static Mat ShiftColRight(Mat inx, int numRight)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(inx, dst, 0, 0, numRight, 0, BorderTypes.Constant, new Scalar(0));
            Rect cropRect = new Rect(0, 0, inx.Cols, inx.Rows);
            dst = new Mat(dst, cropRect);
            return dst;
        }

        /// <summary>
        /// Zeros are padded on the right and the crop starts at numLeft, so result column c holds
        /// input column c + numLeft and the last numLeft columns are 0.
        /// </summary>
        internal static Mat ShiftColLeft(Mat inx, int numLeft)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(inx, dst, 0, 0, 0, numLeft, BorderTypes.Constant, new Scalar(0));
            Rect cropRect = new Rect(numLeft, 0, inx.Cols, inx.Rows);
            dst = new Mat(dst, cropRect);
            return dst;
        }

        /// <summary>
        /// Zeros are padded above and the crop starts at row 0, so the content moves down: result
        /// row r holds input row r - numTop.
        /// </summary>
        internal static Mat ShiftRowTop(Mat inx, int numTop)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(inx, dst, numTop, 0, 0, 0, BorderTypes.Constant, new Scalar(0));
            Rect cropRect = new Rect(0, 0, inx.Cols, inx.Rows);
            dst = new Mat(dst, cropRect);
            return dst;
        }

        /// <summary>
        /// Zeros are padded below and the crop starts at numBottom, so the content moves up: result
        /// row r holds input row r + numBottom.
        /// </summary>
        internal static Mat ShiftRowBottom(Mat inx, int numBottom)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(inx, dst, 0, numBottom, 0, 0, BorderTypes.Constant, new Scalar(0));
            Rect cropRect = new Rect(0, numBottom, inx.Cols, inx.Rows);
            dst = new Mat(dst, cropRect);
            return dst;
        }
        #region FFT
        /// <summary>
        /// Computes the 2-D DFT of a single-channel 32-bit float image and stores its real part in
        /// FImg[0] and its imaginary part in FImg[1]; the caller supplies an array of at least two
        /// entries. Src must be CV_32FC1, because it is merged with a CV_32F zero plane.
        /// </summary>
        internal static void ForwardFFT(Mat Src, ref Mat[] FImg)
        {
            // The image is enlarged to sizes that OpenCV's DFT handles fast, using a reflected
            // border so the padding does not add a hard edge.
            int h = Cv2.GetOptimalDFTSize(Src.Rows);
            int w = Cv2.GetOptimalDFTSize(Src.Cols);

            Mat padded = new Mat(h, w, MatType.CV_32F);
            Cv2.CopyMakeBorder(Src, padded, 0, h - Src.Rows, 0, w - Src.Cols, BorderTypes.Reflect);

            Mat padded32 = new Mat(h, w, MatType.CV_32F);
            padded.CopyTo(padded32);

            Mat[] planes = new Mat[] { padded32, Mat.Zeros(padded.Size(), MatType.CV_32F) };
            Mat complexImg = new Mat();
            Cv2.Merge(planes, complexImg);

            Cv2.Dft(complexImg, complexImg, DftFlags.ComplexOutput, 0);

            planes = Cv2.Split(complexImg);

            // The spectrum is cropped back to the top-left Src.Cols x Src.Rows, so the planes
            // match the input size, which Wiener and InverseFFT rely on.
            planes[0] = new Mat(planes[0], new Rect(0, 0, Src.Cols, Src.Rows));
            planes[1] = new Mat(planes[1], new Rect(0, 0, Src.Cols, Src.Rows));

            FImg[0] = planes[0].Clone();
            FImg[1] = planes[1].Clone();
        }


        /// <summary>
        /// Merges the real and imaginary planes into one complex image and inverts it; the Scale
        /// flag divides by the element count so the result returns to the input's value range. Only
        /// the real part is kept, and Dst is replaced with it.
        /// </summary>
        internal static void InverseFFT(Mat[] FImg, ref Mat Dst)
        {
            Mat complexImg = new Mat();
            Cv2.Merge(FImg, complexImg);

            Cv2.Idft(complexImg, complexImg, DftFlags.Scale, 0);
            Mat[] planes;
            Cv2.Split(complexImg, out planes);
            Dst = planes[0];
        }

        /// <summary>
        /// Returns a copy of src with the zero frequency moved to the centre. With logScale, log(1
        /// + x) is applied first to compress the range for display. The matrix is cropped to even
        /// width and height because &amp; -2 clears the lowest bit (257 becomes 256), so the
        /// quadrants are equal.
        /// </summary>
        internal static Mat RearrangeFFTQuadrants(Mat src, bool logScale = true)
        {
            Mat magI = new Mat();
            src.ConvertTo(magI, MatType.CV_32F);

            if (logScale)
            {
                magI += Scalar.All(1);                  // switch to logarithmic scale
                Cv2.Log(magI, magI);
            }

            magI = new Mat(magI, new Rect(0, 0, magI.Cols & -2, magI.Rows & -2));

            int cx = magI.Cols / 2;
            int cy = magI.Rows / 2;

            Mat q0 = new Mat(magI, new Rect(0, 0, cx, cy));   // Top-Left      - create a ROI per quadrant
            Mat q1 = new Mat(magI, new Rect(cx, 0, cx, cy));  // Top-Right
            Mat q2 = new Mat(magI, new Rect(0, cy, cx, cy));  // Bottom-Left
            Mat q3 = new Mat(magI, new Rect(cx, cy, cx, cy)); // Bottom-Right

            // Swapping diagonal quadrants through a temporary is what centres the spectrum; each
            // pair needs tmp because the quadrants are views into magI.
            Mat tmp = new Mat();
            q0.CopyTo(tmp);
            q3.CopyTo(q0);
            tmp.CopyTo(q3);

            q1.CopyTo(tmp);            // Top-Right with Bottom-Left
            q2.CopyTo(q1);
            tmp.CopyTo(q2);
            return magI;
        }

        /// <summary>
        /// Swaps the diagonal quadrants of src in place, the same exchange as RearrangeFFTQuadrants
        /// but without cropping or log scaling. With odd sizes the last column or row is not moved:
        /// 5 columns give cx 2, so the swaps cover columns 0 to 3 only.
        /// </summary>
        internal static void Recomb(Mat src, Mat dst)
        {
            int cx = src.Cols >> 1;
            int cy = src.Rows >> 1;

            Mat q0 = new Mat(src, new Rect(0, 0, cx, cy));   // Top-Left      - create a ROI per quadrant
            Mat q1 = new Mat(src, new Rect(cx, 0, cx, cy));  // Top-Right
            Mat q2 = new Mat(src, new Rect(0, cy, cx, cy));  // Bottom-Left
            Mat q3 = new Mat(src, new Rect(cx, cy, cx, cy)); // Bottom-Right

            Mat tmp = new Mat();
            q0.CopyTo(tmp);
            q3.CopyTo(q0);
            tmp.CopyTo(q3);

            q1.CopyTo(tmp);            // Top-Right with Bottom-Left
            q2.CopyTo(q1);
            tmp.CopyTo(q2);
        }
        #endregion FFT

        /// <summary>
        /// Returns the smallest power of two that is at least the larger image dimension. Example:
        /// a 300x200 image gives 512, and a 0x0 image gives 1.
        /// </summary>
        internal static int Power2Size(Mat src)
        {
            int maxSize = src.Cols;
            if (maxSize < src.Rows)
                maxSize = src.Rows;

            int powerOf2 = maxSize;
            for (int i = 0; i < 100; ++i)
            {
                if (Math.Pow(2, i) >= maxSize)
                {
                    powerOf2 = (int)Math.Pow(2, i);
                    break;
                }
            }
            return powerOf2;
        }
        /// <summary>
        /// Returns the smallest multiple of N that is at least the larger image dimension, so N
        /// must be nonzero. Example: 300 with N 64 gives floor(4.69) + 1 = 5, so 320; a size that
        /// is already a multiple is returned unchanged.
        /// </summary>
        internal static int MultipleNSize(Mat src, int N)
        {
            int maxSize = src.Cols;
            if (maxSize < src.Rows)
                maxSize = src.Rows;

            int multipleOfN = maxSize;
            if (maxSize % N != 0)
            {
                multipleOfN = ((int)(Math.Floor((double)maxSize / (double)N) + 1.0)) * N;
            }
            return multipleOfN;
        }
        /// <summary>
        /// Deconvolves srcx with the point spread function PSF in the frequency domain and returns
        /// the restored image at the input size. srcx must be CV_32FC1, because ForwardFFT needs
        /// it, and PSF must hold floats, because the padded PSF is read with Get&lt;float&gt;. k is
        /// added to every denominator, damping frequencies where the PSF is weak.
        /// </summary>
        internal static Mat Wiener(Mat srcx, Mat PSF, float k = 0.01f)
        {
            int width = srcx.Size().Width;
            int height = srcx.Size().Height;

            Mat[] B = new Mat[2];
            BasicSmoothingFilters.ForwardFFT(srcx, ref B);

            Mat pp = Mat.Zeros(height, width, MatType.CV_32FC1);
            int x1 = pp.Cols - PSF.Cols;
            int y1 = pp.Rows - PSF.Rows;
            // The PSF is padded with zeros, split as evenly as possible, to the image size,
            // which centres it in the frame. The output is shifted back by Recomb afterwards. The
            // PSF must not be larger than the image.
            Cv2.CopyMakeBorder(PSF, pp, y1 / 2, (y1 - y1 / 2), x1 / 2, (x1 - x1 / 2), BorderTypes.Constant);
            Mat[] PSFa = new Mat[2];
            BasicSmoothingFilters.ForwardFFT(pp, ref PSFa);

            Mat[] Res = new Mat[2];
            Res[0] = Mat.Zeros(height, width, MatType.CV_32FC1);
            Res[1] = Mat.Zeros(height, width, MatType.CV_32FC1);

            Complex phi, psi;
            for (int y = 0; y < pp.Rows; ++y)
            {
                for (int x = 0; x < pp.Cols; ++x)
                {
                    float ax = PSFa[0].Get<float>(y, x);
                    float bx = PSFa[1].Get<float>(y, x);

                    // sm_ax is the squared power of the PSF response, (a² + b²)².
                    float sm_ax = (float)Math.Pow((ax * ax) + (bx * bx), 2);
                    // A floor of 1e-8 is added to both the real and imaginary parts of the
                    // divisor where the PSF response is that weak, so a zero PSF response never
                    // divides by zero.
                    float divisorFloor = sm_ax < 0.00000001f ? 0.00000001f : 0;

                    float blur = pp.Get<float>(y, x) > 0 ? pp.Get<float>(y, x) : 0;

                    // omega weights the plain quotient F / H. It also adds the padded PSF's
                    // spatial value at the same index, clamped at 0, to the denominator. Example:
                    // a² + b² = 0.5 gives sm_ax 0.25; with blur 0 and k 0.01, omega = 0.25 / 0.26
                    // ≈ 0.96.
                    float omega = sm_ax / (sm_ax + blur + k);

                    Complex fa = new Complex(B[0].Get<float>(y, x), B[1].Get<float>(y, x));
                    phi = new Complex(ax + divisorFloor, bx + divisorFloor);
                    psi = fa / phi;

                    Res[0].Set<float>(y, x, (float)(psi.Real * omega));
                    Res[1].Set<float>(y, x, (float)(psi.Imaginary * omega));
                }
            }

            Mat r = new Mat();
            BasicSmoothingFilters.InverseFFT(Res, ref r);

            BasicSmoothingFilters.Recomb(r, r);
            return r;
        }

        /// <summary>
        /// Plain box average over a windowWidth x windowHeight window with a mirrored border; the
        /// output keeps the grayscale source type.
        /// </summary>
        internal static Mat MeanFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            Size kSize = new Size(windowWidth, windowHeight);
            Cv2.Blur(src, dst, kSize, null, BorderTypes.Reflect);

            return dst;
        }

        /// <summary>
        /// Harmonic mean per window: reciprocals are averaged and the average is inverted. Example:
        /// values 1, 2 and 4 give reciprocals with mean 0.583, so the output is about 1.71. The
        /// padding equals the full window size, and the crop at (windowWidth, windowHeight) returns
        /// exactly the source area.
        /// </summary>
        internal static Mat HarmonicMeanFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);
            padX = 1 / padX;

            Mat blurX = new Mat();
            Size kSize = new Size(windowWidth, windowHeight);
            Cv2.Blur(padX, blurX, kSize, null, BorderTypes.Reflect);

            blurX = 1 / blurX;
            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat cropDst = new Mat(blurX, cropRect);

            cropDst.ConvertTo(cropDst, src.Type());
            return cropDst;
        }
        /// <summary>
        /// Contraharmonic mean: the window mean of x^(Q+1) divided by the window mean of x^Q. The
        /// window count cancels, so this equals the ratio of the sums. Q above 0 pulls the result
        /// toward bright values, Q below 0 toward dark values, Q = 0 gives the arithmetic mean and
        /// Q = -1 the harmonic mean. Example: values 1 and 3 with Q 1 give (1 + 9) / (1 + 3) = 2.5.
        /// </summary>
        internal static Mat ContraHarmonicMeanFilter(Mat src, int windowWidth, int windowHeight, float Q)
        {
            src = Img2Gray(src);

            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);

            Mat i = new Mat();
            Cv2.Pow(padX, Q + 1, i);

            Mat A1 = new Mat();
            Size kSize = new Size(windowWidth, windowHeight);
            Cv2.Blur(i, A1, kSize, null, BorderTypes.Reflect);

            Mat j = new Mat();
            Cv2.Pow(padX, Q, j);

            Mat A2 = new Mat();
            Cv2.Blur(j, A2, kSize, null, BorderTypes.Reflect);

            Mat res = A1 / A2;

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat cropDst = new Mat(res, cropRect);
            cropDst.ConvertTo(cropDst, src.Type());

            return cropDst;
        }
        /// <summary>
        /// Geometric mean of (x + 1) per window, minus 1, computed as exp of the window mean of
        /// logarithms. Example: values 1 and 7 give logs of 2 and 8, whose mean is log 4, so the
        /// output is 3.
        /// </summary>
        internal static Mat GeometricMeanFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);
            Mat blur = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            // Adding 1 avoids log(0); the 1 is subtracted again after Exp.
            padX += Scalar.All(1);
            Mat paX = padX.Log();

            Size kSize = new Size(windowWidth, windowHeight);
            Cv2.Blur(paX, blur, kSize, null, BorderTypes.Reflect);

            blur = blur.Exp() - Scalar.All(1);

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat cropDst = new Mat(blur, cropRect);
            cropDst.ConvertTo(cropDst, src.Type());

            return cropDst;
        }
        /// <summary>
        /// Averages a slice of each window's sorted values: the elements with sorted indices p1 to
        /// p2 - 1. Each percentage is taken of the window pixel count. Example: a 3x3 window with
        /// 20 and 80 gives p1 = 1 and p2 = 7, so the mean of sorted elements 1 to 6. If p2 is not
        /// above p1, the whole window is averaged.
        /// </summary>
        internal static Mat TrimmedMeanFilter(Mat src, int windowWidth, int windowHeight, int percentageLowerTrim, int percentageHigherTrim)
        {
            src = Img2Gray(src);

            CheckWindowParameter(src, ref windowWidth, ref windowHeight);
            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);

            Mat blur = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            int p1 = (int)(percentageLowerTrim / 100.0 * (windowHeight * windowWidth));
            int p2 = (int)(percentageHigherTrim / 100.0 * (windowHeight * windowWidth));
            if (p2 <= p1)
            {
                p1 = 0;
                p2 = (windowHeight * windowWidth);
            }
            // i and j run over padded coordinates that map onto the source. The padding is a full
            // window while each window reaches only half a window from its centre, so crops never
            // leave padX.
            for (int i = windowHeight; i < src.Rows + windowHeight; ++i)
                for (int j = windowWidth; j < src.Cols + windowWidth; ++j)
                {
                    Rect cropRect = new Rect(j - windowWidth / 2, i - windowHeight / 2, windowWidth, windowHeight);
                    Mat crop = new Mat(padX, cropRect);
                    Mat cropId = crop.Clone().Reshape(0, 1).Sort(SortFlags.Ascending);
                    Mat cropDst = new Mat(cropId, new Rect(p1, 0, p2 - p1, 1));
                    blur.Set(i, j, (float)(double)cropDst.Mean());
                }

            Rect cropRectF = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat cropDstF = new Mat(blur, cropRectF);
            cropDstF.ConvertTo(cropDstF, src.Type());

            return cropDstF;
        }
        /// <summary>
        /// The size is made odd and capped by CheckWindowParameter, the same value serving as both
        /// width and height, before OpenCV's median blur.
        /// </summary>
        internal static Mat MedianFilter(Mat src, int windowSize)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            CheckWindowParameter(src, ref windowSize, ref windowSize);
            Cv2.MedianBlur(src, dst, windowSize);
            return dst;
        }
        /// <summary>
        /// Hampel filter: a pixel is replaced by its window median only when its distance from that
        /// median exceeds t times the scaled MAD. Example: pixel 200, median 100 and MAD 10 give a
        /// scale of 14.8; with t = 3 the limit is 44.5, so the pixel becomes 100. With the default
        /// t = 0, every pixel that differs from its median is replaced, which matches a plain
        /// median filter.
        /// </summary>
        internal static Mat HampelFilter(Mat src, int windowSize, float t = 0)
        {
            src = Img2Gray(src);
            Mat dst = new Mat();
            CheckWindowParameter(src, ref windowSize, ref windowSize);

            Cv2.MedianBlur(src, dst, windowSize);
            // MAD is the window median of |pixel - median|.
            Mat mad = new Mat();
            Cv2.Absdiff(src, dst, mad);
            Cv2.MedianBlur(mad, mad, windowSize);
            mad.ConvertTo(mad, MatType.CV_32F);
            dst.ConvertTo(dst, MatType.CV_32F);

            Mat srcF = new Mat();
            src.CopyTo(srcF);
            srcF.ConvertTo(srcF, MatType.CV_32F);

            Mat ΔI0x = srcF - dst;
            Mat ΔIx = Mat.Zeros(dst.Size(), MatType.CV_32F);
            // 1.4826 scales the MAD to match a standard deviation for normally distributed noise.
            ΔIx = ΔIx + 1.4826f * mad;

            Mat srcX = new Mat();
            srcF.CopyTo(srcX);
            for (int i = 0; i < srcX.Rows; ++i)
                for (int j = 0; j < srcX.Cols; ++j)
                {
                    //filtering
                    if (Math.Abs(ΔI0x.Get<float>(i, j)) > t * ΔIx.Get<float>(i, j))
                        srcX.Set<float>(i, j, dst.Get<float>(i, j));
                }

            srcX.ConvertTo(srcX, src.Type());
            return srcX;
        }
        internal static Mat WeightedMedianFilter(Mat src, int radius)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            if (radius == 0)
                radius = 1;
            // The guide image is a constant 1, so the joint weights do not vary between
            // neighbours. A radius of 0 is raised to 1 before the call.
            CvXImgProc.WeightedMedianFilter(new Mat(src.Size(), MatType.CV_8UC1, new Scalar(1)), src, dst, radius, 0.1 * 255.0);
            return dst;
        }

        /// <summary>
        /// Blends a local variance map and a local mean map and stretches the blend back to the
        /// source's own min and max. meanWeight is clamped to 0 through 1: 0 gives pure variance, 1
        /// pure mean and 0.5 an equal mix.
        /// </summary>
        internal static Mat MeanVarianceFilter(Mat src, int windowWidth, int windowHeight, float meanWeight = 0.5f)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            CheckWindowParameter(src, ref windowWidth, ref windowHeight);

            if (meanWeight < 0) meanWeight = 0;
            if (meanWeight > 1) meanWeight = 1;

            double max = double.MinValue, min = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);

            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);

            Mat imageMean = new Mat();
            Cv2.Blur(padX, imageMean, new Size(windowWidth, windowHeight), null, BorderTypes.Reflect);

            Mat blurSqr = new Mat();
            Cv2.Blur((Mat)padX.Mul(padX, 1), blurSqr, new Size(windowWidth, windowHeight), null, BorderTypes.Reflect);
            // Local variance is computed as E[x²] - E[x]², using two box filters over the same
            // window.
            blurSqr = blurSqr - imageMean.Mul(imageMean, 1);

            double maxMean = double.MinValue, minMean = double.MaxValue;
            Cv2.MinMaxLoc(imageMean, out minMean, out maxMean);
            // The mean and variance maps are each scaled to 0 through 1 over the whole padded
            // image, so neither one dominates the blend because of its units.
            imageMean = (imageMean - (Scalar)minMean) / (maxMean - minMean);

            double maxVar = double.MinValue, minVar = double.MaxValue;
            Cv2.MinMaxLoc(blurSqr, out minVar, out maxVar);
            blurSqr = (blurSqr - (Scalar)minVar) / (maxVar - minVar);

            Mat result = (1.0 - meanWeight) * blurSqr + meanWeight * imageMean;
            dst = new Mat(src.Rows, src.Cols, src.Type());
            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            dst = new Mat(result, cropRect);

            // After cropping, the blend is scaled to 0 through 1 again over the source area alone,
            // then mapped to the original [min, max].
            double maxFinal = double.MinValue, minFinal = double.MaxValue;
            Cv2.MinMaxLoc(dst, out minFinal, out maxFinal);
            dst = (dst - (Scalar)minFinal) / (maxFinal - minFinal);

            dst = (Scalar)min + dst * (max - min);
            dst.ConvertTo(dst, src.Type());
            return dst;
        }
        /// <summary>
        /// Local maximum: dilation with a full rectangular kernel anchored at its centre. The image
        /// keeps its source type, and the returned Mat is a view into dilImg, not a copy.
        /// </summary>
        internal static Mat MaxFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            CheckWindowParameter(src, ref windowWidth, ref windowHeight);
            Mat padX = PadImage(src, windowWidth, windowHeight);
            Mat dilImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Mat kX = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point((int)(windowWidth / 2.0), (int)(windowHeight / 2.0)));
            Cv2.Dilate(padX, dilImg, kX, null, 1, BorderTypes.Reflect);

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            return new Mat(dilImg, cropRect);
        }
        /// <summary>
        /// Local minimum by erosion with the same centred rectangular kernel; the result is a view
        /// into eroImg.
        /// </summary>
        internal static Mat MinFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            CheckWindowParameter(src, ref windowWidth, ref windowHeight);
            Mat padX = PadImage(src, windowWidth, windowHeight);
            Mat eroImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Mat kX = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point((int)(windowWidth / 2.0), (int)(windowHeight / 2.0)));
            Cv2.Erode(padX, eroImg, kX, null, 1, BorderTypes.Reflect);

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            return new Mat(eroImg, cropRect);
        }
        /// <summary>
        /// Local range: the window maximum minus the window minimum, in float, converted back to
        /// the source type after cropping.
        /// </summary>
        internal static Mat RangeFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);

            CheckWindowParameter(src, ref windowWidth, ref windowHeight);
            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);
            Mat dilImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Mat kX = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point((int)(windowWidth / 2.0), (int)(windowHeight / 2.0)));
            Cv2.Dilate(padX, dilImg, kX, null, 1, BorderTypes.Reflect);

            Mat eroImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Cv2.Erode(padX, eroImg, kX, null, 1, BorderTypes.Reflect);

            Mat dst = Cv2.Abs(dilImg - eroImg);

            // dst already holds the difference, so the two full-size intermediates are disposed of
            // before cropping.
            dilImg.Dispose();
            eroImg.Dispose();
            GC.Collect();

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat crop = new Mat(dst, cropRect);
            crop.ConvertTo(crop, src.Type());
            return crop;
        }

        internal static Mat GaussianFilter(Mat src, float sigma)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            // A kernel size of 0 x 0 makes OpenCV derive the kernel size from the sigma values.
            OpenCvSharp.Size kSize = new OpenCvSharp.Size(0, 0);
            Cv2.GaussianBlur(src, dst, kSize, sigma, sigma, BorderTypes.Reflect);
            return dst;
        }
        internal static Mat GaussianFilter(Mat src, float sigmaX, float sigmaY)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            Size kSize = new Size(0, 0);
            Cv2.GaussianBlur(src, dst, kSize, sigmaX, sigmaY, BorderTypes.Reflect);
            return dst;
        }

        /// <summary>
        /// Midpoint of the local minimum and maximum. Example: a window ranging from 10 to 50 gives
        /// 30.
        /// </summary>
        internal static Mat MaxMinFilter(Mat src, int windowWidth, int windowHeight)
        {
            src = Img2Gray(src);


            CheckWindowParameter(src, ref windowWidth, ref windowHeight);
            Mat padX = PadImage(src, windowWidth, windowHeight);
            padX.ConvertTo(padX, MatType.CV_32F);
            Mat dilImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Mat kX = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point((int)(windowWidth / 2.0), (int)(windowHeight / 2.0)));
            Cv2.Dilate(padX, dilImg, kX, null, 1, BorderTypes.Reflect);

            Mat eroImg = new Mat(new Size(padX.Cols, padX.Rows), padX.Type());
            Cv2.Erode(padX, eroImg, kX, null, 1, BorderTypes.Reflect);

            Mat dst = eroImg + (dilImg - eroImg) / 2.0;
            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            Mat crop = new Mat(dst, cropRect);
            crop.ConvertTo(crop, src.Type());
            return crop;
        }

        /// <summary>
        /// Estimates a smooth background in three steps. An unnormalised box filter gives each
        /// window's sum. Its square root, scaled by its own maximum, forms a divisor between 1 and
        /// 2. The image divided by that divisor is then averaged over a window three times larger.
        /// Bright, dense regions are divided by up to 2, dark ones by about 1, which weakens bright
        /// objects before the wide blur.
        /// </summary>
        internal static Mat GetBackgroundImage(Mat src, int windowSize)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();

            double max = double.MinValue, min = double.MaxValue;
            Cv2.MinMaxLoc(src, out min, out max);

            Mat srcD = new Mat();
            src.ConvertTo(srcD, MatType.CV_32F);

            Mat dstD = new Mat(srcD.Size(), srcD.Type());
            Size kSize = new Size(windowSize, windowSize);
            Cv2.BoxFilter(srcD, dstD, srcD.Type(), kSize, null, false, BorderTypes.Reflect);
            // A rescaled image can hold tiny negative rounding errors; clipping them at 0 keeps the
            // square root defined.
            Cv2.Max(dstD, 0, dstD);
            Cv2.Sqrt(dstD, dstD);

            double maxD = double.MinValue, minD = double.MaxValue;
            Cv2.MinMaxLoc(dstD, out minD, out maxD);
            // Example: where the root of the window sum equals maxD, the divisor is 2 and the
            // pixel is halved before the final blur.
            dstD = (Scalar)1.0 + dstD / maxD;

            Mat dstD1 = new Mat(srcD.Size(), srcD.Type());
            Cv2.Divide(srcD, dstD, dstD1, 1, (int)srcD.Type());

            Mat dstD2 = new Mat(srcD.Size(), srcD.Type());
            kSize = new Size(3 * windowSize, 3 * windowSize);
            Cv2.BoxFilter(dstD1, dstD2, srcD.Type(), kSize, null, true, BorderTypes.Reflect);
            dst = new Mat();
            dstD2.ConvertTo(dst, src.Type());

            return dst;
        }

        /// <summary>
        /// Subtracts the estimated background, clamps negative differences to 0 and stretches the
        /// rest to the range 0 through maxSrc. Example: with a difference range of 0 to 40 and
        /// maxSrc 200, a difference of 20 becomes 100.
        /// </summary>
        internal static Mat BackgroundLevellingFilter(Mat src, int windowSize)
        {
            src = Img2Gray(src);

            Mat dst = new Mat();
            double maxSrc = double.MinValue, minSrc = double.MaxValue;
            Cv2.MinMaxLoc(src, out minSrc, out maxSrc);

            Mat back = GetBackgroundImage(src, windowSize);
            back = src - back;
            back.ConvertTo(back, MatType.CV_32F);
            for (int x = 0; x < back.Rows; ++x)
                for (int y = 0; y < back.Cols; ++y)
                {
                    if (back.Get<float>(x, y) < 0)
                        back.Set(x, y, 0f);
                }

            double max1 = double.MinValue, min1 = double.MaxValue;
            Cv2.MinMaxLoc(back, out min1, out max1);

            back = (back - (Scalar)min1) / (max1 - min1);
            back *= maxSrc;
            back.ConvertTo(dst, src.Type());
            return dst;
        }

        /// <summary>
        /// Runs explicit 4-neighbour diffusion steps on the image scaled to 0 through 1, then
        /// restores the original value range. The shift helpers fill borders with 0, so edge pixels
        /// diffuse toward zero.
        /// </summary>
        internal static Mat HeatEquationSmoothingFilter(Mat src, int iterations = 10)
        {
            src = Img2Gray(src);

            float a = 0.2f;
            float dx = 1.0f;
            float dt = 0.1f;
            // dt is kept within the explicit-scheme stability limit dx² / (4a), here 1.25; the
            // default 0.1 already satisfies it, so the step coefficient is 0.1 × 0.2 = 0.02.
            if (dt > (dx * dx / (4.0 * a)))
            {
                dt = 0.75f * (dx * dx / (4.0f * a));
            }

            double maxSrc = double.MinValue, minSrc = double.MaxValue;
            Cv2.MinMaxLoc(src, out minSrc, out maxSrc);

            Mat srcD = new Mat();
            src.ConvertTo(srcD, MatType.CV_32FC1);
            srcD = (srcD - (Scalar)minSrc) / (maxSrc - minSrc);

            for (int i = 0; i < iterations; ++i)
            {
                Mat ii = ShiftColRight(srcD, 1);
                Mat jj = ShiftColLeft(srcD, 1);
                Mat kk = ShiftRowTop(srcD, 1);
                Mat ll = ShiftRowBottom(srcD, 1);

                float coef = dt * a / (dx * dx);
                // Example: a pixel of 1 with four neighbours of 0 becomes 1 + 0.02 × (0 - 4) =
                // 0.92 after one step.
                srcD = srcD + coef * (kk + ll + ii + jj - 4.0 * srcD);

                ii.Dispose();
                jj.Dispose();
                kk.Dispose();
                ll.Dispose();
            }

            double maxSrc2 = double.MinValue, minSrc2 = double.MaxValue;
            Cv2.MinMaxLoc(srcD, out minSrc2, out maxSrc2);

            // Diffusion narrows the range, so it is stretched to 0 through 1 again and mapped back
            // to the source's original min and max.
            srcD = (srcD - (Scalar)minSrc2) / (maxSrc2 - minSrc2);
            srcD = (Scalar)minSrc + srcD * (maxSrc - minSrc);

            Mat dst = new Mat();
            srcD.ConvertTo(dst, src.Type());
            srcD.Dispose();


            return dst;
        }
    }
}
