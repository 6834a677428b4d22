using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Operation a MathNode applies to its inputs from left to right; None leaves the outputs
    /// unchanged.
    /// </summary>
    [ParameterName("Operator")]
    public enum EMathOperator
    {
        None,
        Add,
        Sub,
        Mul,
        Div,
        Mod,
        Power,
        Log,
        Min,
        Max,

        Addition = Add
    }
}
