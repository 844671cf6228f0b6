using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using SPCIntegration;

namespace ComLib
{
    /// <summary>
    /// Handle general I/O base
    /// </summary>
    public class GeneralIOList
    {
        /// <summary>
        /// All list access goes through this lock, so Add and Delete from other threads wait until
        /// a scheduling pass has finished.
        /// </summary>
        private readonly object ListLocker = new object();
        private readonly List<GeneralIOBase> List = new List<GeneralIOBase>();
        public static readonly GeneralIOList Instance = new GeneralIOList();

        private GeneralIOList()
        {

        }
        /// <summary>
        /// One scheduling pass: run each item's OnScheduling, handle pending close and connect
        /// requests, then poll every connected socket once with a zero timeout and dispatch errors,
        /// reads and writes.
        /// </summary>
        public void DoIO()
        {
            lock (this.ListLocker)
            {
                try
                {
                    ArrayList rListRead = new ArrayList();
                    ArrayList rListWrite = new ArrayList();
                    ArrayList rListError = new ArrayList();
                    // Walks backwards so an item removed from the list during its own callbacks
                    // does not shift the items still to be visited.
                    for (int i = Instance.List.Count - 1; i >= 0; i--)
                    {
                        GeneralIOBase IOItem = Instance.List[i];
                        IOItem.OnScheduling();
                        // Close is handled before connect, so an item asked to close and reconnect
                        // in the same pass is closed first and then connected again.
                        if (IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CLOSE))
                        {
                            IOItem.UnSet(GeneralIOBase.EnumIoState.IO_CLOSE);
                            if (IOItem.OnClose(IOItem.IOData) == GeneralIOBase.EnumIoReturn.IO_RETURN_OK)
                            {
                                // The connected flag is cleared whether or not the close
                                // succeeded, so the socket is never polled again after a close
                                // attempt.
                                IOItem.UnSet(GeneralIOBase.EnumIoState.IO_CONNECTED);
                                IOItem.OnCloseSuccess(IOItem.IOData);
                            }
                            else
                            {
                                IOItem.UnSet(GeneralIOBase.EnumIoState.IO_CONNECTED);
                                IOItem.OnCloseFailed(IOItem.IOData);
                            }
                        }
                        if (IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CONNECT))
                        {
                            IOItem.UnSet(GeneralIOBase.EnumIoState.IO_CONNECT);
                            if (IOItem.OnConnect(IOItem.IOData) == GeneralIOBase.EnumIoReturn.IO_RETURN_OK)
                            {
                                // Reset rather than UnSet: after a successful connect the state is
                                // replaced by connected alone.
                                IOItem.Reset(GeneralIOBase.EnumIoState.IO_CONNECTED);
                                IOItem.OnConnectSuccess(IOItem.IOData);
                            }
                            else
                            {
                                IOItem.OnConnectFailed(IOItem.IOData);
                            }
                        }
                        else if (IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CONNECTED))
                        {
                            // The socket only goes into the write list while a write is pending;
                            // otherwise Select would report it writable on every pass.
                            if (IOItem.IsSet(GeneralIOBase.EnumIoState.IO_WRITE))
                            {
                                rListWrite.Add(IOItem.Sock);
                            }
                            rListRead.Add(IOItem.Sock);
                            rListError.Add(IOItem.Sock);
                        }
                    }
                    try
                    {
                        // Empty lists are passed to Select as null, since the lists given to
                        // Select must not all be empty.
                        if (rListRead.Count == 0)
                        {
                            rListRead = null;
                        }
                        if (rListWrite.Count == 0)
                        {
                            rListWrite = null;
                        }
                        if (rListError.Count == 0)
                        {
                            rListError = null;
                        }
                        if (((rListRead != null) || (rListWrite != null)) || (rListError != null))
                        {
                            // A zero timeout means Select does not block. It removes from each
                            // list every socket that is not ready, so Contains below tests
                            // readiness.
                            System.Net.Sockets.Socket.Select(rListRead, rListWrite, rListError, 0);
                            for (int i = Instance.List.Count - 1; i >= 0; i--)
                            {
                                GeneralIOBase IOItem = Instance.List[i];
                                // Errors are handled first. RequestClose is taken to set the close
                                // flag, which the read and write checks below test, so a socket in
                                // error is neither read nor written in the same pass.
                                if (IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CONNECTED) && (rListError != null))
                                {
                                    if (rListError.Contains(IOItem.Sock))
                                    {
                                        IOItem.RequestClose();
                                        IOItem.OnException(IOItem.IOData);
                                    }
                                }
                                if (
                                    IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CONNECTED) 
                                    && !IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CLOSE) 
                                    && (rListRead != null)
                                )
                                {
                                    // On a listening socket, being readable means a connection is
                                    // waiting, so OnRead accepts it instead of receiving data.
                                    if (rListRead.Contains(IOItem.Sock))
                                    {
                                        if (IOItem.OnRead(IOItem.IOData) == GeneralIOBase.EnumIoReturn.IO_RETURN_OK)
                                        {
                                            IOItem.OnReadSuccess(IOItem.IOData);
                                        }
                                        else
                                        {
                                            IOItem.OnReadFailed(IOItem.IOData);
                                        }
                                    }
                                }
                                if (
                                    IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CONNECTED)
                                    && !IOItem.IsSet(GeneralIOBase.EnumIoState.IO_CLOSE)
                                    && (rListWrite != null)
                                )
                                {
                                    if (rListWrite.Contains(IOItem.Sock))
                                    {
                                        // The write request is cleared before the write is tried,
                                        // so a failed or rejected write is not retried unless it
                                        // is requested again.
                                        IOItem.UnSet(GeneralIOBase.EnumIoState.IO_WRITE);
                                        // OnWriteBefore lets the system reject or prepare the
                                        // write; a rejection is reported through OnWriteFailed,
                                        // the same as a failed send.
                                        if (IOItem.OnWriteBefore(IOItem.IOData) == GeneralIOBase.EnumIoReturn.IO_RETURN_OK)
                                        {
                                            if (IOItem.OnWrite(IOItem.IOData) == GeneralIOBase.EnumIoReturn.IO_RETURN_OK)
                                            {
                                                IOItem.OnWriteSuccess(IOItem.IOData);
                                            }
                                            else
                                            {
                                                IOItem.OnWriteFailed(IOItem.IOData);
                                            }
                                        }
                                        else
                                        {
                                            IOItem.OnWriteFailed(IOItem.IOData);
                                        }
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SPCTrace.TraceDebug("DoIO select failed : " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    SPCTrace.TraceDebug("DoIO scheduling failed : " + ex.Message);
                }
            }
        }
        public void Clear()
        {
            lock (this.ListLocker)
            {
                // Removes the first element Count times. Delete takes the same lock again, which a
                // Monitor lock allows from the same thread.
                for (int i = (this.List.Count - 1); i >= 0; i--)
                {
                    this.Delete(this.List[0]);
                }
            }
        }
        public void Add(GeneralIOBase IOItemIn)
        {
            lock (this.ListLocker)
            {
                this.List.Add(IOItemIn);
            }
        }
        /// <summary>
        /// Only removes the item from the list. The item's socket is not closed here.
        /// </summary>
        internal void Delete(GeneralIOBase iOBase)
        {
            lock (this.ListLocker)
            {
                 this.List.Remove(iOBase);
            }
        }
    }
}
