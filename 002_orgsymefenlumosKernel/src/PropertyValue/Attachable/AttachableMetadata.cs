using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Describes an attachable a provider offers. It goes to the GUI and comes back with requests,
    /// so two instances with the same name, type and group are equal.
    /// </summary>
    [Serializable]
    public class AttachableMetadata : IEquatable<AttachableMetadata>
    {
        private readonly string name;
        private readonly string type;
        private readonly string groupName;
        private readonly string imageFile;
        private readonly int cardinality;

        /// <summary>
        /// For attachables without a cardinality (filters): it is -1.
        /// </summary>
        public AttachableMetadata(string name, string type, string groupName, string imageFile)
            : this(name, type, groupName, imageFile, -1)
        {
        }

        public AttachableMetadata(string name, string type, string groupName, string imageFile, int cardinality)
        {
            this.name = name;
            this.type = type;
            this.groupName = groupName;
            this.imageFile = imageFile;
            this.cardinality = cardinality;
        }

        public string Name => name;

        /// <summary>
        /// The attachable type name; it selects the provider.
        /// </summary>
        public string Type => type;

        public string GroupName => groupName;

        /// <summary>
        /// Resource name of the preview image.
        /// </summary>
        public string ImageFile => imageFile;

        public int Cardinality => cardinality;

        public bool SupportsAnimation { get; set; }

        /// <summary>
        /// True if the kernel can't run this attachable now (e.g. a requirement isn't met).
        /// </summary>
        public bool Disabled { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as AttachableMetadata);
        }

        public virtual bool Equals(AttachableMetadata other)
        {
            if (other == null || other.GetType() != GetType()) return false;
            return Equals(name, other.name) && Equals(type, other.type) && Equals(groupName, other.groupName);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = name != null ? name.GetHashCode() : 0;
                hash = hash * 397 ^ (type != null ? type.GetHashCode() : 0);
                return hash * 397 ^ (groupName != null ? groupName.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
