using System;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.src.Kernel.Input.v2 {
    /// <summary>
    /// A new value of an input source; SourceSession names the session that set it, if any.
    /// </summary>
    public class ValueProducedEventArgs : EventArgs {
        public readonly IInputSource Source;
        public readonly object NewValue;
        public readonly string SourceSession;

        public ValueProducedEventArgs(IInputSource source, object newValue, string sourceSession) {
            Source = source;
            NewValue = newValue;
            SourceSession = sourceSession;
        }
    }
}
