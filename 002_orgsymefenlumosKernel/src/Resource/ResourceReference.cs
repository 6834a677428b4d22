using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// A data resource used by the project; saving the project puts it into the project file.
    /// </summary>
    [Serializable]
    public class ResourceReference {
        public ResourceReference(EResourceDataType type, string name) : this(type, name, EResourceSource.FRONTEND_THEN_BACKEND) {
        }

        public ResourceReference(EResourceDataType type, string name, EResourceSource source) {
            Type = type;
            Name = name;
            Source = source;
        }

        public EResourceDataType Type { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// BACKEND_THEN_FRONTEND takes the stored copy even when the project holds one.
        /// </summary>
        public EResourceSource Source { get; private set; }

        public override bool Equals(object obj) {
            ResourceReference o = obj as ResourceReference;
            return o != null && Type == o.Type && Name == o.Name && Source == o.Source;
        }

        public override int GetHashCode() {
            return Type.GetHashCode() ^ (Name ?? string.Empty).GetHashCode() ^ Source.GetHashCode();
        }

        public override string ToString() {
            return Type + ": " + Name;
        }
    }
}
