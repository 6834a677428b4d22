/*
 * Contract for a named, thread-backed runnable with start, abort and join, a settable Stop flag,
 * priority, option flags, a run counter, a thread ID and the last exception.
 */
using System.Threading;
using org.symefen.lumos.Kernel.Monitoring;

namespace org.symefen.lumos.Kernel.Run {
    using System;

    public interface ILumosRunable {
        Exception LastException { get; }
        string Name { get; set; }
        bool Stop { get; set; }
        bool Running { get; }
        void Invoke();
        MonitorSlot Monitor { get; set; }
        ThreadPriority Priority { get; set; }
        ERunnableOptions Options { get; set; }
        ulong RunCounter { get; }
        int ThreadID { get; }
        void Start();
        void Abort();
        void Join();
        bool ThreadEquals(Thread thread);
    }
}
