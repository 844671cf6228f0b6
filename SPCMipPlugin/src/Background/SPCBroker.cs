using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Background
{
    /// <summary>
    /// Runs one SPCLink.exe for a panel and talks to it over a pair of pipes, one command line and
    /// one answer at a time.
    /// </summary>
    internal class SPCBroker
    {
        /// <summary>
        /// GetConfig row layout per kind: the kind, then the attributes in this order. The
        /// OUTPUT_ID column of an output row is its MG_ID.
        /// </summary>
        private static readonly string[][] configColumns =
        {
            new[] { "AREA", "AREA_ID", "AREA_NAME", "PARTSETA_ENABLE", "PARTSETB_ENABLE", "MODE", "NOT_READY_UNSET", "NOT_READY_SET" },
            new[] { "ZONE", "ZONE_ID", "ZONE_NAME", "TYPE", "AREA_ID", "INHIBIT_ALLOWED", "DEINHIBIT_ALLOWED", "ISOLATE_ALLOWED",
                "DEISOLATE_ALLOWED", "RESTORE_ALLOWED", "STATUS", "INPUT", "PROC_STATE" },
            new[] { "DOOR", "DOOR_ID", "ZONE_NAME", "AREA_ID", "AREA_NAME", "ENTRY_EXIT", "STATUS", "MODE", "ZONE_ID" },
            new[] { "OUTPUT", "MG_ID", "MG_NAME", "STATE" },
        };

        private readonly object cmdLock = new object();
        private readonly String address;
        private Process link;
        private StreamWriter toLink;
        private Stream fromLink;

        /// <summary>
        /// address is "port user password key", as PanelItem.spcAddress gives it.
        /// </summary>
        public SPCBroker(String address)
        {
            this.address = address;
        }

        /// <summary>
        /// Starts SPCLink.exe from the plug-in's folder and asks it to listen for the panel. Gives
        /// SPCLink's answer, "OK" followed by a newline on success.
        /// </summary>
        public String Connect()
        {
            // ComProgram starts with backslashes; left in place outside Windows they would give the
            // child a wrong folder of its own, where it looks for its libraries.
            var exe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + SPCMipPluginConfiguration.ComProgram;
            var info = new ProcessStartInfo(exe.Replace('\\', Path.DirectorySeparatorChar))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            PluginTrace.Trace("Starting " + info.FileName);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var pipeOut = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
                var pipeIn = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
                info.Arguments = String.Format("{0} {1} utf8", pipeOut.GetClientHandleAsString(), pipeIn.GetClientHandleAsString());
                link = Process.Start(info);
                pipeOut.DisposeLocalCopyOfClientHandle();
                pipeIn.DisposeLocalCopyOfClientHandle();
                toLink = new StreamWriter(pipeOut, new UTF8Encoding(false));
                fromLink = pipeIn;
            }
            else
            {
                // Mono closes inherited handles in Process.Start, so SPCLink gets its standard
                // input and output as pipes instead.
                info.Arguments = "0 1 utf8";
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                link = Process.Start(info);
                toLink = new StreamWriter(link.StandardInput.BaseStream, new UTF8Encoding(false));
                fromLink = link.StandardOutput.BaseStream;
            }
            toLink.AutoFlush = true;
            // SPCLink's UTF-8 writer puts a byte order mark before its first answer.
            return DoCmd("SPC.C.PANEL.CONNECT " + address).TrimStart('\uFEFF');
        }

        /// <summary>
        /// Closes SPCLink's input, which ends its command loop, and kills it if it has not exited
        /// within a second.
        /// </summary>
        public void Disconnect()
        {
            var proc = link;
            link = null;
            if (proc == null)
            {
                return;
            }
            try
            {
                toLink.Close();
            }
            catch (IOException)
            {
                // SPCLink already gone
            }
            if (!proc.WaitForExit(1000))
            {
                proc.Kill();
            }
            fromLink.Close();
            proc.Dispose();
            PluginTrace.Trace("SPCLink stopped");
        }

        /// <summary>
        /// Sends one command line and gives SPCLink's answer. Every answer ends in an empty line
        /// and never on a multiple of 1024 bytes, so reading 1024-byte chunks ends at the first
        /// shorter read that leaves the text ending in the empty line. The newline of that empty
        /// line is dropped, so an empty GETEVENT gives Environment.NewLine. Throws IOException when
        /// SPCLink has gone.
        /// </summary>
        public String DoCmd(String cmd)
        {
            lock (cmdLock)
            {
                toLink.WriteLine(cmd);
                var answer = new MemoryStream();
                var chunk = new byte[1024];
                String text;
                int read;
                do
                {
                    read = fromLink.Read(chunk, 0, chunk.Length);
                    if (read <= 0)
                    {
                        throw new IOException("SPCLink closed the pipe");
                    }
                    answer.Write(chunk, 0, read);
                    text = Encoding.UTF8.GetString(answer.GetBuffer(), 0, (int)answer.Length);
                }
                while (read == chunk.Length || !text.EndsWith(Environment.NewLine + Environment.NewLine));
                return text.Substring(0, text.Length - Environment.NewLine.Length);
            }
        }

        /// <summary>
        /// True when SPCLink reports the panel link up.
        /// </summary>
        public bool IsConnected
        {
            get { return DoCmd("SPC.C.PANEL.POLL").Trim() == "OK"; }
        }

        /// <summary>
        /// Reads the panel configuration as rows "KIND;ID;..." (columns as in configColumns): areas
        /// first, then zones, doors and outputs, each in the panel's order. An answer starting with
        /// ERROR, or an empty one, gives no rows.
        /// </summary>
        public String[] GetConfig()
        {
            var answer = DoCmd("SPC.C.PANEL.GETCONFIG");
            if (answer.StartsWith("ERROR"))
            {
                return new String[0];
            }
            // Lines are "<KIND>.<id>.<attr>=<value>"; attributes are gathered per "<KIND>.<id>",
            // and order keeps the entities in the order they came.
            var entities = new Dictionary<String, Dictionary<String, String>>();
            var order = new List<String>();
            foreach (var line in answer.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                int dot = eq < 0 ? -1 : line.LastIndexOf('.', eq);
                if (dot < 0)
                {
                    continue;
                }
                var entity = line.Substring(0, dot);
                if (!entities.ContainsKey(entity))
                {
                    entities[entity] = new Dictionary<String, String>();
                    order.Add(entity);
                }
                entities[entity][line.Substring(dot + 1, eq - dot - 1)] = line.Substring(eq + 1);
            }
            var rows = new List<String>();
            foreach (var columns in configColumns)
            {
                foreach (var entity in order.Where(e => e.StartsWith(columns[0] + ".")))
                {
                    var attrs = entities[entity];
                    rows.Add(columns[0] + ";" + String.Join(";", columns.Skip(1).Select(c => attrs.TryGetValue(c, out var v) ? v : "")));
                }
            }
            return rows.ToArray();
        }
    }
}
