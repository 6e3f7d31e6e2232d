// Stand-in for OpenSSL.NET's OpenSSL.Core.BIO: a chain of memory, digest and null BIOs written through in order.
using System.IO;
using OpenSSL.Crypto;

namespace OpenSSL.Core
{
	public class BIO
	{
		private MemoryStream memory;
		private MessageDigestContext context;
		private BIO next;

		public static BIO MemoryBuffer()
		{
			BIO bio = new BIO();
			bio.memory = new MemoryStream();
			return bio;
		}

		public static BIO MessageDigest(MessageDigest digest)
		{
			BIO bio = new BIO();
			bio.context = new MessageDigestContext(digest);
			return bio;
		}

		public static BIO Null()
		{
			return new BIO();
		}

		public void Push(BIO bio)
		{
			if (next != null)
				next.Push(bio);
			else
				next = bio;
		}

		/// <summary>
		/// Unlike OpenSSL, memory and null BIOs here also pass writes on to the next BIO.
		/// </summary>
		public void Write(byte[] buf, int len)
		{
			if (memory != null)
				memory.Write(buf, 0, len);
			if (context != null)
				context.Update(buf, len);
			if (next != null)
				next.Write(buf, len);
		}

		public MessageDigestContext GetMessageDigestContext()
		{
			return context;
		}

		internal byte[] ToArray()
		{
			return memory.ToArray();
		}
	}
}
