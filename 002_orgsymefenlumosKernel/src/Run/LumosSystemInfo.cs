/*
 * Takes a snapshot of the kernel version handed in and of the host's name, OS, runtime version,
 * processor count and process bitness. It reads the host values from Environment once, in the
 * constructor, and the private setters keep them fixed afterwards.
 */
using System;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Describes the machine and program the kernel runs on, e.g. for the kernel discovery.
    /// </summary>
    [Serializable]
    public class LumosSystemInfo {
        public LumosSystemInfo(string kernelVersion) {
            KernelVersion = kernelVersion;
            MachineName = Environment.MachineName;
            OSVersion = Environment.OSVersion.ToString();
            RuntimeVersion = Environment.Version.ToString();
            ProcessorCount = Environment.ProcessorCount;
            Is64BitProcess = Environment.Is64BitProcess;
        }

        public string KernelVersion { get; private set; }
        public string MachineName { get; private set; }
        public string OSVersion { get; private set; }
        public string RuntimeVersion { get; private set; }
        public int ProcessorCount { get; private set; }
        public bool Is64BitProcess { get; private set; }

        public override string ToString() {
            return string.Format("Kernel {0} on {1} ({2}, {3} CPUs)", KernelVersion, MachineName, OSVersion, ProcessorCount);
        }
    }
}
