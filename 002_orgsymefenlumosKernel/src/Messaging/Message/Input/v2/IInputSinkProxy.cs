using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Messaging.Message.Input.v2
{
    /// <summary>
    /// An input sink whose values are handed on to the sessions that use it.
    /// </summary>
    public interface IInputSinkProxy : IInputSink
    {
        event EventHandler<InputSinkProxyChangedEventArgs> ValueChanged;

        IEnumerable<string> UsingSessions { get; }
    }
}
