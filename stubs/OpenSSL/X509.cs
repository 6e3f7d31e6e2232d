// Stand-in for OpenSSL.NET's OpenSSL.X509 namespace, which the library only names in using lines.
namespace OpenSSL.X509
{
	internal class X509Certificate
	{
	}
}
