/*
 * Finds copies of one or more templates in an image by scoring normalized cross-correlation on
 * several derived feature images at several pyramid levels, keeping for each pixel the best score
 * and the template that gave it. MultiTemplateMultiFeatureMultiScaleMatch adds resized and rotated
 * copies to the template list, converts everything to float gray, and passes the result to
 * MultipleTemplateMatch. That method pads the image and builds the selected feature images with
 * one FeatureScaleSpace thread per level. It then queues templates in batches to PatternMatch
 * workers, which max-merge their correlation maps into per-template buffers. The merged map is
 * reduced to peaks, grouped into blobs, filtered by the threshold ccf and by the mask, and turned
 * into results, optionally with histogram-based structural scores. Threads coordinate through
 * shared Mat arrays, a ConcurrentQueue and per-task done flags that the calling thread polls.
 */
using System;
using ComputerVisionLibrary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Windows;
using System.Collections.Concurrent;
using Size = System.Drawing.Size;
using OpenCvSharp.Flann;
using OpenCvSharp;
using System.Linq;

namespace ComputerVisionLibrary
{
    using OpenCvSharp.XImgProc;
    using Rect = OpenCvSharp.Rect;

    /// <summary>
    /// All entry points are static. The nested classes carry their inputs as public fields because
    /// their work methods are parameterless thread entry points.
    /// </summary>
    public class TemplateMatch    {

        /// <summary>
        /// The caller's templates list is changed in place. Scaled and rotated copies are appended,
        /// and every template Mat is replaced by a float gray version. After the call, the list
        /// holds every variant that was matched, and each variant's list position is the index the
        /// results refer to.
        /// </summary>
        public static  List<IMSFTemplateMatchResults> MultiTemplateMultiFeatureMultiScaleMatch(OpenCvSharp.Mat src, OpenCvSharp.Mat mask, List<TemplateInfo> templates, int scaleSpaceSize, float ccf, bool scaledMatch, float scaleMin, float scaleMax, float scaleStep, bool rotationMatch, float rotationMin, float rotationMax, float rotationStep, float downScale, bool extConf, bool nonMax, double nonMaxDist, bool writeFSI, string outFile, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            // The float gray copy is passed on as src. MultipleTemplateMatch reads pixel values
            // from it with Get<float>, so the CV_32FC1 conversion must happen before that call.
            Mat src0 = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            src0.ConvertTo(src0, OpenCvSharp.MatType.CV_32FC1);

            // maxR and maxC end up as the largest row and column counts over all template
            // variants. They control the padding of the image, the peak and dilation window sizes,
            // and the border band skipped when labels are scanned.
            int maxR = 0;
            int maxC = 0;
            int minRow = int.MaxValue;
            int minCol = int.MaxValue;

            // The output directory is created whether or not writeFSI is set. outFile therefore
            // needs a directory part: for a bare file name GetDirectoryName returns an empty
            // string, and creating an empty path throws.
            string path = System.IO.Path.GetDirectoryName(outFile);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // The original template count is captured before the loop. Variants appended inside
            // the loop are therefore not rescaled a second time, even though templates.Count keeps
            // growing.
            int templateCount = templates.Count;
            if (scaledMatch)
            {
                for (int i = 0; i < templateCount; i++)
                {
                    // Every pair of factors is produced: ds1 scales the height and ds0 scales the
                    // width. For example, scaleMin 0.9, scaleMax 1.1 and scaleStep 0.1 nominally
                    // give three values per axis and nine variants per template, including a 1.0
                    // by 1.0 copy of the original.
                    for (float ds1 = scaleMin; ds1 <= scaleMax; ds1 += scaleStep)
                    {
                        for (float ds0 = scaleMin; ds0 <= scaleMax; ds0 += scaleStep)
                        {
                            Mat modTemplate = new Mat();
                            // When a non-zero dsize is given, the explicit size decides the
                            // output, and the cast truncates it. A 41-pixel-wide template at ds0
                            // 0.9 becomes 36 pixels wide, not 37.
                            OpenCvSharp.Cv2.Resize(templates[i].template, modTemplate, new OpenCvSharp.Size((int)(templates[i].template.Width * ds0), (int)(templates[i].template.Height * ds1)), ds0, ds1, OpenCvSharp.InterpolationFlags.Cubic);
                            // The new entry's tIndex is templates.Count read just before the Add,
                            // so it equals the position the entry will occupy. matchIndices stores
                            // tIndex and the results later use it as a list index into templates.
                            TemplateInfo tm1 = new TemplateInfo(modTemplate, templates[i].tName, templates.Count, new double[2] { ds0, ds1 }, templates[i].angle, templates[i].pixelScale);
                            templates.Add(tm1);
                            if (writeFSI)
                            {
                                // The file name holds both scale factors rounded to two decimals,
                                // the angle, and the list count after the Add, which is one more
                                // than the new entry's tIndex. The separator is a hard-coded
                                // backslash.
                                string fileout = path + "\\template_" +
                                    System.Math.Round(tm1.scale[0], 2).ToString() +
                                    "_" +
                                    System.Math.Round(tm1.scale[1], 2).ToString() +
                                    "_" +
                                    tm1.angle.ToString() +
                                    "_" +
                                    templates.Count.ToString() +
                                    ".tif";
                                writeImage(tm1.template, fileout);
                            }
                        }
                    }
                }
            }
            // Every template, original or scaled, is converted to gray and then to CV_32FC1 in
            // place, and the largest size is recorded. This must come before the rotation step,
            // which snapshots these converted Mats.
            for (int i = 0; i < templates.Count; i++)
            {
                templates[i].template = BasicSmoothingFilters.Img2Gray(templates[i].template);
                maxR = maxR < templates[i].template.Rows ? templates[i].template.Rows : maxR;
                maxC = maxC < templates[i].template.Cols ? templates[i].template.Cols : maxC;
                minRow = minRow > templates[i].template.Rows ? templates[i].template.Rows : minRow;
                minCol = minCol > templates[i].template.Cols ? templates[i].template.Cols : minCol;
                templates[i].template.ConvertTo(templates[i].template, OpenCvSharp.MatType.CV_32FC1);
            }

            // This snapshot fixes the set of templates to rotate before the loop below starts.
            // Rotated copies appended to templates therefore never become rotation sources
            // themselves.
            TemplateInfo[] newTemplates = new TemplateInfo[templates.Count];
            for (int i = 0; i < templates.Count; i++)
            {
                newTemplates[i] = new TemplateInfo(templates[i].template, templates[i].tName, templates[i].tIndex, templates[i].scale, templates[i].angle, templates[i].pixelScale);
            }

            if (rotationMatch)
            {
                // The range runs from rotationMin up to, but not including, rotationMax. Angle 0
                // is skipped because the unrotated templates are already in the list. For example,
                // -10 to 10 in steps of 5 yields -10, -5 and 5.
                for (float angle = rotationMin; angle < rotationMax; angle += rotationStep)
                {
                    if (angle != 0)
                    {
                        for (int t = 0; t < newTemplates.Length; t++)
                        {
                            // The padding is a quarter of the half-diagonal plus one, all in
                            // integer arithmetic. A 40x30 template gives sqrt(20*20+15*15) = 25,
                            // and 25/4+1 = 7. The same padW is added before the rotation and
                            // removed after it, so each rotated copy keeps its source's size and
                            // stays within maxR and maxC.
                            int padW = (int)(System.Math.Sqrt((newTemplates[t].template.Width / 2) * (newTemplates[t].template.Width / 2) + (newTemplates[t].template.Height / 2) * (newTemplates[t].template.Height / 2)));
                            padW = (padW / 4) + 1;
                            Mat modTemplate = new Mat();
                            newTemplates[t].template.CopyTo(modTemplate);
                            modTemplate = BasicUtilityFilters.PadImage(modTemplate, padW, padW, padW, padW, -1);
                            modTemplate = BasicUtilityFilters.RotateImage(modTemplate, angle);
                            modTemplate = BasicUtilityFilters.UnpadImage(modTemplate, padW, padW, padW, padW);
                            // The rotated copy keeps its source's name, scale and pixelScale and
                            // records the new angle. Its tIndex again equals its list position.
                            TemplateInfo tm1 = new TemplateInfo(modTemplate, newTemplates[t].tName, templates.Count, newTemplates[t].scale, angle, newTemplates[t].pixelScale);
                            templates.Add(tm1);
                            if (writeFSI)
                            {
                                string fileout = path + "\\template_" +
                                    System.Math.Round(tm1.scale[0], 2).ToString() +
                                    "_" +
                                    System.Math.Round(tm1.scale[1], 2).ToString() +
                                    "_" +
                                    tm1.angle.ToString() +
                                    "_" +
                                    templates.Count.ToString() +
                                    ".tif";
                                writeImage(tm1.template, fileout);
                            }
                        }
                    }
                }
            }
            newTemplates = null; //clear the RAM
            // src0 is the gray float image. It is padded inside MultipleTemplateMatch, and all
            // coordinates in the returned results refer to it, divided by downScale.
            return MultipleTemplateMatch(src0, mask, templates, maxR, maxC, scaleSpaceSize, ccf, rotationMatch, rotationMin, rotationMax, rotationStep, downScale,  extConf, nonMax, nonMaxDist, writeFSI, outFile, fs);
        }


