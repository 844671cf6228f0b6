namespace ComLib
{
    /// <summary>
    /// Carries the socket produced by one Accept call from the listener to whoever consumes it.
    /// </summary>
    public class GeneralTcpListenData
    {
        public System.Net.Sockets.Socket AcceptedSock;
    }
}
