// Replacement for OpenCvSharp4.WpfExtensions' BitmapSourceConverter, which no registry serves:
// copies pixels between WPF's BitmapSource and Mat for Gray8, Indexed8, Gray16, Gray32Float and
// Rgb24, the formats this library round-trips. It needs WPF, so it runs only where WPF exists.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    /// <summary>Converts between BitmapSource and Mat by copying pixels.</summary>
    public static class BitmapSourceConverter
    {
        /// <summary>Copies a bitmap's pixels into a new Mat.</summary>
        public static Mat ToMat(this BitmapSource src)
        {
            MatType type;
            if (src.Format == PixelFormats.Gray8 || src.Format == PixelFormats.Indexed8) type = MatType.CV_8UC1;
            else if (src.Format == PixelFormats.Gray16) type = MatType.CV_16UC1;
            else if (src.Format == PixelFormats.Gray32Float) type = MatType.CV_32FC1;
            else if (src.Format == PixelFormats.Rgb24) type = MatType.CV_8UC3;
            else throw new NotSupportedException($"Pixel format {src.Format} is not supported");

            var dst = new Mat(src.PixelHeight, src.PixelWidth, type);
            int stride = (int)dst.Step();
            src.CopyPixels(System.Windows.Int32Rect.Empty, dst.Data, stride * dst.Rows, stride);
            return dst;
        }

        /// <summary>Copies a Mat's pixels into a new frozen bitmap at 96 DPI.</summary>
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            PixelFormat format;
            if (src.Type() == MatType.CV_8UC1) format = PixelFormats.Gray8;
            else if (src.Type() == MatType.CV_16UC1) format = PixelFormats.Gray16;
            else if (src.Type() == MatType.CV_32FC1) format = PixelFormats.Gray32Float;
            else if (src.Type() == MatType.CV_8UC3) format = PixelFormats.Rgb24;
            else throw new NotSupportedException($"Mat type {src.Type()} is not supported");

            int stride = (int)src.Step();
            var dst = BitmapSource.Create(src.Width, src.Height, 96, 96, format, null, src.Data, stride * src.Height, stride);
            dst.Freeze();
            return dst;
        }
    }
}
