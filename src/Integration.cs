/*
 * Combines several image frames into one, mostly by measuring how far frames have drifted from
 * each other and averaging them after moving each by that amount. Frames arrive as
 * IAdornedBitmapSource objects and are converted to OpenCvSharp Mats. Shifts are measured by
 * normalized template matching on MVFilter maps or through the CrossCorrelation helpers, and Blend
 * writes a weighted sum into the overlapping area of its first Mat in place. The real-time path
 * folds one new frame into a running result with weight 1/(weightIndex+1), so passing the number
 * of frames already combined keeps a running mean. Each method that takes a list returns a new
 * bitmap carrying the last list entry's metadata.
 */
using Rendario.Imaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using OpenCvSharp.WpfExtensions;
using OpenCvSharp;
namespace ComputerVisionLibrary
{
    internal static class Integration
    {
        /// <summary>
        /// Folds destinationImage into sourceBlendImage after correcting drift, and returns a new
        /// Mat with the size and type of sourceBlendImage. The shift is measured on a region at
        /// half resolution and applied only if it passes the confidence and range checks; otherwise
        /// a plain copy of sourceBlendImage comes back. The same rectangle crops both images, so it
        /// must lie inside each.
        /// </summary>
        public static Mat DriftCorrectedFrameIntegrationRealTimeMat(Mat sourceBlendImage, IAdornedBitmapSource destinationImage, Rectangle? regionOfInterest, int weightIndex = 1)
        {
            // Registration runs on images shrunk by this factor, and the shifts found there are
            // multiplied by 1/scale afterwards.
            var scale = 0.5f;
            // A null or empty rectangle means the whole of sourceBlendImage is searched.
            if (regionOfInterest is null || regionOfInterest?.IsEmpty == true)
            {
                var Width = sourceBlendImage.Width;
                var Height = sourceBlendImage.Height;
                regionOfInterest = new Rectangle(0, 0, Width, Height);
            }
            var roiRectangle = (Rectangle)regionOfInterest;
            // A region wider than 2048 pixels is cut to a 2048-wide window centred on the region's
            // centre, moved right to stay at x >= 0 and shortened at the image's right edge.
            // Example: region x=0, width 3000 in a 3000-wide image gives x = 1500 - 1024 = 476 and
            // width 2048.
            if (roiRectangle.Width > 2048)
            {
                var x = roiRectangle.Location.X + roiRectangle.Width / 2 - 1024;
                x = x > 0 ? x : 0;
                var w = x + 2048 < sourceBlendImage.Width ? 2048 : sourceBlendImage.Width - x;
                roiRectangle = new Rectangle(x, roiRectangle.Location.Y, w, roiRectangle.Height);
            }
            // The same limit applies to height: at most 2048 rows, centred, clamped at the top and
            // trimmed at the bottom edge.
            if (roiRectangle.Height > 2048)
            {
                var y = roiRectangle.Location.Y + roiRectangle.Height / 2 - 1024;
                y = y > 0 ? y : 0;
                var h = y + 2048 < sourceBlendImage.Height ? 2048 : sourceBlendImage.Height - y;
                roiRectangle = new Rectangle(roiRectangle.Location.X, y, roiRectangle.Width, h);
            }
            var roi = new OpenCvSharp.Rect(roiRectangle.X, roiRectangle.Y, roiRectangle.Width, roiRectangle.Height);
            Mat image = destinationImage.Image.ToMat();
            // Both crops use the same rectangle, so they cover the same scene area in the two
            // images.
            Mat image_cropped = new Mat(sourceBlendImage, roi);
            Mat template = new Mat(image, roi);


            // Cubic resize to half size on both axes; the explicit size and the 0.5 factors agree.
            Cv2.Resize(image_cropped, image_cropped, new OpenCvSharp.Size((int)(scale * image_cropped.Width), (int)(scale * image_cropped.Height)), scale, scale, InterpolationFlags.Cubic);
            Cv2.Resize(template, template, new OpenCvSharp.Size((int)(scale * template.Width), (int)(scale * template.Height)), scale, scale, InterpolationFlags.Cubic);
            float conf = 1;
            // Returns how far the template's centre sits from the centre of the padded
            // image_cropped, in half-size pixels, and sets conf to the peak normalized correlation
            // score.
            Point2d shiftPoint = EdgeWeightedCorrCoeffNormed(image_cropped, template, ref conf, false);  //image1,image2 计算位移
            shiftPoint.X = shiftPoint.X * (1 / scale);
            shiftPoint.Y = shiftPoint.Y * (1 / scale);

            var xShift = Math.Abs(shiftPoint.X);
            var yShift = Math.Abs(shiftPoint.Y);
            // The negated shift is what Blend and the final crop use.
            var shiftX = -shiftPoint.X;
            var shiftY = -shiftPoint.Y;
            // Blend writes into this clone, not into sourceBlendImage.
            var blendImage = sourceBlendImage.Clone();

            var expand = 0.25f;
            // Padding of a quarter of the image plus 10 on each side is larger than xRange, which
            // is a quarter of a region no wider than the image. As a result, an accepted shift
            // plus the padding always keeps the final crop inside the padded image.
            var padX = (int)(blendImage.Width * expand) + 10; //这一步增加10 没有特别的作用
            var padY = (int)(blendImage.Height * expand) + 10;
            // These limits are a quarter of the region, scaled back from the half-size template to
            // full resolution like xShift and yShift.
            var xRange = (int)(expand * template.Width / scale);
            var yRange = (int)(expand * template.Height / scale);

            // A frame is accepted only when the peak score is above 0.5 and both shift magnitudes
            // are below their ranges. Otherwise it is logged and left out.
            if (conf > 0.5 && xShift < xRange && yShift < yRange)  //小于0.25时  代表已经位移完成，可以Blend俩图
            {
                // Each image is padded with its own mean, which keeps the border near that image's
                // brightness. Both get identical padding, so their pixel grids stay aligned for
                // Blend.
                int constant = (int)blendImage.Mean();
                blendImage = BasicUtilityFilters.PadImage(blendImage, padY, padY, padX, padX, constant);
                // Float conversion lets Blend form the weighted sum without rounding to the source
                // type at each step.
                blendImage.ConvertTo(blendImage, MatType.CV_32FC1);
                Mat image2 = destinationImage.Image.ToMat();

                image2.ConvertTo(image2, MatType.CV_32FC1);
                constant = (int)image2.Mean();
                image2 = BasicUtilityFilters.PadImage(image2, padY, padY, padX, padX, constant);

                // weightIndex is incremented before use, so alpha is 1/(weightIndex+1). For
                // example, weightIndex 1 gives 0.5 and 0.5, while weightIndex 3 gives 0.25 for the
                // new frame and 0.75 for the running result.
                float alpha = 1.0f / (++weightIndex);
                float beta = 1.0f - alpha; //越后面的贡献越低
                // Pixels of the padded destination move by (shiftX, shiftY) onto blendImage. Only
                // the overlap is mixed, and the rest of blendImage keeps its values.
                Blend(ref blendImage, ref image2, new Point2d(shiftX, shiftY), beta, alpha);   
                image2.Dispose();

            }
            else
            {
                Console.WriteLine("Required: conf: > 0.5 ;  xShift range: +/- "+ xRange.ToString()+ "  yShift range: +/- "+ yRange.ToString());
                Console.WriteLine("Actual: conf: "+ conf.ToString()+ "  xShift: "+ shiftX.ToString()+ "  yShift: "+ shiftY.ToString());
                Console.WriteLine("Error in registering this frame (skipping the frame)");
                Console.WriteLine("Solution: Improve your image quality such as contrast, brightness and SNR");
                // Zero shift and zero padding make the crop below return an unchanged copy of
                // sourceBlendImage.
                shiftX = 0;
                shiftY = 0;
                padX = 0;
                padY = 0;
            }
            // The crop is offset by shift plus padding, so the returned pixels sit at the
            // destination image's coordinates. This lets the result serve as sourceBlendImage for
            // the next frame.
            var roii = new Rect((int)(shiftX + padX), (int)(shiftY + padY), sourceBlendImage.Width, sourceBlendImage.Height);
            blendImage = new Mat(blendImage, roii);
            // ConvertTo rounds and saturates the float values back into the source's Mat type.
            blendImage.ConvertTo(blendImage, sourceBlendImage.Type());
            image.Dispose();
            image_cropped.Dispose();
            template.Dispose();
            return blendImage;
        }
        /// <summary>
        /// Bitmap wrapper that converts the source to a Mat, runs the Mat version and wraps the
        /// result with the source's metadata. The result Mat is disposed once it has been turned
        /// into a BitmapSource.
        /// </summary>
        public static IAdornedBitmapSource DriftCorrectedFrameIntegrationRealTime(IAdornedBitmapSource sourceBlendImage, IAdornedBitmapSource destinationImage, Rectangle? regionOfInterest, int weightIndex = 1)
        {
            var resultMat = DriftCorrectedFrameIntegrationRealTimeMat(sourceBlendImage.Image.ToMat(), destinationImage, regionOfInterest, weightIndex);
            var result = new Rendario.Imaging.AdornedBitmapSource(
                                    imageSource: resultMat.ToBitmapSource(),
                                    metadata: sourceBlendImage.Metadata);
            resultMat.Dispose();
            return result;
        }

