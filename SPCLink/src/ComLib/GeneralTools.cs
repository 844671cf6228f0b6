using System.Net;
using System.Net.Sockets;

namespace ComLib
{
    public static class GeneralTools
    {
        public static IPAddress GetIpAddress(EndPoint EndPointIn)
        {
            IPEndPoint IpEndPoint = EndPointIn as IPEndPoint;
            if (IpEndPoint == null)
            {
                return null;
            }
            return IpEndPoint.Address;
        }

        public static string GetIpAddressString(EndPoint EndPointIn)
        {
            IPAddress IpAddress = GetIpAddress(EndPointIn);
            if (IpAddress == null)
            {
                return "unknown";
            }
            return IpAddress.ToString();
        }

        /// <summary>
        /// Returns -1 when the endpoint is not an IP endpoint.
        /// </summary>
        public static int GetIpPort(EndPoint EndPointIn)
        {
            IPEndPoint IpEndPoint = EndPointIn as IPEndPoint;
            if (IpEndPoint == null)
            {
                return -1;
            }
            return IpEndPoint.Port;
        }

        /// <summary>
        /// Returns an empty string if the endpoint can't be read, for example on a socket that is
        /// closed or disposed.
        /// </summary>
        public static string GetLocalEndpointInfoString(Socket SocketIn)
        {
            try
            {
                return string.Format("{0}:{1}", GetIpAddressString(SocketIn.LocalEndPoint), GetIpPort(SocketIn.LocalEndPoint));
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetRemoteEndpointInfoString(Socket SocketIn)
        {
            try
            {
                return string.Format("{0}:{1}", GetIpAddressString(SocketIn.RemoteEndPoint), GetIpPort(SocketIn.RemoteEndPoint));
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
