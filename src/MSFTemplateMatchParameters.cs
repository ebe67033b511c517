/*
 * Carries the settings of an MSF template match as plain read-write properties. They are filled
 * either one by one after the parameterless constructor or all at once by the full constructor. An
 * instance can be handed to the MSFPatternMatch overloads wherever IMSFTemplateMatcherParams is
 * expected. No property is checked here, and none is tied to another.
 */
namespace ComputerVisionLibrary
{
    public class MSFTemplateMatchParameters : IMSFTemplateMatcherParams
    {
        /// <summary>
        /// Leaves every property at its language default: numbers 0, flags false, outFile and
        /// tFiles null, so a caller must set whatever the match needs.
        /// </summary>
        public MSFTemplateMatchParameters() { }

        /// <summary>
        /// Arguments map to properties in declaration order; zs sets startScale and ccfx sets ccf.
        /// The tfs array is stored by reference, so later changes to its elements show through
        /// tFiles.
        /// </summary>
        public MSFTemplateMatchParameters(double imgPSizeX, double imgPSizeY, double templatePSizeX, double templatePSizeY, double zs, double ccfx, bool rotMatch, double rotMin, double rotMax, double rotStep, bool scMatch, double scMin, double scMax, double scStep, bool nonmax, double nonmaxdist, bool writeFSI, bool writeF, string outF, string[] tfs, bool extConfScore)
        {
            image_pixelSizeX = imgPSizeX;
            image_pixelSizeY = imgPSizeY;
            templateImage_pixelSizeX = templatePSizeX;
            templateImage_pixelSizeY = templatePSizeY;
            startScale = zs;
            ccf = ccfx;
            rotationMatch = rotMatch;
            rotationMin = rotMin;
            rotationMax = rotMax;
            rotationStep = rotStep;
            scaledMatch = scMatch;
            scaleMin = scMin;
            scaleMax = scMax;
            scaleStep = scStep;
            nonMaximaSuppression = nonmax;
            nonMaxSuppressionDistance = nonmaxdist;
            writeFeatureSpaceImages = writeFSI;
            writeCSVFiles = writeF;
            outFile = outF;
            tFiles = tfs;
            ExtendedConfScore = extConfScore;
        }

        public double image_pixelSizeX { get; set; }
        public double image_pixelSizeY { get; set; }
        public double templateImage_pixelSizeX { get; set; }
        public double templateImage_pixelSizeY { get; set; }
        public double startScale { get; set; }
        public double ccf { get; set; }
        public bool rotationMatch { get; set; }
        public double rotationMin { get; set; }
        public double rotationMax { get; set; }
        public double rotationStep { get; set; }
        public bool scaledMatch { get; set; }
        public double scaleMin { get; set; }
        public double scaleMax { get; set; }
        public double scaleStep { get; set; }
        public bool nonMaximaSuppression { get; set; }
        public double nonMaxSuppressionDistance { get; set; }
        public bool writeFeatureSpaceImages { get; set; }
        public bool writeCSVFiles { get; set; }
        public string outFile { get; set; }
        public string[] tFiles { get; set; }
        public bool ExtendedConfScore { get; set; }
    }
}
