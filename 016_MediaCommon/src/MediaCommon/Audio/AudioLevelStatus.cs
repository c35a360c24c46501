namespace MediaCommon.Audio
{
    /// <summary>The state of a mount's audio level; crosses WCF by name.</summary>
    public enum AudioLevelStatus
    {
        Unknown,
        OnAir,
        LowLevel,
        Clipping,
        DeadAir
    }
}
