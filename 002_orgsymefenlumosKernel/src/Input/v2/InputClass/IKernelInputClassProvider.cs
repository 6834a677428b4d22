using System;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    /// <summary>
    /// Provides input-class behaviour to the kernel: creates graph nodes for input elements and
    /// describes their ports, IO types and value range.
    /// </summary>
    public interface IKernelInputClassProvider : IInputClassProvider
    {
        /// <summary>
        /// Raised when the provided class changes; port names and IO types read before may then be
        /// stale.
        /// </summary>
        event EventHandler ClassChanged;

        /// <summary>
        /// Creates a node for the element and adds it to the given graph in one step.
        /// </summary>
        IGraphNode CreateAndAddGraphNode(IGraph graph, IInputElement element);

        string GetInputPortName(IGraphNode node, IInputElement element);

        string GetOutputPortName(IGraphNode node, IInputElement element);

        /// <summary>
        /// Get the automatially creatable graph IO type for a graph node.
        /// </summary>
        EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element);

        /// <summary>
        /// Get a list of all supported additional types apart from <code>GetAutoGraphIOType</code>
        /// </summary>
        EWellKnownInputType[] GetAdditionallySupportedIOTypes(IGraphNode node, IInputElement element);

        /// <summary>
        /// Bounds are returned as object, so callers must cast to the element's actual value type.
        /// </summary>
        object GetMin(IGraphNode node, IInputElement element);

        object GetMax(IGraphNode node, IInputElement element);
    }
}
