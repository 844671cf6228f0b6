namespace ComLib
{
    public partial class GeneralTcpInSystem : IGeneralTcpInSystem
    {
        #region Constants
        /// <summary>
        /// A value of -1 is handed to the I/O object as the idle timeout.
        /// </summary>
        public const int CONSTIdleTimeoutInSeconds = -1;
        #endregion

        private int mIdleTimeoutInSeconds = CONSTIdleTimeoutInSeconds;
        public int IdleTimeoutInSeconds
        {
            set
            {
                mIdleTimeoutInSeconds = value;
                // IO is still null while the constructor runs, so the constructor copies the value
                // itself; afterwards every new value is forwarded to the I/O object.
                if (IO != null)
                {
                    IO.IdleTimeoutInSeconds = value;
                }
            }
            get
            {
                return mIdleTimeoutInSeconds;
            }
        }

        /// <summary>
        /// Takes over a socket that the listener has already accepted and registers it for polling
        /// right away. The connect request is not raised here.
        /// </summary>
        public GeneralTcpInSystem(string NameIn, GeneralTcpListenData GeneralTcpListenDataIn)
        {
            Name = NameIn;
            IO = new GeneralTcpInIO(this);
            IO.Sock = GeneralTcpListenDataIn.AcceptedSock;
            // This reads the property's default value, because an initializer cannot have run with
            // a different value yet. A value set after construction goes through the setter.
            IO.IdleTimeoutInSeconds = IdleTimeoutInSeconds;
            GeneralIOList.Instance.Add(IO);
        }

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

        public virtual GeneralIOBase.EnumIoReturn OnWriteBefore(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnWriteSuccess(GeneralIOData IOData)
        {
            return GeneralIOBase.EnumIoReturn.IO_RETURN_OK;
        }

        public virtual GeneralIOBase.EnumIoReturn OnWriteFailed(GeneralIOData IOData)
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

        protected GeneralIOBase IO { set; get; }
        public string Name { private set; get; }
    }
}
