using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Parameter values for an attachable (Source), e.g. the values of a saved preset. Names keep
    /// the order in which they were first set.
    /// </summary>
    [Serializable]
    public class AttachableParameterBag
    {
        private readonly AttachableMetadata source;
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public AttachableParameterBag(AttachableMetadata source)
        {
            this.source = source;
        }

        public AttachableMetadata Source => source;

        public ReadOnlyCollection<string> Parameters => names.AsReadOnly();

        /// <summary>
        /// Returns null for a name that isn't set.
        /// </summary>
        public object GetParameter(string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        public void SetParameter(string name, object value)
        {
            if (!values.ContainsKey(name)) names.Add(name);
            values[name] = value;
        }
    }
}
