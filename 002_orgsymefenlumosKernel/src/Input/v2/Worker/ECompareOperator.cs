using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Comparison a CompareNode makes between each pair of inputs; None leaves the outputs
    /// unchanged.
    /// </summary>
    [ParameterName("Operator")]
    public enum ECompareOperator
    {
        None,
        Equals,
        NotEquals,
        Less,
        LessOrEquals,
        Greater,
        GreaterOrEquals
    }
}
