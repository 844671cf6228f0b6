using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ComLib;
using SPCIntegration;
using SPCIntegration.SPCManager;
using Xunit;

namespace SPCLink.Tests
{
    /// <summary>
    /// SPCLink.exe run as a program.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void Main_AnswersEveryLineOnThePipes()
        {
            using (var link = new Link())
            {
                Assert.Equal("FATAL: command not found", link.Ask("hello"));
                Assert.Equal("ERROR: not connected", link.Ask("SPC.C.PANEL.GETSTATUS"));
                Assert.Equal("ERROR: not connected", link.Ask("SPC.C.PANEL.GETCONFIG"));
                Assert.Equal("NOK", link.Ask("SPC.C.PANEL.POLL"));
            }
        }

        [Theory]
        [InlineData("0011")]
        [InlineData("zz02030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f")]
        [InlineData("")]
        public void Connect_RejectsABadKey(string key)
        {
            using (var link = new Link())
            {
                Assert.StartsWith("NOK: ", link.Ask(string.Format("SPC.C.PANEL.CONNECT {0} admin secret {1}", Util.FreePort(), key)));
            }
        }

        [Fact]
        public void SimulUser_GetsCannedRepliesWithoutPanel()
        {
            using (var link = new Link())
            {
                Assert.Equal("OK", link.Ask(string.Format("SPC.C.PANEL.CONNECT {0} SIMUL x {1}", Util.FreePort(), Util.Key)));
                Assert.Contains("SPC.R.PANEL.GETSTATUS.SPC_TYPE=SPC6000\n", link.Ask("SPC.C.PANEL.GETSTATUS"));
                Assert.Contains("SPC.R.ZONE.1.INHIBIT.RESULT_CMD=0\n", link.Ask("SPC.C.ZONE.1.Inhibit"));
                Assert.Contains("OUTPUT.1.MG_NAME=My MG1\n", link.Ask("SPC.C.PANEL.GETCONFIG"));
                Assert.Equal("", link.Ask("SPC.C.PANEL.GETEVENT"));
            }
        }

