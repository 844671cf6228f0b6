/*
 * Wraps plugin configuration items as typed objects for SPC panels, outputs and doors, which read
 * and write their settings as strings in the item's Properties dictionary. SPCItem supplies string
 * and integer property access, a parent reference and a lazily resolved related camera, and the
 * subclasses build on it. Live status values are not stored in Properties. They sit in static
 * concurrent dictionaries keyed by FQID.ObjectId, so every wrapper created for the same object
 * sees the same status. Context menus and map icons are computed on each read from that status,
 * the panel's language and whether the panel is connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using VideoOS.Platform;
using VideoOS.Platform.Admin;

using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin
{
    /// <summary>
    /// Base wrapper that adds typed property access, a parent link and a related camera to a
    /// platform Item.
    /// </summary>
    public class SPCItem: Item
    {
        private Item _parentItem = null;
        private Item _relatedCamera = null;

        /// <summary>
        /// If the key is absent, TryGetValue resets resValue to its default, so callers may receive
        /// null rather than the empty string.
        /// </summary>
        protected string getProperty(string key)
        {
            string resValue = "";

            Properties.TryGetValue(key, out resValue);

            return resValue;
        }
        /// <summary>
        /// Parses the stored string, e.g. "42" gives 42. A missing key (null) or non-numeric text
        /// makes int.Parse throw, and the catch turns that into -1, which callers treat as out of
        /// range.
        /// </summary>
        protected int getPropertyInt(string key)
        {
            try
            {
                return int.Parse(getProperty(key));
            }
            catch 
            {
                return -1;
            }
        }
        /// <summary>
        /// Resolves the camera from the FQID XML stored under "RelatedFQID" the first time it is
        /// read and caches the result.
        /// </summary>
        internal Item RelatedCamera
        {
            get
            {
                // Only a successful lookup is cached, so an empty key or an unknown camera is
                // looked up again on every read.
                if (_relatedCamera == null)
                {
                    string camID = getProperty("RelatedFQID");
                    if (!string.IsNullOrEmpty(camID))
                    {
                        FQID fqid = new FQID(camID);
                        Item item = Configuration.Instance.GetItem(fqid);
                        if (item != null)
                            _relatedCamera = item;
                    }
                }
                return _relatedCamera;
            }
            // Keeps the cached camera and the stored property in step. Assigning null removes the
            // key, so later reads return null without a lookup.
            set
            {
                _relatedCamera = value;
                if (_relatedCamera == null)
                {
                    Properties.Remove("RelatedFQID");
                }
                else
                {
                    // Stores the FQID as XML text, which the getter turns back into an FQID
                    // through new FQID(string).
                    Properties["RelatedFQID"] = _relatedCamera.FQID.ToXmlNode().OuterXml;
                }
            }

        }

        /// <summary>
        /// Returns an empty string instead of null when no camera is linked, so callers can show
        /// the value directly.
        /// </summary>
        internal string RelatedCameraName
        {
            get
            {
                if (RelatedCamera == null)
                    return "";
                return RelatedCamera.Name;
            }
        }

        /// <summary>
        /// Copies the FQID, name and every property of the source item, and captures its parent
        /// once at construction.
        /// </summary>
        public SPCItem(Item item): base(item.FQID, item.Name)
        {
            _parentItem = item.GetParent();
            foreach (string key in item.Properties.Keys)
            {
                Properties[key] = item.Properties[key];
            }
        }
        /// <summary>
        /// Creates an item with an empty property set under an explicitly given parent.
        /// </summary>
        public SPCItem(FQID fqid, string name, Item parentItem): base(fqid, name)
        {
            _parentItem = parentItem;
        }

        /// <summary>
        /// Returns the parent captured by the constructor rather than looking it up again.
        /// </summary>
        public override VideoOS.Platform.Item GetParent()
        {
            return _parentItem;
        }
    }

    /// <summary>
    /// Intrusion panel item holding connection settings, language, licence state, alerts and a
    /// shared status used for its map icon and actions.
    /// </summary>
    public class PanelItem : SPCItem
    {

        public enum PanelStatus
        {
            PANEL_STATUS_OK = 0,
            PANEL_STATUS_ENGINEERING,
            PANEL_STATUS_OFFLINE,
            PANEL_STATUS_OFFLINE_CONF
        }

        /// <summary>
        /// The alert list is shared by every PanelItem with the same ObjectId, and GetOrAdd creates
        /// it on first access.
        /// </summary>
        public List<AlertItem> AlertItems
        {
            get { return allAlertItems.GetOrAdd(FQID.ObjectId, new List<AlertItem>()); }
        }

        /// <summary>
        /// Reading before any write registers and returns PANEL_STATUS_OK. A write is seen by every
        /// wrapper of the same panel because it lands in the static dictionary.
        /// </summary>
        public PanelStatus currentStatus
        {
            set
            {
                allPanelStatus[FQID.ObjectId] = value;
            }
            get
            {
                return allPanelStatus.GetOrAdd(FQID.ObjectId, PanelStatus.PANEL_STATUS_OK);
            }
        }

        public PanelItem(Item item) : base(item)
        {
        }
        
        /// <summary>
        /// Joins port, user, password and key with single spaces. A missing property becomes an
        /// empty field because string.Format prints null as empty.
        /// </summary>
        public string spcAddress
        {
            get
            {
                return string.Format("{0} {1} {2} {3}", Port, SPCUser, SPCPwd, CryptKey);
                        
            }
        }
        public string Port
        {
            get
            {
                return getProperty("PORT");
            }
            set
            {
                Properties["PORT"] = value;
            }
        }
        /// <summary>
        /// Keeps the language in 0..255. A missing or invalid value reads as 0 (getPropertyInt
        /// gives -1), and setting 300 stores "0".
        /// </summary>
        public int SPCLanguage
        {
            get
            {
                int val = getPropertyInt("SPC_LANGUAGE");
                if (val < 0 || val > 255)
                    return 0;
                return val;
            }
            set
            {
                var val = value >= 0 && value <= 255 ? value.ToString() : "0";
                Properties["SPC_LANGUAGE"] = val;
            }
        }
        /// <summary>
        /// Uses the raw stored number without the 0..255 clamp, so any value not found in
        /// MetaConfig.allLanguages, including -1, falls back to "en-US".
        /// </summary>
        public string SPCLanguageCode
        {
            get
            {
                int val = getPropertyInt("SPC_LANGUAGE");

                SPCMipPlugin.Utility.MetaConfig.languageDefinition value;
                if (SPCMipPlugin.Utility.MetaConfig.allLanguages.TryGetValue(val, out value))
                {
                    return value.languageCode;
                }

                return "en-US";
            }
        }
        public string SPCUser
        {
            get
            {
                return getProperty("SPC_USER");
            }
            set
            {
                Properties["SPC_USER"] = value;
            }
        }

        public string SPCPwd
        {
            get
            {
                return getProperty("SPC_PWD");
            }
            set
            {
                Properties["SPC_PWD"] = value;
            }
        }
        public string CryptKey
        {
            get
            {
                return getProperty("SPC_CRYPTKEY");
            }
            set
            {
                Properties["SPC_CRYPTKEY"] = value;
            }
        }
        
        /// <summary>
        /// Only the exact string "Yes" under "Enabled" counts as enabled, so a panel with no
        /// "Enabled" property reads as disabled.
        /// </summary>
        public bool Disabled
        {
            get
            {
                return getProperty("Enabled") != "Yes";
            }
            set
            {
                Properties["Enabled"] = value ? "No" : "Yes";
            }
        }
        public string LastSync
        {
            get
            {
                return getProperty("LastSync");
            }
            set
            {
                Properties["LastSync"] = value;
            }
        }

        /// <summary>
        /// Rebuilt on every read. A disconnected panel gets an empty menu, and a connected one gets
        /// silence, reload state and reset alerts, with labels in the panel's language and the
        /// action key passed as the second argument.
        /// </summary>
        public override Collection<MapAlarmContextMenu> ContextMenu
        {
            get
            {
                Collection<MapAlarmContextMenu> context = new Collection<MapAlarmContextMenu>();

                if (!SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(FQID))
                {
                    return context;
                }

                context.Add(new MapAlarmContextMenu(MetaConfig.getText("PANEL_ACT_SILENCE", SPCLanguageCode), "PANEL_ACT_SILENCE", MetaConfig.GetIcon("PANEL_ACT_SILENCE")));
                context.Add(new MapAlarmContextMenu(MetaConfig.getText("PANEL_RELOAD_STATE", SPCLanguageCode), "PANEL_RELOAD_STATE", MetaConfig.GetIcon("PANEL_RELOAD_STATE")));
                context.Add(new MapAlarmContextMenu(MetaConfig.getText("PANEL_ACT_RESET_ALERTS", SPCLanguageCode), "PANEL_ACT_RESET_ALERTS", MetaConfig.GetIcon("PANEL_ACT_RESET_ALERTS")));
                return context;
            }
            set
            {
                base.ContextMenu = value;
            }
        }

        /// <summary>
        /// Ignores any value assigned through the setter and derives the icon from the shared
        /// status. For example, PANEL_STATUS_OFFLINE is 2 and selects "SPCPanel-2".
        /// </summary>
        public override Guid MapIconKey
        {
            set
            {
                base.MapIconKey = value;
            }
            get
            {
                return MetaConfig.IconID(string.Format("SPCPanel-{0}", (int)currentStatus));
            }
        }

        /// <summary>
        /// Without licensing this returns DateTime.MaxValue, so every panel is licensed. With
        /// licensing, a missing licence or a panel not configured in it gives DateTime.MinValue,
        /// which HasValidLicense treats as expired.
        /// </summary>
        public DateTime LicenseExpirationDate
        {
            get
            {
                if (SPCMipPluginConfiguration.doLicensing)
                {
                    VideoOS.Platform.License.LicenseItem configuredPanel = null;
                    VideoOS.Platform.License.LicenseInformation licInfo = EnvironmentManager.Instance.LicenseManager.ReservedLicenseManager.GetLicenseInformation(SPCMipPluginConfiguration.SPCMipPluginId, SPCMipPluginConfiguration.ServerLicenseId);
                    if (licInfo != null)
                    {
                        configuredPanel = licInfo.GetConfiguredLicenseItem(FQID.ObjectId.ToString());
                    }
                    if (configuredPanel != null)
                    {
                        // A licence with expiry year 9999 skips this comparison. Otherwise, a
                        // licence that expires before the item's trial end sets the date.
                        if (licInfo.Expire.Year != 9999 && licInfo.Expire < configuredPanel.ItemTrialEnd)
                        {
                            return licInfo.Expire;
                        }
                        else
                        {
                            // A fully licensed (non-trial) item follows the licence expiry, and a
                            // trial item follows its own trial end.
                            if (!configuredPanel.ItemTrial)
                            {
                                return licInfo.Expire;
                            }

                            return configuredPanel.ItemTrialEnd;
                        }
                    }
                    else
                    {
                        return DateTime.MinValue;
                    }
                }
                else
                {
                    return DateTime.MaxValue;
                }
            }
        }

        /// <summary>
        /// Valid only while the expiration date is strictly later than the current UTC time, so
        /// MinValue always fails and MaxValue always passes.
        /// </summary>
        public bool HasValidLicense
        {
            get
            {
                var licenseEndTime = this.LicenseExpirationDate;

                var sysTime = DateTime.UtcNow;

                return (licenseEndTime > sysTime);
            }
        }

        /// <summary>
        /// Per-panel runtime state keyed by ObjectId, kept outside Properties. It lasts as long as
        /// the process and is shared across wrapper instances.
        /// </summary>
        private static ConcurrentDictionary<Guid, List<AlertItem>> allAlertItems = new ConcurrentDictionary<Guid, List<AlertItem>>();
        private static ConcurrentDictionary<Guid, PanelStatus> allPanelStatus = new ConcurrentDictionary<Guid, PanelStatus>();

        /// <summary>
        /// One alert of a panel, whose id format controls whether it counts as real and how its
        /// description is decorated.
        /// </summary>
        public class AlertItem
        {
            private string _origDescription;

            public string id;

            /// <summary>
            /// False only when the id both starts with "1." and ends with ".0". For example "1.5.0"
            /// is not real, while "1.5.IN" and "2.3.0" are.
            /// </summary>
            public bool isRealAlert
            {
                get { return !id.StartsWith("1.") || !id.EndsWith(".0");}
            }
            /// <summary>
            /// The "1." check runs first, so "1.4.IN" returns the plain text. "3.4.IN" returns the
            /// text plus the ALERT_INHIBITED label, and ".IS" adds ALERT_ISOLATED.
            /// </summary>
            public string description
            {
                get 
                {
                    if (id.StartsWith("1."))
                        return _origDescription;
                    if (id.EndsWith(".IN"))
                        return string.Format("{0} - {1}", _origDescription, MetaConfig.getText("ALERT_INHIBITED"));
                    if (id.EndsWith(".IS"))
                        return string.Format("{0} - {1}", _origDescription, MetaConfig.getText("ALERT_ISOLATED"));
                    return _origDescription;
                    }
                set 
                {
                    _origDescription = value;
                }
            }
        }

    }

    /// <summary>
    /// Panel output item whose set/clear status drives its map icon and offered action.
    /// </summary>
    internal class OutputItem: SPCItem
    {
        public enum OutputStatus
        {
            OUTPUT_STATUS_CLEAR = 0,
            OUTPUT_STATUS_SET
        };

        public OutputItem(Item item) : base(item)
        {
        }
        public OutputItem(FQID fqid, string name, Item parentItem) : base(fqid, name, parentItem)
        {
        }

        public int ID
        {
            get
            {
                return getPropertyInt("OUTPUT_ID");
            }
            set
            {
                Properties["OUTPUT_ID"] = value.ToString();
            }
        }

        private static ConcurrentDictionary<Guid, OutputStatus> allOutputStatus = new ConcurrentDictionary<Guid, OutputStatus>();

        /// <summary>
        /// Defaults to OUTPUT_STATUS_CLEAR on first read and is shared by every wrapper with the
        /// same ObjectId.
        /// </summary>
        public OutputStatus currentStatus
        {
            set
            {
                allOutputStatus[FQID.ObjectId] = value;
            }
            get
            {
                return allOutputStatus.GetOrAdd(FQID.ObjectId, OutputStatus.OUTPUT_STATUS_CLEAR);
            }
        }

        /// <summary>
        /// Requires the output to be found in its manager, its parent panel to be found, and that
        /// panel to be connected. Otherwise the menu is empty. Labels use the panel's language.
        /// </summary>
        public override Collection<MapAlarmContextMenu> ContextMenu
        {
            get
            {
                string languageCode = "en-US";

                Collection<MapAlarmContextMenu> context = new Collection<MapAlarmContextMenu>();

                // The output is fetched again through the manager so its parent comes from the
                // managed item, not from this wrapper.
                var outputItem = SPCMipPluginDefinition.SPC_OutputItemMgr.GetItem(FQID) as OutputItem;
                if (outputItem == null)
                {
                    Utility.PluginTrace.Trace("ContextMenu : OUTPUT NULL!!");
                    // Output not found
                    return context;
                }

                var panelItem = SPCMipPluginDefinition.SPC_PanelItemMgr.GetItem(outputItem.GetParent().FQID) as PanelItem;
                if (panelItem == null)
                {
                    Utility.PluginTrace.Trace("ContextMenu : PANEL NULL!!");
                    // Panel not found
                    return context;
                }


                languageCode = panelItem.SPCLanguageCode;

                if (!SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(panelItem.FQID))
                {
                    return context;
                }

                // Exactly one action is offered, the opposite of the current state: clear when
                // set, set when clear.
                if (currentStatus == OutputStatus.OUTPUT_STATUS_SET)
                {
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("OUTPUT_ACT_CLEAR", languageCode), "OUTPUT_ACT_CLEAR", MetaConfig.GetIcon("OUTPUT_ACT_CLEAR")));
                }
                if (currentStatus == OutputStatus.OUTPUT_STATUS_CLEAR)
                {
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("OUTPUT_ACT_SET", languageCode), "OUTPUT_ACT_SET", MetaConfig.GetIcon("OUTPUT_ACT_SET")));
                }
                return context;
            }
            set
            {
                base.ContextMenu = value;
            }
        }

        /// <summary>
        /// Builds the icon from the numeric status, e.g. OUTPUT_STATUS_SET gives "SPCOutput-1".
        /// </summary>
        public override Guid MapIconKey
        {
            set
            {
                base.MapIconKey = value;
            }
            get
            {
                return MetaConfig.IconID(string.Format("SPCOutput-{0}", (int)currentStatus));
            }
        }
    }

    /// <summary>
    /// Door item with three separate shared states (alarm status, open/closed and lock mode) that
    /// drive its menu and icon.
    /// </summary>
    internal class DoorItem : SPCItem
    {
        public enum DoorStatus
        {
            DOOR_STATUS_OK = 0,                   // normal status
            DOOR_STATUS_OPEN_TOO_LONG,            // open too long alarm
            DOOR_STATUS_LEFT_OPEN,                // left open alarm
            DOOR_STATUS_FORCED,                   // forced open alarm
            DOOR_STATUS_TAMPER,                   // tamper alarm
            DOOR_STATUS_OFFLINE,
        };
        public enum DoorMode
        {
            DOOR_MODE_NORMAL = 0,
            DOOR_MODE_LOCKED,
            DOOR_MODE_UNLOCKED
        }
        public enum DoorOpenStatus
        {
            DOOR_OPEN_STATE_CLOSED = 0,
            DOOR_OPEN_STATE_OPEN
        }

        public DoorItem(Item item) : base(item)
        {
        }
        public DoorItem(FQID fqid, string name, Item parentItem) : base(fqid, name, parentItem)
        {
        }

        public int ID
        {
            get
            {
                return getPropertyInt("DOOR_ID");
            }
            set
            {
                Properties["DOOR_ID"] = value.ToString();
            }
        }

        /// <summary>
        /// Separate per-door dictionaries keyed by ObjectId, so each state can be updated on its
        /// own and defaults independently on first read.
        /// </summary>
        private static ConcurrentDictionary<Guid, DoorStatus> allDoorStatus = new ConcurrentDictionary<Guid, DoorStatus>();
        private static ConcurrentDictionary<Guid, DoorOpenStatus> allDoorOpenStatus = new ConcurrentDictionary<Guid, DoorOpenStatus>();
        private static ConcurrentDictionary<Guid, DoorMode> allDoorMode = new ConcurrentDictionary<Guid, DoorMode>();

        public DoorStatus curDoorStatus
        {
            set
            {
                allDoorStatus[FQID.ObjectId] = value;
            }
            get
            {
                return allDoorStatus.GetOrAdd(FQID.ObjectId, DoorStatus.DOOR_STATUS_OK);
            }
        }
        public DoorOpenStatus curDoorOpenStatus
        {
            set
            {
                allDoorOpenStatus[FQID.ObjectId] = value;
            }
            get
            {
                return allDoorOpenStatus.GetOrAdd(FQID.ObjectId, DoorOpenStatus.DOOR_OPEN_STATE_CLOSED);
            }
        }
        public DoorMode curDoorMode
        {
            set
            {
                allDoorMode[FQID.ObjectId] = value;
            }
            get
            {
                return allDoorMode.GetOrAdd(FQID.ObjectId, DoorMode.DOOR_MODE_NORMAL);
            }
        }

        /// <summary>
        /// Follows the same found-door, found-panel, connected-panel checks as outputs, and then
        /// offers the transitions that lead away from the current mode.
        /// </summary>
        public override Collection<MapAlarmContextMenu> ContextMenu
        {
            get
            {
                string languageCode = "en-US";
                Collection<MapAlarmContextMenu> context = new Collection<MapAlarmContextMenu>();

                var doorItem = SPCMipPluginDefinition.SPC_DoorItemMgr.GetItem(FQID) as DoorItem;
                if (doorItem == null)
                {
                    Utility.PluginTrace.Trace("ContextMenu : DOOR NULL!!");
                    // Door not found
                    return context;
                }

                var panelItem = SPCMipPluginDefinition.SPC_PanelItemMgr.GetItem(doorItem.GetParent().FQID) as PanelItem;
                if (panelItem == null)
                {
                    Utility.PluginTrace.Trace("ContextMenu : PANEL NULL!!");
                    // Panel not found
                    return context;
                }


                languageCode = panelItem.SPCLanguageCode;

                if (!SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(panelItem.FQID))
                {
                    return context;
                }

                // Locked can return to normal or open permanently, normal can lock or open
                // temporarily or permanently, and unlocked can return to normal or lock.
                if (curDoorMode == DoorMode.DOOR_MODE_LOCKED)
                {
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_NORMAL", languageCode), "DOOR_ACT_NORMAL", MetaConfig.GetIcon("DOOR_ACT_NORMAL")));
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_OPENPERM", languageCode), "DOOR_ACT_OPENPERM", MetaConfig.GetIcon("DOOR_ACT_OPENPERM")));
                }
                if (curDoorMode == DoorMode.DOOR_MODE_NORMAL)
                {
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_LOCK", languageCode), "DOOR_ACT_LOCK", MetaConfig.GetIcon("DOOR_ACT_LOCK")));
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_OPENTEMP", languageCode), "DOOR_ACT_OPENTEMP", MetaConfig.GetIcon("DOOR_ACT_OPENTEMP")));
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_OPENPERM", languageCode), "DOOR_ACT_OPENPERM", MetaConfig.GetIcon("DOOR_ACT_OPENPERM")));
                }
                if (curDoorMode == DoorMode.DOOR_MODE_UNLOCKED)
                {
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_NORMAL", languageCode), "DOOR_ACT_NORMAL", MetaConfig.GetIcon("DOOR_ACT_NORMAL")));
                    context.Add(new MapAlarmContextMenu(MetaConfig.getText("DOOR_ACT_LOCK", languageCode), "DOOR_ACT_LOCK", MetaConfig.GetIcon("DOOR_ACT_LOCK")));
                }

                return context;
            }
            set
            {
                base.ContextMenu = value;
            }

        }

        /// <summary>
        /// Picks the most specific icon that MetaConfig has, falling back step by step, and ignores
        /// values assigned through the setter.
        /// </summary>
        public override Guid MapIconKey
        {
            set
            {
                base.MapIconKey = value;
            }
            get
            {
                // Only the OK status has mode and open-state variants. Any alarm status goes
                // straight to the status icon.
                if (curDoorStatus == DoorStatus.DOOR_STATUS_OK)
                {
                    if (curDoorMode != DoorMode.DOOR_MODE_NORMAL)
                    {
                        // A locked door asks for "SPCDoor-0-L" and an unlocked one for
                        // "SPCDoor-0-U", used only if MetaConfig.GetIcon returns an icon.
                        string modeIconIndex = string.Format("SPCDoor-{0}-{1}", (int)DoorStatus.DOOR_STATUS_OK, curDoorMode == DoorMode.DOOR_MODE_LOCKED ? 'L' : 'U');
                        if (MetaConfig.GetIcon(modeIconIndex) != null)
                            return MetaConfig.IconID(modeIconIndex);
                    }
                    // Next it tries the open-state icon, "SPCDoor-0-1" for an open door or
                    // "SPCDoor-0-0" for a closed one.
                    string iconIndex = string.Format("SPCDoor-{0}-{1}", (int)DoorStatus.DOOR_STATUS_OK, curDoorOpenStatus == DoorOpenStatus.DOOR_OPEN_STATE_OPEN ? 1 : 0);
                    if (MetaConfig.GetIcon(iconIndex) != null)
                        return MetaConfig.IconID(iconIndex);
                }
                // The last fallback uses the status number alone, e.g. DOOR_STATUS_FORCED is 3 and
                // gives "SPCDoor-3".
                return MetaConfig.IconID(string.Format("SPCDoor-{0}", (int)curDoorStatus));
            }
        }
    }
}
