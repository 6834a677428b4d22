/*
 * Holds settings and progress for a correlation run: a reason for using the whole CPU, a degree of
 * at least 1, a counter callers may update, and an optional callback that is polled for
 * cancellation.
 */
using System;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    internal class CorrelationStatus
    {
        public int Counter;
        public readonly string UseCPUReason;
        public readonly int Degree;

        public CorrelationStatus(String reason, int degree)
        {
            UseCPUReason = reason;
            // A degree of 0 or below is raised to 1.
            Degree = Math.Max(degree, 1);
        }

        public bool OnlyCorrelation { get; set; }

        public bool UseWholeCPU
        {
            get
            {
                // Any non-null reason, including an empty one, enables whole-CPU use.
                return UseCPUReason != null;
            }
        }

        public bool Break
        {
            get
            {
                // Without a callback the run is never stopped; with one, the callback is invoked
                // again on every read.
                if (BreakCallback == null)
                    return false;
                else
                    return BreakCallback();
            }
        }

        public Func<bool> BreakCallback { get; set; }
    }
}
