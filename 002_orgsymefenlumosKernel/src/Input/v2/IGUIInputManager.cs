using System.Collections.Generic;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// The input system as the GUI and plug-ins see it: sources, sinks, input classes, banks and
    /// the node types on offer.
    /// </summary>
    public interface IGUIInputManager
    {
        IEnumerable<IInputSource> RegisteredSources { get; }

        IEnumerable<IInputSink> RegisteredSinks { get; }

        IEnumerable<IInputClassProvider> RegisteredInputClassProviders { get; }

        IEnumerable<IGUIBank> RegisteredBanks { get; }

        IEnumerable<NodeMetadata> AvailableNodes { get; }

        bool RegisterSource(IInputSource source);

        bool UnregisterSource(IInputSource source, bool dispose = true);

        bool RegisterSink(IInputSink sink);

        bool UnregisterSink(IInputSink sink, bool dispose = true);
    }
}
