/*
 * log4net appender that hands every logging event to the KernelLogManager singleton.
 */
using log4net.Appender;
using log4net.Core;

namespace org.symefen.lumos.Kernel.Log
{
    internal class LumosLogAppender : AppenderSkeleton
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            KernelLogManager.getInstance().appendLog(loggingEvent);
        }
    }
}
