namespace org.symefen.lumos.Kernel.DMX.Filter
{
    public enum EInMappingMode
    {
    }
}
