using System.Net;

namespace ComLib
{
    public  class GeneralTcpListenSystem : IGeneralTcpListenSystem
    {
        #region Constants
        public const int CONSTIdleTimeoutInSeconds = -1;
        /// <summary>
        /// Number of pending connections the OS may queue before they are accepted.
        /// </summary>
        private const int CONSTBacklog = 100;
        #endregion

        private int mIdleTimeoutInSeconds = CONSTIdleTimeoutInSeconds;
        public int BackLog { get; private set; } = CONSTBacklog;
        
        
        /// <summary>
        /// Registers the listening I/O object at construction. Listening starts only when a connect
        /// is requested.
        /// </summary>
        public GeneralTcpListenSystem(string NameIn, string PortIn, IPAddress IpAddressIn)
        {
            this.Name = NameIn;
            // Int32.Parse throws on a port string that is not a number, so construction fails
            // then.
            this.Port = System.Int32.Parse(PortIn);
            // A null address means listen on every local IPv4 interface.
            this.IpAddress = IpAddressIn == null ? IPAddress.Any : IpAddressIn;
            this.IO = new GeneralTcpListenIO(this);
            this.IO.IdleTimeoutInSeconds = this.IdleTimeoutInSeconds;
            GeneralIOList.Instance.Add(this.IO);
        }
        public GeneralTcpListenSystem(string NameIn, string PortIn) : this(NameIn, PortIn, null)
        {
        }
        #region Virtual methods
        public virtual void OnScheduling()
        { }

        public virtual GeneralIOBase.EnumIoReturn OnConnectSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnConnectFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnReadSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnReadFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }
        
        public virtual GeneralIOBase.EnumIoReturn OnCloseSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnCloseFailed(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual void OnStop()
        { }
        #endregion
        /// <summary>
        /// Gives derived classes a chance to clean up before the I/O object is deleted.
        /// </summary>
        public void Stop()
        {
            this.OnStop();
            this.IO.DeleteIO();
        }

        protected GeneralIOBase IO { set; get; }
        public int IdleTimeoutInSeconds
        {
            set
            {
                this.mIdleTimeoutInSeconds = value;
                if (this.IO != null)
                {
                    // The value is forwarded to the I/O object once it exists. During construction
                    // IO is still null, so the constructor copies the value itself.
                    this.IO.IdleTimeoutInSeconds = IdleTimeoutInSeconds;
                }
            }
            get
            {
                return this.mIdleTimeoutInSeconds;
            }
        }
        public int Port { protected set; get; }
        public IPAddress IpAddress { protected set; get; }
        public string Name { protected set; get; }
    }
}
