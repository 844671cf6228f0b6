using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SPCIntegration
{
    class ProgramRun
    {
        public static string LicenseUser;
        public static string LicensePWD;

        /// <summary>
        /// Needs at least the two pipe handles. With fewer arguments, it returns without doing
        /// anything.
        /// </summary>
        internal static void MainRun(string[] args)
        {
            if (args.Length >= 2)
            {
                RunPipes(args);
                return;
            }
        }

        /// <summary>
        /// args[0] is the inbound pipe handle and args[1] is the outbound handle. If args[2] is
        /// "utf8", UTF-8 is used for both pipes; otherwise the system default encoding is used.
        /// </summary>
        static void RunPipes(string[] args)
        {
            SPCTrace.TraceDebug("starting... " + typeof(ProgramRun).Assembly.GetName().Version?.ToString());
            try
            {
                // Deal with Encoding
                System.Text.Encoding SPCEncoding = System.Text.Encoding.Default;
                if (args.Length > 2)
                    if (args[2] == "utf8")
                        SPCEncoding = System.Text.Encoding.UTF8;

                //**** Start the ComLib
                ComLib.GeneralCore.Instance.LoopTimeMS = 1;
                // ComLib has to be running before commands are parsed from the pipe.
                ComLib.GeneralCore.Instance.Start();
                //**** End start the ComLib

                using (PipeStream pipeIn = new AnonymousPipeClientStream(PipeDirection.In, args[0]))
                using (PipeStream pipeOut = new AnonymousPipeClientStream(PipeDirection.Out, args[1]))
                using (StreamReader sr = new StreamReader(pipeIn,SPCEncoding))
                using (StreamWriter sw = new StreamWriter(pipeOut, SPCEncoding))
                {
                    // AutoFlush sends each reply immediately instead of leaving it in the writer
                    // buffer.
                    sw.AutoFlush = true;
                    string cmd;
                    // ReadLine returns null once the host closes its end, which ends the loop.
                    while ((cmd = sr.ReadLine()) != null)
                    {
                        // GETEVENT is polled repeatedly, so it is only traced when it returns
                        // something.
                        if (cmd != "SPC.C.PANEL.GETEVENT")
                            SPCTrace.TraceDebug("RCV: " + cmd);
                        
                        var answ = SPCManager.Panel.ParseCmd(cmd);
                        answ += Environment.NewLine;
                        // The check adds the newline that WriteLine appends. If the total lands on
                        // a multiple of 1024, one more newline is added so it does not. For
                        // example, 1020 characters plus two newlines plus two more makes 1024, so
                        // another newline is appended.
                        if (answ.Length > 0 && ((answ.Length + Environment.NewLine.Length) % 1024 == 0))
                            answ += Environment.NewLine;
                        
                        // The same rule is applied to the byte count in the pipe's encoding, because
                        // multi-byte characters make it differ from the character count.
                        if (answ.Length > 0 && ((SPCEncoding.GetByteCount(answ) + Environment.NewLine.Length) % 1024 == 0))
                            answ += Environment.NewLine;
                        

                        sw.WriteLine(answ);

                        if (cmd != "SPC.C.PANEL.GETEVENT")
                        {
                            SPCTrace.TraceDebug("SND: " + answ);
                        }
                        else
                        {
                            // answ always ends with a newline, so an empty answer is whitespace
                            // only; just a pending event is traced.
                            if (!string.IsNullOrWhiteSpace(answ))
                            {
                                SPCTrace.TraceDebug("RCV: " + cmd);
                                SPCTrace.TraceDebug("SND: " + answ);
                            }
                        }
                        
                        // This blocks until the host has read the reply, so replies are not
                        // written ahead of the reader. It exists only on Windows.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                            pipeOut.WaitForPipeDrain();
                    }
                    SPCTrace.TraceDebug("[CLIENT] receveived nothing");
                }
            }
            catch (Exception ex)
            {
                SPCTrace.TraceDebug("Client Fatal: "+ ex.Message);
                SPCTrace.TraceDebug("Client Fatal Stack: " + ex.StackTrace);
            }
        }


    }
}
