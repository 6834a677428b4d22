using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Serializable description of a port for the GUI; output ports list the input ports their
    /// edges lead to.
    /// </summary>
    [Serializable]
    public sealed class PortMetadata
    {
        private static readonly GraphNodePortID[] NO_TARGETS = new GraphNodePortID[0];

        public readonly GraphNodePortID ID;
        public readonly string DisplayName;
        public readonly string ShortName;
        public readonly string Description;
        public readonly string ShortDescription;
        public readonly bool IsInput;
        public readonly bool IsDefaultHidden;
        public readonly GraphNodePortID[] ConnectedTo;

        public PortMetadata(GraphNodePortID id, string displayName, string shortName, string description, string shortDescription, bool isInput, bool isDefaultHidden, GraphNodePortID[] connectedTo)
        {
            ID = id;
            DisplayName = displayName;
            ShortName = shortName;
            Description = description;
            ShortDescription = shortDescription;
            IsInput = isInput;
            IsDefaultHidden = isDefaultHidden;
            ConnectedTo = connectedTo ?? NO_TARGETS;
        }

        /// <summary>
        /// The port's value as text when the metadata was taken.
        /// </summary>
        public string LastValue { get; set; }

        public ParameterCategory Category { get; set; }
    }
}
