using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.v2.Bank
{
    /// <summary>
    /// A bank as the GUI sees it.
    /// </summary>
    public interface IGUIBank
    {
        string ID { get; }

        string Name { get; set; }

        uint Number { get; set; }

        /// <summary>
        /// Only the graphs of active banks are processed.
        /// </summary>
        bool Active { get; set; }

        IEnumerable<IGUIGraph> Graphs { get; }
    }
}
