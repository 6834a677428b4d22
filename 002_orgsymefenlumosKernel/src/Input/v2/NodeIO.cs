/*
 * Serializable immutable pair of a port ID and a name, both fixed at construction.
 */
using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    [Serializable]
    public struct NodeIO {
        public readonly GraphNodePortID ID;
        public readonly string Name;

        public NodeIO(GraphNodePortID id, string name) {
            ID = id;
            Name = name;
        }
    }
}
