using System.IO;
using System.Security.Cryptography;

namespace LANTAVIA.IO
{
	public static class Checksums
	{
		/// <summary>
		/// The SHA-256 of a file as lower-case hex, as RemoteFile's lists hold it.
		/// </summary>
		public static string GenerateSHA256(string filename)
		{
			using (SHA256 sha = SHA256.Create())
			using (FileStream fs = File.OpenRead(filename))
			{
				return Utilities.ByteToHex(sha.ComputeHash(fs)).ToLowerInvariant();
			}
		}
	}
}
