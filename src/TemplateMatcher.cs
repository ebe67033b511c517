using System.Collections.Generic;
using Rendario.Imaging;
using OpenCvSharp;

namespace ComputerVisionLibrary
{
    /// <summary>
    /// Adapts bitmap inputs to the Mat-based matchers and wraps their point and score results in
    /// interface types.
    /// </summary>
    internal class TemplateMatcher : ITemplateMatcher
    {
        public ITemplateMatchResults CrossCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true)
        {
            var r = CrossCorrelation.MatchEdgeWeighted(BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image), BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image), weightedCentroid);
            return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
        }

        public ITemplateMatchResults PhaseCorrelate(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid)
        {
            // Unlike the other two methods, weightedCentroid has no default here.
            var r = PhaseCorrelation.Match(BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image), BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image), weightedCentroid);
            return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
        }

        public ITemplateMatchResults DCMCorrelation(AdornedBitmapSource image, AdornedBitmapSource template, bool weightedCentroid = true)
        {
            var r = CrossCorrelation.DCMCorrelation(BitmapSourceMatConverter.CopyBitmapSourceToMat(image.Image), BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image), weightedCentroid);
            return new TemplateMatchResults(new PointFloat(r.Key.X, r.Key.Y), r.Value);
        }

        /// <summary>
        /// Pixel sizes let the filter rescale between image and template; each match is copied into
        /// an IPointFloat keyed list.
        /// </summary>
        public List<KeyValuePair<IPointFloat, float>> TemplatePatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource template, float imagePixelSize, float templatePixelSize, float ccf, TemplateMatchType matchType)
        {
            var r = AdvancedUtilityFilters.TemplatePatternMatch(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), BitmapSourceMatConverter.CopyBitmapSourceToMat(template.Image), imagePixelSize, templatePixelSize, ccf, matchType);
            var s = new List<KeyValuePair<IPointFloat, float>>();

            for (int i = 0; i < r.Count; i++)
            {
                IPointFloat point = new PointFloat(r[i].Key.X, r[i].Key.Y);
                s.Add(new KeyValuePair<IPointFloat, float>(point, r[i].Value));
            }

            return s;
        }

        /// <summary>
        /// Templates are converted in array order, so result order follows the filter's handling of
        /// that order.
        /// </summary>
        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            var r = AdvancedUtilityFilters.MSFPatternMatch(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), tfiles.ToArray(), parameters, fs);

            return r;
        }

        /// <summary>
        /// The mask image is converted the same way as the source and handed on to limit the
        /// search.
        /// </summary>
        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, IAdornedBitmapSource mask, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            var r = AdvancedUtilityFilters.MSFPatternMatch(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), BitmapSourceMatConverter.CopyBitmapSourceToMat(mask.Image), tfiles.ToArray(), parameters, fs);

            return r;
        }

        /// <summary>
        /// The four roi bounds pass through unchecked in left, right, top, bottom order.
        /// </summary>
        public List<IMSFTemplateMatchResults> MSFPatternMatch(IAdornedBitmapSource src, int roi_l, int roi_r, int roi_t, int roi_b, IAdornedBitmapSource[] templates, IMSFTemplateMatcherParams parameters, IMSFTemplateMatcherFeatureSpaceSelect fs)
        {
            var tfiles = new List<Mat>();
            for (int i = 0; i < templates.Length; i++)
                tfiles.Add(BitmapSourceMatConverter.CopyBitmapSourceToMat(templates[i].Image));

            var r = AdvancedUtilityFilters.MSFPatternMatch(BitmapSourceMatConverter.CopyBitmapSourceToMat(src.Image), roi_l, roi_r, roi_t, roi_b, tfiles.ToArray(), parameters, fs);

            return r;
        }
    }
}
