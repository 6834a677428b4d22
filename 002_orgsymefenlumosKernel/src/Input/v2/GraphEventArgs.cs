/*
 * Event payload carrying a single graph reference, fixed at construction.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    public class GraphEventArgs : EventArgs {
        public readonly IGraph Graph;
        public GraphEventArgs(IGraph g) {
            Graph = g;
        }
    }
}
