/*
 * Handles commands for one zone. ParseCmd maps a verb either to a status query or to a
 * CMD_ZONE_CONTROL request with an action code. Both are sent and formatted through the parent
 * Panel, which supplies the credentials. Reply keys carry the zone ID and the verb's upper-case
 * name.
 */
using ComLib;
using System;

namespace SPCIntegration.SPCManager
{
    public class Zone
    {
        public int ZONE_ID;
        private Panel parent;

        public Zone(int id, Panel _parent)
        {
            ZONE_ID = id;
            parent = _parent;
        }

        public string ParseCmd(string cmd)
        {
            // Verbs are matched by prefix, ignoring case. DeInhibit and DeIsolate do not start
            // with Inhibit or Isolate, so the order of these tests does not decide between them.
            // Any text after the verb is ignored.
            if (cmd.StartsWith("GetStatus", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetStatus();
            }
            else if (cmd.StartsWith("Inhibit", StringComparison.InvariantCultureIgnoreCase))
            {
                return ControlZone(0, "INHIBIT");
            }
            else if (cmd.StartsWith("DeInhibit", StringComparison.InvariantCultureIgnoreCase))
            {
                return ControlZone(1, "DEINHIBIT");
            }
            else if (cmd.StartsWith("Isolate", StringComparison.InvariantCultureIgnoreCase))
            {
                return ControlZone(2, "ISOLATE");
            }
            else if (cmd.StartsWith("DeIsolate", StringComparison.InvariantCultureIgnoreCase))
            {
                return ControlZone(3, "DEISOLATE");
            }
            else if (cmd.StartsWith("Restore", StringComparison.InvariantCultureIgnoreCase))
            {
                return ControlZone(4, "RESTORE");
            }
            else
                return "FATAL: command not found";
        }
        
        public string GetStatus()
        {
            // Queries only this zone by its ID; the reply lines start with
            // SPC.R.ZONE.<id>.GETSTATUS.
            FlexMLMessage msg = new FlexMLMessage("CMD_GET_ZONE_STATUS", parent.userName, parent.userPwd);
            msg.AddCommandAttribute("ZONE_ID", ZONE_ID);
            return parent.GenericCmd(String.Format("ZONE.{0}.GETSTATUS", ZONE_ID), msg);
        }
        public string ControlZone(Int32 action, String name)
        {
            // Example: zone 5 with "isolate" sends ZONE_ID 5 and ACTION 2 and answers with lines
            // prefixed SPC.R.ZONE.5.ISOLATE.
            FlexMLMessage msg = new FlexMLMessage("CMD_ZONE_CONTROL", parent.userName, parent.userPwd);
            msg.AddCommandAttribute("ZONE_ID", ZONE_ID);
            msg.AddCommandAttribute("ACTION", action);
            return parent.GenericCmd(String.Format("ZONE.{0}.{1}", ZONE_ID, name), msg);
        }
    }
}