        /// <summary>
        /// Builds a map that mixes local brightness and local variation, scaled to 0..255 and the
        /// same size as src. src is padded by one window on each side so the box filters near the
        /// edges read padding, and the map is cropped back at the end. meanWeight is the share of
        /// the mean map, 0.5 by default.
        /// </summary>
        internal static Mat MVFilter(Mat src, int windowWidth, int windowHeight, float meanWeight = 0.5f)
        {
            int rows = src.Height;
            int cols = src.Width;
            src = BasicUtilityFilters.PadImage(src, windowHeight, windowHeight, windowWidth, windowWidth, -1);
            Mat mean = new Mat();
            Cv2.Blur(src, mean, new OpenCvSharp.Size(windowWidth, windowHeight), null, BorderTypes.Replicate);
            // mean_sq is the per-pixel square of src minus the square of its local mean. The
            // second blur averages it over the same window, giving the local variation measure
            // held in std.
            Mat mul_result = src.Mul(src);
            Mat mean_sq = (Mat)(mul_result - mean.Mul(mean));
            Mat std = new Mat();
            Cv2.Blur(mean_sq, std, new OpenCvSharp.Size(windowWidth, windowHeight), null, BorderTypes.Replicate);

            //线性归一化


            double min = Double.MinValue;
            double max = Double.MaxValue;
            // Both maps are stretched to 0..1 over the padded area before mixing, so meanWeight
            // weighs them on an equal scale.
            OpenCvSharp.Cv2.MinMaxLoc(mean, out min, out max);
            mean = (Mat)((mean - (Scalar)min) / (max - min));

            double sMin = Double.MinValue;
            double sMax = Double.MaxValue;
            OpenCvSharp.Cv2.MinMaxLoc(std, out sMin, out sMax);
            std = (Mat)((std - (Scalar)sMin) / (sMax - sMin));

            Mat weightResult = (Mat)((1.0 - meanWeight) * std + meanWeight * mean);
            // Crops the padded border away, then stretches the remaining values to 0..255 using
            // their own minimum and maximum.
            Rect roi = new OpenCvSharp.Rect(windowWidth, windowHeight, cols, rows);
            Mat result = new Mat(weightResult, roi);
            double rMin, rMax;
            OpenCvSharp.Cv2.MinMaxLoc(result, out rMin, out rMax);
            result = (Mat)(255 * (result - (Scalar)(float)rMin) / (float)(rMax - rMin));
            std.Dispose();
            weightResult.Dispose();
            mean.Dispose();
            return result;

        }
        /// <summary>
        /// Estimates the offset of template inside image by normalized correlation on MVFilter
        /// maps. image is padded by a quarter of the template size on each side, so the match can
        /// move that far each way. When both share size, a centred match gives (0, 0). Example:
        /// 200-wide inputs pad to 300 and the score map is 101 wide; a peak at X=50 gives
        /// 150-(50+100)=0, and X=40 gives 10. template is converted to float in place, so the
        /// caller's Mat changes type.
        /// </summary>
        private static Point2d EdgeWeightedCorrCoeffNormed(Mat image, Mat template, ref float conf, bool subPixelAccuracy = false)
        {
            image = BasicUtilityFilters.PadImage(image, template.Height / 4, template.Height / 4, template.Width / 4, template.Width / 4, -1);
            // Window size is 1% of the padded image, at least 11; a 600-wide padded image gives 6,
            // raised to 11. Both maps use the same window.
            int windowWidth = (int)(0.01 * image.Cols);
            windowWidth = windowWidth < 11 ? 11 : windowWidth;
            int windowHeight = (int)(0.01 * image.Rows);
            windowHeight = windowHeight < 11 ? 11 : windowHeight;
            image.ConvertTo(image, MatType.CV_32F);
            //增强边缘特征
            //相关系数模板匹配
            Mat image1 = MVFilter(image, windowWidth, windowHeight);

            template.ConvertTo(template, MatType.CV_32F);
            //增强边缘特征
            Mat template1 = MVFilter(template, windowWidth, windowHeight);

            Mat res1 = new Mat();
            // The score map is the padded image size minus the template size plus one on each
            // axis, with CCoeffNormed scores from -1 to 1.
            Cv2.MatchTemplate(image1, template1, res1, TemplateMatchModes.CCoeffNormed);// float类型的mat
            int minHalfX = template1.Cols / 2;
            int minHalfY = template1.Rows / 2;

            double minV = Double.MinValue;
            double maxV = Double.MaxValue;
            OpenCvSharp.Point min = new OpenCvSharp.Point();
            OpenCvSharp.Point max = new OpenCvSharp.Point();

            // maxV is the highest correlation score and max its location, the best match.
            Cv2.MinMaxLoc(res1, out minV, out maxV, out min, out max);
            float X;
            float Y;
            // With subPixelAccuracy, every position within five pixels of the peak whose score
            // equals the maximum is collected in row-major order, and the middle one is taken. A
            // flat plateau therefore resolves to its centre rather than its first point.
            if (subPixelAccuracy)
            {
                List<OpenCvSharp.Point> points = new List<OpenCvSharp.Point>();
                for (var i = -5; i <= 5; i++)
                {
                    for (var j = -5; j <= 5; j++)
                    {
                        var y = max.Y + i < 0 ? 0 : max.Y + i;
                        y = y > res1.Height - 1 ? res1.Height - 1 : y;
                        var x = max.X + j < 0 ? 0 : max.X + j;
                        x = x > res1.Width - 1 ? res1.Width - 1 : x;
                        if (res1.Get<float>(max.Y + i, max.X + j) == maxV)
                        {
                            points.Add(new OpenCvSharp.Point(x, y));
                        }
                    }
                }
                // 一般来说十个或8个  我们取中间那一个，最大值可能不止1个
                max = new OpenCvSharp.Point(points[points.Count / 2].X, points[points.Count / 2].Y);
            }
            X = (max.X);
            Y = (max.Y);
            conf = (float)maxV;

            // Offset of the matched template's centre from the padded image's centre, using
            // integer halves. It is positive when the match lies left of or above the centre.
            float XX = image.Cols / 2 - (X + minHalfX);
            float YY = image.Rows / 2 - (Y + minHalfY);
            Point2d result = new Point2d(XX, YY);
            template1.Dispose();
            image1.Dispose();
            res1.Dispose();
            return result;
        }
        /// <summary>
        /// Mixes imgB into imgA in place. imgB's pixel (x, y) lands on imgA at (x+dx, y+dy), where
        /// dx and dy are the rounded shift, and each overlapped imgA pixel becomes weightA*imgA +
        /// weightB*imgB. Example on 100-wide images: dx=3 mixes imgB columns 0..96 into imgA
        /// columns 3..99, and dx=-3 mixes columns 3..99 into 0..96. imgA must be at least imgB's
        /// size and share its type.
        /// </summary>
        private static void Blend(ref Mat imgA, ref Mat imgB, Point2d shiftPoint, double weightA = 0.5, double weightB = 0.5)
        {
            int shift_Y_from_EndY;   //shift_Y_from_EndY - 正数向 1 的方向偏移
            int shift_X_from_EndX; //shift_X_from_EndX - 正数向 2 的方向偏移

            int shift_Y_from_StartY1 = (int)Math.Round(shiftPoint.Y);
            int shift_X_from_StartX1 = (int)Math.Round(shiftPoint.X);
            int shift_Y_from_StartY2 = shift_Y_from_StartY1;
            int shift_X_from_StartX2 = shift_X_from_StartX1;
            if (shift_X_from_StartX1 >= 0)
            {
                shift_X_from_EndX = imgB.Width - shift_X_from_StartX1;
                shift_X_from_StartX1 = 0;
            }
            else
            {
                shift_X_from_StartX2 = 0;
                shift_X_from_StartX1 = -shift_X_from_StartX1;
                shift_X_from_EndX = imgB.Width;
            }

            if(shift_Y_from_StartY1>=0)
            {
                shift_Y_from_EndY = imgB.Height - shift_Y_from_StartY1;
                shift_Y_from_StartY1 = 0;
            }
            else
            {
                shift_Y_from_StartY2 = 0;
                shift_Y_from_StartY1 = -shift_Y_from_StartY1;
                shift_Y_from_EndY = imgB.Height;
            }
            var targetImageRect = new OpenCvSharp.Rect(shift_X_from_StartX1, shift_Y_from_StartY1, shift_X_from_EndX - shift_X_from_StartX1, shift_Y_from_EndY - shift_Y_from_StartY1);
            var targetImage = new Mat(imgB, targetImageRect);

            var currentImageRect = new OpenCvSharp.Rect(shift_X_from_StartX2, shift_Y_from_StartY2, targetImage.Width, targetImage.Height);
            var currentImage = new Mat(imgA, currentImageRect);
            ((Mat)(currentImage * weightA + targetImage * weightB)).CopyTo(currentImage);  //这一步 以及矩阵点加法 ，图像重合！！
        }
        /// <summary>
        /// Plain average with no drift correction. Each frame is scaled by 1/count and summed in
        /// the first frame's size and type; for example, four frames each contribute a quarter. The
        /// list must not be empty, and every frame must match the first in size and type.
        /// </summary>
        public static AdornedBitmapSource Integrate(List<IAdornedBitmapSource> bitmapSources)
        {
            Mat mat = bitmapSources[0].Image.ToMat();
            Mat blendMat = new Mat(mat.Size(), mat.Type(), new Scalar(0));
            double weight = 1.0 / bitmapSources.Count;
            foreach (var bitmapSource in bitmapSources)
            {
                blendMat = (Mat)(blendMat + weight * bitmapSource.Image.ToMat());
            }

            return new Rendario.Imaging.AdornedBitmapSource(
                imageSource: blendMat.ToBitmapSource(),
                metadata: bitmapSources.Last().Metadata);
        }

