namespace org.symefen.lumos.Kernel.Devices.Factory
{
    public enum EDDFSource
    {
    }
}