        /// <summary>
        /// src must be single-channel CV_32FC1, because it is read with Get&lt;float&gt;. mask is
        /// read with Get&lt;byte&gt; at the same coordinates, so it must be an 8-bit image at least
        /// as large as src. Templates must already be gray float, with tIndex equal to their list
        /// position.
        /// </summary>
        private static List<IMSFTemplateMatchResults> MultipleTemplateMatch(Mat src, Mat mask, List<TemplateInfo> templates, int maxR, int maxC, int scaleSpaceSize, float ccf, bool rotationMatch, float rotationMin, float rotationMax, float rotationStep, float downScale, bool extConf, bool nonMax, double nonMaxDist, bool writeFSI, string outFile, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            Mat src0 = new Mat();
            src.CopyTo(src0);
            // The image is padded by the largest template height and width. The same four amounts
            // are removed from src0, matchIndices and match after matching, so detection
            // coordinates line up with src and mask again.
            src0 = ComputerVisionLibrary.BasicUtilityFilters.PadImage(src0, maxR, maxR, maxC, maxC,0);

             // These arrays are shared with the scale-space threads. Level s is written only into
             // slot s-1, so the threads never write the same element. Slots of feature spaces that
             // fs does not select stay null.
             OpenCvSharp.Mat[] srcx1 = new OpenCvSharp.Mat[scaleSpaceSize];
            OpenCvSharp.Mat[] bgc = new OpenCvSharp.Mat[scaleSpaceSize];
            OpenCvSharp.Mat[] pre_srcx = new OpenCvSharp.Mat[scaleSpaceSize];
            OpenCvSharp.Mat[] sobMag = new OpenCvSharp.Mat[scaleSpaceSize];
            OpenCvSharp.Mat[] var = new OpenCvSharp.Mat[scaleSpaceSize];
            Thread[] ws = new Thread[scaleSpaceSize];
            // One FeatureScaleSpace is set up for each level s from 1 to scaleSpaceSize. All
            // threads are created before any of them starts, and each one shares the padded image
            // and the output arrays.
            for (int s = 1; s <= scaleSpaceSize; s++)
            {
                FeatureScaleSpace sp = new FeatureScaleSpace();
                sp.fs = fs;
                sp.ss = s;
                sp.srcx1 = srcx1;
                sp.pre_srcx = pre_srcx;
                sp.@var = var;
                sp.bgc = bgc;
                sp.sobMag = sobMag;
                sp.img = src0;
                sp.maxR = maxR;
                sp.maxC = maxC;
                ws[s - 1] = new Thread(sp.CreateFeatureScaleSpace);
            }
            for (int s = 0; s < scaleSpaceSize; s++)
            {
                ws[s].Start();
            }
            // The calling thread spins without sleeping until none of the scale-space threads is
            // alive. Only then are all selected slots of the shared arrays filled and safe to
            // read.
            bool flag = true;
            do
            {
                flag = true;
                for (int s = 0;s < scaleSpaceSize; s++)
                {
                    if (ws[s].IsAlive)
                    {
                        flag = false;
                        break;
                    }
                }
            }
            while (!flag);

            // When writeFSI is set, each selected feature image is written once per level, with
            // level numbers starting at 1. writeImage stretches each image to 0..255, so the saved
            // files show relative values only.
            if(writeFSI)
            {
                string path = System.IO.Path.GetDirectoryName(outFile);
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                for(int ss = 0; ss < scaleSpaceSize; ss++)
                {
                    string fileout = null;
                    if (fs.OriginalGrayMatch)
                    {
                        fileout = path + "\\originalGrayImage_" + (ss + 1).ToString() + ".tif";
                        writeImage(srcx1[ss],fileout);
                    }
                    if (fs.BackgroundCorrectedMatch)
                    {
                        fileout = path + "\\backgroundCleanedNorm_" + (ss + 1).ToString() + ".tif";
                        writeImage(bgc[ss], fileout);
                    }
                    if (fs.CBNormalizedMatch)
                    {
                        fileout = path + "\\ContrastBrightnesNorm_" + (ss + 1).ToString() + ".tif";
                        writeImage(pre_srcx[ss], fileout);
                    }
                    if (fs.BoundarySobelMatch)
                    {
                        fileout = path + "\\SobelBoundary_" + (ss + 1).ToString() + ".tif";
                        writeImage(sobMag[ss], fileout);
                    }
                    if (fs.VarianceFilteredMatch)
                    {
                        fileout = path + "\\VarianceFiltered_" + (ss + 1).ToString() + ".tif";
                        writeImage(var[ss], fileout);
                    }
                }

            }

            // match holds the best correlation at each padded pixel over all templates merged so
            // far, and matchIndices holds the tIndex of the template that set it. Both start at
            // zero. A negative score never claims a pixel, and a pixel that no template ever
            // raises keeps index 0.
            OpenCvSharp.Mat match = (Mat)OpenCvSharp.Mat.Zeros(src0.Size(), OpenCvSharp.MatType.CV_32FC1);
            OpenCvSharp.Mat matchIndices = (Mat)OpenCvSharp.Mat.Zeros(src0.Size(), OpenCvSharp.MatType.CV_32SC1);
            List<TemplateInfo> tmps = new List<TemplateInfo>();
            // Templates are processed in batches of k. With 60 templates the batches are 0-24,
            // 25-49 and 50-59, because x is capped at the number of templates left.
            int k = 25;
            for (int i = 0; i < templates.Count; i+=k)
            {
                tmps = new List<TemplateInfo>();
                int x = i + ((k < templates.Count - i) ? k : (templates.Count - i));
                for (int t = i; t < x; t++)
                {
                    tmps.Add(templates[t]);
                }
                // The producer loop below waits while more than queueSZ tasks are pending, which
                // limits how many PattMatch tasks are queued at once.
                int queueSZ = 10;
                // Each template in the batch gets its own zeroed full-size score map and a done
                // flag. The workers fill the map, and the waiting loop below polls the flag.
                MatchInfo[] minfos = new MatchInfo[tmps.Count];
                bool[] done = new bool[tmps.Count];
                for (int t = 0; t < tmps.Count; t++)
                {
                    done[t] = false;
                    OpenCvSharp.Mat m0 = (Mat)OpenCvSharp.Mat.Zeros(src0.Size(), OpenCvSharp.MatType.CV_32FC1);
                    minfos[t] = new MatchInfo(m0,tmps[t].tName, tmps[t].tIndex, tmps[t].scale, tmps[t].angle, tmps[t].pixelScale);
                }
                ConcurrentQueue<PatternMatch.PattMatch> queue = new ConcurrentQueue<PatternMatch.PattMatch>();
                 List<PatternMatch.FinderWorker> pfw = new List<PatternMatch.FinderWorker>();
                // One worker is created per template in the batch. A worker ends once it finds the
                // queue empty both before and after a 500 ms sleep.
                for (int ii = 0; ii < tmps.Count; ii++)
                {
                    PatternMatch.FinderWorker finderWorker = new PatternMatch.FinderWorker(queue);
                    // The FinderWorker constructor has already started a thread, so this call
                    // starts a second one. Each worker therefore runs two consumer threads on the
                    // shared queue, and its thread field keeps only the later one.
                    finderWorker.startWorking();
                    pfw.Add(finderWorker);
                }
                for (int t = 0; t < tmps.Count; t++)
                {
                    // t serves both as the index into the done array and as the template's
                    // position in this batch. The task only refers to minfos[t]; the score map is
                    // filled later by a worker.
                    PatternMatch.PattMatch pattMatch = createCandidate(srcx1, sobMag, var, pre_srcx, bgc, scaleSpaceSize, t, ref done, ref minfos[t], tmps[t], fs);
                    while (queue.Count > queueSZ)
                    {
                        Thread.Sleep(10);
                    }
                    queue.Enqueue(pattMatch);
                }

                // After the last task is queued, the calling thread polls the done flags every 10
                // ms until every task in the batch has set its flag. Only then is each minfos map
                // complete.
                Thread.Sleep(100);
                flag = true;
                do
                {
                    flag = true;
                    for (int t = 0; t < done.Length; t++)
                    {
                        if (!done[t])
                        {
                            flag = false;
                            Thread.Sleep(10);
                            break;
                        }

                    }
                }
                while (!flag);

                // For each template, pixels where its map beats the current best by enough to
                // survive the x100 byte conversion take its tIndex. For example, 0.82 against 0.80
                // gives 2, so the pixel is claimed, while a gain of 0.004 gives 0.4, which rounds
                // to 0, so the pixel is not. The indices are updated before the Max merge, because
                // the merge erases the difference.
                for (int t = 0; t < minfos.Length; t++)
                {
                    Mat mx2 = minfos[t].m0 - match;
                    OpenCvSharp.Cv2.Max(mx2, 0, mx2);
                    mx2 = mx2 * 100;
                    mx2.ConvertTo(mx2, OpenCvSharp.MatType.CV_8UC1);
                    Mat temp = new Mat();
                    OpenCvSharp.Cv2.FindNonZero(mx2, temp);
                    mx2.Dispose();
                    for (int ii = 0; ii < temp.Rows; ii++)
                    {
                        matchIndices.Set<int>(temp.Get<OpenCvSharp.Point>(ii).Y, temp.Get<OpenCvSharp.Point>(ii).X, minfos[t].tIndex);
                    }
                    OpenCvSharp.Cv2.Max(match, minfos[t].m0, match);
                    minfos[t].m0.Dispose();
                    mx2.Dispose();
                    temp.Dispose();
                }
                // This batch's template images are released once merged, unless extConf reads them
                // again below. Later steps use the template metadata.
                if (!extConf)
                    foreach (TemplateInfo tps in tmps)
                    {
                        tps.template.Dispose();
                    }
            }
                

            // Removing the padding here, before peak selection, keeps every later coordinate in
            // the frame of src and mask.
            src0 = ComputerVisionLibrary.BasicUtilityFilters.UnpadImage(src0, maxR, maxR, maxC, maxC);
            matchIndices = ComputerVisionLibrary.BasicUtilityFilters.UnpadImage(matchIndices, maxR, maxR, maxC, maxC);
            match = ComputerVisionLibrary.BasicUtilityFilters.UnpadImage(match, maxR, maxR, maxC, maxC);
            if (writeFSI)
            {
                string fileout = System.IO.Path.GetDirectoryName(outFile) + "\\CombinedMatchImage.tif";
                writeImage(match, fileout);
            }
            // selectPeaksOnly overwrites match in place. match1 keeps the full map, and
            // GetMatchMaxLoc reads the reported scores from it.
            Mat match1 = new Mat();
            match.CopyTo(match1);
            match = selectPeaksOnly(match, maxC, maxR);
            Mat match0 = new Mat();
            // The peak map is thresholded at ccf and stretched to an 8-bit image for the
            // morphology and labelling that follow.
            match0 = ComputerVisionLibrary.BasicThresholdingFilters.ThresholdingAtThresh(match, ccf);
            match0 = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(match0, 0, 255);
            match0.ConvertTo(match0, OpenCvSharp.MatType.CV_8UC1);
            // Dilation merges peaks that lie close together into one blob, so each labelled blob
            // yields one detection. The radius is nonMaxDist, truncated, or else a quarter of the
            // largest template: a 40x32 largest template gives 10 by 8.
            if (nonMax)
            {
                int d = (int)nonMaxDist;
                match0 = ComputerVisionLibrary.BasicMorphologyFilters.MorphologicalDilation(match0, d, d, FilterShape.ELLIPSE);
            }
            else
            {
                match0 = ComputerVisionLibrary.BasicMorphologyFilters.MorphologicalDilation(match0, maxC/4, maxR/4, FilterShape.ELLIPSE);
            }
            
            // Blobs are labelled, and for each label GetMatchMaxLoc returns the position and value
            // of its strongest pixel in the unpeaked map. The list is sorted by score, highest
            // first.
            List<KeyValuePair<OpenCvSharp.Point2f, float>> ctss = GetMatchMaxLoc(ComputerVisionLibrary.BasicUtilityFilters.LabelObjects(match0), match1, maxR, maxC);
            List<IMSFTemplateMatchResults> results = new List<IMSFTemplateMatchResults>();
            List < KeyValuePair<OpenCvSharp.Point2f, float>> validRes = new List<KeyValuePair<Point2f, float>>();
            // A candidate is kept only if its score exceeds ccf and the mask byte at its truncated
            // position is non-zero. A placeholder result is added alongside each kept candidate,
            // so results[t] lines up with validRes[t] for the assignments below.
            for(int t = 0; t < ctss.Count; t++)
            {
                if (ctss[t].Value > ccf)
                {
                    if (mask.Get<byte>((int)ctss[t].Key.Y, (int)ctss[t].Key.X) > 0)
                    {
                        validRes.Add(new KeyValuePair<Point2f, float>(new OpenCvSharp.Point2f(ctss[t].Key.X, ctss[t].Key.Y), ctss[t].Value));
                        results.Add(new MSFTemplateMatchResults());
                    }
                }
            }
            
            for (int t = 0; t < validRes.Count; t++)
            {
                // ti is the template that won this pixel during the merge. It is used directly as
                // an index into templates, which relies on tIndex matching list positions.
                int ti = matchIndices.Get<int>((int)validRes[t].Key.Y, (int)validRes[t].Key.X);
                // posGray is the value at the peak. posNeighbGray averages the 5x5 block from Y-2
                // to Y+2 and X-2 to X+2, always dividing by 25; for example, a block that sums to
                // 2500 gives 100.
                double posGray = src.Get<float>((int)validRes[t].Key.Y, (int)validRes[t].Key.X);
                double posNeighbGray = 0;
                for (int yr = (int)validRes[t].Key.Y - 2; yr <= (int)validRes[t].Key.Y + 2; yr++)
                {
                    for (int xr = (int)validRes[t].Key.X - 2; xr <= (int)validRes[t].Key.X + 2; xr++)
                    {
                        posNeighbGray += src.Get<float>(yr, xr);
                    }
                }
                posNeighbGray /= 25;

                // Without extConf, the confidence array is {score, score, 0, 0}. The position is
                // divided by downScale: with downScale 0.5, x = 120 is reported as 240.
                if (!extConf)
                {
                    if (validRes[t].Value > ccf)
                    {
                        MSFTemplateMatchResults r1 = new MSFTemplateMatchResults(new OpenCvSharp.Point2f(validRes[t].Key.X / downScale, validRes[t].Key.Y / downScale), validRes[t].Value, new double[] { validRes[t].Value, validRes[t].Value, 0, 0 }, templates[ti].angle, templates[ti].pixelScale, templates[ti].scale, posGray, posNeighbGray, templates[ti].tName);
                        
                        results[t] = (r1);
                    }
                    
                }
                else
                {
                    // With extConf, the structural scores are computed on the unpadded src0 around
                    // the peak, using the winning template's Mat, which is why those Mats were not
                    // disposed. For example, score 0.8 with scores 0.7 and 0.6 gives
                    // (0.8+0.7+0.6)/3 = 0.7, and the result is then clamped to 0..1.
                    double[] scores = getStructuralBhattacharyaScore(src0, templates[ti], validRes[t].Key);
                    double sysConf = (validRes[t].Value + scores[0] + scores[1]) / 3;
                    sysConf = sysConf < 0 ? 0 : sysConf;
                    sysConf = sysConf > 1 ? 1 : sysConf;
                    if (validRes[t].Value > ccf)
                    {
                        MSFTemplateMatchResults r = new MSFTemplateMatchResults(new OpenCvSharp.Point2f(validRes[t].Key.X / downScale, validRes[t].Key.Y / downScale), validRes[t].Value, new double[] { sysConf, validRes[t].Value, scores[0], scores[1] }, templates[ti].angle, templates[ti].pixelScale, templates[ti].scale, posGray, posNeighbGray, templates[ti].tName);
                        
                        results[t] = (r);
                    }
                }
            }
            match.Dispose();
            matchIndices.Dispose();
            src0.Dispose();
            for (int ss = 0; ss < scaleSpaceSize; ss++)
            {
                // Only the feature spaces selected in fs were filled in.
                srcx1[ss]?.Dispose();
                bgc[ss]?.Dispose();
                pre_srcx[ss]?.Dispose();
                sobMag[ss]?.Dispose();
                var[ss]?.Dispose();
            }
            return results;
        }