        /// <summary>
        /// Averages one region rather than whole frames. The templateArea patch of sourceImage is
        /// located in every listed frame by normalized template matching. The patch and each
        /// best-matching region are summed with weight 1/(count+1); for example, three frames give
        /// four terms of 0.25. The averaged patch is then pasted into the last frame where it
        /// matched, and that frame is returned.
        /// </summary>
        public static AdornedBitmapSource DriftCorrectedRegionIntegration(IAdornedBitmapSource sourceImage, Rectangle templateArea, List<IAdornedBitmapSource> bitmapSources)
        {
            Mat source = sourceImage.Image.ToMat();
            OpenCvSharp.Rect roi = new OpenCvSharp.Rect(templateArea.X, templateArea.Y, templateArea.Width, templateArea.Height);
            Mat templateMat = new Mat(source, roi);
            Mat gMap2 = new Mat();
            templateMat.ConvertTo(gMap2, MatType.CV_32F); //convert to 32 bit image
            double newWeight = 1 / (bitmapSources.Count + 1.0);
            Mat resultMat = new Mat(templateMat.Size(), MatType.CV_32F, Scalar.Black);
            resultMat = (Mat)(resultMat + newWeight * (gMap2));
            Mat image2 = source; Rect blendRoi = roi;
            foreach (var bitmapSource in bitmapSources)
            {
                image2 = bitmapSource.Image.ToMat();
                Mat gMap3 = new Mat();
                image2.ConvertTo(gMap3, MatType.CV_32F); //convert to 32 bit image
                Mat result = new Mat();
                Cv2.MatchTemplate(gMap3, gMap2, result, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(result, out double minVal, out double maxVal, out OpenCvSharp.Point minLoc, out OpenCvSharp.Point maxLoc);
                // The matched region starts at the peak and keeps the template's size. It always
                // fits in the frame, because MatchTemplate only scores positions where the whole
                // template fits.
                blendRoi = new Rect(maxLoc, new OpenCvSharp.Size(templateArea.Width, templateArea.Height));
                Mat image2_1 = new Mat(gMap3, blendRoi);
                image2_1 = (Mat)(resultMat + newWeight * image2_1);
                resultMat = image2_1;
            }
            resultMat.ConvertTo(resultMat, source.Type(), 1, 0.5);
            if (image2 is not null)
            {
                // After the loop, image2 holds the last frame's Mat and blendRoi holds that
                // frame's match.
                resultMat.CopyTo(new Mat(image2, blendRoi));
            }
            return new Rendario.Imaging.AdornedBitmapSource(
                imageSource: image2.ToBitmapSource(),
                metadata: bitmapSources.Last().Metadata);
        }


        /// <summary>
        /// An empty templateArea is replaced by the whole of sourceImage before the
        /// cross-correlation path runs.
        /// </summary>
        public static IAdornedBitmapSource DriftCorrectedFrameIntegration(IAdornedBitmapSource sourceImage, Rectangle templateArea, List<IAdornedBitmapSource> bitmapSources)
        {
            if (templateArea.IsEmpty)
                templateArea = new Rectangle(0, 0, (int)sourceImage.Image.Width, (int)sourceImage.Image.Height);
            return DcfiCrossCorrelation(sourceImage, bitmapSources, templateArea);


        }

        /// <summary>
        /// Aligns every frame to the last one and averages them. Starting from the last frame in
        /// float, it steps back through the list and measures the shift between each frame and the
        /// next with PhaseCorrelate on blurred crops of templateArea. That shift is added to all
        /// earlier ones to give the frame's offset from the last frame, and the whole frame is
        /// blended in at that offset.
        /// </summary>
        private static IAdornedBitmapSource DcfiCrossCorrelation(IAdornedBitmapSource sourceImage, List<IAdornedBitmapSource> bitmapSources, Rectangle templateArea)
        {
            var xyShift = new List<Point2d>();
            var blendImageMat = bitmapSources.Last().Image.ToMat();

            Mat resultMat = new Mat();
            blendImageMat.CopyTo(resultMat);
            resultMat.ConvertTo(resultMat, MatType.CV_32F);

            var index = 2;
            for (int i = bitmapSources.Count - 2; i >= 0; i--)
            {
                var srcMap = bitmapSources[i + 1].Image.ToMat();
                // Clamping changes templateArea itself, so the reduced size carries into later
                // iterations.
                if (templateArea.Width > srcMap.Width) templateArea.Width = srcMap.Width;
                if (templateArea.Height > srcMap.Height) templateArea.Height = srcMap.Height;

                OpenCvSharp.Rect roi = new OpenCvSharp.Rect(templateArea.X, templateArea.Y, templateArea.Width, templateArea.Height);
                srcMap = new Mat(srcMap, roi);
                // Gaussian blur with sigma 3, with the kernel size derived from sigma, reduces
                // noise before matching.
                Cv2.GaussianBlur(srcMap, srcMap, new OpenCvSharp.Size(0, 0), 3);
                srcMap.ConvertTo(srcMap, MatType.CV_32F);

                var gMap2 = bitmapSources[i].Image.ToMat();

                gMap2 = new Mat(gMap2, roi);
                Cv2.GaussianBlur(gMap2, gMap2, new OpenCvSharp.Size(0, 0), 3);
                gMap2.ConvertTo(gMap2, MatType.CV_32F);

                var xy = PhaseCorrelate(gMap2, srcMap);
                xyShift.Add(xy);
                var xShift = 0d;
                var yShift = 0d;

                // Sums every pairwise shift found so far; with shifts (2,0) then (1,-1), frame i
                // is placed at (3,-1).
                foreach (var point in xyShift)
                {
                    xShift += point.X;
                    yShift += point.Y;

                }
                gMap2 = bitmapSources[i].Image.ToMat();
                gMap2.ConvertTo(gMap2, MatType.CV_32F);
                // newWeight is 1/index, with index starting at 2 (the last frame is already in
                // resultMat) and rising by one per blended frame, so each frame weighs 1/n.
                var newWeight = 1d / index++; var oldWeight = 1 - newWeight;
                // Where all frames so far overlap, the result holds their equal-weight mean. Areas
                // a shifted frame does not reach keep their earlier values.
                Blend(ref resultMat, ref gMap2, new Point2d(xShift, yShift), oldWeight, newWeight);
                GC.Collect();
            }

            resultMat.ConvertTo(resultMat, blendImageMat.Type(), 1, 0);
            return new Rendario.Imaging.AdornedBitmapSource(
                imageSource: resultMat.ToBitmapSource(),
                metadata: bitmapSources.Last().Metadata);
        }

        /// <summary>
        /// Template-matching variant. The templateArea patch of sourceImage is located in the last
        /// frame and in every other frame, and each whole image is blended into the last frame's
        /// float copy at an offset built from its match and the last frame's match. Every Blend
        /// uses the default 0.5 and 0.5 weights, so each blend halves what came before; after three
        /// blends, the last frame keeps 1/8 where all overlap.
        /// </summary>
        private static IAdornedBitmapSource DcfiTemplateMatch(IAdornedBitmapSource sourceImage, Rectangle templateArea, List<IAdornedBitmapSource> bitmapSources)
        {
            // The stopwatch covers only the conversions before matching, and the elapsed time is
            // printed.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            Mat source = sourceImage.Image.ToMat();
            Rect roi = new Rect(templateArea.X, templateArea.Y, templateArea.Width, templateArea.Height);
            Mat templateMat = new Mat(source, roi);
            Mat gMap2 = new Mat();
            templateMat.ConvertTo(gMap2, MatType.CV_32F);//convert to 32 bit image

            Mat lastBlendImageMat = bitmapSources.Last().Image.ToMat();
            Mat blendImageMat = new Mat();
            lastBlendImageMat.ConvertTo(blendImageMat, MatType.CV_32F);
            stopwatch.Stop();
            Console.WriteLine($"BlendTime:{stopwatch.ElapsedMilliseconds}ms ");
            Mat result = new Mat();
            Cv2.MatchTemplate(blendImageMat, gMap2, result, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(result, out double minVal, out double maxVal, out OpenCvSharp.Point lastMinLoc, out OpenCvSharp.Point lastMaxLoc);
            // For the source, the offset is templateArea's corner minus its match in the last
            // frame. For the other frames, it is their match minus the last frame's match.
            OpenCvSharp.Point shiftPoint = new OpenCvSharp.Point(templateArea.X - lastMaxLoc.X, templateArea.Y - lastMaxLoc.Y);

            Mat lastSourceMat = new Mat();
            source.ConvertTo(lastSourceMat, MatType.CV_32F);
            Blend(ref blendImageMat, ref lastSourceMat, (Point2d)shiftPoint);

            for (int index = 0; index < (bitmapSources.Count - 1); index++)
            {
                using Mat image2 = bitmapSources[index].Image.ToMat();
                Mat gMap3 = new Mat();
                image2.ConvertTo(gMap3, MatType.CV_32F);//convert to 32 bit image
                Cv2.MatchTemplate(gMap3, gMap2, result, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(result, out minVal, out maxVal, out lastMinLoc, out OpenCvSharp.Point maxLoc);
                OpenCvSharp.Point tShiftPoint = new OpenCvSharp.Point(maxLoc.X - lastMaxLoc.X, maxLoc.Y - lastMaxLoc.Y);
                Blend(ref blendImageMat, ref gMap3, (Point2d)tShiftPoint);
                gMap3.Dispose();
            }
            blendImageMat.ConvertTo(blendImageMat, source.Type());

            return new Rendario.Imaging.AdornedBitmapSource(
                imageSource: blendImageMat.ToBitmapSource(),
                metadata: bitmapSources.Last().Metadata);
        }

        /// <summary>
        /// Trims 10% of template's size from each edge, then returns the point
        /// CrossCorrelation.MatchEdgeWeighted gives as res.Key. For example, a 200x100 template
        /// becomes the 160x80 area starting at (20,10). A score below 0.7 returns (0,0), so a weak
        /// match adds no shift to the running totals.
        /// </summary>
        private static Point2d PhaseCorrelate(Mat image, Mat template)
        {
            int width = (int)Math.Round(template.Cols * 0.1);
            int height = (int)Math.Round(template.Rows * 0.1);
            OpenCvSharp.Rect roi = new OpenCvSharp.Rect(width, height, template.Cols - 2 * width, template.Rows - 2 * height);
            Mat newTemplate = new Mat(template, roi);
            Mat transformMat = new Mat();
            image.CopyTo(transformMat);

            var res = CrossCorrelation.MatchEdgeWeighted(transformMat, newTemplate, true);

            Point2d shiftPoint = new Point2d(res.Key.X, res.Key.Y);
            if (res.Value < 0.7) shiftPoint = new Point2d(0, 0);
            newTemplate.Dispose();
            GC.Collect();
            return shiftPoint;
        }
        public static IAdornedBitmapSource DriftCorrectedFrameIntegrationAdvanced(List<IAdornedBitmapSource> bitmapSources, float sigma = 0.3f)
        {
            return DCFIadvanced(bitmapSources, sigma);
        }
        /// <summary>
        /// Aligns all frames, then builds each output pixel from a trimmed average of that pixel
        /// across frames. Frames are made gray, then aligned and cropped to a common area by
        /// DCFI_Correlate, which also yields their plain average as one extra frame. Each frame
        /// also gets a Gaussian-smoothed copy with the given sigma, which serves as a fallback
        /// where raw values look out of line. Pixels are read and written as 16-bit unsigned
        /// values.
        /// </summary>
        public static IAdornedBitmapSource DCFIadvanced(List<IAdornedBitmapSource> bitmapSources, float sigma = 0.3f)
        {
            List<Mat> mats = new List<Mat>();
            for (int i = 0; i < bitmapSources.Count; i++)
            {
                mats.Add(bitmapSources[i].Image.ToMat());
            }

            for (int i = 0; i < mats.Count; i++)
            {
                mats[i] = BasicSmoothingFilters.Img2Gray(mats[i]);
            }

            Mat blendedResult = new Mat();
            var alignedResult = DCFI_Correlate(mats, ref blendedResult);

            List<Mat> sresult = new List<Mat>();
            for (int i = 0; i < alignedResult.Count; i++)
            {
                sresult.Add(BasicSmoothingFilters.GaussianFilter(alignedResult[i], sigma));
            }
            // The average is appended together with its own smoothed copy, keeping alignedResult
            // and sresult index-aligned.
            alignedResult.Add(blendedResult);
            sresult.Add(BasicSmoothingFilters.GaussianFilter(blendedResult, sigma));


            Mat pfmResult = (Mat)Mat.Zeros(alignedResult[0].Size(), MatType.CV_16U);

            List<float> sList = new List<float>(), tList = new List<float>(), aList = new List<float>();
            // For each pixel, sList gets the n+1 raw values plus their smooth1D series, so it
            // holds 2(n+1) values, and tList gets the n+1 smoothed ones. c1 and c2 are the upper
            // medians after sorting, and std is the root-mean-square distance of sList from c1.
            for (int r = 0; r < alignedResult[0].Rows; r++)
            {
                for (int c = 0; c < alignedResult[0].Cols; c++)
                {
                    sList.Clear(); tList.Clear();
                    for (int i = 0; i < alignedResult.Count; i++)
                    {
                        sList.Add(alignedResult[i].Get<ushort>(r, c));
                        tList.Add(sresult[i].Get<ushort>(r, c));
                    }
                    var sL1 = smooth1D(sList, 3);
                    for (int i = 0; i < sL1.Count; i++) sList.Add(sL1[i]);
                    sList.Sort(); tList.Sort();
                    var c1 = sList[sList.Count / 2];
                    var c2 = tList[tList.Count / 2];
                    var std = 0f;
                    for (int i = 0; i < sList.Count; i++) std = std + ((sList[i] - c1) * (sList[i] - c1));
                    std = (float)Math.Sqrt(std / sList.Count);
                    // If the raw median is below half or above one and a half times the smoothed
                    // median, the smoothed values replace the raw ones. For example, with c2=100,
                    // c1=40 switches but c1=120 does not. std keeps its raw value.
                    if (c1 < 0.5 * c2 || c1 > 1.5 * c2)
                    {
                        sList.Clear();
                        sList.InsertRange(0, tList);
                        c1 = c2;
                    }
                    aList.Clear();
                    // Averages only values within c1 ± std. Example {90,100,100,110,200}: c1=100
                    // and std=√(10200/5)≈45.2, so 200 is dropped and the result is 100. If nothing
                    // is in range, all values are averaged, and the average is truncated to
                    // ushort.
                    for (int i = 0; i < sList.Count; i++)
                    {
                        if (sList[i] < c1 - std || sList[i] > c1 + std) continue;
                        aList.Add(sList[i]);
                    }
                    if (aList.Count == 0) aList.AddRange(sList);
                    pfmResult.Set<ushort>(r, c, (ushort)aList.Average());
                }
            }

            Mat lastimageMat = bitmapSources[bitmapSources.Count - 1].Image.ToMat();

            return new Rendario.Imaging.AdornedBitmapSource(
                imageSource: pfmResult.ToBitmapSource(),
                metadata: bitmapSources.Last().Metadata);
        }
        /// <summary>
        /// Smooths series it times. In each pass, every element becomes the mean of itself and its
        /// predecessor, and the first becomes the mean of the first two, all computed from the
        /// previous pass. Example with it=2: [0,4,8] becomes [2,2,6], then [2,2,4]. It reads index
        /// 1, so it needs at least two values; DCFIadvanced always passes at least two.
        /// </summary>
        private static List<float> smooth1D(List<float> series, int it)
        {
            float[] est = new float[series.Count];
            series.CopyTo(est);
            float[] origin = new float[series.Count];
            series.CopyTo(origin);
            for (int i = 0; i < it; i++)
            {
                est[0] = (origin[0] + origin[1]) / 2;
                for (int j = 1; j < origin.Length; j++)
                {
                    est[j] = (origin[j - 1] + origin[j]) / 2;
                }

                for (int j = 0; j < origin.Length; j++) origin[j] = est[j];
            }
            return origin.ToList();
        }

        /// <summary>
        /// Aligns every frame to the last one and crops all of them to the area they share. Going
        /// backward from the second-last frame, blurred, brightness-normalized copies of each frame
        /// and the next give the pairwise shift. The shifts are summed, and the unblurred frame is
        /// moved by the rounded total. The list runs last frame first, then the others in reverse,
        /// and blendedMat gets their 16-bit average.
        /// </summary>
        private static List<Mat> DCFI_Correlate(List<Mat> bitmapSources, ref Mat blendedMat)
        {
            List<Mat> result = new List<Mat>();
            List<Point2d> xyShift = new List<Point2d>();

            // Order is left, right, top, bottom. Left and top track the largest positive total
            // shift; right and bottom track the most negative. The last frame's shift is 0.
            float[] sizeAdjust = new float[] { 0, 0, 0, 0 };//左、右、上、下adjust值

            result.Add(bitmapSources[bitmapSources.Count - 1]);
            for (int i = bitmapSources.Count - 2; i >= 0; i--)
            {
                Mat previousMat = new Mat();
                Cv2.GaussianBlur(bitmapSources[i + 1], previousMat, new OpenCvSharp.Size(0, 0), 3);
                previousMat = BasicUtilityFilters.BrightnessNormalize(previousMat, false);

                Mat lastMat = new Mat();
                Cv2.GaussianBlur(bitmapSources[i], lastMat, new OpenCvSharp.Size(0, 0), 3);
                lastMat = BasicUtilityFilters.BrightnessNormalize(lastMat, false);

                Point2d xy = PhaseCorrelate(lastMat, previousMat);
                xyShift.Add(xy);
                double xShift = 0, yShift = 0;
                foreach (var point in xyShift) //这一段把计算出来的偏移值相加了
                {
                    xShift += point.X;
                    yShift += point.Y;
                }
                sizeAdjust[0] = (float)(sizeAdjust[0] < xShift ? xShift : sizeAdjust[0]);//记录左边调整值
                sizeAdjust[1] = (float)(sizeAdjust[1] > xShift ? xShift : sizeAdjust[1]);//记录右边调整值
                sizeAdjust[2] = (float)(sizeAdjust[2] < yShift ? yShift : sizeAdjust[2]);//记录上边调整值
                sizeAdjust[3] = (float)(sizeAdjust[3] > yShift ? yShift : sizeAdjust[3]);//记录下边调整值

                lastMat = bitmapSources[i];
                Mat lastcpy = new Mat();
                lastMat.CopyTo(lastcpy);
                // Rows are shifted first on the original frame, then columns on that result. On an
                // axis with zero shift, the copy passes through unchanged.
                if (yShift < 0) lastcpy = BasicSmoothingFilters.ShiftRowBottom(lastMat, (int)Math.Round(-yShift));
                if (yShift > 0) lastcpy = BasicSmoothingFilters.ShiftRowTop(lastMat, (int)Math.Round(yShift));
                if (xShift > 0) lastcpy = BasicSmoothingFilters.ShiftColRight(lastcpy, (int)Math.Round(xShift));
                if (xShift < 0) lastcpy = BasicSmoothingFilters.ShiftColLeft(lastcpy, (int)Math.Round(-xShift));
                result.Add(lastcpy);
                GC.Collect();
            }
            //计算偏移后的区域
            for (int i = 0; i < result.Count; i++)
            {
                // The crop removes the largest positive shift from the left and top edges, and the
                // largest negative shift from the right and bottom edges, rounded as the frames were
                // shifted.
                Rect roi = new OpenCvSharp.Rect((int)Math.Round(sizeAdjust[0]), (int)Math.Round(sizeAdjust[2]), result[i].Width - (int)Math.Round(sizeAdjust[0]) - Math.Abs((int)Math.Round(sizeAdjust[1])), result[i].Height - (int)Math.Round(sizeAdjust[2]) - Math.Abs((int)Math.Round(sizeAdjust[3])));
                // Example: sizeAdjust {3,-2,0,-1} on 100x80 frames gives the area at (3,0) of size
                // 95x79.
                result[i] = new Mat(result[i], roi);
            }
            //计算blend图像
            blendedMat = (Mat)Mat.Zeros(result[0].Size(), MatType.CV_16U);
            // Each cropped frame adds its value divided by the frame count, read and written as
            // 16-bit unsigned.
            for (int i = 0; i < result.Count; i++)
            {
                for (int j = 0; j < blendedMat.Rows; j++)
                {
                    for (int k = 0; k < blendedMat.Cols; k++)
                    {
                        blendedMat.Set<ushort>(j, k, (ushort)(blendedMat.Get<ushort>(j, k) + result[i].Get<ushort>(j, k) / bitmapSources.Count));
                    }
                }
            }

            return result;
        }

        #region 可能用不到，取均值

        /// <summary>
        /// Uses the same 10% edge trim as PhaseCorrelate, but calls CrossCorrelation.MatchSimple
        /// and returns its point without a score threshold.
        /// </summary>
        private static Point2d Correlate(Mat image, Mat template)
        {
            int width = (int)Math.Round(template.Cols * 0.1);
            int height = (int)Math.Round(template.Rows * 0.1);
            OpenCvSharp.Rect roi = new OpenCvSharp.Rect(width, height, template.Cols - 2 * width, template.Rows - 2 * height);
            Mat newTemplate = new Mat(template, roi);
            var res = CrossCorrelation.MatchSimple(image, newTemplate, true);

            Point2d shiftPoint = new Point2d(res.Key.X, res.Key.Y);
            newTemplate.Dispose();
            GC.Collect();
            return shiftPoint;
        }
        #endregion
    }
}
