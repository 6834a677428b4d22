/*
 * Holds a node's descriptive data, fixed at construction, plus a settable Hidden flag;
 * ToNodeMetadata converts it to a NodeMetadata of kind Node and leaves Hidden out.
 */
using System;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2
{
    [Serializable]
    public sealed class GraphNodeMetadata
    {
        public readonly GraphNodeID ID;
        public readonly string Name;
        public readonly string Type;
        public readonly string Description;
        public readonly ParameterCategory Category;

        /// <summary>
        /// The constructor takes type before name, an order that differs from the NodeMetadata
        /// constructor call below.
        /// </summary>
        public GraphNodeMetadata( GraphNodeID id , string type , string name , string description ,ParameterCategory cat = null )
        {
            this.ID = id;
            this.Name = name;
            this.Type = type;
            this.Description = description;
            this.Category = cat;
        }

        public bool Hidden { get; set; }

        public NodeMetadata ToNodeMetadata()
        {
            return new NodeMetadata( this.ID , this.Name , ENodeType.Node , Type, this.Description, this.Category );
        }

    }
}
