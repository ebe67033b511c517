using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Holds the quality entry point, its nested worker classes and the static image helpers they
    /// use. Each worker takes its inputs through public fields and writes its score to a public
    /// field inside the method run on a thread, so inputs must be set before Start and results read
    /// only after that thread has ended.
    /// </summary>
    public class qm
    {
        #region New Sharpness Measures

        /// <summary>
        /// Returns one ExtendedQualityMetric in which every measure not selected in sm stays -1.
        /// masker, when given, is read with Get&lt;float&gt; by the contrast, variance contrast and
        /// CNR workers, so it must match src in size and be single-channel float; null means the
        /// whole image. sp is overwritten with this image's per-angle profile only when RadialStig
        /// is selected, and ref_sp is compared with it only when the counts match.
        /// </summary>
        public static ComputerVisionLibrary.ExtendedQualityMetric CalculateQualityMetricExtended(Mat src, Mat srcRef, Mat masker, ref List<float> sp, ref List<float> ref_sp, Interfaces.IQualMetricSelect sm)
        {
            // The float gray image is the one input every worker shares; each worker copies or
            // rescales it into a new Mat before changing pixels, so none of the threads writes
            // into it.
            src = BasicSmoothingFilters.Img2Gray(src);
            src.ConvertTo(src, MatType.CV_32F);

            MySharpness mySharpness = new MySharpness();
            mySharpness.srcx = src;
            // Threads are built for every measure here, but only those added to ThreadList below
            // are started.
            Thread mySharpnessThread = new Thread(mySharpness.SharpMeasure);

            MyStigMeasure myStig = new MyStigMeasure();
            myStig.srcx = src;
            Thread myStigThread = new Thread(myStig.StigMeasure);

            MyCurtainMeasure myCurtainMetric = new MyCurtainMeasure();
            myCurtainMetric.srcx = src;
            // With an angle of 90 the curtain worker rotates its mask by 90 - 90 = 0 degrees, so
            // the bar stays vertical in the centred spectrum.
            myCurtainMetric.CurtainAngle = 90;
            Thread curtainThread = new Thread(myCurtainMetric.curtain);

            MyRadialSharpness myradialSharp = new MyRadialSharpness();
            // This empty list is replaced by RadialSharpMeasure, which assigns a new list before
            // filling it.
            myradialSharp.sp = new List<float>();
            myradialSharp.srcx = src;
            Thread myradialsharpThread = new Thread(myradialSharp.RadialSharpMeasure);

            MyEnergyMeasure myEnergyMetric = new MyEnergyMeasure();
            myEnergyMetric.srcx = src;
            Thread myEnergyMetricThread = new Thread(myEnergyMetric.EnergyMeasure);

            MyStructuralMatchMeasure myStructuralMatchMeasure = new MyStructuralMatchMeasure();
            myStructuralMatchMeasure.src = src;
            myStructuralMatchMeasure.srcRef = srcRef;
            Thread myStructuralMatchThread = new Thread(myStructuralMatchMeasure.structuralMatchMeasure);

            MyEllFitStigAngleMeasure myEllFitStigAngleMeasure = new MyEllFitStigAngleMeasure();
            myEllFitStigAngleMeasure.srcx = src;
            Thread myEllFitStigAngleThread = new Thread(myEllFitStigAngleMeasure.EllFitStigAngleMeasure);

            MyHistDistEqualizedMeasure myHistDistEqualizedMeasure = new MyHistDistEqualizedMeasure();
            myHistDistEqualizedMeasure.srcx = src;
            Thread myHistDistEqualizedThread = new Thread(myHistDistEqualizedMeasure.HistDistEqualized);

            MyVignetteMeasure myVignetteMeasure = new MyVignetteMeasure();
            myVignetteMeasure.srcx = src;
            Thread myVignetteThread = new Thread(myVignetteMeasure.Vignette);

            MyStructureAmpHistDistMeasure myStructureAmpHistDistMeasure = new MyStructureAmpHistDistMeasure();
            myStructureAmpHistDistMeasure.srcx = src;
            Thread myStructureAmpHistDistThread = new Thread(myStructureAmpHistDistMeasure.StructureAmpHistDist);

            MyInterQuartileMeasure myInterQuartileMeasure = new MyInterQuartileMeasure();
            myInterQuartileMeasure.srcx = src;
            // A null mask becomes all ones of the image's size and float type, so every pixel
            // counts and the quartile worker's count of zero mask pixels comes out 0.
            if (masker != null)
                myInterQuartileMeasure.mask = masker;
            else
                myInterQuartileMeasure.mask = Mat.Ones(src.Size(), src.Type());
            // Both strengths are overwritten by InterQuartile and read after the wait for the SNR
            // value.
            myInterQuartileMeasure.SignalStrength = 0.0;
            myInterQuartileMeasure.NoiseStrength = 0.0;
            Thread myInterQuartileThread = new Thread(myInterQuartileMeasure.InterQuartile);

            MyBrightnessMeasure myBrightnessMeasure = new MyBrightnessMeasure();
            myBrightnessMeasure.srcx = src;
            Thread myBrightnessThread = new Thread(myBrightnessMeasure.Brightness);

            MyContrastMeasure myContrastMeasure = new MyContrastMeasure();
            myContrastMeasure.srcx = src;
            if (masker != null)
            {
                myContrastMeasure.mask = masker;
            }
            else
            {
                myContrastMeasure.mask = Mat.Ones(src.Size(), src.Type());
            }
            myContrastMeasure.contrastRatio = 0.0;
            Thread myContrastThread = new Thread(myContrastMeasure.Contrast);

            MyVarianceContrastMeasure myVarianceContrastMeasure = new MyVarianceContrastMeasure();
            myVarianceContrastMeasure.srcx = src;
            if (masker != null)
            {
                myVarianceContrastMeasure.mask = masker;
            }
            else
            {
                myVarianceContrastMeasure.mask = Mat.Ones(src.Size(), src.Type());
            }
            Thread myVarianceContrastThread = new Thread(myVarianceContrastMeasure.VarianceContrast);

            MyCNRcontrastMeasure myCNRcontrastMeasure = new MyCNRcontrastMeasure();
            myCNRcontrastMeasure.srcx = src;
            if (masker != null)
            {
                myCNRcontrastMeasure.mask = masker;
            }
            else
            {
                myCNRcontrastMeasure.mask = Mat.Ones(src.Size(), src.Type());
            }
            myCNRcontrastMeasure.noiseStrength = myInterQuartileMeasure.NoiseStrength;
            Thread myCNRcontrastMeasureThread = new Thread(myCNRcontrastMeasure.CNRcontrast);

            MyTextureMeasure myTextureMeasure = new MyTextureMeasure();
            Mat srctmp = new Mat();
            // Texture statistics use a half-size copy, e.g. 1024x768 becomes 512x384; because an
            // explicit size is given, OpenCV ignores the 0.5 factors.
            Cv2.Resize(src, srctmp, new OpenCvSharp.Size(src.Width / 2, src.Height / 2), 0.5, 0.5, InterpolationFlags.Linear);
            myTextureMeasure.imagex = srctmp;
            // An offset of one pixel in each direction, so co-occurrence pairs are immediate
            // neighbours.
            myTextureMeasure.dx = 1;
            myTextureMeasure.dy = 1;
            Thread myTextureThread = new Thread(myTextureMeasure.TxMeasure);

            // A worker joins the list when any score it supplies is selected: radial sharpness
            // also runs for RadialStig, the quartile worker for IQR or SNR, and the contrast
            // worker for either contrast flag.
            List<Thread> ThreadList = new List<Thread>();
            if (sm.Sharpness)
                ThreadList.Add(mySharpnessThread);
            if (sm.Stigger)
                ThreadList.Add(myStigThread);
            if (sm.Curtain)
                ThreadList.Add(curtainThread);
            if (sm.RadialSharp || sm.RadialStig)
                ThreadList.Add(myradialsharpThread);
            if (sm.Energy)
                ThreadList.Add(myEnergyMetricThread);
            if (sm.SMatch)
                ThreadList.Add(myStructuralMatchThread);
            if (sm.EllfitStiggerAngle)
                ThreadList.Add(myEllFitStigAngleThread);
            if (sm.HistDist)
                ThreadList.Add(myHistDistEqualizedThread);
            if (sm.Vignette)
                ThreadList.Add(myVignetteThread);
            if (sm.StructAmpHistDist)
                ThreadList.Add(myStructureAmpHistDistThread);
            if (sm.IQR || sm.SNR)
                ThreadList.Add(myInterQuartileThread);
            if (sm.Brightness)
                ThreadList.Add(myBrightnessThread);
            if (sm.ContrastRatio || sm.ContrastDiff)
                ThreadList.Add(myContrastThread);
            if (sm.VarianceContrast)
                ThreadList.Add(myVarianceContrastThread);
            if (sm.CNR)
                ThreadList.Add(myCNRcontrastMeasureThread);
            if (sm.Texture)
                ThreadList.Add(myTextureThread);

            //start threads
            for (int i = 0; i < ThreadList.Count; i++)
                ThreadList[i].Start();

            //wait for threads to finish
            bool allDone;
            // On the first live thread it sleeps 10 ms and rescans from the start, leaving only
            // after a full pass finds every listed thread finished; with nothing selected it exits
            // on the first pass.
            do
            {
                allDone = true;
                for (int i = 0; i < ThreadList.Count; i++)
                {
                    if (ThreadList[i].IsAlive)
                    {
                        allDone = false;
                        Thread.Sleep(10);
                        break;
                    }
                }
            } while (allDone == false);

            //collect results
            double sharpnessVal = -1;
            // Built on every call but started only for RadialStig, after the wait, because it
            // reads the radial sharpness worker's finished sp.
            MyRadialStig myradialstigMetric = new MyRadialStig();
            Thread myradialstigThread = new Thread(myradialstigMetric.RadialStigMeasure);
            if (sm.RadialStig)
            {
                // The caller's sp now refers to the worker's per-angle ratio list, the same list
                // the radial Stig worker compares with ref_sp.
                sp = myradialSharp.sp;
                myradialstigMetric.sp = sp;
                myradialstigMetric.ref_sp = ref_sp;
                myradialstigThread.Start();
                // Spins without sleeping until the single radial Stig thread ends.
                do
                {
                } while (myradialstigThread.IsAlive);
            }

            // -1 marks a measure that was not selected or could not be computed; only selected
            // measures are overwritten below.
            double radialsharpnessVal = -1;
            double radialStigVal = -1;
            double stigMetricVal = -1;
            double curtainMetricVal = -1;
            double energyVal = -1;
            double structuralMatchVal = -1;
            double ellFitStigAngleVal = -1;
            double histDistVal = -1;
            double vignetteVal = -1;
            double structAmpHistDistVal = -1;
            double iqrVal = -1;
            double snrVal = -1;
            double brightnessVal = -1;
            double contrastVal = -1;
            double cnrVal = -1;
            double varContrastVal = -1;
            double contrastratioVal = -1;
            double contrast_val = -1;
            double entropy_val = -1;
            double homogeneity_val = -1;
            double asm_val = -1;
            double dissimilarity_val = -1;
            double maxProb_val = -1;
            double variance_val = -1;
            double mean_val = -1;
            double energy_val = -1;
            double correlation_val = -1;

            if (sm.Sharpness)
                sharpnessVal = mySharpness.SharpnessScore;

            // StigScore stays null unless the Stig worker ran; it is indexed only under the
            // Stigger flag.
            double[] stigMetricValDouble = myStig.StigScore;
            // The value is the second of the two absolute eigenvalues over the first, e.g. 3.0 and
            // 12.0 give 0.25.
            if (sm.Stigger)
                stigMetricVal = stigMetricValDouble[1] / stigMetricValDouble[0];

            if (sm.Curtain)
                curtainMetricVal = myCurtainMetric.CurtainScore;

            if (sm.RadialSharp)
                radialsharpnessVal = myradialSharp.RadialSharpnessScore;

            // The count check repeats the worker's own guard, so an absent or mismatched reference
            // leaves -1 here too.
            if (sm.RadialStig && ref_sp != null && ref_sp.Count == sp.Count)
                radialStigVal = myradialstigMetric.RadialStigScore;

            if (sm.Energy)
                energyVal = myEnergyMetric.EnergyScore;

            if (sm.SMatch)
                structuralMatchVal = myStructuralMatchMeasure.StructuralMatchScore;

            if (sm.EllfitStiggerAngle)
               ellFitStigAngleVal = myEllFitStigAngleMeasure.EllFitStigAngleScore;

            if (sm.HistDist)
               histDistVal = myHistDistEqualizedMeasure.HistDistScore;

            if (sm.Vignette)
               vignetteVal = myVignetteMeasure.VignetteScore;

            if (sm.StructAmpHistDist)
                structAmpHistDistVal = myStructureAmpHistDistMeasure.StructAmpHistDistScore;

            if (sm.IQR)
                iqrVal = myInterQuartileMeasure.InterQuartileScore;

            // SNR is the mean of the inter-quartile samples over their standard deviation, both
            // set by the IQR thread, which runs when SNR is selected.
            if (sm.SNR)
                snrVal = myInterQuartileMeasure.SignalStrength / myInterQuartileMeasure.NoiseStrength;

            if (sm.Brightness)
                brightnessVal = myBrightnessMeasure.BrightnessScore;

            if (sm.ContrastDiff)
                contrastVal = myContrastMeasure.ContrastScore;

            // Foreground pixel count over background pixel count, from the same Kittler split that
            // gives the contrast difference.
            if (sm.ContrastRatio)
                contrastratioVal = myContrastMeasure.contrastRatio;

            if (sm.CNR)
                cnrVal = myCNRcontrastMeasure.CNRcontrastScore;

            if (sm.VarianceContrast)
                varContrastVal = myVarianceContrastMeasure.VarianceContrastScore;

            // The ten texture values all come from one TxQualityMetric filled by TxMeasure.
            if (sm.Texture)
            {
                contrast_val = myTextureMeasure.metric.TxMatrix_contrast;
                entropy_val = myTextureMeasure.metric.TxMatrix_entropy;
                homogeneity_val = myTextureMeasure.metric.TxMatrix_homogeneity;
                asm_val = myTextureMeasure.metric.TxMatrix_asm;
                dissimilarity_val = myTextureMeasure.metric.TxMatrix_dissimilarity;
                maxProb_val = myTextureMeasure.metric.TxMatrix_maxProb;
                variance_val = myTextureMeasure.metric.TxMatrix_variance;
                mean_val = myTextureMeasure.metric.TxMatrix_mean;
                energy_val = myTextureMeasure.metric.TxMatrix_energy;
                correlation_val = myTextureMeasure.metric.TxMatrix_correlation;
            }

            // The first and last constructor arguments are fixed at 0.0; the rest follow the order
            // of the locals above.
            return new ExtendedQualityMetric(0.0,
         sharpnessVal,
         stigMetricVal,
         radialsharpnessVal,
         radialStigVal,
         curtainMetricVal,
         energyVal,
         structuralMatchVal,
         iqrVal,
         brightnessVal,
         snrVal,
         contrastVal,
         contrastratioVal,
         cnrVal,
         varContrastVal,
         ellFitStigAngleVal,
         histDistVal,
         vignetteVal,
         structAmpHistDistVal,
         contrast_val,
         entropy_val,
         homogeneity_val,
         asm_val,
         dissimilarity_val,
         maxProb_val,
         variance_val,
         mean_val,
         energy_val,
         correlation_val,
         0.0);
            
        }

        /// <summary>
        /// Sharpness worker: sums spectral power along rays from the centre of the spectrum after
        /// removing a flat band of low frequencies, then squares that total.
        /// </summary>
        private class MySharpness
        {
            public Mat srcx;
            public double SharpnessScore;
            public bool done;

            /// <summary>
            /// Writes SharpnessScore and sets done; the steps run in order because each one works
            /// on the scaled, windowed, half-size image the previous step produced.
            /// </summary>
            public void SharpMeasure()
            {
                // resize
                Mat tmp_resized = new Mat();
                srcx.CopyTo(tmp_resized);
                // Halving each side, e.g. 1024x768 to 512x384, quarters the work; the spectrum
                // helper then zero-pads this to a 512x512 square, the next power of two above the
                // longer side.
                Cv2.Resize(tmp_resized, tmp_resized, new OpenCvSharp.Size(tmp_resized.Width / 2, tmp_resized.Height / 2), 0.0, 0.0, InterpolationFlags.Cubic);
                // Puts every input on the same 0..255 range before the transform.
                tmp_resized = qm.linearScaleFilterMinMax(tmp_resized, 0.0, 255.0);

                // filter the image
                tmp_resized.ConvertTo(tmp_resized, MatType.CV_32F);
                Mat hanningWindow = new Mat();
                // The Hanning window falls to zero at the borders, so the jump between opposite
                // edges does not add bright lines along the spectrum's axes.
                Cv2.CreateHanningWindow(hanningWindow, tmp_resized.Size(), MatType.CV_32F);
                tmp_resized = tmp_resized.Mul(hanningWindow);

                // forward fft
                Mat mag = qm.AmplitudePhaseSpectra(tmp_resized, true, false, true).Amplitude;

                // Filter the image
                Mat r_filter_mask = Mat.Ones(mag.Size(), mag.Type());
                // The spectrum here is centred, linear rather than log, and scaled to 0..1. The
                // mask starts as ones with a zero on the centre pixel, where quadrant swapping
                // places the zero-frequency term.
                r_filter_mask.Set<float>(r_filter_mask.Height / 2, r_filter_mask.Width / 2, 0);
                // The ellipse is half the width across and a twentieth of the height tall, e.g.
                // 256x25 for a 512x512 spectrum, so it removes a wide, flat band of low
                // frequencies around the centre. It is at least 1 tall, for spectra under 20 px.
                r_filter_mask = qm.morphologicalErosion(r_filter_mask, r_filter_mask.Width / 2, Math.Max(1, r_filter_mask.Height / 20), FilterShape.ELLIPSE);
                // An 11x11 box filter turns the hard ellipse edge into a ramp, so the mask rises
                // gradually from 0 inside to 1 outside.
                Cv2.BoxFilter(r_filter_mask, r_filter_mask, r_filter_mask.Type(), new OpenCvSharp.Size(11, 11));

                mag = mag.Mul(r_filter_mask);

                // Squaring turns amplitude into power.
                mag = mag.Mul(mag);

                float cx = mag.Width / 2;
                float cy = mag.Height / 2;
                // The ray count scales with spectrum width: 512 wide gives 1440 rays every 0.25
                // degrees, 256 wide gives 720 rays every 0.5 degrees.
                float r_theta_pt = mag.Width * 1440F / 512;
                float r_theta_del = 360 / r_theta_pt;
                List<float> r_integral = new List<float>();

                // Rays stop at half the shorter side, e.g. 256 pixels on a 512x512 spectrum, so
                // sample positions stay inside the matrix.
                float radius = (mag.Width < mag.Height ? mag.Width : mag.Height) / 2;
                for (int i = 0; i < r_theta_pt; i++)
                {
                    float theta = (float)(i * r_theta_del * (Math.PI / 180.0));
                    float r_sum = 0;
                    for (int j = 0; j < radius; j++)
                    {
                        // Positions are truncated to whole pixels, so near the centre neighbouring
                        // rays land on the same pixels.
                        int col = (int)(j * Math.Cos(theta) + cx);
                        int row = (int)(j * Math.Sin(theta) + cy);
                        r_sum += mag.Get<float>(row, col);
                    }
                    r_integral.Add(r_sum);
                }

                // The score is the square of the total power over all rays, e.g. a total of 40
                // gives 1600.
                float S = (float)System.Math.Pow((double)r_integral.Sum(), 2.0);

                SharpnessScore = Math.Abs(S);

                // done flag
                done = true;
            }
        }
        /// <summary>
        /// Radial sharpness worker: builds the same per-angle power profile without the
        /// low-frequency mask and scores how far it departs from a heavily smoothed version of
        /// itself.
        /// </summary>
        private class MyRadialSharpness
        {
            public Mat srcx;
            public List<float> sp;
            public double RadialSharpnessScore;
            public bool done;
            
            public void RadialSharpMeasure()
            {
                // resize
                Mat tmp_resized = new Mat();
                srcx.CopyTo(tmp_resized);
                Cv2.Resize(tmp_resized, tmp_resized, new OpenCvSharp.Size(tmp_resized.Width / 2, tmp_resized.Height / 2), 0.0, 0.0, InterpolationFlags.Cubic);
                tmp_resized = qm.linearScaleFilterMinMax(tmp_resized, 0.0, 255.0);

                // filter the image
                tmp_resized.ConvertTo(tmp_resized, MatType.CV_32F);
                Mat hanningWindow = new Mat();
                Cv2.CreateHanningWindow(hanningWindow, tmp_resized.Size(), MatType.CV_32F);
                tmp_resized = tmp_resized.Mul(hanningWindow);

                // forward fft
                Mat mag = qm.AmplitudePhaseSpectra(tmp_resized, true, false, true).Amplitude;
                // Here power is taken from the whole spectrum, zero frequency included.
                mag = mag.Mul(mag);

                float cx = mag.Width / 2;
                float cy = mag.Height / 2;
                float r_theta_pt = mag.Width * 1440F / 512;
                float r_theta_del = 360 / r_theta_pt;
                List<float> r_integral = new List<float>();

                float radius = (mag.Width < mag.Height ? mag.Width : mag.Height) / 2;
                for (int i = 0; i < r_theta_pt; i++)
                {
                    float theta = (float)(i * r_theta_del * (Math.PI / 180.0));
                    float r_sum = 0;
                    for (int j = 0; j < radius; j++)
                    {
                        int col = (int)(j * Math.Cos(theta) + cx);
                        int row = (int)(j * Math.Sin(theta) + cy);
                        r_sum += mag.Get<float>(row, col);
                    }
                    r_integral.Add(r_sum);
                }
                // sp and tableauL start as copies of the raw profile; sp holds the current pass
                // and tableauL collects the next.
                sp = new List<float>();
                List<float> tableauL = new List<float>();
                for (int i = 0; i < r_integral.Count; i++)
                {
                    sp.Add(r_integral[i]);
                    tableauL.Add(r_integral[i]);
                }
                List<float> RunningCount = new List<float>();
                // Ten passes of a three-point moving average that wraps round, so the last angle
                // is averaged with the first. Each pass reads only sp and writes only tableauL, so
                // every value in a pass uses the previous pass's neighbours.
                for (int j = 0; j < 10; j++)
                {
                    for (int i = 1; i < r_integral.Count - 1; i++)
                    {
                        float sum = 0;
                        float count = 0;
                        sum = sum + sp[1] + sp[0] + sp[sp.Count - 1];
                        tableauL[0] = sum / 3.0F;
                        sum = 0;
                        sum = sum + sp[sp.Count - 2] + sp[sp.Count - 1] + sp[0];
                        tableauL[tableauL.Count - 1] = sum / 3.0F;
                        sum = 0;
                        for (int x = i - 1; x <= i + 1; x++)
                        {
                            sum = sum + sp[x];
                            count++;
                        }
                        tableauL[i] = sum / count;
                    }
                    for (int x = 0; x < sp.Count; x++)
                        sp[x] = tableauL[x];
                    // After passes 0, 1 and 2, r_integral takes the smoothed values too, so it
                    // ends three times smoothed while sp goes on to ten.
                    if (j <= 2)
                        for (int x = 0; x < sp.Count; x++)
                            r_integral[x] = tableauL[x];
                }
                // Each angle becomes the lightly smoothed value over one plus the heavily smoothed
                // value; power is never negative, so the divisor is at least 1. A value of 50 over
                // 49 gives 1.0.
                for (int i = 0; i < sp.Count; i++)
                {
                    sp[i] = r_integral[i] / (1 + sp[i]);
                }
                // Squaring then taking the root of the mean gives the absolute sum over the square
                // root of the count, e.g. 1440 ratios summing to 720 give 720 / 37.95 = 18.97.
                float S = (float)System.Math.Pow((double)sp.Sum(), 2.0);
                S = (float)System.Math.Sqrt(S / sp.Count);
                RadialSharpnessScore = Math.Abs(S);

                // done flag
                done = true;
            }
        }

        /// <summary>
        /// Compares two per-angle ratio lists of equal length and reports their mean absolute
        /// difference.
        /// </summary>
        private class MyRadialStig
        {
            public List<float> sp;
            public List<float> ref_sp;
            public double RadialStigScore;
            public bool done;

            public void RadialStigMeasure()
            {
                // A null list or a length mismatch, such as profiles from spectra of different
                // widths, yields -1.
                if (ref_sp == null || sp == null || ref_sp.Count != sp.Count)
                {
                    RadialStigScore = -1;
                    done=true;
                    return;
                }
                double Sum = 0;
                for (int i = 0; i < sp.Count; i++)
                {
                    // Angles where the reference is zero or negative are skipped but still count
                    // in the divisor, e.g. sp {1,2,3} and ref_sp {1,0,5} give (0 + 2) / 3 = 0.67.
                    if (ref_sp[i] > 0)
                        Sum = Sum + Math.Abs(sp[i] - ref_sp[i]);
                }
                RadialStigScore = Sum / (sp.Count);
                done = true;
            }

        }
        /// <summary>
        /// Stig worker: takes the eigenvalues of a small patch around the centre of the smoothed
        /// log spectrum.
        /// </summary>
        private class MyStigMeasure
        {
            public Mat srcx;
            public double[] StigScore;
            public bool done;

            public void StigMeasure()
            {
                // resize
                Mat tmp_resized = new Mat();
                srcx.CopyTo(tmp_resized);
                // Area interpolation averages each 2x2 block into one pixel when halving.
                Cv2.Resize(tmp_resized, tmp_resized, new OpenCvSharp.Size(srcx.Width / 2, srcx.Height / 2), 0.0, 0.0, InterpolationFlags.Area);

                // normalize image
                float mean1 = (float)tmp_resized.Mean();
                // The standard deviation comes from the mean of squares minus the squared mean, so
                // the next line can bring the image to zero mean and unit spread.
                float std1 = (float)Math.Sqrt((float)((Mat)(tmp_resized.Mul(tmp_resized) -(Scalar)(mean1*mean1))).Sum() / (tmp_resized.Width * tmp_resized.Height));
                tmp_resized = (tmp_resized - tmp_resized.Mean()) / std1;
                // Blurring with sigma 1 removes pixel noise before the spectrum is taken.
                Cv2.GaussianBlur(tmp_resized, tmp_resized, new OpenCvSharp.Size(11, 11), 1.0, 1.0);

                // filter the image
                Mat hanningWindow = new Mat();
                Cv2.CreateHanningWindow(hanningWindow, tmp_resized.Size(), MatType.CV_32F);
                tmp_resized = tmp_resized.Mul(hanningWindow);
                // Rescaling to 0..1 after windowing keeps the transform's input in a fixed range.
                tmp_resized = qm.linearScaleFilterMinMax(tmp_resized, 0.0, 1.0);

                // forward fft
                Mat mag = qm.AmplitudePhaseSpectra(tmp_resized, true, true, true).Amplitude;

                // resize
                Cv2.Resize(mag, mag, new OpenCvSharp.Size(512, 512), 0.0, 0.0, InterpolationFlags.Cubic);
                // The 3x3 median drops isolated bright bins and the Gaussian smooths what is left.
                Cv2.MedianBlur(mag, mag, 3);
                Cv2.GaussianBlur(mag, mag, new OpenCvSharp.Size(5, 5), 1.0, 1.0);

                // A 65x65 window centred on pixel (256, 256), rows and columns 224 to 288, around
                // the zero-frequency term.
                Rect r = new Rect(mag.Width / 2 - 32, mag.Height / 2 - 32, 65, 65);
                Mat centerOfMag = new Mat(mag, r);
                // The patch is reduced to 32x32 before the eigen decomposition.
                Cv2.Resize(centerOfMag, centerOfMag, new OpenCvSharp.Size(32, 32), 0.0, 0.0, InterpolationFlags.Cubic);


                // Get the eigenvalues and eigenvectors
                Mat eg_value = new Mat();
                Mat eg_vector = new Mat();
                // Cv2.Eigen returns eigenvalues as a column in descending order, so rows 0 and 1
                // hold the two largest.
                Cv2.Eigen(centerOfMag, eg_value, eg_vector);

                List<float> r_stig = new List<float>();
                // Collects the first half of the eigenvalues, 16 for a 32x32 patch; the score uses
                // the first two.
                for (int i = 0; i < eg_value.Height / 2; i++)
                {
                    r_stig.Add(eg_value.Get<float>(i, 0));
                }

                // allocate output memory
                StigScore = new double[] { Math.Abs(r_stig[0]), Math.Abs(r_stig[1]) };

                // done flag
                done = true;

            }
        }
        /// <summary>
        /// Curtain worker: sums the log spectrum under a thin bar through its centre, turned
        /// according to CurtainAngle.
        /// </summary>
        private class MyCurtainMeasure
        {
            public Mat srcx;
            public double CurtainScore;
            public double CurtainAngle;
            public bool done;

            public void curtain()
            {
                Mat tmp = new Mat();
                srcx.CopyTo(tmp);
                Cv2.Resize(tmp, tmp, new OpenCvSharp.Size(tmp.Width/2, tmp.Height/2), 0.0, 0.0, InterpolationFlags.Cubic);
                // Mean removal then scaling to 0..1 fixes the input range of the transform.
                tmp = (tmp - tmp.Mean());
                tmp = qm.linearScaleFilterMinMax(tmp, 0.0, 1.0);


                // filter the image
                tmp.ConvertTo(tmp, MatType.CV_32F);
                Mat hanningWindow = new Mat();
                Cv2.CreateHanningWindow(hanningWindow, tmp.Size(), MatType.CV_32F);
                tmp = tmp.Mul(hanningWindow);


                // forward fft
                Mat mag = qm.AmplitudePhaseSpectra(tmp, true, true, true).Amplitude;

                // Starts from a zero mask with a single 1 at the centre of the centred spectrum.
                Mat masker = Mat.Zeros(mag.Size(), mag.Type());
                masker.Set<float>(masker.Height / 2, masker.Width / 2, 1);
                // The single centre pixel is dilated into a 3-pixel-wide vertical bar one tenth of
                // the height tall, e.g. 3x51 for a 512-high spectrum, and at least 1 tall.
                int barHeight = Math.Max(1, masker.Height / 10);
                // Dilation grows that centre pixel into the bar.
                masker = qm.morphologicalDilation(masker, 3, barHeight, FilterShape.RECT);

                // Rotation is 90 minus CurtainAngle degrees about the mask centre, so 90 leaves
                // the bar vertical and 0 turns it horizontal.
                float tmpangle = (float)(90 - CurtainAngle);
                masker = qm.RotateImage(masker, tmpangle);
                // Dilating and then eroding with the same bar is a morphological closing, which
                // keeps the bar's outline while filling small gaps.
                masker = qm.morphologicalDilation(masker, 3, barHeight, FilterShape.RECT);
                masker = qm.morphologicalErosion(masker, 3, barHeight, FilterShape.RECT);


                mag = mag.Mul(masker);
                // The score is the sum of masked spectrum values less their mean over the whole
                // matrix, e.g. a sum of 120 on a 512x512 matrix subtracts 120 / 262144, about
                // 0.00046.
                CurtainScore = (double)mag.Sum() - (double)mag.Mean();

                done = true;

            }

        }
        /// <summary>
        /// Energy worker: compares Haar detail energy with the total squared intensity of the
        /// image.
        /// </summary>
        private class MyEnergyMeasure
        {
            public Mat srcx;
            public double EnergyScore;
            public bool done;

            public void EnergyMeasure()
            {
                Mat tmp = new Mat();
                srcx.CopyTo(tmp);
                Cv2.Resize(tmp, tmp, new OpenCvSharp.Size(tmp.Width/2, tmp.Height/2), 0.0, 0.0, InterpolationFlags.Linear);
                tmp.MinMaxLoc(out double minSrc, out double maxSrc);
                // Min-max scaling to 0..1 using the half-size image's own extremes.
                tmp = (tmp - (Scalar)minSrc) / (maxSrc - minSrc);

                // Squared intensities; their sum below is the total energy P0.
                Mat noiseRemove = tmp.Mul(tmp);

                // Pcw is the energy of the detail bands from the two-level transform in
                // GetDWTEnergy.
                double Pcw = qm.GetDWTEnergy(tmp);

                double P0 = (double)Cv2.Sum(noiseRemove);
                // Detail energy over the energy outside the detail bands.
                double energyRatio = Pcw / (P0 - Pcw);

                // The ratio r is mapped through -1000 ln(1 - r), e.g. Pcw 10 and P0 110 give r =
                // 0.1 and a score of about 105.4.
                EnergyScore = Math.Abs(-1000 * (Math.Log(1 - energyRatio)));
            }

        }
        /// <summary>
        /// Structural match worker: normalised cross-correlation of the image against a reference
        /// at quarter size.
        /// </summary>
        private class MyStructuralMatchMeasure
        {
            public Mat src;
            public Mat srcRef;

            public double StructuralMatchScore;
            public bool done;

            public void structuralMatchMeasure()
            {
                // Without a usable reference the score is -1 and the match is skipped.
                if (srcRef==null)
                {
                    StructuralMatchScore = -1;
                    done = true;
                    return;
                }
                if (srcRef.Width==0 || srcRef.Height == 0)
                {
                    StructuralMatchScore = -1;
                    done = true;
                    return;
                }


                Mat dst = new Mat();

                Mat srcDownSized = new Mat();
                Mat srcRefDownSized = new Mat();
                src.CopyTo(srcDownSized);
                srcRef.CopyTo(srcRefDownSized);

                // Both images go to a quarter of each side, e.g. 1024x1024 to 256x256, which
                // shrinks the template search.
                Cv2.Resize(srcDownSized, srcDownSized, new OpenCvSharp.Size(srcDownSized.Width / 4, srcDownSized.Height / 4), 0.25, 0.25, InterpolationFlags.Linear);
                Cv2.Resize(srcRefDownSized, srcRefDownSized, new OpenCvSharp.Size(srcRefDownSized.Width / 4, srcRefDownSized.Height / 4), 0.25, 0.25, InterpolationFlags.Linear);
                // Replicated borders of a quarter of the reduced reference size, e.g. 64 for
                // 256x256, let the reference slide partly past the image edges; MatchTemplate then
                // yields a 129x129 result for two 256x256 inputs.
                srcDownSized=qm.padImage(srcDownSized, srcRefDownSized.Width / 4, srcRefDownSized.Height / 4);
                // With CCoeffNormed each result lies between -1 and 1, 1 being a perfect linear
                // match.
                Cv2.MatchTemplate(srcDownSized, srcRefDownSized, dst, TemplateMatchModes.CCoeffNormed);

                double minVal = 0;
                double maxVal = 1;
                // The best position's correlation is the score; the 0 and 1 start values are
                // overwritten.
                Cv2.MinMaxLoc(dst, out minVal, out maxVal);
                StructuralMatchScore = maxVal;
                done = true;

              
            }
        }

        /// <summary>
        /// EllFit worker: fits an ellipse to the largest above-mean region near the centre of the
        /// smoothed log spectrum and reports its angle.
        /// </summary>
        private class MyEllFitStigAngleMeasure
        {
            public Mat srcx;
            public double EllFitStigAngleScore;
            public bool done;

            public void EllFitStigAngleMeasure()
            {
                // resize
                Mat tmp = new Mat();
                srcx.CopyTo(tmp);
                Cv2.Resize(tmp, tmp, new OpenCvSharp.Size(srcx.Width/2, srcx.Height/2), 0.0, 0.0, InterpolationFlags.Area);

                // normalize image
                float mean1 = (float)tmp.Mean();
                float std1 = (float)Math.Sqrt((float)((Mat)(tmp.Mul(tmp) - (Scalar)(mean1 * mean1))).Sum() / (tmp.Width * tmp.Height));
                tmp = (tmp - tmp.Mean()) / std1;
                Cv2.GaussianBlur(tmp, tmp, new OpenCvSharp.Size(11, 11), 1.0, 1.0);

                // filter the image
                Mat hanningWindow = new Mat();
                Cv2.CreateHanningWindow(hanningWindow, tmp.Size(), MatType.CV_32F);
                tmp = tmp.Mul(hanningWindow);
                tmp = qm.linearScaleFilterMinMax(tmp, 0.0, 1.0);

                // forward fft
                Mat mag = qm.AmplitudePhaseSpectra(tmp, true, true, true).Amplitude;

                // A fixed 512x512 size so the crop covers the same share of frequencies for any
                // input.
                Cv2.Resize(mag, mag, new OpenCvSharp.Size(512, 512), 0.0, 0.0, InterpolationFlags.Cubic);


                // A 257x257 window, rows and columns 128 to 384, around the centre.
                Rect r = new Rect(mag.Width / 2 - 128, mag.Height / 2 - 128, 257, 257);
                Mat centerOfMag = new Mat(mag, r);
                // Reduced to 64x64 and blurred with a 15x15 Gaussian so the thresholded region
                // below has smooth edges.
                Cv2.Resize(centerOfMag, centerOfMag, new OpenCvSharp.Size(64, 64), 0.0, 0.0, InterpolationFlags.Cubic);
                Cv2.GaussianBlur(centerOfMag, centerOfMag, new OpenCvSharp.Size(15, 15), 1.0, 1.0);


                EllFitStigAngleScore = 0.0;
                // Pixels above the patch mean become 255 in an 8-bit mask, the form FindContours
                // takes.
                Mat mask = Mat.Zeros(centerOfMag.Size(), MatType.CV_8U);
                double meancenterOfMag = (double)centerOfMag.Mean();
                for (int i = 0; i < centerOfMag.Height; i++)
                {
                    for (int j = 0; j < centerOfMag.Width; j++)
                    {
                        if (centerOfMag.Get<float>(i, j)> meancenterOfMag)
                            mask.Set<byte>(i, j, 255);
                    }
                }
                // List mode returns every contour without a hierarchy, and ApproxNone keeps every
                // boundary point for the fit.
                Cv2.FindContours(mask, out OpenCvSharp.Point[][] contours, out var HierarchyIndex, RetrievalModes.List, ContourApproximationModes.ApproxNone);
                List<double> contour_areas = new List<double>();
                for (int c = 0; c < contours.Length; c++)
                {
                    contour_areas.Add(Cv2.ContourArea(contours[c]));
                }
                if (contour_areas.Count > 0)
                {
                    // Largest contour area; with no contours the score stays 0.
                    double cc = contour_areas.Max();

                    // Every contour with that area is fitted, so under a tie the last one sets the
                    // angle.
                    for(int c=0;c< contour_areas.Count; c++)
                    {
                        if (contour_areas[c] == cc)
                        {
                            List<OpenCvSharp.Point> contourPt = new List<OpenCvSharp.Point>();
                            for (int i = 0; i < contours[c].Length; i++)
                            {
                                contourPt.Add(new OpenCvSharp.Point(contours[c][i].X, contours[c][i].Y));
                            }
                            // The rotated rectangle's angle, in degrees, is the score.
                            RotatedRect rotatedRect = Cv2.FitEllipse(contourPt);

                            EllFitStigAngleScore = rotatedRect.Angle;
                        }
                        
                    }
                }
                // done flag
                done = true;
            }
        }
        /// <summary>
        /// HistDist worker: how far the 8-bit histogram moves when the image is adaptively
        /// equalised and blurred.
        /// </summary>
        private class MyHistDistEqualizedMeasure
        {
            public Mat srcx;
            public double HistDistScore;
            public bool done;

            public void HistDistEqualized()
            {
                // An 8-bit copy on 0..255 supplies the bins for both histograms.
                Mat tmp = qm.linearScaleFilterMinMax(srcx, 0, 255.0F);
                tmp.ConvertTo(tmp, MatType.CV_8U);

                // find histogram of src
                float[] hist_src = new float[256];
                // Loops over srcx's size, which equals tmp's size.
                for (int j = 0; j < srcx.Height; j++)
                {
                    for (int i = 0; i < srcx.Width; i++)
                    {
                        // The bins come from the same 0..255 8-bit copy as the second histogram.
                        hist_src[tmp.Get<Byte>(j, i)]++;
                    }
                }

                // getImageHaze AHE
                // Clip limit 1 on a 16x16 tile grid keeps equalisation mild; an image that is
                // already evenly spread changes little and scores low.
                tmp = qm.contrastLimitingAdaptiveHistogramEqualization(tmp, 16, 16, 1.0F);
                // The 11x11 Gaussian with sigma 3 spreads the equalised values before counting.
                Cv2.GaussianBlur(tmp, tmp, new OpenCvSharp.Size(11, 11), 3, 3);


                // find histogram of dst
                float[] hist_dst = new float[256];
                for (int j = 0; j < tmp.Height; j++)
                {
                    for (int i = 0; i < tmp.Width; i++)
                    {
                        hist_dst[tmp.Get<Byte>(j, i)]++;
                    }
                }

                // compute euclidean distance
                HistDistScore = 0.0;
                // Euclidean distance between the two 256-bin histograms, divided by 256, e.g. two
                // bins differing by 30 and 40 give 50 / 256 = 0.195.
                for (int i = 0; i < hist_src.Length; i++)
                {
                    HistDistScore += ((hist_src[i] - hist_dst[i]) * (hist_src[i] - hist_dst[i]));
                }
                HistDistScore = Math.Sqrt(HistDistScore) / hist_src.Length;

                // done flag
                done = true;
            }

        }

        /// <summary>
        /// StructAmp worker: histogram of the gradient magnitude of a local-variance map, compared
        /// with the same magnitude after adaptive equalisation.
        /// </summary>
        private class MyStructureAmpHistDistMeasure
        {
            public Mat srcx;
            public double StructAmpHistDistScore;
            public bool done;

            public void StructureAmpHistDist()
            {
                Mat tmp = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                tmp.ConvertTo(tmp, MatType.CV_32F);
                Cv2.GaussianBlur(tmp, tmp, new OpenCvSharp.Size(5, 5), 1.0, 1.0);
                // An 11x11 local variance map, so the gradients below follow changes in local
                // structure rather than raw intensity.
                tmp = varianceFilter(tmp, 11);

                Mat differentialX = new Mat();
                Cv2.Sobel(tmp, differentialX, tmp.Type(), 1, 0, 3, 1, 0, BorderTypes.Replicate);
                differentialX = differentialX.Mul(differentialX);

                Mat differentialY = new Mat();
                Cv2.Sobel(tmp, differentialY, tmp.Type(), 0, 1, 3, 1, 0, BorderTypes.Replicate);
                differentialY = differentialY.Mul(differentialY);

                Mat structAmp = new Mat(tmp.Size(), MatType.CV_32F);
                Cv2.Sqrt((Mat)(differentialX + differentialY), structAmp);
                differentialX.Dispose();
                differentialY.Dispose();

                // The magnitude is put on 0..255 and rounded to 8 bits to index the first
                // histogram.
                structAmp = qm.linearScaleFilterMinMax(structAmp, 0.0, 255.0);
                structAmp.ConvertTo(structAmp, MatType.CV_8U);

                float[] hist_first = new float[256];
                for (int j = 0; j < structAmp.Height; j++)
                {
                    for (int i = 0; i < structAmp.Width; i++)
                    {
                        hist_first[structAmp.Get<Byte>(j, i)]++;
                    }
                }

                // getImageHaze AHE
                Mat tmp2 = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                // The second path quantises the image to 8 bits before returning to float, then
                // repeats blur, variance and gradient; its only other difference is the
                // equalisation at the end.
                tmp2.ConvertTo(tmp2, MatType.CV_8U);
                tmp2.ConvertTo(tmp2, MatType.CV_32F);
                Cv2.GaussianBlur(tmp2, tmp2, new OpenCvSharp.Size(5, 5), 1.0, 1.0);
                tmp2 = varianceFilter(tmp2, 11);

                differentialX = new Mat();
                Cv2.Sobel(tmp2, differentialX, tmp2.Type(), 1, 0, 3, 1, 0, BorderTypes.Replicate);
                differentialX = differentialX.Mul(differentialX);

                differentialY = new Mat();
                Cv2.Sobel(tmp2, differentialY, tmp2.Type(), 0, 1, 3, 1, 0, BorderTypes.Replicate);
                differentialY = differentialY.Mul(differentialY);
                
                Mat structAmp2 = new Mat(tmp2.Size(), MatType.CV_32F);
                Cv2.Sqrt((Mat)(differentialX + differentialY), structAmp2);
                differentialX.Dispose();
                differentialY.Dispose();

                structAmp2 = qm.linearScaleFilterMinMax(structAmp2, 0.0, 255.0);
                structAmp2.ConvertTo(structAmp2, MatType.CV_8U);
                // CLAHE with clip limit 1 on a 16x16 tile grid, as in the HistDist worker.
                structAmp2 = qm.contrastLimitingAdaptiveHistogramEqualization(structAmp2, 16, 16, 1.0F);

                float[] hist_last = new float[256];
                for (int j = 0; j < structAmp2.Height; j++)
                {
                    for (int i = 0; i < structAmp2.Width; i++)
                    {
                        hist_last[structAmp2.Get<Byte>(j, i)]++;
                    }
                }

                // compute euclidean distance
                StructAmpHistDistScore = 0.0;
                // Same distance as HistDist: Euclidean over 256 bins divided by 256.
                for (int i = 0; i < hist_first.Length; i++)
                {
                    StructAmpHistDistScore += ((hist_first[i] - hist_last[i]) * (hist_first[i] - hist_last[i]));
                }
                StructAmpHistDistScore = Math.Sqrt(StructAmpHistDistScore) / hist_first.Length;

                // done flag
                done = true;
            }

        }

        /// <summary>
        /// Quartile worker: spread between the 25th and 75th percentile values, plus the mean and
        /// spread of the middle half.
        /// </summary>
        private class MyInterQuartileMeasure
        {
            public Mat srcx;
            public Mat mask;
            public double SignalStrength;
            public double NoiseStrength;
            public double InterQuartileScore;
            public bool done;

            public void InterQuartile()
            {
                // Counts zero pixels of a 0/1 mask as total pixels minus the mask sum, e.g. a
                // 100x100 mask with 400 zeros gives 10000 - 9600 = 400.
                int noiseMaskLength = mask.Width * mask.Height - (int)mask.Sum();

                Mat tmp = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                tmp.ConvertTo(tmp, MatType.CV_32F);
                List<float> SortedSignal = new List<float>();
                for (int j = 0; j < tmp.Height; j++)
                {
                    for (int i = 0; i < tmp.Width; i++)
                    {
                        SortedSignal.Add(tmp.Get<float>(j, i));
                    }
                }
                // Every pixel on a 0..255 scale, sorted ascending, so list positions give
                // percentiles.
                SortedSignal.Sort();
                // That many values are taken off the low end of the sorted list.
                if (noiseMaskLength != 0)
                    SortedSignal.RemoveRange(0, noiseMaskLength);

                // For 1000 values the indices are 0, 250, 750 and 1000.
                int endBaseInx = (int)(SortedSignal.Count * 0.0F);
                int base1 = (int)(SortedSignal.Count * 0.25F);
                int base2 = (int)(SortedSignal.Count * 0.75F);
                int endinx = (int)(SortedSignal.Count * 1.0F);
                // IQR is the value at the 75% index minus the value at the 25% index, e.g. 180 -
                // 60 = 120.
                InterQuartileScore = (SortedSignal[base2] - SortedSignal[base1]);

                // The first removal drops values 750..999; the second drops 0..249, leaving the
                // 500 values of the middle half.
                SortedSignal.RemoveRange(base2, endinx - base2);
                SortedSignal.RemoveRange(endBaseInx, base1);

                // SignalStrength is the plain mean of what remains and NoiseStrength its
                // population standard deviation, dividing by the count rather than count minus
                // one.
                SignalStrength = SortedSignal.Average();
                double sumSQ = 0.0;
                for (int i = 0; i < SortedSignal.Count; i++)
                {
                    sumSQ += (SortedSignal[i] - SignalStrength) * (SortedSignal[i] - SignalStrength);
                }
                NoiseStrength = System.Math.Sqrt(sumSQ / SortedSignal.Count);
                done = true;
            }


        }

        /// <summary>
        /// CNR worker: mean over spread of the positive part of a difference-of-Gaussians edge map.
        /// </summary>
        private class MyCNRcontrastMeasure
        {
            
            public Mat srcx;
            public Mat mask;
            public double noiseStrength;

            public double CNRcontrastScore;


            public bool done;

            public void CNRcontrast()
            {
                Mat tmp = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                tmp.ConvertTo(tmp, MatType.CV_32F);
                Mat edge1 = new Mat();
                // Two Gaussian blurs, sigma 2.5 on a 7x7 kernel and sigma 5 on 15x15; only the
                // first is rescaled to 0..255 before their difference is taken.
                Cv2.GaussianBlur(tmp, edge1, new OpenCvSharp.Size(7, 7), 2.5, 2.5);
                edge1 = qm.linearScaleFilterMinMax(edge1, 0.0, 255.0);

                Mat edge2 = new Mat();
                Cv2.GaussianBlur(tmp, edge2, new OpenCvSharp.Size(15, 15), 5.0, 5.0);
                Mat edgeMat = edge1 - edge2;

                Mat zeromask = Mat.Zeros(edgeMat.Size(), edgeMat.Type());
                // Taking the maximum with a zero matrix clamps negative responses to 0.
                Cv2.Max(edgeMat, zeromask, edgeMat);

                // calculate mean
                double sn = 0.0;
                // The count starts at 1, so the divisor is one more than the pixel count, e.g.
                // three qualifying pixels summing to 30 give 7.5, and no qualifying pixel gives a
                // mean of 0.
                double maskSum = 1.0;
                for (int i = 0; i < edgeMat.Height; i++)
                {
                    for (int j = 0; j < edgeMat.Width; j++)
                    {
                        // Only pixels inside the mask with a positive edge value count toward the
                        // mean.
                        if (mask.Get<float>(i,j) > 0 && edgeMat.Get<float>(i, j) > 0)
                        {
                            sn += edgeMat.Get<float>(i, j);
                            maskSum += 1;
                        }
                    }
                }
                double meanV = sn / maskSum;

                // calculate std dev
                double sum2 = 0;
                for (int i = 0; i < edgeMat.Height; i++)
                {
                    for (int j = 0; j < edgeMat.Width; j++)
                    {
                        if (edgeMat.Get<float>(i, j) > 0)
                        {
                            sum2 += ((edgeMat.Get<float>(i, j) - meanV) * (edgeMat.Get<float>(i, j) - meanV));
                        }
                    }
                }
                sum2 = Math.Sqrt(sum2 / maskSum);
                // CNR is the mean over that spread, e.g. mean 12 and spread 4 give 3.
                CNRcontrastScore = meanV / sum2;

                // done flag
                done = true;
            }

        }

        /// <summary>
        /// Brightness worker: the most common gray level of the smoothed 8-bit image, ignoring
        /// level 0.
        /// </summary>
        private class MyBrightnessMeasure
        {

            public Mat srcx;
            public double BrightnessScore;
            public bool done;

            public void Brightness()
            {
                Mat tmpSrc = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                Cv2.GaussianBlur(tmpSrc, tmpSrc, new OpenCvSharp.Size(5, 5), 1.0, 1.0);
                // After blurring the 0..255 float image, conversion to 8 bits rounds each value
                // into a histogram bin.
                tmpSrc.ConvertTo(tmpSrc, MatType.CV_8U);
                float[] hist = new float[256];
                for (int j = 0; j < tmpSrc.Height; j++)
                {
                    for (int i = 0; i < tmpSrc.Width; i++)
                    {
                        hist[tmpSrc.Get<Byte>(j, i)]++;
                    }
                }
                // Bin 0 is cleared, so pixels that land at the darkest level never win.
                hist[0] = 0;
                float MaxHist = 0;
                int m1 = 0;
                // Strict greater-than keeps the lowest bin among equal peaks; if every pixel fell
                // in bin 0 the score stays 0.
                for (int i = 0; i < hist.Length; i++)
                {
                    if (hist[i] > MaxHist)
                    {
                        MaxHist = hist[i];
                        m1 = i;
                    }
                }
                this.BrightnessScore = m1;

                // done flag
                done = true;
            }

        }

        /// <summary>
        /// Contrast worker: splits masked pixels at the Kittler threshold and compares the two
        /// groups.
        /// </summary>
        private class MyContrastMeasure
        {
            public Mat srcx;
            public Mat mask;
            public double contrastRatio; 

            public double ContrastScore;
            public bool done;
            /// <summary>
            /// Writes both ContrastScore and contrastRatio; VarianceContrast also calls it directly
            /// on its own thread.
            /// </summary>
            public void Contrast()
            {
                // KittlerValue returns a bin index on its own 0..255 scale, so the image is put on
                // the same scale here for the comparison to line up.
                Mat tmpSrc = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                tmpSrc.ConvertTo(tmpSrc, MatType.CV_32F);
                // find background threshold using kittler
                double kVal = KittlerValue(tmpSrc);
                // find mean for foreground and background
                double bgSum = 0, bgcount = 1, fgSum = 0, fgcount = 1;
                // mask is read with Get<float>, so it must be float and the same size as srcx.
                for (int j = 0; j < tmpSrc.Height; j++)
                {
                    for (int i = 0; i < tmpSrc.Width; i++)
                    {
                        if (mask.Get<float>(j, i) > 0)
                        {
                            // Below the threshold counts as background, at or above it as
                            // foreground.
                            if (tmpSrc.Get<float>(j, i) < kVal)
                            {
                                // background
                                bgSum = bgSum + tmpSrc.Get<float>(j, i);
                                bgcount++;
                            }
                            else
                            {
                                // foreground
                                fgSum = fgSum + tmpSrc.Get<float>(j, i);
                                fgcount++;
                            }
                        }
                    }
                }
                // Both counts start at 1, so neither the ratio nor the means divide by zero; e.g.
                // threshold 100 with background {20, 40} and foreground {200} gives background
                // mean 60 / 3 = 20, foreground mean 200 / 2 = 100, score 80 and ratio 2 / 3.
                contrastRatio = fgcount/bgcount;

                double bgMean = bgSum / bgcount;
                double fgMean = fgSum / fgcount;
                ContrastScore = Math.Abs(fgMean - bgMean);

                // done flag
                done = true;
            }
        }

        /// <summary>
        /// VarianceContrast worker: the same Kittler contrast applied to a local-variance map.
        /// </summary>
        private class MyVarianceContrastMeasure
        {
            public Mat srcx;
            public Mat mask;

            public double VarianceContrastScore;
            public bool done;
            public void VarianceContrast()
            {
                Mat tmpSrc = new Mat();
                srcx.CopyTo(tmpSrc);
                // A 7x7 local variance map, rescaled to 0..255, becomes the contrast worker's
                // input.
                Mat tmpMat = qm.varianceFilter(tmpSrc, 7);
                tmpMat = qm.linearScaleFilterMinMax(tmpMat, 0.0, 255.0);
                MyContrastMeasure contrastMetric = new MyContrastMeasure();
                contrastMetric.srcx = tmpMat;
                contrastMetric.mask = this.mask;
                double ratio = 0;
                contrastMetric.contrastRatio = ratio;
                // Runs synchronously on this worker's thread; only ContrastScore is kept from it.
                contrastMetric.Contrast();

                VarianceContrastScore = contrastMetric.ContrastScore;

                // done flag
                done = true;
            }
        }

        /// <summary>
        /// Vignette worker: compares the image divided by a rescaled copy of itself with that copy;
        /// the score is the inverse of the mean gap.
        /// </summary>
        private class MyVignetteMeasure
        {
            public Mat srcx;
            public double VignetteScore;
            public bool done;

            public void Vignette()
            {
                
                // copy into temporary matrix
                Mat tmpSrc = qm.linearScaleFilterMinMax(srcx, 0.0, 255.0);
                tmpSrc.ConvertTo(tmpSrc, MatType.CV_32F);
                // A copy mapped to 0.5..2.0, so the darkest pixels divide by 0.5 and the brightest
                // by 2.
                Mat tmpDstEdge = qm.linearScaleFilterMinMax(tmpSrc, 0.5, 2.0);
                
                // Per-pixel division, e.g. 255 / 2 = 127.5, 127.5 / 1.25 = 102 and 0 / 0.5 = 0.
                Cv2.Divide(tmpSrc, tmpDstEdge, tmpSrc, 1.0, -1);
                tmpDstEdge = qm.linearScaleFilterMinMax(tmpDstEdge, 0.0, 255.0);
                
                // median filter
                Cv2.MedianBlur(tmpSrc, tmpSrc, 5);
                // After the division the copy is put back on 0..255; both images then get a 5x5
                // median, a kernel size OpenCV accepts for float data.
                Cv2.MedianBlur(tmpDstEdge, tmpDstEdge, 5);

                // calculate difference
                Mat tmpImg = tmpSrc - tmpDstEdge;
                // Squaring and the square root give the absolute difference, e.g. 255 - 127.5 =
                // 127.5 at the brightest pixel.
                tmpImg = tmpImg.Mul(tmpImg);
                Cv2.Sqrt(tmpImg, tmpImg);
                double imgMean = (double)tmpImg.Mean();
                // The score is one over the mean absolute difference, e.g. 1 / 50 = 0.02.
                VignetteScore = 1 / imgMean;

                // done flag
                done = true;
            }
        }

        //reference: Computer-aided Texture Quality Measure Using Gray Level Co-occurrence Matrix
        private class MyTextureMeasure
        {
            /// <summary>
            /// Texture worker: builds a normalised co-occurrence matrix from the half-size image
            /// held in imagex, using the offsets dx and dy, and derives ten statistics from it.
            /// </summary>
            public Mat imagex;
            public int dx;
            public int dy;
            public bool done;

            public TxQualityMetric metric;
            /// <summary>
            /// Mean must be computed before variance and both before correlation, since each later
            /// statistic takes the earlier ones as input; every value is stored as its absolute
            /// value.
            /// </summary>
            public void TxMeasure()
            {
                // The image is put on 0..255 first, so the matrix has at most 256 gray levels.
                double[,] TxMatrix_ = getTxMatrix(qm.linearScaleFilterMinMax(imagex, 0.0, 255.0),dx,dy);
                metric = new TxQualityMetric();
                // assign as reference image
                metric.TxMatrix_contrast=Math.Abs(getContrastTx(TxMatrix_));
                metric.TxMatrix_dissimilarity=Math.Abs(getDissimilarityTx(TxMatrix_));
                metric.TxMatrix_homogeneity=Math.Abs(getHomogeneityTx(TxMatrix_));
                metric.TxMatrix_asm=Math.Abs(getAngularSecondMoment(TxMatrix_));
                metric.TxMatrix_energy=Math.Abs(getEnergyTx(TxMatrix_));
                metric.TxMatrix_maxProb=Math.Abs(getMaxProbability(TxMatrix_));
                metric.TxMatrix_entropy=Math.Abs(getEntropyTx(TxMatrix_));
                metric.TxMatrix_mean=Math.Abs(getMeanTx(TxMatrix_));
                metric.TxMatrix_variance=Math.Abs(getVarianceTx(TxMatrix_, metric.TxMatrix_mean));
                metric.TxMatrix_correlation=Math.Abs(getCorrelationTx(TxMatrix_, metric.TxMatrix_mean, metric.TxMatrix_variance));
                done = true;
            }

/// <summary>
/// Builds eight count matrices, one per neighbour direction and its reverse, keeps the element-wise
/// maximum, normalises the result to sum 1 and then zeroes entry (0, 0). gray_ is indexed [x, y],
/// column first.
/// </summary>
private double[,] getTxMatrix(Mat image, int dx, int dy)
        {
            int width = image.Width;
            int height = image.Height;
            image.ConvertTo(image, MatType.CV_32F);
            double[,] gray_ = new double[width, height];

            //Get Max Value
            double minVal = double.MaxValue;
            double maxVal = double.MinValue;
            Cv2.MinMaxLoc(image, out minVal, out maxVal);

            //Convert to Grayscale
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    // Values are mapped to 0..255; when the image is flat every entry stays 0, the
                    // matrix is 1x1 and ends all zero.
                    if (maxVal-minVal > 0)
                        gray_[i, j] = (image.Get<float>(j,i) - minVal) / (maxVal - minVal) * 255.0;
                }
            }

            //Get Total Number of Values
            int totalValues_ = (int)gray_.Cast<double>().Max() + 1;
            // One row and one column per gray level from 0 to the largest level present, e.g. 256
            // when the top level is 255.
            double[,] TxMatrix_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action1_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action2_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action3_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action4_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action5_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action6_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action7_ = new double[totalValues_, totalValues_];
            double[,] TxMatrix_Action8_ = new double[totalValues_, totalValues_];

            // These bounds keep every neighbour inside the image for the offsets of 1 used here.
            for (int y = dy; y < height - dy; y++)
            {
                for (int x = dx; x < width - dx; x++)
                {
                    int yUp = y - dy;
                    int xLeft = x - dy;
                    int xRight = x + dy;

                    // The eight matrices pair each pixel with its right, upper-right, upper and
                    // upper-left neighbours, first with the pixel as the row index and then as the
                    // column index.
                    TxMatrix_Action1_[(int)gray_[x, y], (int)gray_[xRight, y]] += 1;
                    TxMatrix_Action2_[(int)gray_[x, y], (int)gray_[xRight, yUp]] += 1;
                    TxMatrix_Action3_[(int)gray_[x, y], (int)gray_[x, yUp]] += 1;
                    TxMatrix_Action4_[(int)gray_[x, y], (int)gray_[xLeft, yUp]] += 1;
                    TxMatrix_Action5_[(int)gray_[xRight, y], (int)gray_[x, y]] += 1;
                    TxMatrix_Action6_[(int)gray_[xRight, yUp], (int)gray_[x, y]] += 1;
                    TxMatrix_Action7_[(int)gray_[x, yUp], (int)gray_[x, y]] += 1;
                    TxMatrix_Action8_[(int)gray_[xLeft, yUp], (int)gray_[x, y]] += 1;

                }
            }

            //Calculate Total Texture
            for (int y = 0; y < totalValues_; y++)
            {
                for (int x = 0; x < totalValues_; x++)
                {
                    // Entry by entry, the largest count over the eight matrices is kept.
                    double max_ = TxMatrix_Action1_[x, y];
                    if (max_ < TxMatrix_Action2_[x, y])
                        max_ = TxMatrix_Action2_[x, y];
                    if (max_ < TxMatrix_Action3_[x, y])
                        max_ = TxMatrix_Action3_[x, y];
                    if (max_ < TxMatrix_Action4_[x, y])
                        max_ = TxMatrix_Action4_[x, y];
                    if (max_ < TxMatrix_Action5_[x, y])
                        max_ = TxMatrix_Action5_[x, y];
                    if (max_ < TxMatrix_Action6_[x, y])
                        max_ = TxMatrix_Action6_[x, y];
                    if (max_ < TxMatrix_Action7_[x, y])
                        max_ = TxMatrix_Action7_[x, y];
                    if (max_ < TxMatrix_Action8_[x, y])
                        max_ = TxMatrix_Action8_[x, y];
                    TxMatrix_[x, y] = max_;
                }
            }

            //Normalize
            double txSum_ = 0;
            for (int j = 0; j < totalValues_; j++)
            {
                for (int i = 0; i < totalValues_; i++)
                {
                    txSum_ += TxMatrix_[i, j];
                }
            }
            // Divided by the total so the entries sum to 1; an all-zero matrix is left as it is.
            if (txSum_ > 0)
            {
                for (int j = 0; j < totalValues_; j++)
                {
                    for (int i = 0; i < totalValues_; i++)
                    {
                        TxMatrix_[i, j] = TxMatrix_[i, j] / txSum_;
                    }
                }
            }
            // The pair of two zero levels is zeroed after normalising, so the matrix sums to 1
            // minus that share.
            TxMatrix_[0, 0] = 0;
            return TxMatrix_;
        }


