namespace org.symefen.lumos.Kernel.DMX.Filter
{
    /// <summary>
    /// How DMX input mapped onto an output channel meets the output (the larger value wins where
    /// several mappings write one channel).
    /// </summary>
    public enum EInMappingMode
    {
        HTP = 0,
        OVERRIDE = 1
    }
}
