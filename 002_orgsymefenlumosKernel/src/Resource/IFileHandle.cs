using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// An open resource, read or written in blocks.
    /// </summary>
    public interface IFileHandle : IDisposable {
        EResourceType Type { get; }
        LumosResourceMetadata Name { get; }
        string Handle { get; }
        EResourceAccess Access { get; }

        void Write(byte[] data);
        /// <summary>
        /// Returns up to length bytes; an empty array at the end.
        /// </summary>
        byte[] Read(int length);
    }
}
