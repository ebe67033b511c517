/*
 * Pairs a magnitude image with a direction image in one mutable holder; M becomes Magnitude and D
 * becomes Direction, with no check on either.
 */
using Rendario.Imaging;

namespace ComputerVisionLibrary
{
    internal class MagnitudeDirectionBitMap : IMagnitudeDirectionBitMap
    {
        public MagnitudeDirectionBitMap(IAdornedBitmapSource M, IAdornedBitmapSource D)
        {
            Magnitude = M;

            Direction = D;
        }

        public IAdornedBitmapSource Magnitude { get; set; }

        public IAdornedBitmapSource Direction { get; set; }
    }
}
