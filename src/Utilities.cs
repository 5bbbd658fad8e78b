/*
 * Shared helpers for hex and base64 text, multi-page TIFF output and readable file sizes.
 * ByteToHex also feeds the key derivation in LicenceFile and SecToken.
 */
using System;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;
using System.IO;

namespace LANTAVIA
{
    public class Utilities
    {
        public const string CompanyName = "DalriVio Software";

        /// <summary>
        /// Writes two uppercase characters per byte, so {0x0A, 0xFF} becomes "0AFF" and an empty
        /// array becomes "".
        /// </summary>
        public static string ByteToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes)
            {
                builder.Append(b.ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Uses ASCII, so characters outside it become '?' and do not round-trip through
        /// Base64Decode.
        /// </summary>
        public static string Base64Encode(string s)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(s));
        }

        public static string Base64Decode(string s)
        {
            byte[] b = Convert.FromBase64String(s);
            return Encoding.ASCII.GetString(b);
        }

        /// <summary>
        /// With zero pages nothing is written, and one page is a plain Save. For more pages, the
        /// first is saved with MultiFrame, each later page is appended through SaveAdd on that
        /// first bitmap, and a final Flush closes the file.
        /// </summary>
        public static void SaveTif(string Filename, List<Bitmap> pages)
        {
            if (pages.Count == 1)
            {
                pages[0].Save(Filename, ImageFormat.Tiff);
            }
            else if (pages.Count > 1)
            {
                // First throws if no encoder reports the TIFF MIME type.
                ImageCodecInfo info = ImageCodecInfo.GetImageEncoders().First(i => i.MimeType == "image/tiff");
                EncoderParameters ep = new EncoderParameters(1);
                //Save first image
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);

                // File.Delete does not throw when the file is absent, so a first save needs no
                // check.
                File.Delete(Filename);

                Bitmap bmp = pages[0];
                bmp.Save(Filename, info, ep);

                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);

                //Save remaining images
                for (int i = 1; i < pages.Count; ++i)
                {
                    bmp.SaveAdd(pages[i], ep);
                }

                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
                bmp.SaveAdd(ep);
            }
        }

        /// <summary>
        /// Thresholds are powers of 1024. For example, 1536 with 1 place gives "1.5 KB" and 512
        /// gives "512 Bytes". The number text follows the current culture.
        /// </summary>
        public static string FormatFileSize(double bytes, int decimalplaces)
        {
            if (bytes >= Math.Pow(1024, 3))
                return Math.Round(bytes / Math.Pow(1024, 3), decimalplaces) + " GB";
            if (bytes >= Math.Pow(1024, 2))
                return Math.Round(bytes / Math.Pow(1024, 2), decimalplaces) + " MB";
            if (bytes >= 1024)
                return Math.Round(bytes / Math.Pow(1024, 1), decimalplaces) + " KB";
            return bytes + " Bytes";
        }
    }
}
