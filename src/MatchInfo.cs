using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// The match map m0 of one template, with the template's name, list position (tIndex), scale,
    /// angle and pixel-size scale.
    /// </summary>
    public class MatchInfo
    {
        public MatchInfo(Mat m0, string tName, int tIndex, double[] scale, double angle, double[] pixelScale)
        {
            this.m0 = m0;
            this.tName = tName;
            this.tIndex = tIndex;
            this.scale = scale;
            this.angle = angle;
            this.pixelScale = pixelScale;
        }

        public Mat m0;
        public string tName;
        public int tIndex;
        public double[] scale;
        public double angle;
        public double[] pixelScale;
    }
}
