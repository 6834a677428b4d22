using System;

namespace org.symefen.lumos.Kernel.Naming {
    /// <summary>
    /// Tells that a parameter of an object changed; NewValue is its new value.
    /// </summary>
    [Serializable]
    public class ParameterChangedEventArgs : PropertyChangedEventArgs {
        public ParameterChangedEventArgs(string propertyName, object parameter, object newValue) : base(propertyName, newValue) {
            Parameter = parameter;
        }

        /// <summary>
        /// The parameter (or its name) that changed.
        /// </summary>
        public object Parameter { get; private set; }
    }
}
