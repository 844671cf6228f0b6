using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Messaging;

using SPCMipPlugin.Admin;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Background
{
    /// <summary>
    /// Runs one PanelConnector per stored panel and hands the plug-in's messages to the connectors
    /// and item managers.
    /// </summary>
    public class SPCMipBackgroundplugin : BackgroundPlugin
    {
        /// <summary>
        /// Static, so the item managers reach the connector of a panel.
        /// </summary>
        private static ConcurrentDictionary<Guid, PanelConnector> connectors = new ConcurrentDictionary<Guid, PanelConnector>();

        private List<object> receivers = new List<object>();
        private Dictionary<Guid, MessageReceiver> triggerReceivers;
        private Timer scanTimer;

        public override Guid Id
        {
            get { return SPCMipPluginConfiguration.BackgroundId; }
        }

        public override string Name
        {
            get { return MetaConfig.getText(SPCMipPluginConfiguration.PluginName); }
        }

        internal static PanelConnector GetConnector(Guid panelObjectId)
        {
            PanelConnector connector;
            connectors.TryGetValue(panelObjectId, out connector);
            return connector;
        }

        public override void Init()
        {
            triggerReceivers = new Dictionary<Guid, MessageReceiver>()
            {
                { SPCMipPluginConfiguration.SPCMipPanelKind, SPCMipPluginDefinition.SPC_PanelItemMgr.TriggerReceiver },
                { SPCMipPluginConfiguration.SPCMipAreaKind, SPCMipPluginDefinition.SPC_AreaItemMgr.TriggerReceiver },
                { SPCMipPluginConfiguration.SPCMipZoneKind, SPCMipPluginDefinition.SPC_ZoneItemMgr.TriggerReceiver },
                { SPCMipPluginConfiguration.SPCMipDoorKind, SPCMipPluginDefinition.SPC_DoorItemMgr.TriggerReceiver },
                { SPCMipPluginConfiguration.SPCMipOutputKind, SPCMipPluginDefinition.SPC_OutputItemMgr.TriggerReceiver },
            };
            receivers.Add(EnvironmentManager.Instance.RegisterReceiver(ConfigReceiver, new MessageIdFilter(SPCMipPluginDefinition.CONFIG_DO)));
            receivers.Add(EnvironmentManager.Instance.RegisterReceiver(SimulReceiver, new MessageIdFilter(SPCMipPluginDefinition.SIMUL_EVENT)));
            receivers.Add(EnvironmentManager.Instance.RegisterReceiver(TriggerReceiver, new MessageIdFilter(MessageId.Control.TriggerCommand)));
            // Panels created later get their connector on the next scan.
            scanTimer = new Timer(ScanPanels, null, 0, 1000);
        }

        public override void Close()
        {
            lock (connectors)
            {
                scanTimer.Dispose();
                scanTimer = null;
                foreach (var receiver in receivers)
                {
                    EnvironmentManager.Instance.UnRegisterReceiver(receiver);
                }
                receivers.Clear();
                foreach (var connector in connectors.Values)
                {
                    connector.Stop();
                }
                connectors.Clear();
            }
        }

        private void ScanPanels(object state)
        {
            lock (connectors)
            {
                if (scanTimer == null)
                {
                    return;
                }
                try
                {
                    foreach (var panel in SPCMipPluginDefinition.SPC_PanelItemMgr.GetItems(null))
                    {
                        // Start does nothing while the connector's thread runs.
                        connectors.GetOrAdd(panel.FQID.ObjectId, id => new PanelConnector(panel, SPCMipPluginDefinition.SPC_PanelItemMgr)).Start();
                    }
                }
                catch (Exception e)
                {
                    PluginTrace.TraceError("Panel scan failed: " + e.Message);
                }
            }
        }

        private object ConfigReceiver(Message message, FQID destination, FQID sender)
        {
            GetConnector(message.RelatedFQID.ObjectId)?.StartConfig();
            return null;
        }

        private object SimulReceiver(Message message, FQID destination, FQID sender)
        {
            GetConnector(message.RelatedFQID.ObjectId)?.SimulateEvent(message.Data as string);
            return null;
        }

        /// <summary>
        /// A map menu command: destination is the item, so the manager of its kind acts on it.
        /// </summary>
        private object TriggerReceiver(Message message, FQID destination, FQID sender)
        {
            MessageReceiver receiver;
            if (destination != null && triggerReceivers.TryGetValue(destination.Kind, out receiver))
            {
                return receiver(message, destination, sender);
            }
            return null;
        }
    }
}
