/*
 * Exposes a managed System.IO.Stream to COM callers through the IStream interface by forwarding
 * each call to the wrapped stream. Reads, writes, seeks, resizing and commits map directly onto
 * the managed stream's methods. Optional out-pointers receive counts or positions through Marshal
 * writes only when they are non-zero. Revert, region locking and Clone throw
 * NotSupportedException. Stat builds its STATSTG from the stream's length and its read and write
 * capabilities.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
namespace SolbeVex.Common.IO.Streams {
	public class ManagedStreamWrapper : IStream {
		/// <summary>
		/// COM seek origin codes that Seek translates into SeekOrigin values.
		/// </summary>
		private const int STREAM_SEEK_SET = 0;
		private const int STREAM_SEEK_CUR = 1;
		private const int STREAM_SEEK_END = 2;
		/// <summary>
		/// Access-mode values that Stat reports in grfMode.
		/// </summary>
		private const int STGM_READ = 0x00000000;
		private const int STGM_WRITE = 0x00000001;
		private const int STGM_READWRITE = 0x00000002;
        private const int STGTY_STREAM = 2;

		private System.IO.Stream baseStream;

		public ManagedStreamWrapper(System.IO.Stream stream) {
			if (stream == null) {
				throw new System.ArgumentNullException("stream");
			}

			this.baseStream = stream;
		}
		public void Read(byte[] pv, int cb, System.IntPtr pcbRead) {
			var bytesRead = this.baseStream.Read(pv, 0, cb);

			// A zero pointer means the caller does not want the count, so nothing is written.
			if (pcbRead != System.IntPtr.Zero) {
				Marshal.WriteInt32(pcbRead, bytesRead);
			}
		}

		public void Write(byte[] pv, int cb, System.IntPtr pcbWritten) {
			this.baseStream.Write(pv, 0, cb);

			if (pcbWritten != System.IntPtr.Zero) {
				// The count reported is cb, since Stream.Write returns no count of its own.
				Marshal.WriteInt32(pcbWritten, cb);
			}
		}

		public void Seek(long dlibMove, int dwOrigin, System.IntPtr plibNewPosition) {
			SeekOrigin origin;

			switch (dwOrigin) {
				case STREAM_SEEK_SET:
					origin = SeekOrigin.Begin;
					break;
				case STREAM_SEEK_CUR:
					origin = SeekOrigin.Current;
					break;
				case STREAM_SEEK_END:
					origin = SeekOrigin.End;
					break;
				default:
					// Any origin other than 0, 1 or 2 is rejected before the stream is touched.
					throw new ArgumentOutOfRangeException("dwOrigin");
			}

			var position = this.baseStream.Seek(dlibMove, origin);

			if (plibNewPosition != System.IntPtr.Zero) {
				Marshal.WriteInt64(plibNewPosition, position);
			}
		}

		public void SetSize(long libNewSize) {
			this.baseStream.SetLength(libNewSize);
		}

		public void CopyTo(IStream pstm, long cb, System.IntPtr pcbRead, System.IntPtr pcbWritten) {
			var buffer = new byte[4096];
			long totalBytesRead = 0;

			// Copies in chunks of at most 4096 bytes. For example, cb = 10000 reads 4096, 4096,
			// then 1808. A zero-byte read ends the loop early at end of stream.
			while (totalBytesRead < cb) {
				var bytesRead = this.baseStream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - totalBytesRead));

				if (bytesRead == 0) {
					break;
				}

				pstm.Write(buffer, bytesRead, System.IntPtr.Zero);
				totalBytesRead += bytesRead;
			}

			if (System.IntPtr.Zero != pcbRead) {
				Marshal.WriteInt64(pcbRead, totalBytesRead);
			}

			if (System.IntPtr.Zero != pcbWritten) {
				// Both out-values receive the bytes read, because each chunk is passed to
				// pstm.Write in full.
				Marshal.WriteInt64(pcbWritten, totalBytesRead);
			}
		}

		public void Commit(int grfCommitFlags) {
			this.baseStream.Flush();
		}

		public void Revert() {
			throw new System.NotSupportedException();
		}

		public void LockRegion(long libOffset, long cb, int dwLockType) {
			throw new System.NotSupportedException();
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType) {
			throw new System.NotSupportedException();
		}

		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) {
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG {
				type = STGTY_STREAM,
				cbSize = this.baseStream.Length
			};


			// Read-write is checked first. A stream that can neither read nor write gets an
			// IOException.
			if (this.baseStream.CanRead && this.baseStream.CanWrite) {
				pstatstg.grfMode = STGM_READWRITE;
				return;
			}

			if (this.baseStream.CanWrite) {
				pstatstg.grfMode = STGM_WRITE;
				return;
			}

            if(this.baseStream.CanRead)
            {
                pstatstg.grfMode = STGM_READ;
                return;
            }
            
            throw new IOException();
		}

		public void Clone(out IStream ppstm) {
			ppstm = null;
			throw new System.NotSupportedException();
		}
	}
}
