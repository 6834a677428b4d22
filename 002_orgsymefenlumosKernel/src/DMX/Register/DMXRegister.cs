namespace org.symefen.lumos.Kernel.DMX.Register
{
    public class DMXRegister
    {
    }
}
