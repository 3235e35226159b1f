namespace IconExtractor.Enums
{
    /// <summary>
    /// The value is the size in pixels.
    /// </summary>
    public enum IconSize
    {
        Standard32 = 32
    }
}
