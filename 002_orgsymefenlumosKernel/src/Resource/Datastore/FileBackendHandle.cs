using System;
using System.IO;

namespace org.symefen.lumos.Kernel.Resource.Datastore
{
    class FileBackendHandle : IBackendHandle
    {
        private readonly Stream stream;
        private readonly EResourceType type;
        private readonly FileBackendDatastore parent;
        private readonly String relativePath;
        private readonly EResourceAccess access;
        private int position = 0;
        private readonly LumosResourceMetadata name;


        public FileBackendHandle(EResourceType type, LumosResourceMetadata name, Stream stream, FileBackendDatastore parent, String relativePath, EResourceAccess access)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            this.stream = stream;
            this.type = type;
            this.parent = parent;
            this.relativePath = relativePath;
            this.access = access;
            this.name = name;
        }

        /// <summary>
        /// Type of the stream
        /// </summary>
        public EResourceType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Name of the resource
        /// </summary>
        public LumosResourceMetadata Name
        {
            get { return name; }
        }

        /// <summary>
        /// True if the stream supports reading
        /// </summary>
        public bool CanRead
        {
            get { return access == EResourceAccess.READ; }
        }


        /// <summary>
        /// true if the stream supports writing
        /// </summary>
        public bool CanWrite
        {
            get { return access == EResourceAccess.WRITE; }
        }

        /// <summary>
        /// Current read or write position in the stream
        /// </summary>
        public int Position
        {
            get { return position; }
        }

        /// <summary>
        /// Write any datatype starting at the current read/write position 
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
            this.position += data.Length;
        }

        /// <summary>
        /// Read data. May return less that desired data on EOFError. To be sure read a second time.
        /// </summary>
        /// <param name="length">request data length</param>
        /// <returns></returns>
        public byte[] Read(int length)
        {
            byte[] data = new byte[length];
            length = stream.Read(data, 0, data.Length);
            this.position += length;
            if (length != data.Length)
                Array.Resize<byte>(ref data, length);
            return data;
        }

        public void Dispose()
        {
            stream.Close();
            stream.Dispose();
        }
    }
}
