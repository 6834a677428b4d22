using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Operation a LogicNode applies to its boolean inputs; Not negates each input into the output
    /// of the same index, None leaves the outputs unchanged.
    /// </summary>
    [ParameterName("Operator")]
    public enum ELogicOperator
    {
        None,
        And,
        Or,
        Xor,
        Not,
        Nand,
        Nor,
        Xnor,
        Equal,
        NotEqual
    }
}
