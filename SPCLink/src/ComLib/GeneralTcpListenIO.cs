using System;
using System.Net;
using System.Net.Sockets;

namespace ComLib
{
    /// <summary>
    /// Socket I/O for the listening socket. Here "connect" means bind and listen, and "read" means
    /// accept.
    /// </summary>
    public class GeneralTcpListenIO : GeneralIOBase
    {
        private readonly IGeneralTcpListenSystem Sys;

        public GeneralTcpListenIO(IGeneralTcpListenSystem SysIn) : base(SysIn)
        { 
            this.Sys = SysIn; 
        }

        public override EnumIoReturn OnConnect(GeneralIOData IOData)
        {
            try
            {
                SetLastCommunication();
                // The address family follows the configured address, so an IPv6 address gets an
                // IPv6 socket.
                Socket SockConnect = new Socket(this.Sys.IpAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // To enable a socket to accept connections, you must first create a Socket using the 
                // Socket class constructor. If you are using a connection-oriented protocol such as TCP, 
                // you must then allocate a local address and port number to the socket with Bind.To accept 
                // connections, create a socket, call Bind to assign to the socket a local end point that 
                // will accept connections, and then call Listen to listens for connections. 
                // When a connection request arrives, call Accept to accept the incoming connection request 
                // or use BeginAccept to asynchronously accept the incoming connection request. 
                // If you call Accept, the method blocks until an incoming connection attempt is queued. 
                // If you are using a connectionless protocol such as UDP, you do not have to call Listen; 
                // simply call BeginReceiveFrom to asynchronously accept incoming datagrams,
                // or call ReceiveFrom to synchronously receive the datagrams.
                try
                {
                    SockConnect.Bind(new IPEndPoint(this.Sys.IpAddress, this.Sys.Port));
                    SockConnect.Listen(this.Sys.BackLog);
                }
                catch
                {
                    // Close the socket if it wasn't successfully connected
                    SockConnect.Dispose();
                    // The exception is rethrown after Dispose, so the outer catch records it and
                    // the socket is never stored in Sock.
                    throw;
                }

                // Save the listening socket
                this.Sock = SockConnect;
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
        }

        public override EnumIoReturn OnConnectSuccess(GeneralIOData IOData)
        {
            SetLastCommunication();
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
                // A new data object is made for every accept, so each accepted socket reaches
                // OnReadSuccess in its own instance.
                GeneralTcpListenData LocalData = new GeneralTcpListenData();
                IOData.SpecificData = LocalData;
                // Accept does not block here, because this is only called after Select reported
                // the listening socket readable.
                LocalData.AcceptedSock = this.Sock.Accept();
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
        }

        public override EnumIoReturn OnReadSuccess(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnReadSuccess(IOData);
        }

        public override EnumIoReturn OnReadFailed(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnReadFailed(IOData);
        }

        /// <summary>
        /// Closes only the listening socket. Sockets that were already accepted keep running.
        /// </summary>
        public override EnumIoReturn OnClose(GeneralIOData IOData)
        {
            try
            {
                SetLastCommunication();
                // Close the socket used to accept connection request
                // This has no effect on already accepted connections
                base.Sock.Close();
                return EnumIoReturn.IO_RETURN_OK;
            }
            catch (Exception e)
            {
                IOData.AddError(e);
                return EnumIoReturn.IO_RETURN_NOK;
            }
        }

        public override EnumIoReturn OnCloseSuccess(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnCloseSuccess(IOData);
        }

        public override EnumIoReturn OnCloseFailed(GeneralIOData IOData)
        {
            SetLastCommunication();
            return this.Sys.OnCloseFailed(IOData);
        }
    }
}
