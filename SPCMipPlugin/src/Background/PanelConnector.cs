/*
 * Keeps one alarm panel linked through an SPCBroker on a background thread and copies its areas,
 * zones, doors and outputs into the VideoOS item configuration. Start launches ConnectionThread.
 * Each pass of that thread reloads the panel item and checks its license, its disabled flag, its
 * address and the link. It then runs a full configuration load when StartConfig asked for one, a
 * state refresh when stateUpdateNeeded is true, event polling, and the queued commands. Other
 * threads reach the loop only through the action queue, the volatile flags and the simulated-event
 * string, and HandleEvent routes each event code through the MetaConfig tables to the per-kind
 * item managers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SPCMipPlugin.Admin;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;
using SPCMipPlugin.Utility;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace SPCMipPlugin.Background
{
    class PanelConnector
    {
        /// <summary>
        /// Commands from StartCommand, waiting for the connection thread. They run in FIFO order
        /// and are discarded by EmptyActions whenever the panel is offline, disabled or unlicensed.
        /// </summary>
        private ConcurrentQueue<String> actionsQ = null;
        /// <summary>
        /// Replaced on each pass of the connection loop by the item freshly read from panelMgr. The
        /// previous item is kept only while the lookup fails.
        /// </summary>
        private PanelItem panel = null;
        /// <summary>
        /// Prefix for every trace line. It is refreshed from the reloaded item each pass, so a
        /// renamed panel shows its new name.
        /// </summary>
        private String panelName;
        private SPCPanelItemManager panelMgr;
        /// <summary>
        /// Loop condition of ConnectionThread. Stop clears it, and the thread exits at its next
        /// check, which can come after a sleep of up to 60 seconds.
        /// </summary>
        private volatile Boolean running = false;
        /// <summary>
        /// Set under startLock by Start and cleared by the new thread once running is true. It
        /// blocks a second Start in the gap before the thread sets running.
        /// </summary>
        private volatile Boolean starting = false;

        /// <summary>
        /// Static, so every PanelConnector instance shares it and starts for different panels are
        /// serialized.
        /// </summary>
        private static readonly object startLock = new object();

        /// <summary>
        /// Owned by the connection thread. It is null while there is no link, and each failure path
        /// disconnects it and sets it back to null so the next pass reconnects.
        /// </summary>
        private SPCBroker spc;

        /// <summary>
        /// The last connection thread started; a new one waits for it to end.
        /// </summary>
        private Thread connectionThread;


        /// <summary>
        /// Address the current spc was opened with. A change in panel.spcAddress triggers a
        /// reconnect, and it is cleared after a failed Connect so the next pass tries again.
        /// </summary>
        private String spcAddress;

        /// <summary>
        /// -1 means "not sent yet". It is reset on each new broker, so SETLANGUAGE is sent once
        /// after every connection and again whenever panel.SPCLanguage changes.
        /// </summary>
        private int spcLanguage;

        private Boolean internStateUpdateNeeded = false;
        /// <summary>
        /// Reads true when a refresh was requested or when 15 seconds have passed since the flag
        /// was last cleared. Example: cleared at time t, it reads true again from t+15 s even if
        /// nothing asked for it, which gives a periodic state poll.
        /// </summary>
        private Boolean stateUpdateNeeded
        {
            get
            {
                return internStateUpdateNeeded || lastStateUpdate.AddSeconds(15) < DateTime.UtcNow;
            }
            set
            {
                // Setting false stamps lastStateUpdate, which restarts the 15-second window.
                // Setting true leaves the stamp alone.
                internStateUpdateNeeded = value;
                if (!internStateUpdateNeeded)
                {
                    lastStateUpdate = DateTime.UtcNow;
                }
            }
        }
        private DateTime lastStateUpdate = DateTime.UtcNow;

        /// <summary>
        /// Starts an hour in the past, so the first ChangeConState call always passes the 10-second
        /// resend check and publishes the state.
        /// </summary>
        private DateTime lastStateSend = DateTime.UtcNow.AddHours(-1);

        /// <summary>
        /// Written by SimulateEvent from any thread and taken by ProcessEvents with
        /// Interlocked.Exchange. Only the latest value set between polls is handled.
        /// </summary>
        private volatile String eventToSimulate = "";
        /// <summary>
        /// Time the panel item was last found in configuration. A lookup that keeps failing for
        /// more than 5 minutes past this stops the thread.
        /// </summary>
        private DateTime PanelFoundInConfig;

        /// <summary>
        /// Set by StartConfig and cleared only after a successful full ConfigPanel, so a failed or
        /// empty load is retried on each pass.
        /// </summary>
        private volatile Boolean MustBeConfigured = false;

        /// <summary>
        /// Marks a state refresh as needed, so the first connected pass loads the current states.
        /// Nothing runs until Start is called.
        /// </summary>
        public PanelConnector(PanelItem item, SPCPanelItemManager mgr)
        {
            panel = item;
            panelName = panel.Name;
            panelMgr = mgr;
            actionsQ = new ConcurrentQueue<String>();
            stateUpdateNeeded = true;
        }

        private void TracePanel(string msg)
        {
            PluginTrace.Trace("[" + panelName + "] " + msg);
        }
        private void TracePanelError(string msg)
        {
            PluginTrace.TraceError("[" + panelName + "] " + msg);
        }

        /// <summary>
        /// May be called from any thread. The command is sent on the connection thread, and only
        /// while the panel is connected, licensed and enabled.
        /// </summary>
        public void StartCommand(String cmd)
        {
            actionsQ.Enqueue(cmd);
        }



        /// <summary>
        /// Only clears the flag. The thread finishes its current pass, disconnects spc and ends by
        /// itself.
        /// </summary>
        internal void Stop()
        {
            TracePanelError("Stopping Panel Thread");
            running = false;
        }

        /// <summary>
        /// Has no effect while a thread is running or still starting. A call after Stop can start a
        /// new thread while the old one is still winding down.
        /// </summary>
        internal void Start()
        {
            lock (startLock)
            {
                if (!running && !starting)
                {
                    // the configuration can trigger an invocation
                    starting = true;
                    TracePanelError("Panel Start Thread");
                    // After a Stop the previous thread may still be sleeping or mid-loop; the new
                    // one takes over spc and the queue only once that thread has ended.
                    var previous = connectionThread;
                    // Joining inside the new thread keeps Start from blocking the caller while the
                    // old loop finishes its sleep.
                    var ts = new ThreadStart(() => { previous?.Join(); ConnectionThread(); });

                    var t = new Thread(ts);
                    t.IsBackground = true;
                    connectionThread = t;
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Only raises the flag. The refresh runs on the connection thread's next pass.
        /// </summary>
        public void StartUpdateState()
        {
            stateUpdateNeeded = true;
        }

        private void ConfigPanel()
        {
            ConfigPanel(false);
        }

        /// <summary>
        /// With stateOnly false, it does a full sync: it creates, updates, moves and deletes items
        /// and saves them, then reports CONFIG_DONE. With stateOnly true, it only refreshes the
        /// states of existing items through StateDispatcher. In both modes it clears
        /// stateUpdateNeeded on success.
        /// </summary>
        private void ConfigPanel(Boolean stateOnly)
        {
            if (!stateOnly)
            {
                // BUSY is sent before the fetch, so an early return for an empty config leaves no
                // matching CONFIG_DONE.
                EnvironmentManager.Instance.SendMessage(new Message("SPC.CONFIGRESULT", "BUSY"));
            }
            var areaMgr = SPCMipPluginDefinition.SPC_AreaItemMgr;
            var zoneMgr = SPCMipPluginDefinition.SPC_ZoneItemMgr;
            var outputMgr = SPCMipPluginDefinition.SPC_OutputItemMgr;
            var doorMgr = SPCMipPluginDefinition.SPC_DoorItemMgr;

            // Existing items are keyed by their panel-side ID. Every match found in the config is
            // removed, so whatever is left after the loop is no longer reported by the panel. Two
            // stored items with the same ID make Dictionary.Add throw.
            var areas = new Dictionary<int, AreaItem>();
            var zones = new Dictionary<int, ZoneItem>();
            var doors = new Dictionary<int, DoorItem>();
            var outputs = new Dictionary<int, OutputItem>();
            // Zone input values by zone ID, filled while zone lines are read. Door lines use it
            // later to derive the open state, so zones must come before doors in the config.
            var zoneInputs = new Dictionary<int, int>();
            TracePanel("ConfigPanel Areas");
            foreach (var ar in areaMgr.GetItems(panel))
            {
                TracePanel("ConfigPanel Zones - " + ar.Name);
                foreach (var zo in zoneMgr.GetItems(ar))
                {
                    zones.Add(zo.ID, zo);
                }
                areas.Add(ar.ID, ar);
            }
            TracePanel("ConfigPanel Outputs");
            foreach (var outp in outputMgr.GetItems(panel))
            {
                outputs.Add(outp.ID, outp);
            }
            TracePanel("ConfigPanel Doors");
            foreach (var d in doorMgr.GetItems(panel))
            {
                doors.Add(d.ID, d);
            }

            // Areas seen in this config, found or new. Zone lines look up their parent here, so an
            // area line must come before its zones. Otherwise the indexer throws
            // KeyNotFoundException, which reaches the caller's catch.
            var areasAdded = new Dictionary<int, Item>();

            String[] configs = new String[0];
            // The "SIMUL" user reads configsimu.csv from the plugin assembly's folder instead of
            // asking the panel.
            if (panel.SPCUser == "SIMUL")
            {
                configs = File.ReadAllLines(
                    $"{Path.GetDirectoryName((Assembly.GetExecutingAssembly().Location))}\\configsimu.csv");
            }
            else
            {
                configs = spc.GetConfig();
            }

            if (configs.Length == 0)
            {
                TracePanelError("ConfigPanel Could not fetch config from panel");
                return;
            }
            foreach (var conf in configs)
            {
                // Fields are split on ';'. Field 0 names the kind and is compared
                // case-insensitively, and lines of any other kind are skipped.
                var confArr = conf.Split(';');
                bool mustSave = false;
                if (confArr[0].ToLowerInvariant() == "area")
                {
                    // "AREA;1;My Area;12;13"
                    int areaId = -1;
                    // TryParse writes 0 on failure, so a non-numeric ID becomes 0, not -1.
                    int.TryParse(confArr[1], out areaId);
                    AreaItem ar;
                    areas.TryGetValue(areaId, out ar);
                    if (ar == null)
                    {
                        var id = new FQID();
                        id.ServerId = panel.FQID.ServerId;
                        id.FolderType = FolderType.No;
                        id.ObjectId = Guid.NewGuid();
                        id.ParentId = panel.FQID.ObjectId;
                        id.Kind = SPCMipPluginConfiguration.SPCMipAreaKind;

                        ar = new AreaItem(id, confArr[2], panel);
                        TracePanel("New area - " + ar.Name);
                        // New items are not sent through StateDispatcher, and in state-only mode
                        // they are not saved either.
                        mustSave = true;
                    }
                    else
                    {
                        TracePanel("Update area - " + ar.Name);
                        areas.Remove(areaId);
                    }
                    ar.ID = areaId;
                    ar.Name = confArr[2];
                    ar.PartA = confArr[3];
                    ar.PartB = confArr[4];
                    // Area fields: 1 id, 2 name, 3 PartA, 4 PartB, 5 mode. Fields 6 and 7 are read
                    // only when at least 8 fields exist.
                    ar.currentMode = (AreaItem.AreaMode)int.Parse(confArr[5]);
                    // The reasons are read only when MetaConfig returns a text for the key that
                    // differs from the key itself.
                    if (MetaConfig.getText("AREA_NOT_READY_UNSET_REASON") != "AREA_NOT_READY_UNSET_REASON")
                    {
                        if (confArr.Length > 7)
                        {
                            ar.currentAreaNotReadyUnsetReason = int.Parse(confArr[6]);
                            ar.currentAreaNotReadySetReason = int.Parse(confArr[7]);
                        }
                    }
                    if (!mustSave)
                    {
                        StateDispatcher.ItemChanged(ar);
                    }
                    if (!stateOnly)
                    {
                        Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, ar);
                    }
                    areasAdded.Add(ar.ID, ar);
                }
                if (confArr[0].ToLowerInvariant() == "zone")
                {
                    int zoneId = -1;
                    int.TryParse(confArr[1], out zoneId);
                    int zoneType = -1;
                    int.TryParse(confArr[3], out zoneType);
                    int areaId = -1;
                    int.TryParse(confArr[4], out areaId);

                    ZoneItem zo;
                    zones.TryGetValue(zoneId, out zo);
                    if (zo == null)
                    {
                        var id = new FQID();
                        id.ServerId = panel.FQID.ServerId;
                        id.FolderType = FolderType.No;
                        id.ObjectId = Guid.NewGuid();
                        // A new zone is parented to the area object from this same config run.
                        id.ParentId = areasAdded[areaId].FQID.ObjectId;
                        id.Kind = SPCMipPluginConfiguration.SPCMipZoneKind;

                        zo = new ZoneItem(id, confArr[2], areasAdded[areaId]);

                        TracePanel("New zone - " + zo.Name);
                        mustSave = true;
                    }
                    else
                    {
                        TracePanel("Update zone - " + zo.Name);
                        zones.Remove(zoneId);
                    }
                    TracePanel("Update zone PARENT BEGIN - " + zo.Name);

                    // The zone's stored parent differs from the area named in field 4. A full sync
                    // deletes the old item and creates a new one under the new area. A state-only
                    // run keeps the existing item.
                    if (zo.FQID.ParentId != areasAdded[areaId].FQID.ObjectId)
                    {
                        if (!stateOnly)
                        {
                            // move to new area
                            Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, zo);
                            var id = new FQID();
                            id.ServerId = panel.FQID.ServerId;
                            id.FolderType = FolderType.No;
                            id.ObjectId = Guid.NewGuid();
                            id.ParentId = areasAdded[areaId].FQID.ObjectId;
                            id.Kind = SPCMipPluginConfiguration.SPCMipZoneKind;

                            zo = new ZoneItem(id, confArr[2], areasAdded[areaId]);
                            TracePanel("New zone - " + zo.Name);
                            mustSave = true;
                        }
                    }
                    TracePanel("Update zone PARENT END  - " + zo.Name);
                    // Zone fields: 1 id, 2 name, 3 type, 4 area id, 5 to 9 allowed flags, 10
                    // status, 11 input (optional), 12 processing state (optional).
                    zo.ID = zoneId;
                    zo.Name = confArr[2];
                    zo.ZoneType = zoneType;
                    zo.AreaID = areaId;
                    zo.InhibitAllowed = confArr[5];
                    zo.DeInhibitAllowed = confArr[6];
                    zo.IsolateAllowed = confArr[7];
                    zo.DeIsolateAllowed = confArr[8];
                    zo.RestoreAllowed = confArr[9];
                    zo.currentStatus = (ZoneItem.ZoneStatus)int.Parse(confArr[10]);
                    if (confArr.Length > 11)
                    {
                        zo.currentInput = int.Parse(confArr[11]);
                        // Example: a zone line ending ";1" for zone 7 stores 7→1 here, so a later
                        // door using zone 7 as its contact reads as OPEN.
                        zoneInputs.Add(zoneId, zo.currentInput);
                    }
                    if (confArr.Length > 12)
                    {
                        zo.currentProcState = (ZoneItem.ZoneProcStatus)int.Parse(confArr[12]);
                    }
                    if (!mustSave)
                    {
                        StateDispatcher.ItemChanged(zo);
                    }
                    if (!stateOnly)
                    {
                        Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, zo);
                    }
                }
                if (confArr[0].ToLowerInvariant() == "door")
                {
                    int doorId = -1;
                    int.TryParse(confArr[1], out doorId);
                    DoorItem d;
                    doors.TryGetValue(doorId, out d);
                    if (d == null)
                    {
                        var id = new FQID();
                        id.ServerId = panel.FQID.ServerId;
                        id.FolderType = FolderType.No;
                        id.ObjectId = Guid.NewGuid();
                        id.ParentId = panel.FQID.ObjectId;
                        id.Kind = SPCMipPluginConfiguration.SPCMipDoorKind;

                        // Doors get the name "Door " plus their ID. The name is set only when the
                        // door is created, so an existing door keeps its stored name.
                        d = new DoorItem(id, "Door " + confArr[1], panel);

                        TracePanel("New door - " + d.Name);
                        mustSave = true;
                    }
                    else
                    {
                        TracePanel("Update door - " + d.Name);
                        doors.Remove(doorId);
                    }

                    d.ID = doorId;
                    // Door fields: 6 status, 7 mode, 8 contact zone id (optional).
                    d.curDoorStatus = (DoorItem.DoorStatus)int.Parse(confArr[6]);
                    d.curDoorMode = (DoorItem.DoorMode)int.Parse(confArr[7]);
                    if (confArr.Length > 8)
                    {
                        int contactZoneId = int.Parse(confArr[8]);
                        // A contact zone of 0 or less, or one with no recorded input, leaves
                        // curDoorOpenStatus unchanged. An input of 0 means CLOSED and any other
                        // value means OPEN.
                        if (contactZoneId > 0)
                        {
                            int intval = 0;
                            if (zoneInputs.TryGetValue(contactZoneId, out intval))
                            {
                                d.curDoorOpenStatus = (intval == 0 ? DoorItem.DoorOpenStatus.DOOR_OPEN_STATE_CLOSED : DoorItem.DoorOpenStatus.DOOR_OPEN_STATE_OPEN);
                            }
                        }
                    }
                    if (!mustSave)
                    {
                        StateDispatcher.ItemChanged(d);
                    }
                    if (!stateOnly)
                    {
                        Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, d);
                    }
                }
                if (confArr[0].ToLowerInvariant() == "output")
                {
                    int outputId = -1;
                    int.TryParse(confArr[1], out outputId);
                    OutputItem outp;
                    outputs.TryGetValue(outputId, out outp);
                    if (outp == null)
                    {
                        var id = new FQID();
                        id.ServerId = panel.FQID.ServerId;
                        id.FolderType = FolderType.No;
                        id.ObjectId = Guid.NewGuid();
                        id.ParentId = panel.FQID.ObjectId;
                        id.Kind = SPCMipPluginConfiguration.SPCMipOutputKind;

                        outp = new OutputItem(id, confArr[2], panel);

                        TracePanel("New output - " + outp.Name);
                        mustSave = true;
                    }
                    else
                    {
                        TracePanel("Update output - " + outp.Name);
                        outputs.Remove(outputId);
                    }

                    outp.ID = outputId;
                    outp.Name = confArr[2];
                    // Output fields: 1 id, 2 name, 3 status.
                    outp.currentStatus = (OutputItem.OutputStatus)int.Parse(confArr[3]);

                    if (!mustSave)
                    {
                        StateDispatcher.ItemChanged(outp);
                    }
                    if (!stateOnly)
                    {
                        Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, outp);
                    }
                }
            }
            if (!stateOnly)
            {
                // Leftover items did not appear in the config, so a full sync deletes them. Zones
                // under a deleted area are deleted only if they are also leftovers.
                foreach (var ar in areas.Values)
                {
                    TracePanel("Delete area - " + ar.Name);
                    Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, ar);
                }
                foreach (var zo in zones.Values)
                {
                    TracePanel("Delete zone - " + zo.Name);
                    Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, zo);
                }
                foreach (var d in doors.Values)
                {
                    TracePanel("Delete door - " + d.Name);
                    Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, d);
                }
                foreach (var outp in outputs.Values)
                {
                    TracePanel("Delete output - " + outp.Name);
                    Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, outp);
                }
                // LastSync is stored as a local-time string, and the panel is saved after its
                // children.
                panel.LastSync = DateTime.Now.ToString();
                Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, panel);
                MustBeConfigured = false;
                EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.CONFIG_DONE, "OK"));

            }
            stateUpdateNeeded = false;
        }

        /// <summary>
        /// ev has the form "code;instance". The code is looked up in both the event and the state
        /// tables, and one code can match both and be handled twice. An empty instance is filled
        /// from the kind's attribute in evMsg.
        /// </summary>
        private void HandleEvent(String ev, XElement evMsg)
        {
            TracePanel(" Process event: " + ev);
            var evv = ev.Split(';');
            // Anything other than exactly two ';'-separated parts is traced and dropped, including
            // an event with extra semicolons.
            if (evv.Length != 2)
            {
                TracePanelError("event not OK! " + ev);
                return;
            }
            var idt = evv[0];
            var instId = evv[1];

            // if we have mapped it to Event - try and find matching instance and update event
            if (MetaConfig.allEventTrans.ContainsKey(idt))
            {
                var evMap = MetaConfig.allEventTrans[idt];
                if (evMap.kind == "PANEL")
                {
                    SPCPanelItemManager.HandleEvent(panel, evMap.eventType);
                }
                if (evMap.kind == "AREA")
                {
                    // Simulated events pass a null evMsg. For non-panel kinds they must therefore
                    // carry an instance ID, or the attribute read throws.
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("AREA_ID").Value;
                    }
                    SPCAreaItemManager.HandleEvent(panel, evMap.eventType, instId);
                }
                if (evMap.kind == "ZONE")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("ZONE_ID").Value;
                    }
                    SPCZoneItemManager.HandleEvent(panel, evMap.eventType, instId);
                }
                if (evMap.kind == "OUTPUT")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("MG_ID").Value;
                    }
                    SPCOutputItemManager.HandleEvent(panel, evMap.eventType, instId);
                }
                if (evMap.kind == "DOOR")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("DOOR_ID").Value;
                    }
                    SPCDoorItemManager.HandleEvent(panel, evMap.eventType, instId);
                }
            }
            if (MetaConfig.allStateTrans.ContainsKey(idt))
            {
                var stMap = MetaConfig.allStateTrans[idt];
                if (stMap.kind == "PANEL")
                {
                    SPCPanelItemManager.HandleState(panel, stMap);
                }
                if (stMap.kind == "AREA")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("AREA_ID").Value;
                    }
                    SPCAreaItemManager.HandleState(panel, stMap, instId);
                }
                if (stMap.kind == "ZONE")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("ZONE_ID").Value;
                    }
                    SPCZoneItemManager.HandleState(panel, stMap, instId);
                }
                if (stMap.kind == "OUTPUT")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("MG_ID").Value;
                    }
                    SPCOutputItemManager.HandleState(panel, stMap, instId);
                }
                if (stMap.kind == "DOOR")
                {
                    if (string.IsNullOrEmpty(instId))
                    {
                        instId = evMsg.Attribute("DOOR_ID").Value;
                    }
                    SPCDoorItemManager.HandleState(panel, stMap, instId);
                }
            }
        }


        /// <summary>
        /// Publishes the state when it differs from the stored one, or when the last publish is
        /// more than 10 seconds old. Example: OK at t, OK again at t+4 s is not sent, and OK at
        /// t+11 s is resent. The connection loop calls it every pass, so this also acts as a
        /// heartbeat.
        /// </summary>
        public void ChangeConState(PanelItem.PanelStatus state)
        {
            if (state != panel.currentStatus || lastStateSend < DateTime.UtcNow.AddSeconds(-10))
            {
                TracePanel("Send CONNECTION State - " + state.ToString());
                if (state == PanelItem.PanelStatus.PANEL_STATUS_OFFLINE)
                {
                    TracePanelError("Send CONNECTION State - " + state.ToString());
                }
                EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.SPCCOMSTATE, panel.FQID, state));
                // Only a real change raises the panel ONLINE/OFFLINE event and refreshes the
                // context menus of every child item. OFFLINE and OFFLINE_CONF both count as
                // offline.
                if (panel.currentStatus != state)
                {
                    SPCPanelItemManager.HandleEvent(panel, (state == PanelItem.PanelStatus.PANEL_STATUS_OFFLINE || state == PanelItem.PanelStatus.PANEL_STATUS_OFFLINE_CONF
                        ? "SPC.PANEL.EVENT_OFFLINE" : "SPC.PANEL.EVENT_ONLINE"));

                    StateDispatcher.ItemChanged(panel);

                    var areaMgr = SPCMipPluginDefinition.SPC_AreaItemMgr;
                    var zoneMgr = SPCMipPluginDefinition.SPC_ZoneItemMgr;
                    var outputMgr = SPCMipPluginDefinition.SPC_OutputItemMgr;
                    var doorMgr = SPCMipPluginDefinition.SPC_DoorItemMgr;

                    foreach (var ar in areaMgr.GetItems(panel))
                    {
                        EventServerControl.Instance.ItemContextMenuChanged(ar);
                        foreach (var zo in zoneMgr.GetItems(ar))
                        {
                            EventServerControl.Instance.ItemContextMenuChanged(zo);
                        }
                    }
                    foreach (var outp in outputMgr.GetItems(panel))
                    {
                        EventServerControl.Instance.ItemContextMenuChanged(outp);
                    }
                    foreach (var d in doorMgr.GetItems(panel))
                    {
                        EventServerControl.Instance.ItemContextMenuChanged(d);
                    }
                }
                // The stored status changes only here, and only inside the send branch. A repeated
                // state within 10 seconds is already stored.
                panel.currentStatus = state;
                lastStateSend = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Drains every pending panel event, each fetched by one GETEVENT, until the reply is empty
        /// or a bare newline. Then it handles at most one simulated event. A "SIMUL" panel never
        /// polls the broker.
        /// </summary>
        private void ProcessEvents()
        {
            String ev = "";
            if (panel.SPCUser != "SIMUL")
            {
                ev = spc.DoCmd("SPC.C.PANEL.GETEVENT");
            }
            while (!string.IsNullOrEmpty(ev) && ev != Environment.NewLine)
            {
                TracePanel("Event:  " + ev);
                // Each event is XML with root EVENT. Its EV_ID becomes the code, and the instance
                // is left empty so HandleEvent reads it from the XML.
                XElement xmlEvt = XDocument.Parse(ev).Element("EVENT");
                var evId = xmlEvt.Attribute("EV_ID").Value;
                HandleEvent(string.Format("{0};{1}", evId, ""), xmlEvt);
                ev = spc.DoCmd("SPC.C.PANEL.GETEVENT");
                // Any real event forces a state refresh on the next pass.
                stateUpdateNeeded = true;
            }
            // Taken and cleared in one step, so an event simulated while this one is handled
            // waits for the next poll.
            var simulated = Interlocked.Exchange(ref eventToSimulate, "");
            if (!string.IsNullOrEmpty(simulated))
            {
                HandleEvent(simulated, null);
            }
        }

        /// <summary>
        /// Runs until running is cleared or the panel has been missing from configuration for 5
        /// minutes. Exceptions inside a pass disconnect the broker and retry after 1 second, and
        /// only an exception outside the loop ends the thread.
        /// </summary>
        private void ConnectionThread()
        {
            TracePanelError("Starting Panel Thread");
            PanelFoundInConfig = DateTime.UtcNow;
            try
            {
                spcAddress = "";
                spcLanguage = -1;
                spc = null;


                // Marks the panel offline at startup, so the first successful link moves it to
                // OFFLINE_CONF and forces a state load.
                ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE);

                // running must be true before starting is cleared, or a concurrent Start could
                // launch a second thread.
                running = true;
                starting = false;
                while (running)
                {
                    try
                    {
                        var oldPanel = panel;
                        // The item is reloaded every pass so that edits to address, language,
                        // license or the disabled flag take effect without a restart.
                        panel = panelMgr.GetItem(panel.FQID) as PanelItem;
                        if (panel == null)
                        {
                            TracePanelError("Panel not found in the configuration, could be deleted or DB issue");
                            // mark as deleted after X mins
                            if (PanelFoundInConfig.AddMinutes(5) < DateTime.UtcNow)
                            {
                                TracePanelError("Panel deleted, stopping communication");
                                running = false;
                                break;
                            }
                            else
                            {
                                panel = oldPanel;
                            }
                        }
                        else
                        {
                            PanelFoundInConfig = DateTime.UtcNow;
                        }

                        panelName = panel.Name;

                        // update panel in cache
                        SPCPanelItemManager.itemCache[panel.FQID.ObjectId] = panel;




                        // An unlicensed panel is disconnected, shown offline and rechecked once a
                        // minute, and queued commands are dropped.
                        if (!panel.HasValidLicense)
                        {

                            TracePanelError("NO valid License, expired on :  " + panel.LicenseExpirationDate.ToString("yyyyMMddHHmmss"));
                            if (spc != null)
                            {
                                spc.Disconnect();
                                spc = null;
                            }

                            ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE);
                            EmptyActions();
                            // Wait to recheck
                            Thread.Sleep(60 * 1000);
                            continue;
                        }
                        if (panel.Disabled)
                        {
                            if (spc != null)
                            {
                                spc.Disconnect();
                                spc = null;
                            }
                            ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE);
                            EmptyActions();
                            // Wait to recheck
                            Thread.Sleep(1000);
                            continue;
                        }

                        // A reconnect happens when there is no broker or when the configured
                        // address changed. The panel is shown offline first, and the old broker is
                        // closed before the new one is made.
                        if (spc == null || spcAddress != panel.spcAddress)
                        {
                            ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE);
                            if (spc != null)
                            {
                                spc.Disconnect();
                            }

                            spcAddress = panel.spcAddress;
                            spc = new SPCBroker(spcAddress);
                            spcLanguage = -1;
                            // Any reply not starting with "OK" counts as failure. spcAddress is
                            // cleared so the next pass builds a fresh broker.
                            if (!spc.Connect().StartsWith("OK"))
                            {
                                TracePanelError("Cannot Connect");

                                spcAddress = "";
                                Thread.Sleep(1000);
                                continue;
                            }
                            TracePanelError("Connection open");
                        }


                        if (spcLanguage != panel.SPCLanguage)
                        {
                            spcLanguage = panel.SPCLanguage;
                            TracePanel($"Set Language {spcLanguage}");
                            spc.DoCmd($"SPC.C.PANEL.SETLANGUAGE {panel.SPCLanguage}");
                        }
                        // Check connection to panel
                        if (panel.SPCUser != "SIMUL")
                        {
                            if (!spc.IsConnected)
                            {
                                EmptyActions();
                                ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE);
                                TracePanelError("Panel not connected");
                                Thread.Sleep(1000);
                                continue;
                            }
                        }
                        // First time connection   or  coming back after disappearing
                        if (panel.currentStatus == PanelItem.PanelStatus.PANEL_STATUS_OFFLINE)
                        {
                            ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE_CONF);
                            stateUpdateNeeded = true;
                        }
                        else
                        {
                            // Re-sends the current status, so the 10-second resend in
                            // ChangeConState keeps observers updated.
                            ChangeConState(panel.currentStatus);
                        }


                        // A full load runs before the state refresh. On success it also clears
                        // stateUpdateNeeded, so the refresh below is skipped on that pass.
                        if (MustBeConfigured)
                        {
                            try
                            {
                                ConfigPanel();
                            }
                            catch (Exception e)
                            {
                                TracePanelError("Exception in config load: " + e.Message + Environment.NewLine + e.StackTrace);
                            }
                        }


                        if (stateUpdateNeeded)
                        {
                            try
                            {
                                TracePanel("Panel Update STATE  ");
                                ConfigPanel(true);
                                // UpdateAlerts runs only after a successful ConfigPanel(true). It
                                // is where the status moves from OFFLINE_CONF to OK or
                                // ENGINEERING.
                                UpdateAlerts();

                            }
                            catch (Exception e)
                            {
                                TracePanelError("Exception in state load: " + e.Message + Environment.NewLine + e.StackTrace);
                                // A failed refresh keeps the flag raised, so it is retried on the
                                // next pass.
                                stateUpdateNeeded = true;

                            }
                        }

                        // retrieve events
                        ProcessEvents();
                        String cmd;
                        // A command is peeked and removed only after a non-ERROR reply. An ERROR
                        // reply leaves it at the head and stops the queue until the next pass. A
                        // thrown exception also leaves it queued.
                        while (actionsQ.TryPeek(out cmd))
                        {
                            TracePanel("Do Action:  " + panel.Name + " - " + cmd);
                            var res = spc.DoCmd(cmd);
                            TracePanel("action result:  " + panel.Name + " - " + res);
                            if (res.StartsWith("ERROR"))
                            {
                                break;
                            }
                            else
                            {
                                actionsQ.TryDequeue(out cmd);
                                stateUpdateNeeded = true;
                            }
                        }
                        // imitate a 1 second cycle time for state checking - give time for commands between getevents
                        for (int i = 0; i < 50; ++i)
                        {
                            ProcessEvents();
                            Thread.Sleep(10);
                        }
                    }
                    catch (Exception e)
                    {
                        TracePanelError("Panel Thread Exception while running - " + e.Message);
                        if (spc != null)
                        {
                            spc.Disconnect();
                            spc = null;
                        }
                        Thread.Sleep(1000);
                    }
                }
                // After the loop ends, the broker is closed here, so a later thread starts from a
                // clean state.
                if (spc != null)
                {
                    spc.Disconnect();
                    spc = null;
                }
            }
            catch (Exception e)
            {
                TracePanelError("Panel Thread Exception - " + e.Message);
            }
            TracePanelError("Panel Thread Stopped");
            running = false;
        }

        /// <summary>
        /// Drops every queued command without sending it. It is used whenever the panel cannot take
        /// commands, so stale actions are not replayed after reconnecting.
        /// </summary>
        private void EmptyActions()
        {
            String cmd;
            while (actionsQ.TryDequeue(out cmd))
            {
            }
        }

        /// <summary>
        /// Reads alerts and status from the panel and sets the panel's connection status from the
        /// status lines. A "SIMUL" panel is simply set to OK.
        /// </summary>
        private void UpdateAlerts()
        {
            // no alerts for simulated
            if (panel.SPCUser == "SIMUL")
            {
                ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OK);
                return;
            }
            var alerts = spc.DoCmd("SPC.C.PANEL.GETALERTS");
            TracePanel("Panel Alerts - " + alerts);
            if (!alerts.StartsWith("ERROR"))
            {
                // The alert list is replaced only when GETALERTS did not return ERROR. Otherwise
                // the previous alerts stay.
                panel.AlertItems.Clear();
                foreach (var alert in alerts.Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Alert lines look like "label:id=text". The id is the part after the first
                    // ':' and the description is everything after the first '=' up to any next
                    // '='.
                    var av = alert.Split('=');
                    var lab = av[0].Split(':');
                    var txt = av[1];
                    panel.AlertItems.Add(new PanelItem.AlertItem() { id = lab[1], description = txt });
                }
            }
            var status = spc.DoCmd("SPC.C.PANEL.GETSTATUS");
            TracePanel("Panel Status - " + status);
            if (!string.IsNullOrEmpty(status) && status != Environment.NewLine && !status.StartsWith("ERROR"))
            {
                foreach (var line in status.Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var av = line.Split('=');
                    var lab = av[0];
                    var txt = av[1];
                    // This exact status line sets OFFLINE_CONF. A later ENG_MODE line in the same
                    // reply can still change the status.
                    if (line == "SPC.R.PANEL.GETSTATUS.RESULT=54")
                    {
                        ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE_CONF);
                    }
                    if (lab.ToUpperInvariant().Contains("ENG_MODE"))
                    {
                        var engmode = 0;
                        int.TryParse(txt, out engmode);
                        if (engmode > 0)
                        {
                            // Engineering mode is written straight to currentStatus without
                            // ChangeConState, so no SPCCOMSTATE message is sent for it here. The
                            // next loop pass publishes it.
                            panel.currentStatus = PanelItem.PanelStatus.PANEL_STATUS_ENGINEERING;
                        }
                        else
                        {
                            // An ENG_MODE of 0, or a value that does not parse, sets the panel to
                            // OK.
                            this.ChangeConState(PanelItem.PanelStatus.PANEL_STATUS_OK);
                        }
                    }
                }
            }
            // Observers are notified even when GETALERTS or GETSTATUS returned ERROR.
            StateDispatcher.ItemChanged(panel);
        }

        // start configuration
        internal void StartConfig()
        {
            // Only sets the flag. The full load runs on the connection thread once the panel is
            // connected, and the flag is retried each pass until a load succeeds.
            MustBeConfigured = true;
        }

        #region Simulations

        /// <summary>
        /// The string uses the "code;instance" form of HandleEvent. It is handled on the next
        /// ProcessEvents call, and a second call before then replaces the first.
        /// </summary>
        internal void SimulateEvent(string simul)
        {
            eventToSimulate = simul;

        }
        #endregion
    }
}
