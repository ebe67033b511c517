using System.Windows;

namespace ComputerVisionLibrary.Interfaces
{
    /// <summary>
    /// An interface that exposes the mechanism for obtaining values of quality metrics on an image.
    /// </summary>
    public static class IQM
    {
        /// <summary>
        /// A static interface that exposes the mechanism for obtaining values of quality metrics on an image.
        /// </summary>
        public static IQualMetrics Qualmetrics { get; } = new QualMetrics();
    }
}
