/*
 * Writes plugin messages to the VideoOS environment log, with a source tag made of the plugin
 * short name, a dash and the current managed thread id; TraceError flags the entry as an error.
 */
using VideoOS.Platform;

namespace SPCMipPlugin.Utility
{
    internal static class PluginTrace
    {
        public static void TraceError(string msg)
        {
            Trace(true, msg);
        }

        public static void Trace(string msg)
        {
            Trace(false, msg);
        }

        private static void Trace(bool error, string msg)
        {
            EnvironmentManager.Instance.Log(error, string.Format("{0}-{1}", SPCMipPluginConfiguration.PluginNameShort, System.Threading.Thread.CurrentThread.ManagedThreadId), msg);
        }
    }
}
