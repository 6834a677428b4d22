namespace org.symefen.lumos.Kernel.GUISession
{
    /// <summary>
    /// Whether a programmer's values reach the output: Deactivated (blind), Activated, or
    /// Filtering through the filter predicate. BLINDED and ACTIVE are the names some callers use
    /// for Deactivated and Activated.
    /// </summary>
    public enum EOutputMode
    {
        Deactivated = 0,
        Activated,
        Filtering,

        BLINDED = Deactivated,
        ACTIVE = Activated
    }
}
