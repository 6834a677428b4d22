using System;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// Shows since when and how long the kernel runs.
    /// </summary>
    public class RuntimeModule : IStatisticModule {
        public string Name {
            get { return "Runtime"; }
        }

        public void Sample() {
        }

        public string ToDisplayString() {
            TimeSpan runtime = KernelRunManager.getInstance().Runtime;
            return Name + ": " + runtime.ToString(@"d\.hh\:mm\:ss") + " (since " + (DateTime.Now - runtime) + ")";
        }
    }
}
