/*
 * Finds where a template lies in a source image by correlating the two in the frequency domain. It
 * returns the template centre's offset from the source centre, with a confidence score. Both
 * images are cropped if needed, made grey, converted to float and zero-padded to N by N. Their
 * spectra are multiplied with the template's conjugated, scaled by the source magnitude and
 * transformed back. The peak of that surface, or a weighted centroid of the values near it, gives
 * the match point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    internal class PhaseCorrelation
    {
        static internal KeyValuePair<PointFloat, float> Match(Mat src, Mat template, bool weightedCentroid = true)
        {
            // A template as wide or tall as the source would give negative padding below, so it is
            // cut to its central 80%, dropping 10% on each side, until it fits; 500 by 400 becomes
            // 400 by 320 starting at (50, 40).
            while (template.Cols >= src.Cols || template.Rows >= src.Rows)
            {
                var roiRect = new Rect(
                    (int)(template.Cols * 0.1),
                    (int)(template.Rows * 0.1),
                    (int)(template.Cols * 0.8),
                    (int)(template.Rows * 0.8)
                );
                template = new Mat(template, roiRect);
            }

            //STEP 0 -CONVERT TO GREYSCALE IMAGE, CALCULATE IMAGE SIZE AND PAD TO POWER OF 2.
            src = BasicSmoothingFilters.Img2Gray(src);
            template = BasicSmoothingFilters.Img2Gray(template);

            var N = BasicSmoothingFilters.Power2Size(src);

            var srcFloat = new Mat();

            src.CopyTo(srcFloat);

            srcFloat.ConvertTo(srcFloat, MatType.CV_32FC1);

            template.ConvertTo(template, MatType.CV_32FC1);

            // The template's mean is removed so the zero padding around it does not correlate
            // with the source's brightness.
            template = template - Cv2.Mean(template);

            var srcPadded = new Mat(N, N, MatType.CV_32FC1);

            // Padding goes only to the bottom and right, so pixel coordinates in the padded image
            // equal those in the source.
            Cv2.CopyMakeBorder(srcFloat, srcPadded, 0, N - src.Rows, 0, N - src.Cols, BorderTypes.Constant, Scalar.All(0));

            var tempPadded = new Mat(N, N, MatType.CV_32FC1);

            Cv2.CopyMakeBorder(template, tempPadded, 0, N - template.Rows, 0, N - template.Cols, BorderTypes.Constant, Scalar.All(0));

            //STEP 1 -DFT PADDED 32F IMAGES
            Mat[] arr1 = { srcPadded, Mat.Zeros(srcPadded.Size(), MatType.CV_32FC1) };

            var mat1 = new Mat();

            // Dft with ComplexOutput is given a two-channel input here: the real image merged with
            // a zero imaginary plane.
            Cv2.Merge(arr1, mat1);

            Cv2.Dft(mat1, mat1, DftFlags.ComplexOutput);

            arr1 = Cv2.Split(mat1);

            var complexMat1 = new ComplexMat(arr1[0].Clone(), arr1[1].Clone());

            //repeat for padded2
            Mat[] arr2 = { tempPadded, Mat.Zeros(tempPadded.Size(), MatType.CV_32FC1) };

            var mat2 = new Mat();

            Cv2.Merge(arr2, mat2);

            Cv2.Dft(mat2, mat2, DftFlags.ComplexOutput);

            arr2 = Cv2.Split(mat2);

            var complexMat2 = new ComplexMat(arr2[0].Clone(), arr2[1].Clone());

            var conjugateMat2 = new ComplexMat(complexMat2.Real, -1.0 * complexMat2.Imaginary);

            //STEP 2 -PERFORM COMPLEX MULTIPLY OF THE DFTs
            var real = complexMat1.Real.Mul(conjugateMat2.Real) - complexMat1.Imaginary.Mul(conjugateMat2.Imaginary);
            // This is (a+ib)(c+id) with the template spectrum conjugated, so its inverse transform
            // is the cross-correlation of source with template.
            var imaginary = complexMat1.Real.Mul(conjugateMat2.Imaginary) + complexMat1.Imaginary.Mul(conjugateMat2.Real);

            //STEP 3 - NORMALISE BY THE SOURCE SPECTRUM MAGNITUDE
            var tempReal = new Mat();

            Cv2.Pow(complexMat1.Real, 2, tempReal);

            var tempImaginary = new Mat();

            Cv2.Pow(complexMat1.Imaginary, 2, tempImaginary);

            var srcMagnitude = new Mat();

            Cv2.Sqrt((Mat)(tempReal + tempImaginary), srcMagnitude);

            // Adding 1 keeps the division below finite where a source frequency has zero
            // magnitude.
            srcMagnitude = srcMagnitude + (Scalar)1.0;

            real = real.Mul(1.0 / srcMagnitude);

            imaginary = imaginary.Mul(1.0 / srcMagnitude);

            var cMat = new ComplexMat(real, imaginary);

            Mat[] planes = new Mat[2];

            planes[0] = cMat.Real;

            planes[1] = cMat.Imaginary;

            mat1 = new Mat();

            Cv2.Merge(planes, mat1);

            // The Scale flag divides by the element count, and only the real plane of the result
            // is used afterwards.
            Cv2.Idft(mat1, mat1, DftFlags.Scale);

            Cv2.Split(mat1, out Mat[] temp);

            var corr = temp[0];

            // Only the unpadded source area is searched, so the peak is taken from source
            // positions, not from the zero border.
            var roi = new Rect(0, 0, src.Cols, src.Rows);

            var output = new Mat(corr, roi);

            var table = new List<KeyValuePair<PointFloat, float>>();

            var Max = Double.MinValue;

            var Min = double.MaxValue;

            Point MinLoc;

            Point MaxLoc;

            Cv2.MinMaxLoc(output, out Min, out Max, out MinLoc, out MaxLoc);

            // Dividing by the maximum makes the peak 1 when that maximum is positive, so the
            // second search finds Max equal to 1 at the same place.
            output = output / Max;

            Cv2.MinMaxLoc(output, out Min, out Max, out MinLoc, out MaxLoc);

            float matx = MaxLoc.X;

            float maty = MaxLoc.Y;

            // The search window around the peak reaches 10% of the template's size each way, at
            // most 100 pixels. For example, a 400 by 320 template gives xR 40 and yR 32.
            var yR = (int)(0.1 * template.Rows);

            yR = yR < 100 ? yR : 100;

            var xR = (int)(0.1 * template.Cols);

            xR = xR < 100 ? xR : 100;

            // Samples within 5% of the peak count, so thr is 0.95 of Max; with Max at 1 that is
            // 0.95.
            var thr = (float)(Max - (Max / 20.0));

            var rowStart = MaxLoc.Y - yR > 0 ? MaxLoc.Y - yR : 0;

            var rowEnd = MaxLoc.Y + yR < output.Rows ? MaxLoc.Y + yR : output.Rows - 1;

            var colStart = MaxLoc.X - xR > 0 ? MaxLoc.X - xR : 0;

            var colEnd = MaxLoc.X + xR < output.Cols ? MaxLoc.X + xR : output.Cols - 1;

            // PointFloat is built as (column, row); the end bounds are exclusive.
            for (var row = rowStart; row < rowEnd; row++)
            {
                for (var col = colStart; col < colEnd; col++)
                {
                    if (output.Get<float>(row, col) >= thr)
                    {
                        var sample = new KeyValuePair<PointFloat, float>(new PointFloat(col, row), output.Get<float>(row, col));

                        table.Add(sample);
                    }
                }
            }

            // Each sample is weighted by its correlation value. For example, samples at (10, 20)
            // with 1.0 and (12, 20) with 0.96 give x = (10 + 11.52) / 1.96, about 10.98, and y =
            // 20. The score becomes their mean value, 0.98.
            if (weightedCentroid)
            {
                matx = 0;

                maty = 0;

                var den = 0f;

                for (var i = 0; i < table.Count; i++)
                {
                    matx += table[i].Key.X * table[i].Value;

                    maty += table[i].Key.Y * table[i].Value;

                    den += table[i].Value;
                }

                matx = matx / den;

                maty = maty / den;

                Max = den / table.Count;
            }

            // The peak marks the template's top-left corner in the source, so adding half the
            // template size, in integer division, moves it to the template centre.
            matx += template.Cols / 2;

            maty += template.Rows / 2;

            var confScore = (float)Max;

            // The shift is source centre minus template centre. For example, a 512 by 400 source
            // with the centre found at (200, 240) gives (56, -40).
            var xShift = src.Cols / 2 - matx;

            var yShift = src.Rows / 2 - maty;

            var tempPos = new PointFloat(xShift, yShift);

            return new KeyValuePair<PointFloat, float>(tempPos, confScore);
        }
    }
}
