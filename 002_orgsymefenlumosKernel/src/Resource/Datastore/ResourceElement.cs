using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Resource.Datastore
{
    class ResourceElement
    {
        private readonly String relativePath;
        private readonly List<byte[]> data = new List<byte[]>();
        private String serializedPath = null;
        private int serializedBytes = 0;
        private int contentOffset = 0;
        private EResourceElementState state = EResourceElementState.NEW;
        private IBackendHandle backendHandle = null;

        public ResourceElement(String relativePath)
        {
            this.relativePath = relativePath;
        }

        /// <summary>
        /// get the relative path wich makes this resource instance unique
        /// </summary>
        public String RelativePath
        {
            get { return relativePath; }
        }

        /// <summary>
        /// get the last time in witch a resource was used
        /// </summary>
        public DateTime LastUsage { get; private set; }

        /// <summary>
        /// get or set the last time this resource was changed
        /// </summary>
        public DateTime Changed { get; set; }

        /// <summary>
        /// true if this instance should keep content in ram
        /// </summary>
        public Boolean KeepInRAM { get; set; }

        /// <summary>
        /// true if the resource is finalized
        /// </summary>
        public Boolean IsFinalized
        {
            get { return ((State & EResourceElementState.FINALIZED) == EResourceElementState.FINALIZED); }
        }

        /// <summary>
        /// true if the resource is in an serialized state 
        /// </summary>
        public Boolean IsSerialized
        {
            get { return ((State & EResourceElementState.SERIALIZED) == EResourceElementState.SERIALIZED); }
        }

        /// <summary>
        /// get or set the internal state of the instance
        /// </summary>
        public EResourceElementState State
        {
            get { return this.state; }
            set { this.state = value; }
        }

        /// <summary>
        /// Return amount of bytes serialized into file
        /// </summary>
        public int SerializedBytes
        {
            get { return this.serializedBytes; }
            private set { this.serializedBytes = value; }
        }

        /// <summary>
        /// Returns the offset off content inside the stream
        /// </summary>
        public int ContentOffset
        {
            get { return this.contentOffset; }
            private set { this.contentOffset = value; }
        }

        /// <summary>
        /// Adds an blob witch contains data, Add content inside content stream in memory
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="deserialize"></param>
        public void AddBytes(byte[] bytes, Boolean deserialize)
        {
            this.LastUsage = DateTime.Now;

            if (this.IsFinalized && !deserialize)
                throw new InvalidOperationException();

            lock (this.data)
            {
                if (deserialize) this.ContentOffset = 0; // Reset offset when serializing with KeepInRam
                this.data.Add(bytes);
            }
        }

        /// <summary>
        /// Clear all memory in RAM and reset Serialized bytes to amounts of deserialized content
        /// </summary>
        /// <param name="serialized"></param>
        public void ClearBytes(Int32 serialized)
        {
            lock (this.data)
            {
                this.data.Clear();
                this.data.TrimExcess();
                this.SerializedBytes = serialized;
                this.ContentOffset = serialized;
            }
        }

        /// <summary>
        /// Read the bytes from stored in blobs
        /// </summary>
        /// <returns></returns>
        public byte[] ReadBytes(int offset, int length)
        {
            this.LastUsage = DateTime.Now;

            lock (this.data)
            {
                if (this.data.Count == 0)
                    return new byte[0];

                // DS operates with full offset, so normalize to local offset
                offset -= ContentOffset;
                if (offset < 0)
                    throw new Exceptions.KernelPanicException("Offset is < 0! This should not happen!");

                int blobIndex = 0,    // Index of current blob
                    blobOffset = 0,   // Index of byte written within current blob
                    innerOffset = offset;
                while (blobIndex < this.data.Count - 1)
                {
                    if (innerOffset < blobOffset + this.data[blobIndex].Length)
                        break;
                    blobOffset += this.data[blobIndex].Length;
                    blobIndex++;
                }

                innerOffset = offset - blobOffset;

                // Size available in current blob
                int blobSize = this.data[blobIndex].Length - innerOffset;

                // Check how many blobs are necessary to read the request length
                int addBlobIndex = 1, blobMax = 0;
                while (blobIndex + addBlobIndex < this.data.Count)
                {
                    if (blobMax + blobSize >= length)
                        break;
                    blobMax += this.data[blobIndex + addBlobIndex++].Length;
                }

                length = Math.Min(length, blobSize + blobMax);

                // Return reference to blob when all requested data is inside one blob
                if (blobOffset == offset && length == this.data[blobIndex].Length)
                    return this.data[blobIndex];

                // Otherwise need to new allocate memory and copy over all 
                // requested data from blobs
                var bytes = new byte[length];
                int byteIndex = 0;
                while (byteIndex < bytes.Length)
                {
                    for (int j = innerOffset; j < this.data[blobIndex].Length && byteIndex < bytes.Length; )
                        bytes[byteIndex++] = this.data[blobIndex][j++];
                    blobIndex++;
                    innerOffset = 0;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Return the real size of the data in memory
        /// </summary>
        public long InternalLength
        {
            get
            {
                lock (this.data)
                {
                    return (from c in this.data select (long)c.Length).Sum();
                }
            }
        }

        /// <summary>
        /// Gets or sets the serialized path of file
        /// </summary>
        public String SerializedPath
        {
            get { return this.serializedPath; }
            set { this.serializedPath = value; }
        }

        /// <summary>
        /// Gets or sets the backend handle of this resource
        /// </summary>
        public IBackendHandle Handle
        {
            get { return this.backendHandle; }
            set { this.backendHandle = value; }
        }

        /// <summary>
        /// close content for writing into file
        /// </summary>
        public void Close()
        {
            this.State |= EResourceElementState.FINALIZED;
        }
    }
}
