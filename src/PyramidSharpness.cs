/*
 * Scores image sharpness as the mean of per-level gradient measures over a chosen band of a
 * Gaussian pyramid. Compute first fills the images field through CreateImagePyramid, so GetLevel
 * only works after that call, and each later Compute replaces the list. Each level is scored by
 * central differences, either as a mean absolute value or as a root mean square. GetBandSharpness
 * then averages the scores between the clamped start and end levels. Level 0 is the full-size
 * image, and higher indices are coarser.
 */
using System;
using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    internal class PyramidSharpness
    {
        /// <summary>
        /// Set only by CreateImagePyramid and read by GetLevel; it is null until the first Compute.
        /// </summary>
        List<Mat> images;

        public double Compute(Rendario.Imaging.IAdornedBitmapSource src, int startSample, int endSample, bool absolute = false)
        {
            var levels = CreateImagePyramid(src.Image);

            var array = new List<double>();

            for (var i = 0; i < levels; i++)
            {
                double val;

                var img = GetLevel(i);

                if (absolute)
                    val = ArrayAbsSharpness3Pt(img);
                else
                    val = ArraySharpness3Pt(img);

                array.Add(val);
            }

            return GetBandSharpness(array, startSample, endSample);
        }

        private Mat GetLevel(int level)
        {
            return images[level];
        }

        /// <summary>
        /// Counts halvings of the smaller side until it drops below 3, capped at 20 and at least 2,
        /// so the last level keeps a pixel between its borders for the central differences; 128
        /// gives 128, 64, 32, 16, 8, 4, so 6 levels.
        /// </summary>
        private int DetermineNumberOfImages(int x, int y)
        {
            var i = 0;

            var smallerD = Math.Min(x, y);

            do
            {
                smallerD = smallerD / 2;

                i++;
            }
            while (smallerD >= 3 && i < 20);

            return Math.Max(i, 2);
        }

        private int CreateImagePyramid(System.Windows.Media.Imaging.BitmapSource src)
        {
            var width = src.PixelWidth;

            var height = src.PixelHeight;

            var levels = DetermineNumberOfImages(width, height);

            images = new List<Mat>();

            // Level 0 is a full-size copy of the bitmap; each later level is Cv2.PyrDown of the
            // one before, which blurs the image and halves its width and height, rounding up.
            images.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(src));

            for (var i = 1; i < levels; i++)
            {
                var img = new Mat();

                Cv2.PyrDown(images[i - 1], img);

                images.Add(img);
            }

            // The count returned equals the number from DetermineNumberOfImages, and Compute loops
            // over exactly that many levels.
            return images.Count;
        }

        private double ArrayAbsSharpness3Pt(Mat img)
        {
            var img32F = new Mat();

            img.ConvertTo(img32F, MatType.CV_32FC1);

            double leftval, rightval, aboveval, belowval;

            double sharpness = 0;

            double sharpness2 = 0;

            var width = img32F.Width;

            var height = img32F.Height;

            // Interior pixels add both a horizontal difference (right minus left) and a vertical
            // one (below minus above), each taken as an absolute value.
            for (var i = 1; i < height - 1; i++)
            {
                for (var j = 1; j < width - 1; j++)
                {
                    leftval = img32F.At<float>(i, j - 1);

                    rightval = img32F.At<float>(i, j + 1);

                    aboveval = img32F.At<float>(i - 1, j);

                    belowval = img32F.At<float>(i + 1, j);

                    sharpness += Math.Abs(rightval - leftval);

                    sharpness2 += Math.Abs(belowval - aboveval);
                }
            }

            // The top and bottom rows get only horizontal differences, and the left and right
            // columns, in the loops after these, get only vertical ones, so no read leaves the
            // image.
            for (var j = 1; j < width - 1; j++)
            {
                var i = 0;

                leftval = img32F.At<float>(i, j - 1);

                rightval = img32F.At<float>(i, j + 1);

                sharpness += Math.Abs(rightval - leftval);
            }

            for (var j = 1; j < width - 1; j++)
            {
                var i = height - 1;

                leftval = img32F.At<float>(i, j - 1);

                rightval = img32F.At<float>(i, j + 1);

                sharpness += Math.Abs(rightval - leftval);
            }

            for (var i = 1; i < height - 1; i++)
            {
                var j = 0;

                aboveval = img32F.At<float>(i - 1, j);

                belowval = img32F.At<float>(i + 1, j);

                sharpness2 += Math.Abs(belowval - aboveval);
            }

            for (var i = 1; i < height - 1; i++)
            {
                var j = width - 1;

                aboveval = img32F.At<float>(i - 1, j);

                belowval = img32F.At<float>(i + 1, j);

                sharpness2 += Math.Abs(belowval - aboveval);
            }

            // Each sum is divided by its own count: horizontal differences cover width-2 columns
            // of every row, and vertical ones cover height-2 rows of every column. For example, a
            // 4 by 3 level gives 6 and 4.
            sharpness /= ((width - 2) * height);

            sharpness2 /= (width * (height - 2));

            return (sharpness + sharpness2);
        }

        /// <summary>
        /// Uses the same scan as ArrayAbsSharpness3Pt, but the differences are squared and the two
        /// means are summed under a square root, giving a root-mean-square gradient.
        /// </summary>
        private double ArraySharpness3Pt(Mat img)
        {
            var img32F = new Mat();

            img.ConvertTo(img32F, MatType.CV_32FC1);

            double leftval, rightval, aboveval, belowval;

            double sharpness = 0;

            double sharpness2 = 0;

            var width = img32F.Width;

            var height = img32F.Height;

            for (var i = 1; i < height - 1; i++)
            {
                for (var j = 1; j < width - 1; j++)
                {
                    leftval = img32F.At<float>(i, j - 1);

                    rightval = img32F.At<float>(i, j + 1);

                    aboveval = img32F.At<float>(i - 1, j);

                    belowval = img32F.At<float>(i + 1, j);

                    sharpness += ((rightval - leftval) * (rightval - leftval));

                    sharpness2 += ((belowval - aboveval) * (belowval - aboveval));
                }
            }

            for (var j = 1; j < width - 1; j++)
            {
                var i = 0;

                leftval = img32F.At<float>(i, j - 1);

                rightval = img32F.At<float>(i, j + 1);

                sharpness += ((rightval - leftval) * (rightval - leftval));
            }

            for (var j = 1; j < width - 1; j++)
            {
                var i = height - 1;

                leftval = img32F.At<float>(i, j - 1);

                rightval = img32F.At<float>(i, j + 1);

                sharpness += ((rightval - leftval) * (rightval - leftval));
            }

            for (var i = 1; i < height - 1; i++)
            {
                var j = 0;

                aboveval = img32F.At<float>(i - 1, j);

                belowval = img32F.At<float>(i + 1, j);

                sharpness2 += ((belowval - aboveval) * (belowval - aboveval));
            }

            for (var i = 1; i < height - 1; i++)
            {
                var j = width - 1;

                aboveval = img32F.At<float>(i - 1, j);

                belowval = img32F.At<float>(i + 1, j);

                sharpness2 += ((belowval - aboveval) * (belowval - aboveval));
            }

            sharpness /= ((width - 2) * height);

            sharpness2 /= (width * (height - 2));

            // For a level whose squared differences average 9 horizontally and 16 vertically, this
            // gives sqrt(25) = 5.
            return Math.Sqrt(sharpness + sharpness2);
        }

        /// <summary>
        /// Start and end are clamped into the level range, and end is never left below start; the
        /// scores from S through E inclusive are then averaged. For example, with 6 levels, start 1
        /// and end 10 average levels 1 to 5, and a negative start begins at level 0.
        /// </summary>
        private double GetBandSharpness(List<double> array, int start, int end)
        {
            var count = array.Count;

            var S = Math.Min(start, count - 1);

            S = Math.Max(S, 0);

            var E = Math.Min(end, count - 1);

            // E is raised to S, so a start beyond the last level averages the last level alone.
            E = Math.Max(E, S);

            var n = E - S + 1;

            if (n <= 0)
                return 0.0;

            double bandSharpness = 0;

            for (var i = S; i <= E; i++)
                bandSharpness += array[i];

            return bandSharpness / n;
        }
    }
}
