/*
 * Marks a method with a timeout in milliseconds, kept as given with no range check; each method
 * can carry only one, and overrides do not inherit it.
 */
using System;

namespace org.symefen.lumos.Kernel.Command
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class TimeoutAttribute : Attribute
    {
        private readonly int timeOutInMs;

        public TimeoutAttribute(int timeoutInMs)
        {
            this.timeOutInMs = timeoutInMs;
        }

        public int TimeoutInMs
        {
            get { return timeOutInMs; }
        }
    }
}
