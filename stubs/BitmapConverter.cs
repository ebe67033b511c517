// Replacement for OpenCvSharp4.Extensions' BitmapConverter, which no registry serves: copies the
// pixels of 8-bit gray, 3-channel and 4-channel images between Mat and System.Drawing.Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    /// <summary>Converts between Mat and System.Drawing.Bitmap by copying pixels.</summary>
    public static class BitmapConverter
    {
        /// <summary>Copies a bitmap into a new Mat: indexed 8-bit as CV_8UC1, 24-bit as CV_8UC3, 32-bit as CV_8UC4.</summary>
        public static Mat ToMat(this Bitmap src)
        {
            MatType type;
            switch (src.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed: type = MatType.CV_8UC1; break;
                case PixelFormat.Format24bppRgb: type = MatType.CV_8UC3; break;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb: type = MatType.CV_8UC4; break;
                // Formats such as 1-bit indexed throw here in this stub, unlike OpenCvSharp's
                // BitmapConverter, which reads 1-bit indexed bitmaps into CV_8UC1.
                default: throw new NotSupportedException($"Pixel format {src.PixelFormat} is not supported");
            }
            var dst = new Mat(src.Height, src.Width, type);
            var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
            try
            {
                Copy(data.Scan0, data.Stride, dst.Data, (int)dst.Step(), src.Width * dst.ElemSize(), src.Height);
            }
            finally
            {
                src.UnlockBits(data);
            }
            return dst;
        }

        /// <summary>Copies a CV_8UC1 (gray palette), CV_8UC3 or CV_8UC4 Mat into a new bitmap.</summary>
        public static Bitmap ToBitmap(this Mat src)
        {
            PixelFormat format;
            if (src.Type() == MatType.CV_8UC1) format = PixelFormat.Format8bppIndexed;
            else if (src.Type() == MatType.CV_8UC3) format = PixelFormat.Format24bppRgb;
            else if (src.Type() == MatType.CV_8UC4) format = PixelFormat.Format32bppArgb;
            else throw new NotSupportedException($"Mat type {src.Type()} is not supported");

            var dst = new Bitmap(src.Width, src.Height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                ColorPalette palette = dst.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                dst.Palette = palette;
            }
            var data = dst.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.WriteOnly, format);
            try
            {
                Copy(src.Data, (int)src.Step(), data.Scan0, data.Stride, src.Width * src.ElemSize(), src.Height);
            }
            finally
            {
                dst.UnlockBits(data);
            }
            return dst;
        }

        private static void Copy(IntPtr from, int fromStride, IntPtr to, int toStride, int rowBytes, int rows)
        {
            var row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(IntPtr.Add(from, y * fromStride), row, 0, rowBytes);
                Marshal.Copy(row, 0, IntPtr.Add(to, y * toStride), rowBytes);
            }
        }
    }
}
