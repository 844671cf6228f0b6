using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DamienG.Security.Cryptography;

namespace SPCIntegration
{
    /// <summary>
    /// Frames on the panel link: a 4-byte big-endian length N, then N bytes of a FlexMLMessage
    /// buffer encrypted with AES-256-CBC, zero IV, no padding.
    /// </summary>
    public static class FlexCMessage
    {
        /// <summary>
        /// The 32-byte key; SPC.C.PANEL.CONNECT fills it from its 64 hex characters.
        /// </summary>
        public static readonly byte[] DefaultEncKeyBin = new byte[32];

        public static byte[] Frame(byte[] buffer)
        {
            byte[] data = Crypt(buffer, true);
            byte[] frame = new byte[4 + data.Length];
            frame[0] = (byte)(data.Length >> 24);
            frame[1] = (byte)(data.Length >> 16);
            frame[2] = (byte)(data.Length >> 8);
            frame[3] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            return frame;
        }

        public static byte[] Crypt(byte[] data, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = DefaultEncKeyBin;
                aes.IV = new byte[16];
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Reads "FLEXML header, NUL, XML, NUL, padding" (decrypted first when encrypted is set)
        /// and gives the XML document, or null when the buffer does not decode or the XML does not
        /// match the header's XML_CRC.
        /// </summary>
        public static XDocument Decode(byte[] buffer, bool encrypted)
        {
            try
            {
                byte[] plain = encrypted ? Crypt(buffer, false) : buffer;
                int end1 = Array.IndexOf(plain, (byte)0);
                int end2 = Array.IndexOf(plain, (byte)0, end1 + 1);
                XElement header = XElement.Parse(Encoding.UTF8.GetString(plain, 0, end1));
                string xml = Encoding.UTF8.GetString(plain, end1 + 1, end2 - end1 - 1);
                if (header.Attribute("XML_CRC").Value != Crc32.Compute(Encoding.UTF8.GetBytes(xml)).ToString())
                {
                    SPCTrace.TraceDebug("Frame dropped, bad XML_CRC : " + xml);
                    return null;
                }
                return XDocument.Parse(xml);
            }
            catch (Exception ex)
            {
                SPCTrace.TraceDebug("Frame dropped : " + ex.Message);
                return null;
            }
        }
    }
}
