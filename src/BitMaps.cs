using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Amplitude and phase images of a spectrum
    /// </summary>
    public interface IAmplitudePhaseBitMap
    {
        /// <summary>
        /// Both images share the spectrum's size; pass the pair together to rebuild the complex
        /// image.
        /// </summary>
        IAdornedBitmapSource Amplitude { get; }
        IAdornedBitmapSource Phase { get; }
    }

    /// <summary>
    /// Real and imaginary images of a complex image
    /// </summary>
    public interface IComplexBitMap
    {
        /// <summary>
        /// Real and imaginary parts must stay matched in size for the inverse transform.
        /// </summary>
        IAdornedBitmapSource Real { get; }
        IAdornedBitmapSource Imaginary { get; }
    }

    /// <summary>
    /// Magnitude and direction images of a gradient
    /// </summary>
    public interface IMagnitudeDirectionBitMap
    {
        IAdornedBitmapSource Magnitude { get; }
        IAdornedBitmapSource Direction { get; }
    }

    /// <summary>
    /// Point with float coordinates
    /// </summary>
    public interface IPointFloat
    {
        /// <summary>
        /// Float coordinates allow sub-pixel positions from centroid refinement.
        /// </summary>
        float X { get; }
        float Y { get; }
    }
}
