namespace SPCIntegration
{
    class Program
    {
        /// <summary>
        /// SPCLink.exe &lt;inbound pipe handle&gt; &lt;outbound pipe handle&gt; [utf8]
        /// </summary>
        static void Main(string[] args)
        {
            ProgramRun.MainRun(args);
        }
    }
}
