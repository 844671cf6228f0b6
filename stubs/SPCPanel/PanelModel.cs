// Stand-in for the state and FlexML command handling of an SPC intrusion panel: a small in-memory panel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SPCPanel
{
    /// <summary>
    /// Areas 1-2, zones 1-3 (zone 1 is the contact of door 1), door 1, outputs (MG) 1-2 and one
    /// alert. Arrays are indexed by id - 1. Every change queues an EVENT element.
    /// </summary>
    class PanelModel
    {
        private static readonly string[] areaNames = { "Office", "Store" };
        private static readonly string[] zoneNames = { "Front door", "Hall", "Store room" };
        private static readonly int[] zoneTypes = { 1, 0, 0 };
        private static readonly int[] zoneAreas = { 1, 1, 2 };
        private static readonly string[] mgNames = { "Siren", "Light" };

        private readonly string user;
        private readonly string password;
        private readonly int[] areaModes = { 0, 0 };
        // Zone STATUS: 0 ok, 1 inhibited, 2 isolated.
        private readonly int[] zoneStatus = { 0, 0, 0 };
        // Door MODE: 0 normal, 1 locked, 2 unlocked.
        private int doorMode = 0;
        private readonly int[] mgStates = { 0, 0 };
        private bool alertActive = true;
        private int engMode, engineerAccess, manufactureAccess;
        private string spcTime = DateTime.Now.ToString("HHmmssddMMyyyy");
        private readonly List<XElement> pendingEvents = new List<XElement>();
        private readonly List<XElement> sentEvents = new List<XElement>();

        public PanelModel(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// Runs one FLEXML_CMD and gives its FLEXML_REPLY. RESULT is 1 for wrong credentials (the
        /// command is not run), CMD_RESULT is 1 for an unknown id, action or command.
        /// </summary>
        public XElement Execute(XElement flexmlCmd)
        {
            XElement cmd = flexmlCmd.Elements().First();
            string name = cmd.Name.LocalName;
            bool loggedIn = (string)flexmlCmd.Attribute("PANEL_USERNAME") == user
                && (string)flexmlCmd.Attribute("PANEL_PASSWORD") == password;
            var details = new List<XElement>();
            int cmdResult = loggedIn && !Run(name, cmd, details) ? 1 : 0;
            Console.WriteLine("{0} -> RESULT={1} CMD_RESULT={2}", (name + " " + string.Join(" ", cmd.Attributes())).TrimEnd(),
                loggedIn ? 0 : 1, cmdResult);
            return new XElement("FLEXML_REPLY", new XAttribute("VER", "1.0"),
                new XElement("REPLY_" + name.Substring(4), A("RESULT", loggedIn ? 0 : 1), A("CMD_RESULT", cmdResult), details));
        }

        /// <summary>
        /// The events queued since the last call, as XML text; they join the ATS log.
        /// </summary>
        public List<string> TakeEvents()
        {
            sentEvents.AddRange(pendingEvents);
            var texts = pendingEvents.Select(e => e.ToString(SaveOptions.DisableFormatting)).ToList();
            pendingEvents.Clear();
            return texts;
        }

        private bool Run(string name, XElement cmd, List<XElement> details)
        {
            int id;
            int action = Number(cmd, "ACTION");
            switch (name)
            {
                case "CMD_GET_AREA_STATUS":
                    return AddStatus(Number(cmd, "AREA_ID"), 2, Area, details);
                case "CMD_GET_ZONE_STATUS":
                    return AddStatus(Number(cmd, "ZONE_ID"), 3, Zone, details);
                case "CMD_GET_DOOR_STATUS":
                    return AddStatus(Number(cmd, "DOOR_ID"), 1, Door, details);
                case "CMD_GET_MG_STATUS":
                    return AddStatus(Number(cmd, "MG_ID"), 2, Mg, details);
                case "CMD_GET_ALERT_STATUS":
                    if (alertActive)
                    {
                        details.Add(new XElement("ALERT", A("ALERT_GROUP_TYPE", 2), A("ALERT_GROUP_ID", 1), A("ALERT_ID", 1),
                            A("ALERT_DESC", "Zone 2 Hall tamper")));
                    }
                    return true;
                case "CMD_GET_PANEL_SUMMARY":
                    details.Add(new XElement("PANEL_SUMMARY", A("ENG_MODE", engMode), A("ENGINEER_ACCESS", engineerAccess),
                        A("MANUFACTURE_ACCESS", manufactureAccess), A("SPC_TIME", spcTime)));
                    return true;
                case "CMD_GET_FLEXC_ATS_EVENT_LOG":
                    details.AddRange(sentEvents.Select(e => new XElement(e)));
                    return true;
                case "CMD_GET_AREA_CHANGE_MODE_STATUS":
                    id = Number(cmd, "AREA_ID");
                    if (id < 1 || id > 2)
                    {
                        return false;
                    }
                    details.Add(new XElement("AREA_CHANGE_MODE_STATUS", A("AREA_ID", id), A("MODE", Number(cmd, "MODE")),
                        A("REASON_0", CanChangeMode(id, Number(cmd, "MODE")) ? 0 : 1)));
                    return true;
                case "CMD_AREA_CHANGE_MODE":
                    id = Number(cmd, "AREA_ID");
                    int mode = Number(cmd, "MODE");
                    if (id < 1 || id > 2 || !CanChangeMode(id, mode))
                    {
                        return false;
                    }
                    areaModes[id - 1] = mode;
                    QueueEvent(100 + mode, "AREA_ID", id);
                    details.Add(Area(id));
                    return true;
                case "CMD_ZONE_CONTROL":
                    id = Number(cmd, "ZONE_ID");
                    if (id < 1 || id > 3 || action < 0 || action > 4)
                    {
                        return false;
                    }
                    int status = zoneStatus[id - 1];
                    // New status per action: inhibit, deinhibit, isolate, deisolate, restore.
                    int[] next = { 1, status == 1 ? 0 : status, 2, status == 2 ? 0 : status, 0 };
                    zoneStatus[id - 1] = next[action];
                    QueueEvent(201 + action, "ZONE_ID", id);
                    details.Add(Zone(id));
                    return true;
                case "CMD_DOOR_CONTROL":
                    id = Number(cmd, "DOOR_ID");
                    if (id != 1 || action < 0 || action > 8 || action == 4)
                    {
                        return false;
                    }
                    // 0-3 (inhibit/isolate) are accepted and change nothing; 5 opens the door
                    // for a moment; 6-8 set the mode to unlocked, normal, locked.
                    if (action >= 5)
                    {
                        int[] modes = { doorMode, 2, 0, 1 };
                        doorMode = modes[action - 5];
                        QueueEvent(action == 5 ? 303 : 300 + doorMode, "DOOR_ID", id);
                    }
                    details.Add(Door(id));
                    return true;
                case "CMD_MG_CONTROL":
                    id = Number(cmd, "MG_ID");
                    if (id < 1 || id > 2 || action < 0 || action > 1)
                    {
                        return false;
                    }
                    mgStates[id - 1] = action;
                    QueueEvent(400 + action, "MG_ID", id);
                    details.Add(Mg(id));
                    return true;
                case "CMD_ALERT_CONTROL":
                    if (!alertActive || action != 4 || Number(cmd, "ALERT_GROUP_TYPE") != 2
                        || Number(cmd, "ALERT_GROUP_ID") != 1 || Number(cmd, "ALERT_ID") != 1)
                    {
                        return false;
                    }
                    alertActive = false;
                    QueueEvent(501, null, 0);
                    return true;
                case "CMD_SET_CLOCK":
                    spcTime = (string)cmd.Attribute("TIME") ?? spcTime;
                    return true;
                case "CMD_RESET_PANEL":
                    return true;
                case "CMD_SILENCE_ALL_BELLS":
                    QueueEvent(500, null, 0);
                    return true;
                case "CMD_GRANT_ENGINEER_ACCESS":
                case "CMD_REVOKE_ENGINEER_ACCESS":
                    engineerAccess = name.StartsWith("CMD_GRANT") ? 1 : 0;
                    return true;
                case "CMD_GRANT_MANU_ACCESS":
                case "CMD_REVOKE_MANU_ACCESS":
                    manufactureAccess = name.StartsWith("CMD_GRANT") ? 1 : 0;
                    return true;
                case "CMD_ENTER_FULL_ENGINEER_MODE":
                case "CMD_EXIT_FULL_ENGINEER_MODE":
                    engMode = name.StartsWith("CMD_ENTER") ? 1 : 0;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Id 0 adds every entity, another known id just that one.
        /// </summary>
        private static bool AddStatus(int id, int count, Func<int, XElement> status, List<XElement> details)
        {
            if (id < 0 || id > count)
            {
                return false;
            }
            for (int i = 1; i <= count; i++)
            {
                if (id == 0 || id == i)
                {
                    details.Add(status(i));
                }
            }
            return true;
        }

        /// <summary>
        /// Modes 0-3; the part sets (1 and 2) only in area 1, where they are enabled.
        /// </summary>
        private static bool CanChangeMode(int areaId, int mode)
        {
            return mode == 0 || mode == 3 || ((mode == 1 || mode == 2) && areaId == 1);
        }

        private XElement Area(int id)
        {
            return new XElement("AREA_STATUS", A("AREA_ID", id), A("AREA_NAME", areaNames[id - 1]), A("MODE", areaModes[id - 1]),
                A("PARTSETA_ENABLE", id == 1), A("PARTSETB_ENABLE", id == 1), A("NOT_READY_UNSET", 0), A("NOT_READY_SET", 0));
        }

        private XElement Zone(int id)
        {
            int status = zoneStatus[id - 1];
            return new XElement("ZONE_STATUS", A("ZONE_ID", id), A("ZONE_NAME", zoneNames[id - 1]), A("TYPE", zoneTypes[id - 1]),
                A("AREA_ID", zoneAreas[id - 1]), A("INHIBIT_ALLOWED", status != 1), A("DEINHIBIT_ALLOWED", status == 1),
                A("ISOLATE_ALLOWED", status != 2), A("DEISOLATE_ALLOWED", status == 2), A("RESTORE_ALLOWED", status != 0),
                A("STATUS", status), A("INPUT", 0), A("PROC_STATE", 0));
        }

        private XElement Door(int id)
        {
            return new XElement("DOOR_STATUS", A("DOOR_ID", id), A("ZONE_ID", 1), A("ZONE_NAME", zoneNames[0]), A("AREA_ID", 1),
                A("AREA_NAME", areaNames[0]), A("ENTRY_EXIT", 0), A("STATUS", 0), A("MODE", doorMode));
        }

        private XElement Mg(int id)
        {
            return new XElement("MG_STATUS", A("MG_ID", id), A("MG_NAME", mgNames[id - 1]), A("STATE", mgStates[id - 1]));
        }

        private void QueueEvent(int evId, string idName, int id)
        {
            var ev = new XElement("EVENT", A("EV_ID", evId));
            if (idName != null)
            {
                ev.Add(A(idName, id));
            }
            pendingEvents.Add(ev);
        }

        /// <summary>
        /// A missing or non-numeric attribute gives -1.
        /// </summary>
        private static int Number(XElement cmd, string name)
        {
            int value;
            return int.TryParse((string)cmd.Attribute(name), out value) ? value : -1;
        }

        /// <summary>
        /// Attribute with the value as text; flags become "1"/"0".
        /// </summary>
        private static XAttribute A(string name, object value)
        {
            return new XAttribute(name, value is bool ? ((bool)value ? "1" : "0") : value.ToString());
        }
    }
}
