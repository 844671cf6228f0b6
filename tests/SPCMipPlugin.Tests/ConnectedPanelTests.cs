using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SPCMipPlugin.Admin;
using SPCMipPlugin.Admin.Manager;
using SPCMipPlugin.Background;
using SPCMipPlugin.Utility;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Xunit;

namespace SPCMipPlugin.Tests
{
    /// <summary>
    /// The plug-in initialised with its background plugin running, the panel stand-in started and
    /// one panel configured for it, online and loaded. Licensing is off while it lives.
    /// </summary>
    public class PanelFixture : IDisposable
    {
        public readonly SPCMipPluginDefinition Plugin = new SPCMipPluginDefinition();
        public readonly PanelItem Panel;
        public readonly ConcurrentQueue<BaseEvent> Events = new ConcurrentQueue<BaseEvent>();
        public readonly ConcurrentQueue<Tuple<Guid, PanelItem.PanelStatus>> States = new ConcurrentQueue<Tuple<Guid, PanelItem.PanelStatus>>();
        /// <summary>
        /// What a map reads at each change report: object id, icon key, menu commands.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<Guid, Guid, string>> Changes = new ConcurrentQueue<Tuple<Guid, Guid, string>>();
        private int configDone;
        private readonly bool licensing = SPCMipPluginConfiguration.doLicensing;
        private readonly object[] receivers;
        private readonly Process panelProcess;

