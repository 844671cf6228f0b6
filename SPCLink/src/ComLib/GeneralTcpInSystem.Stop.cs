namespace ComLib
{
    public partial class GeneralTcpInSystem
    {
        /// <summary>
        /// Closes the socket if it is still connected and takes the I/O object off the I/O list.
        /// </summary>
        public void Stop()
        {
            IO.DeleteIO();
        }
    }
}
