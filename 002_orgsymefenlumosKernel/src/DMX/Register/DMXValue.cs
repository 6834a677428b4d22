namespace org.symefen.lumos.Kernel.DMX.Register
{
    public struct DMXValue
    {
    }
}
