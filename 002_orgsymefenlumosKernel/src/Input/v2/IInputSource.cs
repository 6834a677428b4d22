using System;
using org.symefen.lumos.src.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A value producer that input nodes of graphs listen to.
    /// </summary>
    public interface IInputSource : IInputElement, IDisposable
    {
        event EventHandler<ValueProducedEventArgs> ValueProduced;

        object CurrentValue { get; }

        EWellKnownInputType AutoGraphIOType { get; }

        EWellKnownInputType[] AdditionallySupportedIOTypes { get; }

        object Min { get; }

        object Max { get; }
    }
}
