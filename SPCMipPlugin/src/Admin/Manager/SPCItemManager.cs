using System;
using System.Collections.Generic;
using System.Linq;

using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

using SPCMipPlugin.Background;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin
{
    /// <summary>
    /// What the item managers share: typed access to the stored items of one kind, the action key
    /// to panel command mapping, and events and states for the items of a panel.
    /// </summary>
    public abstract class SPCItemManager<T> : ItemManager where T : SPCItem
    {
        private Guid _kind;
        private string _kindName;
        private Dictionary<string, string> _verbs = new Dictionary<string, string>();

        /// <summary>
        /// kindName is the command's KIND (SPC.C.KIND.ID.verb); actionVerbs pairs each action key
        /// with its verb.
        /// </summary>
        protected SPCItemManager(Guid kind, string kindName, params string[] actionVerbs)
        {
            _kind = kind;
            _kindName = kindName;
            for (int i = 0; i + 1 < actionVerbs.Length; i += 2)
            {
                _verbs.Add(actionVerbs[i], actionVerbs[i + 1]);
            }
        }

        internal abstract T Wrap(Item item);
        internal abstract int ItemID(T item);
        internal abstract void SetState(T item, string stateType, int value);

        /// <summary>
        /// The stored items under parent (null: all of this kind).
        /// </summary>
        internal List<T> GetItems(Item parent)
        {
            return Configuration.Instance.GetItemConfigurations(SPCMipPluginConfiguration.SPCMipPluginId, parent, _kind).Select(Wrap).ToList();
        }

        public override Item GetItem(FQID fqid)
        {
            Item item = Configuration.Instance.GetItem(fqid);
            return item == null ? null : Wrap(item);
        }

        /// <summary>
        /// The items of this kind that belong to the panel.
        /// </summary>
        internal virtual List<T> ItemsOf(PanelItem panel)
        {
            return GetItems(panel);
        }

        /// <summary>
        /// No instance ID (panel events) gives all of them.
        /// </summary>
        private List<T> Find(PanelItem panel, string instanceId)
        {
            return ItemsOf(panel).Where(i => instanceId == null || ItemID(i).ToString() == instanceId).ToList();
        }

        /// <summary>
        /// Message.Data is the action key; its command is queued on the connector of the item's
        /// panel. Rule actions and map menu commands both end here.
        /// </summary>
        public object TriggerReceiver(Message message, FQID destination, FQID sender)
        {
            T item = destination == null ? null : GetItem(destination) as T;
            PanelItem panel = SPCPanelItemManager.PanelOf(item);
            PanelConnector connector = panel == null ? null : SPCMipBackgroundplugin.GetConnector(panel.FQID.ObjectId);
            if (connector == null)
            {
                PluginTrace.TraceError("TriggerReceiver : no connector for " + message.Data);
                return null;
            }
            Trigger(connector, panel, item, message.Data as string);
            return null;
        }

        internal virtual void Trigger(PanelConnector connector, PanelItem panel, T item, string action)
        {
            string verb;
            if (action != null && _verbs.TryGetValue(action, out verb))
            {
                connector.StartCommand(string.Format("SPC.C.{0}.{1}.{2}", _kindName, ItemID(item), verb));
            }
        }

        /// <summary>
        /// Raises a host event for each item of this kind with that panel ID; its text is the event
        /// type's text in the panel's language.
        /// </summary>
        internal void RaiseEvent(PanelItem panel, string eventType, string instanceId)
        {
            string text = MetaConfig.getText(eventType, panel.SPCLanguageCode);
            foreach (T item in Find(panel, instanceId))
            {
                PluginTrace.Trace(string.Format("Event {0} for {1}", text, item.Name));
                var baseEvent = new BaseEvent()
                {
                    EventHeader = new EventHeader()
                    {
                        ID = Guid.NewGuid(),
                        Timestamp = DateTime.UtcNow,
                        Type = text,
                        Name = item.Name,
                        Message = text,
                        Source = new EventSource() { FQID = item.FQID, Name = item.Name }
                    }
                };
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.Server.NewEventCommand) { Data = baseEvent });
            }
        }

        /// <summary>
        /// Sets the translated state on each item of this kind with that panel ID and reports it.
        /// </summary>
        internal void ApplyState(PanelItem panel, MetaConfig.stateConvert state, string instanceId)
        {
            foreach (T item in Find(panel, instanceId))
            {
                SetState(item, state.stateType, int.Parse(state.stateValue));
                StateDispatcher.ItemChanged(item);
            }
        }
    }

    internal class SPCAreaItemManager : SPCItemManager<AreaItem>
    {
        public SPCAreaItemManager(Guid kind) : base(kind, "AREA",
            "AREA_ACT_UNSET", "Unset", "AREA_ACT_SET_A", "PartSetA", "AREA_ACT_SET_B", "PartSetB", "AREA_ACT_SET", "Set")
        {
        }

        internal override AreaItem Wrap(Item item) { return new AreaItem(item); }
        internal override int ItemID(AreaItem item) { return item.ID; }

        internal override void SetState(AreaItem item, string stateType, int value)
        {
            if (stateType == "MODE")
                item.currentMode = (AreaItem.AreaMode)value;
        }

        internal static void HandleEvent(PanelItem panel, string eventType, string instanceId)
        {
            SPCMipPluginDefinition.SPC_AreaItemMgr.RaiseEvent(panel, eventType, instanceId);
        }

        internal static void HandleState(PanelItem panel, MetaConfig.stateConvert state, string instanceId)
        {
            SPCMipPluginDefinition.SPC_AreaItemMgr.ApplyState(panel, state, instanceId);
        }
    }

    internal class SPCZoneItemManager : SPCItemManager<ZoneItem>
    {
        public SPCZoneItemManager(Guid kind) : base(kind, "ZONE",
            "ZONE_ACT_INHIBIT", "Inhibit", "ZONE_ACT_DEINHIBIT", "DeInhibit", "ZONE_ACT_ISOLATE", "Isolate",
            "ZONE_ACT_DEISOLATE", "DeIsolate", "ZONE_ACT_RESTORE", "Restore")
        {
        }

        internal override ZoneItem Wrap(Item item) { return new ZoneItem(item); }
        internal override int ItemID(ZoneItem item) { return item.ID; }

        /// <summary>
        /// Zones hang under the panel's areas.
        /// </summary>
        internal override List<ZoneItem> ItemsOf(PanelItem panel)
        {
            return SPCMipPluginDefinition.SPC_AreaItemMgr.GetItems(panel).SelectMany(GetItems).ToList();
        }

        internal override void SetState(ZoneItem item, string stateType, int value)
        {
            if (stateType == "STATUS")
                item.currentStatus = (ZoneItem.ZoneStatus)value;
            if (stateType == "INPUT")
                item.currentInput = value;
            if (stateType == "PROC_STATE")
                item.currentProcState = (ZoneItem.ZoneProcStatus)value;
        }

        internal static void HandleEvent(PanelItem panel, string eventType, string instanceId)
        {
            SPCMipPluginDefinition.SPC_ZoneItemMgr.RaiseEvent(panel, eventType, instanceId);
        }

        internal static void HandleState(PanelItem panel, MetaConfig.stateConvert state, string instanceId)
        {
            SPCMipPluginDefinition.SPC_ZoneItemMgr.ApplyState(panel, state, instanceId);
        }
    }

    internal class SPCDoorItemManager : SPCItemManager<DoorItem>
    {
        public SPCDoorItemManager(Guid kind) : base(kind, "DOOR",
            "DOOR_ACT_NORMAL", "SetNormal", "DOOR_ACT_OPENPERM", "OpenPerm", "DOOR_ACT_LOCK", "Lock", "DOOR_ACT_OPENTEMP", "OpenTemp")
        {
        }

        internal override DoorItem Wrap(Item item) { return new DoorItem(item); }
        internal override int ItemID(DoorItem item) { return item.ID; }

        internal override void SetState(DoorItem item, string stateType, int value)
        {
            if (stateType == "STATUS")
                item.curDoorStatus = (DoorItem.DoorStatus)value;
            if (stateType == "MODE")
                item.curDoorMode = (DoorItem.DoorMode)value;
            if (stateType == "OPEN")
                item.curDoorOpenStatus = (DoorItem.DoorOpenStatus)value;
        }

        internal static void HandleEvent(PanelItem panel, string eventType, string instanceId)
        {
            SPCMipPluginDefinition.SPC_DoorItemMgr.RaiseEvent(panel, eventType, instanceId);
        }

        internal static void HandleState(PanelItem panel, MetaConfig.stateConvert state, string instanceId)
        {
            SPCMipPluginDefinition.SPC_DoorItemMgr.ApplyState(panel, state, instanceId);
        }
    }

    internal class SPCOutputItemManager : SPCItemManager<OutputItem>
    {
        public SPCOutputItemManager(Guid kind) : base(kind, "OUTPUT", "OUTPUT_ACT_CLEAR", "Clear", "OUTPUT_ACT_SET", "Set")
        {
        }

        internal override OutputItem Wrap(Item item) { return new OutputItem(item); }
        internal override int ItemID(OutputItem item) { return item.ID; }

        internal override void SetState(OutputItem item, string stateType, int value)
        {
            if (stateType == "STATE")
                item.currentStatus = (OutputItem.OutputStatus)value;
        }

        internal static void HandleEvent(PanelItem panel, string eventType, string instanceId)
        {
            SPCMipPluginDefinition.SPC_OutputItemMgr.RaiseEvent(panel, eventType, instanceId);
        }

        internal static void HandleState(PanelItem panel, MetaConfig.stateConvert state, string instanceId)
        {
            SPCMipPluginDefinition.SPC_OutputItemMgr.ApplyState(panel, state, instanceId);
        }
    }
}
