namespace ComLib
{
    /// <summary>
    /// Per-connection buffers for an accepted socket. The receive buffer is allocated elsewhere.
    /// </summary>
    public class GeneralTcpInData
    {
        public byte[] ReadData;
        public int ReadDataLength;
        public byte[] WriteData;
        public byte[] ReadDataRestBuffer;
    }
}
