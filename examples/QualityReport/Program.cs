/*
 * Command-line tool that loads one image as 8-bit grayscale, runs the quality evaluation with all
 * twenty selection flags set, and prints every public field of the returned metric as "name:
 * value".
 */
using System;
using System.Collections.Generic;
using System.IO;
using ComputerVisionLibrary;
using ComputerVisionLibrary.Interfaces;
using OpenCvSharp;

namespace QualityReport
{
    /// <summary>
    /// Reads an image and prints every image quality measure of it.
    /// Usage: mono QualityReport.exe image
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: QualityReport.exe image");
                return 2;
            }
            // A missing path gives an empty Mat, so the single Empty check below reports both a
            // missing and an undecodable file with exit code 1.
            using (Mat image = File.Exists(args[0]) ? Cv2.ImRead(args[0], ImreadModes.Grayscale) : new Mat())
            {
                if (image.Empty())
                {
                    Console.Error.WriteLine($"cannot read an image from '{args[0]}'");
                    return 1;
                }
                var all = new QualMetricSelect(true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true);
                var refSp = new List<float>();
                ExtendedQualityMetric score = IQM.Qualmetrics.DoQualityMetricEvaluation(image, all, ref refSp);
                // GetFields lists public fields only, so properties of the metric are not printed.
                foreach (var field in typeof(ExtendedQualityMetric).GetFields())
                    Console.WriteLine($"{field.Name}: {field.GetValue(score)}");
            }
            return 0;
        }
    }
}
