using OpenCvSharp.WpfExtensions;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Real and imaginary components of an image
    /// </summary>
    public struct ComplexMat
    {
        /// <summary>real part of complex representation of image</summary>
        public Mat Real;

        /// <summary>imaginary part of complex representation of image</summary>
        public Mat Imaginary;

        /// <summary>Constructor</summary>
        /// <param name="R">Real</param>
        /// <param name="I">Imaginary</param>
        public ComplexMat(Mat R, Mat I)
        {
            Real = R;
            Imaginary = I;
        }
    }

    /// <summary>
    /// Amplitude and phase of an image
    /// </summary>
    public struct AmplitudePhase
    {
        /// <summary>Amplitude</summary>
        public Mat Amplitude;

        /// <summary>Phase</summary>
        public Mat Phase;

        /// <summary>Constructor</summary>
        /// <param name="A">Amplitude</param>
        /// <param name="P">Phase</param>
        public AmplitudePhase(Mat A, Mat P)
        {
            Amplitude = A;
            Phase = P;
        }
    }

    /// <summary>
    /// Magnitude and direction of an image
    /// </summary>
    public struct MagnitudeDirection
    {
        /// <summary>Magnitude</summary>
        public Mat Magnitude;

        /// <summary>Direction</summary>
        public Mat Direction;

        /// <summary>Constructor</summary>
        /// <param name="M">Magnitude</param>
        /// <param name="D">Direction</param>
        public MagnitudeDirection(Mat M, Mat D)
        {
            Magnitude = M;
            Direction = D;
        }
    }

    /// <summary>
    /// Texture matrix quality metrics of an image
    /// </summary>
    public struct TxQualityMetric
    {
        public double TxMatrix_contrast;
        public double TxMatrix_entropy ;
        public double TxMatrix_homogeneity;
        public double TxMatrix_asm ;
        public double TxMatrix_dissimilarity;
        public double TxMatrix_maxProb ;
        public double TxMatrix_variance  ;
        public double TxMatrix_mean ;
        public double TxMatrix_energy ;
        public double TxMatrix_correlation;

        /// <summary>Constructor</summary>
        public TxQualityMetric(
            double contrast,
            double entropy,
            double homogeneity,
            double asm,
            double dissimilarity,
            double maxProb,
            double variance,
            double mean,
            double energy,
            double corr
            )
        {
            TxMatrix_contrast = contrast;
            TxMatrix_entropy = entropy;
            TxMatrix_homogeneity = homogeneity;
            TxMatrix_asm = asm;
            TxMatrix_dissimilarity = dissimilarity;
            TxMatrix_maxProb = maxProb;
            TxMatrix_variance = variance;
            TxMatrix_mean = mean;
            TxMatrix_energy = energy;
            TxMatrix_correlation = corr;
        }
    }
}
