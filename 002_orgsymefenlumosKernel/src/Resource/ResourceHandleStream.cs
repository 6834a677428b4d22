/*
 * Adapts a resource manager file handle to a Stream that moves only forward, either reading or
 * writing. The constructor opens the handle once. Read pulls chunks from it into a pending buffer
 * and hands them out across calls, Write passes each slice straight through, and disposing the
 * stream disposes the handle.
 */
using System;
using System.IO;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// A stream that reads or writes a stored resource through a file handle of the resource
    /// manager; only forward reading or writing.
    /// </summary>
    public class ResourceHandleStream : Stream {
        private readonly IFileHandle handle;
        private readonly bool write;
        /// <summary>
        /// Bytes fetched from the handle but not yet returned; pendingOffset marks the next unread
        /// one. Starting empty makes the first Read fetch.
        /// </summary>
        private byte[] pending = new byte[0];
        private int pendingOffset;
        private long position;

        public ResourceHandleStream(IResourceManager manager, LumosResourceMetadata name, EResourceType type, EResourceAccess access) {
            // A stream opened with write access only writes: CanRead is false even when the read
            // flag is set as well.
            write = (access & EResourceAccess.WRITE) != 0;
            handle = manager.openFileHandle(access, type, name);
            if (handle == null) throw new FileNotFoundException("Resource not found", name.Name);
        }

        public override bool CanRead {
            get { return !write; }
        }

        public override bool CanSeek {
            get { return false; }
        }

        public override bool CanWrite {
            get { return write; }
        }

        public override long Length {
            get { throw new NotSupportedException(); }
        }

        public override long Position {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            if (pendingOffset >= pending.Length) {
                // Asks for at least 4096 bytes. If the handle returns 4096, a caller reading 100
                // at a time is served 41 times from one fetch. An empty array from the handle ends
                // the stream.
                pending = handle.Read(Math.Max(count, 4096));
                pendingOffset = 0;
                if (pending.Length == 0) return 0;
            }
            int n = Math.Min(count, pending.Length - pendingOffset);
            Array.Copy(pending, pendingOffset, buffer, offset, n);
            pendingOffset += n;
            position += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) {
            // The handle takes a whole array, so the requested slice is copied out first.
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            handle.Write(data);
            position += count;
        }

        public override void Flush() {
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) handle.Dispose();
            base.Dispose(disposing);
        }
    }
}
