/*
 * Supplies desktop hashing and thread-apartment checks through two small classes, and Install
 * stores one shared instance of each in ExternalManager's static properties, so Install must run
 * before those properties are read to get these implementations.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CloudStorageService.DesktopExtension
{
	public static class DesktopExtension
	{
		public static void Install()
		{
			ExternalManager.ExternalCryptographic = cryptographic;
            ExternalManager.ExternalThread=threadExternal;
		}

		private static readonly ICryptographicExternal cryptographic = new CryptographicExternal();
		private static readonly IThreadExternal threadExternal=new ThreadExternal();
	}

	class CryptographicExternal:ICryptographicExternal
	{
		public byte[] MD5(byte[] contentByte)
		{
			var md = new MD5CryptoServiceProvider();
			var content = md.ComputeHash(contentByte);
			return content;

		}

		public byte[] HMAC_MD5(byte[] contentByte)
		{
			// The input serves as the HMAC key and the message is empty, so the digest depends
			// only on the key bytes.
			var hMACMD5 = new HMACMD5 { Key = contentByte };
			var empty = new byte[0];
			var hMACMD5Result = hMACMD5.ComputeHash(empty);
			return hMACMD5Result;
		}


		public byte[] HMAC_SHA1(string sign, string secretKey)
		{
			var coder = Encoding.UTF8;
			// Both key and message are UTF-8 encoded before hashing.
			var md5 = new HMACSHA1(coder.GetBytes(secretKey));
			var array = coder.GetBytes(sign);
			var digest = md5.ComputeHash(array);
			return digest;
		}

		public byte[] SHA1(byte[] contentByte)
		{
			var sha = new SHA1CryptoServiceProvider();
			var shaResult = sha.ComputeHash(contentByte);
			return shaResult;
		}


		public byte[] SHA256(Stream fs)
		{
			var sha256 = new SHA256CryptoServiceProvider();
			// Hashes from the stream's current position to its end.
			return sha256.ComputeHash(fs);
		}
	}

	class ThreadExternal : IThreadExternal
	{
		public bool IsMTA
		{
			// STA or Unknown apartment states both yield false.
			get { return Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA; }
		}
	}
}