/// <summary>
/// Contrast: sum of p times the squared level difference, e.g. p = 0.1 at (3, 5) adds 0.4.
/// </summary>
private double getContrastTx(double[,] TxMatrix_)
        {
            double contrast_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    contrast_ += (j - i) * (j - i) * TxMatrix_[i, j];
                }
            }
            return contrast_;
        }

        /// <summary>
        /// Entropy in bits, minus the sum of p log2 p, skipping zero entries whose log is
        /// undefined.
        /// </summary>
        private double getEntropyTx(double[,] TxMatrix_)
        {
            double entropy_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    if (TxMatrix_[i, j] > 0)
                        entropy_ += TxMatrix_[i, j] * -1 * Math.Log(TxMatrix_[i, j], 2.0);
                }
            }
            return entropy_;
        }

        /// <summary>
        /// Mean level: each entry weighted by the average of its row and column index.
        /// </summary>
        private double getMeanTx(double[,] TxMatrix_)
        {
            double mean_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    mean_ += ((j * TxMatrix_[i, j] + i * TxMatrix_[i, j]) / 2);
                }
            }
            return mean_;
        }

        /// <summary>
        /// Sum of the row and column variances about the shared mean meanTx.
        /// </summary>
        private double getVarianceTx(double[,] TxMatrix_, double meanTx)
        {
            double variance_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    variance_ += Math.Pow((j - meanTx), 2) * TxMatrix_[i, j] + Math.Pow((i - meanTx), 2) * TxMatrix_[i, j];
                }
            }
            return variance_;
        }

        /// <summary>
        /// Dissimilarity: sum of p times the absolute level difference; the diagonal adds 0 and is
        /// skipped.
        /// </summary>
        private double getDissimilarityTx(double[,] TxMatrix_)
        {
            double dissimilarity_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    if (j != i)
                    {
                        dissimilarity_ += TxMatrix_[i, j] * Math.Abs(j-i);
                    }
                }
            }
            return dissimilarity_;
        }

        /// <summary>
        /// Homogeneity over off-diagonal entries, p divided by the squared difference, e.g. p = 0.1
        /// at (3, 5) adds 0.025; the diagonal is skipped because the divisor there is 0.
        /// </summary>
        private double getHomogeneityTx(double[,] TxMatrix_)
        {
            double homogeneity_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    if (j != i)
                        homogeneity_ += TxMatrix_[i, j] / ((j - i) * (j - i));
                }
            }
            return homogeneity_;
        }

        /// <summary>
        /// Angular second moment: sum of squared entries, 1 for a matrix whose only nonzero entry
        /// is 1.
        /// </summary>
        private double getAngularSecondMoment(double[,] TxMatrix_)
        {
            double asm_ = 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    asm_ += TxMatrix_[i, j] * TxMatrix_[i, j];
                }
            }
            return asm_;
        }

        /// <summary>
        /// Energy is the square root of the angular second moment.
        /// </summary>
        private double getEnergyTx(double[,] TxMatrix_)
        {
            return Math.Sqrt(getAngularSecondMoment(TxMatrix_));
        }

        /// <summary>
        /// Largest single entry of the normalised matrix.
        /// </summary>
        private double getMaxProbability(double[,] TxMatrix_)
        {
            return TxMatrix_.Cast<double>().Max();
        }

        private double getStdDeviationTx(double varianceTx)
        {
            return Math.Sqrt(varianceTx);
        }

        private double getCorrelationTx(double[,] TxMatrix_, double meanTx, double varianceTx)
        {
            double correlation_ = 0;
            // Non-positive variance returns 0 because the formula divides by it. varianceTx adds
            // the row and column variances, so each index deviation squared is varianceTx / 2.
            if (varianceTx <= 0)
                return 0;
            for (int j = 0; j < TxMatrix_.GetLength(1); j++)
            {
                for (int i = 0; i < TxMatrix_.GetLength(0); i++)
                {
                    correlation_ += TxMatrix_[i, j] * ((j - meanTx) * (i - meanTx) / (varianceTx / 2));
                }
            }
            return correlation_;
        }


        }
        #endregion

        /// <summary>
        /// Smallest power of two at least as large as the longer side, e.g. 600x400 gives 1024 and
        /// 512x512 gives 512.
        /// </summary>
        static internal int Power2Size(Mat src)
        {
            int ns = src.Cols;
            if (ns < src.Rows)
                ns = src.Rows;

            int N = ns;
            // The 100 iterations cover every int size, since 2^31 already exceeds int.MaxValue.
            for (int i = 0; i < 100; i++)
            {
                if (Math.Pow(2, i) >= ns)
                {
                    N = (int)Math.Pow(2, i);
                    break;
                }
            }

            return N;
        }


        /// <summary>
        /// Rotates a grayscale copy of src about its centre by theta degrees, counter-clockwise for
        /// positive values, at scale 1; areas uncovered by the rotation are filled with 0 by the
        /// constant border.
        /// </summary>
        static internal Mat RotateImage(Mat src, float theta)
        {
            // get the image size from the src
            src = img2Gray(src);
            
            // get the rotational matrix
            Mat rot = Cv2.GetRotationMatrix2D(new Point(src.Cols / 2, src.Rows / 2), theta, 1);

            Mat dst = new Mat();
            Cv2.WarpAffine(src, dst, rot, dst.Size(), InterpolationFlags.Linear, BorderTypes.Constant);

            return dst;
        }

        /// <summary>
        /// Two levels of a Haar-style transform on a square power-of-two resize of the input;
        /// returns the summed squared detail coefficients.
        /// </summary>
        internal static double GetDWTEnergy(Mat inputMatx)
        {
            int ns = Power2Size(inputMatx);
            Mat res = new Mat();
            // A 300x200 input becomes 512x512, so every halving below divides evenly.
            Cv2.Resize(inputMatx, res, new OpenCvSharp.Size(ns, ns), 0, 0, InterpolationFlags.Linear);

            // An approximation of 1 over the square root of 2, the Haar scaling factor.
            float cInvRt2 = 0.707f;
            double energy = 0;
            Mat subMat3 = new Mat();
            res.CopyTo(subMat3);
            // Each pass reads subMat3 with Get<float>, so the input must be single-channel float.
            for (int count = 0; count < 2; count++)
            {
                // create temporary mat
                Mat C = new Mat(new OpenCvSharp.Size(subMat3.Width, subMat3.Height / 2), MatType.CV_32F);
                Mat D = new Mat(new OpenCvSharp.Size(subMat3.Width, subMat3.Height / 2), MatType.CV_32F);
                Mat E = new Mat(new OpenCvSharp.Size(subMat3.Width / 2, subMat3.Height / 2), MatType.CV_32F);
                Mat F = new Mat(new OpenCvSharp.Size(subMat3.Width / 2, subMat3.Height / 2), MatType.CV_32F);
                Mat G = new Mat(new OpenCvSharp.Size(subMat3.Width / 2, subMat3.Height / 2), MatType.CV_32F);
                Mat H = new Mat(new OpenCvSharp.Size(subMat3.Width / 2, subMat3.Height / 2), MatType.CV_32F);

                // Row pairs (i, i+1) become scaled sums in C and scaled differences in D, halving
                // the height.
                for (int i = 0; i < subMat3.Rows; i = i + 2)
                {
                    for (int j = 0; j < subMat3.Cols; j++)
                    {
                        double a = subMat3.Get<float>(i, j);
                        double b = subMat3.Get<float>(i + 1, j);

                        float c = (float)(a + b) * cInvRt2;
                        float d = (float)((a - b)) * cInvRt2;

                        int x = i / 2;
                        C.Set<float>(x, j, c);
                        D.Set<float>(x, j, d);
                    }
                }

                // Column pairs of C give E, smooth in both directions, and F.
                for (int i = 0; i < C.Rows; i++)
                {
                    for (int j = 0; j < C.Cols; j = j + 2)
                    {
                        double a = C.Get<float>(i, j);
                        double b = C.Get<float>(i, j + 1);

                        float c = (float)(a + b) * cInvRt2;
                        float d = (float)((a - b)) * cInvRt2;

                        int x = j / 2;
                        E.Set<float>(i, x, c);
                        F.Set<float>(i, x, d);
                    }
                }

                // Column pairs of D give G and H.
                for (int i = 0; i < D.Rows; i++)
                {
                    for (int j = 0; j < D.Cols; j = j + 2)
                    {
                        double a = D.Get<float>(i, j);
                        double b = D.Get<float>(i, j + 1);

                        float c = (float)(a + b) * cInvRt2;
                        float d = (float)((a - b)) * cInvRt2;

                        int x = j / 2;
                        G.Set<float>(i, x, c);
                        H.Set<float>(i, x, d);
                    }
                }

                // calculate energy measures
                double t1 = (double)Cv2.Sum((Mat)F.Mul(F));
                double t2 = (double)Cv2.Sum((Mat)G.Mul(G));
                double t3 = (double)Cv2.Sum((Mat)H.Mul(H));

                // On the first level only F and G are added; H joins on the second level.
                if (count == 0)
                    energy += (t1 + t2);
                else
                    energy += (t1 + t2 + t3);

                // E, half the size in each direction, becomes the next level's input, e.g. 512 to
                // 256.
                E.CopyTo(subMat3);
            }
            return energy;
        }

        /// <summary>
        /// Returns a gray copy: 3 channels are read as BGR, 4 as BGRA, and anything else is copied
        /// with its type unchanged.
        /// </summary>
        static private Mat img2Gray(Mat src)
        {
            Mat dst=new Mat();
            int dstChannel = src.Channels();
            // A Mat with no channels yields an empty Mat.
            if (dstChannel <= 0) return dst;
            if (dstChannel == 3)
            {
                Cv2.CvtColor(src, dst,ColorConversionCodes.BGR2GRAY);
            }
            else if (dstChannel == 4)
            {
                Cv2.CvtColor(src, dst, ColorConversionCodes.BGRA2GRAY);
            }
            else
            {
                src.ConvertTo(dst, src.Type());
            }
            return dst;
        }




        /// <summary>
        /// /A gaussian weighted filter function for center-biased weighting of noise in calculations
        /// </summary>

        public static Mat getCenterWeightedWindow(int w, int h, int qt = 3)
        {
            // Builds a 2-D Gaussian of w by h centred on the middle pixel and scaled so its peak
            // is 1.
            Mat gauss = (Mat)Mat.Zeros(new OpenCvSharp.Size(w, h), MatType.CV_32F);
            int c1 = gauss.Height / 2;
            int c2 = gauss.Width / 2;

            // Sigmas are a qt-th of each side using integer division, e.g. 300 wide with qt 3
            // gives 100.
            float sigmaX = gauss.Width / qt;
            float sigmaY = gauss.Height / qt;
            for (int i = 0; i < gauss.Height; i++)
            {
                for (int j = 0; j < gauss.Width; j++)
                {
                    gauss.Set<float>(i, j,(float)(1.0 / (2.0 * Math.PI * sigmaX * sigmaY) * (Math.Exp(-1.0 * ((i - c1) * (i - c1) / (2.0f * sigmaY * sigmaY) + (j - c2) * (j - c2) / (2.0f * sigmaX * sigmaX))))));
                }
            }
            double minVal, maxval;
            Cv2.MinMaxLoc(gauss, out minVal, out maxval);

            // Dividing by the maximum cancels the Gaussian's constant factor; with sigma 100 a
            // corner 150 pixels off in both directions weighs exp(-2.25), about 0.105.
            gauss =(Mat)(gauss / maxval);
            return gauss;
        }

        /// <summary>
        /// Linear map of score from minVal..maxVal onto 0..1, clamped, e.g. 75 on 50..100 gives 0.5
        /// and 120 gives 1.
        /// </summary>
        public static double ScoreNormalize(double score, double minVal, double maxVal)
        {
            score = (score - minVal) / (maxVal - minVal);
            score = (score < 0) ? 0 : score;
            score = (score > 1) ? 1 : score;
            return score;

        }