        /// <summary>
        /// The image is stretched linearly from its own minimum and maximum to 0..255 and saved as
        /// 8-bit, so the saved files show contrast, not raw scores.
        /// </summary>
        private static void writeImage(Mat img, string name)
        {
            Mat imgIm8 = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(img, 0, 255);
            imgIm8.ConvertTo(imgIm8, OpenCvSharp.MatType.CV_8UC1);
            OpenCvSharp.Cv2.ImWrite(name, imgIm8);
        }


        /// <summary>
        /// Loads the template from the file tname and rebuilds the matched variant: gray, stretched
        /// to 0..255, resized by ds, then divided in size by pixScl, then scaled by scl, then
        /// rotated by theta. It returns two similarity scores, for gradient magnitude and for
        /// gradient direction, between that template and the window of ax centred on p.
        /// </summary>
        internal static double[] getStructuralBhattacharyaScore(Mat ax, string tname, float ds, Point2f p, double[] scl, double theta, double[] pixScl)
        {
            Mat src = OpenCvSharp.Cv2.ImRead(tname, OpenCvSharp.ImreadModes.AnyDepth | OpenCvSharp.ImreadModes.AnyColor);
            src = ComputerVisionLibrary.BasicSmoothingFilters.Img2Gray(src);
            src = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            // An explicit non-zero dsize decides the output size, so the size follows the
            // arithmetic here. A 100-pixel width with ds 0.5 becomes 50, and the next resize with
            // pixScl[0] = 2 makes it 25.
            OpenCvSharp.Cv2.Resize(src, src, new OpenCvSharp.Size(src.Width * ds, src.Height * ds), ds, ds, OpenCvSharp.InterpolationFlags.Cubic);
            OpenCvSharp.Cv2.Resize(src, src, new OpenCvSharp.Size(src.Width/pixScl[0], src.Height/ pixScl[1]), pixScl[0], pixScl[1], OpenCvSharp.InterpolationFlags.Cubic);
            double l1 = scl[0];
            double l2 = scl[1];
            if (l1 != 1 || l2 != 1)
            {
                OpenCvSharp.Cv2.Resize(src, src, new OpenCvSharp.Size(src.Width * l1, src.Height * l2), l1, l2, OpenCvSharp.InterpolationFlags.Cubic);
            }
            // The rotation uses the same pad, rotate and unpad sequence as template generation, so
            // the rebuilt template keeps the size of the variant that was matched.
            if (theta != 0)
            {
                int padW = (int)(System.Math.Sqrt((src.Width / 2) * (src.Width / 2) + (src.Height / 2) * (src.Height / 2)));
                padW = (padW / 4) + 1;
                Mat modTemplate = new Mat();
                src.CopyTo(modTemplate);
                modTemplate = ComputerVisionLibrary.BasicUtilityFilters.PadImage(modTemplate, padW, padW, padW, padW, -1);
                modTemplate = ComputerVisionLibrary.BasicUtilityFilters.RotateImage(modTemplate, (float)theta);
                modTemplate = ComputerVisionLibrary.BasicUtilityFilters.UnpadImage(modTemplate, padW, padW, padW, padW);
                modTemplate.CopyTo(src);
            }
            // {-1, -1} is what the method returns if anything inside the try block throws.
            double[] score = new double[2] { -1, -1 };
            // A 7x7 variance filter followed by Sobel is run over the whole of ax on every call.
            // The window below then selects the template-sized region around p.
            MagnitudeDirection mgd = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(ax, 7, 7));
            int x0 = (int)(p.X - (src.Width / 2));
            int y0 = (int)(p.Y - (src.Height / 2));
            // The window is centred on p using integer halves of the template size. For p = (100,
            // 80) and a 41x31 template, the top-left corner is (80, 65).
            OpenCvSharp.Rect rt = new Rect(x0, y0, src.Width, src.Height);
            try
            {
                // The ROI constructor throws when the rectangle does not fit inside ax, for
                // example for peaks near the border. The catch then leaves the default {-1, -1}.
                Mat msub = new Mat(mgd.Magnitude, rt);
                msub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(msub, 0, 255);
                msub.ConvertTo(msub, OpenCvSharp.MatType.CV_8UC1);
                // The counts are copied into a one-column CV_32FC1 Mat, because CompareHist takes
                // float histograms.
                int[] subMagHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(msub);
                msub = new Mat(new OpenCvSharp.Size(1, subMagHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < subMagHist.Length; i++)
                {
                    msub.Set<float>(i, 0, (float)subMagHist[i]);
                }
                Mat dsub = new Mat(mgd.Direction, rt);
                dsub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dsub, 0, 255);
                dsub.ConvertTo(dsub, OpenCvSharp.MatType.CV_8UC1);
                int[] subDirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dsub);
                dsub = new Mat(new OpenCvSharp.Size(1, subDirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < subDirHist.Length; i++)
                {
                    dsub.Set<float>(i, 0, (float)subDirHist[i]);
                }
                // The template goes through the same variance, Sobel, stretch and histogram steps,
                // so both sides' histograms are built the same way.
                MagnitudeDirection mgd0 = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(src, 7, 7));
                Mat mag = mgd0.Magnitude;
                mag = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(mag, 0, 255);
                mag.ConvertTo(mag, OpenCvSharp.MatType.CV_8UC1);
                int[] magHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(mag);
                mag = new Mat(new OpenCvSharp.Size(1, magHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < magHist.Length; i++)
                {
                    mag.Set<float>(i, 0, (float)magHist[i]);
                }
                Mat dir = mgd0.Direction;
                dir = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dir, 0, 255);
                dir.ConvertTo(dir, OpenCvSharp.MatType.CV_8UC1);
                int[] dirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dir);
                dir = new Mat(new OpenCvSharp.Size(1, dirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < dirHist.Length; i++)
                {
                    dir.Set<float>(i, 0, (float)dirHist[i]);
                }
                // OpenCV's Bhattacharyya distance lies between 0 for identical histograms and 1
                // for histograms that do not overlap, so one minus it gives a similarity where 1
                // means the same distribution.
                double score1 = 1 - OpenCvSharp.Cv2.CompareHist(msub, mag, OpenCvSharp.HistCompMethods.Bhattacharyya);
                double score2 = 1 - OpenCvSharp.Cv2.CompareHist(dsub, dir, OpenCvSharp.HistCompMethods.Bhattacharyya);
               
                if (score1 == double.NaN)
                { score1 = -1; }
                if (score2 == double.NaN)
                { score2 = -1; }
                score = new double[2] { score1, score2 };

            }
            catch
            {

            }
            return score;

        }

        /// <summary>
        /// Same scoring as the file-based overload, but it uses the template Mat already stored in
        /// tmpltx, which has already been scaled and rotated. That Mat must still be alive when
        /// this is called.
        /// </summary>
        internal static double[] getStructuralBhattacharyaScore(Mat ax, TemplateInfo tmpltx, Point2f p)
        {
            Mat src = tmpltx.template;
            src = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);
            
            double[] score = new double[2] { -1, -1 };
            MagnitudeDirection mgd = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(ax, 7, 7));
            int x0 = (int)(p.X - (src.Width / 2));
            int y0 = (int)(p.Y - (src.Height / 2));
            OpenCvSharp.Rect rt = new Rect(x0, y0, src.Width, src.Height);
            try
            {
                Mat msub = new Mat(mgd.Magnitude, rt);
                msub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(msub, 0, 255);
                msub.ConvertTo(msub, OpenCvSharp.MatType.CV_8UC1);
                int[] subMagHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(msub);
                msub = new Mat(new OpenCvSharp.Size(1, subMagHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < subMagHist.Length; i++)
                {
                    msub.Set<float>(i, 0, (float)subMagHist[i]);
                }
                Mat dsub = new Mat(mgd.Direction, rt);
                dsub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dsub, 0, 255);
                dsub.ConvertTo(dsub, OpenCvSharp.MatType.CV_8UC1);
                int[] subDirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dsub);
                dsub = new Mat(new OpenCvSharp.Size(1, subDirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < subDirHist.Length; i++)
                {
                    dsub.Set<float>(i, 0, (float)subDirHist[i]);
                }
                MagnitudeDirection mgd0 = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(src, 7, 7));
                Mat mag = mgd0.Magnitude;
                mag = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(mag, 0, 255);
                mag.ConvertTo(mag, OpenCvSharp.MatType.CV_8UC1);
                int[] magHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(mag);
                mag = new Mat(new OpenCvSharp.Size(1, magHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < magHist.Length; i++)
                {
                    mag.Set<float>(i, 0, (float)magHist[i]);
                }
                Mat dir = mgd0.Direction;
                dir = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dir, 0, 255);
                dir.ConvertTo(dir, OpenCvSharp.MatType.CV_8UC1);
                int[] dirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dir);
                dir = new Mat(new OpenCvSharp.Size(1, dirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                for (int i = 0; i < dirHist.Length; i++)
                {
                    dir.Set<float>(i, 0, (float)dirHist[i]);
                }
                double score1 = 1 - OpenCvSharp.Cv2.CompareHist(msub, mag, OpenCvSharp.HistCompMethods.Bhattacharyya);
                double score2 = 1 - OpenCvSharp.Cv2.CompareHist(dsub, dir, OpenCvSharp.HistCompMethods.Bhattacharyya);
                if (score1 == double.NaN)
                { score1 = -1; }
                if (score2 == double.NaN)
                { score2 = -1; }
                score = new double[2] { score1, score2 };

            }
            catch
            {

            }
            return score;

        }



        /// <summary>
        /// Builds all five feature images, whatever fs selects, in a single call. Slot 0 is at full
        /// size and slots 1 to 3 are at 1/2, 1/3 and 1/4 size, depending on s; any s above 4
        /// behaves like 4. Each array needs at least min(s, 4) slots. Unlike FeatureScaleSpace, it
        /// applies no median blur and uses a fixed 7x7 variance window.
        /// </summary>
        internal static void CreateFeatureScaleSpace(Mat img, int s, ref OpenCvSharp.Mat[] srcx1, ref OpenCvSharp.Mat[] bgc, ref OpenCvSharp.Mat[] pre_srcx, ref OpenCvSharp.Mat[] sobMag, ref OpenCvSharp.Mat[] var)
        {
            Mat src0 = new Mat();
            img.CopyTo(src0);
            src0.ConvertTo(src0, OpenCvSharp.MatType.CV_32FC1);
            srcx1[0] = new Mat();
            src0.CopyTo(srcx1[0]);
            Mat bgClean = BGclean(img);
            bgClean = CBNormalize(bgClean, 0.75, 2.5, true);
            bgClean = BasicUtilityFilters.LinearScaleFilterMinMax(bgClean, 0, 255);
            bgClean.ConvertTo(bgClean, OpenCvSharp.MatType.CV_32FC1);
            bgc[0] = new Mat();
            bgClean.CopyTo(bgc[0]);

            Mat src_precond = CBNormalize(img, 0.75, 2.5, true);
            src_precond = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src_precond, 0, 255);
            src_precond.ConvertTo(src_precond, OpenCvSharp.MatType.CV_32FC1);
            pre_srcx[0] = new Mat();
            src_precond.CopyTo(pre_srcx[0]);

            Mat gaussImg = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(img, 3);
            MagnitudeDirection mg = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(gaussImg);
            Mat sob = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(mg.Magnitude, 0, 255);
            sobMag[0] = new Mat();
            sob.CopyTo(sobMag[0]);

            Mat varImg = ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(img, 7, 7);
            varImg = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(varImg, 0, 255);
            varImg.ConvertTo(varImg, OpenCvSharp.MatType.CV_32FC1);
            var[0] = new Mat();
            varImg.CopyTo(var[0]);


            if (s > 1)
            {
                Mat res = new Mat();
                OpenCvSharp.Cv2.Resize(src0, res, new OpenCvSharp.Size(img.Width / 2, img.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                res.ConvertTo(res, OpenCvSharp.MatType.CV_32FC1);
                srcx1[1] = new Mat();
                res.CopyTo(srcx1[1]);

                Mat newSob = new Mat();
                OpenCvSharp.Cv2.Resize(sob, newSob, new OpenCvSharp.Size(sob.Width / 2, sob.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                sobMag[1] = new Mat();
                newSob.CopyTo(sobMag[1]);

                Mat newVar = new Mat();
                OpenCvSharp.Cv2.Resize(varImg, newVar, new OpenCvSharp.Size(varImg.Width / 2, varImg.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                var[1] = new Mat();
                newVar.CopyTo(var[1]);

                Mat newSrcx = new Mat();
                OpenCvSharp.Cv2.Resize(src_precond, newSrcx, new OpenCvSharp.Size(src_precond.Width / 2, src_precond.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                pre_srcx[1] = new Mat();
                newSrcx.CopyTo(pre_srcx[1]);

                Mat BGcleanx = new Mat();
                OpenCvSharp.Cv2.Resize(bgClean, BGcleanx, new OpenCvSharp.Size(bgClean.Width / 2, bgClean.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                bgc[1] = new Mat();
                BGcleanx.CopyTo(bgc[1]);


                if (s > 2)
                {
                    res = new Mat();
                    OpenCvSharp.Cv2.Resize(src0, res, new OpenCvSharp.Size(img.Width / 3, img.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    res.ConvertTo(res, OpenCvSharp.MatType.CV_32FC1);
                    srcx1[2] = new Mat();
                    res.CopyTo(srcx1[2]);

                    newSob = new Mat();
                    OpenCvSharp.Cv2.Resize(sob, newSob, new OpenCvSharp.Size(sob.Width / 3, sob.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    sobMag[2] = new Mat();
                    newSob.CopyTo(sobMag[2]);

                    newVar = new Mat();
                    OpenCvSharp.Cv2.Resize(varImg, newVar, new OpenCvSharp.Size(varImg.Width / 3, varImg.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    var[2] = new Mat();
                    newVar.CopyTo(var[2]);

                    newSrcx = new Mat();
                    OpenCvSharp.Cv2.Resize(src_precond, newSrcx, new OpenCvSharp.Size(src_precond.Width / 3, src_precond.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    pre_srcx[2] = new Mat();
                    newSrcx.CopyTo(pre_srcx[2]);

                    BGcleanx = new Mat();
                    OpenCvSharp.Cv2.Resize(bgClean, BGcleanx, new OpenCvSharp.Size(bgClean.Width / 3, bgClean.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    bgc[2] = new Mat();
                    BGcleanx.CopyTo(bgc[2]);


                    if (s > 3)
                    {
                        res = new Mat();
                        OpenCvSharp.Cv2.Resize(src0, res, new OpenCvSharp.Size(img.Width / 4, img.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                        res.ConvertTo(res, OpenCvSharp.MatType.CV_32FC1);
                        srcx1[3] = new Mat();
                        res.CopyTo(srcx1[3]);

                        newSob = new Mat();
                        OpenCvSharp.Cv2.Resize(sob, newSob, new OpenCvSharp.Size(sob.Width / 4, sob.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                        sobMag[3] = new Mat();
                        newSob.CopyTo(sobMag[3]);

                        newVar = new Mat();
                        OpenCvSharp.Cv2.Resize(varImg, newVar, new OpenCvSharp.Size(varImg.Width / 4, varImg.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                        var[3] = new Mat();
                        newVar.CopyTo(var[3]);

                        newSrcx = new Mat();
                        OpenCvSharp.Cv2.Resize(src_precond, newSrcx, new OpenCvSharp.Size(src_precond.Width / 4, src_precond.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                        pre_srcx[3] = new Mat();
                        newSrcx.CopyTo(pre_srcx[3]);

                        BGcleanx = new Mat();
                        OpenCvSharp.Cv2.Resize(bgClean, BGcleanx, new OpenCvSharp.Size(bgClean.Width / 4, bgClean.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                        bgc[3] = new Mat();
                        BGcleanx.CopyTo(bgc[3]);
                    }
                }
            }

            // Each stored slot was filled with CopyTo into a fresh Mat, so the working images can
            // be released without affecting the arrays.
            src0.Dispose();
            bgClean.Dispose();
            src_precond.Dispose();
            gaussImg.Dispose();
            mg.Direction.Dispose();
            mg.Magnitude.Dispose();
            sob.Dispose();
            varImg.Dispose();
        }


        /// <summary>
        /// For each non-zero label in labelledImg, finds the pixel with the highest value in src
        /// and returns the positions and values, sorted from highest to lowest. labelledImg is
        /// converted to CV_32SC1 in place, so the caller's Mat changes type.
        /// </summary>
        public static List<KeyValuePair<OpenCvSharp.Point2f, float>> GetMatchMaxLoc(OpenCvSharp.Mat labelledImg, Mat src, int maxR, int maxC)
        {
            labelledImg.ConvertTo(labelledImg, OpenCvSharp.MatType.CV_32SC1);
            Mat locsrc = new Mat();
            src.CopyTo(locsrc);
            locsrc.ConvertTo(locsrc, OpenCvSharp.MatType.CV_32FC1);
            double maxv = Double.MaxValue;
            double minv = double.MinValue;
            // The largest label value sets the array size, so labels index the arrays directly.
            // Label 0 is treated as background.
            OpenCvSharp.Cv2.MinMaxLoc(labelledImg, out minv, out maxv);
            int maxDet = (int)maxv;
            float[] maxResponse = new float[maxDet + 1];
            for(int i = 0; i < maxResponse.Length;i++)
            {
                maxResponse[i] = 0;
            }
            float[] mr = new float[maxDet + 1];
            OpenCvSharp.Point2f[] maxpt = new Point2f[maxDet + 1];
            // A band of maxR/4 rows and maxC/4 columns along every edge is not scanned. With a
            // 40x32 largest template, 8 rows and 10 columns are skipped on each side.
            for (int i = maxR/4; i < labelledImg.Rows - maxR/4; i++)
            {
                for (int j = maxC / 4; j < labelledImg.Cols - maxC / 4; j++)
                {
                    int ind = labelledImg.Get<int>(i, j);
                    if (ind > 0 && ind <= maxDet)
                    {
                        // maxResponse starts at 0 and the test is >=. Negative values are never
                        // recorded, and among equal values the pixel scanned last, lowest and then
                        // rightmost, wins.
                        if (locsrc.Get<float>(i, j) >= maxResponse[ind])
                        {
                            maxResponse[ind] = locsrc.Get<float>(i, j);
                            mr[ind] = locsrc.Get<float>(i, j);
                            maxpt[ind] = new Point2f(j, i);
                        }
                    }
                }
            }
            // mr is sorted ascending and read from the end, giving the maxima in descending order.
            // Each value is then mapped back to its label by searching maxResponse. For example,
            // label maxima 0.7, 0.9 and 0.4 come out in the order label 2, label 1, label 3.
            Array.Sort(mr);
            List<KeyValuePair<OpenCvSharp.Point2f, float>> ctss = new List<KeyValuePair<Point2f, float>>();
            for (int k = mr.Length - 1; k >= 0; k--)
            {
                // Labels whose maximum stayed 0, including labels that lie entirely inside the
                // border band, are left out of the output.
                if (mr[k] > 0)
                {
                    for (int i = 0; i < maxResponse.Length; i++)
                    {
                        if (mr[k] == maxResponse[i])
                        {
                            ctss.Add(new KeyValuePair<Point2f, float>(maxpt[i], maxResponse[i]));
                            // Setting a matched entry to -1 makes sure that when two labels share
                            // the same maximum, the second value is paired with the other label
                            // and not with the same one again.
                            maxResponse[i] = -1;
                            break;
                        }
                    }
                }
            }
            return ctss;
           
        }



        /// <summary>
        /// The image is padded by 21 pixels on every side, normalized with a 3x3 neighbourhood,
        /// stretched to 0..255, and unpadded by the same amounts, so the output is the same size as
        /// img. min, max and eq are passed on to CandBnormalization as they are.
        /// </summary>
        internal static Mat CBNormalize(Mat img, double min, double max, bool eq)
        {
            int pad = 21;
            int rd = 21;
            Mat temp = ComputerVisionLibrary.BasicUtilityFilters.PadImage(img, rd, rd, pad, pad, -1);
            Mat temp2 = ComputerVisionLibrary.AdvancedUtilityFilters.CandBnormalization(temp, (float)min, (float)max, new OpenCvSharp.Size(3, 3), eq,0,0);
            temp2 = BasicUtilityFilters.LinearScaleFilterMinMax(temp2, 0, 255);
            Mat imCB = ComputerVisionLibrary.BasicUtilityFilters.UnpadImage(temp2, rd, rd, pad, pad);
            return imCB;
        }



        /// <summary>
        /// Estimates a smooth background and keeps only what rises above it. The blur is run twice:
        /// shrink to a quarter, box-filter 11x11, grow back, box-filter again, and finally a 3x3
        /// box filter. The result has the size and type of src.
        /// </summary>
        internal static Mat BGclean(Mat src)
        {
            Mat src0 = new Mat();
            src.CopyTo(src0);
            Mat blur = new Mat();
            src0.CopyTo(blur);
            for (int i =0;i < 2;i++)
            {
                // Each pass shrinks to a quarter of the original size, for example 800x600 to
                // 200x150, then grows back to full size. The second pass repeats this on the
                // already blurred image.
                OpenCvSharp.Cv2.Resize(blur, blur, new OpenCvSharp.Size(src0.Width / 4, src0.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                OpenCvSharp.Cv2.BoxFilter(blur, blur, src0.Type(), (new OpenCvSharp.Size(11, 11)));
                OpenCvSharp.Cv2.Resize(blur, blur, new OpenCvSharp.Size(src0.Width, src0.Height), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                OpenCvSharp.Cv2.BoxFilter(blur, blur, src0.Type(), (new OpenCvSharp.Size(11, 11)));
            }
            OpenCvSharp.Cv2.BoxFilter(blur, blur, src0.Type(), (new OpenCvSharp.Size(3, 3)));
            blur.ConvertTo(blur, OpenCvSharp.MatType.CV_32FC1);
            src0.ConvertTo(src0, OpenCvSharp.MatType.CV_32FC1);
            // Subtracting the background and taking the maximum with zero keeps only the excess. A
            // pixel of 120 over a background of 100 becomes 20, and a pixel of 90 over 100 becomes
            // 0, before the 0..255 stretch.
            src0 = src0 - blur;
            blur = (Mat)OpenCvSharp.Mat.Zeros(src0.Size(), src0.Type());
            OpenCvSharp.Cv2.Max(src0, blur, src0);
            src0 = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src0, 0, 255);
            src0.ConvertTo(src0, src.Type());
            blur.Dispose();
            return src0;
        }



        /// <summary>
        /// Keeps only local maxima: every pixel below the highest value in its neighbourhood is set
        /// to 0. match is changed in place and also returned.
        /// </summary>
        private static Mat selectPeaksOnly(Mat match, int maxC, int maxR)
        {
            // The window is a third of the largest template size, made odd. maxC 40 and maxR 30
            // give 13 and 10, and the even 10 becomes 11, so the window is 13x11.
            int w = maxC / 3;
            int h = maxR / 3;
            if (w % 2 == 0) { w += 1; }
            if (h % 2 == 0) { h += 1; }
            Mat kmr = ComputerVisionLibrary.BasicMorphologyFilters.MorphologicalDilation(match, w, h, FilterShape.RECT);
            for (int i = 0; i < match.Rows; i++)
            {
                for (int j = 0; j < match.Cols; j++)
                {
                    if (match.Get<float>(i, j) < kmr.Get<float>(i, j))
                    {
                        match.Set<float>(i, j, 0);
                    }
                }
            }
            return match;
        }

        /// <summary>
        /// Packs one matching task. The feature arrays are shared by reference with the scale space
        /// built by the caller, not copied. s is the number of levels to use and k is the slot the
        /// task marks in dn when it finishes.
        /// </summary>
        private static PatternMatch.PattMatch createCandidate(OpenCvSharp.Mat[] srcx, OpenCvSharp.Mat[] sobx, OpenCvSharp.Mat[] varx, OpenCvSharp.Mat[] cbx, OpenCvSharp.Mat[] bgc, int s, int k, ref bool[] dn, ref MatchInfo m, TemplateInfo template, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            PatternMatch.PattMatch ptnm = new PatternMatch.PattMatch();
            ptnm.img = srcx;
            ptnm.sob = sobx;
            ptnm.var = varx;
            ptnm.pre_srcx = cbx;
            ptnm.bgc = bgc;
            
            ptnm.mx = m;
            ptnm.s = s;
            ptnm.k = k;
            ptnm.done = dn;
            ptnm.template = template.template;
            ptnm.fs = fs;
            return ptnm;
        }

        /// <summary>
        /// Packs one confidence task. res and donex are shared with the caller, and p selects the
        /// result slot and the done flag that ScorePattern sets.
        /// </summary>
        private static TemplateMatch.Confidence.ConfidenceScore createScoreCandidate(double pGray,double pNGray, OpenCvSharp.Mat srcx, TemplateInfo tmplt, KeyValuePair<OpenCvSharp.Point2f, float> ctsp, float ds, List<IMSFTemplateMatchResults> res, ref int p,ref bool[] donex)
        {
            TemplateMatch.Confidence.ConfidenceScore cfscr = new TemplateMatch.Confidence.ConfidenceScore();
            cfscr.posGray = pGray;
            cfscr.posNeighbGray = pNGray;
            cfscr.srcx = srcx;
            cfscr.tmplt = tmplt;
            cfscr.ctsp = ctsp;
            cfscr.downScale = ds;
            cfscr.res = res;
            cfscr.p = p;
            cfscr.donex = donex;
            return cfscr;
        }

        #region Multi-Template Multi-Feature Multi-Scale Match (Parallel)
        #region PATTERN MATCHING
        /// <summary>
        /// Groups the queue worker and the per-template matching task used by
        /// MultipleTemplateMatch.
        /// </summary>
        public class PatternMatch
        {
            public class FinderWorker
            {
                ConcurrentQueue<TemplateMatch.PatternMatch.PattMatch> queue;
                Thread thread;
                /// <summary>
                /// The constructor starts a consumer thread right away, so a worker is already
                /// running once construction returns.
                /// </summary>
                public FinderWorker(ConcurrentQueue<PatternMatch.PattMatch> queue)
                {
                    this.queue = queue;
                    startWorking();
                }
                public void startWorking()
                {
                    this.thread = new Thread(doWork);
                    thread.Start();
                }
                public void join()
                {
                    thread.Join();
                }
                /// <summary>
                /// The loop ends only after the queue is found empty twice, 500 ms apart. A worker
                /// therefore stays alive while the producer pauses for shorter than that.
                /// </summary>
                public void doWork()
                {
                    while (true)
                    {
                        if (queue.IsEmpty)
                        {
                            Thread.Sleep(500);
                            if (queue.IsEmpty)
                            {
                                break;
                            }
                        }
                        else
                        {
                            TemplateMatch.PatternMatch.PattMatch ptnm;
                            // TryDequeue can fail when another consumer takes the item first, so
                            // the loop just checks again.
                            if (queue.TryDequeue(out ptnm))
                            {
                                ptnm.FindPattern();
                            }
                        }
                    }

                }
            }

            /// <summary>
            /// A single template matched against every selected feature image at every level. All
            /// results are max-merged into mx.m0.
            /// </summary>
            public class PattMatch
            {
                public IMSFTemplateMatcherFeatureSpaceSelect fs;
                public Mat template;
                public Mat[] img;
                public Mat[] sob;
                public Mat[] var;
                public Mat[] pre_srcx;
                public Mat[] bgc;
                public MatchInfo mx;
                public int k;
                public int s;
                public bool[] done;
                /// <summary>
                /// Each selected feature is matched at level 0 with the full template. At level n,
                /// for n from 2 to 4, the template is shrunk by the same factor n as the image
                /// level. Every run is merged into mx.m0 at full padded size, so all levels share
                /// one coordinate frame.
                /// </summary>
                public void FindPattern()
                {
                    // The full-size map gives the size; img[0] exists only with OriginalGrayMatch.
                    int originalX = mx.m0.Cols;
                    int originalY = mx.m0.Rows;

                    if (fs.OriginalGrayMatch)
                    {
                        PatternMatchGray_Run(img[0], template, originalX, originalY, ref mx.m0);
                    }

                    if (fs.BoundarySobelMatch)
                    {
                        PatternMatchSob_Run(sob[0], template, originalX, originalY, ref mx.m0);
                    }
                    if (fs.VarianceFilteredMatch)
                    {
                        PatternMatchVar_Run(var[0], template, originalX, originalY, ref mx.m0);
                    }
                    if (fs.CBNormalizedMatch)
                    {
                        PatternMatchPreProc_Run(pre_srcx[0], template, originalX, originalY, ref mx.m0);
                    }
                    if (fs.BackgroundCorrectedMatch)
                    {
                        PatternMatchBGclean_Run(bgc[0], template, originalX, originalY, ref mx.m0);
                    }
                    // The template is halved with integer sizes to match the half-size image
                    // level. For example, 41x31 becomes 20x15.
                    if (s >= 2)
                    {
                        Mat modTemplate = new Mat();
                        OpenCvSharp.Cv2.Resize(template, modTemplate, new OpenCvSharp.Size(template.Width / 2, template.Height / 2), 0, 0, OpenCvSharp.InterpolationFlags.Linear);

                        if (fs.OriginalGrayMatch)
                        {
                            PatternMatchGray_Run(img[1], modTemplate, originalX, originalY, ref mx.m0);
                        }
                        if (fs.BoundarySobelMatch)
                        {
                            PatternMatchSob_Run(sob[1], modTemplate, originalX, originalY, ref mx.m0);
                        }
                        if (fs.VarianceFilteredMatch)
                        {
                            PatternMatchVar_Run(var[1], modTemplate, originalX, originalY, ref mx.m0);
                        }
                        if (fs.CBNormalizedMatch)
                        {
                            PatternMatchPreProc_Run(pre_srcx[1], modTemplate, originalX, originalY, ref mx.m0);
                        }
                        if (fs.BackgroundCorrectedMatch)
                        {
                            PatternMatchBGclean_Run(bgc[1], modTemplate, originalX, originalY, ref mx.m0);
                        }
                        if (s >= 3)
                        {
                            modTemplate = new Mat();
                            OpenCvSharp.Cv2.Resize(template, modTemplate, new OpenCvSharp.Size(template.Width / 3, template.Height / 3), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                            if (fs.OriginalGrayMatch)
                            {
                                PatternMatchGray_Run(img[2], modTemplate, originalX, originalY, ref mx.m0);
                            }
                            if (fs.BoundarySobelMatch)
                            {
                                PatternMatchSob_Run(sob[2], modTemplate, originalX, originalY, ref mx.m0);
                            }
                            if (fs.VarianceFilteredMatch)
                            {
                                PatternMatchVar_Run(var[2], modTemplate, originalX, originalY, ref mx.m0);
                            }
                            if (fs.CBNormalizedMatch)
                            {
                                PatternMatchPreProc_Run(pre_srcx[2], modTemplate, originalX, originalY, ref mx.m0);
                            }
                            if (fs.BackgroundCorrectedMatch)
                            {
                                PatternMatchBGclean_Run(bgc[2], modTemplate, originalX, originalY, ref mx.m0);
                            }
                            if (s >= 4)
                            {
                                modTemplate = new Mat();
                                OpenCvSharp.Cv2.Resize(template, modTemplate, new OpenCvSharp.Size(template.Width / 4, template.Height / 4), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                                if (fs.OriginalGrayMatch)
                                {
                                    PatternMatchGray_Run(img[3], modTemplate, originalX, originalY, ref mx.m0);
                                }
                                if (fs.BoundarySobelMatch)
                                {
                                    PatternMatchSob_Run(sob[3], modTemplate, originalX, originalY, ref mx.m0);
                                }
                                if (fs.VarianceFilteredMatch)
                                {
                                    PatternMatchVar_Run(var[3], modTemplate, originalX, originalY, ref mx.m0);
                                }
                                if (fs.CBNormalizedMatch)
                                {
                                    PatternMatchPreProc_Run(pre_srcx[3], modTemplate, originalX, originalY, ref mx.m0);
                                }
                                if (fs.BackgroundCorrectedMatch)
                                {
                                    PatternMatchBGclean_Run(bgc[3], modTemplate, originalX, originalY, ref mx.m0);
                                }
                            }
                        }

                    }

                    // The flag is set only after every merge into mx.m0, so the polling thread
                    // sees a finished map once it reads true.
                    done[k] = true;
                }



                /// <summary>
                /// Correlates a lightly smoothed copy of the template, stretched to 0..255, with
                /// one gray level, and merges the resized score map into m0 by per-pixel maximum.
                /// </summary>
                public void PatternMatchGray_Run(Mat img, Mat template, int originalX, int originalY, ref Mat m0)
                {
                    Mat subMatch = new Mat();
                    template.CopyTo(subMatch);
                    subMatch.ConvertTo(subMatch, OpenCvSharp.MatType.CV_32FC1);
                    subMatch = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(subMatch, 1);
                    subMatch = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(subMatch, 0, 255);
                    Mat m1 = new Mat();
                    // CCoeffNormed cancels gain and offset on both inputs, so stretching the
                    // template but not the image does not change the scores. The scores lie in
                    // -1..1.
                    OpenCvSharp.Cv2.MatchTemplate(img, subMatch, m1, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
                    // MatchTemplate output is smaller than the image by template size minus one.
                    // For a 400x300 level and a 41x31 template it is 360x270. Padding by 15 rows
                    // and 20 columns on each side gives 400x300 again, with each score at the
                    // template centre, and ResizeImage absorbs the extra pixel that even template
                    // sizes leave.
                    m1 = ComputerVisionLibrary.BasicUtilityFilters.PadImage(m1, subMatch.Rows / 2, subMatch.Rows / 2, subMatch.Cols / 2, subMatch.Cols / 2, -1);
                    m1 = ComputerVisionLibrary.BasicUtilityFilters.ResizeImage(m1, img.Width, img.Height);
                    // Every level's map is stretched back to full padded size. A third-size map
                    // 266 wide becomes 800 wide, so a peak at level x = 100 lands near x = 300.
                    OpenCvSharp.Cv2.Resize(m1, m1, new OpenCvSharp.Size(originalX, originalY), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    // Cv2.Max writes into the existing m0 buffer, so the map stored in the
                    // caller's MatchInfo receives the merge. Each task has its own m0, so no two
                    // threads write the same map.
                    OpenCvSharp.Cv2.Max(m0, m1, m0);
                    subMatch.Dispose();
                    m1.Dispose();
                }



                /// <summary>
                /// Matches Sobel edge magnitude: the template is Gaussian-smoothed, its Sobel
                /// magnitude is stretched to 0..255, and that is correlated with the edge-magnitude
                /// level, the same steps FeatureScaleSpace applies to the image.
                /// </summary>
                public void PatternMatchSob_Run(Mat sob, Mat template, int originalX, int originalY, ref Mat m0)
                {
                    Mat subMatch = new Mat();
                    template.CopyTo(subMatch);
                    subMatch.ConvertTo(subMatch, OpenCvSharp.MatType.CV_32FC1);
                    subMatch = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(subMatch, 3);
                    Mat subSob = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeMagFilter(subMatch);
                    subSob = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(subSob, 0, 255);
                    Mat mx = new Mat();
                    OpenCvSharp.Cv2.MatchTemplate(sob, subSob, mx, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
                    mx = ComputerVisionLibrary.BasicUtilityFilters.PadImage(mx, subMatch.Rows / 2, subMatch.Rows / 2, subMatch.Cols / 2, subMatch.Cols / 2, -1);
                    mx = ComputerVisionLibrary.BasicUtilityFilters.ResizeImage(mx, sob.Width, sob.Height);
                    OpenCvSharp.Cv2.Resize(mx, mx, new OpenCvSharp.Size(originalX, originalY), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    OpenCvSharp.Cv2.Max(m0, mx, m0);
                    subMatch.Dispose();
                    mx.Dispose();
                    subSob.Dispose();
                }



                /// <summary>
                /// Matches local variance. The template is contrast-normalized, blurred twice, and
                /// variance-filtered with a window of one tenth of its size, at least 3. A 50x40
                /// template gives a 5x4 window and a 20x20 template gives 3x3.
                /// </summary>
                public void PatternMatchVar_Run(Mat var, Mat template, int originalX, int originalY, ref Mat m0)
                {
                    Mat xc = new Mat();
                    template.CopyTo(xc);
                    int w = template.Width / 10;
                    int h = template.Height / 10;
                    w = w < 3 ? 3 : w;
                    h = h < 3 ? 3 : h;
                    xc = TemplateMatch.CBNormalize(xc,0.5,2.5,false);
                    xc.ConvertTo(xc, OpenCvSharp.MatType.CV_32FC1);
                    xc = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(xc, 1);
                    Mat tmplt = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(xc, 1);
                    Mat subVar = ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(tmplt, w, h);
                    subVar = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(subVar, 0, 255);
                    Mat match0 = new Mat();
                    OpenCvSharp.Cv2.MatchTemplate(var, subVar, match0, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
                    // The padding uses the size of xc, which CBNormalize keeps equal to the
                    // template size because it pads and unpads by the same amounts.
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.PadImage(match0, xc.Rows / 2, xc.Rows / 2, xc.Cols / 2, xc.Cols / 2, -1);
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.ResizeImage(match0, var.Width, var.Height);
                    OpenCvSharp.Cv2.Resize(match0, match0, new OpenCvSharp.Size(originalX, originalY), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    OpenCvSharp.Cv2.Max(m0, match0, m0);
                    xc.Dispose();
                    match0.Dispose();
                    tmplt.Dispose();
                    subVar.Dispose();
                }


                /// <summary>
                /// Matches the contrast-normalized feature. The template gets the same CBNormalize
                /// settings, 0.75, 2.5 and true, and the same median size as the image in
                /// FeatureScaleSpace.
                /// </summary>
                public void PatternMatchPreProc_Run(Mat pre_srcx, Mat template, int originalX, int originalY, ref Mat m0)
                {
                    Mat xc = new Mat();
                    template.CopyTo(xc);
                    xc = TemplateMatch.CBNormalize(xc,0.75,2.5,true);
                    xc = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(xc, 0, 255);
                    xc.ConvertTo(xc, OpenCvSharp.MatType.CV_32FC1);
                    // On CV_32FC1 data MedianBlur accepts only kernel sizes 3 and 5, so 5 is the
                    // largest usable here.
                    OpenCvSharp.Cv2.MedianBlur(xc, xc, 5);
                    Mat match0 = new Mat();
                    OpenCvSharp.Cv2.MatchTemplate(pre_srcx, xc, match0, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.PadImage(match0, xc.Rows / 2, xc.Rows / 2, xc.Cols / 2, xc.Cols / 2, -1);
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.ResizeImage(match0, pre_srcx.Width, pre_srcx.Height);
                    OpenCvSharp.Cv2.Resize(match0, match0, new OpenCvSharp.Size(originalX, originalY), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    OpenCvSharp.Cv2.Max(m0, match0, m0);
                    xc.Dispose();
                    match0.Dispose();
                }

                /// <summary>
                /// Matches the background-corrected feature. The template goes through BGclean,
                /// CBNormalize and a 3x3 median, as the image does in FeatureScaleSpace.
                /// </summary>
                public void PatternMatchBGclean_Run(Mat bgc, Mat template, int originalX, int originalY, ref Mat m0)
                {
                    Mat xc = new Mat();
                    template.CopyTo(xc);
                    xc = TemplateMatch.BGclean(xc);
                    xc = TemplateMatch.CBNormalize(xc, 0.75, 2.5, true);
                    xc = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(xc, 0, 255);
                    xc.ConvertTo(xc, OpenCvSharp.MatType.CV_32FC1);
                    OpenCvSharp.Cv2.MedianBlur(xc, xc, 3);
                    Mat match0 = new Mat();
                    OpenCvSharp.Cv2.MatchTemplate(bgc, xc, match0, OpenCvSharp.TemplateMatchModes.CCoeffNormed);
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.PadImage(match0, xc.Rows / 2, xc.Rows / 2, xc.Cols / 2, xc.Cols / 2, -1);
                    match0 = ComputerVisionLibrary.BasicUtilityFilters.ResizeImage(match0, bgc.Width, bgc.Height);
                    OpenCvSharp.Cv2.Resize(match0, match0, new OpenCvSharp.Size(originalX, originalY), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    OpenCvSharp.Cv2.Max(m0, match0, m0);
                    xc.Dispose();
                    match0.Dispose();
                }

            }


            
            #endregion
        }
        #region CONFIDENCE SCORE
        /// <summary>
        /// A queue worker and per-candidate scoring task for confidence scores. They mirror the
        /// PatternMatch pair, but wait 2000 ms before giving up on an empty queue.
        /// </summary>
        public class Confidence
        {
            public class FinderWorker
            {
                ConcurrentQueue<TemplateMatch.Confidence.ConfidenceScore> queue;
                Thread thread;
                public FinderWorker(ConcurrentQueue<Confidence.ConfidenceScore> queue)
                {
                    this.queue = queue;
                    startWorking();
                }
                public void startWorking()
                {
                    this.thread = new Thread(doWork);
                    thread.Start();
                }
                public void join()
                {
                    thread.Join();
                }
                /// <summary>
                /// The worker exits after finding the queue empty twice, 2000 ms apart.
                /// </summary>
                public void doWork()
                {
                    while (true)
                    {
                        if (queue.IsEmpty)
                        {
                            Thread.Sleep(2000);
                            if (queue.IsEmpty)
                            {
                                break;
                            }
                        }
                        else
                        {
                            TemplateMatch.Confidence.ConfidenceScore cf;
                            if (queue.TryDequeue(out cf))
                            {
                                cf.ScorePattern();
                            }
                        }
                    }

                }
            }
            /// <summary>
            /// One candidate's scoring job. res is a list shared by all tasks, and each task writes
            /// only its own slot p and its own donex[p].
            /// </summary>
            public class ConfidenceScore
            {
                public double posGray;
                public double posNeighbGray;
                public Mat srcx;
                public TemplateInfo tmplt;
                public KeyValuePair<OpenCvSharp.Point2f, float> ctsp;
                public float downScale;
                public List<IMSFTemplateMatchResults> res;
                public int p;
                public bool[] donex;
                /// <summary>
                /// Combines the correlation value with the two structural scores into sysConf and
                /// stores a finished result at res[p], then marks donex[p]. The result has the same
                /// layout as the extConf branch of MultipleTemplateMatch.
                /// </summary>
                public void ScorePattern()
                {
                    double[] scores = getStructuralBhattacharyaScore(srcx, tmplt, ctsp.Key);
                    if (scores[0] == double.NaN) { scores[0] = -1; }
                    if (scores[1] == double.NaN) { scores[1] = -1; }
                    // The three values are averaged and clamped to 0..1. For example, 0.9, 0.5 and
                    // -1 average to 0.13, and a negative average becomes 0.
                    double sysConf = (ctsp.Value + scores[0] + scores[1]) / 3;
                    sysConf = sysConf < 0 ? 0 : sysConf;
                    sysConf = sysConf > 1 ? 1 : sysConf;
                    MSFTemplateMatchResults res1 = new MSFTemplateMatchResults(new OpenCvSharp.Point2f(ctsp.Key.X / downScale, ctsp.Key.Y / downScale), (double)ctsp.Value, new double[] { sysConf, ctsp.Value, scores[0], scores[1] }, tmplt.angle, tmplt.pixelScale, tmplt.scale, posGray,posNeighbGray, tmplt.tName);
                    res[p] = (res1);
                    donex[p] = true;
                }
                /// <summary>
                /// Same histogram comparison as the outer overload with a TemplateInfo, except that
                /// the conversion from distance to similarity is done after the NaN checks.
                /// </summary>
                internal static double[] getStructuralBhattacharyaScore(Mat ax, TemplateInfo tmpltx, Point2f p)
                {
                    Mat src =  tmpltx.template;
                    src = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src, 0, 255);

                    double[] score = new double[2] { -1, -1 };
                    MagnitudeDirection mgd = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(ax, 7, 7));
                    int x0 = (int)(p.X - (src.Width / 2));
                    int y0 = (int)(p.Y - (src.Height / 2));
                    OpenCvSharp.Rect rt = new Rect(x0, y0, src.Width, src.Height);
                    try
                    {
                        Mat msub = new Mat(mgd.Magnitude, rt);
                        msub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(msub, 0, 255);
                        msub.ConvertTo(msub, OpenCvSharp.MatType.CV_8UC1);
                        int[] subMagHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(msub);
                        msub = new Mat(new OpenCvSharp.Size(1, subMagHist.Length), OpenCvSharp.MatType.CV_32FC1);
                        for (int i = 0; i < subMagHist.Length; i++)
                        {
                            msub.Set<float>(i, 0, (float)subMagHist[i]);
                        }
                        Mat dsub = new Mat(mgd.Direction, rt);
                        dsub = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dsub, 0, 255);
                        dsub.ConvertTo(dsub, OpenCvSharp.MatType.CV_8UC1);
                        int[] subDirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dsub);
                        dsub = new Mat(new OpenCvSharp.Size(1, subDirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                        for (int i = 0; i < subDirHist.Length; i++)
                        {
                            dsub.Set<float>(i, 0, (float)subDirHist[i]);
                        }
                        MagnitudeDirection mgd0 = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeFilter(ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(src, 7, 7));
                        Mat mag = mgd0.Magnitude;
                        mag = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(mag, 0, 255);
                        mag.ConvertTo(mag, OpenCvSharp.MatType.CV_8UC1);
                        int[] magHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(mag);
                        mag = new Mat(new OpenCvSharp.Size(1, magHist.Length), OpenCvSharp.MatType.CV_32FC1);
                        for (int i = 0; i < magHist.Length; i++)
                        {
                            mag.Set<float>(i, 0, (float)magHist[i]);
                        }
                        Mat dir = mgd0.Direction;
                        dir = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(dir, 0, 255);
                        dir.ConvertTo(dir, OpenCvSharp.MatType.CV_8UC1);
                        int[] dirHist = ComputerVisionLibrary.BasicSmoothingFilters.MyHistogram(dir);
                        dir = new Mat(new OpenCvSharp.Size(1, dirHist.Length), OpenCvSharp.MatType.CV_32FC1);
                        for (int i = 0; i < dirHist.Length; i++)
                        {
                            dir.Set<float>(i, 0, (float)dirHist[i]);
                        }
                        double score1 = OpenCvSharp.Cv2.CompareHist(msub, mag, OpenCvSharp.HistCompMethods.Bhattacharyya);
                        double score2 = OpenCvSharp.Cv2.CompareHist(dsub, dir, OpenCvSharp.HistCompMethods.Bhattacharyya);
                        if (score1 == double.NaN)
                        { score1 = -2; }
                        if (score2 == double.NaN)
                        { score2 = -2; }
                        score1 = 1 - score1;
                        score2 = 1 - score2;
                        score = new double[2] { score1, score2 };

                    }
                    catch
                    {

                    }
                    return score;

                }
            }
        }
        #endregion
        #endregion
        #region feature Scale Space creation
        /// <summary>
        /// Builds one pyramid level of every feature image that fs selects. ss is the level number,
        /// starting at 1, and the results go into slot ss-1 of the shared arrays.
        /// </summary>
        public class FeatureScaleSpace
        {
            public IMSFTemplateMatcherFeatureSpaceSelect fs;
            public Mat img;
            public Mat[] srcx1;
            public Mat[] bgc;
            public Mat[] pre_srcx;
            public Mat[] sobMag;
            public Mat[] var;
            public int ss;
            public int maxR;
            public int maxC;
            /// <summary>
            /// Each selected feature is computed on the full padded image and then shrunk to 1/ss
            /// of its size, so level 1 is full size and level 3 of an 800x600 image is 266x200.
            /// </summary>
            public void CreateFeatureScaleSpace()
            {
                // The variance window is a tenth of the largest template, at least 3. maxC 45 and
                // maxR 20 give a 4x3 window.
                int w = maxC / 10;
                int h = maxR / 10;
                w = w < 3 ? 3 : w;
                h = h < 3 ? 3 : h;
                if (fs.OriginalGrayMatch)
                {
                    Mat src0 = new Mat();
                    img.CopyTo(src0);
                    src0.ConvertTo(src0, OpenCvSharp.MatType.CV_32FC1);
                    Mat src1 = new Mat();
                    OpenCvSharp.Cv2.Resize(src0, src1, new OpenCvSharp.Size(img.Width / ss, img.Height / ss), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    src0.Dispose();
                    srcx1[ss - 1] = new Mat();
                    src1.CopyTo(srcx1[ss-1]);
                    src1.Dispose();
                }
                if (fs.BackgroundCorrectedMatch)
                {
                    // Same steps as the template side in PatternMatchBGclean_Run: BGclean,
                    // CBNormalize with 0.75, 2.5 and true, a 0..255 stretch, and a 3x3 median.
                    Mat BGclean = TemplateMatch.BGclean(img);
                    BGclean = TemplateMatch.CBNormalize(BGclean, 0.75, 2.5, true);
                    BGclean = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(BGclean, 0, 255);
                    OpenCvSharp.Cv2.MedianBlur(BGclean, BGclean, 3);
                    BGclean.ConvertTo(BGclean, OpenCvSharp.MatType.CV_32FC1);
                    Mat BGc1 = new Mat();
                    OpenCvSharp.Cv2.Resize(BGclean, BGc1, new OpenCvSharp.Size(BGclean.Width / ss, BGclean.Height / ss), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    BGclean.Dispose();
                    bgc[ss-1] = new Mat();
                    BGc1.CopyTo(bgc[ss - 1]);
                    BGc1.Dispose();
                }
                if (fs.CBNormalizedMatch)
                {
                    // Same normalization settings and 5x5 median as PatternMatchPreProc_Run
                    // applies to the template.
                    Mat src_precond = TemplateMatch.CBNormalize(img, 0.75, 2.5, true);
                    src_precond = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(src_precond, 0, 255);
                    OpenCvSharp.Cv2.MedianBlur(src_precond, src_precond, 5);
                    src_precond.ConvertTo(src_precond, OpenCvSharp.MatType.CV_32FC1);
                    Mat srcResized = new Mat();
                    OpenCvSharp.Cv2.Resize(src_precond, srcResized, new OpenCvSharp.Size(src_precond.Width / ss, src_precond.Height / ss), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    src_precond.Dispose();
                    pre_srcx[ss-1] = new Mat();
                    srcResized.CopyTo(pre_srcx[ss-1]);
                    srcResized.Dispose();
                }
                if (fs.BoundarySobelMatch)
                {
                    // Same Gaussian setting and Sobel magnitude filter as PatternMatchSob_Run
                    // applies to the template.
                    Mat gaussImg = ComputerVisionLibrary.BasicSmoothingFilters.GaussianFilter(img, 3);
                    Mat sob0 = ComputerVisionLibrary.BasicEdgeEnhancementFilters.SobelEdgeMagFilter(gaussImg);
                    gaussImg.Dispose();
                    Mat sob = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(sob0, 0, 255);
                    Mat destination1 = new Mat();
                    OpenCvSharp.Cv2.Resize(sob, destination1, new OpenCvSharp.Size(sob.Width / ss, sob.Height / ss), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    sob.Dispose();
                    sobMag[ss-1] = new Mat();
                    destination1.CopyTo(sobMag[ss-1]);
                    destination1.Dispose();
                }
                if (fs.VarianceFilteredMatch)
                {
                    // The image side filters for variance first and then normalizes. The template
                    // side in PatternMatchVar_Run normalizes first and then filters.
                    Mat var0 = ComputerVisionLibrary.BasicEdgeEnhancementFilters.VarianceFilter(img, w, h);
                    var0 = ComputerVisionLibrary.BasicUtilityFilters.LinearScaleFilterMinMax(var0, 0, 255);
                    var0 = TemplateMatch.CBNormalize(var0, 0.5, 2.5, false);
                    var0.ConvertTo(var0, OpenCvSharp.MatType.CV_32FC1);
                    Mat var1 = new Mat();
                    OpenCvSharp.Cv2.Resize(var0, var1, new OpenCvSharp.Size(var0.Width / ss, var0.Height / ss), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                    var0.Dispose();
                    var[ss-1] = new Mat();
                    var1.CopyTo(var[ss-1]);
                    var1.Dispose();
                }
            }

        }
        #endregion

    }
}
