namespace ComLib
{
    /// <summary>
    /// Callbacks for outgoing TCP connections; each returns an EnumIoReturn for the IO layer to act
    /// on.
    /// </summary>
    public interface IGeneralTcpInSystem : IGeneralSystem
    {
        GeneralIOBase.EnumIoReturn OnConnectSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnConnectFailed(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnReadSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnReadFailed(GeneralIOData IOData);
        /// <summary>
        /// Only the outgoing contract has OnWriteBefore and the write callbacks; the listen
        /// contract has none.
        /// </summary>
        GeneralIOBase.EnumIoReturn OnWriteBefore(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnWriteSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnWriteFailed(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnCloseSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnCloseFailed(GeneralIOData IOData);
    }

    /// <summary>
    /// A listening endpoint supplies the port, address and backlog and gets the same callbacks
    /// minus writing.
    /// </summary>
    public interface IGeneralTcpListenSystem : IGeneralSystem
    {
        int Port { get; }

        System.Net.IPAddress IpAddress { get; }

        /// <summary>
        /// Passed as the queue length of pending connections.
        /// </summary>
        int BackLog { get; }

        GeneralIOBase.EnumIoReturn OnConnectSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnConnectFailed(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnReadSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnReadFailed(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnCloseSuccess(GeneralIOData IOData);
        GeneralIOBase.EnumIoReturn OnCloseFailed(GeneralIOData IOData);
    }
}
