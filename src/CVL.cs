using System.Windows;
using System.Drawing.Imaging;

using OpenCvSharp;
using OpenCvSharp.Extensions;
using Point = System.Windows.Point;

namespace ComputerVisionLibrary {
    /// <summary>
    /// Each property is created once, by the static initializer on the first access to any member
    /// of CVL, and never reassigned, so every caller shares the same six instances. Any state held
    /// inside them, such as stateful operators, is shared across the whole process, and a
    /// constructor that throws makes every member of CVL unusable.
    /// </summary>
    public static class CVL {
        /// <summary>
        /// Filters are algorithms applied to images producing new images.
        /// </summary>
        public static IFilters Filters { get; } = new Filters();

        /// <summary>
        /// Metrics are functions applied to images producing a set of values.
        /// </summary>
        public static IMetrics Metrics { get; } = new Metrics();

        /// <summary>
        /// Operators are one-off algorithms that produce masks, combine other images together or need to maintain state and so do not fit into the filters, metrics, pixels or attributes patterns.
        /// </summary>
        public static IOperators Operators { get; } = new Operators();

        /// <summary>
        /// Feature Recognition are algorithms applied to images producing a set of values _and_ masks or overlays.
        /// </summary>
        public static IFeatureRecognition FeatureRecognition { get; } = new FeatureRecognition();

        /// <summary>
        /// Conversions are non-filter functions applied to images producing new images of a different type.
        /// </summary>
        public static IConversions Conversions { get; } = new Conversions();

        /// <summary>
        /// Applications are premade and polished UIs for visualizing computer vision.
        /// </summary>
        public static IApplications Applications { get; } = new Applications();
    }
}
