// Stand-in for the maker's quantities library (Rendario.Common.Quantities), which is not to be had:
// plain value holders for the quantities that the fiducial finder reports.
namespace Rendario.Common.Quantities
{
    /// <summary>A length in metres.</summary>
    public struct Length
    {
        public Length(double value) { Value = value; }

        public double Value { get; }
    }

    /// <summary>A point whose coordinates are quantities.</summary>
    public struct Point<T>
    {
        public Point(T x, T y) { X = x; Y = y; }

        public T X { get; }
        public T Y { get; }
    }

    /// <summary>How a percentage's value is to be read.</summary>
    public enum PercentType { Fractional, Unspecified }

    /// <summary>A percentage: a fraction of 1 when Fractional.</summary>
    public struct Percent
    {
        public Percent(double value, PercentType type) { Value = value; Type = type; }

        public double Value { get; }
        public PercentType Type { get; }
    }
}
