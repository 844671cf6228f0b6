using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using VideoOS.Platform;
using VideoOS.Platform.Data;

using SPCMipPlugin.Background;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin
{
    /// <summary>
    /// Manages the panels: their items, commands, events and connection state, and the event
    /// groups and types the plug-in offers.
    /// </summary>
    partial class SPCPanelItemManager : SPCItemManager<PanelItem>
    {
        /// <summary>
        /// The panel each running connector last read from the configuration, by object ID.
        /// </summary>
        internal static ConcurrentDictionary<Guid, PanelItem> itemCache = new ConcurrentDictionary<Guid, PanelItem>();

        public SPCPanelItemManager(Guid kind) : base(kind, "PANEL")
        {
        }

        internal override PanelItem Wrap(Item item) { return new PanelItem(item); }
        internal override int ItemID(PanelItem item) { return 0; }

        internal override List<PanelItem> ItemsOf(PanelItem panel)
        {
            return new List<PanelItem>() { panel };
        }

        internal override void SetState(PanelItem item, string stateType, int value)
        {
            if (stateType == "STATUS")
                item.currentStatus = (PanelItem.PanelStatus)value;
        }

        internal override void Trigger(PanelConnector connector, PanelItem panel, PanelItem item, string action)
        {
            if (action == "PANEL_ACT_SILENCE")
            {
                connector.StartCommand("SPC.C.PANEL.SILENCEBELLS");
            }
            if (action == "PANEL_RELOAD_STATE")
            {
                connector.StartUpdateState();
            }
            if (action == "PANEL_ACT_RESET_ALERTS")
            {
                // Only real alerts can be reset on the panel.
                foreach (var alert in panel.AlertItems.ToList().Where(a => a.isRealAlert))
                {
                    connector.StartCommand("SPC.C.PANEL.RESETALERT:" + alert.id);
                }
            }
        }

        /// <summary>
        /// A panel counts as connected while its connector runs and reports it OK or in engineering
        /// mode.
        /// </summary>
        internal bool IsPanelConnected(FQID fqid)
        {
            PanelItem panel;
            return itemCache.TryGetValue(fqid.ObjectId, out panel)
                && (panel.currentStatus == PanelItem.PanelStatus.PANEL_STATUS_OK || panel.currentStatus == PanelItem.PanelStatus.PANEL_STATUS_ENGINEERING);
        }

        /// <summary>
        /// The stored panel an item belongs to (a zone's through its area), or null.
        /// </summary>
        internal static PanelItem PanelOf(Item item)
        {
            while (item != null && item.FQID.Kind != SPCMipPluginConfiguration.SPCMipPanelKind)
            {
                item = item.GetParent();
            }
            return item == null ? null : SPCMipPluginDefinition.SPC_PanelItemMgr.GetItem(item.FQID) as PanelItem;
        }

        public override Collection<EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            return MetaConfig.GetKnownEventGroups(culture);
        }

        public override Collection<EventType> GetKnownEventTypes(CultureInfo culture)
        {
            return MetaConfig.GetKnownEventTypes(culture);
        }

        internal static void HandleEvent(PanelItem panel, string eventType)
        {
            SPCMipPluginDefinition.SPC_PanelItemMgr.RaiseEvent(panel, eventType, null);
        }

        internal static void HandleState(PanelItem panel, MetaConfig.stateConvert state)
        {
            SPCMipPluginDefinition.SPC_PanelItemMgr.ApplyState(panel, state, null);
        }
    }
}
