using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    /// <summary>
    /// Interface for a node in a graph.
    /// </summary>
    public interface IWrapperGraphNode : IGraphNode, IParameterable<GraphNodeParameter>
    {
        /// <summary>
        /// The name of the class member which is scanned by this node.
        /// </summary>
        string MemberInputName { get; }

        /// <summary>
        /// The value of the class member which is scanned by this node.
        /// </summary>
        string MemberInputValue { get; }
    }
}
