/*
 * Abstract base for input sinks: ID, display name and category are fixed at construction, while
 * value updates, I/O type and range are left to subclasses.
 */
using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Base of input sinks: holds ID, name and category; subclasses take the values.
    /// </summary>
    public abstract class AbstractInputSink : LumosRemoteObject, IInputSink
    {
        protected AbstractInputSink(string id, string displayName, ParameterCategory category)
        {
            // An empty ID is rejected as well, with ArgumentNullException. A null display name is
            // allowed.
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));
            ID = id;
            DisplayName = displayName;
            Category = category;
        }

        public string ID { get; }

        public string DisplayName { get; }

        public ParameterCategory Category { get; }

        public abstract bool UpdateValue(object newValue);

        public abstract EWellKnownInputType AutoGraphIOType { get; }

        public abstract object Min { get; }

        public abstract object Max { get; }

        public override string ToString()
        {
            return "InputSink: " + DisplayName;
        }
    }
}
