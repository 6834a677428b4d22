using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Messaging.Message.Input.v2
{
    /// <summary>
    /// An input sink registered by sessions: every value written to it is raised as ValueChanged
    /// and records the sessions that use it.
    /// </summary>
    class InputSinkProxy : AbstractInputSink, IInputSinkProxy
    {
        public event EventHandler<InputSinkProxyChangedEventArgs> ValueChanged;

        /// <summary>
        /// Session names are not synchronized, like those of the source proxy.
        /// </summary>
        private readonly HashSet<string> _usingSessions = new HashSet<string>();

        public InputSinkProxy(string id, string displayName, ParameterCategory category) : base(id, displayName, category)
        {
        }

        public override bool UpdateValue(object newValue)
        {
            ValueChanged?.Invoke(this, new InputSinkProxyChangedEventArgs(newValue));
            return true;
        }

        public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.UNKNOWN;

        public override object Min => null;

        public override object Max => null;

        public bool AddUsingSession(string sessionName)
        {
            return _usingSessions.Add(sessionName);
        }

        public bool RemoveUsingSession(string sessionName)
        {
            return _usingSessions.Remove(sessionName);
        }

        public IEnumerable<string> UsingSessions => _usingSessions;

        protected override void DisposeHook(bool disposing)
        {
            ValueChanged = null;
            base.DisposeHook(disposing);
        }
    }
}
