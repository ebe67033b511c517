namespace ComputerVisionLibrary
{
    /// <summary>
    /// Kinds of fiducial that can be found
    /// </summary>
    public enum FiducialType
    {
        /// <summary>
        /// Starts at 1, so a default FiducialType value of 0 is not a named member.
        /// </summary>
        AlignmentPattern = 1,
    }

    /// <summary>
    /// Shape of the structuring element of a filter
    /// </summary>
    public enum FilterShape
    {
        /// <summary>
        /// Values are stored explicitly, so reordering members keeps their numbers; renumbering
        /// would change any persisted or passed-through value.
        /// </summary>
        RECT = 0,
        CROSS = 1,
        ELLIPSE = 2,
    }

    /// <summary>
    /// Statistics that can be computed over an image
    /// </summary>
    public enum ImageStat
    {
        Min = 0,
        Max = 1,
        Mean = 2,
        Median = 3,
        Mode = 4,
        Variance = 5,
        StandardDev = 6,
        MeanAbsoluteDev = 7,
        Skewness = 8,
        Kurtosis = 9,
        Entropy = 10,
        Sum = 11,
        NonZeroMean = 12,
        /// <summary>
        /// The NonZero statistics ignore zero pixels, useful after masking where zero means outside
        /// the region.
        /// </summary>
        NonZeroMode = 13,
    }

    /// <summary>
    /// Scalar math operations applied to each pixel
    /// </summary>
    public enum MathOperations
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Power = 4,
        Exp = 5,
        Log = 6,
        Reciprocal = 7,
        /// <summary>
        /// ClipBelow and ClipAbove take the scalar as the clipping bound rather than an operand.
        /// </summary>
        ReverseMinMax = 8,
        ClipBelow = 9,
        ClipAbove = 10,
    }

    /// <summary>
    /// Pixel types an image can be converted to
    /// </summary>
    public enum PixelType
    {
        Byte = 0,
        /// <summary>
        /// ByteScaled differs from Byte by rescaling the range into 8 bits instead of truncating
        /// values.
        /// </summary>
        ByteScaled = 1,
        Int = 2,
        Float = 3,
        SignedInt = 4,
    }

    /// <summary>
    /// Methods of template matching
    /// </summary>
    public enum TemplateMatchType
    {
        /// <summary>
        /// Explicit values keep each match type stable if members are added or reordered.
        /// </summary>
        Simple = 0,
        PhaseOnly = 1,
        ContrastCorrected = 2,
        BrightnessNormalized = 3,
        EdgeWeighted = 4,
        EdgeOnly = 5,
        BrightnessNormalizedEdgeOnly = 6,
        HitMiss = 7,
    }

    /// <summary>
    /// Logic operations between binary images
    /// </summary>
    public enum logicOperator
    {
        /// <summary>
        /// Operators apply to binary images, so inputs are expected to hold only two levels.
        /// </summary>
        OR = 0,
        AND = 1,
        XOR = 2,
        NOR = 3,
        NAND = 4,
        XNOR = 5,
    }
}
