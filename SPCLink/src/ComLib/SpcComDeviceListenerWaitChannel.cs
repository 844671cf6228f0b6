using System;
using System.Threading;
using SPCIntegration;

namespace ComLib
{
    /// <summary>
    /// One accepted panel connection. It cuts the received bytes into frames (4-byte big-endian
    /// length, then the frame) for FlexCConnection and writes the frame FlexCConnection leaves
    /// pending.
    /// </summary>
    internal class SpcComDeviceListenerWaitChannel : GeneralTcpInSystem, IComparable<SpcComDeviceListenerWaitChannel>
    {
        private const int CONSTReadBufferSize = 8192;

        public enum EnumState
        {
            OPEN,
            CLOSED
        }

        private readonly GeneralTcpInData Data = new GeneralTcpInData();
        private byte[] PendingWrite;

        public SpcComDeviceListenerWaitChannel(int IdIn, string NameIn, GeneralTcpListenData GeneralTcpListenDataIn) : base(NameIn, GeneralTcpListenDataIn)
        {
            Id = IdIn;
            RemoteIpAddressString = GeneralTools.GetIpAddressString(GeneralTcpListenDataIn.AcceptedSock.RemoteEndPoint);
            Data.ReadData = new byte[CONSTReadBufferSize];
            IO.IOData.SpecificData = Data;
            IO.RequestConnect();
        }

        public int Id { get; private set; }
        public DateTime CreationTime { get; private set; } = DateTime.UtcNow;
        public string RemoteIpAddressString { get; private set; }
        public EnumState ChannelState { get; private set; } = EnumState.OPEN;

        public int CompareTo(SpcComDeviceListenerWaitChannel Other)
        {
            return Id.CompareTo(Other.Id);
        }

        /// <summary>
        /// Called from any thread; the ComLib thread writes the frame on its next pass.
        /// </summary>
        public void Write(byte[] FrameIn)
        {
            Volatile.Write(ref PendingWrite, FrameIn);
        }

        public override void OnScheduling()
        {
            if ((Volatile.Read(ref PendingWrite) != null) && (IO.RequestWrite() == GeneralIOBase.EnumIoReturn.IO_RETURN_OK))
            {
                Data.WriteData = Interlocked.Exchange(ref PendingWrite, null);
            }
        }

        public void Destroy()
        {
            FlexCConnection.Instance.Detach(this);
            Stop();
        }

        public override GeneralIOBase.EnumIoReturn OnConnectSuccess(GeneralIOData IOData)
        {
            FlexCConnection.Instance.Attach(this);
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        /// <summary>
        /// Appends the bytes just read to those kept from before and hands on every complete
        /// frame; an incomplete one stays in ReadDataRestBuffer.
        /// </summary>
        public override GeneralIOBase.EnumIoReturn OnReadSuccess(GeneralIOData IOData)
        {
            byte[] Rest = Data.ReadDataRestBuffer ?? new byte[0];
            byte[] Buf = new byte[Rest.Length + Data.ReadDataLength];
            Buffer.BlockCopy(Rest, 0, Buf, 0, Rest.Length);
            Buffer.BlockCopy(Data.ReadData, 0, Buf, Rest.Length, Data.ReadDataLength);
            int Pos = 0;
            while (Buf.Length - Pos >= 4)
            {
                int Len = (Buf[Pos] << 24) | (Buf[Pos + 1] << 16) | (Buf[Pos + 2] << 8) | Buf[Pos + 3];
                if (Buf.Length - Pos - 4 < Len)
                {
                    break;
                }
                byte[] Frame = new byte[Len];
                Buffer.BlockCopy(Buf, Pos + 4, Frame, 0, Len);
                Pos += 4 + Len;
                FlexCConnection.Instance.OnFrame(Frame);
            }
            Data.ReadDataRestBuffer = new byte[Buf.Length - Pos];
            Buffer.BlockCopy(Buf, Pos, Data.ReadDataRestBuffer, 0, Data.ReadDataRestBuffer.Length);
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnReadFailed(GeneralIOData IOData)
        {
            SPCTrace.TraceDebug(string.Format("{0} read failed : {1}", Name, IOData.Error));
            IO.RequestClose();
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public override GeneralIOBase.EnumIoReturn OnCloseSuccess(GeneralIOData IOData)
        {
            return OnClosed();
        }

        public override GeneralIOBase.EnumIoReturn OnCloseFailed(GeneralIOData IOData)
        {
            return OnClosed();
        }

        private GeneralIOBase.EnumIoReturn OnClosed()
        {
            FlexCConnection.Instance.Detach(this);
            ChannelState = EnumState.CLOSED;
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }
    }
}
