namespace EvraTro
{
    /// <summary>
    /// Number of GPU BIOS images to flash (BIOS_COUNT). Stored as a number in dualbios_state.json,
    /// so the order of the members must not change.
    /// </summary>
    internal enum BiosCountMode
    {
        Single,
        Dual
    }
}