#region Mean variance filter and ContrastRatio window filters

        /// <summary>
        /// Makes both window sizes odd and at least 1, and caps each at half the image's column
        /// count, e.g. 4 becomes 5 and 0 becomes 1.
        /// </summary>
        static internal void CheckWindowParameter(Mat I, ref int x, ref int y)
        {
            if ((x % 2) == 0)
                x++;

            if (x < 1)
                x = 1;

            if (x > I.Cols / 2)
            {
                x = I.Cols / 2;
            }

            if ((y % 2) == 0)
                y++;

            if (y < 1)
                y = 1;

            if (y > I.Cols / 2)
            {
                y = I.Cols / 2;
            }
        }

        /// <summary>
        /// Blends normalised local variance and local mean by meanWeight, clamped to 0..1, then
        /// maps the blend back onto src's own value range and type.
        /// </summary>
        static internal Mat MeanVarianceFilter(Mat src, int windowWidth, int windowHeight, float meanWeight = 0.5F)
        {
            src = img2Gray(src);


            Mat dst = new Mat();
            CheckWindowParameter(src, ref windowWidth, ref windowHeight);

            if (meanWeight < 0)
                meanWeight = 0;
            if (meanWeight > 1)
                meanWeight = 1;

            // normalize image using default values
            double maxVal = double.MinValue, minVal = double.MaxValue;
            Cv2.MinMaxLoc(src, out minVal, out maxVal);

            // pad image
            Mat I_Pad = padImage(src, windowWidth, windowHeight);
            // Float keeps the squares below from saturating an integer depth; the padding is
            // window-sized replicated borders on each side.
            I_Pad.ConvertTo(I_Pad, MatType.CV_32F);
            // mean filter image
            Mat mean = new Mat();
            // Box means over the window; with the mean of squares below they give variance as
            // E[X^2] - E[X]^2.
            Cv2.Blur(I_Pad, mean, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(-1, -1), BorderTypes.Replicate);

            // Get E[X^2]
            Mat varI = new Mat();
            Cv2.Blur((Mat)I_Pad.Mul(I_Pad), varI, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(-1, -1), BorderTypes.Replicate);

            // Get E[X]^2
            varI = (Mat)(varI - mean.Mul(mean));

            // normalize mean and variance to be between 0 and 1
            double maxVal1 = double.MinValue, minVal1 = double.MaxValue;
            Cv2.MinMaxLoc(mean, out minVal1, out maxVal1);
            // Both maps are scaled to 0..1 before blending, so a meanWeight of 0.5 averages them
            // evenly.
            mean = (Mat)((mean - (Scalar)minVal1) / (maxVal1 - minVal1));
            double maxVal2 = double.MinValue, minVal2 = double.MaxValue;
            Cv2.MinMaxLoc(varI, out minVal2, out maxVal2);
            varI = (Mat)((varI - (Scalar)minVal2) / (maxVal2 - minVal2));

            Mat meanVarianceMask = (Mat)((1 - meanWeight) * varI + meanWeight * mean);

            // find local variance
            dst = new Mat(src.Rows, src.Cols, src.Type());
            // The crop starts at the padding offset and has src's size, which strips the padding.
            Rect ROI1 = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            dst = new Mat(meanVarianceMask, ROI1);

            double maxVal0 = double.MinValue, minVal0 = double.MaxValue;
            Cv2.MinMaxLoc(dst, out minVal0, out maxVal0);
            dst = (Mat)((dst - (Scalar)minVal0) / (maxVal0 - minVal0));
            // Rescales onto src's original minimum and maximum.
            dst = (Mat)((Scalar)minVal + dst * (maxVal - minVal));
            dst.ConvertTo(dst, src.Type());
            return dst;
        }

        /// <summary>
        /// Saves any image as 8-bit after stretching it to 0..255; OpenCV picks the file format
        /// from the extension.
        /// </summary>
        public static void writeImage(string name, Mat src)
        {
            Mat dst = linearScaleFilterMinMax(src, 0, 255);
            dst.ConvertTo(dst, MatType.CV_8U);
            Cv2.ImWrite(name, dst);
            return;
        }

        /// <summary>
        /// Saves a gray, stretched 8-bit copy of the file into a subfolder beside it, naming it by
        /// k, score, width, height and the original name.
        /// </summary>
        public static void writeImageSharp(string file, int k, double score)
        {
            string path = System.IO.Path.GetDirectoryName(file) + "\\" + "result_writeImage_full_WD_Offset" + "\\";
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            Mat src = Cv2.ImRead(file, ImreadModes.AnyDepth | ImreadModes.AnyColor);
            Mat tmp = img2Gray(src);
            string newFilename = k.ToString() + "_" + score.ToString() + "_" + src.Width.ToString() + "_" + src.Height.ToString() + "_" + System.IO.Path.GetFileName(file);
            // k below 10 gets a leading zero, e.g. 3 becomes 03, so names sorted as text follow k
            // up to 99.
            if (k < 10)
            {
                newFilename = "0" + k.ToString() + "_" + score.ToString() + "_" + src.Width.ToString() + "_" + src.Height.ToString() + "_" + System.IO.Path.GetFileName(file);
            }
            src = linearScaleFilterMinMax(tmp, 0, 255);
            src.ConvertTo(src, MatType.CV_8U);
            Cv2.ImWrite(path + newFilename, src);
            return;
        }



        /// <summary>
        /// Adds a constant border of zeros of the given widths on each side.
        /// </summary>
        private static Mat padImage(Mat src, int topRow, int bottomRow, int leftCol, int rightCol, int val = 0)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(src, dst, topRow, bottomRow, leftCol, rightCol, BorderTypes.Constant, new Scalar(0));
            return dst;
        }


