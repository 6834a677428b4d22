namespace org.symefen.lumos.Kernel.Master
{
    public class SpeedMasterMetadata
    {
    }
}
