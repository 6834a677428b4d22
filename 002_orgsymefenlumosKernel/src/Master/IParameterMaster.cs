namespace org.symefen.lumos.Kernel.Master
{
    public interface IParameterMaster
    {
    }
}