#endregion
        #region Amplitude spectra functions
        /// <summary>
        /// Amplitude comes from the zero-padded square FFT as sqrt(re^2 + im^2), then optionally
        /// log(1 + a), quadrant swap and min-max scaling to 0..1, in that order. Phase is atan2(im,
        /// re) per element and is swapped the same way but never scaled.
        /// </summary>
        static private AmplitudePhase AmplitudePhaseSpectra(Mat src, bool rearrange = false, bool logScale = true, bool normalize = true)
        {
            // get fourier transform
            Mat srctmp = new Mat();
            src.ConvertTo(srctmp, MatType.CV_32F);
            ComplexMat srcfimg = ForwardFFT(srctmp);
            // power 2
            Mat pwr_realpart = new Mat();
            Cv2.Pow(srcfimg.Real, 2.0, pwr_realpart);
            Mat pwr_imgpart = new Mat();
            Cv2.Pow(srcfimg.Imaginary, 2.0, pwr_imgpart);

            // Get Amplitude spectra
            Mat magnitude = new Mat();
            Cv2.Sqrt((Mat)(pwr_realpart + pwr_imgpart), magnitude);

            // Apply log scale transform
            if (logScale == true)
            {
                // Adding 1 before the log keeps zero amplitudes at 0.
                magnitude = magnitude + (Scalar)1;
                Cv2.Log(magnitude, magnitude);
            }

            if (rearrange == true)
            {
                magnitude = rearrangeQuadrants(magnitude);
            }

            // Normalize
            if (normalize == true)
            {
                // Scaling comes after the log and the swap, so min and max are taken from the
                // final values.
                Cv2.Normalize(magnitude, magnitude, 0.0, 1.0, NormTypes.MinMax);
            }

            // Get phase spectra
            Mat phasespectra = new Mat(srcfimg.Real.Size(), srcfimg.Real.Type());
            // Phase in radians, from -pi to pi.
            for (int x = 0; x < srcfimg.Real.Rows; x++)
            {
                for (int y = 0; y < srcfimg.Real.Cols; y++)
                {
                    // extract complex part
                    float im = srcfimg.Imaginary.Get<float>(x, y);
                    float re = srcfimg.Real.Get<float>(x, y);

                    phasespectra.Set<float>(x, y, (float)Math.Atan2(im, re));
                }
            }
            if (rearrange == true)
            {
                phasespectra = rearrangeQuadrants(phasespectra);
            }

            // return amp and phase spectra
            return new AmplitudePhase(magnitude, phasespectra);
        }

        /// <summary>
        /// Zero-pads the gray float image at the bottom and right to N x N, N the next power of two
        /// of the longer side, and returns the real and imaginary DFT planes as separate Mats.
        /// </summary>
        static private ComplexMat ForwardFFT(Mat src)
        {
            src = img2Gray(src);

            int opHeight = power2Size(src);
            // change the matrix to a float matrix
            Mat tmpSrc = new Mat();
            src.CopyTo(tmpSrc);
            tmpSrc.ConvertTo(tmpSrc, MatType.CV_32F);
            // stretch mat to size of power 2

            Mat planes = new Mat(opHeight, opHeight, MatType.CV_32F);
            // E.g. a 512x384 image gets 128 zero rows at the bottom.
            Cv2.CopyMakeBorder(tmpSrc, planes, 0, opHeight - src.Rows, 0, opHeight - src.Cols, BorderTypes.Constant, new Scalar(0));
            Mat [] planesSplitted = new Mat[2];

            // produce complex image
            Mat subMat = new Mat();
            planes.CopyTo(subMat);
            // A zero imaginary plane joins the real image to make the two-channel complex input.
            Mat[] subMat2 = { subMat, Mat.Zeros(planes.Size(), MatType.CV_32F) };
            Mat subMat3 = new Mat();
            Cv2.Merge(subMat2, subMat3);
            // apply foward fourier
            Cv2.Dft(subMat3, subMat3, DftFlags.ComplexOutput);
            subMat2 = Cv2.Split(subMat3);
            // extract amplitude and phase spectra
            subMat2[0] = new Mat(subMat2[0], new Rect(0, 0, planes.Cols, planes.Rows));
            subMat2[1] = new Mat(subMat2[1], new Rect(0, 0, planes.Cols, planes.Rows));
            // Clones detach the planes from the merged buffer.
            planesSplitted[0] = subMat2[0].Clone();
            planesSplitted[1] = subMat2[1].Clone();
            return new ComplexMat(planesSplitted[0], planesSplitted[1]);


        }

        /// <summary>
        /// Pads to OpenCV's fast DFT sizes with replicated edges, transforms, and writes the real
        /// and imaginary planes, cropped back to the source extent, into FImg, which needs at least
        /// two slots.
        /// </summary>
        static private void ForwardFFT(Mat Src, ref Mat[] FImg)
        {
            // find best window for Dft size
            int Wd = Cv2.GetOptimalDFTSize(Src.Rows);
            int Ht = Cv2.GetOptimalDFTSize(Src.Cols);
            // Create matrix of appropriate dimensions an pad input image with 0's
            Mat padded = new Mat(Wd, Ht, MatType.CV_32F);
            Cv2.CopyMakeBorder(Src, padded, 0, Wd - Src.Cols, 0, Ht - Src.Rows, BorderTypes.Replicate, new Scalar(0));


            // change the matrix to a float matrix
            Mat tmpSrc = new Mat(Wd, Ht, MatType.CV_32F);
            padded.CopyTo(tmpSrc);

            // produce complex image
            Mat[] subMat2 = { tmpSrc, Mat.Zeros(padded.Size(), MatType.CV_32F) };
            Mat subMat3 = new Mat();
            Cv2.Merge(subMat2, subMat3);
            // apply foward fourier
            Cv2.Dft(subMat3, subMat3, DftFlags.ComplexOutput);
            subMat2 = Cv2.Split(subMat3);
            // extract amplitude and phase spectra
            subMat2[0] = new Mat(subMat2[0], new Rect(0, 0, Src.Cols, Src.Rows));
            subMat2[1] = new Mat(subMat2[1], new Rect(0, 0, Src.Cols, Src.Rows));
            FImg[0] = subMat2[0].Clone();
            FImg[1] = subMat2[1].Clone();

            return;


        }

        /// <summary>
        /// Swaps diagonal quadrants so the zero-frequency term moves from the top-left corner to
        /// the centre, e.g. (0, 0) to (256, 256) on 512x512; odd sizes lose their last row or
        /// column first.
        /// </summary>
        static private Mat rearrangeQuadrants(Mat src)
        {
            // make a deep copy
            Mat srctmp = new Mat();
            src.ConvertTo(srctmp, MatType.CV_32F);

            // ensure even number of rows and columns
            Rect roi = new Rect(0, 0, srctmp.Cols & -2, srctmp.Rows & -2);
            // Masking with -2 clears the lowest bit, e.g. 513 becomes 512.
            srctmp = new Mat(srctmp, roi);

            // get centers
            int centerx = srctmp.Cols / 2;
            int centery = srctmp.Rows / 2;

            // Get four quadrants
            Mat qmat1 = new Mat(srctmp, new Rect(0, 0, centerx, centery));
            // The quadrants are views into srctmp, so copying between them rewrites srctmp; tmpmat
            // holds one quadrant during each swap.
            Mat qmat2 = new Mat(srctmp, new Rect(centerx, 0, centerx, centery));
            Mat qmat3 = new Mat(srctmp, new Rect(0, centery, centerx, centery));
            Mat qmat4 = new Mat(srctmp, new Rect(centerx, centery, centerx, centery));

            // Swap quadrants
            Mat tmpmat = new Mat();
            qmat1.CopyTo(tmpmat);
            qmat4.CopyTo(qmat1);
            tmpmat.CopyTo(qmat4);
            qmat2.CopyTo(tmpmat);
            qmat3.CopyTo(qmat2);
            tmpmat.CopyTo(qmat3);

            return srctmp;
        }

        /// <summary>
        /// Performs the same diagonal quadrant swap in place on src.
        /// </summary>
        static private void Recomb(Mat src, Mat dst)
        {
            int cx = src.Cols >> 1;
            int cy = src.Rows >> 1;

            Mat q0 = new Mat(src, new Rect(0, 0, cx, cy));
            Mat q1 = new Mat(src, new Rect(cx, 0, cx, cy));
            Mat q2 = new Mat(src, new Rect(0, cy, cx, cy));
            Mat q3 = new Mat(src, new Rect(cx, cy, cx, cy));

            Mat tmp = new Mat();
            q0.CopyTo(tmp);
            q3.CopyTo(q0);
            tmp.CopyTo(q3);

            q1.CopyTo(tmp);
            q2.CopyTo(q1);
            tmp.CopyTo(q2);

        }

        /// <summary>
        /// Same result as Power2Size, using float powers.
        /// </summary>
        static private int power2Size(Mat src)
        {
            int ns = src.Cols;
            if (ns < src.Rows)
                ns = src.Rows;

            int N = ns;
            for (int i = 0; i < 100; i++)
            {
                if ((float)Math.Pow(2, i) >= ns)
                {
                    N = (int)(float)Math.Pow(2, i);
                    break;
                }
            }

            return N;
        }
        #endregion

        #region Scale, filtering and morphological functions

        // scale image to be between minVal and maxVal
        static private Mat linearScaleFilterMinMax(Mat src, double minVal, double maxVal)
        {
            // Maps src linearly so its minimum becomes minVal and its maximum maxVal, returned in
            // src's type; e.g. 8-bit values 50..150 onto 0..255 turn 100 into 127.5, stored as
            // 128.
            Mat srcTmp = new Mat();
            src.CopyTo(srcTmp);
            srcTmp.ConvertTo(srcTmp, MatType.CV_32F);

            // normalize image
            double maxValSrc = double.MaxValue, minValSrc = double.MinValue;
            Cv2.MinMaxLoc(srcTmp, out minValSrc, out maxValSrc);
            
            
            // Values are first taken to 0..1, then stretched onto the target range.
            srcTmp = (Mat)((srcTmp - (Scalar)(float)minValSrc) / (float)(maxValSrc - minValSrc));

            // scale histogram
            Mat dst = (Mat)((Scalar)(float)minVal + srcTmp * (float)(maxVal - minVal));
            // Conversion back to src's type rounds and saturates for integer types.
            dst.ConvertTo(dst, src.Type());
            return dst;
        }

        /// <summary>
        /// Erodes once with a rectangle, cross or ellipse kernel of the given size anchored at its
        /// centre; each pixel takes the minimum under the kernel, with replicated borders.
        /// </summary>
        static private Mat morphologicalErosion(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            Mat tmpDstEdge = new Mat();
            src.CopyTo(tmpDstEdge);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth/2 , windowHeight/2 ));

            if (shape==FilterShape.CROSS)
                kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth / 2, windowHeight / 2));
            else if (shape==FilterShape.ELLIPSE)
                kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth/2,windowHeight/2));

            kernel.ConvertTo(kernel, MatType.CV_8U);

            Mat dst = new Mat();
            Cv2.MorphologyEx(tmpDstEdge, dst, MorphTypes.Erode, kernel, new OpenCvSharp.Point(-1, -1), 1, BorderTypes.Replicate);
            dst.ConvertTo(dst, src.Type());
            return dst;
        }

        /// <summary>
        /// Dilation counterpart of morphologicalErosion: each pixel takes the maximum under the
        /// kernel.
        /// </summary>
        static private Mat morphologicalDilation(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT)
        {
            Mat tmpDstEdge = new Mat();
            src.CopyTo(tmpDstEdge);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth / 2, windowHeight / 2));

            if (shape == FilterShape.CROSS)
                kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE)
                kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(windowWidth / 2, windowHeight / 2));

            kernel.ConvertTo(kernel, MatType.CV_8U);

            Mat dst = new Mat();
            Cv2.MorphologyEx(tmpDstEdge, dst, MorphTypes.Dilate, kernel, new OpenCvSharp.Point(-1, -1), 1, BorderTypes.Replicate);
            dst.ConvertTo(dst, src.Type());
            return dst;
        }

        /// <summary>
        /// Zeros below-mean values of a 5x5 local-variance map, rescales it to 0..1 and returns one
        /// over its sum, so more high-variance area gives a smaller value.
        /// </summary>
        public static double getVarFilterValue(Mat img)
        {
            Mat varBlur = varianceFilter(img, 5);
            varBlur.ConvertTo(varBlur, MatType.CV_32F);
            float meanVal = (float)varBlur.Mean();
            for (int j = 0; j < varBlur.Height; j++)
            {
                for (int i = 0; i < varBlur.Width; i++)
                {
                    if (varBlur.Get<float>(j, i) < meanVal)
                        varBlur.Set<float>(j,i,0);
                }
            }
            varBlur = linearScaleFilterMinMax(varBlur, 0, 1.0);
            return 1.0 / (double)varBlur.Sum();
        }
        // checks window past is an odd integer greater than 3
        static private void checkWindowParameter(Mat I, ref int x, ref int y)
        {
            // Same rules as CheckWindowParameter: odd, at least 1, at most half the column count.
            if ((x % 2) == 0)
                x++;

            if (x < 1)
                x = 1;

            if (x > I.Cols / 2)
            {
                x = I.Cols / 2;
            }

            if ((y % 2) == 0)
                y++;

            if (y < 1)
                y = 1;

            if (y > I.Cols / 2)
            {
                y = I.Cols / 2;
            }
        }


        /// <summary>
        /// Adds replicated borders of padX columns left and right and padY rows top and bottom,
        /// e.g. 100x80 with 5 and 5 becomes 110x90.
        /// </summary>
        public static Mat padImage(Mat src, int padX, int padY)
        {
            Mat dst = new Mat();
            Cv2.CopyMakeBorder(src, dst, padY, padY, padX, padX, BorderTypes.Replicate);
            return dst;
        }

        /// <summary>
        /// Local variance over a square window, mapped back onto src's own value range and type;
        /// the steps match MeanVarianceFilter without the mean blend.
        /// </summary>
        public static Mat varianceFilter(Mat src,int window)
        {
            int windowWidth = window;
            int windowHeight = window;
            Mat varianceMask= new Mat();
            try
            {
                 checkWindowParameter(src, ref windowWidth, ref windowHeight);
                // normalize image using default values
                double maxVal = double.MinValue, minVal = double.MaxValue;
                Cv2.MinMaxLoc(src, out minVal, out maxVal);

                // mirror image to avoid black edges for smoothing or gradient
                Mat I_Pad=padImage(src, windowWidth, windowHeight);
                // Float keeps the squares below from saturating small integer depths.
                I_Pad.ConvertTo(I_Pad, MatType.CV_32F);
                // mean filter image
                Mat mean = new Mat();
                Cv2.Blur(I_Pad, mean, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(-1, -1), BorderTypes.Replicate);

                // Get E[X^2]
                Mat varI = new Mat();
                Cv2.Blur((Mat)I_Pad.Mul(I_Pad), varI, new OpenCvSharp.Size(windowWidth, windowHeight), new OpenCvSharp.Point(-1, -1), BorderTypes.Replicate);

                // Get E[X]^2
                varI = (Mat)(varI - mean.Mul(mean));

                // find local variance
                varianceMask = new Mat(src.Rows,src.Cols,src.Type());
                Rect ROI1 = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
                // Crops away the padding, leaving src's size.
                varianceMask = new Mat(varI, ROI1);

                double maxVal0 = double.MinValue, minVal0 = double.MaxValue;
                Cv2.MinMaxLoc(varianceMask, out minVal0, out maxVal0);
                varianceMask = (Mat)((varianceMask - (Scalar)minVal0) / (maxVal0 - minVal0));
                varianceMask = (Mat)((Scalar)minVal + varianceMask * (maxVal - minVal));
                varianceMask.ConvertTo(varianceMask, src.Type());
            }
            catch(Exception ex)
            {
                // Any exception is written to error.log in the current directory, replacing the
                // previous log, and the method returns whatever varianceMask holds at that point.
                string f = System.IO.Directory.GetCurrentDirectory();
                f += "\\" + "error" + ".log";
                System.IO.File.WriteAllLines(f, new string[] { ex.ToString() });
            }
            return varianceMask;

        }


        //Kittler function
        static private float MinimumErrorOptimize(float[] p, int k, float ut, float vt)
        {
            // Kittler minimum-error criterion for threshold k over the normalised histogram p: w0
            // and the first moment u0 cover bins k and above, w1 and u1 bins 1 to k-1.
            float w0 = 0;
            float w1 = 0;
            float u0 = 0;
            float u1 = 0;
            float v0 = 0;

            for (int x = k; x < p.Length; x++)
            {
                w0 = w0 + p[x];
            }
            for (int x = 1; x < k; x++)
            {
                w1 = w1 + p[x];
            }
            for (int x = k; x < p.Length; x++)
            {
                u0 = u0 + x * p[x];
            }

            for (int x = 1; x < k; x++)
            {
                u1 = u1 + x * p[x];
            }

            // The first moments and the variances are divided by the class weights, so u0 and
            // u1 are the class means and v0 and v1 the class variances.
            u0 /= w0;
            u1 /= w1;
            for (int x = k; x < p.Length; x++)
            {
                v0 = v0 + (x - u0) * (x - u0) * p[x];
            }
            v0 /= w0;
            float v1 = 0;
            for (int x = 0; x < k; x++)
            {
                v1 = v1 + (x - u1) * (x - u1) * p[x];
            }
            v1 /= w1;
            // Minimum-error criterion on the variances: smaller is better. A class with zero
            // weight (0/0) or zero variance gives NaN, which never wins.
            if (!(v0 > 0 && v1 > 0))
                return float.NaN;
            // J = 1 + w0 ln v0 + w1 ln v1 - 2(w0 ln w0 + w1 ln w1), using natural logs throughout.
            return (float)(1 + (w0 * Math.Log(v0) + w1 * Math.Log(v1)) - 2 * (w0 * Math.Log(w0) + w1 * Math.Log(w1)));
        }

        /// <summary>
        /// Returns Kittler value from an image
        /// </summary>
        /// <param name="src">image to process</param>
        /// <returns></returns>
        static internal double KittlerValue(Mat src)
        {
            // Threshold selection on a 0..255 8-bit histogram of src; returns the bin index from 1
            // to 255 with the lowest criterion.
            src = img2Gray(src);
            Mat srctmp = new Mat();
            src.CopyTo(srctmp);
            srctmp = linearScaleFilterMinMax(srctmp, 0.0, 255.0);
            srctmp.ConvertTo(srctmp, MatType.CV_8U);


            int[] histogramData = new int[256];
            for (int j = 0; j < srctmp.Height; j++)
            {
                for (int i = 0; i < srctmp.Width; i++)
                {
                    histogramData[srctmp.Get<Byte>(j, i)]++;
                }
            }
            float[] p = new float[histogramData.Length];
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = 0;
            }

            int count = 0;
            for (int i = 0; i < histogramData.Length; i++)
            {
                count += histogramData[i];
            }
            // p[0] stays 0, so bin 0 drops out of every sum although its pixels still count in the
            // total.
            for (int i = 1; i < histogramData.Length; i++)
            {
                p[i] = (float)histogramData[i] / ((float)(count));
            }

            // ut and vt are the mean and variance of the whole histogram, passed to
            // MinimumErrorOptimize along with p.
            float ut = 0;
            for (int i = 1; i < histogramData.Length; i++)
            {
                ut = ut + i * p[i];
            }
            float vt = 0;
            for (int i = 1; i < histogramData.Length; i++)
            {
                vt = vt + (i - ut) * (i - ut) * p[i];
            }

            // Starting at 255 means a k wins only with a criterion of 255 or less; if none does, 1
            // is returned.
            float minVal = 255;
            double mIndex = 1;
            for (int k = 1; k < histogramData.Length; k++)
            {
                float tmp = MinimumErrorOptimize(p, k, ut, vt);
                // NaN compares false, so a failed threshold never wins; <= lets the highest k win
                // a tie.
                if (tmp <= minVal)
                {
                    minVal = tmp;
                    mIndex = k;
                }
            }
         
            return mIndex;
        }


        /// <summary>
        /// Equalises an image of any depth: stretches it to 8 bits, applies CLAHE, and returns the
        /// result in the input's type and original min..max range.
        /// </summary>
        static public Mat contrastLimitingAdaptiveHistogramEqualization(Mat srcx, int windowWidth, int windowHeight, float cLimit)
        {
            Mat src = new Mat();
            srcx.CopyTo(src);
            double maxVal = double.MinValue, minVal = double.MaxValue;
            Cv2.MinMaxLoc(srcx, out minVal, out maxVal);
            srcx = linearScaleFilterMinMax(srcx, 0, 255.0);
            srcx.ConvertTo(srcx, MatType.CV_8U);

            // The 40 given here is replaced by cLimit on the next line.
            CLAHE clahe = Cv2.CreateCLAHE(40);
            clahe.ClipLimit = cLimit;
            // The grid counts tiles, not pixels: 16 by 16 splits a 512x512 image into 32x32-pixel
            // tiles.
            clahe.TilesGridSize = new OpenCvSharp.Size(windowWidth, windowHeight);
            Mat dst = new Mat(srcx.Size(), srcx.Type());
            clahe.Apply(srcx, dst);
            dst.ConvertTo(dst, src.Type());
            // Maps the output back onto the input's original range.
            dst = linearScaleFilterMinMax(dst, (float)minVal, (float)maxVal);
            return dst;
        }

        /// <summary>
        /// Gradient magnitude sqrt(gx^2 + gy^2) from 3x3 Sobel derivatives, in srcx's depth.
        /// </summary>
        static public Mat getSobelMagnitude(Mat srcx)
        {

            Mat sobel_X = new Mat();
            Cv2.Sobel(srcx, sobel_X, srcx.Type(), 1, 0, 3, 1, 0, BorderTypes.Replicate);
            sobel_X = sobel_X.Mul(sobel_X);

            Mat sobel_Y =new Mat();
            Cv2.Sobel(srcx, sobel_Y, srcx.Type(), 0, 1, 3, 1, 0, BorderTypes.Replicate);
            sobel_Y = sobel_Y.Mul(sobel_Y);

            Mat sobel_X_Y = new Mat(srcx.Size(), MatType.CV_32F);
            Cv2.Sqrt((Mat)(sobel_X + sobel_Y), sobel_X_Y);
            sobel_X.Dispose();
            sobel_Y.Dispose();

            return sobel_X_Y;
        }

        
        /// <summary>
        /// Counts each value truncated to an integer, in bins from 0 to the image maximum, e.g. a
        /// maximum of 200.7 gives 201 bins.
        /// </summary>
        public static int[] myHistogram(Mat src)
        {
            double maxVal = double.MinValue, minVal = double.MaxValue;
            Cv2.MinMaxLoc(src, out minVal, out maxVal);


            Mat dst = new Mat();
            src.CopyTo(dst);
            dst.ConvertTo(dst, MatType.CV_32F);
            int[] histOut = new int[(int)maxVal + 1];

            for (int j = 0; j < dst.Rows; j++)
            {
                for (int i = 0; i < dst.Cols; i++)
                {
                    int val = (int)(dst.Get<float>(j,i));
                    histOut[val]++;
                }
            }
            return histOut;
        }

        #endregion
        #region Addition of noise convenience function
        /// <summary>
        /// Reads the bit depth from the type name's text after its first underscore, e.g. CV_16UC1
        /// gives 16 and CV_32FC1 gives 32; 8-bit types return 8, and a failed parse gives 0.
        /// </summary>
        public static int getBitsPerPixel(Mat src)
        {
            int retVal = 8;
            char[] tmpType = src.Type().ToString().Split('_')[1].ToCharArray();
            if (tmpType[0] != '8')
                int.TryParse(new string(new char[] { tmpType[0], tmpType[1] }), out retVal);
            return retVal;
        }

    /// <summary>
    /// Returns Gaussian noise of mean 128 and standard deviation 125 in the scaled copy's size and
    /// type, stretched to 10..228; Randn overwrites every pixel, so none of imgx remains.
    /// </summary>
    public static Mat AddNoise(Mat imgx)
        {
            Mat dst = linearScaleFilterMinMax(imgx, 0.0, 255);
            Cv2.Randn(dst, new Scalar(128.0), new Scalar(125.0));
            dst = linearScaleFilterMinMax(dst, 10.0, 228.0);
            return dst;

        }

        #endregion

        #region Image generation convenience function
        /// <summary>
        /// Draws two centred rectangles at 20% and 40% of each side, rotates the picture 45 degrees
        /// about its centre, then draws upright ones at 60% and 80%, all white and 2 pixels thick.
        /// </summary>
        public static Mat DrawBox(Mat imgx)
        {
            Mat dst = linearScaleFilterMinMax(imgx, 0.0, 255);

            // draw boxes here
            Rect cBox = new Rect(dst.Width / 2 - (int)(0.1 * dst.Width), dst.Height / 2 - (int)(0.1 * dst.Height), (int)(0.2 * dst.Width), (int)(0.2 * dst.Height));
            // E.g. on a 500-wide image the first box starts at x = 200 and is 100 wide.
            Cv2.Rectangle(dst, cBox, new Scalar(255), 2, LineTypes.Link8, 0);
            cBox = new Rect(dst.Width / 2 - (int)(0.2 * dst.Width), dst.Height / 2 - (int)(0.2 * dst.Height), (int)(0.4 * dst.Width), (int)(0.4 * dst.Height));
            Cv2.Rectangle(dst, cBox, new Scalar(255), 2, LineTypes.Link8, 0);
            //            rotate image by 45 degrees
            Mat warp_mat = Cv2.GetRotationMatrix2D(new Point2f(dst.Width / 2, dst.Height / 2), 45.0, 1.0);
            // With a transparent border, destination pixels that map outside the source are left
            // unchanged.
            Cv2.WarpAffine(dst, dst, warp_mat, dst.Size(), InterpolationFlags.Cubic, BorderTypes.Transparent, new Scalar(0.0));
            // reapoint center of recatalge
            cBox = new Rect(dst.Width / 2 - (int)(0.3 * dst.Width), dst.Height / 2 - (int)(0.3 * dst.Height), (int)(0.6 * dst.Width), (int)(0.6 * dst.Height));
            Cv2.Rectangle(dst, cBox, new Scalar(255), 2, LineTypes.Link8, 0);
            cBox = new Rect(dst.Width / 2 - (int)(0.4 * dst.Width), dst.Height / 2 - (int)(0.4 * dst.Height), (int)(0.8 * dst.Width), (int)(0.8 * dst.Height));
            Cv2.Rectangle(dst, cBox, new Scalar(255), 2, LineTypes.Link8, 0);

            dst = linearScaleFilterMinMax(dst, 0.0, 255);
            return dst;


        }
        /// <summary>
        /// Four concentric circles centred in the image with radii of one to four tenths of the
        /// width, e.g. 50, 100, 150 and 200 on a 500-wide image.
        /// </summary>
        public static Mat DrawCircle(Mat imgx)
        {
            Mat dst = linearScaleFilterMinMax(imgx, 0.0, 255);
            // draw circles here

            int radius = dst.Width / 10;
            Cv2.Circle(dst, new Point(dst.Width / 2, dst.Height / 2), radius, new Scalar(255), 2, LineTypes.Link8, 0);
            Cv2.Circle(dst, new Point(dst.Width / 2, dst.Height / 2), 2 * radius, new Scalar(255), 2, LineTypes.Link8, 0);
            Cv2.Circle(dst, new Point(dst.Width / 2, dst.Height / 2), 3 * radius, new Scalar(255), 2, LineTypes.Link8, 0);
            Cv2.Circle(dst, new Point(dst.Width / 2, dst.Height / 2), 4 * radius, new Scalar(255), 2, LineTypes.Link8, 0);
            dst = linearScaleFilterMinMax(dst, 0.0, 255);
            return dst;


        }

        #endregion
    }
}
