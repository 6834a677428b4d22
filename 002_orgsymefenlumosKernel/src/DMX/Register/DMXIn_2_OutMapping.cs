namespace org.symefen.lumos.Kernel.DMX.Register
{
    public class DMXIn_2_OutMapping
    {
    }
}
