/*
 * Adapts delegate callbacks to a forward-only, non-seekable Stream for one relative path. The read
 * constructor and the write constructor each store one delegate and leave the other null, which
 * fixes CanRead and CanWrite for the life of the instance. Read and Write pass the path, plus the
 * current position or a copied slice, to that delegate and advance Position by the bytes moved.
 * Dispose hands the path to the dispose delegate.
 */
using System;
using System.IO;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Resource.Datastore
{
	internal class FileBackendResourceStream : Stream
	{
		public delegate void BackendDisposeDelegate(string relativePath);

		public delegate byte[] BackendReadDelegate(string relativePath, int offset, int length);

		public delegate void BackendWriteDelegate(string relativePath, byte[] data);

		private readonly BackendReadDelegate readDelegate;
		private readonly BackendWriteDelegate writeDelegate;
		private readonly BackendDisposeDelegate disposeDelegate;
		private readonly string relativePath;
		private long position = 0;
		/// <summary>
		/// Length is read from this holder, and SetLength and InternalLength are the two ways it
		/// gets set.
		/// </summary>
		private readonly WriteOnce<long> length = new WriteOnce<long>("Length", true, 0L);

		private FileBackendResourceStream(string relativePath, BackendDisposeDelegate dd)
		{
			this.relativePath = relativePath;
			this.disposeDelegate = dd;
		}

		public FileBackendResourceStream(string relativePath, BackendReadDelegate rd, BackendDisposeDelegate dd)
			: this(relativePath, dd)
		{
			readDelegate = rd;
			writeDelegate = null;
		}

		public FileBackendResourceStream(string relativePath, BackendWriteDelegate wd, BackendDisposeDelegate dd)
			: this(relativePath, dd)
		{
			writeDelegate = wd;
			readDelegate = null;
		}

		/// <summary>
		/// Runs the dispose delegate from the finalizer as well; the empty catch keeps any
		/// exception it throws from escaping on the finalizer thread.
		/// </summary>
		~FileBackendResourceStream()
		{
			try
			{
				Dispose(false);
			}
			catch {}
		}

		protected override void Dispose(bool disposing)
		{
			if(disposeDelegate != null)
				disposeDelegate(relativePath);

			// Set after the delegate call, so from here on Read and Write throw
			// ObjectDisposedException.
			IsDisposed = true;
			base.Dispose(disposing);
		}

		public bool IsDisposed { get; private set; }

		#region Stream Members

		public override bool CanRead { get { return readDelegate != null; } }

		public override bool CanSeek { get { return false; } }

		public override bool CanWrite { get { return writeDelegate != null; } }

		public override void Flush() {}

		public override long Length { get { return length.Value; } }

		public long InternalLength
		{
			get { return Length; }
			set { this.length.Value = value; }
		}

		public override long Position
		{
			get { return position; }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if(IsDisposed)
				throw new ObjectDisposedException(string.Empty);
			if(buffer == null)
				throw new ArgumentNullException("buffer");
			if(offset + count > buffer.Length)
				throw new ArgumentException();
			if(offset < 0 || count < 0)
				throw new ArgumentOutOfRangeException();

			if(readDelegate != null)
			{
				// The delegate may return fewer bytes than count, and Position moves by the
				// returned length: at position 0, count 10 with 4 bytes returned gives position 4
				// and a result of 4. Position is narrowed to int for the delegate.
				byte[] data = readDelegate(this.relativePath, (int)this.Position, count);
				position += data.Length;
				Array.Copy(data, 0, buffer, offset, data.Length);
				return data.Length;
			}

			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			this.InternalLength = value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if(IsDisposed)
				throw new ObjectDisposedException(string.Empty);
			if(buffer == null)
				throw new ArgumentNullException("buffer");
			if(offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException();
			if(offset < 0 || count < 0)
				throw new ArgumentOutOfRangeException();

			if(writeDelegate != null)
			{
				// Copies just the requested slice so the delegate gets an array of exactly count
				// bytes: a 100-byte buffer with offset 10 and count 20 passes buffer[10..29].
				var data = new byte[count];
				Array.Copy(buffer, offset, data, 0, data.Length);
				writeDelegate(relativePath, data);
				position += data.Length;
			}
			else
				throw new NotSupportedException();
		}
		#endregion
	}
}
