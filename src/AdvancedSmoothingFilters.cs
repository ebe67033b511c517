using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ComputerVisionLibrary
{
    class AdvancedSmoothingFilters
    {
        #region Poisson Smoothing Filter 
        /// <summary>
        /// This method perform tge edge preserving smoothing 
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="sigmaS">Spatial domain detector(larger sigmaS better smoothing) </param>
        /// <param name="sigmaR">Rate domain detector(larger sigmaR more like sigmaS) </param>
        /// <returns></returns>
        internal static Mat EdgePreservingSmoothing(Mat src, float sigmaS = 11, float sigmaR = 0.4f)
        {
            // converting to gray scale
            src = BasicSmoothingFilters.Img2Gray(src);
            // result
            Mat dst = new Mat();
            // temp
            Mat src_rgb3 = new Mat();
            // converting from gray scale 1 channel to B,G,R 3 channels (since method only works with 3 channels)
            Cv2.CvtColor(src, src_rgb3, ColorConversionCodes.GRAY2BGR, 3);
            // creating new Mat of 3 channels
            Mat tmp = new Mat(src_rgb3.Size(), src_rgb3.Type());
            // performing the filtering with RECURS_FILTER
            // sigmaS = 1 - 200
            // sigmaR = 0 - 1
            Cv2.EdgePreservingFilter(src_rgb3, tmp, EdgePreservingMethods.RecursFilter, sigmaS, sigmaR);
            // converting back to gray scale 1 channel
            Cv2.CvtColor(tmp, tmp, ColorConversionCodes.BGR2GRAY);
            // saving result
            tmp.ConvertTo(dst, src.Type());
            // returning result
            return dst;
        }
        #endregion


        #region Wiener Filtering / Filtering using Wiener Algorithm and noise estimation (clustering) / Blind Image deconvolution
        /// <summary>
        /// Having a blurry input image, this filter attempts to estimate corresponding Pont Spread Function (PSF) basedonthe type of expected blur (GAUSSIAN) and the noise (salt&pepper)
        /// The obtained psf is then applyed to the wiener algorithm to obtain the a sharper image
        /// There are different methods of estimating psf for a blury image, but most known methods as Richardson-Lucy Deconvolution(RLD) or Wiener have poor performances since we need a good psf descriptor from prior knowledge of image
        /// 
        /// This method attemts to achieve psf estimation by estimating sigma for gaussian blur of the psf descriptor matrix
        /// 
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="sigma">Sigma of the gaussian psf</param>
        /// <returns>Dst: Deblurred image</returns>
        internal static Mat WienerFilterGaussianPSF(Mat src, float sigma)
        {
            // converting to gray scale
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            // Half of the noise estimation 
            float sigmaEstimateConstant = 0.01f;
            // getting image depth for normalization parameters (the middle value)
            int depth = BasicSmoothingFilters.GetBitsPerPixel(src);
            // Full-scale value for the input depth, used to stretch the 0..1 result back to the
            // pixel range; for example 8 bits gives 2^8 - 1 = 255.
            double normMeanConstant = Math.Pow(2, depth) - 1;
            // dst returned image
            Mat dst = new Mat();
            // normalized image
            double min = Double.MinValue, max = Double.MaxValue;
            // getting min and max values of image
            Cv2.MinMaxLoc(src, out min, out max);

            // img array for 32 float matrix
            Mat imgFloat32 = new Mat();
            // converting to float32 channel
            src.ConvertTo(imgFloat32, MatType.CV_32FC1);
            // getting maximium distance of rows and cols
            int distMaxRowsCols = BasicSmoothingFilters.Power2Size(src);
            // creating new matrice of float single and 0 extended of the 32 float channel img (faster)
            Mat imgPaddedFloat32 = new Mat(distMaxRowsCols, distMaxRowsCols, MatType.CV_32FC1);
            // cropping borders
            Cv2.CopyMakeBorder(imgFloat32, imgPaddedFloat32, 0, distMaxRowsCols - imgFloat32.Rows, 0, distMaxRowsCols - imgFloat32.Cols, BorderTypes.Replicate);
            // removing no longer used variables
            imgFloat32.Dispose();
            // collecting garbage
            GC.Collect();
            // This maps the padded image onto 0..1, so the pixel range 20..220 becomes
            // (v - 20) / 200.
            imgPaddedFloat32 = (imgPaddedFloat32 - (Scalar)min)/(max - min);
            // computing size of kernel (1 /10 of the image size)
            int widthKernel = src.Cols / 10;
            // Kernel size is a tenth of each side, so a 640x480 image gives a 65 x 49 kernel
            // after the odd adjustment below. An image side under 10 pixels gives 0, which the
            // adjustment turns into 1.
            int heightKernel = src.Rows / 10;
            // ensuring odd kernel numbers
            if (widthKernel % 2 == 0)
                widthKernel++;
            // ensuring odd kernel numbers
            if (heightKernel % 2 == 0)
                heightKernel++;
            // creating new matrix of 0
            Mat psfGaussKernel = Mat.Zeros(new OpenCvSharp.Size(widthKernel, heightKernel), MatType.CV_32FC1);
            // setting center of image to 1
            psfGaussKernel.Set<float>(heightKernel / 2, widthKernel / 2, 1);
            // blur gaussian kernel psf 
            Cv2.GaussianBlur(psfGaussKernel, psfGaussKernel, new OpenCvSharp.Size(0, 0), sigma, sigma, BorderTypes.Replicate);
            // get sum of matrix
            float sumValuesPsf = (float)(double)psfGaussKernel.Sum();
            // dividing by the sum
            psfGaussKernel = psfGaussKernel / (double)sumValuesPsf;

            // appling Wiener filtering
            Mat resultWienPsfGauss = BasicSmoothingFilters.Wiener(imgPaddedFloat32, psfGaussKernel, sigmaEstimateConstant);
            // removing no longer used variables
            imgPaddedFloat32.Dispose();
            // collecting garbage
            GC.Collect();


            // normalizing 
            double minVal, maxVal;
            // getting min and max values
            Cv2.MinMaxLoc(resultWienPsfGauss, out minVal, out maxVal);
            // doing normalization
            Mat normCalcWiener = (resultWienPsfGauss - (Scalar)minVal) / (maxVal - minVal);
            // creating rectangle
            Rect rect = new Rect(0, 0, src.Cols, src.Rows);
            // new negative image of rgb8
            ((Mat)(new Mat(normCalcWiener, rect) * normMeanConstant)).ConvertTo(dst, src.Type());
            // returning result image
            return dst;
        }
        #endregion

        #region Wiener Filtering / Filtering using Wiener Algorithm and customized PSF (Image type) / Blind Image deconvolution
        /// <summary>
        /// This method is similar to wiener filtering gaussian psf with the difference that psf is already given, most likely from some other image or simulation
        /// If simulation then shoudl be the sum of all psf's form various multipath propagation, equation could be seen in wikipedia psf 
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="psf">Spread function mask image</param>
        /// <returns></returns>
        internal static Mat WienerFilterImagePSF(Mat src, Mat psf)
        {
            // converting to gray scale
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            // converting to gray scale
            psf = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(psf);
            // Half of the noise estimation 
            float sigmaEstimateConstant = 0.01f;
            // getting image depth for normalization parameters (the middle value)
            int depth = BasicSmoothingFilters.GetBitsPerPixel(src);
            // Full-scale value for the input depth, such as 255 for 8 bits. It multiplies the 0..1
            // Wiener output at the end.
            double normMeanConstant = Math.Pow(2, depth) - 1;

            // dst returned image
            Mat dst = new Mat();
            // normalized image
            double min = Double.MinValue, max = Double.MaxValue;
            // getting min and max values of image
            Cv2.MinMaxLoc(src, out min, out max);

            // img array for 32 float matrix
            Mat imgFloat32 = new Mat();
            // converting to float32 channel
            src.ConvertTo(imgFloat32, MatType.CV_32FC1);
            // getting maximium distance of rows and cols
            int distMaxRowsCols = BasicSmoothingFilters.Power2Size(src);
            // creating new matrice of float single and 0 extended of the 32 float channel img (faster)
            Mat imgPaddedFloat32 = new Mat(distMaxRowsCols, distMaxRowsCols, MatType.CV_32FC1);
            // cropping borders
            Cv2.CopyMakeBorder(imgFloat32, imgPaddedFloat32,0,distMaxRowsCols - imgFloat32.Rows, 0, distMaxRowsCols - imgFloat32.Cols, BorderTypes.Replicate);
            // As in the Gaussian variant, this maps the image onto 0..1 before deconvolution.
            imgPaddedFloat32 = (imgPaddedFloat32 - (Scalar)min) / (max - min);
            // removing no longer used variables
            imgFloat32.Dispose();
            // collecting garbage
            GC.Collect();

            // spread psf
            psf.ConvertTo(psf, MatType.CV_32FC1);
            // getting sum total of psf
            float sumValPsf = (float)(double)psf.Sum();
            // normalizing psf
            psf = psf / (double)sumValPsf;
            // appling Wiener filtering
            Mat resultWienPsfWeiner = BasicSmoothingFilters.Wiener(imgPaddedFloat32, psf, sigmaEstimateConstant);
            // removing no longer used variables
            imgPaddedFloat32.Dispose();
            // collecting garbage
            GC.Collect();

            // normalizing 
            double minVal, maxVal;
            // getting min and max values
            Cv2.MinMaxLoc(resultWienPsfWeiner, out minVal, out maxVal);
            // doing normalization
            Mat normCalcWiener = (resultWienPsfWeiner - (Scalar)minVal) / (maxVal - minVal);

            // creating rectangle
            Rect rect = new Rect(0, 0, src.Cols, src.Rows);
            // new negative image of rgb8
            ((Mat)(new Mat(normCalcWiener, rect) * normMeanConstant)).ConvertTo(dst, src.Type());
            // returning result image
            return dst;
        }
        #endregion


        #region Anisotropic Diffusion 1  / Perona-Malik Anisotropic Diffusion
        /// <summary>
        /// This method performs the perona-malik filtering 
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="iter">Number of iterations</param>
        /// <returns></returns>
        internal static Mat PeronaMalikAnisotropicSmoothing(Mat src, int iter = 20)
        {
            // Everything below works on one channel. The result takes this grayscale type, not the
            // caller's type.
            src = BasicSmoothingFilters.Img2Gray(src);
            // result
            Mat dst =  new Mat();

            // add padding
            int padding = 11;
            // The 11-pixel margin keeps the one-pixel shifts and the Sobel borders away from real
            // pixels. The margin is cropped off again before returning.
            Mat imgPadded = BasicSmoothingFilters.PadImage(src, padding, padding);

            // img float type
            Mat imgPad = new Mat();
            // converting float32
            imgPadded.ConvertTo(imgPad, MatType.CV_32FC1);

            // t advances by step, so the loop runs iter / step passes. The default 20 / 0.2 gives
            // 100 passes.
            float t = 0;
            // A step of 0.2 stays under 0.25, the usual stability limit for an explicit
            // four-neighbour diffusion update.
            float step = 0.2f;
            // Kappa sets the edge threshold. A gradient magnitude equal to kappa (100) gets
            // conductance e^-1 ≈ 0.37, and larger gradients diffuse much less.
            float kappa = 100;

            // masks
            Mat imgFilteredConductance = new Mat();

            // Conductance map g = exp(-(|grad|/kappa)^2). It is recomputed each pass from the
            // current image.
            imgFilteredConductance = Mat.Zeros(imgPad.Size(), MatType.CV_32FC1);

            while (t < iter)
            {
                // calculate gradients X, Y
                Mat GradX = new Mat();
                // Sobel works on the float image with reflected borders, so the padded margin
                // holds no constant seam.
                Mat GradY = new Mat();
                Cv2.Sobel(imgPad, GradX, MatType.CV_32FC1, 1, 0, 3, 1.0, 0.0, BorderTypes.Reflect101);
                Cv2.Sobel(imgPad, GradY, MatType.CV_32FC1, 0, 1, 3, 1.0, 0.0, BorderTypes.Reflect101);
                // gradient magnitude
                Mat gradMag = new Mat();
                // The gradient magnitude drives the conductance. A flat area gives 0, which
                // becomes conductance 1, that is full smoothing.
                Cv2.Sqrt((Mat)(GradX.Mul(GradX, 1) + GradY.Mul(GradY)), gradMag);

                // removing no longer used memory
                GradX.Dispose();
                GradY.Dispose();

                // filter mask
                Cv2.Exp((Mat)(-(gradMag / (double)(kappa)).Mul((gradMag / (double)(kappa)), 1)), imgFilteredConductance);

                // calculating shifts
                Mat opTop = (BasicSmoothingFilters.ShiftRowTop(imgPad, 1) - imgPad);
                // Each term is a neighbour minus the centre. Their weighted sum is the discrete
                // divergence of g·∇I.
                Mat opRight = (BasicSmoothingFilters.ShiftColRight(imgPad, 1) - imgPad);
                Mat opBottom = (BasicSmoothingFilters.ShiftRowBottom(imgPad, 1) - imgPad);
                Mat opLeft = (BasicSmoothingFilters.ShiftColLeft(imgPad, 1) - imgPad);

                // cond X, Y
                Mat conductanceOpTop = BasicSmoothingFilters.ShiftRowTop(imgFilteredConductance, 1);
                // Each conductance is shifted with its own neighbour difference, so every flux
                // uses the conductance sampled on the neighbour's side.
                Mat conductanceOpRight = BasicSmoothingFilters.ShiftColRight(imgFilteredConductance, 1);
                Mat conductanceOpBottom = BasicSmoothingFilters.ShiftRowBottom(imgFilteredConductance, 1);
                Mat conductanceOpLeft = BasicSmoothingFilters.ShiftColLeft(imgFilteredConductance, 1);

                // smooth diffusion        
                imgPad = imgPad+ step* (conductanceOpTop.Mul(opTop, 1) + conductanceOpRight.Mul(opRight, 1) +
                                        conductanceOpBottom.Mul(opBottom, 1) +
                                        conductanceOpLeft.Mul(opLeft, 1));

                // removing no longer used variables
                opTop.Dispose();
                // The shifted matrices are native buffers and are released each pass, so 100
                // passes do not pile up unmanaged memory.
                opRight.Dispose();
                opBottom.Dispose();
                opLeft.Dispose();
                conductanceOpTop.Dispose();
                conductanceOpRight.Dispose();
                conductanceOpBottom.Dispose();
                conductanceOpLeft.Dispose();

                // Forces collection of the Mat temporaries made by the operator expressions, which
                // hold native memory the GC cannot size.
                GC.Collect();

                // incrementing t
                t = t + step;
            }

            // The crop below must use the same padding offset, or the output shifts by 11 pixels.
            GC.Collect();
            // storing the result
            Mat img = new Mat(src.Rows, src.Cols, imgPad.Type());
            // Getting only the rectangle that contains the image
            Rect rec = new Rect(padding, padding, src.Cols, src.Rows);
            // new Mat img
            Mat imgTest = new Mat(imgPad, rec);
            // converting
            imgTest.ConvertTo(imgTest, src.Type());
            // result
            return imgTest;
        }
        #endregion

        #region Anisotropic Diffusion 2 / Anisotropic diffusion with image Space Metric
        /// <summary>
        /// This method performs the anisotropic diffusion filtering with the Image Space Metric distance
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="iterations">Number of iterations</param>
        /// <returns></returns>
        internal static Mat AnisotropicSmoothingFilter(Mat src, int iterations = 100)
        {
            // convertin to gray level
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            // returned value
            Mat dst =  new Mat();
            // alpha parameter
            float alpha = 0.1f;
            // K parameter
            float K = 1000f;

            // temp 3 channels
            Mat src_rgb3 = new Mat();
            // converting from gray scale (1 channel) to 3 channels of B,G,R
            Cv2.CvtColor(src, src_rgb3, ColorConversionCodes.GRAY2BGR, 3);
            // creating new Mat of 3 channels
            Mat tmp = new Mat(src_rgb3.Size(), src_rgb3.Type());
            // performing the anisotropic diffusion filtering
            OpenCvSharp.XImgProc.CvXImgProc.AnisotropicDiffusion(src_rgb3, tmp, alpha, K, iterations);
            // converting back to gray scale 1 channel
            Cv2.CvtColor(tmp, tmp, ColorConversionCodes.BGR2GRAY);
            // saving result
            tmp.ConvertTo(dst,src.Type());
            // returning result
            return dst;
        }
        #endregion

        #region Mean Shift 2 / Mean Shift Segmentation & Mean Shift Filtering
        /// <summary>
        /// This method perfomrs the Mean Shift Filtering
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="spatialWindowRadius">Spatial Window Radius</param>
        /// <param name="grayscaleWindowRadius">Grayscale Window Radius</param>
        /// <param name="iterations">Number of iterations</param>
        /// <returns></returns>
        internal static Mat MeanShiftFilter(Mat src, float spatialWindowRadius, float grayscaleWindowRadius, int iterations = 1)
        {
            // backup of src
            Mat src_bkp = new Mat();
            // The copy is kept only for its type, so the result can be converted back to the
            // caller's pixel type after the forced 8-bit work.
            src.CopyTo(src_bkp);
            // converting to gray scale
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            // converting to unsigned 8 bits
            src.ConvertTo(src, MatType.CV_8U);
            // creating new temp Mat for 3 channels (as to make it work with mean shift)
            Mat src_rgb3 = new Mat();
            // converting from gray scale with 1 channel to B,G,R 3 channels
            Cv2.CvtColor(src, src_rgb3, ColorConversionCodes.GRAY2BGR, 3);

            // appling filter for n times with already filtered image (like anisotropic diffusion)
            for (int i = 0; i < iterations; i++)
            {
                // Creating new mat with 3 channels
                Mat tmp_mat = new Mat(src_rgb3.Size(), src_rgb3.Type());
                // Appling mean shift filter
                Cv2.PyrMeanShiftFiltering(src_rgb3, tmp_mat, spatialWindowRadius, grayscaleWindowRadius, 1);
                // saving result into src_rgb3
                tmp_mat.CopyTo(src_rgb3);
                // removing no longer used variable from memory
                tmp_mat.Dispose();
            }

            // converting from B,G,R 3 channels to gray scale with 1 channel
            Cv2.CvtColor(src_rgb3, src_rgb3, ColorConversionCodes.BGR2GRAY);
            // returned result
            Mat dst = new Mat();
            // converting back to the input type
            src_rgb3.ConvertTo(dst, src_bkp.Type());
            // result
            return dst;
        }
        #endregion

        #region Bilateral Filtering
        /// <summary>
        /// This method performs the bilateral smoothing filtering
        /// Bilatera filtering combines Gaussian filter for smoothing with Gaussian filter for intesity to acomplish smoothing without blurring the edges 
        /// </summary>
        /// <param name="src">src input image </param>
        /// <param name="sigmaGray">Color space sigma</param>
        /// <param name="sigmaSpace">Coordinate space sigma</param>
        /// <param name="iterations">Number of iterations</param>
        /// <returns></returns>
        internal static Mat BilateralSmoothingFilter(Mat src, float sigmaGray, float sigmaSpace, int iterations)
        {
            // Only grayscale is filtered, and the result has the gray image's type.
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);

            // converting to float32
            Mat srcFloat = new Mat();
            // The filter runs on 32-bit float so repeated passes do not round to integers between
            // iterations.
            src.ConvertTo(srcFloat, MatType.CV_32FC1);

            // appling filter for n times with already filtered image (like anisotropic diffusion)
            for (int i = 0; i < iterations; i++)
            {
                // Creating new mat
                Mat tmp_mat = new Mat();
                // Appling bilateral filter
                Cv2.BilateralFilter(srcFloat, tmp_mat, (int)sigmaSpace, sigmaGray, sigmaSpace, BorderTypes.Replicate);
                // saving result into srcFloat
                tmp_mat.CopyTo(srcFloat);
                // removing no longer used variable from memory
                tmp_mat.Dispose();
            }
            Mat dst = new Mat();
            // The float result is converted back to the gray input type, so values outside that
            // range saturate.
            srcFloat.ConvertTo(dst, src.Type());
            // result
            return dst;
        }
        #endregion

        #region Mulipleof2Size
        /// <summary>
        /// This method returns the multiple of 2 size of an image
        /// This is necessary for the split and merge filtering
        /// </summary>
        /// <param name="src">src input</param>
        /// <param name="N">Multiple</param>
        /// <returns></returns>
        private static int MultipleNSize(Mat src, int N)
        {
            // getting row size
            int distMaxRowsCols = src.Cols;
            // getting maximium distance of rows and cols
            if (distMaxRowsCols < src.Rows)
                distMaxRowsCols = src.Rows;
            // result
            int distMax = distMaxRowsCols;
            // if mod is different from 0
            if (distMaxRowsCols % N != 0)
                // get the next multiple of N
                distMax = (int)(Math.Floor(((double)distMaxRowsCols / (double)N)) + 1) * N;
            // return distance max
            return distMax;
        }
        #endregion

        #region Split And Merge Filtering 2
        /// <summary>
        /// This method iterates over src, generating a list of Mat subdivisions from src and storing them in a list
        /// </summary>
        /// <param name="src">src Input image padded</param>
        /// <param name="ds">Subdivsion rate</param>
        /// <param name="pt">Poinst reference </param>
        /// <returns></returns>
        private static List<Mat> GetQuadrants(Mat src, int ds, ref List<Point> pt)
        {
            // returned list
            List<Mat> ls = new List<Mat>();
            // calculating width and heigth of the subdivision
            int m = (src.Cols / ds);
            // Integer division gives each quadrant's size. Any remainder rows or columns on the
            // right or bottom belong to no quadrant and are left unchanged.
            int n = (src.Rows / ds);

            // iterating over
            for (int i = 0; i < ds; ++i)
                for (int j = 0; j < ds; ++j)
                {
                    // calculating rectangles for roi
                    Rect roi_rect = new Rect((j * m), (i * n), m, n);
                    // roi
                    Mat tempMat = new Mat(src, roi_rect);
                    // converting to channel with float32
                    tempMat.ConvertTo(tempMat, MatType.CV_32FC1);
                    // adding to list
                    ls.Add(tempMat);
                    // saving point in list
                    pt.Add(new Point((j * m), (i * n)));
                } // end of for loops

            // returning the list
            return ls;
        }
        /// <summary>
        /// This method performs the Split and merge algorithm
        /// It is an iterative method with the intt parameters and recursive calls
        /// 
        /// ds Subdivision rate 2 = 2x2, 3 = 3x3, 4=4x4
        /// </summary>
        /// <param name="srcx">Input Image</param>
        /// <param name="ds">Subdivision rate </param>
        /// <param name="diffRange">Pixel difference in intensity</param>
        /// <param name="minSize">Minimum quadrant size</param>
        private static void SplitAndMerge(Mat srcx, ref int ds, double diffRange, int minSize)
        {
            // pt is filled in the same order as the quadrant list, so pt[i] is the top-left corner
            // of quadrants[i] inside srcx.
            List<Point> pt = new List<Point>();
            // splitting the image rate ds
            List<Mat> quadrants = new List<Mat>();
            // With ds = 2, a 92x92 image gives four 46x46 tiles in row-major order.
            quadrants = GetQuadrants(srcx, ds, ref pt);
            // calculating mean
            double mean = (double)srcx.Mean();
            // list for two maxs
            List<double> val = new List<double>();
            // For each quadrant, valM holds the midpoint of its range, valm its minimum and valMM
            // its maximum, indexed like the quadrants.
            List<double> valM = new List<double>();
            // The minimum per quadrant, stored at the same index as the quadrant.
            List<double> valm = new List<double>();
            // The maximum per quadrant, stored at the same index as the quadrant.
            List<double> valMM = new List<double>();

            // checking differences
            for (int i = 0; i < quadrants.Count; i++)
            {
                // min and max
                double maxValue = Double.MinValue, minValue = Double.MaxValue;
                // getting min and max values
                Cv2.MinMaxLoc(quadrants[i], out minValue, out maxValue);
                // adding to list
                val.Add(maxValue - minValue);
                // adding mean 
                valM.Add(minValue + (maxValue - minValue) / 2);
                // saving minx and max no add to lsit
                valm.Add(minValue);
                // val[i] is the intensity spread that decides below whether quadrant i is split
                // further.
                valMM.Add(maxValue);
            } // end of for loops for mins and max

            // now checing all quadrants with differences 
            for (int i = 0; i < quadrants.Count; i++)
            {
                // checking wether the miminum sise condition has been met
                if (quadrants[i].Rows * quadrants[i].Cols > minSize)
                {
                    // condition for difference
                    if (val[i] > diffRange)
                    {
                        // recursion from divide and conquer (D&C)
                        SplitAndMerge(quadrants[i], ref ds, diffRange, minSize);
                    }
                    else
                    {
                        // assigning mean
                        quadrants[i] = quadrants[i] * 0 + (Scalar)(float)(double)quadrants[i].Mean();
                    }
                } // end of child conditiion
                else
                {
                    // too small to be reprocessed
                    // finish processing assigning the mean
                    quadrants[i] = quadrants[i] * 0 + (Scalar)(float)(double)quadrants[i].Mean();
                }
            } // end of for
            // reconstruction of src image (adding to src)
            for (int i = 0; i < quadrants.Count; i++)
            {
                // pt gives the offset for writing a flattened quadrant back into its place in the
                // parent.
                int pY = pt[i].Y;
                int pX = pt[i].X;
                // adding to src
                for (int r = 0; r < quadrants[i].Rows; r++)
                {
                    // Writing back pixel by pixel keeps the float values of the quadrants in the
                    // parent image.
                    for (int c = 0; c < quadrants[i].Cols; c++)
                    {
                        // assigning smoothed intensity
                        srcx.Set<float>(r + pY, c + pX, quadrants[i].Get<float>(r, c));
                    } // end of childr for
                } // end of parent for
            } // end of for
        }

        /// <summary>
        /// minSize is compared against a quadrant's area in pixels, not its side. The default 9
        /// stops splitting at about 3x3.
        /// </summary>
        internal static Mat SplitAndMergeFiltering(Mat src, double diffRange, int minSize = 9)
        {
            // converting to gray
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);

            // subdivision rate
            int ds = 2;
            double minValue = Double.MinValue, maxValue = Double.MaxValue;
            // getting min and max values
            Cv2.MinMaxLoc(src, out minValue, out maxValue);

            // padding variables
            // padding to make the exact multiple of ds to perform the splitting ceil(col/ds) ex. 90/4 = (22.5 +1 =23,24)*4 = 92x92 padded dimension
            int distMax = MultipleNSize(src, ds);
            // creating new matrix of float single and 0 extended of the input image (faster)
            Mat img_padded = new Mat(distMax, distMax, MatType.CV_32FC1);
            // cropping borders
            Cv2.CopyMakeBorder(src, img_padded, 0, distMax - src.Rows, 0, distMax - src.Cols, BorderTypes.Replicate);
            // converting to 32 float
            img_padded.ConvertTo(img_padded, MatType.CV_32FC1);
            // median filter for noise removal
            img_padded = ComputerVisionLibrary.BasicSmoothingFilters.MedianFilter(img_padded, 3);

            // splitting and merging
            SplitAndMerge(img_padded, ref ds, diffRange / 2, minSize / 2);

            // Receives the final Gaussian-blurred image. Only the top-left src-sized part of it is
            // returned.
            Mat tempMat = new Mat();
            // image smoothing
            img_padded = ComputerVisionLibrary.BasicSmoothingFilters.MedianFilter(img_padded, 3);
            // The second pass uses the full difference and size limits. The first pass used
            // halves, so it split down to finer tiles.
            SplitAndMerge(img_padded, ref ds, diffRange / 1, minSize);
            // A 3x3 Gaussian softens the block edges that the flattening leaves between quadrants.
            Cv2.GaussianBlur(img_padded, tempMat, new OpenCvSharp.Size(3, 3), 1, 0, BorderTypes.Reflect101);

            // retuning image without the extra pixesl (padding removal)
            Rect rect = new Rect(0, 0, src.Cols, src.Rows);
            // The padding was added only on the bottom and right, so cropping from (0,0) gives
            // back the original area.
            Mat srcFloatPadOut = new Mat(tempMat, rect);
            // Converts back to the input type. Float values saturate to that type's range.
            srcFloatPadOut.ConvertTo(srcFloatPadOut, src.Type());
            // returning with the same type

            return srcFloatPadOut;
        }

        #endregion

        #region Directional Reaction-Diffusion 2 / Enhanced Shock Filtering / Directional Smoothing
        /// <summary>
        /// On a tie the first argument wins, so the order of the arguments sets the priority.
        /// </summary>
        private static int GetMax4(int a, int b, int c, int d)
        {

            // With a tie between a and a later value, this returns a.
            if (a >= b && a >= c && a >= d)
                return a;

            // Reached only when b strictly beats a and is not below c or d.
            if (b >= a && b >= c && b >= d)
                return b;

            // Reached only when c strictly beats both a and b and is not below d.
            if (c >= a && c >= b && c >= d)
                return c;

            // Reached only when d strictly beats a, b and c.
            if (d >= a && d >= b && d >= c)
                return d;

            // Fallback for the compiler; the four checks above already cover every ordering.
            return a;
        }

        /// <summary>
        /// On a tie the first argument wins.
        /// </summary>
        private static float GetMax3(float a, float b, float c)
        {
            // With a tie between a and a later value, this returns a.
            if (a >= b && a >= c)
                return a;

            // Reached only when b strictly beats a and is not below c.
            if (b >= a && b >= c)
                return b;

            // Reached only when c strictly beats both a and b.
            if (c >= a && c >= b)
                return c;

            // Fallback for the compiler; the three checks above already cover every ordering.
            return a;
        }

        /// <summary>
        /// Labels each inner pixel with one of 0, 45, 90 or 135. Each label is the direction of the
        /// three-pixel line through it with the largest intensity sum.
        /// </summary>
        private static Mat GetEdgeDirection(Mat img)
        {
            int ny = img.Rows;
            // The loops below skip the outer row and column, so the 3x3 neighbourhood stays inside
            // the image.
            int nx = img.Cols;
            // Rescaling to 0..255 before the byte conversion keeps float input from saturating.
            // Each three-pixel sum is then at most 765, which fits in an int.
            img = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(img, 0, 255);
            // Converts to bytes so the sums below read 8-bit values.
            img.ConvertTo(img, MatType.CV_8U);

            // Only inner pixels get a label; border pixels are not assigned in this method.
            Mat temp = new Mat(img.Size(), MatType.CV_8U);
            // The four running sums, one for each line direction.
            int top, diag1, ver, diag2;

            // The sums start at zero and are reset after every pixel.
            top = diag2 = ver = diag1 = 0;

            // Starts at row 1 and stops before the last row, so j - 1 and j + 1 stay valid.
            for (int j = 1; j < ny - 1; j++)
            {
                // Starts at column 1 and stops before the last column, so k - 1 and k + 1 stay
                // valid.
                for (int k = 1; k < nx - 1; k++)
                {
                    // "top" is the horizontal line: the pixel plus its left and right neighbours
                    // in the same row.
                    top = img.Get<byte>(j, k) + img.Get<byte>(j, k - 1) + img.Get<byte>(j, k + 1);
                    // The anti-diagonal through the pixel, from the lower left to the upper right.
                    diag1 = img.Get<byte>(j, k) + img.Get<byte>(j + 1, k - 1) + img.Get<byte>(j - 1, k + 1);
                    // The vertical line: the pixel plus the pixels above and below it.
                    ver = img.Get<byte>(j, k) + img.Get<byte>(j + 1, k) + img.Get<byte>(j - 1, k);
                    // The main diagonal through the pixel, from the upper left to the lower right.
                    diag2 = img.Get<byte>(j, k) + img.Get<byte>(j - 1, k - 1) + img.Get<byte>(j + 1, k + 1);

                    // The highest of the four sums picks the direction.
                    int maxDirIntensity = GetMax4(top, diag1, ver, diag2);

                    //  Reaction-Diffusion direction-oriented schemes
                    if (maxDirIntensity == top)
                    {
                        // The checks are not exclusive. On a tie the later check overwrites this
                        // one, so the order 0, 45, 90, 135 decides the winner.
                        temp.Set<byte>(j, k, 0);        // i = 0º
                    }

                    // A tie with the horizontal sum leaves 45 in place of 0.
                    if (maxDirIntensity == diag1)
                    {
                        // Later checks can still overwrite this label on a tie.
                        temp.Set<byte>(j, k, 45);       // i = 45º
                    }

                    // A tie with an earlier sum leaves 90 in place of that label.
                    if (maxDirIntensity == ver)
                    {
                        // Only the 135 check can still overwrite this label.
                        temp.Set<byte>(j, k, 90);       // i = 90º
                    }

                    // The last check, so on any tie that includes diag2, 135 wins.
                    if (maxDirIntensity == diag2)
                    {
                        // Final label for this pixel when diag2 holds the highest sum.
                        temp.Set<byte>(j, k, 135);       // i = 135º
                    }

                    // Resets the sums before the next pixel.
                    top = diag2 = ver = diag1 = 0;
                }
            }
            // Pixels along the image border keep whatever the new Mat held.
            return temp;
        }


        /// <summary>
        /// This method performs the directional reaction diffusion filtering
        /// </summary>
        /// <param name="src">Input Image</param>
        /// <param name="iter">Number of iterations n times</param>
        /// <returns></returns>
        internal static Mat DirectionalReactionDiffusion(Mat src, int iter = 2)
        {
            // converting to Float single 32 bits
            Mat src_iter = new Mat();
            // Works in float so the neighbour averages are not cut to 8 bits in between.
            src.ConvertTo(src_iter, MatType.CV_32FC1);

            // Getting direction of each pixel
            Mat edgeDirection = GetEdgeDirection(src_iter);

            // Sharpened image
            Mat imgSharpened = src_iter.Clone();

            // Directional Reaction-Diffusion
            for (int v = 0; v < iter; v++)
            {
                // The direction map is computed once from the input and reused for every
                // iteration. Border rows and columns of imgSharpened keep the input's values.
                for (int j = 1; j < src_iter.Rows - 1; j++)
                {
                    // Starts at column 1 and stops before the last column, so both neighbours
                    // along each direction exist.
                    for (int k = 1; k < src_iter.Cols - 1; k++)
                    {
                        // Along the chosen line, (sum - max) / 2 is the mean of the two smaller
                        // values, which pulls the pixel toward the dark side. For 10, 20, 30 it
                        // gives (60 - 30) / 2 = 15.
                        if (edgeDirection.Get<byte>(j, k) == 90)
                        {
                            // The (int) cast drops the fraction before the value is stored as
                            // float.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                    src_iter.Get<float>(j + 1, k) + src_iter.Get<float>(j - 1, k) -
                                    GetMax3(src_iter.Get<float>(j, k), src_iter.Get<float>(j + 1, k), src_iter.Get<float>(j - 1, k))) / 2));
                        }

                        // The same lower-two mean, taken along the 135-degree diagonal.
                        if (edgeDirection.Get<byte>(j, k) == 135)
                        {
                            // Same rule as the vertical case, using the upper-left and lower-right
                            // neighbours.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                    src_iter.Get<float>(j - 1, k - 1) + src_iter.Get<float>(j + 1, k + 1) -
                                    GetMax3(src_iter.Get<float>(j, k), src_iter.Get<float>(j - 1, k - 1), src_iter.Get<float>(j + 1, k + 1))) / 2));
                        }

                        // top direction
                        if (edgeDirection.Get<byte>(j, k) == 0)
                        {
                            // Same rule along the row, using the left and right neighbours.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                      src_iter.Get<float>(j, k - 1) + src_iter.Get<float>(j, k + 1) -
                                      GetMax3(src_iter.Get<float>(j, k), src_iter.Get<float>(j, k - 1), src_iter.Get<float>(j, k + 1))) / 2));
                        }

                        // The same lower-two mean, taken along the 45-degree diagonal.
                        if (edgeDirection.Get<byte>(j, k) == 45)
                        {
                            // Same rule using the upper-right and lower-left neighbours.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                      src_iter.Get<float>(j - 1, k + 1) + src_iter.Get<float>(j + 1, k - 1) -
                                      GetMax3(src_iter.Get<float>(j, k), src_iter.Get<float>(j - 1, k + 1), src_iter.Get<float>(j + 1, k - 1))) / 2));
                        }
                    }
                }
                // copying result
                imgSharpened.CopyTo(src_iter);
            }
            // The last pass is returned as float, not converted back to the input type.
            return imgSharpened;
        }

        /// <summary>
        /// Averages each pixel with its two neighbours along its edge direction. This smooths along
        /// edges, not across them.
        /// </summary>
        internal static Mat EnhanceDirectional(Mat src, int iter = 3)
        {
            // converting to Float single 32 bits
            Mat src_iter = new Mat();
            // Float copy of the input; every pass reads from it and writes into imgSharpened.
            src.ConvertTo(src_iter, MatType.CV_32FC1);

            // Getting direction of each pixel
            Mat edgeDirection = GetEdgeDirection(src_iter);

            // Sharpened image
            Mat imgSharpened = src_iter.Clone();

            // Directional Smoothing
            for (int v = 0; v < iter; v++)
            {
                // The direction map is fixed from the input; border pixels of the result keep the
                // input's values.
                for (int j = 1; j < src_iter.Rows - 1; j++)
                {
                    // Starts at column 1 and stops before the last column, so both neighbours
                    // along each direction exist.
                    for (int k = 1; k < src_iter.Cols - 1; k++)
                    {
                        // The mean of three is truncated toward zero, so 10, 20, 31 gives 20.
                        if (edgeDirection.Get<byte>(j, k) == 90)
                        {
                            // The pixel and the pixels above and below it, averaged.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                    src_iter.Get<float>(j + 1, k) + src_iter.Get<float>(j - 1, k)) / 3));
                        }

                        // Averages the pixel with its upper-left and lower-right neighbours.
                        if (edgeDirection.Get<byte>(j, k) == 135)
                        {
                            // The (int) cast drops the fraction before the value is stored as
                            // float.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                    src_iter.Get<float>(j - 1, k - 1) + src_iter.Get<float>(j + 1, k + 1)) / 3));
                        }

                        // top direction
                        if (edgeDirection.Get<byte>(j, k) == 0)
                        {
                            // The pixel and its left and right neighbours, averaged.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                      src_iter.Get<float>(j, k - 1) + src_iter.Get<float>(j, k + 1)) / 3));
                        }

                        // Averages the pixel with its upper-right and lower-left neighbours.
                        if (edgeDirection.Get<byte>(j, k) == 45)
                        {
                            // The (int) cast drops the fraction before the value is stored as
                            // float.
                            imgSharpened.Set<float>(j, k, (int)((src_iter.Get<float>(j, k) +
                                      src_iter.Get<float>(j - 1, k + 1) + src_iter.Get<float>(j + 1, k - 1)) / 3));
                        }
                    }
                }
                // copying result
                imgSharpened.CopyTo(src_iter);
            }
            // Returned as float, not converted back to the input type.
            return imgSharpened;
        }
        #endregion

        #region Anisotropic diffusion with smooth Beltrami / Additive Operator Splitting aka AOS
        /// <summary>
        /// Method fir triadiagonal matrix
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="f"></param>
        /// <param name="n"></param>
        private static void Tridcy(float[] a, float[] b, float[] c, float[] f, long n) // triadiagonal matrix
        {
            // Elimination for a cyclic tridiagonal system. The corner terms are gathered into the
            // last row (b, f at n - 1) and into the a column as the fill-in. Any zero pivot is
            // replaced by 1 to avoid dividing by zero.
            for (int j = 1; j < n - 1; j++)
            {
                // Removes the subdiagonal entry of row j using the pivot of the row above.
                b[j] -= (c[j - 1] * a[j]) / (b[j - 1] != 0 ? b[j - 1] : 1);
                // Folds the corner coefficient c[n - 1] into the last diagonal entry.
                b[n - 1] -= (a[j - 1] * c[n - 1]) / (b[j - 1] != 0 ? b[j - 1] : 1);
                // Applies the same row operation to the right-hand side.
                f[j] -= (f[j - 1] * a[j]) / (b[j - 1] != 0 ? b[j - 1] : 1);
                // The last row's right-hand side takes the matching update from the corner
                // elimination.
                f[n - 1] -= (f[j - 1] * c[n - 1]) / (b[j - 1] != 0 ? b[j - 1] : 1);
                // a[j] becomes the fill-in that links row j to the last unknown.
                a[j] = (-a[j - 1] * a[j]) / (b[j - 1] != 0 ? b[j - 1] : 1);

                // In the row before the last, the fill-in merges with the ordinary superdiagonal.
                if (j == (n - 2))
                {
                    // The fill-in and the superdiagonal both point at the last unknown here, so
                    // they are added together.
                    a[j] += c[j];
                }

                // The corner term travels one column to the right at each step.
                c[n - 1] = (-c[j - 1] * c[n - 1]) / (b[j - 1] != 0 ? b[j - 1] : 1);

                // In the row before the last, the travelling corner reaches the last subdiagonal
                // entry.
                if (j == (n - 2))
                {
                    // At that point the corner term merges with a[j + 1].
                    c[n - 1] += a[j + 1];
                }
            }
            // Finishes the elimination of the last row.
            b[n - 1] -= (a[n - 2] * c[n - 1]) / (b[n - 2] != 0 ? b[n - 2] : 1);
            // Applies the last elimination step to the right-hand side.
            f[n - 1] -= (f[n - 2] * c[n - 1]) / (b[n - 2] != 0 ? b[n - 2] : 1);
            // Solves the last unknown first; the others all depend on it.
            f[n - 1] = (f[n - 1] / (b[n - 1] != 0 ? b[n - 1] : 1));
            // The row before the last needs only the last unknown.
            f[n - 2] = ((f[n - 2] - (a[n - 2] * f[n - 1])) / (b[n - 2] != 0 ? b[n - 2] : 1));

            // Back substitution; each row uses the last unknown through its fill-in and the next
            // unknown through c.
            for (int j = (int)n - 3; j >= 0; j--)
                f[j] = (f[j] - (a[j] * f[n - 1]) - (c[j] * f[j + 1])) / (b[j] != 0 ? b[j] : 1);
        }


        /// <summary>
        /// Function to do exchange of information
        /// </summary>
        /// <param name="inImg"></param>
        /// <param name="W"></param>
        private static void exchange(Mat inImg,              // I
                                     Mat W)
        {

            // Both Mats must be CV_32F and of equal size, since every pixel is read by index.
            int nx = inImg.Cols;
            int ny = inImg.Rows;

            // Holds each inImg value while the swap copies W into inImg.
            Mat temp = new Mat(inImg.Size(), MatType.CV_32FC1);

            // After this loop inImg holds the new step and W holds the previous image.
            for (int j = 0; j < ny; j++)                   /* exchange function */
            {
                // Swaps one pixel at a time through temp.
                for (int k = 0; k < nx; k++)
                {
                    // Keeps the old inImg value before it is overwritten.
                    temp.Set<float>(j, k, inImg.Get<float>(j, k));
                    // inImg takes the new step result.
                    inImg.Set<float>(j, k, W.Get<float>(j, k));
                    // W takes the old value.
                    W.Set<float>(j, k, temp.Get<float>(j, k));
                }
            }
        }


        /// <summary>
        /// Function to do Preliminary calculations
        /// </summary>
        /// <param name="inImg"></param>
        /// <param name="Gind"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        private static void Preliminary(Mat inImg,          // I
                                 Mat Gind,        // Gind
                                 float dx,        // dx
                                 float dy         // dy
                                 )
        {
            // nx counts columns and ny counts rows.
            int nx = inImg.Cols;
            int ny = inImg.Rows;
            // Central-difference gradient components at each pixel.
            float Ax, Ay;

            // Index of the last row.
            int maxV_j = ny - 1;
            // Index of the last column.
            int maxV_k = nx - 1;

            // The loops start at 1, so row 0 and column 0 of Gind keep the flat-area weight 1 that
            // SmoothBeltrami fills it with.
            for (int j = 1; j <= maxV_j; j++)
            {
                // Runs up to and including the last column, which the check below handles.
                for (int k = 1; k <= maxV_k; k++)
                {
                    // Only the last column can meet this check, since k starts at 1. There the x
                    // derivative is taken as 0.
                    if (k == 0 || k == maxV_k)
                    {
                        // No right neighbour exists on the last column.
                        Ax = 0;
                    }
                    else
                    {
                        // Central difference. A zero or negative dx is replaced by 1e-6 in the
                        // divisor.
                        Ax = (inImg.Get<float>(j, k + 1) - inImg.Get<float>(j, k - 1)) / (dx * 2 > 0 ? dx * 2 : 0.000001f);
                    }
                    // Only the last row can meet this check, since j starts at 1. There the y
                    // derivative is taken as 0.
                    if (j == 0 || j == maxV_j)
                    {
                        // No lower neighbour exists on the last row.
                        Ay = 0;
                    }
                    else
                    {
                        // Central difference. A zero or negative dy is replaced by 1e-6 in the
                        // divisor.
                        Ay = (inImg.Get<float>(j + 1, k) - inImg.Get<float>(j - 1, k)) / (dy * 2 > 0 ? dy * 2 : 0.000001f);
                    }
                    // Beltrami weight 1 / (1 + |grad|^2), always in (0, 1]. A flat area gives 1
                    // and a gradient of 3 gives 0.1.
                    Gind.Set<float>(j, k, 1 / (Ax * Ax + Ay * Ay + 1));
                }
            }
        }


        /// <summary>
        /// Function to do AOS_X
        /// </summary>
        /// <param name="ky"></param>
        /// <param name="inImg"></param>
        /// <param name="Gind"></param>
        /// <param name="Waos"></param>
        /// <param name="beta"></param>
        /// <param name="alphax"></param>
        /// <param name="alphay"></param>
        private static void AOS_X(int ky,       // ky
                           Mat inImg,     // I
                           Mat Gind,     // Gind
                           Mat Waos,     // Waos
                           float beta,   // beta
                           float alphax, // alphax
                           float alphay  // alphay
                           )
        {
            // M counts columns and N counts rows.
            int M = inImg.Cols;
            int N = inImg.Rows;

            // One tridiagonal system per row, one entry per column.
            float[] a1 = new float[M];
            // Diagonal of the system.
            float[] b1 = new float[M];
            // Superdiagonal of the system.
            float[] c1 = new float[M];
            // Right-hand side; after Tridcy it holds the solution.
            float[] d1 = new float[M];


            // beta is already in radians here.
            float Sb = (float)Math.Sin(beta);
            // cos(beta) weights the neighbour diffusivities.
            float Cb = (float)Math.Cos(beta);

            // Fills every column; at the two ends the missing neighbour weight is the end's own.
            for (int kx = 0; kx < M; kx++)
            {
                // Right neighbour weight, scaled by cos(beta).
                float Gxp = Cb * Gind.Get<float>(ky, Math.Min(kx + 1, M - 1));
                // Left neighbour weight, scaled by cos(beta).
                float Gxm = Cb * Gind.Get<float>(ky, Math.Max(kx - 1, 0));
                // The centre weight grows with sin(beta) and shrinks with cos(beta). This is how
                // beta steers the diffusion.
                float Gxy = (2 * Sb - Cb) * Gind.Get<float>(ky, kx);
                // Coupling to the left neighbour.
                a1[kx] = -alphax * (Gxm + Gxy);
                // Coupling to the right neighbour.
                c1[kx] = -alphax * (Gxy + Gxp);
                // The diagonal is 1 minus the two off-diagonals, so each row of the implicit
                // system sums to 1.
                b1[kx] = 1 + alphax * (Gxm + Gxy) + alphax * (Gxy + Gxp);
                // The current row of the image is the right-hand side.
                d1[kx] = inImg.Get<float>(ky, kx);
            }

            // Folds the wrap-around coupling of the first row into its superdiagonal.
            c1[0] += a1[0];
            // The first row has no left neighbour.
            a1[0] = 0;
            // Folds the wrap-around coupling of the last row into its subdiagonal.
            a1[M - 1] += c1[M - 1];
            // The last row has no right neighbour.
            c1[M - 1] = 0;

            // Solves in place; d1 comes back holding the row's result.
            Tridcy(a1, b1, c1, d1, M);

            // Writes the whole row, including the two end columns.
            for (int kx = 0; kx < M; kx++)
            {
                // The two directions are averaged, so each solution is halved, and negative
                // values are clamped to 0. This pass overwrites Waos, so it must run before AOS_Y
                // adds to it.
                float aux = d1[kx] * 0.5f;
                // Negative values are clamped to zero.
                if (aux < 0)
                {
                    // Stores 0 in place of a negative value.
                    Waos.Set<float>(ky, kx, 0);
                }
                else
                {
                    // Stores the scaled value.
                    Waos.Set<float>(ky, kx, aux);
                }
            }

            // The arrays are released so the collection below can reclaim them.
            a1 = null;
            // Released together with the other work arrays.
            b1 = null;
            // Released together with the other work arrays.
            c1 = null;
            // Released together with the other work arrays.
            d1 = null;

            // Runs once per image row, so every call forces a full collection.
            GC.Collect();

        }


        /// <summary>
        /// Function to do AOS_Y
        /// </summary>
        /// <param name="kx"></param>
        /// <param name="inImg"></param>
        /// <param name="Gind"></param>
        /// <param name="Waos"></param>
        /// <param name="beta"></param>
        /// <param name="alphax"></param>
        /// <param name="alphay"></param>
        private static void AOS_Y(int kx,       // kx
                           Mat inImg,  // I
                           Mat Gind,   // Gind
                           Mat Waos,  // Waos
                           float beta,  // beta
                           float alphax,// alphax
                           float alphay  //alphay
                           )
        {
            // M counts columns and N counts rows.
            int M = inImg.Cols;
            // One tridiagonal system per column, one entry per row.
            int N = inImg.Rows;

            // Subdiagonal of the system.
            float[] a1 = new float[N];
            // Diagonal of the system.
            float[] b1 = new float[N];
            // Superdiagonal of the system.
            float[] c1 = new float[N];
            // Right-hand side; after Tridcy it holds the solution.
            float[] d1 = new float[N];

            // beta is already in radians here.
            float Sb = (float)Math.Sin(beta);
            // cos(beta) weights the neighbour diffusivities.
            float Cb = (float)Math.Cos(beta);

            // Index of the last row.
            int maxV_ky = N - 1;

            // Fills every row; at the two ends the missing neighbour weight is the end's own.
            for (int ky = 0; ky <= maxV_ky; ky++)
            {
                // Lower neighbour weight, scaled by cos(beta).
                float Gyp = Cb * Gind.Get<float>(Math.Min(ky + 1, maxV_ky), kx);
                // Upper neighbour weight, scaled by cos(beta).
                float Gym = Cb * Gind.Get<float>(Math.Max(ky - 1, 0), kx);
                // The centre weight grows with sin(beta) and shrinks with cos(beta).
                float Gyx = (2 * Sb - Cb) * Gind.Get<float>(ky, kx);
                // Coupling to the upper neighbour.
                a1[ky] = -alphay * (Gym + Gyx);
                // Coupling to the lower neighbour.
                c1[ky] = -alphay * (Gyx + Gyp);
                // The diagonal is 1 minus the off-diagonals, as in AOS_X.
                b1[ky] = 1f - a1[ky] - c1[ky];
                // The current column of the image is the right-hand side.
                d1[ky] = inImg.Get<float>(ky, kx);
            }

            // Folds the wrap-around coupling of the first row into its superdiagonal.
            c1[0] += a1[0];
            // The first row has no upper neighbour.
            a1[0] = 0;
            // Folds the wrap-around coupling of the last row into its subdiagonal.
            a1[maxV_ky] += c1[maxV_ky];
            // The last row has no lower neighbour.
            c1[maxV_ky] = 0;

            // Solves in place; d1 comes back holding the column's result.
            Tridcy(a1, b1, c1, d1, maxV_ky + 1);

            // Every row, the last included, adds the column result.
            for (int ky = 0; ky <= maxV_ky; ky++)
            {
                // Adds to the row-pass result in Waos, then clamps at 0. This depends on AOS_X
                // having run for every row first.
                float aux = Waos.Get<float>(ky, kx) + d1[ky] * 0.5f;
                // Negative sums are clamped to zero.
                if (aux < 0)
                {
                    // Stores 0 in place of a negative sum.
                    Waos.Set<float>(ky, kx, 0);
                }
                else
                {
                    // Stores the summed value.
                    Waos.Set<float>(ky, kx, aux);
                }
            }

            // Releases the work arrays for this column.
            a1 = null;
            // Released together with the other work arrays.
            b1 = null;
            // Released together with the other work arrays.
            c1 = null;
            // Released together with the other work arrays.
            d1 = null;
        }


        /// <summary>
        /// Core method Anisotropic diffusion with smooth Beltrami 
        /// </summary>
        /// <param name="src">Input image </param>
        /// <param name="Scale">Filtering scale</param>
        /// <param name="Accln">Acceleration degree</param>
        /// <param name="beta">Type diffusion in degrees: 90 - isotropic and derivatives; 0 - anisotropic</param>
        /// <returns></returns>
        internal static Mat SmoothBeltrami(Mat src,   // I
                                // Input image 
                                 float Scale,       // Filtering scale                              
                                 float Accln,       // Acceleration degree
                                 float beta)        // Type diffusion: 90 –isotropic and derivatives; 0 – anisotropic)
        {
            // nx counts columns and ny counts rows.
            int nx = src.Cols;
            // The image needs at least 2 rows, or dy below divides by zero.
            int ny = src.Rows;
            // Lx equals the last column index, so dx below is exactly 1.
            float Lx = (float)nx - 1;
            // Ly equals the last row index, so dy below is exactly 1.
            float Ly = (float)ny - 1;

            // temp 
            Mat src_tmpd = new Mat();
            // Works in float so the scaled AOS sums keep their fractions.
            src.ConvertTo(src_tmpd, MatType.CV_32FC1);

            // backup 
            Mat inImgBkp = new Mat(src_tmpd.Size(), MatType.CV_32FC1);
            // inImgBkp is the evolving image; src_tmpd stays as the first float copy.
            src_tmpd.CopyTo(inImgBkp);

            // Accumulates the row pass and then the column pass of each step.
            Mat Waos = new Mat(src_tmpd.Size(), MatType.CV_32FC1);
            // Beltrami weights, refreshed at the start of every step.
            Mat Gind = new Mat(src_tmpd.Size(), MatType.CV_32FC1, new Scalar(1));

            // Index of the last row.
            int maxV_ky = ny - 1;   // nyM1
            // Index of the last column.
            int maxV_kx = nx - 1;   // nxM1

            // converting degrees to radians
            beta *= (float)(Math.PI / 180);

            // dx = Lx / (nx - 1) = 1, so sqdx = 1.
            float dx = Lx / maxV_kx;    // Lx / nxM1
            // Square root of the x grid spacing, used in the time step.
            float sqdx = (float)Math.Sqrt(dx);
            // dy = Ly / (ny - 1) = 1, so sqdy = 1.
            float dy = Ly / maxV_ky; // Ly / nyM1
            // Square root of the y grid spacing, used in the time step.
            float sqdy = (float)Math.Sqrt(dy);
            // With dx = dy = 1 this gives dt = Accln / 2.
            float dt = Accln*1 / (sqdx + sqdy);
            // alphax = dt / dx^2 = dt, since dx is 1.
            float alphax = dt / (float)Math.Pow(dx, 2);
            // alphay = dt / dy^2 = dt, since dy is 1.
            float alphay = dt / (float)Math.Pow(dy, 2);


            // Step count is Scale / dt, truncated. Scale 10 with Accln 1 gives dt 0.5 and 20
            // steps; a Scale below dt gives none.
            for (int cont = 0, steps = (int)(Scale / dt); cont < steps; cont++)
            {
                // Initialization phase ///////////////////////////////////////////
                Preliminary(inImgBkp, Gind, dx, dy); // for kx, ky, Gind /////////////


                // AOS phase /////////////////////////////////////////////////////// 

                // Cycle in OY direction ///////////////////////////////////////////
                for (int ky = 0; ky <= maxV_ky; ky++)
                {
                    // Every row must be solved before the column pass, because AOS_Y adds to what
                    // AOS_X wrote.
                    AOS_X(ky, inImgBkp, Gind, Waos, beta, alphax, alphay);
                }

                // Cycle in OX direction ///////////////////////////////////////////
                for (int kx = 0; kx <= maxV_kx; kx++)
                {
                    // Every column adds its result to the row pass already stored in Waos.
                    AOS_Y(kx, inImgBkp, Gind, Waos, beta, alphax, alphay);
                }

                //Exchange phase /////////////////////////////////////////////////////
                exchange(inImgBkp, Waos);
            }

            // removing no longer used
            Waos = null;
            // Drops the references; the values are not needed after the loop.
            Gind = null;
            // returning with the same type
            Mat dst = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(inImgBkp, 0, 255);
            // The image is stretched to 0..255 before the type conversion, so the output spans the
            // full 8-bit range whatever the input range.
            dst.ConvertTo(dst, src.Type());
            // Returns the rescaled image in the input's type.
            return dst;
        }
        #endregion

        #region Coherence-Enhancing Shock Filter
        /// <summary>
        /// Coherence-Enhancing Shock Filter which emulates a deconvolution operation tath shoul deblure an image without disturning the contours
        /// </summary>
        /// <param name="src">src input image</param>
        /// <param name="ksize">kernel size</param>
        /// <param name="neighbSize">Neighbor size</param>
        /// <param name="iter">Number of iterations</param>
        /// <param name="blend">blend of input to output</param>
        /// <returns></returns>
        internal static Mat CoherenceEnhancingFilter(Mat src, int ksize, int neighbSize = 3, int iter = 10, float blend = 0.5f)
        {
            // result 
            Mat dst = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);

            // Each pass sharpens the blended result of the pass before, but the eigenvectors come
            // from src every time.
            for (int i = 0; i < iter; i++)
            {
                // temp img
                Mat img = new Mat();
                // converting to 8 bits
                dst.ConvertTo(img, MatType.CV_8UC1);
                // Six channels per pixel: λ1, λ2, then the x and y of the first eigenvector, then
                // the x and y of the second.
                Mat eigenValsAndVecs = new Mat();
                // Calculates eigenvalues and eigenvectors of image blocks for corner detection, on
                // the gray source, since it takes one channel only.
                Cv2.CornerEigenValsAndVecs(ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src), eigenValsAndVecs, neighbSize, 3, BorderTypes.Reflect101);
                // One Mat per channel of eigenValsAndVecs.
                Mat[] eigenPlanes;
                // Splitting eigenvalues and eigenvectors from eigenValsAndVecs.
                Cv2.Split(eigenValsAndVecs, out eigenPlanes);
                // Channels 2 and 3 are the x and y of the first eigenvector, taken as the dominant
                // direction v.
                Mat v20 = eigenPlanes[2];
                Mat v21 = eigenPlanes[3];

                // gradients
                Mat gradX = new Mat();
                // Mixed second derivative Ixy.
                Mat gradY = new Mat();
                // Second derivative Iyy.
                Mat gradZ = new Mat();

                // Second derivatives Ixx, Ixy and Iyy, which give the second derivative along v in
                // the test below.
                Cv2.Sobel(img, gradX, MatType.CV_32FC1, 2, 0, ksize, 1, 0, BorderTypes.Reflect101);
                // The mixed derivative that fills gradY.
                Cv2.Sobel(img, gradY, MatType.CV_32FC1, 1, 1, ksize, 1, 0, BorderTypes.Reflect101);
                // The Iyy derivative that fills gradZ.
                Cv2.Sobel(img, gradZ, MatType.CV_32FC1, 0, 2, ksize, 1, 0, BorderTypes.Reflect101);


                // gradient image
                Mat tempImgMin = BasicMorphologyFilters.MorphologicalErosion(img, 3, 3, FilterShape.RECT);
                // Erosion gives the local minimum and dilation the local maximum. Each pixel
                // starts from the erosion value and is replaced by the dilation value where the
                // test below holds.
                Mat tempImgMax = BasicMorphologyFilters.MorphologicalDilation(img, 3, 3, FilterShape.RECT);

            // calculate Shock filter
            for (int ii = 0; ii < img.Rows; ii++)
                {
                    // Covers every pixel, since the derivative maps and both morphology results
                    // match img in size.
                    for (int j = 0; j < img.Cols; j++)
                    {
                        // bool checking if value is below 0, if true then = BackgroundValue(Imin) else Imax
                        if (v20.Get<float>(ii, j)*v20.Get<float>(ii, j)*gradX.Get<float>(ii, j)+2*v20.Get<float>(ii, j) * v21.Get<float>(ii, j)*gradY.Get<float>(ii, j) + v21.Get<float>(ii, j) * v21.Get<float>(ii, j) * gradZ.Get<float>(ii,j) < 0)
                            tempImgMin.Set<byte>(ii, j, tempImgMax.Get<byte>(ii,j));
                    }
                }

                // assign to result
                dst = img * (1 - blend) + tempImgMin * blend;

            }
            // result
            return dst;
        }
        #endregion
    }
}
