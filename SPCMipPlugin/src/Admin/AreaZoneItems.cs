using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

using VideoOS.Platform;

using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin
{
    public class AreaItem : SPCItem
    {
        public enum AreaMode
        {
            AREA_MODE_UNSET = 0,
            AREA_MODE_PARTSET_A,
            AREA_MODE_PARTSET_B,
            AREA_MODE_SET
        }

        public AreaItem(Item item) : base(item)
        {
        }
        public AreaItem(FQID fqid, string name, Item parentItem) : base(fqid, name, parentItem)
        {
        }

        public int ID
        {
            get
            {
                return getPropertyInt("AREA_ID");
            }
            set
            {
                Properties["AREA_ID"] = value.ToString();
            }
        }

        /// <summary>
        /// "1" when part set A is enabled on the panel.
        /// </summary>
        public string PartA
        {
            get
            {
                return getProperty("PARTSETA_ENABLE");
            }
            set
            {
                Properties["PARTSETA_ENABLE"] = value;
            }
        }

        /// <summary>
        /// "1" when part set B is enabled on the panel.
        /// </summary>
        public string PartB
        {
            get
            {
                return getProperty("PARTSETB_ENABLE");
            }
            set
            {
                Properties["PARTSETB_ENABLE"] = value;
            }
        }

        private static ConcurrentDictionary<Guid, AreaMode> allAreaMode = new ConcurrentDictionary<Guid, AreaMode>();
        private static ConcurrentDictionary<Guid, int> allNotReadyUnset = new ConcurrentDictionary<Guid, int>();
        private static ConcurrentDictionary<Guid, int> allNotReadySet = new ConcurrentDictionary<Guid, int>();

        public AreaMode currentMode
        {
            set
            {
                allAreaMode[FQID.ObjectId] = value;
            }
            get
            {
                return allAreaMode.GetOrAdd(FQID.ObjectId, AreaMode.AREA_MODE_UNSET);
            }
        }

        public int currentAreaNotReadyUnsetReason
        {
            set
            {
                allNotReadyUnset[FQID.ObjectId] = value;
            }
            get
            {
                return allNotReadyUnset.GetOrAdd(FQID.ObjectId, 0);
            }
        }

        public int currentAreaNotReadySetReason
        {
            set
            {
                allNotReadySet[FQID.ObjectId] = value;
            }
            get
            {
                return allNotReadySet.GetOrAdd(FQID.ObjectId, 0);
            }
        }

        /// <summary>
        /// The panel of an area or of a zone's area when that panel is connected, else null.
        /// </summary>
        internal static PanelItem ConnectedPanel(Item item)
        {
            var panelItem = SPCPanelItemManager.PanelOf(item);
            if (panelItem == null)
            {
                Utility.PluginTrace.Trace("ContextMenu : PANEL NULL!!");
                return null;
            }
            return SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(panelItem.FQID) ? panelItem : null;
        }

        public override Collection<MapAlarmContextMenu> ContextMenu
        {
            get
            {
                Collection<MapAlarmContextMenu> context = new Collection<MapAlarmContextMenu>();

                var panelItem = ConnectedPanel(this);
                if (panelItem == null)
                {
                    return context;
                }
                string languageCode = panelItem.SPCLanguageCode;

                // Every mode but the current one; the part sets only where the panel enables them.
                string[] actions = { "AREA_ACT_UNSET", PartA == "1" ? "AREA_ACT_SET_A" : null, PartB == "1" ? "AREA_ACT_SET_B" : null, "AREA_ACT_SET" };
                for (int mode = 0; mode < actions.Length; mode++)
                {
                    if (actions[mode] != null && mode != (int)currentMode)
                    {
                        context.Add(new MapAlarmContextMenu(MetaConfig.getText(actions[mode], languageCode), actions[mode], MetaConfig.GetIcon(actions[mode])));
                    }
                }
                return context;
            }
            set
            {
                base.ContextMenu = value;
            }
        }

        public override Guid MapIconKey
        {
            set
            {
                base.MapIconKey = value;
            }
            get
            {
                // For example a set area maps to "SPCArea-3".
                return MetaConfig.IconID(string.Format("SPCArea-{0}", (int)currentMode));
            }
        }
    }

    public class ZoneItem : SPCItem
    {
        public enum ZoneStatus
        {
            ZONE_STATUS_OK = 0,
            ZONE_STATUS_INHIBITED,
            ZONE_STATUS_ISOLATED
        }
        public enum ZoneProcStatus
        {
            ZONE_PROC_NORMAL = 0,
            ZONE_PROC_ALARM
        }

        public ZoneItem(Item item) : base(item)
        {
        }
        public ZoneItem(FQID fqid, string name, Item parentItem) : base(fqid, name, parentItem)
        {
        }

        public int ID
        {
            get
            {
                return getPropertyInt("ZONE_ID");
            }
            set
            {
                Properties["ZONE_ID"] = value.ToString();
            }
        }
        public int ZoneType
        {
            get
            {
                return getPropertyInt("ZONE_TYPE");
            }
            set
            {
                Properties["ZONE_TYPE"] = value.ToString();
            }
        }
        public int AreaID
        {
            get
            {
                return getPropertyInt("AREA_ID");
            }
            set
            {
                Properties["AREA_ID"] = value.ToString();
            }
        }

        // The *_ALLOWED flags hold "1" when the panel allows that action on the zone.
        public string InhibitAllowed
        {
            get { return getProperty("INHIBIT_ALLOWED"); }
            set { Properties["INHIBIT_ALLOWED"] = value; }
        }
        public string DeInhibitAllowed
        {
            get { return getProperty("DEINHIBIT_ALLOWED"); }
            set { Properties["DEINHIBIT_ALLOWED"] = value; }
        }
        public string IsolateAllowed
        {
            get { return getProperty("ISOLATE_ALLOWED"); }
            set { Properties["ISOLATE_ALLOWED"] = value; }
        }
        public string DeIsolateAllowed
        {
            get { return getProperty("DEISOLATE_ALLOWED"); }
            set { Properties["DEISOLATE_ALLOWED"] = value; }
        }
        public string RestoreAllowed
        {
            get { return getProperty("RESTORE_ALLOWED"); }
            set { Properties["RESTORE_ALLOWED"] = value; }
        }

        private static ConcurrentDictionary<Guid, ZoneStatus> allZoneStatus = new ConcurrentDictionary<Guid, ZoneStatus>();
        private static ConcurrentDictionary<Guid, int> allZoneInput = new ConcurrentDictionary<Guid, int>();
        private static ConcurrentDictionary<Guid, ZoneProcStatus> allZoneProcState = new ConcurrentDictionary<Guid, ZoneProcStatus>();

        public ZoneStatus currentStatus
        {
            set
            {
                allZoneStatus[FQID.ObjectId] = value;
            }
            get
            {
                return allZoneStatus.GetOrAdd(FQID.ObjectId, ZoneStatus.ZONE_STATUS_OK);
            }
        }
        public int currentInput
        {
            set
            {
                allZoneInput[FQID.ObjectId] = value;
            }
            get
            {
                return allZoneInput.GetOrAdd(FQID.ObjectId, 0);
            }
        }
        public ZoneProcStatus currentProcState
        {
            set
            {
                allZoneProcState[FQID.ObjectId] = value;
            }
            get
            {
                return allZoneProcState.GetOrAdd(FQID.ObjectId, ZoneProcStatus.ZONE_PROC_NORMAL);
            }
        }

        public override Collection<MapAlarmContextMenu> ContextMenu
        {
            get
            {
                Collection<MapAlarmContextMenu> context = new Collection<MapAlarmContextMenu>();

                var panelItem = AreaItem.ConnectedPanel(this);
                if (panelItem == null)
                {
                    return context;
                }
                string languageCode = panelItem.SPCLanguageCode;

                // Only the actions the panel reports as allowed for this zone.
                string[] flags = { InhibitAllowed, DeInhibitAllowed, IsolateAllowed, DeIsolateAllowed, RestoreAllowed };
                string[] actions = { "ZONE_ACT_INHIBIT", "ZONE_ACT_DEINHIBIT", "ZONE_ACT_ISOLATE", "ZONE_ACT_DEISOLATE", "ZONE_ACT_RESTORE" };
                for (int i = 0; i < actions.Length; i++)
                {
                    if (flags[i] == "1")
                    {
                        context.Add(new MapAlarmContextMenu(MetaConfig.getText(actions[i], languageCode), actions[i], MetaConfig.GetIcon(actions[i])));
                    }
                }
                return context;
            }
            set
            {
                base.ContextMenu = value;
            }
        }

        public override Guid MapIconKey
        {
            set
            {
                base.MapIconKey = value;
            }
            get
            {
                // For example an isolated zone maps to "SPCZone-2".
                return MetaConfig.IconID(string.Format("SPCZone-{0}", (int)currentStatus));
            }
        }
    }
}
