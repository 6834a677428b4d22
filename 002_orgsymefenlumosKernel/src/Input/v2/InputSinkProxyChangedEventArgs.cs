/*
 * Carries the new value of a sink proxy change to event handlers.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    public class InputSinkProxyChangedEventArgs : EventArgs
    {
        public readonly object Value;

        public InputSinkProxyChangedEventArgs(object value)
        {
            Value = value;
        }

    }
}
