using Rendario.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;

namespace ComputerVisionLibrary
{
	/// <summary>
	/// Measures image sharpness from the energy of a two-level discrete wavelet transform.
	/// </summary>
	internal static class DiscreteWaveletTransformSharpness
	{
		/// <summary>
		/// Returns -1000*ln(1 - r), where r is wavelet detail energy over the remaining energy; r =
		/// 0.1 gives about 105.4. r at or above 1 yields infinity or NaN.
		/// </summary>
		public static double Measure(IAdornedBitmapSource inputImage)
		{
			// Generate image matrix
			Mat sourceImage = inputImage.Image.ToMat();

			// Prepare image for processing
			Cv2.MedianBlur(sourceImage, sourceImage, 21);
			Cv2.GaussianBlur(sourceImage, sourceImage, new Size(5, 5), 0.3, 0, OpenCvSharp.BorderTypes.Reflect101);
			Mat imageForDwt = new Mat();
			sourceImage.ConvertTo(imageForDwt, MatType.CV_32F);
			double min, max;
			imageForDwt.MinMaxLoc(out min, out max);
			// Dividing by the maximum puts values in [0,1]; an all-zero image divides by zero.
			imageForDwt = imageForDwt / max;
			// Squared values make the sum below the total energy that the wavelet energy is
			// compared with; the transform itself takes the unsquared image, as it squares its
			// coefficients.
			Mat squaredImage = new Mat();
			Cv2.Pow(imageForDwt, 2, squaredImage);

			double fullImageEnergy = Cv2.Sum(squaredImage).Val0;
			double waveletEnergy = GetDWTEnergy(imageForDwt);

			double correctedSharpness = waveletEnergy / (fullImageEnergy - waveletEnergy);
			return -1000.0 * Math.Log(1.0 - correctedSharpness);
		}

		private static double GetDWTEnergy(Mat inputMat)
		{
			// 0.707 approximates 1/sqrt(2), so the Haar steps here are only approximately
			// energy-preserving.
			float cInvRt2 = 0.707f;  // By convention. The inverse of the root 2
			double energyLevels = 0;

			Mat imageWorkPiece = inputMat;
			// Two Haar levels; each level halves both dimensions and adds the energy of the three
			// detail bands.
			for (int levelsDeep = 0; levelsDeep < 2; levelsDeep++)
			{
				Mat lowerRows = new Mat(new Size(imageWorkPiece.Width, imageWorkPiece.Height / 2), MatType.CV_32F);
				Mat upperRows = new Mat(new Size(imageWorkPiece.Width, imageWorkPiece.Height / 2), MatType.CV_32F);
				Mat lLcols = new Mat(new Size(imageWorkPiece.Width / 2, imageWorkPiece.Height / 2), MatType.CV_32F);
				Mat lHcols = new Mat(new Size(imageWorkPiece.Width / 2, imageWorkPiece.Height / 2), MatType.CV_32F);
				Mat hLcols = new Mat(new Size(imageWorkPiece.Width / 2, imageWorkPiece.Height / 2), MatType.CV_32F);
				Mat hHcols = new Mat(new Size(imageWorkPiece.Width / 2, imageWorkPiece.Height / 2), MatType.CV_32F);

				// Stepping by pairs drops the last row of an odd height; the columns loop below
				// does the same for an odd width.
				for (int i = 0; i + 1 < imageWorkPiece.Rows; i = i + 2)
				{
					for (int j = 0; j < imageWorkPiece.Cols; ++j)
					{
						float evenRow = imageWorkPiece.At<float>(i, j);
						float oddRow = imageWorkPiece.At<float>(i + 1, j);
						float pseudoLowPart = (evenRow + oddRow) * cInvRt2;
						float pseudoHighPart = (evenRow - oddRow) * cInvRt2;

						int lowRowIndex = i / 2;

						lowerRows.Set<float>(lowRowIndex, j, pseudoLowPart);
						upperRows.Set<float>(lowRowIndex, j, pseudoHighPart);
					}
				}

				for (int i = 0; i < lowerRows.Rows; ++i)
				{
					for (int j = 0; j + 1 < lowerRows.Cols; j = j + 2)
					{
						float evenCol = lowerRows.At<float>(i, j);
						float oddCol = lowerRows.At<float>(i, j + 1);
						float pseudoLowFreqPart = (evenCol + oddCol) * cInvRt2;
						float pseudoHighFreqPart = (evenCol - oddCol) * cInvRt2;

						int freqColIndex = j / 2;
						lLcols.Set<float>(i, freqColIndex, pseudoLowFreqPart);
						lHcols.Set<float>(i, freqColIndex, pseudoHighFreqPart);
					}
				}

				for (int i = 0; i < upperRows.Rows; ++i)
				{
					for (int j = 0; j + 1 < upperRows.Cols; j = j + 2)
					{
						float evenCol = upperRows.At<float>(i, j);
						float oddCol = upperRows.At<float>(i, j + 1);
						float pseudoLowFreqPart = (evenCol + oddCol) * cInvRt2;
						float pseudoHighFreqPart = (evenCol - oddCol) * cInvRt2;

						int freqColIndex = j / 2;
						hLcols.Set<float>(i, freqColIndex, pseudoLowFreqPart);
						hHcols.Set<float>(i, freqColIndex, pseudoHighFreqPart);
					}
				}

				Cv2.Pow(lHcols, 2.0, lHcols);
				Cv2.Pow(hLcols, 2.0, hLcols);
				Cv2.Pow(hHcols, 2.0, hHcols);

				Scalar sum1 = Cv2.Sum(lHcols);
				Scalar sum2 = Cv2.Sum(hLcols);
				Scalar sum3 = Cv2.Sum(hHcols);

				energyLevels += sum1.Val0 + sum2.Val0 + sum3.Val0;

				// Only the low-low band goes to the next level. The clone lets lLcols be disposed;
				// the previous piece is disposed unless it is the caller's input.
				if (imageWorkPiece != inputMat)
					imageWorkPiece.Dispose();
				imageWorkPiece = lLcols.Clone();
				lowerRows.Dispose();
				upperRows.Dispose();
				lLcols.Dispose();
				lHcols.Dispose();
				hLcols.Dispose();
				hHcols.Dispose();
			}
			imageWorkPiece.Dispose();

			return energyLevels;
		}
	}
}
