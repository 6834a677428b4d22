using System;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Carries the manager or service that changed its run state.
    /// </summary>
    public class RunEventArgs<T> : EventArgs {
        public RunEventArgs(T item, ERunLevel runLevel) {
            Item = item;
            RunLevel = runLevel;
        }

        public T Item { get; private set; }
        public ERunLevel RunLevel { get; private set; }
    }
}
