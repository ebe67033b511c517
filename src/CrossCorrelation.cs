/*
 * Locates a template inside a larger image by normalized cross-correlation and returns the offset
 * from the image center to the match, together with a score. DCMCorrelation grays, smooths,
 * min-max scales and brightness-standardizes both images, then calls MatchEdgeWeighted, which
 * correlates mean-variance filtered copies. MatchSimple correlates the images after only a float
 * conversion. Both matchers shrink an oversized template, pad the correlation map with -1 and
 * gather the points near the peak that reach the peak less 1% of it. They can optionally replace
 * the peak with the score-weighted centroid of those points.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
	/// <summary>
	/// This class performs cross correlation to match images
	/// </summary>
	internal class CrossCorrelation
	{
		/// <summary>
		/// Math images that need an edge weighted matching rather than just
		/// uniform center of mass centeroid after thresholding.
		/// </summary>
		/// <param name="src">Image</param>
		/// <param name="template">Search image</param>
		/// <param name="weightedCentroid">if we will weight matched pixels</param>
		/// <returns>match image point and normalized correlation score</returns>
		internal static KeyValuePair<PointFloat, float> MatchEdgeWeighted(
			Mat src, 
			Mat template, 
			bool weightedCentroid = true)
		{
			// test if out of bounds
			while (template.Cols >= src.Cols || template.Rows >= src.Rows)
			{
				// A template as large as or larger than src in either dimension is cropped to its
				// central 80%, for a 500x400 template Rect(50, 40, 400, 320), until it fits.
				Rect rect = new Rect(
					(int)(template.Cols * 0.1),
					(int)(template.Rows * 0.1),
					(int)(template.Cols * 0.8),
					(int)(template.Rows * 0.8));

				// Each pass shrinks the template again, so a 500x400 template goes to 400x320 and
				// then 320x256; new Mat(template, rect) is a view that shares the parent's pixels.
				template = new Mat(template, rect);
			}

			// The filter window is 1% of the source size with a floor of 11, so a 2000x800 source
			// gives 20x11.
			int xSz = (int)(0.01 * src.Cols);
			xSz = xSz < 11 ? 11 : xSz;
			int ySz = (int)(0.01 * src.Rows);
			ySz = ySz < 11 ? 11 : ySz;
			Mat mvImg = BasicSmoothingFilters.MeanVarianceFilter(src, xSz, ySz, 0.5f);
			// Both filtered images are converted to CV_32F so that MatchTemplate receives matching
			// types.
			mvImg.ConvertTo(mvImg, MatType.CV_32F);

			// The window is then capped at 10% of the template, so a 150-column template limits
			// xSz to 15; this cap can take it below the floor of 11.
			xSz = xSz > 0.1 * template.Cols ? (int)(0.1 * template.Cols) : xSz;
			ySz = ySz > 0.1 * template.Rows ? (int)(0.1 * template.Rows) : ySz;
			Mat mvSearch = BasicSmoothingFilters.MeanVarianceFilter(template, xSz, ySz, 0.5f);
			mvSearch.ConvertTo(mvSearch, MatType.CV_32F);

			Mat mv_match = new Mat();
			Cv2.MatchTemplate(mvImg, mvSearch, mv_match, TemplateMatchModes.CCoeffNormed);

			// don't trust edges so pad
			int halfxSz = mvSearch.Cols / 2;
			int halfySz = mvSearch.Rows / 2;
			// Pads with -1, the lowest CCoeffNormed value, so padded cells cannot score above any
			// real correlation.
			mv_match = BasicSmoothingFilters.PadImage(mv_match, halfxSz, halfySz, -1);

			List<KeyValuePair<PointFloat, float>> maxima_points = new List<KeyValuePair<PointFloat, float>>();

			double maxVal = double.MinValue;
			double minVal = double.MaxValue;
			Point offset = new Point();
			Point match_offset = new Point();

			Cv2.MinMaxLoc(mv_match, out minVal, out maxVal, out offset, out match_offset);

			float max_x = match_offset.X;
			float max_y = match_offset.Y;

			// The search half-window is 1% of the template size with a floor of 51, so a 400x320
			// template uses 51 in both directions.
			int rangeMarginY = (int)(0.01 * template.Rows);
			rangeMarginY = rangeMarginY < 51 ? 51 : rangeMarginY;
			int rangeMarginX = (int)(0.01 * template.Cols);
			rangeMarginX = rangeMarginX < 51 ? 51 : rangeMarginX;

			// For a positive peak the threshold is 1% below it: a peak of 0.8 gives 0.792.
			float thresSearch = (float)(maxVal - maxVal / 100.0);
			int max_yStart = match_offset.Y - rangeMarginY > 0 ? match_offset.Y - rangeMarginY : 0;
			int max_yEnd = match_offset.Y + rangeMarginY < mv_match.Rows ? match_offset.Y + rangeMarginY : mv_match.Rows - 1;

			// End bounds are exclusive in the loops and clamp to the last index near the edge, so
			// that row or column is not scanned; a peak at x = 30 with a margin of 51 scans
			// columns 0 through 80.
			int max_xStart = match_offset.X - rangeMarginX > 0 ? match_offset.X - rangeMarginX : 0;
			int max_xEnd = match_offset.X + rangeMarginX < mv_match.Cols ? match_offset.X + rangeMarginX : mv_match.Cols - 1;

			for (int i = max_yStart; i < max_yEnd; ++i)
			{
				for (int j = max_xStart; j < max_xEnd; ++j)
				{
					if (mv_match.Get<float>(i, j) >= thresSearch)
					{
						maxima_points.Add(
							new KeyValuePair<PointFloat, float>(
								new PointFloat(j, i), 
								mv_match.Get<float>(i, j)));
					}
				}
			}

			// Replaces the peak with the score-weighted mean of the collected points and the score
			// with their mean score; points (10,0) at 0.9 and (12,0) at 0.6 give x = (9 + 7.2) /
			// 1.5 = 10.8 and a score of 0.75.
			if (weightedCentroid)
			{
				max_x = 0.0f;
				max_y = 0.0f;
				float sum = 0.0f;

				for (int i = 0; i < maxima_points.Count; ++i)
				{
					max_x += maxima_points[i].Key.X * maxima_points[i].Value;
					max_y += maxima_points[i].Key.Y * maxima_points[i].Value;

					sum += maxima_points[i].Value;
				}

				max_x /= sum;
				max_y /= sum;

				maxVal = sum / maxima_points.Count;
			}

			float outscore = (float)maxVal;
			// src.Cols / 2 is integer division, so a 1001-column source has its center at 500, and
			// a match at x = 520 gives move_x = -20.
			float move_x = (src.Cols / 2) - max_x;
			float move_y = (src.Rows / 2) - max_y;

			PointFloat outVector = new PointFloat(move_x, move_y);

			return new KeyValuePair<PointFloat, float>(outVector, outscore);
		}

		/// <summary>
		/// Matching call for clean match images
		/// </summary>
		/// <param name="src">Image</param>
		/// <param name="template">Template image</param>
		/// <param name="weightedCentroid">If image has weght</param>
		/// <returns></returns>
		internal static KeyValuePair<PointFloat, float> MatchSimple(
			Mat src, 
			Mat template, 
			bool weightedCentroid = true)
		{
			// test if out of bounds
			while (template.Cols >= src.Cols || template.Rows >= src.Rows)
			{
				// This is the same central 80% crop as in MatchEdgeWeighted, repeated until the
				// template is smaller than src in both dimensions.
				Rect rect = new Rect(
					(int)(template.Cols * 0.1),
					(int)(template.Rows * 0.1),
					(int)(template.Cols * 0.8),
					(int)(template.Rows * 0.8));

				template = new Mat(template, rect);
			}

			// ConvertTo writes back into the caller's src Mat, so the caller's image becomes
			// CV_32F; the same happens to template when it was not cropped.
			src.ConvertTo(src, MatType.CV_32F);
			Mat mvImg = src;

			template.ConvertTo(template, MatType.CV_32F);
			Mat mvSearch = template;

			Mat mv_match = new Mat();
			Cv2.MatchTemplate(mvImg, mvSearch, mv_match, TemplateMatchModes.CCoeffNormed);

			// don't trust edges so pad
			int halfxSz = mvSearch.Cols / 2;
			int halfySz = mvSearch.Rows / 2;
			mv_match = BasicSmoothingFilters.PadImage(mv_match, halfxSz, halfySz, -1);

			List<KeyValuePair<PointFloat, float>> maxima_points = new List<KeyValuePair<PointFloat, float>>();

			double maxVal = double.MinValue;
			double minVal = double.MaxValue;
			Point offset = new Point();
			Point match_offset = new Point();

			Cv2.MinMaxLoc(mv_match, out minVal, out maxVal, out offset, out match_offset);

			float max_x = match_offset.X;
			float max_y = match_offset.Y;

			int rangeMarginY = (int)(0.01 * template.Rows);
			rangeMarginY = rangeMarginY < 51 ? 51 : rangeMarginY;
			int rangeMarginX = (int)(0.01 * template.Cols);
			rangeMarginX = rangeMarginX < 51 ? 51 : rangeMarginX;

			float thresSearch = (float)(maxVal - maxVal / 100.0);
			int max_yStart = match_offset.Y - rangeMarginY > 0 ? match_offset.Y - rangeMarginY : 0;
			int max_yEnd = match_offset.Y + rangeMarginY < mv_match.Rows ? match_offset.Y + rangeMarginY : mv_match.Rows - 1;

			int max_xStart = match_offset.X - rangeMarginX > 0 ? match_offset.X - rangeMarginX : 0;
			int max_xEnd = match_offset.X + rangeMarginX < mv_match.Cols ? match_offset.X + rangeMarginX : mv_match.Cols - 1;

			for (int i = max_yStart; i < max_yEnd; ++i)
			{
				for (int j = max_xStart; j < max_xEnd; ++j)
				{
					if (mv_match.Get<float>(i, j) >= thresSearch)
					{
						maxima_points.Add(
							new KeyValuePair<PointFloat, float>(
								new PointFloat(j, i),
								mv_match.Get<float>(i, j)));
					}
				}
			}

			if (weightedCentroid)
			{
				max_x = 0.0f;
				max_y = 0.0f;
				float sum = 0.0f;

				for (int i = 0; i < maxima_points.Count; ++i)
				{
					max_x += maxima_points[i].Key.X * maxima_points[i].Value;
					max_y += maxima_points[i].Key.Y * maxima_points[i].Value;

					sum += maxima_points[i].Value;
				}

				max_x /= sum;
				max_y /= sum;

				maxVal = sum / maxima_points.Count;
			}

			float outscore = (float)maxVal;
			float move_x = (src.Cols / 2) - max_x;
			float move_y = (src.Rows / 2) - max_y;

			PointFloat outVector = new PointFloat(move_x, move_y);

			return new KeyValuePair<PointFloat, float>(outVector, outscore);
		}

		/// <summary>
		/// Match two images after gray conversion, smoothing, scaling and brightness standardization
		/// </summary>
		/// <param name="src">Image source</param>
		/// <param name="template"> Template image to match</param>
		/// <param name="weightedCentroid"> Weight flag weatver to use weight or not</param>
		/// <returns></returns>
		internal static KeyValuePair<PointFloat, float> DCMCorrelation(
			Mat src, 
			Mat template, 
			bool weightedCentroid = true)
		{
			// Both images go through the same gray conversion, Gaussian smoothing at 2.0,
			// rescaling to 0 to 255 and brightness standardization, so the correlation compares
			// them on one intensity scale.
			src = BasicSmoothingFilters.Img2Gray(src);
			Mat src_gray = new Mat();
			src.CopyTo(src_gray);
			src_gray = BasicSmoothingFilters.GaussianFilter(src_gray, 2.0f);
			src_gray = BasicUtilityFilters.LinearScaleFilterMinMax(src_gray, 0.0f, 255.0f);
			src_gray = BasicUtilityFilters.BrightnessStandardizeDCMonly(src_gray);

			template = BasicSmoothingFilters.Img2Gray(template);
			Mat src_gray_template = new Mat();
			template.CopyTo(src_gray_template);
			src_gray_template = BasicSmoothingFilters.GaussianFilter(src_gray_template, 2.0f);
			src_gray_template = BasicUtilityFilters.LinearScaleFilterMinMax(src_gray_template, 0.0f, 255.0f);
			src_gray_template = BasicUtilityFilters.BrightnessStandardizeDCMonly(src_gray_template);

			// The preprocessed images go on to MatchEdgeWeighted, so its mean-variance filtering
			// runs after these steps.
			return MatchEdgeWeighted(src_gray, src_gray_template, weightedCentroid);
		}
	}
}
