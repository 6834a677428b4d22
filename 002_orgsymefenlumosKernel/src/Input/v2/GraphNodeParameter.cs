using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A parameter of a graph node, as shown in the node's property grid.
    /// </summary>
    [Serializable]
    public class GraphNodeParameter : GenericParameter
    {
        /// <summary>
        /// Number of input ports of nodes with a variable input count.
        /// </summary>
        public const string PARA_INPUT_COUNT = "Input Count";

        public GraphNodeParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type, options, enumValues)
        {
        }

        /// <summary>
        /// The value is shown in the node's title.
        /// </summary>
        public bool ShowInTitle { get; set; }

        public ParameterCategory Category { get; private set; }

        public void SetCategory(ParameterCategory category)
        {
            Category = category;
        }
    }
}
