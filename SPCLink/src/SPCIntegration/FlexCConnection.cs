using System.Collections.Concurrent;
using System.Threading;
using System.Xml.Linq;
using ComLib;

namespace SPCIntegration
{
    /// <summary>
    /// The link to the panel: one command at a time goes out through the connected wait channel;
    /// a frame coming back is either the reply to it or an event, queued for GetEvent.
    /// </summary>
    public class FlexCConnection
    {
        public static readonly FlexCConnection Instance = new FlexCConnection();

        private const int CONSTReplyTimeoutMS = 10 * 1000;

        private readonly object CmdLocker = new object();
        private readonly AutoResetEvent ReplyReceived = new AutoResetEvent(false);
        private readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        private SpcComDeviceListenerWaitChannel Channel;
        private XDocument Reply;

        private FlexCConnection()
        {
        }

        public bool Connected
        {
            get { return Channel != null; }
        }

        internal void Attach(SpcComDeviceListenerWaitChannel ChannelIn)
        {
            Channel = ChannelIn;
        }

        internal void Detach(SpcComDeviceListenerWaitChannel ChannelIn)
        {
            Interlocked.CompareExchange(ref Channel, null, ChannelIn);
        }

        /// <summary>
        /// Gives the panel's reply, or null with msg.ErrorMessage set to a text starting "ERROR:".
        /// The panel user SIMUL gets the canned reply of FlexMLMessage.SimulateReply instead.
        /// </summary>
        public FlexMLMessage ExecuteCmd(FlexMLMessage msg)
        {
            XDocument ReplyDoc = null;
            string Error = "ERROR: not connected";
            if (msg.xmlData.Root.Attribute("PANEL_USERNAME").Value == "SIMUL")
            {
                msg.SimulateReply();
                ReplyDoc = FlexCMessage.Decode(msg.ReplyBuffer, false);
                Error = "ERROR: bad reply";
            }
            else
            {
                lock (CmdLocker)
                {
                    SpcComDeviceListenerWaitChannel ChannelNow = Channel;
                    if (ChannelNow != null)
                    {
                        ReplyReceived.Reset();
                        ChannelNow.Write(FlexCMessage.Frame(msg.CmdBuffer));
                        ReplyDoc = ReplyReceived.WaitOne(CONSTReplyTimeoutMS) ? Reply : null;
                        Error = "ERROR: timeout";
                    }
                }
            }
            if (ReplyDoc == null)
            {
                msg.ErrorMessage = Error;
                return null;
            }
            return new FlexMLMessage(ReplyDoc);
        }

        /// <summary>
        /// Takes one frame from the panel (on the ComLib thread); a frame that fails to decode is
        /// dropped.
        /// </summary>
        internal void OnFrame(byte[] FrameIn)
        {
            XDocument Doc = FlexCMessage.Decode(FrameIn, true);
            if (Doc == null)
            {
                return;
            }
            if (Doc.Root.Name == "EVENT")
            {
                Events.Enqueue(Doc.ToString(SaveOptions.DisableFormatting));
            }
            else if (Doc.Root.Name == "FLEXML_REPLY")
            {
                Reply = Doc;
                ReplyReceived.Set();
            }
        }

        /// <summary>
        /// The next event the panel pushed, or "" when none is queued.
        /// </summary>
        public string GetEvent()
        {
            string Event;
            return Events.TryDequeue(out Event) ? Event : "";
        }
    }
}
