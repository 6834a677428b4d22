namespace org.symefen.lumos.Kernel.Input.v2.Worker.FF
{
    /// <summary>
    /// When a clocked flip-flop takes its data: while the clock is high, or on its rising or
    /// falling edge.
    /// </summary>
    public enum TriggerTyp
    {
        High,
        RisingEdge,
        FallingEdge
    }
}
