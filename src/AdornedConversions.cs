namespace ComputerVisionLibrary
{
    /// <summary>
    /// Conversions for adorned images, imported statically by the quality-metric wrapper.
    /// </summary>
    internal static class AdornedConversions
    {
    }
}
