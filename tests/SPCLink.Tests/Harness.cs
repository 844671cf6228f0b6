using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ComLib;
using SPCIntegration;
using SPCIntegration.SPCManager;
using Xunit;

// Panel, FlexCConnection and GeneralCore are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPCLink.Tests
{
    static class Util
    {
        public const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
        static readonly string Dir = Path.GetDirectoryName(typeof(Util).Assembly.Location);

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process Start(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            });
        }

        public static void Stop(Process p)
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                }
                p.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            p.Dispose();
        }

        /// <summary>
        /// Sets the key of this process to Key (CONNECT fills it), so frames can be built here.
        /// </summary>
        public static void UseKey()
        {
            for (int i = 0; i < 32; i++)
            {
                FlexCMessage.DefaultEncKeyBin[i] = Convert.ToByte(Key.Substring(i * 2, 2), 16);
            }
        }
    }

    /// <summary>
    /// SPCLink.exe as SPCBroker starts it outside Windows: stdin/stdout redirected, args "0 1 utf8".
    /// </summary>
    sealed class Link : IDisposable
    {
        readonly Process p = Util.Start("SPCLink.exe", "0 1 utf8");

        /// <summary>
        /// Sends one line and gives the answer without the two newlines ProgramRun adds.
        /// </summary>
        public string Ask(string cmd)
        {
            p.StandardInput.WriteLine(cmd);
            p.StandardInput.Flush();
            var sb = new StringBuilder();
            var buf = new char[4096];
            while (!sb.ToString().EndsWith("\n\n"))
            {
                var read = p.StandardOutput.ReadAsync(buf, 0, buf.Length);
                Assert.True(read.Wait(20000) && read.Result > 0, "no answer to " + cmd);
                sb.Append(buf, 0, read.Result);
            }
            return sb.ToString(0, sb.Length - 2).TrimStart('\uFEFF');
        }

        public void Dispose()
        {
            p.StandardInput.Close();
            if (!p.WaitForExit(5000))
            {
                p.Kill();
            }
            p.Dispose();
        }
    }

    /// <summary>
    /// The ComLib of this process listens on a free port; SPCPanel.exe connects to it.
    /// </summary>
    public sealed class PanelFixture : IDisposable
    {
        readonly Process panel;
        public readonly ConcurrentQueue<string> PanelLog = new ConcurrentQueue<string>();

        public PanelFixture()
        {
            GeneralCore.Instance.Start();
            int port = Util.FreePort();
            Assert.Equal("OK", Panel.ParseCmd(string.Format("SPC.C.PANEL.CONNECT {0} admin secret {1}", port, Util.Key)));
            panel = Util.Start("SPCPanel.exe", string.Format("{0} admin secret {1}", port, Util.Key));
            panel.OutputDataReceived += (s, e) => PanelLog.Enqueue(e.Data ?? "");
            panel.BeginOutputReadLine();
            SpinWait.SpinUntil(() => Panel.ParseCmd("SPC.C.PANEL.POLL") == "OK", 20000);
        }

        public void Dispose()
        {
            Util.Stop(panel);
        }
    }
}
