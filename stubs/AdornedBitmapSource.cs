// Stand-in for the maker's imaging library (Rendario.Imaging), which is not to be had:
// an image paired with its acquisition metadata, holding only what this library reads.
using System.Windows.Media.Imaging;
using Rendario.Common.Metadata;

namespace Rendario.Imaging
{
    /// <summary>An image with the metadata it was acquired with.</summary>
    public interface IAdornedBitmapSource
    {
        /// <summary>The pixels.</summary>
        BitmapSource Image { get; }

        /// <summary>The metadata, or null where the image has none.</summary>
        ImageMetadata Metadata { get; }
    }

    /// <summary>Pairs an image with its metadata.</summary>
    public class AdornedBitmapSource : IAdornedBitmapSource
    {
        public AdornedBitmapSource(BitmapSource imageSource, ImageMetadata metadata)
        {
            Image = imageSource;
            Metadata = metadata;
        }

        public BitmapSource Image { get; }

        public ImageMetadata Metadata { get; }
    }
}
