/*
 * Reads a library container file. The constructor derives a key, checks the text header and the
 * separator markers, decrypts a header that lists the stored entries, and compares the real file
 * length with the length the header implies. Entries lie back to back right after the header
 * block, so each start position is a running total of the stored lengths before it. GetImageStream
 * later reopens the file, reads one entry, decrypts it with the same Twofish CBC setup and checks
 * its optional MD5 checksum. Only versions 1.2 and 1.3 are read; any other header throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace LANTAVIA
{
	public class LibraryFile
	{
		const string Lib_Version_10 = @"AMAYzing FileCompact V1.0.0";
		const string Lib_Version_11 = @"AMAYzing Library File V1.1";
		const string Lib_Version_12 = @"AMAYzing Library File V1.2";
		const string Lib_Version_13 = @"AMAYzing Library File V1.3";

		/// <summary>
		/// Filled once by ProcessHeaderData in header order; GetFiles filters it by FileNumber.
		/// </summary>
		List<FileEntry> Files = new List<FileEntry>();

		/// <summary>
		/// DataStartPosition must be set before ProcessHeaderData runs, because entry offsets are
		/// counted from it.
		/// </summary>
		long ExpectedFileSize, DataStartPosition;

		string filename = "";
		/// <summary>
		/// Hex MD5 digest of k, set in OpenFile; its ASCII bytes are the Twofish key in
		/// DecryptBytes.
		/// </summary>
		string key = "";
		byte[] k;

		public LibraryFile(string Filename)
		{
			filename = Filename;
			k = Encoding.ASCII.GetBytes("LIBRARY_KEY_PLACEHOLDER");
			// Parsing happens here, so an unreadable or inconsistent file makes the constructor
			// throw.
			OpenFile();
		}

		public List<FileEntry> GetFiles(int filenumber)
		{
			// Returns a new list, which is empty when no entry has that number.
			return Files.FindAll(x => x.FileNumber == filenumber);
		}

		private void OpenFile()
		{
			// Calculate Secret Key
			using (MD5 md5 = MD5.Create())
			{
				key = Utilities.ByteToHex(md5.ComputeHash(k));
			}

			// Open File
			using (BinaryReader br = new BinaryReader(new FileStream(this.filename, FileMode.Open, FileAccess.Read)))
			{
				byte[] buffer = new byte[128];
				br.Read(buffer, 0, 128);

				string header = System.Text.Encoding.ASCII.GetString(buffer);
				if (header.StartsWith(Lib_Version_10))
					throw new Exception("This version of Library file (Lib_Version_10) is not yet supported");

				if (header.StartsWith(Lib_Version_11))
					throw new Exception("This version of Library file (Lib_Version_11) is not yet supported");

				// Both versions share one layout; the seek uses the 1.3 string's length, which
				// equals that of the 1.2 string.
				if (header.StartsWith(Lib_Version_12) || header.StartsWith(Lib_Version_13))
				{
					// Look for and verify length of Header Block
					br.BaseStream.Seek(Lib_Version_13.Length, SeekOrigin.Begin);
					if (br.ReadByte() != 0x1A)
						throw new Exception("EOF not found");

					if (br.ReadByte() != '|')
						throw new Exception("File Marker 1 not found");

					// Now we read the header
					int headerLength = br.ReadInt32();
					if (br.ReadByte() != '|')
						throw new Exception("File Marker 2 not found");

					// The length comes from the file; ReadBytes returns fewer bytes if the stream
					// ends first.
					buffer = br.ReadBytes(headerLength);
					if (br.ReadByte() != '|')
						throw new Exception("File Marker 3 not found");

					// The stream now sits just past marker 3, where the first entry's data begins.
					DataStartPosition = br.BaseStream.Position;

					ProcessHeaderData(DecryptString(buffer));

					var fileInfo = new FileInfo(this.filename);
					// ExpectedFileSize is DataStartPosition plus every StoredLength, so any
					// difference means the header and data disagree.
					if (fileInfo.Length > this.ExpectedFileSize)
						throw new Exception("LibraryFile is bigger than expected!");

					if (fileInfo.Length < this.ExpectedFileSize)
						throw new Exception("LibraryFile is shorter than expected!");

				}
				else
					throw new Exception("Unknown File type");
			}
		}

		public MemoryStream GetImageStream(FileEntry f)
		{
			using (MD5 md5 = MD5.Create())
			using (BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
			{
				// Extract From File
				br.BaseStream.Seek(f.StartPosition, SeekOrigin.Begin);
				// StoredLength is the encrypted size; the returned data has the length recorded
				// inside the decrypted block.
				byte[] data = br.ReadBytes(f.StoredLength);

				// Decrypt
				data = DecryptBytes(data);

				// Validate
				if (f.ChkSum != null && f.ChkSum.Length > 0 && Utilities.ByteToHex(md5.ComputeHash(data)) != f.ChkSum)
					throw new Exception("File fails Chksum test");

				// The caller owns the returned stream; the file itself is closed when this method
				// returns.
				return new MemoryStream(data);
			}
		}

		private void ProcessHeaderData(string data)
		{
			// Parse the header
			long p = DataStartPosition;
			// Entries are separated by '|' and fields by ','; for example "1A.jpg,500,480,ABCD"
			// gives FileNumber 26, extension jpg, StoredLength 500 and FileSize 480.
			foreach (string s in data.Split(new char[] { '|' }))
			{
				// Blank pieces, such as the one after a trailing '|', are skipped.
				if (s.Trim().Length == 0)
					continue;
				string[] d = s.Split(',');
				FileEntry f = new FileEntry() { StoredName = d[0] };

				string[] dd = f.StoredName.Split('.');
				f.Extention = dd[1];
				// The part before the dot is parsed as hex, so all entries with the same prefix
				// share a FileNumber; a name without a dot throws on dd[1].
				f.FileNumber = int.Parse(dd[0], System.Globalization.NumberStyles.HexNumber);

				f.StoredLength = System.Convert.ToInt32(d[1]);
				// Size and checksum are optional; without a checksum, GetImageStream skips
				// validation.
				if (d.Length >= 3)
					f.FileSize = System.Convert.ToInt32(d[2]);
				if (d.Length >= 4)
					f.ChkSum = d[3];

				// Offsets accumulate: with DataStartPosition 200 and lengths 500 then 300, the
				// entries start at 200 and 700, and ExpectedFileSize becomes 1000.
				f.StartPosition = p;
				Files.Add(f);
				p += f.StoredLength;
			}

			ExpectedFileSize = p;
		}

		private string DecryptString(Byte[] bits)
		{
			return Encoding.ASCII.GetString(DecryptBytes(bits));
		}

		private byte[] DecryptBytes(byte[] bits)
		{
			// Init Cypher
			var cipher = new BufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
			KeyParameter keyParam = new KeyParameter(System.Text.Encoding.ASCII.GetBytes(key));
			cipher.Init(false, keyParam);

			// Decrypt
			byte[] outputBytes = new byte[bits.Length];
			// BufferedBlockCipher adds no padding handling, so the input must be whole 16-byte
			// Twofish blocks or DoFinal throws.
			int length = cipher.ProcessBytes(bits, 0, bits.Length, outputBytes, 0);
			length += cipher.DoFinal(outputBytes, length);

			// Truncate
			int dataLength = BitConverter.ToInt32(outputBytes, 8);
			byte[] output = new byte[dataLength];
			Array.Copy(outputBytes, 12, output, 0, dataLength);
			return output;
		}
	}
}
