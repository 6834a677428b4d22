/*
 * Abstract base for input sources that keeps the current value and raises ValueProduced only when
 * a new value differs from the stored one. Subclasses set CurrentValue through the protected
 * setter. They can override the name and category through the hooks and raise PropertyChanged
 * themselves. Disposing drops every subscriber of both events.
 */
using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.src.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Base of input sources: holds ID, name and category, and raises ValueProduced whenever
    /// CurrentValue changes.
    /// </summary>
    public abstract class AbstractInputSource : LumosRemoteObject, IInputSource
    {
        public event EventHandler<ValueProducedEventArgs> ValueProduced;
        public event PropertyChangedEvent PropertyChanged;

        private readonly string _displayName;
        private readonly ParameterCategory _category;
        private object _currentValue;

        protected AbstractInputSource(string id, string displayName, ParameterCategory category)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));
            ID = id;
            _displayName = displayName;
            _category = category;
        }

        public string ID { get; }

        /// <summary>
        /// The hook wins; without one the name given at construction is used.
        /// </summary>
        public string DisplayName => DisplayNameHook() ?? _displayName;

        /// <summary>
        /// A null from CategoryHook falls back to the category given at construction, so a subclass
        /// can override it per call.
        /// </summary>
        public ParameterCategory Category => CategoryHook() ?? _category;

        public object CurrentValue
        {
            get { return _currentValue; }
            protected set
            {
                // The static Equals copes with nulls and boxed values. Setting 5 twice raises one
                // event, and setting null over null raises none.
                if (Equals(_currentValue, value)) return;
                _currentValue = value;
                // The field is updated first, so handlers that read CurrentValue see the new
                // value. The session argument stays null here.
                OnValueProduced(value);
            }
        }

        public abstract EWellKnownInputType AutoGraphIOType { get; }

        public virtual EWellKnownInputType[] AdditionallySupportedIOTypes => null;

        public abstract object Min { get; }

        public abstract object Max { get; }

        protected virtual string DisplayNameHook()
        {
            return null;
        }

        protected virtual ParameterCategory CategoryHook()
        {
            return null;
        }

        protected virtual void OnValueProduced(object value, string sourceSession = null)
        {
            ValueProduced?.Invoke(this, new ValueProducedEventArgs(this, value, sourceSession));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        protected override void DisposeHook(bool disposing)
        {
            // Clearing the handlers before the base dispose stops any later event from reaching
            // old subscribers.
            ValueProduced = null;
            PropertyChanged = null;
            base.DisposeHook(disposing);
        }

        public override string ToString()
        {
            return "InputSource: " + DisplayName;
        }
    }
}
