using ComputerVisionLibrary.Interfaces;

namespace ComputerVisionLibrary
{
    /// <summary> Implementation of feature space select for multispectral template matching
    /// </summary>
    public class MSFTemplateMatcherFeatureSpaceSelect : IMSFTemplateMatcherFeatureSpaceSelect
    {
        /// <summary>
        /// Match using original image and template
        /// </summary>
        public bool OriginalGrayMatch { get; set; }
        /// <summary>
        /// Match using boundary detected Sobel filtered image and template
        /// </summary>
        public bool BoundarySobelMatch { get; set; }
        /// <summary>
        /// Match using variance filtered image and template
        /// </summary>
        public bool VarianceFilteredMatch { get; set; }
        /// <summary>
        /// Match using background corrected filtered image and template
        /// </summary>
        public bool BackgroundCorrectedMatch { get; set; }
        /// <summary>
        /// Match using C and B normalized image and template
        /// </summary>
        public bool CBNormalizedMatch { get; set; }
        /// <summary>
        /// Constructor with specified feature spaces for matching
        /// </summary>
        public MSFTemplateMatcherFeatureSpaceSelect(bool original, bool sobel, bool variance, bool background, bool cbn)
        {
            // The five flags map in order to the five slots of IndividualScores in the match
            // results, so keep the argument order aligned with that index order.
            OriginalGrayMatch = original;
            BoundarySobelMatch = sobel;
            VarianceFilteredMatch = variance;
            BackgroundCorrectedMatch = background;
            // With every argument false no feature space is selected, the same state the
            // parameter-less constructor leaves.
            CBNormalizedMatch = cbn;
        }

        /// <summary>
        /// Parameter-less Constructor with no feature spaces selected
        /// </summary>
        public MSFTemplateMatcherFeatureSpaceSelect()
        {

        }
    }
}
