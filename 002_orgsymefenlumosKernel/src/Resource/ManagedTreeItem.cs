using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// A node of the kernel's saved data: a name, named typed values and child nodes.
    /// Xml2ManagedTreeConverter writes it to XML and reads it back.
    /// </summary>
    [Serializable]
    public class ManagedTreeItem {
        private readonly List<ManagedTreeItem> children = new List<ManagedTreeItem>();
        private readonly List<string> valueNames = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ManagedTreeItem(string name) {
            if (name == null) throw new ArgumentNullException("name");
            Name = name;
        }

        public string Name { get; set; }

        public ManagedTreeItem Parent { get; private set; }

        public ReadOnlyCollection<ManagedTreeItem> Children {
            get { return children.AsReadOnly(); }
        }

        /// <summary>
        /// The names of the values, in the order they were first set.
        /// </summary>
        public ReadOnlyCollection<string> ValueNames {
            get { return valueNames.AsReadOnly(); }
        }

        public void AddChild(ManagedTreeItem child) {
            if (child == null) throw new ArgumentNullException("child");
            child.Parent = this;
            children.Add(child);
        }

        public void AddChildren(IEnumerable<ManagedTreeItem> items) {
            if (items == null) return;
            foreach (ManagedTreeItem c in items.ToList())
                AddChild(c);
        }

        public bool RemoveChild(ManagedTreeItem child) {
            if (child == null || !children.Remove(child)) return false;
            child.Parent = null;
            return true;
        }

        /// <summary>
        /// The first child with that name, or null.
        /// </summary>
        public ManagedTreeItem GetChild(string name) {
            return children.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// All children with that name.
        /// </summary>
        public ManagedTreeItem[] GetChildren(string name) {
            return children.Where(c => c.Name == name).ToArray();
        }

        public void RemoveAllChildren() {
            foreach (ManagedTreeItem c in children) c.Parent = null;
            children.Clear();
        }

        /// <summary>
        /// The values as name/value pairs, in the order they were first set.
        /// </summary>
        public IEnumerable<Pair<string, object>> Attributes {
            get { return valueNames.Select(n => new Pair<string, object>(n, values[n])).ToList(); }
        }

        public void setValue<T>(string name, T value) {
            if (name == null) throw new ArgumentNullException("name");
            if (!values.ContainsKey(name)) valueNames.Add(name);
            values[name] = value;
        }

        /// <summary>
        /// True when a value with that name exists and is a T (null counts for reference types).
        /// </summary>
        public bool hasValue<T>(string name) {
            object v;
            if (name == null || !values.TryGetValue(name, out v)) return false;
            return v is T || (v == null && default(T) == null);
        }

        /// <summary>
        /// The value with that name, or default(T) when there is none or it is not a T.
        /// </summary>
        public T getValue<T>(string name) {
            object v;
            if (name == null || !values.TryGetValue(name, out v) || !(v is T)) return default(T);
            return (T)v;
        }

        public object getValue(string name) {
            return getValue<object>(name);
        }

        public T getValueOrDefault<T>(string name, T defaultValue) {
            return hasValue<T>(name) ? getValue<T>(name) : defaultValue;
        }

        public bool removeValue(string name) {
            if (name == null || !values.Remove(name)) return false;
            valueNames.Remove(name);
            return true;
        }

        /// <summary>
        /// A deep copy; values are shared.
        /// </summary>
        public ManagedTreeItem Clone() {
            ManagedTreeItem copy = new ManagedTreeItem(Name);
            foreach (string n in valueNames) copy.setValue(n, values[n]);
            foreach (ManagedTreeItem c in children) copy.AddChild(c.Clone());
            return copy;
        }

        public override string ToString() {
            return Name;
        }
    }
}
