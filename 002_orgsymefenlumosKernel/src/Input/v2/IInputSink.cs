using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A value consumer that output nodes of graphs write to.
    /// </summary>
    public interface IInputSink : IInputElement, IDisposable
    {
        /// <summary>
        /// Returns false when the value was not accepted.
        /// </summary>
        bool UpdateValue(object newValue);

        EWellKnownInputType AutoGraphIOType { get; }

        object Min { get; }

        object Max { get; }
    }
}
