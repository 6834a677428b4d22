namespace org.symefen.lumos.Kernel.Master
{
    public class ParameterMasterMetadata
    {
    }
}
