/*
 * Loads an encrypted licence record from a file beside the running executable and exposes its
 * registration details, search paths and embedded logo image. GetFromFile base64-decodes the file
 * text and decrypts it with Twofish in CBC mode, using a key hashed from the CompanyName constant.
 * It then parses the result as XML and reads the children of the details element. If the file is
 * absent or any step throws, it yields a fresh Empty instance instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace LANTAVIA
{
    class LicenceFile
    {
        public RegistrationDetails Details { get; private set; }
        public string SearchPaths { get; private set; } = "";
        private byte[] Bytes { get; set; }

        /// <summary>
        /// Details.IsValid is not defined in this file. An empty SearchPaths string alone makes the
        /// licence invalid, so Empty is never valid whatever its details report.
        /// </summary>
        public bool IsValid
        {
            get { return Details.IsValid && SearchPaths.Length > 0; }
        }

        public static LicenceFile Empty
        {
            get { return new LicenceFile(new RegistrationDetails(0, "", "", ""), "", null); }
        }

        public LicenceFile(RegistrationDetails details, string searchPaths, byte[] bytes)
        {
            this.Details = details;
            this.SearchPaths = searchPaths;
            this.Bytes = bytes;
        }

        /// <summary>
        /// Each read decodes a new Bitmap from the stored bytes, so every caller holds its own
        /// instance to dispose.
        /// </summary>
        public Bitmap Image
        {
            get { return new Bitmap(new MemoryStream(Bytes)); }
        }

        /// <summary>
        /// MD5 gives 16 bytes, ByteToHex turns them into 32 uppercase hex characters, and their
        /// ASCII bytes form a 32-byte (256-bit) Twofish key. SecToken repeats the same computation.
        /// </summary>
        private static byte[] GetKey()
        {
            byte[] machinedata = Encoding.ASCII.GetBytes(Utilities.CompanyName);
            using (MD5 md5 = MD5.Create())
            {
                return Encoding.ASCII.GetBytes(Utilities.ByteToHex(md5.ComputeHash(machinedata)));
            }
        }

        public static LicenceFile GetFromFile()
        {
            try
            {
                string filename = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\licence.dat";
                if (File.Exists(filename))
                {
                    string data = File.ReadAllText(filename);
                    byte[] enc = Convert.FromBase64CharArray(data.ToCharArray(), 0, data.Length);

                    // The padded cipher strips block padding in DoFinal, so len ends up smaller
                    // than enc.Length.
                    PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
                    KeyParameter key = new KeyParameter(GetKey());

                    cipher.Init(false, key);
                    byte[] dec = new byte[enc.Length];
                    int len = cipher.ProcessBytes(enc, 0, enc.Length, dec, 0);
                    len += cipher.DoFinal(dec, len);

                    MemoryStream ms = new MemoryStream();
                    // Only the first len bytes are copied, so the unused tail of dec is never
                    // parsed as XML.
                    ms.Write(dec, 0, len);
                    ms.Seek(0, SeekOrigin.Begin);

                    XmlDocument xml = new XmlDocument();
                    xml.Load(ms);

                    // LastChild is the root element after the XML declaration. Missing elements
                    // fall back to "" or "0", and the logo element holds base64 text.
                    string path = xml.LastChild.SelectSingleNode("details/path")?.InnerText ?? "";
                    return new LicenceFile(new RegistrationDetails(
                        Convert.ToInt32(xml.LastChild.SelectSingleNode("details/licence")?.InnerText ?? "0"),
                        xml.LastChild.SelectSingleNode("details/name")?.InnerText ?? "",
                        xml.LastChild.SelectSingleNode("details/phone")?.InnerText ?? "",
                        xml.LastChild.SelectSingleNode("details/email")?.InnerText ?? ""),
                      path, XmlToBytes(xml.LastChild.SelectSingleNode("details/logo")?.InnerText ?? ""));
                }
                else
                    return LicenceFile.Empty;
            }
            catch
            {
                // Any exception lands here and returns Empty: bad base64, a wrong key or padding,
                // malformed XML or a non-numeric licence.
                return LicenceFile.Empty;
            }
        }

        /// <summary>
        /// An empty string decodes to an empty array, which is what a missing logo produces.
        /// </summary>
        private static byte[] XmlToBytes(string data)
        {
            return Convert.FromBase64String(data);
        }
    }
}
