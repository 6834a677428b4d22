namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Kind of a node as the GUI draws it: a plain node type, a graph input, a graph output or a
    /// node with both inputs and outputs.
    /// </summary>
    public enum ENodeType
    {
        Node,
        Input,
        Output,
        InOut
    }
}
