// Stand-in for an SPC intrusion panel's network link: it dials SPCLink and swaps encrypted FlexML frames with it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SPCPanel
{
    /// <summary>
    /// SPCPanel.exe &lt;port&gt; &lt;user&gt; &lt;password&gt; &lt;64 hex key&gt;: connects to 127.0.0.1:port,
    /// retrying every half second, and connects again whenever the link drops.
    /// </summary>
    static class Program
    {
        private static readonly byte[] key = new byte[32];
        private static readonly Random random = new Random();

        static int Main(string[] args)
        {
            if (args.Length < 4 || args[3].Length != 64)
            {
                Console.WriteLine("usage: SPCPanel.exe <port> <user> <password> <64 hex key>");
                return 1;
            }
            int port = int.Parse(args[0]);
            for (int i = 0; i < 32; i++)
            {
                key[i] = Convert.ToByte(args[3].Substring(i * 2, 2), 16);
            }
            var panel = new PanelModel(args[1], args[2]);
            while (true)
            {
                using (var client = new TcpClient())
                {
                    try
                    {
                        client.Connect("127.0.0.1", port);
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    Console.WriteLine("connected to 127.0.0.1:" + port);
                    try
                    {
                        Serve(client.GetStream(), panel);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("link error: " + ex.Message);
                    }
                    Console.WriteLine("link closed");
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Answers each command frame, then sends the events the command caused.
        /// </summary>
        private static void Serve(Stream stream, PanelModel panel)
        {
            byte[] len;
            while ((len = ReadBytes(stream, 4)) != null)
            {
                byte[] frame = ReadBytes(stream, (len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]);
                if (frame == null)
                {
                    return;
                }
                string xml = Decode(frame);
                if (xml == null)
                {
                    Console.WriteLine("frame dropped (no header or bad XML_CRC)");
                    continue;
                }
                WriteFrame(stream, panel.Execute(XElement.Parse(xml)).ToString(SaveOptions.DisableFormatting));
                foreach (var ev in panel.TakeEvents())
                {
                    Console.WriteLine("EVENT " + ev);
                    WriteFrame(stream, ev);
                }
            }
        }

        /// <summary>
        /// Reads exactly count bytes; null once the link is closed.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(buf, got, count - got);
                if (n <= 0)
                {
                    return null;
                }
                got += n;
            }
            return buf;
        }

        /// <summary>
        /// Decrypted layout: FLEXML header, NUL, XML, NUL, padding. Gives the XML, or null when
        /// there is no readable header or the CRC does not match its XML_CRC.
        /// </summary>
        private static string Decode(byte[] frame)
        {
            byte[] plain = Crypt(frame, false);
            int end1 = Array.IndexOf(plain, (byte)0);
            int end2 = end1 < 0 ? -1 : Array.IndexOf(plain, (byte)0, end1 + 1);
            if (end2 < 0)
            {
                return null;
            }
            string xml = Encoding.UTF8.GetString(plain, end1 + 1, end2 - end1 - 1);
            try
            {
                // A frame sealed with another key decrypts to bytes that are no header at all.
                var header = XElement.Parse(Encoding.UTF8.GetString(plain, 0, end1));
                return (string)header.Attribute("XML_CRC") == Crc(xml) ? xml : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        private static void WriteFrame(Stream stream, string xml)
        {
            var header = new XElement("FLEXML",
                new XAttribute("XML_COMPRESS", "0"),
                new XAttribute("XML_CLEN", Encoding.UTF8.GetByteCount(xml)),
                new XAttribute("XML_LEN", Encoding.UTF8.GetByteCount(xml)),
                new XAttribute("XML_CRC", Crc(xml)),
                new XAttribute("BIN_LEN", 0),
                new XAttribute("BIN_CRC", 0));
            byte[] data = Encoding.UTF8.GetBytes(header.ToString(SaveOptions.DisableFormatting) + "\0" + xml + "\0");
            // Random bytes pad the buffer up to a multiple of the 16-byte AES block.
            byte[] buf = new byte[(data.Length + 15) / 16 * 16];
            random.NextBytes(buf);
            Buffer.BlockCopy(data, 0, buf, 0, data.Length);
            byte[] enc = Crypt(buf, true);
            byte[] len = { (byte)(enc.Length >> 24), (byte)(enc.Length >> 16), (byte)(enc.Length >> 8), (byte)enc.Length };
            stream.Write(len, 0, 4);
            stream.Write(enc, 0, enc.Length);
        }

        private static string Crc(string xml)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(xml)).ToString();
        }

        /// <summary>
        /// AES-256-CBC with a zero IV and no padding; every frame starts a fresh chain.
        /// </summary>
        private static byte[] Crypt(byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                aes.IV = new byte[16];
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
