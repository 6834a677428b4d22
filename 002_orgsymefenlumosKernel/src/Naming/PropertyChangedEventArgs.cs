using System;

namespace org.symefen.lumos.Kernel.Naming {
    /// <summary>
    /// Tells which property of an object changed and its new value.
    /// </summary>
    [Serializable]
    public class PropertyChangedEventArgs : EventArgs {
        public PropertyChangedEventArgs(string propertyName) : this(propertyName, null) {
        }

        public PropertyChangedEventArgs(string propertyName, object newValue) {
            PropertyName = propertyName;
            NewValue = newValue;
        }

        public string PropertyName { get; private set; }
        public object NewValue { get; private set; }
    }
}
