using System;
using System.Collections;
using System.Collections.Generic;
using SPCIntegration;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace ComLib
{
    /// <summary>
    /// Listens for devices and places each accepted connection in a bounded set of wait channels.
    /// </summary>
    internal class SpcComDeviceListener : GeneralTcpListenSystem
    {

        private readonly WaitChannelList WaitChannels;

        public SpcComDeviceListener(string NameIn, string PortIn, IPAddress IpAddressIn) : base(NameIn, PortIn, IpAddressIn)
        {
            this.WaitChannels = new WaitChannelList(this);
            // Only one wait channel is allowed, so every new connection replaces the one before
            // it.
            this.WaitChannels.MaxWaitChannel = 1;
            this.IO.IdleTimeoutInSeconds = CONSTIdleTimeoutInSeconds;
        }
        public SpcComDeviceListener(string NameIn, string PortIn) : base(NameIn, PortIn)
        {
            this.WaitChannels = new WaitChannelList(this);
            this.WaitChannels.MaxWaitChannel = 1;
            this.IO.IdleTimeoutInSeconds = CONSTIdleTimeoutInSeconds;
        }
        public override void OnScheduling()
        {
            // Asks to listen again on every pass until the listener is connected. This also
            // re-arms it after a close or a failed bind.
            if (this.IO.IsSet(GeneralIOBase.EnumIoState.IO_CONNECTED) == false)
            {
                this.IO.RequestConnect();
            }
            // Closed channels are removed before the remaining ones are scheduled, so a closed
            // channel is never scheduled.
            WaitChannels.DeleteClosedChannels();
            foreach (SpcComDeviceListenerWaitChannel WaitChannel in WaitChannels.OfType<SpcComDeviceListenerWaitChannel>())
            {
                WaitChannel.OnScheduling();
            }
        }

        public override GeneralIOBase.EnumIoReturn OnReadSuccess(GeneralIOData IOData)
        {
            GeneralTcpListenData LocalData = IOData.SpecificData as GeneralTcpListenData;
            // LocalData is set by OnRead just before this call, so AcceptedSock holds the socket
            // that was just accepted.
            SPCTrace.TraceDebug(string.Format("Connection request received from Ip *{0}*", GeneralTools.GetIpAddressString(LocalData.AcceptedSock.RemoteEndPoint)));
            WaitChannels.CreateWaitChannel(LocalData);
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnReadFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnConnectSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnConnectFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnCloseSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnCloseFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override void OnStop()
        {
            this.WaitChannels.DeleteAllWaitChannels();
        }

        private class WaitChannelList : IEnumerable
        {

            private const int CONSTDefaultMaxWaitChannel = 1;
            private readonly SpcComDeviceListener ComDeviceListener;
            public int MaxWaitChannel { get; set; } = CONSTDefaultMaxWaitChannel;

            private readonly List<SpcComDeviceListenerWaitChannel> List = new List<SpcComDeviceListenerWaitChannel>();


            public WaitChannelList(SpcComDeviceListener ComListenerIn)
            {
                this.ComDeviceListener = ComListenerIn;
            }
            public void DeleteWaitChannel(SpcComDeviceListenerWaitChannel WaitChannelIn)
            {
                if (WaitChannelIn != null)
                {
                    WaitChannelIn.Destroy();
                    this.List.Remove(WaitChannelIn);
                    SPCTrace.TraceDebug(string.Format("Waitchannel deleted : {0}", WaitChannelIn.Name));
                }
            }
            public void DeleteAllWaitChannels()
            {
                for (int i = this.List.Count - 1; i >= 0; i--)
                {
                    this.DeleteWaitChannel(this.List[i]);
                }
            }
            private void DeleteOldestWaitChannel()
            {
                SpcComDeviceListenerWaitChannel Oldest = null;
                foreach (SpcComDeviceListenerWaitChannel WaitChannel in this.List)
                {
                    // Strict less-than, so when two channels share the same creation time the
                    // first one in the list is removed.
                    if ((Oldest == null) || (WaitChannel.CreationTime < Oldest.CreationTime))
                    {
                        Oldest = WaitChannel;
                    }
                }
                this.DeleteWaitChannel(Oldest);
            }

            public SpcComDeviceListenerWaitChannel CreateWaitChannel(GeneralTcpListenData GeneralTcpListenDataIn)
            {
                // When the set is full, the oldest channel is destroyed to make room. New
                // connections always win over waiting ones.
                if (this.List.Count >= this.MaxWaitChannel)
                {
                    // No more place on wait channels. 
                    // - Oldest one is removed from list and will be closed soon
                    SPCTrace.TraceDebug("No more free wait channels. Closing one");
                    this.DeleteOldestWaitChannel();
                }
                // Find a free id
                int NewWaitChannelId = 0;
                foreach (SpcComDeviceListenerWaitChannel WaitChannel in this.List)
                {
                    if (WaitChannel.Id > NewWaitChannelId)
                    {
                        break;
                    }
                    NewWaitChannelId = WaitChannel.Id + 1;
                }
                string NewWaitChannelName = string.Format("WaitChannnel_" + NewWaitChannelId);
                SpcComDeviceListenerWaitChannel WC = new SpcComDeviceListenerWaitChannel(NewWaitChannelId, NewWaitChannelName, GeneralTcpListenDataIn);
                this.List.Add(WC);
                // Sorting keeps the list in Id order, which the free-Id search above relies on. It
                // uses the channel type's own comparison.
                this.List.Sort();
                SPCTrace.TraceDebug(string.Format("New waitchannel created : {0} {1}", WC.Name, WC.RemoteIpAddressString));
                return WC;
            }

            public IEnumerator GetEnumerator()
            {
                return this.List.GetEnumerator();
            }

            public void DeleteClosedChannels()
            {
                // Walks backwards so RemoveAt does not skip the channel that follows a removed
                // one.
                for (int i = List.Count - 1; i >= 0; i--)
                {
                    SpcComDeviceListenerWaitChannel WaitChannel = List[i];
                    if (WaitChannel.ChannelState == SpcComDeviceListenerWaitChannel.EnumState.CLOSED)
                    {
                        WaitChannel.Destroy();
                        List.RemoveAt(i);
                        SPCTrace.TraceDebug(string.Format("Waitchannel close : {0}", WaitChannel.Name));
                    }
                }
            }
        }
    }
}
