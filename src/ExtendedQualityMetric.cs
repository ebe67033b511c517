using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// This is a struct containing the calculated quality metrics of an image
    /// </summary>
    public struct ExtendedQualityMetric
    {
        /// <summary>
        /// Aggregate score; its composition is set by whoever builds the struct, not here.
        /// </summary>
        public double Total;

        public double Sharpness;
        public double Stigger;
        public double Curtain;
        public double RadialSharp;
        public double RadialStig;
        public double Energy;
        public double Match;
        public double IQrange;
        public double Brightness;
        public double SNR;
        public double ContrastDiff;
        public double ContrastRatio;
        public double CNR;
        public double VarianceContrast;
        public double ellfitStiggerAngle;
        public double histDist;
        public double vignette;
        public double StructAmpHistDist;

        public double TxMatrix_contrast;
        public double TxMatrix_entropy;
        public double TxMatrix_homogeneity;
        public double TxMatrix_asm;
        public double TxMatrix_dissimilarity;
        public double TxMatrix_maxProb;
        public double TxMatrix_variance;
        public double TxMatrix_mean;
        public double TxMatrix_energy;
        public double TxMatrix_correlation;
        /// <summary>
        /// Sits with the texture fields but holds execution time, matching the ExecTime flag in
        /// QualMetricSelect.
        /// </summary>
        public double execTime;

        /// <summary>
        /// This is the constructor method for the struct that holds the quality metrics
        /// </summary>
        /// <param name="total"></param>
        /// <param name="sharpness"></param>
        /// <param name="stigger"></param>
        /// <param name="radSharp"></param>
        /// <param name="radStig"></param>
        /// <param name="curt"></param>
        /// <param name="energy"></param>
        /// <param name="match"></param>
        /// <param name="iqr"></param>
        /// <param name="brightness"></param>
        /// <param name="snr"></param>
        /// <param name="cdiff"></param>
        /// <param name="contrast_ratio"></param>
        /// <param name="cnr"></param>
        /// <param name="varianceContrast"></param>
        /// <param name="ellfitstiggerAngle"></param>
        /// <param name="histdist"></param>
        /// <param name="vig"></param>
        /// <param name="StructAmp_histdist"></param>
        /// <param name="contrast"></param>
        /// <param name="entropy"></param>
        /// <param name="homogeneity"></param>
        /// <param name="asm"></param>
        /// <param name="dissimilarity"></param>
        /// <param name="maxProb"></param>
        /// <param name="variance"></param>
        /// <param name="mean"></param>
        /// <param name="glcm_energy"></param>
        /// <param name="corr"></param>
        /// <param name="exect"></param>
        public ExtendedQualityMetric(
            double total,
            double sharpness,
            double stigger,
            double radSharp,
            double radStig,
            double curt,
            double energy,
            double match,
            double iqr,
            double brightness,
            double snr,
            double cdiff,
            double contrast_ratio,
            double cnr,
            double varianceContrast,
            double ellfitstiggerAngle,
            double histdist,
            double vig,
            double StructAmp_histdist,

            double contrast,
            double entropy,
            double homogeneity,
            double asm,
            double dissimilarity,
            double maxProb,
            double variance,
            double mean,
            double glcm_energy,
            double corr,
            double exect
            )
        {
            Total = total;
            Sharpness = sharpness;
            Stigger = stigger;
            RadialSharp = radSharp;
            RadialStig = radStig;
            Curtain = curt;
            Energy = energy;
            Match = match;
            IQrange = iqr;
            Brightness = brightness;
            SNR = snr;
            ContrastDiff = cdiff;
            ContrastRatio = contrast_ratio;
            CNR = cnr;
            VarianceContrast = varianceContrast;
            ellfitStiggerAngle = ellfitstiggerAngle;
            histDist = histdist;
            vignette = vig;
            StructAmpHistDist = StructAmp_histdist;

            TxMatrix_contrast = contrast;
            TxMatrix_entropy = entropy;
            TxMatrix_homogeneity = homogeneity;
            TxMatrix_asm = asm;
            TxMatrix_dissimilarity = dissimilarity;
            TxMatrix_maxProb = maxProb;
            TxMatrix_variance = variance;
            TxMatrix_mean = mean;
            // glcm_energy fills TxMatrix_energy; the energy parameter earlier fills the separate
            // Energy field.
            TxMatrix_energy = glcm_energy;
            TxMatrix_correlation = corr;
            execTime = exect;
        }
	}
}
