namespace ComputerVisionLibrary
{
	/// <summary>
	/// Each property getter builds a new instance on every access, so no state is shared between
	/// calls.
	/// </summary>
	internal class FeatureRecognition : IFeatureRecognition
	{
        #region Properties

        /// <summary>
        /// Get fiducial finder methods
        /// </summary>
        public IFiducialFinder FiducialFinder
		{
			get { return new FiducialFinder(); }
		}

        /// <summary>
        /// Get auto template matching methods
        /// </summary>
        public ITemplateMatcher TemplateMatcher
		{
			get { return new TemplateMatcher(); }
		}

        /// <summary>
        /// Get segmentation methods
        /// </summary>
        public ISegmentation Segmentation
		{
			get { return new Segmentation(); }
		}

        #endregion
    }
}
