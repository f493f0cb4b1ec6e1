namespace EvraTro
{
    /// <summary>
    /// Position of the card's hardware BIOS switch. Stored as a number in dualbios_state.json, and
    /// BiosUpdateConfig relies on default(DualBiosTarget) being Oc.
    /// </summary>
    internal enum DualBiosTarget
    {
        Oc,
        Silent
    }
}
