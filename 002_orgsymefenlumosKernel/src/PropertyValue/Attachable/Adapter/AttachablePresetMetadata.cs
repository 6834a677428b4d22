using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// Metadata of a saved attachable preset: the attachable it is made from plus the ID of the
    /// stored parameter bag. DisplayName can be changed and is not part of equality.
    /// </summary>
    [Serializable]
    public class AttachablePresetMetadata : AttachableMetadata
    {
        private readonly string savedID;

        public AttachablePresetMetadata(string name, string type, string groupName, string imageFile, string savedID, int cardinality)
            : base(name, type, groupName, imageFile, cardinality)
        {
            this.savedID = savedID;
            DisplayName = name;
        }

        public string SavedID => savedID;

        public string DisplayName { get; set; }

        public override bool Equals(AttachableMetadata other)
        {
            return base.Equals(other) && Equals(savedID, ((AttachablePresetMetadata)other).savedID);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return base.GetHashCode() * 397 ^ (savedID != null ? savedID.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
