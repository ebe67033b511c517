using Rendario.Imaging;
using ComputerVisionLibrary;
using System.Collections.Generic;

namespace ComputerVisionLibrary
{
    internal class Applications: IApplications
    {
        /// <summary>
        /// magnification accuracy calibration in SEM. Take the image of a standard scale with expectedDist between features as a parameter for calibration of the accuracy
        /// of the magnification setting at a given microscope
        /// </summary>
        /// <param name="filename">input image file name</param>
        /// <param name="pixelSize">image pixel size/ Spatial sampling in x or y direction</param>
        /// <param name="expectedDist"> expected distance between feature elements. This is provided by the standard as the
        /// distance between features, e.g., 400nm, etc, e.g., distance between tilts in 400nm pitch diffraction grating standard.</param>
        /// <param name="path">saving path of results. If null, a "results" folder in the input image file directory is used.</param>
        /// <param name="RotationCorrect">fine correction of image rotations, set to false by default</param>
        /// <param name="writeDebugImage">Debug mode, true to output all steps of processed results, false to only save the final
        /// result image, set to false by default</param>
        public List<KeyValuePair<IPointFloat,float>> IntraImageMagCalAccuracy(string filename, string path, float expectedDist =400E-9F, float pixelSize= 3.255E-9f, bool RotationCorrect = false, bool writeDebugImage = false)
        {
            // The work is done in ApplicationsSEM; this wrapper only changes the key type so
            // callers see IPointFloat.
            List<KeyValuePair<PointFloat, float>> kv= ApplicationsSEM.IntraImageMagCalAccuracy(filename, path, expectedDist, pixelSize, RotationCorrect, writeDebugImage);
            List<KeyValuePair<IPointFloat, float>> localkv = new List<KeyValuePair<IPointFloat, float>>();
            // A new PointFloat is built per entry, so the returned points are separate from the
            // internal list. Order and count match the internal result one to one.
            for (int i = 0; i < kv.Count; i++)
            {
                IPointFloat p = new PointFloat(kv[i].Key.X, kv[i].Key.Y);
                localkv.Add(new KeyValuePair<IPointFloat, float>(p, kv[i].Value));
            }
            return localkv;
        }
    }
}
