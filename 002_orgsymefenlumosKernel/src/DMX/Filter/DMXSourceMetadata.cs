namespace org.symefen.lumos.Kernel.DMX.Filter
{
    public struct DMXSourceMetadata
    {
    }
}
