/*
 * Holds registration details bound to a machine name and processor count, stored in an encrypted
 * security file. Write serialises them to XML, encrypts with Twofish CBC plus padding under a key
 * hashed from CompanyName, and saves base64 text. GetFromFile reverses those steps, and
 * GetOldFromFile reads an older unpadded, length-prefixed layout. IsValid then compares the stored
 * identity with the running computer, and read failures return Empty.
 */
using System;
using System.IO;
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
    class SecToken
    {
        public RegistrationDetails Details { get; set; }
        public string MachineName { get; set; } = "";
        public int ProcessorCount { get; set; }

        /// <summary>
        /// Machine names are compared after ToUpper, so a stored "ws01" matches "WS01". The
        /// processor count must match exactly, so a token written on 4 cores fails on 8.
        /// </summary>
        public bool IsValid
        {
            get { return Details.IsValid && System.Environment.MachineName.ToUpper() == MachineName.ToUpper() && System.Environment.ProcessorCount == ProcessorCount; }
        }

        public static SecToken Empty
        {
            // A ProcessorCount of 0 can never equal Environment.ProcessorCount, which is at least
            // 1, so Empty always fails IsValid.
            get { return new SecToken(new RegistrationDetails(0, "INVALID", "", "")) { ProcessorCount = 0, MachineName = "INVALID" }; }
        }

        public SecToken(RegistrationDetails details)
        {
            this.Details = details;
        }
        
        /// <summary>
        /// This must produce the same bytes that Write used to encrypt. Otherwise DoFinal rejects
        /// the padding and the reader returns Empty.
        /// </summary>
        private static byte[] GetKey()
        {
            byte[] machinedata = Encoding.ASCII.GetBytes(Utilities.CompanyName);
            using (MD5 md5 = MD5.Create())
            {
                return Encoding.ASCII.GetBytes(Utilities.ByteToHex(md5.ComputeHash(machinedata)));
            }
        }

        public static SecToken GetOldFromFile(string filename)
        {
            try
            {
                string data = File.ReadAllText(filename);
                byte[] enc = Convert.FromBase64CharArray(data.ToCharArray(), 0, data.Length);

                // This cipher has no padding, so nothing is removed and dec holds every decrypted
                // byte. The length prefix below marks where the XML ends.
                BufferedCipherBase cipher = new BufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
                KeyParameter key = new KeyParameter(GetKey());
                
                cipher.Init(false, key);
                byte[] dec = new byte[enc.Length];
                int len = cipher.ProcessBytes(enc, 0, enc.Length, dec, 0);
                len += cipher.DoFinal(dec, len);

                // Bytes 8 to 11 hold the payload length in the platform byte order, and the XML
                // starts at byte 12. For example, a length of 300 copies dec[12] through dec[311].
                // A length that runs past the buffer makes Array.Copy throw, which returns Empty.
                int length = BitConverter.ToInt32(dec, 8);
                byte[] _dec = new byte[length];
                Array.Copy(dec, 12, _dec, 0, length);

                XmlDocument xml = new XmlDocument();
                // The payload is decoded as ASCII, unlike GetFromFile, which lets XmlDocument
                // detect the encoding.
                xml.LoadXml(Encoding.ASCII.GetString(_dec));

                // ProcessorCount is taken from the current machine, not the file. For old tokens,
                // IsValid therefore depends only on the details and the machine name.
                return new SecToken(new RegistrationDetails(
                    Convert.ToInt32(xml.LastChild.SelectSingleNode("details/licence")?.InnerText ?? "0"), 
                    xml.LastChild.SelectSingleNode("details/name")?.InnerText ?? "",
                    xml.LastChild.SelectSingleNode("details/phone")?.InnerText ?? "", 
                    xml.LastChild.SelectSingleNode("details/email")?.InnerText ?? ""))
                { MachineName = xml.LastChild.SelectSingleNode("details/computer")?.InnerText ?? "", ProcessorCount = System.Environment.ProcessorCount };
            }
            catch
            {
                return SecToken.Empty;
            }
        }

        public static SecToken GetFromFile()
        {
            try
            {
                string data = File.ReadAllText(Environment.SecurityFile);
                // FromBase64CharArray skips whitespace, so the line breaks that Write inserts do
                // not affect decoding.
                byte[] enc = Convert.FromBase64CharArray(data.ToCharArray(), 0, data.Length);

                PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
                KeyParameter key = new KeyParameter(GetKey());

                cipher.Init(false, key);
                byte[] dec = new byte[enc.Length];
                int len = cipher.ProcessBytes(enc, 0, enc.Length, dec, 0);
                len += cipher.DoFinal(dec, len);

                MemoryStream ms = new MemoryStream();
                ms.Write(dec, 0, len);
                ms.Seek(0, SeekOrigin.Begin);

                XmlDocument xml = new XmlDocument();
                xml.Load(ms);

                // A missing processorcount element defaults to the current machine's count, so
                // such a file passes the processor check.
                return new SecToken(new RegistrationDetails(
                    Convert.ToInt32(xml.LastChild.SelectSingleNode("details/licence")?.InnerText ?? "0"),
                    xml.LastChild.SelectSingleNode("details/name")?.InnerText ?? "",
                    xml.LastChild.SelectSingleNode("details/phone")?.InnerText ?? "",
                    xml.LastChild.SelectSingleNode("details/email")?.InnerText ?? ""))
                { MachineName = xml.LastChild.SelectSingleNode("details/computer")?.InnerText ?? "", ProcessorCount = Convert.ToInt32(xml.LastChild.SelectSingleNode("details/processorcount")?.InnerText ?? System.Environment.ProcessorCount.ToString()) };
            }
            catch
            {
                return SecToken.Empty;
            }
        }

        /// <summary>
        /// Produces the format GetFromFile reads: XML, then padded Twofish CBC, then base64 with
        /// line breaks. It overwrites Environment.SecurityFile.
        /// </summary>
        public void Write()
        {
            string version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

            XmlDocument doc = new XmlDocument();
            // The template declares UTF-16 and records today's date in invariant yyyy-MM-dd form,
            // plus the entry assembly version, under registration.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-16\" ?><security><details></details>" +
                "<registration><date>" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "</date>" +
                "<version>" + version + "</version></registration></security>");

            XmlNode node = doc.LastChild.SelectSingleNode("details");
            XmlNode n;

            // These element names must match the XPaths in GetFromFile, or the values read back as
            // defaults.
            n = node.AppendChild(doc.CreateElement("licence"));
            n.InnerText = Details.Number.ToString();

            n = node.AppendChild(doc.CreateElement("name"));
            n.InnerText = Details.Name;

            n = node.AppendChild(doc.CreateElement("phone"));
            n.InnerText = Details.Phone;

            n = node.AppendChild(doc.CreateElement("email"));
            n.InnerText = Details.Email;

            n = node.AppendChild(doc.CreateElement("computer"));
            n.InnerText = this.MachineName;

            n = node.AppendChild(doc.CreateElement("processorcount"));
            n.InnerText = this.ProcessorCount.ToString();

            MemoryStream stream = new MemoryStream();
            // Save encodes using the declared UTF-16. xml.Load in GetFromFile detects that
            // encoding from the bytes.
            doc.Save(stream);

            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
            KeyParameter key = new KeyParameter(GetKey());

            cipher.Init(true, key);

            byte[] data_enc = stream.ToArray();
            // GetOutputSize reserves room for padding on the 16-byte block. For example, 1000
            // input bytes need 1008, and 1008 need 1024, because a full padding block is added.
            byte[] enc = new byte[cipher.GetOutputSize(data_enc.Length)];
            int len = cipher.ProcessBytes(data_enc, 0, data_enc.Length, enc, 0);
            len += cipher.DoFinal(enc, len);

            // The line breaks fall every 76 characters, and the reader ignores them.
            File.WriteAllText(Environment.SecurityFile, Convert.ToBase64String(enc, Base64FormattingOptions.InsertLineBreaks));
        }
    }
}
