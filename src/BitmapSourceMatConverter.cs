using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace ComputerVisionLibrary
{
	/// <summary>
	/// This class converts Mat data to BitMapSource data
	/// </summary>
	internal static class BitmapSourceMatConverter
	{
		/// <summary>
		/// Convert WriteableBitmap to OpenCvSharp Mat
		/// </summary>
		/// <param name="image">image</param>
		/// <returns></returns>
		public static Mat ConvertWriteableBitmapToMat(WriteableBitmap image)
		{
			// The Mat wraps the bitmap's back buffer without copying, so it is only valid while
			// the bitmap lives and its pixels change with it; unsupported formats throw
			// NotSupportedException.
			return Mat.FromPixelData(image.PixelHeight, image.PixelWidth, GetMatType(image.Format), image.BackBuffer, image.BackBufferStride);
		}

		/// <summary>
		/// Convert bitmapSource to Mat data
		/// </summary>
		/// <param name="image">image</param>
		/// <returns></returns>
		public static Mat CopyBitmapSourceToMat(this BitmapSource image)
		{
			// ToMat copies the pixels, so the returned Mat is independent of the bitmap.
			return image.ToMat();
		}

		/// <summary>
		/// Convert Mat to BitmapSource data
		/// </summary>
		/// <param name="image">image</param>
		/// <returns></returns>
		public static BitmapSource CopyMatToBitmapSource(this Mat image)
		{
			// A CV_32S Mat, such as a label image, becomes Gray32Float by value, so label 1 reads
			// back as 1.
			if (image.Type() == MatType.CV_32SC1)
			{
				Mat values = new Mat();
				image.ConvertTo(values, MatType.CV_32F);
				image = values;
			}
			try
			{
				// The extension converter is tried first; any exception from it falls through to a
				// manual copy through the Mat's raw buffer.
				return image.ToBitmapSource();
			}
			catch
			{
				// Size spans DataStart to DataEnd, which includes row padding, so it matches the
				// stride passed below rather than width times bytes per pixel.
				int bufferSize = GetIntegerSize(image.DataEnd.ToInt64() - image.DataStart.ToInt64());
				int vectorStride = GetIntegerStride(image.Step());
				PixelFormat pixelFormat = GetPixelFormat(image.Type());
				// The bitmap is created at 96 DPI, so WPF shows one pixel per device-independent
				// unit.
				BitmapSource bitmap = BitmapSource.Create(
					image.Width,
					image.Height,
					96,
					96,
					pixelFormat,
					null,
					image.Data,
					bufferSize,
					vectorStride);
				// Keeps the Mat reachable until BitmapSource.Create has copied its buffer, so the
				// native buffer is not released during the copy.
				GC.KeepAlive(image);
				return bitmap;
			}
		}

		private static int GetIntegerStride(long step)
		{			
			return GetIntegerFromLong(step, $"Mat image stride is too long {step}. Must be less than {int.MaxValue}");
		}

		private static int GetIntegerSize(long size)
		{
			return GetIntegerFromLong(size, $"Size {size} is bigger than limit size {int.MaxValue}");
		}

		private static int GetIntegerFromLong(long value, string errorMessage)
		{
			// Only the upper bound is checked; a negative value passes through and is cast
			// unchanged.
			if (value > int.MaxValue) 
			{
				throw new NotSupportedException(errorMessage);
			}
			return (int)value;
		}

		private static MatType GetMatType(PixelFormat pixelFormat)
		{
			if (pixelFormat == PixelFormats.Gray8) 
			{
				return MatType.CV_8UC1;
			} 
			
			// Indexed8 maps to a single channel, so pixel values become palette indices and the
			// palette is dropped.
			if(pixelFormat == PixelFormats.Indexed8)
			{
				return MatType.CV_8UC1;
			}

			if(pixelFormat == PixelFormats.Gray16) 
			{
				return MatType.CV_16UC1;
			}

			if (pixelFormat ==  PixelFormats.Gray32Float)
			{
				return MatType.CV_32FC1;
			}

			// Rgb24 keeps R,G,B byte order, while OpenCV routines usually assume BGR for
			// three-channel images.
			if (pixelFormat ==  PixelFormats.Rgb24)
			{
				return MatType.CV_8UC3;
			}

			throw new NotSupportedException($"Pixel format {pixelFormat} is not supported");
		}

		/// <summary>
		/// The 32-bit integer types map to Gray32Float; CopyMatToBitmapSource converts their
		/// values to float first.
		/// </summary>
		private static PixelFormat GetPixelFormat(MatType matType)
		{
			if (matType == MatType.CV_8UC1) 
			{
				return PixelFormats.Gray8;
			}
			if (matType ==  MatType.CV_16UC1)
			{
				return PixelFormats.Gray16;
			}
			if (matType ==  MatType.CV_32S)
			{
				return PixelFormats.Gray32Float;
			}
			if (matType ==  MatType.CV_32SC1)
			{
				return PixelFormats.Gray32Float;
			}
			if (matType == MatType.CV_32F)
			{
				return PixelFormats.Gray32Float;
			}
			if (matType == MatType.CV_8UC3)
			{
				return PixelFormats.Rgb24;
			}

			throw new NotSupportedException($"OpenCvSharp Mat type {matType} is not supported");
		}
	}
}
