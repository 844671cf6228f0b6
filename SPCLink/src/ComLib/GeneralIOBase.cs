/*
 * Base class for one socket-backed I/O endpoint, holding a connection state bit mask, idle-timeout
 * tracking and a set of overridable event hooks. Callers ask for work through RequestConnect,
 * RequestWrite and RequestClose. Each of these checks the current state and then only sets the
 * IO_CONNECT, IO_WRITE or IO_CLOSE bit; other code acts on those bits and calls the matching
 * hooks. OnScheduling asks to close idle connections. DeleteIO clears the connected state, fires
 * OnClose and removes the object from GeneralIOList.
 */
using System;
using System.Net.Sockets;

namespace ComLib
{
    public class GeneralIOBase
    {

        //************************************************
        // Constant
        //************************************************

        public const int CONSTIdleTimeoutInSeconds = -1;
        
        //************************************************
        // Attributes
        //************************************************

        public GeneralIOData IOData;

        //************************************************
        // Status
        //************************************************

        [Flags] 
        public enum EnumIoState
        {
            /// <summary>
            /// Each state is its own bit, so several can be held at once, such as IO_CONNECTED |
            /// IO_WRITE = 3. IO_NULL is the empty mask.
            /// </summary>
            IO_NULL = 0,
            IO_CONNECTED = 1,
            IO_WRITE = 2,
            IO_CONNECT = 8,
            IO_CLOSE = 16
        }

        /// <summary>
        /// Set and UnSet use this backing field directly, because a property cannot be passed by
        /// ref to GeneralFlagHelper.
        /// </summary>
        private EnumIoState mStatus;

        protected EnumIoState Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        //************************************************
        // Idle Management
        //************************************************

