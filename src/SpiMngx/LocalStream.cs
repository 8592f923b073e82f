/*
 * Read-only, seekable Stream over a local-memory block identified by a handle. The constructor
 * takes the handle and locks it. Reads and seeks then work on the locked address within length
 * bytes, and Close frees the handle with LocalFree. Detach instead unlocks the handle and returns
 * it without freeing it. GetCurrentPointer lets the plug-in wrappers pass the unread part straight
 * to native code.
 */
using System;
using System.IO;

namespace SpiMngx
{
	public sealed class LocalStream : Stream
	{
		private int m_position;
		private int m_length;
		private unsafe void* m_hLocal;
		private unsafe void* m_data;

		/// <summary>
		/// If Attach throws, the base Stream is disposed before the exception leaves the
		/// constructor.
		/// </summary>
		internal unsafe LocalStream(void* hLocal, int length)
		{
			m_position = 0;
			bool finished = false;
			try
			{
				Attach(new IntPtr(hLocal), length);
				finished = true;
			}
			finally
			{
				if (!finished) base.Dispose(true);
			}
		}

		internal unsafe IntPtr Attach(IntPtr hLocal, int length)
		{
			m_hLocal = hLocal.ToPointer();
			// m_data is the locked address that every read uses; m_hLocal is the handle that is
			// later freed.
			m_data = NativeMethods.LocalLock(m_hLocal);
			m_length = length;
			return new IntPtr(m_data);
		}

		/// <summary>
		/// m_hLocal is cleared first, so a later Close finds no handle and frees nothing. The
		/// returned handle now belongs to the caller, and it is zero if nothing was attached.
		/// </summary>
		public unsafe IntPtr Detach()
		{
			void* hLocal = m_hLocal;
			m_hLocal = null;
			if (hLocal != null) NativeMethods.LocalUnlock(hLocal);
			return new IntPtr(hLocal);
		}

		private unsafe void InternalClose()
		{
			if (m_hLocal != null)
			{
				NativeMethods.LocalFree(m_hLocal);
				m_hLocal = null;
			}
		}

		private void ReleaseLocal()
		{
			InternalClose();
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		public override long Length
		{
			get
			{
				return m_length;
			}
		}

		public override long Position
		{
			get
			{
				return m_position;
			}
			set
			{
				this.Seek(value, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Stream.Dispose calls Close. A using block therefore frees the handle here and does not
		/// go through Dispose(bool).
		/// </summary>
		public sealed override void Close()
		{
			InternalClose();
			System.GC.SuppressFinalize(this);
		}

		public sealed override void Flush()
		{
		}

		public sealed override unsafe int ReadByte()
		{
			byte* data = (byte*)m_data;
			if (m_position < m_length)
			{
				return data[m_position++];
			}
			else
			{
				return -1;
			}
		}

		public sealed override unsafe int Read(byte[] buffer, int offset, int count)
		{
			// Reads from the position as ReadByte does: fewer bytes near the end, 0 at the end.
			int n = Math.Max(0, Math.Min(count, m_length - m_position));
			System.Runtime.InteropServices.Marshal.Copy(new IntPtr((byte*)m_data + m_position), buffer, offset, n);
			m_position += n;
			return n;
		}

		/// <summary>
		/// Offsets that do not fit in an int are rejected. With length 100 and position 40,
		/// Seek(-10, Current) moves to 30, Seek(0, End) moves to 100, and Seek(5, End) throws.
		/// </summary>
		public sealed override long Seek(long offset, SeekOrigin origin)
		{
			int newPos = (int)offset;
			if (newPos != offset) throw new IOException();
			int position = m_position;

			switch (origin)
			{
			case SeekOrigin.Begin:
				position = newPos;
				break;

			case SeekOrigin.Current:
				position += newPos;
				break;

			case SeekOrigin.End:
				position = m_length + newPos;
				break;
			}

			// Moving before the start or past the end is rejected, and the position stays where it was.
			if (position < 0 || position > m_length) throw new IOException();
			m_position = position;
			return m_position;
		}

		public sealed override void SetLength(long value)
		{
			throw new System.NotSupportedException ();
		}

		public sealed override void Write(byte[] buffer, int offset, int count)
		{
			throw new System.NotSupportedException ();
		}

		public unsafe IntPtr GetPointer()
		{
			return new IntPtr(m_data);
		}

		/// <summary>
		/// Points m_position bytes past the locked start. The position itself does not change, so
		/// native code reading from here does not advance the stream.
		/// </summary>
		public unsafe IntPtr GetCurrentPointer()
		{
			return new IntPtr(((byte*)m_data) + m_position);
		}

		protected sealed override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseLocal();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
