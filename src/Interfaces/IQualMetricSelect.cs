/*
 * Declares a set of independent on/off flags, each a readable and writable boolean, which
 * IQualMetrics.DoQualityMetricEvaluation receives as its selection argument.
 */
namespace ComputerVisionLibrary.Interfaces
{
    public interface IQualMetricSelect
    {
        bool Sharpness { get; set; }

        bool Stigger { get; set; }

        bool RadialSharp { get; set; }

        bool RadialStig { get; set; }

        bool Curtain { get; set; }

        bool Energy { get; set; }

        bool SMatch { get; set; }

        bool IQR { get; set; }

        bool Brightness { get; set; }

        bool SNR { get; set; }

        bool CNR { get; set; }

        bool ContrastDiff { get; set; }

        bool ContrastRatio { get; set; }

        bool VarianceContrast { get; set; }

        bool EllfitStiggerAngle { get; set; }

        bool HistDist { get; set; }

        bool Vignette { get; set; }

        bool StructAmpHistDist { get; set; }

        bool Texture { get; set; }

        /// <summary>
        /// The contract sets no order or exclusion among the flags, so any combination, including
        /// all false, can be assigned.
        /// </summary>
        bool ExecTime { get; set; }
    }
}
