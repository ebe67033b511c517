/*
 * Turns an image into a black-and-white mask by one of several rules: an exact-value match, Otsu,
 * an adaptive Gaussian or mean window, the global mean, the mean plus a multiple of the standard
 * deviation, a caller-given value, or the Kittler minimum-error criterion. Every method except
 * GetForeground first runs the input through BasicSmoothingFilters.Img2Gray, and most then convert
 * it to 8-bit single channel. ThresholdKittler builds a histogram and scores each candidate level
 * with MinimumErrorOptimize. No state is shared between calls, and each method returns a new Mat.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComputerVisionLibrary
{
    class BasicThresholdingFilters
    {

        //Use to plot FG(u,v)=100 image (without ip.getThreshold)
        internal static Mat GetForeground(Mat src, int val)
        {
            // The float copy leaves the source untouched, and the int cast truncates each value,
            // so a pixel of 100.7 matches val 100.
            Mat filteredImg0 = new Mat();
            src.CopyTo(filteredImg0);
            filteredImg0.ConvertTo(filteredImg0, MatType.CV_32FC1, 1, 0);


            
            // The mask starts as zeros, and only pixels whose truncated value equals val are set
            // to 255, so it marks a single gray level.
            Mat foregroundImg = Mat.Zeros(src.Size(), MatType.CV_8UC1);

            for (int row = 0; row < src.Rows; row++)
            {
                for (int col = 0; col < src.Cols; col++)
                {
                    if ((int)filteredImg0.Get<float>(row, col) == val)
                    {
                        foregroundImg.Set<byte>(row, col, 255);
                    }
                }
            }

            return foregroundImg;
        }


        //Use threshold image
        internal static Mat ThresholdingOtsu(Mat src)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            // The in-place conversion saturates values into 0..255 for the 8-bit thresholding
            // below.
            src.ConvertTo(src, MatType.CV_8UC1, 1, 0);
            Mat filteredImg0 = new Mat();

            //Threshold by Otsu (An automatic threshold picking method):
            double maxVal0 = double.MaxValue;
            // MinMaxLoc overwrites both starting values, and only the maximum is used, as the
            // foreground value.
            double minVal0 = double.MinValue;

            //2. Find max and min pixel
            Cv2.MinMaxLoc(src, out minVal0, out maxVal0);

            //3. Threshold image from src to filteredImages_0 using ThresholdTypes.Otsu
            Cv2.Threshold(src, filteredImg0, 1, maxVal0, ThresholdTypes.Otsu);


            // With the Otsu flag, the thresh argument of 1 is ignored and the level is picked from
            // the histogram. Pixels above it get maxVal0, the brightest input value, and the rest
            // get 0.
            return filteredImg0;
        }


        //Use threshold image
        internal static Mat ThresholdingAdaptiveGaussian(Mat src, int windowSize)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_8UC1, 1, 0);
            Mat filteredImg0 = new Mat();

            //Threshold with neighborhood variance (Very Important):
            double maxVal0 = double.MaxValue;
            double minVal0 = double.MinValue;
            Cv2.MinMaxLoc(src, out minVal0, out maxVal0);
            // Each pixel is compared with the Gaussian-weighted mean of its windowSize by
            // windowSize neighborhood minus C = 0. Pixels above it get maxVal0 and the rest get 0.
            // OpenCV requires windowSize to be odd and greater than 1.
            Cv2.AdaptiveThreshold(src, filteredImg0, maxVal0, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, windowSize, 0);


            return filteredImg0;
        }


        //Use threshold image
        internal static Mat ThresholdingAdaptiveMean(Mat src, int windowSize)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_8UC1, 1, 0);
            Mat filteredImg0 = new Mat();

            //Threshold with neighborhood variance (Very Important):
            double maxVal0 = double.MaxValue;
            double minVal0 = double.MinValue;
            Cv2.MinMaxLoc(src, out minVal0, out maxVal0);
            // This works like the Gaussian variant but uses a plain box mean, so every neighbor in
            // the window counts equally.
            Cv2.AdaptiveThreshold(src, filteredImg0, maxVal0, AdaptiveThresholdTypes.MeanC, ThresholdTypes.Binary, windowSize, 0);

            return filteredImg0;
        }


        //Use threshold image
        internal static Mat ThresholdingAtMean(Mat src)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_8UC1, 1, 0);
            

            //Threshold at input image mean:
            float Mean = (float)src.Mean();
            Mat filteredImg0 = new Mat(src.Size(), src.Type());
            // The threshold Mat is 8-bit, so the float mean is rounded to a byte, for example
            // 127.6 becomes 128. Compare writes 255 where src is strictly greater and 0 elsewhere.
            Mat thresholdMat = Mat.Ones(filteredImg0.Size(), filteredImg0.Type());
            thresholdMat = thresholdMat * Mean;
            Cv2.Compare(src, thresholdMat, filteredImg0, CmpTypes.GT);
            
            return filteredImg0;
        }


        //Use threshold image
        internal static Mat ThresholdingAtMeanPlusStd(Mat src, float alpha = 1)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_8UC1, 1, 0);
            Mat intImage = new Mat();
            // The float copy keeps squares and sums from saturating at 255.
            src.ConvertTo(intImage, MatType.CV_32FC1, 1, 0);



            //Threshold at image mean+std: 
            //E(X)

            float EX = (float)intImage.Mean();
            Mat squareAValM = new Mat();
            Cv2.Pow(intImage, 2, squareAValM);
            // Subtracting E(X)^2 from each squared pixel makes the later average equal E(X^2) -
            // E(X)^2, which is the variance.
            squareAValM = squareAValM - (Scalar)(EX * EX);

            //E(X^2) - E*2(X)
            float stdImage = (float)Math.Sqrt((((float)squareAValM.Sum())) / (squareAValM.Rows * squareAValM.Cols));
            // Example: if half the pixels are 0 and half are 200, EX is 100 and the variance is
            // 20000 - 10000 = 10000, so the std is 100. With alpha 1 the threshold is 200, and
            // only pixels strictly above 200 pass.
            float thresholdValue = EX + alpha * stdImage;
            
            Mat filteredImg0 = new Mat(src.Size(), src.Type());
            Mat thresholdMat = Mat.Ones(filteredImg0.Size(), filteredImg0.Type());
            // A thresholdValue above 255 saturates to 255 in this 8-bit Mat, so no pixel can pass.
            thresholdMat = thresholdMat * thresholdValue;
            Cv2.Compare(src, thresholdMat, filteredImg0, CmpTypes.GT);

            return filteredImg0;
        }


        //Use threshold image
        internal static Mat ThresholdingAtThresh(Mat src, float thresh)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            

            //Threshold at custom or middle image value: 
            Mat filteredImg0 = new Mat(src.Size(), src.Type());
            // There is no 8-bit conversion here, so the comparison runs in whatever type Img2Gray
            // returns, and thresh is converted to that type when multiplied.
            Mat thresholdMat = Mat.Ones(filteredImg0.Size(), src.Type());
            thresholdMat = thresholdMat * thresh;
            Cv2.Compare(src, thresholdMat, filteredImg0, CmpTypes.GT);
            
            return filteredImg0;
        }


        //Use threshold image
        private static float MinimumErrorOptimize(float[] p, int k, float ut, float vt)
        {
            // Class 0 covers bins k and up, and class 1 covers bins 1..k-1. w, u and v are each
            // class's probability mass, mean level and variance.
            float w0 = 0;
            for (int i = k; (i < p.Length); i++)
            {
                w0 += p[i];
            }
            float w1 = 0;
            for (int i = 1; (i < k); i++)
            {
                w1 += p[i];
            }
            float u0 = 0;
            for (int i = k; (i < p.Length); i++)
            {
                u0 = u0 + i * p[i];
            }
            u0 /= w0;
            float u1 = 0;
            for (int i = 1; (i < k); i++)
            {
                u1 = u1 + i * p[i];
            }
            u1 /= w1;
            float v0 = 0;
            for (int i = k; (i < p.Length); i++)
            {
                v0 = v0 + System.Math.Abs(i - u0) * System.Math.Abs(i - u0) * p[i];
            }
            v0 /= w0;
            float v1 = 0;
            // Starting at bin 0 adds nothing when the caller is ThresholdKittler, which leaves
            // probs[0] at 0.
            for (int i = 0; (i < k); i++)
            {
                v1 = v1 + System.Math.Abs(i - u1) * System.Math.Abs(i - u1) * p[i];
            }
            v1 /= w1;
            // Minimum-error criterion: smaller is better. A class with zero weight (0/0) or zero
            // variance gives NaN, which never wins.
            if (!(v0 > 0 && v1 > 0))
                return float.NaN;
            // The score is 1 + sum(w ln v) - 2 sum(w ln w). For example, at k = 1, w1 is 0, so u1
            // and v1 become NaN and the check above returns NaN.
            return (float)(1 + (w0 * Math.Log(v0) + w1 * Math.Log(v1)) - 2 * (w0 * Math.Log(w0) + w1 * Math.Log(w1)));
        }


        //Use threshold image
        internal static Mat ThresholdKittler(Mat src)
        {
            //1. Conversion to gray image
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat src0 = new Mat();
            src.CopyTo(src0);
            src0.ConvertTo(src0, MatType.CV_8UC1, 1, 0);


            //3. Calculate the intensity histogram
            int[] hist = BasicSmoothingFilters.MyHistogram(src0);
            // probs[0] stays 0, so bin 0 is left out of the mean, the variance and every split.
            float[] probs = new float[hist.Length];
            for (int i = 0; (i < probs.Length); i++)
            {
                probs[i] = 0;
            }
            int pixelSum = 0;
            for (int i = 0; (i < hist.Length); i++)
            {
                pixelSum += hist[i];
            }
            for (int i = 1; (i < hist.Length); i++)
            {
                probs[i] = ((float)hist[i]) / ((float)pixelSum);
            }


            // These are the global mean and variance over bins 1 and up, passed along to each
            // MinimumErrorOptimize call.
            float u = 0;
            for (int i = 1; (i < hist.Length); i++)
            {
                u += i * probs[i];
            }
            float v = 0;
            for (int i = 1; (i < hist.Length); i++)
            {
                v = v + System.Math.Abs(i - u) * System.Math.Abs(i - u) * probs[i];
            }


            //4. Use MinimumErrorOptimize()
            float opt = 255f;
            // opt starts at 255, and <= lets a later equal score win, so ties pick the highest
            // level. NaN scores fail the comparison, so if no score is at or below 255 the
            // threshold stays at 1.
            int threshold = 1;
            for (int i = 1; (i < hist.Length); i++)
            {
                float j = BasicThresholdingFilters.MinimumErrorOptimize(probs, i, u, v);
                if ((j <= opt))
                {
                    opt = j;
                    threshold = i;
                }
            }



            //5. Create the threshold image
            Mat thresholdImg = new Mat(src0.Size(), MatType.CV_8UC1);

            // Pixels strictly above the chosen level become 255. thresholdImg is not
            // zero-initialized, so the else branch must write every other pixel.
            for (int row = 0; row < src0.Rows; row++)
            {
                for (int col = 0; col < src0.Cols; col++)
                {
                    if (src0.Get<byte>(row, col) > threshold)
                    {
                        thresholdImg.Set<byte>(row, col, 255);
                    }
                    else
                    {
                        thresholdImg.Set<byte>(row, col, 0);
                    }
                }
            }


            return thresholdImg;
        }

    }
}
