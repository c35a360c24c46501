namespace MediaCore.Filters.On2
{
    /// <summary>
    /// The encoding mode passed to IVP62Flash8E3.set_Mode; the Media Encoder (028) uses product
    /// quality only.
    /// </summary>
    public enum ModeType
    {
        ProductQuality
    }
}
