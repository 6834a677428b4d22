namespace org.symefen.lumos.Kernel.HAL.Handler.Radix
{
    /// <summary>
    /// Fixed segment pattern of a radix fixture (DDF attribute "pattern").
    /// </summary>
    public enum ERadixPattern
    {
        off,
        pattern1_two
    }
}
