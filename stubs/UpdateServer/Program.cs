// Stand-in for the maker's update server, which can't be had: it serves the demo and district index
// files, the newest installer and the installation report (LANTAVIA.aspx, LANTAVIA.asmx) under
// /WebServices/ on 127.0.0.1, and publishes the demo files it hands out.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace LANTAVIA.UpdateServer
{
	public static class Program
	{
		const string InstallerPrefix = "LANTAVIA Cadastral Index-";
		const string ServiceNamespace = "http://tempuri.org/";

		static int Main(string[] args)
		{
			if (args.Length == 3 && args[0] == "publish")
			{
				Publish(args[1], args[2]);
				return 0;
			}
			if (args.Length != 2)
			{
				Console.Error.WriteLine("UpdateServer.exe SERVERFOLDER PORT | UpdateServer.exe publish IMAGEFOLDER SERVERFOLDER");
				return 1;
			}
			Start(args[0], int.Parse(args[1]));
			Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/WebServices/");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// Answers requests on http://127.0.0.1:PORT/WebServices/ from a background thread.
		/// </summary>
		public static HttpListener Start(string folder, int port)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/WebServices/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { return; }
					try { Answer(folder, context); }
					catch (Exception ex)
					{
						Console.Error.WriteLine(ex.Message);
						context.Response.StatusCode = 500;
					}
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		static void Answer(string folder, HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string page = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1);
			byte[] body = null;
			Version newest;
			string installer = NewestInstaller(folder, out newest);

			if (page == "LANTAVIA.aspx" && request.QueryString["g"] != null)
			{
				RemoteFile file = RemoteFile.DemoFiles.Concat(RemoteFile.IndexFiles).FirstOrDefault(f => f.Guid.Equals(request.QueryString["g"], StringComparison.OrdinalIgnoreCase));
				if (file != null && File.Exists(Path.Combine(folder, file.LocalName)))
				{
					using (MemoryStream ms = new MemoryStream())
					{
						using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
						using (Stream entry = zip.CreateEntry(file.LocalName).Open())
						{
							byte[] data = File.ReadAllBytes(Path.Combine(folder, file.LocalName));
							entry.Write(data, 0, data.Length);
						}
						body = ms.ToArray();
					}
				}
			}
			else if (page == "LANTAVIA.aspx" && request.QueryString["getlatest"] == "1" && installer != null)
			{
				body = File.ReadAllBytes(installer);
			}
			else if (page == "LANTAVIA.asmx" && request.HttpMethod == "POST")
			{
				XmlDocument soap = new XmlDocument();
				soap.Load(request.InputStream);
				string[] names = { "licence", "machine", "version", "user", "debug" };
				string[] values = names.Select(n => soap.GetElementsByTagName(n, ServiceNamespace)[0]?.InnerText ?? "").ToArray();
				File.AppendAllText(Path.Combine(folder, "installations.log"), string.Join("\t", values) + "\n");

				Version reported;
				string result = installer != null && Version.TryParse(values[2], out reported) && newest > reported
					? "<result><update-required version=\"" + newest + "\"/></result>" : "<result/>";
				body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
					"<UpdateInstallationV4Response xmlns=\"" + ServiceNamespace + "\"><UpdateInstallationV4Result>" + SecurityElement.Escape(result) +
					"</UpdateInstallationV4Result></UpdateInstallationV4Response></soap:Body></soap:Envelope>");
				response.ContentType = "text/xml; charset=utf-8";
			}

			if (body == null)
			{
				response.StatusCode = 404;
				return;
			}
			response.OutputStream.Write(body, 0, body.Length);
		}

		static string NewestInstaller(string folder, out Version newest)
		{
			newest = null;
			string newestFile = null;
			foreach (string file in Directory.GetFiles(folder, InstallerPrefix + "*.msi"))
			{
				Version version;
				if (Version.TryParse(Path.GetFileNameWithoutExtension(file).Substring(InstallerPrefix.Length), out version) && (newest == null || version > newest))
				{
					newest = version;
					newestFile = file;
				}
			}
			return newestFile;
		}

		/// <summary>
		/// Writes 00.idx and 00_001.dat into serverFolder from imageFolder/plans.txt,
		/// one sheet a line: series;number;suffix;sheet;type;colour(0/1);image file
		/// </summary>
		public static void Publish(string imageFolder, string serverFolder)
		{
			Directory.CreateDirectory(serverFolder);
			string index = Path.Combine(serverFolder, "00.idx");
			File.Delete(index);

			List<byte[]> images = new List<byte[]>();
			List<string> extensions = new List<string>();
			Dictionary<string, int> plans = new Dictionary<string, int>();
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + index + ";Version=3;"))
			{
				conn.Open();
				Execute(conn, File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(RemoteFile).Assembly.Location), "index.sql")));
				foreach (string line in File.ReadAllLines(Path.Combine(imageFolder, "plans.txt")).Where(l => l.Trim().Length > 0))
				{
					string[] p = line.Split(';');
					byte[] image = File.ReadAllBytes(Path.Combine(imageFolder, p[6]));
					images.Add(image);
					extensions.Add(Path.GetExtension(p[6]).TrimStart('.'));

					string plan = p[0] + ";" + p[1] + ";" + p[2];
					if (!plans.ContainsKey(plan))
					{
						plans[plan] = plans.Count + 1;
						Execute(conn, "INSERT INTO plans (id, planseries, plannumber, suffix) VALUES (@0, @1, @2, @3)", plans[plan], p[0], p[1], p[2]);
					}
					Execute(conn, "INSERT INTO sheets (id, planid, disc, file, filenumber, sheetnumber, sheettype, legible, colour, chksum) VALUES (@0, @1, 1, 1, @0, @2, @3, 'Y', @4, @5)",
						images.Count, plans[plan], p[3], p[4], int.Parse(p[5]), Md5Hex(image));
				}
			}
			WriteLibraryFile(Path.Combine(serverFolder, "00_001.dat"), images, extensions);
		}

		static void Execute(SQLiteConnection conn, string sql, params object[] values)
		{
			using (SQLiteCommand command = new SQLiteCommand(sql, conn))
			{
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}

		static string Md5Hex(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				return Utilities.ByteToHex(md5.ComputeHash(data));
			}
		}

		/// <summary>
		/// A V1.3 library file: the version text, 0x1A, '|', the header's length, '|', the encrypted header, '|', the encrypted images.
		/// </summary>
		static void WriteLibraryFile(string filename, List<byte[]> images, List<string> extensions)
		{
			// the key as LibraryFile.OpenFile computes it
			byte[] key = Encoding.ASCII.GetBytes(Md5Hex(Encoding.ASCII.GetBytes("LIBRARY_KEY_PLACEHOLDER")));
			List<byte[]> blocks = images.Select(image => Encrypt(key, image)).ToList();
			StringBuilder header = new StringBuilder("|");
			for (int i = 0; i < images.Count; i++)
				header.AppendFormat("{0:X}.{1},{2},{3},{4}|", i + 1, extensions[i], blocks[i].Length, images[i].Length, Md5Hex(images[i]));
			byte[] encryptedHeader = Encrypt(key, Encoding.ASCII.GetBytes(header.ToString()));

			using (BinaryWriter bw = new BinaryWriter(File.Create(filename)))
			{
				bw.Write(Encoding.ASCII.GetBytes("AMAYzing Library File V1.3"));
				bw.Write((byte)0x1A);
				bw.Write((byte)'|');
				bw.Write(encryptedHeader.Length);
				bw.Write((byte)'|');
				bw.Write(encryptedHeader);
				bw.Write((byte)'|');
				foreach (byte[] block in blocks)
					bw.Write(block);
			}
		}

		/// <summary>
		/// What LibraryFile.DecryptBytes undoes: Twofish-CBC without padding over 8 bytes, the data's length, the data, zero-filled to the block size.
		/// </summary>
		static byte[] Encrypt(byte[] key, byte[] data)
		{
			byte[] plain = new byte[(12 + data.Length + 15) / 16 * 16];
			BitConverter.GetBytes(data.Length).CopyTo(plain, 8);
			data.CopyTo(plain, 12);
			BufferedBlockCipher cipher = new BufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
			cipher.Init(true, new KeyParameter(key));
			return cipher.DoFinal(plain);
		}
	}
}
