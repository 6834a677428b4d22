using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.Input.v2.Bank
{
    /// <summary>
    /// An IBank is the main host for input processing ("graphs"). A bank can be (de-)activated by request.
    /// </summary>
    public interface IBank : IGUIBank, ILookupable, IProjectItem
    {
        /// <summary>
        /// This event is dispatched when this bank is activated.
        /// </summary>
        event EventHandler Activated;

        /// <summary>
        /// This event is dispatched when this bank is deactivated.
        /// </summary>
        event EventHandler Deactivated;

        /// <summary>
        /// Add a graph to this bank. Graphs are processed in the order as they have been added to a bank.
        /// </summary>
        void AddGraph(IGraph graph);

        /// <summary>
        /// Remove a graph from this bank.
        /// </summary>
        bool RemoveGraph(IGraph graph);

        /// <summary>
        /// Get all graphs.
        /// </summary>
        IEnumerable<IGraph> Graphs { get; }
    }
}
