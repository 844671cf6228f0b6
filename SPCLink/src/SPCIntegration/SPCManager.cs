/*
 * Turns text subcommands for one area, door or output into FLEXML commands and hands each to the
 * owning panel. Each class keeps an id and its parent Panel. ParseCmd tests case-insensitive
 * prefixes in a fixed order, and the first match wins. The matched method builds a FlexMLMessage
 * with the parent's userName and userPwd, adds the id and a numeric mode or action, and passes it
 * to the parent's GenericCmd with a label such as AREA.2.SET.
 */
using System;
using ComLib;

namespace SPCIntegration
{
    namespace SPCManager
    {
        public class Area
        {
            public int AREA_ID;
            /// <summary>
            /// Supplies the credentials for every message and receives every finished message
            /// through GenericCmd.
            /// </summary>
            Panel parent;

            public Area(int id, Panel _parent)
            {
                AREA_ID = id;
                parent = _parent;
            }

            /// <summary>
            /// Only the start of cmd is tested, so text after a known word is ignored; "Unset"
            /// cannot fall into the "Set" branch because it does not begin with "Set".
            /// </summary>
            public string ParseCmd(string cmd)
            {
                if (cmd.StartsWith("GetStatus", StringComparison.InvariantCultureIgnoreCase))
                    return GetStatus();

                // CanChange
                if (cmd.StartsWith("CanChangeMode", StringComparison.InvariantCultureIgnoreCase))
                    return CanChange(3);

                if (cmd.StartsWith("Set", StringComparison.InvariantCultureIgnoreCase))
                    return SetMode(3, "SET");

                if (cmd.StartsWith("PartSetA", StringComparison.InvariantCultureIgnoreCase))
                    return SetMode(1, "PARTSETA");

                if (cmd.StartsWith("PartSetB", StringComparison.InvariantCultureIgnoreCase))
                    return SetMode(2, "PARTSETB");

                if (cmd.StartsWith("Unset", StringComparison.InvariantCultureIgnoreCase))
                    return SetMode(0, "UNSET");

                // Returned for any text that no prefix matches, including an empty string.
                return "FATAL: command not found";
            }


            public string GetStatus()
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_GET_AREA_STATUS", parent.userName, parent.userPwd);
                // The int overload stores the id as decimal text, so id 2 becomes AREA_ID="2".
                xml.AddCommandAttribute("AREA_ID", AREA_ID);

                return parent.GenericCmd(string.Format("AREA.{0}.GETSTATUS", this.AREA_ID), xml);
            }

            /// <summary>
            /// ParseCmd always asks with mode 3, the value SetMode sends for a full set.
            /// </summary>
            public string CanChange(int mode)
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_GET_AREA_CHANGE_MODE_STATUS", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("AREA_ID", AREA_ID);
                xml.AddCommandAttribute("MODE", mode);
                return parent.GenericCmd(string.Format("AREA.{0}.{1}", this.AREA_ID, "CANCHANGE"), xml);
            }

            public string SetMode(int mode, string name)
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_AREA_CHANGE_MODE", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("AREA_ID", AREA_ID);
                xml.AddCommandAttribute("MODE", mode);

                // The label joins id and name; area 2 with PartSetA gives "AREA.2.PARTSETA".
                return parent.GenericCmd(string.Format("AREA.{0}.{1}", this.AREA_ID, name), xml);
            }
        }

        public class Door
        {
            public int DOOR_ID;
            Panel parent;

            public Door(int id, Panel _parent)
            {
                DOOR_ID = id;
                parent = _parent;
            }

            /// <summary>
            /// "DeInhibit" and "DeIsolate" do not begin with "Inhibit" or "Isolate", so their
            /// branches are reachable despite the order.
            /// </summary>
            public string ParseCmd(string cmd)
            {
                if (cmd.StartsWith("GetStatus", StringComparison.InvariantCultureIgnoreCase))
                    return GetStatus();

                // Inhibit
                if (cmd.StartsWith("Inhibit", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(0, "INHIBIT");

                // DeInhibit
                if (cmd.StartsWith("DeInhibit", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(1, "DEINHIBIT");

                // Isolate
                if (cmd.StartsWith("Isolate", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(2, "ISOLATE");

                // Deisolate
                if (cmd.StartsWith("DeIsolate", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(3, "DEISOLATE");

                // OpenTemp
                if (cmd.StartsWith("OpenTemp", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(5, "OPENTEMP");

                // OpenPerm
                if (cmd.StartsWith("OpenPerm", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(6, "OPENPERM");

                // BackToNormal
                if (cmd.StartsWith("SetNormal", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(7, "SETNORMAL");

                // Lock
                if (cmd.StartsWith("Lock", StringComparison.InvariantCultureIgnoreCase))
                    return ControlDoor(8, "LOCK");

                // Returned for any text that no prefix matches.
                return "FATAL: command not found";
            }

            public string GetStatus()
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_GET_DOOR_STATUS", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("DOOR_ID", DOOR_ID);

                return parent.GenericCmd(string.Format("DOOR.{0}.GETSTATUS", this.DOOR_ID), xml);
            }

            /// <summary>
            /// Action values sent by ParseCmd are 0 to 3 and 5 to 8; the name only labels the call
            /// for GenericCmd.
            /// </summary>
            public string ControlDoor(int action, string name)
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_DOOR_CONTROL", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("DOOR_ID", DOOR_ID);
                xml.AddCommandAttribute("ACTION", action);

                return parent.GenericCmd(string.Format("DOOR.{0}.{1}", this.DOOR_ID, name), xml);
            }
        }

        /// <summary>
        /// An output is addressed on the panel through the MG commands, with OUTPUT_ID sent as
        /// MG_ID.
        /// </summary>
        public class Output
        {
            public int OUTPUT_ID;
            Panel parent;

            public Output(int id, Panel _Parent)
            {
                OUTPUT_ID = id;
                parent = _Parent;
            }

            /// <summary>
            /// Any text beginning with "Set", in any letter case, becomes action 1.
            /// </summary>
            public string ParseCmd(string cmd)
            {
                if (cmd.StartsWith("GetStatus", StringComparison.InvariantCultureIgnoreCase))
                    return GetStatus();

                // CLEAR
                if (cmd.StartsWith("Clear", StringComparison.InvariantCultureIgnoreCase))
                    return ControlOutput(0, "CLEAR");

                // SET
                if (cmd.StartsWith("Set", StringComparison.InvariantCultureIgnoreCase))
                    return ControlOutput(1, "SET");

                return "FATAL: command not found";
            }

            public string GetStatus()
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_GET_MG_STATUS", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("MG_ID", OUTPUT_ID);

                // The label says OUTPUT while the message uses CMD_GET_MG_STATUS, so callers see
                // output ids.
                return parent.GenericCmd(string.Format("OUTPUT.{0}.GETSTATUS", this.OUTPUT_ID), xml);
            }

            public string ControlOutput(int action, string name)
            {
                FlexMLMessage xml = new FlexMLMessage("CMD_MG_CONTROL", parent.userName, parent.userPwd);
                xml.AddCommandAttribute("MG_ID", OUTPUT_ID);
                xml.AddCommandAttribute("ACTION", action);

                // Door 3 with name SET would be "DOOR.3.SET"; here output 3 gives "OUTPUT.3.SET".
                return parent.GenericCmd(string.Format("OUTPUT.{0}.{1}", this.OUTPUT_ID, name), xml);
            }

        }

    }
}
