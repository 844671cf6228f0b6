/*
 * Runs one background loop that repeatedly drives every registered system and then every
 * registered I/O object, and lets other threads check that the loop is still making progress.
 * Start stores the shutdown event and launches the thread. The loop stamps LastAlive before,
 * between and after its two stages, and IsAlive compares that stamp with LoopTimeoutMS. Only one
 * instance exists, reached through Instance.
 */
using System;
using System.Threading;

namespace ComLib
{
    public class GeneralCore
    {
        //************************************************
        // Constant
        //************************************************

        public static readonly GeneralCore Instance = new GeneralCore();

        private const int CONST_LoopTimeMS = 1;
        private const int CONST_LoopTimeoutMS = 10 * 1000;

        //************************************************
        // Specific
        //************************************************
        public int LoopTimeMS { get; set; } = CONST_LoopTimeMS;
        public int LoopTimeoutMS { get; set; } = CONST_LoopTimeoutMS;


        //************************************************
        // Constructor
        //************************************************
        private GeneralCore()
        {
        }

        //************************************************
        // Control
        //************************************************

        public void Start()
        {
            // The event is created here and not handed back to the caller, so nothing outside this
            // class can signal it. The loop then ends only with the process, because the thread is
            // marked as a background thread.
            Start(new ManualResetEvent(false));
        }

        public void Start(ManualResetEvent ShutdownEventIn)
        {
            ShutdownEvent = ShutdownEventIn;

            ServerThread = new Thread(ServerThreadStart);
            ServerThread.IsBackground = true;

            ServerThread.Start();
        }

        private void ServerThreadStart()
        {
            // Each pass waits up to LoopTimeMS for the shutdown signal and then sleeps LoopTimeMS
            // again. With the default of 1 ms, a pass idles about 2 ms plus the time the work
            // takes. Once the event is set, the current pass finishes and the loop exits at the
            // next check.
            while (!ShutdownEvent.WaitOne(LoopTimeMS, false))
            {
                Thread.Sleep(LoopTimeMS);

                LastAlive = DateTime.UtcNow;
                GeneralSystemList.Instance.DoSystems();

                LastAlive = DateTime.UtcNow;
                GeneralIOList.Instance.DoIO();

                LastAlive = DateTime.UtcNow;
            }
        } 

        //************************************************
        // Keep Alive
        //************************************************

        private Thread ServerThread;

        private DateTime LastAlive = DateTime.UtcNow;

        public bool IsAlive()
        {
            // Alive means the last stamp is no older than LoopTimeoutMS. With the default of 10000
            // ms, a stamp at time t keeps this true until t + 10 s, so a single DoSystems or DoIO
            // call running longer than that makes it report false. Before Start, the stamp is the
            // construction time.
            if (LastAlive.AddMilliseconds(LoopTimeoutMS) < DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }

        //************************************************
        // Stop Signal
        //************************************************

        private ManualResetEvent ShutdownEvent { get; set; }
    }
}
