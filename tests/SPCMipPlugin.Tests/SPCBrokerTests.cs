using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SPCMipPlugin.Background;
using Xunit;

namespace SPCMipPlugin.Tests
{
    /// <summary>
    /// SPCBroker against the real SPCLink.exe and the panel stand-in, each test with a fresh pair.
    /// </summary>
    public class SPCBrokerTests : IDisposable
    {
        private const string Key = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";
        private readonly Process panel;
        private readonly SPCBroker broker;

        public SPCBrokerTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dir = Path.GetDirectoryName(typeof(SPCBrokerTests).Assembly.Location);
            panel = Process.Start(new ProcessStartInfo("mono", $"\"{dir}/SPCPanel.exe\" {port} user pwd {Key}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            panel.BeginOutputReadLine();
            broker = new SPCBroker($"{port} user pwd {Key}");
        }

        public void Dispose()
        {
            broker.Disconnect();
            panel.Kill();
            panel.Dispose();
        }

        private void Connect()
        {
            Assert.Equal("OK" + Environment.NewLine, broker.Connect());
            ConnectedPanelTests.WaitFor(() => broker.IsConnected, "the panel link");
        }

        [Fact]
        public void ConnectsAndReadsTheConfigurationAsRows()
        {
            Connect();
            Assert.Equal(new[]
            {
                "AREA;1;Office;1;1;0;0;0",
                "AREA;2;Store;0;0;0;0;0",
                "ZONE;1;Front door;1;1;1;0;1;0;0;0;0;0",
                "ZONE;2;Hall;0;1;1;0;1;0;0;0;0;0",
                "ZONE;3;Store room;0;2;1;0;1;0;0;0;0;0",
                "DOOR;1;Front door;1;Office;0;0;0;1",
                "OUTPUT;1;Siren;0",
                "OUTPUT;2;Light;0",
            }, broker.GetConfig());
        }

        /// <summary>
        /// An empty GETEVENT gives a lone newline. The ATS log is then made 1022 characters long
        /// (128 + 16 bell events of 21 + 18 output events of 31), so SPCLink's answer would end on
        /// 1024 bytes and gets one more newline: it must come back whole, and the next answer clean.
        /// </summary>
        [Fact]
        public void DoCmdReadsEachAnswerWhole()
        {
            Connect();
            Assert.Equal(Environment.NewLine, broker.DoCmd("SPC.C.PANEL.GETEVENT"));
            for (int i = 0; i < 16; i++)
            {
                broker.DoCmd("SPC.C.PANEL.SILENCEBELLS");
            }
            for (int i = 0; i < 18; i++)
            {
                broker.DoCmd("SPC.C.OUTPUT.1.Set");
            }
            var log = broker.DoCmd("SPC.C.PANEL.GETATSLOG");
            Assert.EndsWith("</FLEXML_REPLY>" + Environment.NewLine + Environment.NewLine, log);
            Assert.Equal(1022 + 2 * Environment.NewLine.Length, log.Length);
            Assert.Equal("<EVENT EV_ID=\"500\" />" + Environment.NewLine, broker.DoCmd("SPC.C.PANEL.GETEVENT"));
        }
    }
}
