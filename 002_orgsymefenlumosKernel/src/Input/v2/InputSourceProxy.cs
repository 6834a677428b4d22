/*
 * An input source whose display name, category, IO types and value bounds are pushed in through
 * setters instead of being computed by the source itself. Every setter compares with the stored
 * value and raises PropertyChanged only on a real change. The class also keeps the names of the
 * sessions using it, and the session that last set a value. Produced values are then reported as
 * coming from that last session.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Plugin;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2
{
    class InputSourceProxy : AbstractInputSource, IInputSourceProxy
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<InputSourceProxy>();

        private string _proxyDisplayName;
        private ParameterCategory _proxyCategory;
        private EWellKnownInputType _autoGraphIOType = EWellKnownInputType.UNKNOWN;
        private EWellKnownInputType[] _additionallySupportedIOTypes = null;

        private object _min;
        private object _max;

        /// <summary>
        /// Session names are unique: AddUsingSession returns false for a name already present, and
        /// RemoveUsingSession returns false for an absent one.
        /// </summary>
        private readonly HashSet<string> _usingSessions = new HashSet<string>();

        public InputSourceProxy(string id, string displayName, ParameterCategory category) : base(id, displayName, category)
        {
        }

        public override EWellKnownInputType AutoGraphIOType
        {
            get
            {
                return _autoGraphIOType;
            }
        }

        public override EWellKnownInputType[] AdditionallySupportedIOTypes
        {
            get
            {
                // When no extra types were set, the base class list is used.
                return _additionallySupportedIOTypes ?? base.AdditionallySupportedIOTypes;
            }
        }

        public override object Min
        {
            get
            {
                return _min;
            }
        }

        public override object Max
        {
            get
            {
                return _max;
            }
        }

        public String LastUsedSession
        {
            get;
            private set;
        }

        public void SetDisplayName(String displayName)
        {
            if (!Object.Equals(_proxyDisplayName, displayName))
            {
                _proxyDisplayName = displayName;
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayName", displayName));
            }
        }

        /// <summary>
        /// Returns null until SetDisplayName has been called.
        /// </summary>
        protected override string DisplayNameHook()
        {
            return _proxyDisplayName;
        }

        /// <summary>
        /// A session that was never added is only logged at debug level and its value is still
        /// applied. The session is recorded before the value is assigned, so anything reacting to
        /// the assignment already sees it.
        /// </summary>
        public void SetCurrentValue(Object value, String sourceSession)
        {
            if (!_usingSessions.Contains(sourceSession))
                log.Debug("Unknown Session triggering Value Change: {0}", sourceSession);
            LastUsedSession = sourceSession;
            CurrentValue = value;
        }

        protected override ParameterCategory CategoryHook()
        {
            return _proxyCategory;
        }

        public void SetCategory(ParameterCategory category)
        {
            if (!Object.Equals(_proxyCategory, category))
            {
                _proxyCategory = category;
                // Unlike the other setters, the category change event carries null instead of the
                // new value.
                OnPropertyChanged(new PropertyChangedEventArgs("Category", null));
            }
        }

        public void SetAutoGraphIOType(EWellKnownInputType type)
        {
            if (!Object.Equals(_autoGraphIOType, type))
            {
                _autoGraphIOType = type;
                OnPropertyChanged(new PropertyChangedEventArgs("AutoGraphIOType", type));
            }
        }

        public void SetAdditionallySupportedIOTypes(EWellKnownInputType[] types)
        {
            // Arrays are compared by content, so passing a new array with the same types raises no
            // event.
            if (!LumosTools.EqualsContent(types, _additionallySupportedIOTypes))
            {
                _additionallySupportedIOTypes = types;
                OnPropertyChanged(new PropertyChangedEventArgs("AdditionallySupportedIOTypes", null));
            }
        }

        public void SetMin(Object min)
        {
            if (!Object.Equals(_min, min))
            {
                _min = min;
                OnPropertyChanged(new PropertyChangedEventArgs("Min", min));
            }
        }

        public void SetMax(Object max)
        {
            if (!Object.Equals(_max, max))
            {
                _max = max;
                OnPropertyChanged(new PropertyChangedEventArgs("Max", max));
            }
        }

        public bool AddUsingSession(String sessionName)
        {
            return _usingSessions.Add(sessionName);
        }

        public bool RemoveUsingSession(String sessionName)
        {
            return _usingSessions.Remove(sessionName);
        }

        public IEnumerable<string> UsingSessions
        {
            get { return _usingSessions; }
        }

        protected override void OnValueProduced(object value, String sourceSession = null)
        {
            // The last session that set a value takes precedence; the caller's session is used
            // only while no value has been set through SetCurrentValue.
            base.OnValueProduced(value, LastUsedSession ?? sourceSession);
        }
    }
}
