namespace org.symefen.lumos.Kernel.HAL
{
    /// <summary>
    /// Layout of a radix fixture's segments (DDF attribute "shape").
    /// </summary>
    public enum ERadixShape
    {
        ring
    }
}