        /// <summary>
        /// A panel played here on a raw socket: a reply with a bad XML_CRC is dropped (the command
        /// times out), a reply split over two writes is put together, an EVENT is queued.
        /// </summary>
        [Fact]
        public async Task PanelLink_ReassemblesFramesAndDropsBadCrc()
        {
            Util.UseKey();
            int port = Util.FreePort();
            using (var link = new Link())
            using (var client = new TcpClient())
            {
                Assert.Equal("OK", link.Ask(string.Format("SPC.C.PANEL.CONNECT {0} admin secret {1}", port, Util.Key)));
                Assert.True(SpinWait.SpinUntil(() => { try { client.Connect("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 10000));
                Assert.True(SpinWait.SpinUntil(() => link.Ask("SPC.C.PANEL.POLL") == "OK", 10000));
                var stream = client.GetStream();
                stream.ReadTimeout = 20000;

                var panel = Task.Run(() =>
                {
                    Assert.Equal("CMD_GET_PANEL_SUMMARY", ReadCmd(stream).Root.Elements().First().Name.LocalName);
                    byte[] bad = Reply("0").CmdBuffer;
                    int end = Array.IndexOf(bad, (byte)0, Array.IndexOf(bad, (byte)0) + 1);
                    bad[Array.LastIndexOf(bad, (byte)'0', end)] = (byte)'7'; // ENG_MODE="7", XML_CRC of "0"
                    Write(stream, FlexCMessage.Frame(bad));
                });
                Assert.Equal("ERROR: timeout", link.Ask("SPC.C.PANEL.GETSTATUS"));
                await panel;

                panel = Task.Run(() =>
                {
                    Assert.Equal("admin", ReadCmd(stream).Root.Attribute("PANEL_USERNAME").Value);
                    byte[] reply = FlexCMessage.Frame(Reply("1").CmdBuffer);
                    byte[] ev = FlexCMessage.Frame(new FlexMLMessage(XDocument.Parse("<EVENT EV_ID=\"103\" AREA_ID=\"1\"/>")).CmdBuffer);
                    Write(stream, reply.Take(7).ToArray());
                    Thread.Sleep(200);
                    Write(stream, reply.Skip(7).Concat(ev).ToArray());
                });
                Assert.Equal("SPC.R.PANEL.GETSTATUS.RESULT=0\nSPC.R.PANEL.GETSTATUS.RESULT_CMD=0\nSPC.R.PANEL.GETSTATUS.ENG_MODE=1\n",
                    link.Ask("SPC.C.PANEL.GETSTATUS"));
                await panel;
                Assert.Equal("<EVENT EV_ID=\"103\" AREA_ID=\"1\" />", link.Ask("SPC.C.PANEL.GETEVENT"));

                client.Close();
                Assert.True(SpinWait.SpinUntil(() => link.Ask("SPC.C.PANEL.POLL") == "NOK", 10000));
            }
        }

        /// <summary>
        /// An accepted connection whose idle timeout is set after construction is closed once it
        /// has been idle that long.
        /// </summary>
        [Fact]
        public void PanelLink_IdleTimeoutSetLaterClosesTheConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                var channel = new IdleChannel(listener.AcceptSocket()) { IdleTimeoutInSeconds = 1 };
                listener.Stop();
                client.ReceiveTimeout = 10000;
                var read = Task.Run(() => client.GetStream().Read(new byte[1], 0, 1));
                bool closed = SpinWait.SpinUntil(() => { GeneralIOList.Instance.DoIO(); return read.IsCompleted; }, 5000);
                channel.Stop();
                Assert.True(closed, "the idle connection was not closed");
                Assert.Equal(0, read.Result);
            }
        }

        class IdleChannel : GeneralTcpInSystem
        {
            public IdleChannel(Socket sock) : base("idle", new GeneralTcpListenData { AcceptedSock = sock })
            {
                IO.IOData.SpecificData = new GeneralTcpInData { ReadData = new byte[16] };
                IO.RequestConnect();
            }
        }

        static FlexMLMessage Reply(string engMode)
        {
            return new FlexMLMessage(XDocument.Parse("<FLEXML_REPLY VER=\"1.0\"><REPLY_GET_PANEL_SUMMARY RESULT=\"0\" CMD_RESULT=\"0\">" +
                "<PANEL_SUMMARY ENG_MODE=\"" + engMode + "\"/></REPLY_GET_PANEL_SUMMARY></FLEXML_REPLY>"));
        }

        static XDocument ReadCmd(Stream stream)
        {
            byte[] len = ReadBytes(stream, 4);
            return FlexCMessage.Decode(ReadBytes(stream, (len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]), true);
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = stream.Read(buf, got, count - got);
                Assert.True(n > 0);
                got += n;
            }
            return buf;
        }

        static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Panel.ParseCmd in this process, linked to SPCPanel.exe.
    /// </summary>
    public class PanelTests : IClassFixture<PanelFixture>
    {
        readonly PanelFixture fx;

        public PanelTests(PanelFixture fx)
        {
            this.fx = fx;
            Assert.Equal("OK", Panel.ParseCmd("SPC.C.PANEL.POLL"));
        }

        [Theory]
        [InlineData("GETSTATUS", "SPC.R.PANEL.GETSTATUS.SPC_TIME=")]
        [InlineData("SETCLOCK", "")]
        [InlineData("RESET", "")]
        [InlineData("SILENCEBELLS", "")]
        [InlineData("GRANTENGINEER", "")]
        [InlineData("REVOKEENGINEER", "")]
        [InlineData("GRANTMANUFACTURING", "")]
        [InlineData("REVOKEMANUFACTURING", "")]
        [InlineData("FULLENGINEERSTART", "")]
        [InlineData("FULLENGINEERSTOP", "")]
        public void PanelCommand_GetsThePanelsReply(string cmd, string detail)
        {
            string answ = Panel.ParseCmd("SPC.C.PANEL." + cmd);
            Assert.StartsWith(string.Format("SPC.R.PANEL.{0}.RESULT=0\nSPC.R.PANEL.{0}.RESULT_CMD=0\n", cmd), answ);
            Assert.Contains(detail, answ);
        }

        [Fact]
        public void Alerts_ListedAndReset()
        {
            string alerts = Panel.ParseCmd("SPC.C.PANEL.GETALERTS");
            Assert.Equal("SPC.R.ALERT:2.1.1=Zone 2 Hall tamper\n", alerts);
            Assert.Contains("SPC.R.PANEL.RESETALERT.RESULT_CMD=0\n", Panel.ParseCmd("SPC.C.PANEL.RESETALERT:2.1.1"));
            Assert.Equal("", Panel.ParseCmd("SPC.C.PANEL.GETALERTS"));
        }

        [Fact]
        public void GetConfig_ListsEveryEntityWithDefaults()
        {
            string config = Panel.ParseCmd("SPC.C.PANEL.GETCONFIG");
            foreach (string line in new[] { "AREA.2.AREA_NAME=Store", "AREA.1.LAST_ALARM=0", "ZONE.3.ZONE_ID=3", "ZONE.1.SOAKED=0",
                "DOOR.1.ZONE_ID=1", "DOOR.1.DESOAK_ALLOWED=0", "OUTPUT.2.MG_NAME=Light" })
            {
                Assert.Contains(line + "\n", config);
            }
            Assert.True(config.IndexOf("AREA.") < config.IndexOf("ZONE.") && config.IndexOf("DOOR.") < config.IndexOf("OUTPUT."));
        }

        [Fact]
        public void GetEvent_GivesEachPushedEventOnce()
        {
            while (Panel.ParseCmd("SPC.C.PANEL.GETEVENT") != "")
            {
            }
            Assert.Contains("RESULT_CMD=0", Panel.ParseCmd("SPC.C.AREA.2.Set"));
            string ev = "";
            Assert.True(SpinWait.SpinUntil(() => (ev = Panel.ParseCmd("SPC.C.PANEL.GETEVENT")) != "", 5000));
            Assert.Equal("<EVENT EV_ID=\"103\" AREA_ID=\"2\" />", ev);
            Assert.Equal("", Panel.ParseCmd("SPC.C.PANEL.GETEVENT"));
            Assert.Contains("<EVENT EV_ID=\"103\" AREA_ID=\"2\" />", Panel.ParseCmd("SPC.C.PANEL.GETATSLOG"));
        }

        [Fact]
        public void GetAtsLog_GivesTheReplyXml()
        {
            Assert.StartsWith("<FLEXML_REPLY VER=\"1.0\"><REPLY_GET_FLEXC_ATS_EVENT_LOG RESULT=\"0\" CMD_RESULT=\"0\"", Panel.ParseCmd("SPC.C.PANEL.GETATSLOG"));
        }

        [Theory]
        [InlineData("2", "2")]
        [InlineData("300", "0")]
        [InlineData("x", "0")]
        public void SetLanguage_ReachesTheAlertRequest(string id, string sent)
        {
            Assert.Equal("", Panel.ParseCmd("SPC.C.PANEL.SETLANGUAGE " + id));
            while (fx.PanelLog.TryDequeue(out _))
            {
            }
            Panel.ParseCmd("SPC.C.PANEL.GETALERTS");
            string line = null;
            Assert.True(SpinWait.SpinUntil(() => fx.PanelLog.TryDequeue(out line) && line.StartsWith("CMD_GET_ALERT_STATUS"), 5000));
            Assert.Contains("LANGUAGE=\"" + sent + "\"", line);
        }

        [Theory]
        [InlineData("SPC.C.AREA.1.PartSetA", "SPC.R.AREA.1.PARTSETA.RESULT_CMD=0\n", "SPC.R.AREA.1.PARTSETA.MODE=1\n")]
        [InlineData("SPC.C.AREA.9.Set", "SPC.R.AREA.9.SET.RESULT_CMD=1\n", "")]
        [InlineData("SPC.C.ZONE.3.Isolate", "SPC.R.ZONE.3.ISOLATE.RESULT_CMD=0\n", "SPC.R.ZONE.3.ISOLATE.STATUS=2\n")]
        [InlineData("SPC.C.DOOR.1.OpenPerm", "SPC.R.DOOR.1.OPENPERM.RESULT_CMD=0\n", "SPC.R.DOOR.1.OPENPERM.MODE=2\n")]
        [InlineData("SPC.C.OUTPUT.2.Set", "SPC.R.OUTPUT.2.SET.RESULT_CMD=0\n", "SPC.R.OUTPUT.2.SET.STATE=1\n")]
        [InlineData("spc.c.zone.1.Bogus", "FATAL: command not found", "")]
        public void EntityCommand_ReachesThePanel(string cmd, string result, string detail)
        {
            string answ = Panel.ParseCmd(cmd);
            Assert.Contains(result, answ);
            Assert.Contains(detail, answ);
        }
    }
}
