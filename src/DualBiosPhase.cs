namespace EvraTro
{
    /// <summary>
    /// Where a dual BIOS flash stands between its two flashes. Stored as a number in
    /// dualbios_state.json, so the order of the members must not change.
    /// </summary>
    internal enum DualBiosPhase
    {
        None,
        AwaitingHardwareSwitch,
        ReadySecondFlash
    }
}
