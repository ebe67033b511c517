using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// One template of a multi-template match with the scale, angle and pixel-size scale it was
    /// prepared with. tIndex is its position in the list of templates being matched.
    /// </summary>
    public class TemplateInfo
    {
        public TemplateInfo(Mat template, string tName, int tIndex, double[] scale, double angle, double[] pixelScale)
        {
            this.template = template;
            this.tName = tName;
            this.tIndex = tIndex;
            this.scale = scale;
            this.angle = angle;
            this.pixelScale = pixelScale;
        }

        public Mat template;
        public string tName;
        public int tIndex;
        public double[] scale;
        public double angle;
        public double[] pixelScale;
    }
}
