/*
 * Carries an action name and its parameter array as event data; the single-argument constructor
 * leaves Parameter null, not an empty array.
 */
using System;

namespace org.symefen.lumos.Kernel.Executor
{
    public class ExecutorActionEventArgs : EventArgs
    {
        public readonly string Action;

        public readonly Object[] Parameter;

        public ExecutorActionEventArgs(string action) : this(action, null)
        {
        }

        public ExecutorActionEventArgs(string action, params Object[] parameter)
        {
            Action = action;
            Parameter = parameter;
        }
    }
}
