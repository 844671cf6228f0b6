namespace ComLib
{
    /// <summary>
    /// Common contract for every subsystem; the TCP in and listen contracts both extend it.
    /// </summary>
    public interface IGeneralSystem
    {
        string Name { get; }
        void Stop();
        void OnScheduling();
    }
}
