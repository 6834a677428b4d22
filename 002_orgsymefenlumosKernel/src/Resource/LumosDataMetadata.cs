using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Describes a data resource (e.g. a DDF or an image) found in the project or the storage.
    /// Equal when the names are equal.
    /// </summary>
    [Serializable]
    public class LumosDataMetadata {
        public LumosDataMetadata(string name, DateTime changeDate, long? fileSize) {
            Name = name;
            ChangeDate = changeDate;
            FileSize = fileSize;
        }

        public string Name { get; private set; }
        public DateTime ChangeDate { get; private set; }
        public long? FileSize { get; private set; }
        /// <summary>
        /// True when the resource comes from the project.
        /// </summary>
        public bool IsProjectFile { get; set; }
        /// <summary>
        /// True for a DDF of the user's own DDF folder.
        /// </summary>
        public bool IsUserDDF { get; set; }

        public static LumosDataMetadata FromResourceMetadata(LumosResourceMetadata meta, bool isProjectFile) {
            return new LumosDataMetadata(meta.Name, meta.ChangeDate ?? DateTime.MinValue, meta.FileSize) { IsProjectFile = isProjectFile };
        }

        public override bool Equals(object obj) {
            LumosDataMetadata o = obj as LumosDataMetadata;
            return o != null && string.Equals(Name, o.Name);
        }

        public override int GetHashCode() {
            return (Name ?? string.Empty).GetHashCode();
        }

        public override string ToString() {
            return Name;
        }
    }
}
