/*
 * Describes an index file the program can fetch: a GUID identifying it on the update server, the
 * local name it extracts to in IndexesFolder, and its expected SHA-256 checksum. VerifyLocalFile
 * tells whether the local copy is present and matches. Download fetches a zip named by the GUID,
 * removes the old local file, extracts the zip into IndexesFolder and deletes the zip. IndexFiles
 * lists districts 1 to 12 and DemoFiles the demo data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using LANTAVIA.IO;

namespace LANTAVIA
{
	public class RemoteFile
	{
		public string Guid { get; private set; }
		public int DistrictID { get; private set; }
		public string CheckSum { get; private set; }
		public string LocalName { get; private set; }

		internal string LocalZipFile { get { return Environment.IndexesFolder + Guid; } }

		public RemoteFile(int districtId, string guid, string chk)
		{
			Guid = guid;
			DistrictID = districtId;
			// The district number is padded to two digits, so district 3 becomes "03.idx" and
			// district 12 becomes "12.idx".
			LocalName = DistrictID.ToString("00") + ".idx";
			CheckSum = chk;
		}

		/// <summary>
		/// Demo files take DistrictID 0, the same value MRUItem.LoadMRU uses to tell demo entries
		/// apart.
		/// </summary>
		public RemoteFile(string guid, string name, string checksum)
		{
			Guid = guid;
			DistrictID = 0;
			LocalName = name;
			CheckSum = checksum;
		}

		internal bool VerifyLocalFile()
		{
			FileInfo fileToTest = new FileInfo(Environment.IndexesFolder + LocalName);
			// The length check short-circuits before hashing, so an empty file fails without being
			// read; the hash is compared as an exact string against CheckSum.
			return (fileToTest.Exists && fileToTest.Length > 0 && Checksums.GenerateSHA256(fileToTest.FullName) == CheckSum);
		}

		internal void Download()
		{
			Environment.LogMessage("Downloading " + LandDistrict.GetName(DistrictID) + " Index...");

			using (WebClient wc = new WebClient())
				wc.DownloadFile(Environment.UpdateServerURL + "LANTAVIA.aspx?g=" + this.Guid, LocalZipFile);
			// The old file is removed first because ZipFile.ExtractToDirectory throws when a file
			// it would write already exists.
			File.Delete(Environment.IndexesFolder + LocalName);
			ZipFile.ExtractToDirectory(LocalZipFile, Environment.IndexesFolder);
			// The zip is deleted only after extraction succeeds; if extraction throws, the
			// exception propagates and the zip is left behind.
			File.Delete(LocalZipFile);

			Environment.LogMessage("Downloaded " + LandDistrict.GetName(DistrictID) + " Index!");
		}

		/// <summary>
		/// Each entry pairs a district with its server GUID and the checksum VerifyLocalFile
		/// expects for its local .idx file.
		/// </summary>
		public static List<RemoteFile> IndexFiles = new List<RemoteFile>() {
				new RemoteFile(1, "EE01604F-4428-4E45-91BB-92882C8A991B", "921357f4f0a9122261ef5362c3f721f8a6cd65e95ef2aa190814e441bf935e03")
				, new RemoteFile(2, "B28C389E-A725-43E5-9846-FB21E647C59D", "98a34ca28346e17454ca4b882e045739ac9add16bdd7f7bdd793759fa87a49ea")
				, new RemoteFile(3, "35353208-091A-47CD-9FD3-795EB853778B", "39b83ff5a16c1baf8bbc58dd9631c4365724d137619d51cedaea6690ddc86873")
				, new RemoteFile(4, "AFEDFC8C-9BEF-4CB4-AFE8-6A2B8BCCECAD", "ff1077bd950aebc27183ab091454405915527472b4c56d723e0578a55cb6b777")
				, new RemoteFile(5, "53DE4FDF-F2C2-40F3-BF97-1EE7B46EA3A2", "8c99a368423122230492c9a8c0935a3f06ee950d86aa0414e6a33ac5188b55a5")
				, new RemoteFile(6, "6AE9BC2A-6A6E-4B9C-9271-5600FA9B0848", "3fde0b9a026ea4559c93a3ef7af5136215c7c5de8a9559fff72b4390fb23ae68")
				, new RemoteFile(7, "7342FB18-DCD7-4AA1-B3C3-FB7D94328209", "8fb00dcf57008c4bb369657f1e70c0a31c41d759e2809f82861810129e8f8c67")
				, new RemoteFile(8, "B95B9E94-0E37-451D-89C9-5926024FD3D4", "33f5d5f31dcbff538fab3f6f7cba044cac9dcaeb07251d9e334f7aa65ec65bd7")
				, new RemoteFile(9, "E681CE05-628B-4A84-8D47-DD6E20BF5859", "8b9dd10b62735c07dfc63ddb4448567bd3ac159046ee3c0083886097bdb620cc")
				, new RemoteFile(10, "02EBCAF6-54C2-4259-8B02-3DA4E30C9ADF", "7c6533410e10ef16dc1a1d08fc40533b3152c0045c6f174352a1d345fc4483a6")
				, new RemoteFile(11, "D1581EDC-59CF-4185-BD65-BBB022CA2E7E", "566f94f9c62ef7538a0b77258928deb1fe4ce78ed7b46c98a4237a76c3642ecc")
				, new RemoteFile(12, "12374EFB-4636-4C4B-B6D7-5E747A4F2221", "0791fcf341ae5d78c2267e7cc813671de307d74243d41411e5d65938d7ac17f8")
		};

		public static List<RemoteFile> DemoFiles = new List<RemoteFile>() {
				new RemoteFile("88E5EE23-3735-4279-9699-37059F06E9E1", "00.idx", "1c174429de9285746d93cdf94e09be769ac4d3b69c0ba6b07d793f248ad57f4a"),
				new RemoteFile("8692C843-C93D-457F-BF0A-9D38D51E264F", "00_001.dat", "c2b10a3d50a1a5eaa44f670105c8a38860d4e371c7389c6031a32890dab9c868")
		};
	}
}
