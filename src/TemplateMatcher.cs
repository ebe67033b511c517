/*
 * Runs template matching on bitmaps by copying them into OpenCV Mats and handing them to
 * CrossCorrelation, PhaseCorrelation or AdvancedUtilityFilters. The single-match methods release
 * both Mats before returning and wrap the returned point and score in a TemplateMatchResults. The
 * pattern-match methods return lists instead. The MSFPatternMatch overloads copy every template
 * first, then run one match over the whole image, over a mask, or over a rectangle bounded by
 * roi_l, roi_r, roi_t and roi_b.
 */
using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    internal class TemplateMatcher : ITemplateMatcher
    {
        public ITemplateMatchResults CrossCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true)
        {
            using (var imageMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image))
            using (var templateMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image))
            {
                var r = CrossCorrelation.MatchEdgeWeighted(imageMat, templateMat, weightedCentroid);
                // The point is copied into a new PointFloat so the result exposes it through
                // IPointFloat.
                return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
            }
        }

        /// <summary>
        /// Unlike CrossCorrelate and DCMCorrelation, this method gives weightedCentroid no default.
        /// The returned position is the template centre's offset from the image centre, as
        /// PhaseCorrelation.Match computes it.
        /// </summary>
        public ITemplateMatchResults PhaseCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid)
        {
            using (var imageMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image))
            using (var templateMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image))
            {
                var r = PhaseCorrelation.Match(imageMat, templateMat, weightedCentroid);
                return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
            }
        }

        public ITemplateMatchResults DCMCorrelation(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true)
        {
            using (var imageMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image))
            using (var templateMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image))
            {
                var r = CrossCorrelation.DCMCorrelation(imageMat, templateMat, weightedCentroid);
                return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
            }
        }

        /// <summary>
        /// Pixel sizes, ccf and matchType go to AdvancedUtilityFilters unchanged, and both Mats are
        /// released once its list has come back.
        /// </summary>
        public List<KeyValuePair<IPointFloat, float>> TemplatePatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource template, float imagePixelSize, float templatePixelSize, float ccf, TemplateMatchType matchType)
        {
            List<KeyValuePair<PointFloat, float>> r;
            using (var srcMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
            using (var templateMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image))
                r = AdvancedUtilityFilters.TemplatePatternMatch(srcMat, templateMat, imagePixelSize, templatePixelSize, ccf, matchType);
            // KeyValuePair is not covariant, so a list keyed by PointFloat cannot be used as one
            // keyed by IPointFloat; each entry is rebuilt with a new point.
            var s = new List<KeyValuePair<IPointFloat, float>>();

            for (int i = 0; i < r.Count; i++)
            {
                IPointFloat point = new PointFloat(r[i].Key.X, r[i].Key.Y);
                s.Add(new KeyValuePair<IPointFloat, float>(point, r[i].Value));
            }

            return s;
        }

        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            // Templates are copied in array order; an empty array gives an empty Mat array to the
            // filter.
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            List<IMSFTemplateMatchResults> r;
            using (var srcMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
                r = AdvancedUtilityFilters.MSFPatternMatch(srcMat, tfiles.ToArray(), parameters, fs);
            // The template Mats are released once the match has run.
            tfiles.ForEach(t => t.Dispose());

            return r;
        }

        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource mask, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            List<IMSFTemplateMatchResults> r;
            // The mask is copied to a Mat just as the source is, and both are released once the
            // match returns.
            using (var srcMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
            using (var maskMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(mask.Image))
                r = AdvancedUtilityFilters.MSFPatternMatch(srcMat, maskMat, tfiles.ToArray(), parameters, fs);
            tfiles.ForEach(t => t.Dispose());

            return r;
        }

        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, int roi_l, int roi_r, int roi_t, int roi_b, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            List<IMSFTemplateMatchResults> r;
            // The four ROI bounds go to the filter as given; nothing here checks them against the
            // image size.
            using (var srcMat = BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image))
                r = AdvancedUtilityFilters.MSFPatternMatch(srcMat, roi_l, roi_r, roi_t, roi_b, tfiles.ToArray(), parameters, fs);
            tfiles.ForEach(t => t.Dispose());

            return r;
        }
    }
}
