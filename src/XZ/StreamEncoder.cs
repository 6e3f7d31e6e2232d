/*
 * Passes each Write through liblzma's encoder and copies every compressed chunk to the target as
 * soon as it appears, using one 4096-byte output buffer. The constructor starts the encoder at
 * preset 6 with CRC32 checks. Dispose then runs the finish action until liblzma reports the stream
 * end, and releases the encoder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CALDEZO.XZ
{
	// Write-only stream that compresses what is written to it into one .xz stream on the target,
	// through the system's liblzma. Disposing it ends the .xz stream and leaves the target open.
	public class StreamEncoder : Stream
	{
		/// <summary>
		/// These are values of liblzma's lzma_ret, lzma_action and lzma_check enums, and they must
		/// match the native library.
		/// </summary>
		private const int LZMA_OK = 0;
		private const int LZMA_STREAM_END = 1;
		private const int LZMA_RUN = 0;
		private const int LZMA_FINISH = 3;
		private const int LZMA_CHECK_CRC32 = 1;
		private const uint LZMA_PRESET_DEFAULT = 6;

		// lzma_stream of lzma/base.h
		[StructLayout(LayoutKind.Sequential)]
		private struct LzmaStream
		{
			public IntPtr NextIn;
			public UIntPtr AvailIn;
			public ulong TotalIn;
			public IntPtr NextOut;
			public UIntPtr AvailOut;
			public ulong TotalOut;
			public IntPtr Allocator;
			public IntPtr Internal;
			public IntPtr ReservedPtr1;
			public IntPtr ReservedPtr2;
			public IntPtr ReservedPtr3;
			public IntPtr ReservedPtr4;
			public ulong ReservedInt1;
			public ulong ReservedInt2;
			public UIntPtr ReservedInt3;
			public UIntPtr ReservedInt4;
			public int ReservedEnum1;
			public int ReservedEnum2;
		}

		[DllImport("liblzma.so.5")]
		private static extern int lzma_easy_encoder(ref LzmaStream strm, uint preset, int check);

		[DllImport("liblzma.so.5")]
		private static extern int lzma_code(ref LzmaStream strm, int action);

		[DllImport("liblzma.so.5")]
		private static extern void lzma_end(ref LzmaStream strm);

		private Stream target;
		/// <summary>
		/// The struct starts all zero, which is the state liblzma requires of a fresh lzma_stream
		/// before lzma_easy_encoder.
		/// </summary>
		private LzmaStream lzma;
		private byte[] buffer = new byte[4096];
		private bool finished;

		public StreamEncoder(Stream target)
		{
			this.target = target;
			int ret = lzma_easy_encoder(ref lzma, LZMA_PRESET_DEFAULT, LZMA_CHECK_CRC32);
			if (ret != LZMA_OK)
				throw new IOException("lzma_easy_encoder failed: " + ret);
		}

		public override bool CanRead {
			get {
				return false;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return !finished;
			}
		}

		public override long Length {
			get {
				throw new NotSupportedException();
			}
		}

		public override long Position {
			get {
				throw new NotSupportedException();
			}
			set {
				throw new NotSupportedException();
			}
		}

		public override void Write(byte[] data, int offset, int count)
		{
			Code(data, offset, count, LZMA_RUN);
		}

		/// <summary>
		/// This only flushes the target, so data the encoder still holds comes out only when
		/// Dispose finishes the stream.
		/// </summary>
		public override void Flush()
		{
			target.Flush();
		}

		public override int Read(byte[] data, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (!finished) {
				// The flag is set first so that a second Dispose, or one after a failed finish,
				// never calls into the ended encoder again; the finally block frees native memory
				// even when finishing throws.
				finished = true;
				try {
					Code(null, 0, 0, LZMA_FINISH);
				} finally {
					lzma_end(ref lzma);
				}
			}
			base.Dispose(disposing);
		}

		private unsafe void Code(byte[] data, int offset, int count, int action)
		{
			// Both arrays stay pinned while liblzma holds pointers into them. For the finish call
			// data is null, so the input is a null pointer with zero bytes available.
			fixed (byte* input = data, output = buffer) {
				lzma.NextIn = (IntPtr)(input + offset);
				lzma.AvailIn = (UIntPtr)count;
				int ret;
				// With the run action the loop repeats while input remains or the last round
				// filled the whole buffer, since more output may be pending; with the finish
				// action it repeats until the stream end. For example, a 10000-byte Write keeps
				// looping until AvailIn reaches zero and a round leaves room in the buffer.
				do {
					lzma.NextOut = (IntPtr)output;
					lzma.AvailOut = (UIntPtr)buffer.Length;
					ret = lzma_code(ref lzma, action);
					if (ret != LZMA_OK && ret != LZMA_STREAM_END)
						throw new IOException("lzma_code failed: " + ret);
					// Only the bytes produced in this round are written, which may be none.
					target.Write(buffer, 0, buffer.Length - (int)lzma.AvailOut);
				} while (ret != LZMA_STREAM_END && (action == LZMA_FINISH || lzma.AvailIn != UIntPtr.Zero || lzma.AvailOut == UIntPtr.Zero));
			}
		}
	}
}
