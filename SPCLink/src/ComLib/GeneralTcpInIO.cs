using System;
using System.Net.Sockets;
using SPCIntegration;

namespace ComLib
{
    /// <summary>
    /// Socket I/O for one accepted connection. Each event refreshes the last-communication time and
    /// then forwards to the owning system.
    /// </summary>
    public class GeneralTcpInIO : GeneralIOBase
    {
        private readonly IGeneralTcpInSystem Sys;

        public GeneralTcpInIO(IGeneralTcpInSystem SysIn) : base(SysIn)
        {
            this.Sys = SysIn;
        }

        public override EnumIoReturn OnConnect(GeneralIOData IOData)
        {
            SetLastCommunication();
            return EnumIoReturn.IO_RETURN_OK;
        }

        public override EnumIoReturn OnConnectSuccess(GeneralIOData IOData)
        {
            SetLastCommunication();
            GeneralTcpInData LocalData = IOData.SpecificData as GeneralTcpInData;
            // Clears any leftover partial message and pending write, so the new connection does
            // not reuse bytes from a previous one.
            LocalData.ReadDataRestBuffer = null;
            LocalData.WriteData = null;
            return this.Sys.OnConnectSuccess(IOData);
        }

        public override EnumIoReturn OnConnectFailed(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnConnectFailed(IOData);
        }

        public override EnumIoReturn OnRead(GeneralIOData IOData)
        {
            try
            {
                SetLastCommunication();
                GeneralTcpInData Data = IOData.SpecificData as GeneralTcpInData;
                // Receive fills at most ReadData.Length bytes. ReadDataLength gives how many of
                // them are valid.
                Data.ReadDataLength = this.Sock.Receive(Data.ReadData);
                // Zero bytes read after Select reported the socket readable means the peer closed
                // the connection in an orderly way.
                if (Data.ReadDataLength == 0)
                {
                    IOData.AddError("Error on socket : 0 bytes read on socket");
                    return EnumIoReturn.IO_RETURN_CLOSED;
                }
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
        }

        public override EnumIoReturn OnReadSuccess(GeneralIOData DataIn)
        {
            SetLastCommunication();
            return this.Sys.OnReadSuccess(DataIn);
        }

        public override EnumIoReturn OnReadFailed(GeneralIOData DataIn)
        {
            SetLastCommunication();
            return this.Sys.OnReadFailed(DataIn);
        }

        public override EnumIoReturn OnWriteBefore(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnWriteBefore(IOData);
        }

        public override EnumIoReturn OnWrite(GeneralIOData IOData)
        {
            try
            {
                SetLastCommunication();
                GeneralTcpInData LocalData = IOData.SpecificData as GeneralTcpInData;
                SPCTrace.TraceDebug("Writing bytes to socket - " + LocalData.WriteData.Length.ToString());
                // Send is called once and its returned byte count is not checked, so a partial
                // send is still reported as success.
                Sock.Send(LocalData.WriteData);
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
        }

        public override EnumIoReturn OnWriteSuccess(GeneralIOData IOData)
        {
            SetLastCommunication();
            GeneralTcpInData LocalData = IOData.SpecificData as GeneralTcpInData;
            // The pending write buffer is cleared on both success and failure, so nothing is sent
            // again automatically.
            LocalData.WriteData = null;
            return this.Sys.OnWriteSuccess(IOData);
        }

        public override EnumIoReturn OnWriteFailed(GeneralIOData IOData)
        {
            SetLastCommunication();
            GeneralTcpInData LocalData = IOData.SpecificData as GeneralTcpInData;
            LocalData.WriteData = null;
            return this.Sys.OnWriteFailed(IOData);
        }

        public override EnumIoReturn OnClose(GeneralIOData IOData)
        {
            try
            {
                SetLastCommunication();
                // Shutdown comes first so both directions are ended before the disconnect and
                // close. Any exception in this sequence reports the close as failed; the socket is
                // closed either way.
                this.Sock.Shutdown(SocketShutdown.Both);
                this.Sock.Disconnect(false);
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
            finally
            {
                this.Sock.Close();
            }
        }

        public override EnumIoReturn OnCloseSuccess(GeneralIOData DataIn)
        {
            SetLastCommunication();
            return this.Sys.OnCloseSuccess(DataIn);
        }

        public override EnumIoReturn OnCloseFailed(GeneralIOData DataIn)
        {
            SetLastCommunication();
            return this.Sys.OnCloseFailed(DataIn);
        }
    }
}
