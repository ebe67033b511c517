using Rendario.Imaging;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// SEM specific image processing applications.
    /// </summary>
    internal class ApplicationsSEM
    {
        /// <summary>
        /// Measures the local distance between periodic features of a standard scale image, used to check the
        /// accuracy of the magnification setting. The results are appended to a csv file in the results path.
        /// </summary>
        /// <param name="filename">input image file name</param>
        /// <param name="path">saving path of results. If null, a "results" folder in the input image file directory is used.</param>
        /// <param name="expectedDist">expected distance between features of the standard</param>
        /// <param name="pixelSize">image pixel size</param>
        /// <param name="rotationCorrect">true to correct the image rotation first</param>
        /// <param name="writeDebugImage">true to save the intermediate images</param>
        /// <returns>feature positions with their mean distance to the nearest neighbours</returns>
        internal static List<KeyValuePair<PointFloat, float>> IntraImageMagCalAccuracy(string filename, string path, float expectedDist = 400E-9F, float pixelSize = 3.255E-9f, bool rotationCorrect = false, bool writeDebugImage = false)
        {
            // AnyDepth keeps 16-bit input at its own depth instead of reducing it to 8 bits.
            Mat image = Cv2.ImRead(filename, ImreadModes.AnyDepth | ImreadModes.AnyColor);
            image = image.Img2Gray();
            if (rotationCorrect)
            {
                float angle = GetRotationAngle(image);
                image = BasicUtilityFilters.RotateImage(image, angle);
            }
            if (path == null)
            {
                // With no path given, results go to a "results" folder beside the input. The
                // backslash separator ties this to Windows paths.
                path = Path.GetDirectoryName(filename);
                path += "\\results";
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            //
            // Base name of the input file without its extension
            string[] nameParts = Path.GetFileName(filename).Split('.');
            string baseName = nameParts[0];
            if (nameParts.Length > 2)
            {
                baseName = null;
                for (int n = 0; n < nameParts.Length - 1; n++)
                {
                    if (n != nameParts.Length - 2)
                        baseName = baseName + nameParts[n] + ".";
                    else
                        baseName += nameParts[n];
                }
            }
            image = image.Img2Gray();
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\input.png", image.LinearScaleFilterMinMax(0, 255));
            // Float depth is needed so the self-correlation below does not saturate.
            image.ConvertTo(image, MatType.CV_32FC1, 1, 0);
            //
            // Auto-correlation of the padded image
            int size = BasicSmoothingFilters.Power2Size(image);
            Mat padded = BasicSmoothingFilters.PadImage(image, size - image.Cols, size - image.Rows, 0);
            Mat kernel = new Mat();
            padded.CopyTo(kernel);
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\paddedInput.png", kernel.LinearScaleFilterMinMax(0, 255));
            Mat autoCorr = new Mat();
            Cv2.Filter2D(padded, autoCorr, MatType.CV_32FC1, kernel, null, 0, BorderTypes.Reflect101);
            autoCorr = BasicSmoothingFilters.UnpadImage(autoCorr, size - image.Cols, size - image.Rows);
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\autocorreRaw.png", autoCorr.LinearScaleFilterMinMax(0, 255));
            //
            // Template from the center of the auto-correlation
            int halfWin = (int)(0.5f * expectedDist / pixelSize);
            Rect roi = new Rect(autoCorr.Cols / 2 - halfWin, autoCorr.Rows / 2 - halfWin, 2 * halfWin + 1, 2 * halfWin + 1);
            Mat template = new Mat(autoCorr, roi);
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\autocorreTmplt.png", template.LinearScaleFilterMinMax(0, 255));
            Mat match = new Mat();
            Cv2.MatchTemplate(autoCorr, template, match, TemplateMatchModes.CCoeffNormed);
            // MatchTemplate output is smaller by template size - 1. Padding by half the template
            // on each side brings match back to autoCorr coordinates.
            int padX = template.Cols / 2;
            int padY = template.Rows / 2;
            match = BasicSmoothingFilters.PadImage(match, padX, padY);
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\autocorreCenterProfileFit.png", match.LinearScaleFilterMinMax(0, 255));
            //
            // Gaussian peak template to enhance the peaks
            Mat gaussKernel = Mat.Zeros(new Size(template.Cols, template.Rows), MatType.CV_32FC1);
            // A single bright pixel blurred with sigma 1 gives a small Gaussian spot, used as a
            // peak-shaped template.
            gaussKernel.Set<float>(gaussKernel.Rows / 2, gaussKernel.Cols / 2, 255f);
            Cv2.GaussianBlur(gaussKernel, gaussKernel, new Size(0, 0), 1, 1, BorderTypes.Replicate);
            gaussKernel = gaussKernel.LinearScaleFilterMinMax(0, 255);
            // This overwrites the previous match result, so the peaks below come from the Gaussian
            // match only.
            Cv2.MatchTemplate(autoCorr, gaussKernel, match, TemplateMatchModes.CCoeffNormed);
            padX = gaussKernel.Cols / 2;
            padY = gaussKernel.Rows / 2;
            match = BasicSmoothingFilters.PadImage(match, padX, padY);
            if (writeDebugImage)
                Cv2.ImWrite(path + "\\autocorreGaussFitEnhancePeak.png", match.LinearScaleFilterMinMax(0, 255));
            double maxVal = Double.MinValue;
            double minVal = Double.MaxValue;
            Cv2.MinMaxLoc(match, out minVal, out maxVal);
            // The threshold is half of the strongest match value in the image.
            List<KeyValuePair<PointFloat, float>> peaks = GetPeakPositions(match, gaussKernel, (float)(maxVal / 2));
            //
            // Color channels for the peak overlay image
            Mat[] channels = new Mat[3];
            for (int c = 0; c < channels.Length; c++)
            {
                channels[c] = new Mat();
                autoCorr.CopyTo(channels[c]);
                channels[c] = channels[c].LinearScaleFilterMinMax(0, 255);
                channels[c].ConvertTo(channels[c], MatType.CV_8UC1, 1, 0);
            }
            List<Point> points = new List<Point>();
            for (int i = 0; i < peaks.Count; i++)
            {
                // Peaks with a negative correlation value are skipped.
                if (peaks[i].Value < 0f)
                    continue;
                int row = (int)peaks[i].Key.Y;
                int col = (int)peaks[i].Key.X;
                // Only peaks more than one kernel size away from every border are kept. Border
                // peaks come from padding and partial overlap.
                if (row > gaussKernel.Rows && col > gaussKernel.Cols && row < autoCorr.Rows - 1 - gaussKernel.Rows && col < autoCorr.Cols - 1 - gaussKernel.Cols)
                {
                    channels[2].Set<byte>(row, col, 255);
                    channels[0].Set<byte>(row, col, 0);
                    channels[1].Set<byte>(row, col, 0);
                    points.Add(new Point(col, row));
                }
            }
            if (writeDebugImage)
            {
                Mat overlay = new Mat();
                Cv2.Merge(channels, overlay);
                Cv2.ImWrite(path + "\\PeakImposed.png", overlay);
            }
            //
            // Distances to the neighbouring peaks close to the expected distance
            float expectedPixels = expectedDist / pixelSize;
            List<List<float>> neighbourDistances = new List<List<float>>();
            for (int i = 0; i < points.Count; i++)
            {
                neighbourDistances.Add(new List<float>());
                for (int j = 0; j < points.Count; j++)
                {
                    int dx = points[i].X - points[j].X;
                    int dy = points[i].Y - points[j].Y;
                    // When j equals i the distance is 0, and the lower bound excludes it.
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist > 0.75 * expectedPixels && dist < 1.25 * expectedPixels)
                        neighbourDistances[neighbourDistances.Count - 1].Add(dist * pixelSize);
                }
                // Sorting ascending lets the mean below use the nearest neighbours first.
                neighbourDistances[neighbourDistances.Count - 1].Sort();
            }
            List<KeyValuePair<PointFloat, float>> results = new List<KeyValuePair<PointFloat, float>>();
            for (int i = 0; i < neighbourDistances.Count; i++)
            {
                List<float> distances = neighbourDistances[i];
                float mean = 0f;
                // Takes the mean of up to the four nearest accepted neighbours. A point with no
                // neighbour in range gets 0.
                if (distances.Count > 3)
                    mean = (distances[0] + distances[1] + distances[2] + distances[3]) / 4f;
                else if (distances.Count > 2)
                    mean = (distances[0] + distances[1] + distances[2]) / 3f;
                else if (distances.Count > 1)
                    mean = (distances[0] + distances[1]) / 2f;
                else if (distances.Count > 0)
                    mean = distances[0];
                results.Add(new KeyValuePair<PointFloat, float>(new PointFloat(points[i].X, points[i].Y), mean));
                if (path != null)
                {
                    // The file is opened in append mode for every point. Running again on the same
                    // input adds rows to the existing CSV.
                    using (StreamWriter writer = new StreamWriter(path + "\\" + baseName + "_match.csv", true))
                    {
                        // A new row starts where the peaks move to the next line of features
                        if (i > 0 && points[i].Y - points[i - 1].Y > 0.5 * expectedPixels)
                            writer.WriteLine();
                        // An out-of-range mean writes an empty cell, so the CSV columns stay
                        // aligned.
                        if (mean < 1.25 * expectedDist && mean > 0.75 * expectedDist)
                            writer.Write(mean + ",");
                        else
                            writer.Write(",");
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Finds the weighted centers of the regions of the match image above a threshold.
        /// </summary>
        /// <param name="matchImage">template match result image</param>
        /// <param name="window">template used for the match</param>
        /// <param name="ccf">correlation threshold</param>
        /// <returns>peak positions with their match values</returns>
        private static List<KeyValuePair<PointFloat, float>> GetPeakPositions(Mat matchImage, Mat window, float ccf)
        {
            List<KeyValuePair<PointFloat, float>> peaks = new List<KeyValuePair<PointFloat, float>>();
            // The size is 10% of the template height and 0.1% of its width, each at least 11. For
            // usual template widths the width stays at 11.
            int kernelHeight = (int)(0.1 * window.Rows);
            kernelHeight = kernelHeight < 11 ? 11 : kernelHeight;
            int kernelWidth = (int)(0.001 * window.Cols);
            kernelWidth = kernelWidth < 11 ? 11 : kernelWidth;
            // A zero image of the same size and type, set to 255 where the match exceeds ccf.
            Mat mask = matchImage * 0.0;
            for (int j = 0; j < matchImage.Rows; j++)
            {
                for (int i = 0; i < matchImage.Cols; i++)
                {
                    if (matchImage.Get<float>(j, i) > ccf)
                        mask.Set<float>(j, i, 255f);
                }
            }
            // Closing merges fragments of one peak into a single object before labelling.
            mask = BasicMorphologyFilters.MorphologicalClosing(mask, kernelWidth, kernelHeight, FilterShape.ELLIPSE);
            Point[] centers = BasicUtilityFilters.GetWeightedObjectCenters(BasicUtilityFilters.LabelObjects(mask), matchImage);
            for (int n = 0; n < centers.Length; n++)
            {
                // Centers with negative coordinates are dropped.
                if (centers[n].X >= 0 && centers[n].Y >= 0)
                    peaks.Add(new KeyValuePair<PointFloat, float>(new PointFloat(centers[n].X, centers[n].Y), matchImage.Get<float>(centers[n].Y, centers[n].X)));
            }
            return peaks;
        }

        /// <summary>
        /// Score of the image rotated by the given angle, computed from the row intensity sums.
        /// </summary>
        private static float FindRotationScore(Mat src, float angle)
        {
            Mat rotated = BasicUtilityFilters.RotateImage(src, angle);
            rotated.ConvertTo(rotated, MatType.CV_32FC1, 1, 0);
            float[] rowSums = new float[src.Rows];
            for (int j = 0; j < src.Rows; j++)
            {
                for (int i = 0; i < src.Cols; i++)
                {
                    rowSums[j] += rotated.Get<float>(j, i);
                }
            }
            float score = 0f;
            for (int n = 1; n < rowSums.Length; n++)
            {
                // The squared differences of successive row sums are largest when the features
                // run along the rows.
                score += (rowSums[n] - rowSums[n - 1]) * (rowSums[n] - rowSums[n - 1]);
            }
            return score;
        }

        /// <summary>
        /// Finds the rotation angle between -15 and 15 degrees with the highest rotation score of the edge image.
        /// </summary>
        private static float GetRotationAngle(Mat src)
        {
            // Subtracting a 21 x 21 mean background and clipping negatives keeps only local
            // structure for the edge image.
            Mat background = BasicSmoothingFilters.MeanFilter(src, 21, 21);
            Mat foreground = BasicSmoothingFilters.GaussianFilter(BasicUtilityFilters.SubtractImageClipNegative(src, background), 0.1f);
            Mat smoothed = BasicSmoothingFilters.GaussianFilter(AdvancedSmoothingFilters.SmoothBeltrami(foreground, 1f, 1f, 45f), 0.1f);
            Mat edges = BasicEdgeEnhancementFilters.SobelEdgeFilter(BasicUtilityFilters.LinearScaleFilterMinMax(smoothed, 0f, 255f)).Magnitude;
            edges = BasicUtilityFilters.LinearScaleFilterMinMax(edges, 0f, 255f);
            List<float> scores = new List<float>();
            // Tries 31 whole-degree angles from -15 to 15. Index i stands for angle i - 15.
            for (int angle = -15; angle <= 15; angle++)
            {
                scores.Add(FindRotationScore(edges, angle));
            }
            float maxScore = scores.Max();
            float bestAngle = 0f;
            for (int i = 0; i < scores.Count; i++)
            {
                // The first maximum wins, so a tie resolves to the most negative angle.
                if (scores[i] == maxScore)
                {
                    bestAngle = i - 15;
                    break;
                }
            }
            return bestAngle;
        }
    }
}
