/*
 * Turns text commands of the form SPC.C.<ENTITY>... into panel requests and formats the replies as
 * text lines. ParseCmd picks the entity by prefix. Panel commands go to the single static Panel;
 * area, zone, output and door commands create a new object for the given ID that calls back into
 * that Panel. Each request is a FlexMLMessage built with the shared credentials and sent by
 * FlexCConnection.Instance.ExecuteCmd. The reply becomes KEY=value lines, or the message's
 * ErrorMessage when no reply comes. The Connect command registers the listener and replaces the
 * credentials and key that later requests use.
 */
using ComLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SPCIntegration.SPCManager
{
    public class Panel
    {
        /// <summary>
        /// Only one listener is kept here, so a new Connect can remove the previous one from
        /// GeneralSystemList before adding its replacement.
        /// </summary>
        private static SpcComDeviceListener Listener;

        /// <summary>
        /// Default credentials sent with every request until a Connect command replaces them.
        /// </summary>
        public string userName = "FlexC";
        public string userPwd = "FlexC";

        /// <summary>
        /// Language ID held as text and sent with GetAlerts; SetLanguage keeps it within 0 to 255.
        /// </summary>
        public string language = "0";

        public static cmdPart ParseParts(string cmd)
        {
            // Splits at the first dot. "5.Isolate" gives ID 5 and command "Isolate". "5.a.b" keeps
            // "a.b" because the rest is joined back together. "5" alone gives an empty command.
            // The first part must be an integer, otherwise int.Parse throws to the caller.
            var parts = cmd.Split('.');
            cmdPart res = new cmdPart();
            res.ID = int.Parse(parts[0]);
            res.cmd = string.Join(".", parts, 1, parts.Length - 1);
            return res;
        }

        /// <summary>
        /// Numeric entity ID and the remaining command text, as produced by ParseParts.
        /// </summary>
        public struct cmdPart
        {
            public Int32 ID;
            public String cmd;
        }

        public static String ParseCmd(String cmd)
        {
            String panelPrefix = "SPC.C.PANEL.";
            String areaPrefix = "SPC.C.AREA.";
            String zonePrefix = "SPC.C.ZONE.";
            String outputPrefix = "SPC.C.OUTPUT.";
            String doorPrefix = "SPC.C.DOOR.";

            // Prefixes are matched without regard to case. The prefix is cut off and the rest goes
            // to the chosen handler. Example: "spc.c.zone.5.Isolate" becomes
            // ParseParts("5.Isolate") and then new Zone(5, Instance).ParseCmd("Isolate").
            if (cmd.StartsWith(panelPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var subcmd = cmd.Substring(panelPrefix.Length);
                return Instance.ParsePanelCommand(subcmd);
            }
            else if (cmd.StartsWith(areaPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var res = ParseParts(cmd.Substring(areaPrefix.Length));

                // Like the zone, output and door branches, this builds a new handler for the
                // requested ID on every command rather than reusing one; all of them share
                // Instance.
                Area area = new Area(res.ID, Instance);
                if (area != null)
                {
                    return area.ParseCmd(res.cmd);
                }
                return "FATAL: AREA not found";

            }
            else if (cmd.StartsWith(zonePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var res = ParseParts(cmd.Substring(zonePrefix.Length));

                Zone zone = new Zone(res.ID, Instance);
                if (zone != null)
                {
                    return zone.ParseCmd(res.cmd);
                }
                return "FATAL: ZONE not found";

            }
            else if (cmd.StartsWith(outputPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var res = ParseParts(cmd.Substring(outputPrefix.Length));
                Output output = new Output(res.ID, Instance);
                if (output != null)
                {
                    return output.ParseCmd(res.cmd);
                }
                return "FATAL: OUTPUT not found";
            }
            else if (cmd.StartsWith(doorPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                var res = ParseParts(cmd.Substring(doorPrefix.Length));

                Door door = new Door(res.ID, Instance);
                if (door != null)
                {
                    return door.ParseCmd(res.cmd);
                }
                return "FATAL: DOOR not found";

            }

            // Reached when no prefix matches, including bare "SPC.C." text.
            return "FATAL: command not found";
        }

        //------------------------------------------------------------------
        // Panel Command Parser 
        //------------------------------------------------------------------
        private static Panel Instance = new Panel();
        /// <summary>
        /// Picks a panel subcommand by its leading word, ignoring case, with any parameters
        /// following after spaces. The first matching test wins, so tests that share a prefix must
        /// keep their order. For example, ResetAlert must come before Reset, because "ResetAlert"
        /// also starts with "Reset".
        /// </summary>
        private string ParsePanelCommand(String subcmd)
        {
            if (subcmd.StartsWith("Connect", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    // The previous listener is removed from the system list first, so this path
                    // never leaves two of its listeners registered.
                    if (Listener != null)
                    {
                        GeneralSystemList.Instance.Delete(Listener);
                    }
                    // Expected words are Connect, the listener argument, the user name, the
                    // password and a key of at least 64 hex digits; parms[0] is the keyword
                    // itself. A missing word throws IndexOutOfRangeException, which the catch
                    // turns into "NOK: " plus the message.
                    String[] parms = subcmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Listener = new SpcComDeviceListener("Listener", parms[1]);
                    GeneralSystemList.Instance.Add(Listener);
                    Instance.userName = parms[2];
                    Instance.userPwd = parms[3];
                    // Each pair of hex digits becomes one of the 32 key bytes: "0A" at position 0
                    // gives byte 10 at index 0. Characters past the 64th are ignored. Earlier
                    // steps are not undone on failure, so a bad digit here leaves the new listener
                    // registered, the new credentials set and the key partly overwritten.
                    for (int i = 0; i < 32; i++)
                    {
                        FlexCMessage.DefaultEncKeyBin[i] = Convert.ToByte(parms[4].Substring(i * 2, 2), 16);
                    }

                    return "OK";
                }
                catch (Exception ex)
                {
                    return "NOK: " + ex.Message;
                }
            }

            else if (subcmd.StartsWith("SetLanguage", StringComparison.InvariantCultureIgnoreCase))
            //set language to be used in future textual replies from the panel
            //language format: SetLanguage 1 where 1 is the id of the language to be used in the future responses
            //panel set to language 0 by default
            {
                // "SetLanguage 3" stores "3". A number outside 0 to 255, such as 300, stores "0",
                // and a missing or non-numeric value also falls back to "0". The reply is always
                // an empty string.
                String[] parms = subcmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    int id = int.Parse(parms[1]);
                    //check boundaries
                    if ((id < 0) || (id > 255))
                    {
                        id = 0;
                    }
                    language = id.ToString();
                }
                catch
                {
                    language = "0";
                }
                return "";
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("GetEvent", StringComparison.InvariantCultureIgnoreCase))
            //retrieve a new non-acknowledged event.
            {
                return Instance.GetEvent();
            }
            else if (subcmd.StartsWith("GetAtsLog", StringComparison.InvariantCultureIgnoreCase))
            //retrieve the ATS event log
            {
                return Instance.GetAtsLog();
            }
            else if (subcmd.StartsWith("GetStatus", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.GetStatus();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("GetAlerts", StringComparison.InvariantCultureIgnoreCase))
            //retrieve the alerts including actuations, faults and bypass

            {
                return Instance.GetAlerts();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("ResetAlert", StringComparison.InvariantCultureIgnoreCase))
            //reset an alert
            {
                return Instance.ResetAlert(subcmd);
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("SetClock", StringComparison.InvariantCultureIgnoreCase))
            //sets the time of the panel. 
            {
                return Instance.SetClock();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("GrantEngineer", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.GrantEngineerAccess();
            }


            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("RevokeEngineer", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.RevokeEngineer();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("GrantManufacturing", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.GrantManufacturing();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("RevokeManufacturing", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.RevokeManufacturing();
            }


            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("FullEngineerStart", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.FullEngineerStart();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("FullEngineerStop", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.FullEngineerStop();
            }


            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("SilenceBells", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.SilenceBells();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("Reset", StringComparison.InvariantCultureIgnoreCase))
            //resets the panel
            {
                // Reached only for subcommands that start with Reset but not with ResetAlert,
                // which is tested earlier.
                return Instance.Reset();
            }
            //----------------------------------------------------------------------------------
            else if (subcmd.StartsWith("Poll", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.Poll();
            }

            else if (subcmd.StartsWith("GetConfig", StringComparison.InvariantCultureIgnoreCase))
            {
                return Instance.GetConfig();
            }
            else
                return "FATAL: command not found";
        }

        public string Poll()
        {
            // Reports only whether the shared connection object says it is connected; nothing is
            // sent to the panel.
            if (FlexCConnection.Instance.Connected)
                return "OK";
            return "NOK";
        }
        public string GenericCmd(String cmd, String cmdSPC)
        {
            // Wraps a bare command name in a message that carries the current credentials.
            FlexMLMessage msg = new FlexMLMessage(cmdSPC, userName, userPwd);
            return GenericCmd(cmd, msg);
        }

        public string GenericCmd(String cmd, FlexMLMessage msg)
        {
            // Example: cmd "PANEL.RESET" yields the lines SPC.R.PANEL.RESET.RESULT=... and
            // SPC.R.PANEL.RESET.RESULT_CMD=..., and GetDetails then appends more lines under the
            // prefix SPC.R.PANEL.RESET. A null reply returns the message's ErrorMessage instead.
            FlexMLMessage reply = FlexCConnection.Instance.ExecuteCmd(msg);
            if (reply != null)
            {
                StringBuilder t = new StringBuilder();
                t.AppendLine(String.Format("SPC.R.{0}.RESULT={1}", cmd, reply.ReplyResult));
                t.AppendLine(String.Format("SPC.R.{0}.RESULT_CMD={1}", cmd, reply.ReplyResultCmd));
                reply.GetDetails(t, String.Format("SPC.R.{0}.", cmd));
                return t.ToString();
            }
            else
            {
                return msg.ErrorMessage;
            }
        }

        /// <summary>
        /// Attribute names and fallback values added for any zone whose reply element lacks them,
        /// so every zone that GetConfig lists reports each of these keys.
        /// </summary>
        private static readonly Dictionary<string, string> zoneAttributesDefault = new Dictionary<string, string>
        {
            { "RESTORE_ALLOWED", "0" },
            { "INHIBITED", "0" },
            { "INHIBIT_ALLOWED", "0" },
            { "DEINHIBIT_ALLOWED", "0" },
            { "ISOLATED", "0" },
            { "ISOLATE_ALLOWED", "0" },
            { "DEISOLATE_ALLOWED", "0" },
            { "SOAKED", "0" },
            { "SOAK_ALLOWED", "0" },
            { "DESOAK_ALLOWED", "0" },
        };

        /// <summary>
        /// Same role as the zone defaults, for doors.
        /// </summary>
        private static readonly Dictionary<string, string> doorAttributesDefault = new Dictionary<string, string>
        {
            { "ZONE_ID", "0" },
            { "ZONE_NAME", "" },
            { "AREA_ID", "0" },
            { "AREA_NAME", "" },
            { "ENTRY_EXIT", "0" },
            { "NORMAL_ALLOWED", "0" },
            { "LOCK_ALLOWED", "0" },
            { "UNLOCK_ALLOWED", "0" },
            { "MOMENTARY_ALLOWED", "0" },
            { "ISOLATE_ALLOWED", "0" },
            { "DEISOLATE_ALLOWED", "0" },
            { "SOAKED", "0" },
            { "SOAK_ALLOWED","0" },
            { "DESOAK_ALLOWED", "0" },
        };

        /// <summary>
        /// Same role as the zone defaults, for areas.
        /// </summary>
        private static readonly Dictionary<string, string> areaAttributesDefault = new Dictionary<string, string>
        {
            { "PARTSETA_ENABLE", "0"},
            { "PARTSETA_NAME", ""},
            { "PARTSETB_ENABLE", "0"},
            { "PARTSETB_NAME", ""},
            { "LAST_SET_TIME", "0"},
            { "LAST_SET_USER_ID", "0"},
            { "LAST_SET_USER_NAME", ""},
            { "LAST_UNSET_TIME", "0"},
            { "LAST_UNSET_USER_ID", "0"},
            { "LAST_UNSET_USER_NAME", ""},
            { "LAST_ALARM", "0"},
            { "LAST_EARLY_TO_SET", "0"},
            { "LAST_EARLY_TO_UNSET", "0"},
            { "LAST_LATE_TO_SET", "0"},
            { "LAST_LATE_TO_UNSET", "0"},
            { "FAIL_TO_SET", "0"},
            { "NOT_READY_UNSET", "0"},
            { "NOT_READY_SET", "0"},
            { "LAST_ALARM_ABORT", "0"},
            { "DURESS_USER", "0"},
            { "DURESS_LOCATION", "0"},
            { "LAST_DURSS_TIME", "0"},
            { "AUTOSET_REASON", "0"},
            { "AUTO_SET_FAIL_TIME", "0"}
        };


        /// <summary>
        /// Requests the status list for one entity type and prints each returned element's
        /// attributes as &lt;name&gt;.&lt;id&gt;.&lt;attribute&gt;=&lt;value&gt; lines. It then
        /// adds any default attribute that the element lacks.
        /// </summary>
        private string GetConfig(String entity, String name, Dictionary<string, string> defaults)
        {
            SPCTrace.TraceDebug(String.Format("GetConfig {0} {1}", entity, name));

            //try to get entity config using entity
            FlexMLMessage msg = new FlexMLMessage(String.Format("CMD_GET_{0}_STATUS", entity), userName, userPwd);
            // The ID attribute is named after the entity, such as AREA_ID or MG_ID, and is sent
            // with the value 0.
            msg.AddCommandAttribute(entity + "_ID", 0);

            FlexMLMessage reply = FlexCConnection.Instance.ExecuteCmd(msg);
            if (reply != null)
            {
                SPCTrace.TraceDebug(String.Format("GetConfig REPLY: {0}", reply.XMLString));

                //format result
                StringBuilder t = new StringBuilder();
                try
                {
                    // Walks every descendant of the first element inside FLEXML_REPLY, at any
                    // depth, not just its direct children.
                    var x = reply.xmlData.Element("FLEXML_REPLY").Descendants().First().Descendants();
                    //foreach element
                    foreach (var element in x)
                    {
                        //format attributes

                        var id = element.Attribute(entity + "_ID").Value;
                        // The ID attribute itself is printed too: entity MG with name OUTPUT gives
                        // a line OUTPUT.2.MG_ID=2 for output 2. An element without the <entity>_ID
                        // attribute throws NullReferenceException when .Value is read, and the
                        // catch reports that as ERROR: FORMAT.
                        foreach (var attr in element.Attributes())
                        {
                            t.AppendLine(String.Format("{3}.{0}.{1}={2}", id, attr.Name, attr.Value, name));
                        }
                        if (defaults != null)
                        {
                            foreach (var key in defaults.Keys)
                            {
                                if (element.Attribute(key) == null)
                                {
                                    t.AppendLine(String.Format("{3}.{0}.{1}={2}", id, key, defaults[key], name));
                                }
                            }
                        }

                    }

                    return t.ToString();
                }
                catch (Exception ex)
                {
                    SPCTrace.TraceDebug(String.Format("GetConfig EXCEPTION: {0}", ex.Message));
                    // Any formatting problem discards the partial text and returns this fixed
                    // marker, which the GetConfig overload with no parameters checks for.
                    return "ERROR: FORMAT";
                }
            }

            // With no reply, the message's own error text is returned.
            return msg.ErrorMessage;
        }
        public string GetConfig()
        {
            StringBuilder t = new StringBuilder();

            // Sections are gathered in the order areas, zones, doors, outputs. The first part that
            // starts with ERROR is returned alone, and the text collected so far is dropped.
            var part = GetConfig("AREA", "AREA", areaAttributesDefault);
            if (part.StartsWith("ERROR"))
                return part;
            t.Append(part);

            part = GetConfig("ZONE", "ZONE", zoneAttributesDefault);
            if (part.StartsWith("ERROR"))
                return part;
            t.Append(part);

            part = GetConfig("DOOR", "DOOR", doorAttributesDefault);
            if (part.StartsWith("ERROR"))
                return part;
            t.Append(part);


            //---------------------
            part = GetConfig("MG", "OUTPUT", null);
            // Outputs are requested under the entity MG but printed under the name OUTPUT, and
            // they have no defaults.
            if (part.StartsWith("ERROR"))
                return part;
            t.Append(part);
            return t.ToString();
        }
        //--------------
        //engineer
        //--------------

        /// <summary>
        /// SPC.C.PANEL.RESET
        /// </summary>
        public string Reset()
        {
            return GenericCmd("PANEL.RESET", "CMD_RESET_PANEL");
        }

        /// <summary>
        /// SPC.C.PANEL.SILENCEBELLS
        /// </summary>
        public string SilenceBells()
        {
            return GenericCmd("PANEL.SILENCEBELLS", "CMD_SILENCE_ALL_BELLS");
        }

        /// <summary>
        /// SPC.C.PANEL.SETCLOCK
        /// </summary>
        public string SetClock()
        {
            FlexMLMessage msg = new FlexMLMessage("CMD_SET_CLOCK", userName, userPwd);
            // Sends the local time of this machine, not UTC, as the panel clock.
            msg.AddCommandAttribute("TIME", DateTime.Now);
            return GenericCmd("PANEL.SETCLOCK", msg);
        }

        //------------------------------------------------------------------
        // Panel Commands
        //------------------------------------------------------------------

        /// <summary>
        /// SPC.C.PANEL.RESETALERT:0.1:1
        /// </summary>
        private string ResetAlert(String subcmd)
        {
            // Takes the text after the first colon, up to the next colon, and splits it by dots
            // into group type, group ID and alert ID, in that order. "ResetAlert:1.2.3" sends
            // ALERT_GROUP_TYPE 1, ALERT_GROUP_ID 2 and ALERT_ID 3. Fewer than three dot parts, or
            // no colon, throws IndexOutOfRangeException, which nothing here catches.
            string[] parts1 = subcmd.Split(':');
            string[] parts2 = parts1[1].Split('.');

            String alertId = parts2[2];
            String groupType = parts2[0];
            String groupId = parts2[1];

            // construct the message and send
            FlexMLMessage msg = new FlexMLMessage("CMD_ALERT_CONTROL", userName, userPwd);
            msg.AddCommandAttribute("ALERT_ID", alertId);
            msg.AddCommandAttribute("ALERT_GROUP_TYPE", groupType);
            msg.AddCommandAttribute("ALERT_GROUP_ID", groupId);
            msg.AddCommandAttribute("ACTION", "4");
            return GenericCmd("PANEL.RESETALERT", msg);
        }

        /// <summary>
        /// SPC.C.PANEL.GETALERTS
        /// </summary>
        public string GetAlerts()
        {
            FlexMLMessage msg = new FlexMLMessage("CMD_GET_ALERT_STATUS", userName, userPwd);
            msg.AddCommandAttribute("CHECK_ALARMS", "1");
            msg.AddCommandAttribute("CHECK_ALERTS", "1");
            msg.AddCommandAttribute("CHECK_ACTUATIONS", "1");
            msg.AddCommandAttribute("CHECK_FAULTS", "1");
            msg.AddCommandAttribute("CHECK_BYPASS", "1");
            msg.AddCommandAttribute("LANGUAGE", language);

            FlexMLMessage reply = FlexCConnection.Instance.ExecuteCmd(msg);
            if (reply != null)
            {
                SPCTrace.TraceDebug(String.Format("GetAlerts REPLY: {0}", reply.XMLString));

                //format result
                StringBuilder t = new StringBuilder();
                try
                {
                    // Uses the same reply walk as GetConfig: every descendant of the first element
                    // under FLEXML_REPLY is treated as an alert.
                    var x = reply.xmlData.Element("FLEXML_REPLY").Descendants().First().Descendants();
                    //foreach element
                    foreach (var alert in x)
                    {
                        //format attributes

                        String sid = String.Format("{0}.{1}.{2}", alert.Attribute("ALERT_GROUP_TYPE").Value,
                                                   alert.Attribute("ALERT_GROUP_ID").Value,
                                                   alert.Attribute("ALERT_ID").Value);

                        // The ID is the group type, group ID and alert ID joined by dots. It gets
                        // .IN when INHIBITED is 1, or otherwise .IS when ISOLATED is 1, so
                        // inhibited wins if both are set. Example: type 1, group 2, alert 3,
                        // inhibited, description Fault gives SPC.R.ALERT:1.2.3.IN=Fault.
                        if ((alert.Attribute("INHIBITED") != null) &&
                                (alert.Attribute("INHIBITED").Value == "1"))
                            sid += ".IN";
                        else if ((alert.Attribute("ISOLATED") != null) &&
                                 (alert.Attribute("ISOLATED").Value == "1"))
                            sid += ".IS";

                        String sdesc = alert.Attribute("ALERT_DESC").Value;

                        t.AppendFormat("SPC.R.{0}:{1}={2}", "ALERT", sid, sdesc);
                        t.AppendLine();
                    }

                    return t.ToString();
                }
                catch (Exception)
                {
                    // A missing ALERT_GROUP_TYPE, ALERT_GROUP_ID, ALERT_ID or ALERT_DESC attribute
                    // throws when .Value is read and ends up here.
                    return "ERROR: FORMAT";
                }
            }

            return msg.ErrorMessage;
        }

        /// <summary>
        /// SPC.C.PANEL.GETEVENT
        /// </summary>
        public String GetEvent()
        {

            // The event text comes straight from the shared connection object; no message is built
            // here.
            return FlexCConnection.Instance.GetEvent();
        }

        /// <summary>
        /// SPC.C.PANEL.GETATSLOG
        /// </summary>
        public String GetAtsLog()
        {
            // construct the message and send
            FlexMLMessage msg = new FlexMLMessage("CMD_GET_FLEXC_ATS_EVENT_LOG", userName, userPwd);
            msg.AddCommandAttribute("ATS_ID", "2");
            FlexMLMessage t = FlexCConnection.Instance.ExecuteCmd(msg);
            if (t != null)
            {
                // Returns the raw reply XML, unlike the other panel commands, and returns an empty
                // string rather than ErrorMessage when there is no reply.
                return t.XMLString;
            }
            return "";
        }

        /// <summary>
        /// SPC.C.PANEL.GETSTATUS
        /// </summary>
        public string GetStatus()
        {

            return GenericCmd("PANEL.GETSTATUS", "CMD_GET_PANEL_SUMMARY");
        }


        /// <summary>
        /// SPC.C.PANEL.GRANTENGINEER
        /// </summary>
        public string GrantEngineerAccess()
        {
            return GenericCmd("PANEL.GRANTENGINEER", "CMD_GRANT_ENGINEER_ACCESS");
        }

        /// <summary>
        /// SPC.C.PANEL.REVOKEENGINEER
        /// </summary>
        public string RevokeEngineer()
        {
            return GenericCmd("PANEL.REVOKEENGINEER", "CMD_REVOKE_ENGINEER_ACCESS");
        }

        /// <summary>
        /// SPC.C.PANEL.GRANTMANUFACTURING
        /// </summary>
        public string GrantManufacturing()
        {
            return GenericCmd("PANEL.GRANTMANUFACTURING", "CMD_GRANT_MANU_ACCESS");
        }

        /// <summary>
        /// SPC.C.PANEL.REVOKEMANUFACTURING
        /// </summary>
        public string RevokeManufacturing()
        {
            return GenericCmd("PANEL.REVOKEMANUFACTURING", "CMD_REVOKE_MANU_ACCESS");
        }

        /// <summary>
        /// SPC.C.PANEL.FULLENGINEERSTART
        /// </summary>
        public string FullEngineerStart()
        {
            return GenericCmd("PANEL.FULLENGINEERSTART", "CMD_ENTER_FULL_ENGINEER_MODE");
        }

        /// <summary>
        /// SPC.C.PANEL.FULLENGINEERSTOP
        /// </summary>
        public string FullEngineerStop()
        {
            return GenericCmd("PANEL.FULLENGINEERSTOP", "CMD_EXIT_FULL_ENGINEER_MODE");
        }
    }
}