        public DateTime LastCommunication { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Any value of zero or below turns off the idle check in OnScheduling; the default of -1
        /// does so.
        /// </summary>
        public int IdleTimeoutInSeconds { get; set; } = CONSTIdleTimeoutInSeconds;
 
        //************************************************
        // Sock IO
        //************************************************

        public Socket Sock;

        //************************************************
        // Constructor / Destructor
        //************************************************

        public GeneralIOBase(IGeneralSystem SystemIn)
        {
            // Each I/O object gets its own data record, bound to the owning system.
            IOData = new GeneralIOData(SystemIn);
        }

        //************************************************
        // Close
        //************************************************

        public void Close()
        {
            // Only raises the IsClosed flag; the state bits, the socket and the list entry are
            // left as they are.
            IsClosed = true;
        }

        public bool IsClosed
        {
            get;
            private set;
        } = false;

 

        //************************************************
        // Scheduling
        //************************************************

        internal EnumIoReturn OnScheduling()
        {

            //***********************
            // IDLE TIMEOUT
            //***********************

            if ((IsSet(EnumIoState.IO_CONNECTED) && ((IdleTimeoutInSeconds > 0))))
            {
                // Example: with a 30 s timeout and the last exchange at time t, the first call
                // after t + 30 s asks for a close. RequestClose sets IO_CLOSE once, and later
                // calls find it already set. LastCommunication only moves when
                // SetLastCommunication is called.
                if (LastCommunication.AddSeconds(IdleTimeoutInSeconds) < DateTime.UtcNow)
                {
                    RequestClose();
                }
            }
            
            // The result is OK whether or not a close was requested.
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Read
        //************************************************

        public virtual EnumIoReturn OnRead(GeneralIOData DataIn)
        {
            // The default hooks do nothing and report OK; subclasses override the ones they need.
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnReadFailed(GeneralIOData DataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnReadSuccess(GeneralIOData DataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Connect
        //************************************************

        public virtual EnumIoReturn OnConnect(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnConnectFailed(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnConnectSuccess(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Write
        //************************************************

        public virtual EnumIoReturn OnWriteBefore(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnWrite(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnWriteSuccess(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnWriteFailed(GeneralIOData IODataIn)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Close
        //************************************************

        public virtual EnumIoReturn OnClose(GeneralIOData iOData)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        public virtual EnumIoReturn OnCloseSuccess(GeneralIOData iOData)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }


        public virtual EnumIoReturn OnCloseFailed(GeneralIOData iOData)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Action on other thread...
        //************************************************

        public virtual EnumIoReturn OnException(GeneralIOData iOData)
        {
            return EnumIoReturn.IO_RETURN_OK;
        }

        //************************************************
        // Status Management
        //************************************************

        public Boolean IsSet(EnumIoState _Status)
        {
            // Reads through the Status property, while Set and UnSet change the field directly;
            // both address the same value.
            return GeneralFlagHelper.IsSet(Status, _Status);
        }

        public void Set(EnumIoState _Status)
        {
            GeneralFlagHelper.Set(ref mStatus, _Status);

            return;
        }

        public void Reset(EnumIoState _Status)
        {
            // Replaces the whole mask with the given value instead of clearing one bit. For
            // example, Reset(IO_CONNECTED) on IO_CONNECTED | IO_WRITE leaves only IO_CONNECTED.
            Status = _Status;

            return;
        }

        public void UnSet(EnumIoState _Status)
        {
            GeneralFlagHelper.Unset(ref mStatus, _Status);

            return;
        }

        //************************************************
        // Request...
        //************************************************

        public enum EnumIoReturn
        {
            IO_RETURN_OK,
            IO_RETURN_CONNECTED,

            IO_RETURN_CLOSING,
            IO_RETURN_CLOSED,

            IO_RETURN_WRITING,
            IO_RETURN_NOTHING_TO_WRITE,
            IO_RETURN_CONNECTING,
            IO_RETURN_NOK
         };

        public EnumIoReturn RequestConnect()
        {
            // Checks run in priority order: an existing connection, then a pending close, then a
            // pending connect. IO_CONNECT is set only when none of these applies. Being already
            // connected also returns OK, so OK alone does not show that a new request was made.
            if (IsSet(EnumIoState.IO_CONNECTED))
            {
                return EnumIoReturn.IO_RETURN_OK;
            }

            if (IsSet(EnumIoState.IO_CLOSE))
            {
                return EnumIoReturn.IO_RETURN_CLOSING;
            }

            if (IsSet(EnumIoState.IO_CONNECT))
            {
                return EnumIoReturn.IO_RETURN_CONNECTING;
            }

            Set(EnumIoState.IO_CONNECT);

            return EnumIoReturn.IO_RETURN_OK;
        }

        public EnumIoReturn RequestClose()
        {
            // A pending close is reported before the connection test, so a close in progress
            // returns CLOSING even after IO_CONNECTED has been cleared. Example: IO_CONNECTED
            // alone gives OK and sets IO_CLOSE, and a second call then returns CLOSING.
            if (IsSet(EnumIoState.IO_CLOSE))
            {
                return EnumIoReturn.IO_RETURN_CLOSING;
            }

            if (!IsSet(EnumIoState.IO_CONNECTED))
            {
                return EnumIoReturn.IO_RETURN_CLOSED;
            }

            Set(EnumIoState.IO_CLOSE);

            return EnumIoReturn.IO_RETURN_OK;
        }

        public EnumIoReturn RequestWrite()
        {
            // A write needs a live connection, no pending close and no earlier write still
            // flagged. IO_WRITE stays set until other code clears it, so repeated calls return
            // WRITING.
            if (!IsSet(EnumIoState.IO_CONNECTED))
            {
                return EnumIoReturn.IO_RETURN_CLOSED;
            }

            if (IsSet(EnumIoState.IO_CLOSE))
            {
                return EnumIoReturn.IO_RETURN_CLOSING;
            }

            if (IsSet(EnumIoState.IO_WRITE))
            {
                return EnumIoReturn.IO_RETURN_WRITING;
            }

            Set(EnumIoState.IO_WRITE);
            
            return EnumIoReturn.IO_RETURN_OK;
        }

        public void DeleteIO()
        {
            // OnClose fires only if the connected bit was set. The bit is cleared before the hook
            // runs, so the hook sees the object as disconnected. The removal from the list happens
            // in every case.
            if (IsSet(EnumIoState.IO_CONNECTED))
            {
                UnSet(EnumIoState.IO_CONNECTED);
                OnClose(IOData);
            }

            GeneralIOList.Instance.Delete(this);
        }

        public void SetLastCommunication()
        {
            // Restarts the idle countdown that OnScheduling measures from.
            LastCommunication = DateTime.UtcNow;
        }

        public string ConnectionInfoString
        {
            get { return String.Format("Local : {0} ; Remote : {1}", GeneralTools.GetLocalEndpointInfoString(Sock), GeneralTools.GetRemoteEndpointInfoString(Sock)); }
        }

        public string LocalConnectionInfoString
        {
            get { return String.Format("Local : {0}", GeneralTools.GetLocalEndpointInfoString(Sock)); }
        }
    }
}