        public PanelFixture()
        {
            SPCMipPluginConfiguration.doLicensing = false;
            EventServerControl.Instance.ItemChanged += OnItemChanged;
            receivers = new[]
            {
                EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { Events.Enqueue((BaseEvent)m.Data); return null; },
                    new MessageIdFilter(MessageId.Server.NewEventCommand)),
                EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { Interlocked.Increment(ref configDone); return null; },
                    new MessageIdFilter(SPCMipPluginDefinition.CONFIG_DONE)),
                EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { States.Enqueue(Tuple.Create(m.RelatedFQID.ObjectId, (PanelItem.PanelStatus)m.Data)); return null; },
                    new MessageIdFilter(SPCMipPluginDefinition.SPCCOMSTATE)),
            };
            Plugin.Init();
            Plugin.BackgroundPlugins.ForEach(b => b.Init());
            try
            {
                int port = ConnectedPanelTests.FreePort();
                var dir = Path.GetDirectoryName(typeof(PanelFixture).Assembly.Location);
                panelProcess = Process.Start(new ProcessStartInfo("mono", $"\"{dir}/SPCPanel.exe\" {port} user pwd {ConnectedPanelTests.Key}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                panelProcess.BeginOutputReadLine();
                Panel = ConnectedPanelTests.NewPanel(port, "user");
                ConnectedPanelTests.WaitFor(() => SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(Panel.FQID), "the panel online");
                LoadConfiguration(Panel);
            }
            catch
            {
                // xunit disposes no fixture whose constructor threw.
                Dispose();
                throw;
            }
        }

        private void OnItemChanged(Item item)
        {
            Changes.Enqueue(Tuple.Create(item.FQID.ObjectId, item.MapIconKey, string.Join(",", item.ContextMenu.Select(m => m.Command))));
        }

        /// <summary>
        /// Asks for a configuration load as the admin page does and waits for its result.
        /// </summary>
        public void LoadConfiguration(Item panel)
        {
            int done = configDone;
            EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.CONFIG_DO, panel.FQID, null));
            ConnectedPanelTests.WaitFor(() => configDone > done, "the configuration load");
        }

        public void Dispose()
        {
            Plugin.BackgroundPlugins.ForEach(b => b.Close());
            EventServerControl.Instance.ItemChanged -= OnItemChanged;
            foreach (var receiver in receivers)
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
            // The connector threads stop within a cycle and close their SPCLink.
            Thread.Sleep(1500);
            panelProcess?.Kill();
            panelProcess?.Dispose();
            var kinds = new[] { SPCMipPluginConfiguration.SPCMipPanelKind, SPCMipPluginConfiguration.SPCMipAreaKind, SPCMipPluginConfiguration.SPCMipZoneKind,
                SPCMipPluginConfiguration.SPCMipDoorKind, SPCMipPluginConfiguration.SPCMipOutputKind };
            foreach (var item in kinds.SelectMany(k => Configuration.Instance.GetItemConfigurations(SPCMipPluginConfiguration.SPCMipPluginId, null, k)))
                Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, item);
            SPCMipPluginConfiguration.doLicensing = licensing;
        }
    }

    /// <summary>
    /// Connector, configuration sync, alerts, events, rule actions and map menus against one connected
    /// panel stand-in. Each test leaves the items it changes as it found them; the tests share no
    /// item whose state they change.
    /// </summary>
    public class ConnectedPanelTests : IClassFixture<PanelFixture>
    {
        public const string Key = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";
        private readonly PanelFixture fx;
        private readonly PanelItem panel;
        private int eventMark, changeMark;

        public ConnectedPanelTests(PanelFixture fixture)
        {
            fx = fixture;
            panel = fixture.Panel;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A stored, enabled panel as the admin page saves it.
        /// </summary>
        internal static PanelItem NewPanel(int port, string user)
        {
            var fqid = new FQID { ServerId = Guid.NewGuid(), ObjectId = Guid.NewGuid(), Kind = SPCMipPluginConfiguration.SPCMipPanelKind };
            var panel = new PanelItem(new Item(fqid, "Panel " + user)) { Port = port.ToString(), SPCUser = user, SPCPwd = "pwd", CryptKey = Key, Disabled = false };
            Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, panel);
            return panel;
        }

        internal static void WaitFor(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private T Item<T>(SPCItemManager<T> mgr, Item parent, int id) where T : SPCItem
        {
            return mgr.GetItems(parent).Single(i => mgr.ItemID(i) == id);
        }

        private AreaItem Area(int id)
        {
            return Item(SPCMipPluginDefinition.SPC_AreaItemMgr, panel, id);
        }

        private ZoneItem Zone(int id)
        {
            return SPCMipPluginDefinition.SPC_ZoneItemMgr.ItemsOf(panel).Single(z => z.ID == id);
        }

        /// <summary>
        /// Later waits look only at the events and change reports from now on.
        /// </summary>
        private void Clear()
        {
            eventMark = fx.Events.Count;
            changeMark = fx.Changes.Count;
        }

        private void WaitForEvent(string eventType, Item source)
        {
            WaitFor(() => fx.Events.Skip(eventMark).Any(e => e.EventHeader.Message == MetaConfig.getText(eventType) && e.EventHeader.Source.FQID.ObjectId == source.FQID.ObjectId),
                eventType + " from " + source.Name);
        }

        /// <summary>
        /// Waits for a change report of the item with that icon and menu, as a map reads it.
        /// </summary>
        private void WaitForMap(Item item, string icon, string menu)
        {
            WaitFor(() => fx.Changes.Skip(changeMark).Any(c => c.Item1 == item.FQID.ObjectId && c.Item2 == MetaConfig.IconID(icon) && (menu == null || c.Item3 == menu)),
                item.Name + " showing " + icon + " " + menu);
        }

        [Fact]
        public void ConnectorStartsSPCLinkConnectsAndGoesOnline()
        {
            Assert.NotNull(SPCMipBackgroundplugin.GetConnector(panel.FQID.ObjectId));
            var states = fx.States.Where(s => s.Item1 == panel.FQID.ObjectId).Select(s => s.Item2).ToList();
            Assert.Equal(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE, states.First());
            Assert.Contains(PanelItem.PanelStatus.PANEL_STATUS_OK, states);
            WaitForEvent("SPC.PANEL.EVENT_ONLINE", panel);
            Assert.Equal(MetaConfig.IconID("SPCPanel-0"), panel.MapIconKey);
        }

        /// <summary>
        /// A connector stopped and started again before its thread has ended: the old thread ends
        /// and the connector comes back online (the scan timer would restart it just the same).
        /// </summary>
        [Fact]
        public void ConnectorRestartedWhileStoppingEndsTheOldThread()
        {
            var simul = NewPanel(FreePort(), "SIMUL");
            simul.Name = "Restarted";
            Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, simul);
            WaitFor(() => SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(simul.FQID), "the simulated panel online");
            var connector = SPCMipBackgroundplugin.GetConnector(simul.FQID.ObjectId);
            int stateMark = fx.States.Count;
            var console = Console.Out;
            var log = new StringWriter();
            var synced = TextWriter.Synchronized(log);
            Console.SetOut(synced);
            try
            {
                connector.Stop();
                connector.Start();
                WaitFor(() => { lock (synced) return log.ToString().Contains("[Restarted] Panel Thread Stopped"); }, "the old connection thread to end");
            }
            finally
            {
                Console.SetOut(console);
            }
            WaitFor(() => fx.States.Skip(stateMark).Where(st => st.Item1 == simul.FQID.ObjectId).Select(st => st.Item2)
                .SkipWhile(st => st != PanelItem.PanelStatus.PANEL_STATUS_OFFLINE).Contains(PanelItem.PanelStatus.PANEL_STATUS_OK), "the simulated panel back online");
        }

        [Fact]
        public void ConfigurationLoadSavesItemsAndDeletesThoseGoneFromThePanel()
        {
            var areaMgr = SPCMipPluginDefinition.SPC_AreaItemMgr;
            var zoneMgr = SPCMipPluginDefinition.SPC_ZoneItemMgr;
            Assert.Equal(new[] { "1 Office 1 1", "2 Store 0 0" }, areaMgr.GetItems(panel).Select(a => $"{a.ID} {a.Name} {a.PartA} {a.PartB}"));
            Assert.Equal(new[] { "1 Front door 1 1", "2 Hall 0 1" }, zoneMgr.GetItems(Area(1)).Select(z => $"{z.ID} {z.Name} {z.ZoneType} {z.AreaID}"));
            Assert.Equal("Store room", zoneMgr.GetItems(Area(2)).Single().Name);
            Assert.Equal("Door 1", SPCMipPluginDefinition.SPC_DoorItemMgr.GetItems(panel).Single().Name);
            Assert.Equal(new[] { "Siren", "Light" }, SPCMipPluginDefinition.SPC_OutputItemMgr.GetItems(panel).Select(o => o.Name));

            // An area (with a zone) and an output the panel does not have.
            var ids = areaMgr.GetItems(panel).Select(a => a.FQID.ObjectId).ToList();
            var gone = new AreaItem(new FQID { ObjectId = Guid.NewGuid(), ParentId = panel.FQID.ObjectId, Kind = SPCMipPluginConfiguration.SPCMipAreaKind }, "Gone", panel) { ID = 9 };
            var goneZone = new ZoneItem(new FQID { ObjectId = Guid.NewGuid(), ParentId = gone.FQID.ObjectId, Kind = SPCMipPluginConfiguration.SPCMipZoneKind }, "Gone", gone) { ID = 9 };
            var goneOutput = new OutputItem(new FQID { ObjectId = Guid.NewGuid(), ParentId = panel.FQID.ObjectId, Kind = SPCMipPluginConfiguration.SPCMipOutputKind }, "Gone", panel) { ID = 9 };
            foreach (var item in new Item[] { gone, goneZone, goneOutput })
                Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, item);

            fx.LoadConfiguration(panel);
            Assert.Null(Configuration.Instance.GetItem(gone.FQID));
            Assert.Null(Configuration.Instance.GetItem(goneZone.FQID));
            Assert.Null(Configuration.Instance.GetItem(goneOutput.FQID));
            Assert.Equal(ids, areaMgr.GetItems(panel).Select(a => a.FQID.ObjectId));
        }

        [Fact]
        public void SimulPanelLoadsConfigsimuWithoutAPanel()
        {
            // Left to the fixture to delete: its connector runs until the fixture stops it.
            var simul = NewPanel(FreePort(), "SIMUL");
            WaitFor(() => SPCMipPluginDefinition.SPC_PanelItemMgr.IsPanelConnected(simul.FQID), "the simulated panel online");
            fx.LoadConfiguration(simul);
            var areas = SPCMipPluginDefinition.SPC_AreaItemMgr.GetItems(simul);
            Assert.Equal(new[] { "Simulated office", "Simulated store" }, areas.Select(a => a.Name));
            Assert.Equal(AreaItem.AreaMode.AREA_MODE_SET, areas[1].currentMode);
            var zone = SPCMipPluginDefinition.SPC_ZoneItemMgr.GetItems(areas[1]).Single();
            Assert.Equal(new object[] { 3, ZoneItem.ZoneStatus.ZONE_STATUS_ISOLATED, "ZONE_ACT_INHIBIT,ZONE_ACT_DEISOLATE,ZONE_ACT_RESTORE" },
                new object[] { zone.ID, zone.currentStatus, string.Join(",", zone.ContextMenu.Select(m => m.Command)) });
            Assert.Equal(1, SPCMipPluginDefinition.SPC_DoorItemMgr.GetItems(simul).Single().ID);
            Assert.Equal(new[] { 0, 1 }, SPCMipPluginDefinition.SPC_OutputItemMgr.GetItems(simul).Select(o => (int)o.currentStatus));
        }

        /// <summary>
        /// The stand-in has one alert (zone 2 tamper) and enters engineering mode on command; the
        /// alert is reset from the panel's map menu.
        /// </summary>
        [Fact]
        public void StateRefreshLoadsAlertsAndEngineeringMode()
        {
            var connector = SPCMipBackgroundplugin.GetConnector(panel.FQID.ObjectId);
            WaitFor(() => panel.AlertItems.Any(), "the alert");
            Assert.Equal("2.1.1 Zone 2 Hall tamper", panel.AlertItems.Select(a => a.id + " " + a.description).Single());

            connector.StartCommand("SPC.C.PANEL.FULLENGINEERSTART");
            WaitFor(() => panel.currentStatus == PanelItem.PanelStatus.PANEL_STATUS_ENGINEERING, "engineering mode");
            Assert.Equal(3, panel.ContextMenu.Count);
            connector.StartCommand("SPC.C.PANEL.FULLENGINEERSTOP");
            WaitFor(() => panel.currentStatus == PanelItem.PanelStatus.PANEL_STATUS_OK, "normal mode");

            Clear();
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.TriggerCommand, "PANEL_ACT_RESET_ALERTS"), panel.FQID);
            WaitForEvent("SPC.PANEL.EVENT_ALERT_RESET", panel);
            WaitFor(() => !panel.AlertItems.Any(), "the alert reset");
        }

        /// <summary>
        /// A panel event (bells silenced after a command) and simulated events (EV_ID;instance) as
        /// the admin page sends them become host events and item states.
        /// </summary>
        [Fact]
        public void PanelAndSimulatedEventsBecomeHostEventsAndStates()
        {
            Clear();
            SPCMipPluginDefinition.SPC_PanelItemMgr.TriggerReceiver(new Message(MessageId.Control.TriggerCommand, "PANEL_ACT_SILENCE"), panel.FQID, null);
            WaitForEvent("SPC.PANEL.EVENT_BELLS_SILENCED", panel);

            var zone = Zone(1);
            EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.SIMUL_EVENT, panel.FQID, "203;1"));
            WaitForEvent("SPC.ZONE.EVENT_ISOLATED", zone);
            WaitForMap(zone, "SPCZone-2", null);
            Clear();
            EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.SIMUL_EVENT, panel.FQID, "501;"));
            WaitForEvent("SPC.PANEL.EVENT_ALERT_RESET", panel);
            // The next refresh brings back the panel's own state.
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.TriggerCommand, "PANEL_RELOAD_STATE"), panel.FQID);
            WaitFor(() => Zone(1).currentStatus == ZoneItem.ZoneStatus.ZONE_STATUS_OK, "zone 1 state reloaded");
        }

        /// <summary>
        /// Every rule action (key -> command) in an order where each changes the stand-in: the
        /// panel's event comes back from the item with the translated state.
        /// </summary>
        [Fact]
        public void RuleActionsChangeThePanel()
        {
            var actions = new SPCPanelActionMgr();
            var defined = actions.GetActionDefinitions().Select(d => d.Id).ToList();
            Item area = Area(1), zone = Zone(2), door = SPCMipPluginDefinition.SPC_DoorItemMgr.GetItems(panel).Single();
            Item output = Item(SPCMipPluginDefinition.SPC_OutputItemMgr, panel, 2);
            var steps = new[]
            {
                Tuple.Create("AREA_ACT_SET_A", area, "SPC.AREA.EVENT_PARTSET_A", "SPCArea-1"),
                Tuple.Create("AREA_ACT_SET_B", area, "SPC.AREA.EVENT_PARTSET_B", "SPCArea-2"),
                Tuple.Create("AREA_ACT_SET", area, "SPC.AREA.EVENT_SET", "SPCArea-3"),
                Tuple.Create("AREA_ACT_UNSET", area, "SPC.AREA.EVENT_UNSET", "SPCArea-0"),
                Tuple.Create("ZONE_ACT_INHIBIT", zone, "SPC.ZONE.EVENT_INHIBITED", "SPCZone-1"),
                Tuple.Create("ZONE_ACT_DEINHIBIT", zone, "SPC.ZONE.EVENT_DEINHIBITED", "SPCZone-0"),
                Tuple.Create("ZONE_ACT_ISOLATE", zone, "SPC.ZONE.EVENT_ISOLATED", "SPCZone-2"),
                Tuple.Create("ZONE_ACT_DEISOLATE", zone, "SPC.ZONE.EVENT_DEISOLATED", "SPCZone-0"),
                Tuple.Create("ZONE_ACT_RESTORE", zone, "SPC.ZONE.EVENT_RESTORED", "SPCZone-0"),
                Tuple.Create("DOOR_ACT_LOCK", door, "SPC.DOOR.EVENT_LOCKED", "SPCDoor-0-L"),
                Tuple.Create("DOOR_ACT_OPENPERM", door, "SPC.DOOR.EVENT_UNLOCKED", "SPCDoor-0-U"),
                Tuple.Create("DOOR_ACT_OPENTEMP", door, "SPC.DOOR.EVENT_OPENED", "SPCDoor-0-U"),
                Tuple.Create("DOOR_ACT_NORMAL", door, "SPC.DOOR.EVENT_NORMAL", "SPCDoor-0-0"),
                Tuple.Create("OUTPUT_ACT_SET", output, "SPC.OUTPUT.EVENT_SET", "SPCOutput-1"),
                Tuple.Create("OUTPUT_ACT_CLEAR", output, "SPC.OUTPUT.EVENT_CLEARED", "SPCOutput-0"),
                Tuple.Create("PANEL_ACT_SILENCE", (Item)panel, "SPC.PANEL.EVENT_BELLS_SILENCED", "SPCPanel-0"),
            };
            foreach (var step in steps)
            {
                var id = MetaConfig.GenerateID("RULE_" + step.Item1);
                Assert.Contains(id, defined);
                Clear();
                actions.ExecuteAction(id, new Collection<FQID> { step.Item2.FQID }, null);
                WaitForEvent(step.Item3, step.Item2);
                WaitFor(() => step.Item2.MapIconKey == MetaConfig.IconID(step.Item4), step.Item1 + " state");
            }
        }

        /// <summary>
        /// Menus offer what each item's state allows, icons show the state, and a chosen command
        /// (the host's TriggerCommand to the item) reaches the panel.
        /// </summary>
        [Fact]
        public void MapMenusAndIconsFollowItemStates()
        {
            Assert.Equal("PANEL_ACT_SILENCE,PANEL_RELOAD_STATE,PANEL_ACT_RESET_ALERTS", string.Join(",", panel.ContextMenu.Select(m => m.Command)));
            var area = Area(2);
            var zone = Zone(3);
            var output = Item(SPCMipPluginDefinition.SPC_OutputItemMgr, panel, 1);
            var choices = new[]
            {
                Tuple.Create((Item)area, "AREA_ACT_SET", "SPCArea-0", "SPCArea-3", "AREA_ACT_UNSET"),
                Tuple.Create((Item)zone, "ZONE_ACT_INHIBIT,ZONE_ACT_ISOLATE", "SPCZone-0", "SPCZone-2", "ZONE_ACT_INHIBIT,ZONE_ACT_DEISOLATE,ZONE_ACT_RESTORE"),
                Tuple.Create((Item)output, "OUTPUT_ACT_SET", "SPCOutput-0", "SPCOutput-1", "OUTPUT_ACT_CLEAR"),
            };
            foreach (var c in choices)
            {
                Assert.Equal(c.Item2, string.Join(",", c.Item1.ContextMenu.Select(m => m.Command)));
                Assert.Equal(MetaConfig.IconID(c.Item3), c.Item1.MapIconKey);
                // The last entry: set the area, isolate the zone, set the output.
                Clear();
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.TriggerCommand, c.Item1.ContextMenu.Last().Command), c.Item1.FQID);
                WaitForMap(c.Item1, c.Item4, c.Item5);
                // And back.
                Clear();
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.TriggerCommand, c.Item5.Split(',')[c.Item1 == zone ? 1 : 0]), c.Item1.FQID);
                WaitForMap(c.Item1, c.Item3, c.Item2);
            }
        }
    }
}
