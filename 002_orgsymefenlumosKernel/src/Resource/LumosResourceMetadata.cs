using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Names a resource and tells whether its content is a managed tree or plain bytes.
    /// </summary>
    [Serializable]
    public class LumosResourceMetadata {
        public LumosResourceMetadata(string name) : this(name, ELumosResourceType.GENERIC_BYTE_ARRAY) {
        }

        public LumosResourceMetadata(string name, ELumosResourceType type) {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public ELumosResourceType Type { get; private set; }
        /// <summary>
        /// True when the user imported the resource.
        /// </summary>
        public bool UserImported { get; set; }
        public DateTime? ChangeDate { get; set; }
        public long? FileSize { get; set; }

        public override bool Equals(object obj) {
            LumosResourceMetadata o = obj as LumosResourceMetadata;
            return o != null && Name == o.Name && Type == o.Type;
        }

        public override int GetHashCode() {
            return (Name ?? string.Empty).GetHashCode() ^ Type.GetHashCode();
        }

        public override string ToString() {
            return Name;
        }
    }
}
