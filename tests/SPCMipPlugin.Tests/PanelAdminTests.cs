using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using SPCMipPlugin.Admin;
using SPCMipPlugin.Admin.UI;
using SPCMipPlugin.Utility;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Xunit;

namespace SPCMipPlugin.Tests
{
    /// <summary>
    /// The panel detail page as the host drives it through the panel manager.
    /// </summary>
    public class PanelAdminTests
    {
        private static FQID NewPanelFQID()
        {
            return new FQID { ServerId = Guid.NewGuid(), ObjectId = Guid.NewGuid(), Kind = SPCMipPluginConfiguration.SPCMipPanelKind };
        }

        [Fact]
        public void DetailPageSavesTheTypedValuesAndShowsThemAgain()
        {
            var mgr = SPCMipPluginDefinition.SPC_PanelItemMgr;
            var created = mgr.CreateItem(null, NewPanelFQID());
            var control = (PanelDetailControl)mgr.GenerateDetailUserControl();
            try
            {
                mgr.FillUserControl(created);
                Assert.True(control.checkEnabled.Checked);
                // The language list is the one meta.csv holds, en-US (language 0) selected for a new panel.
                var languages = control.comboLanguage.Items.Cast<MetaConfig.languageDefinition>().ToList();
                Assert.Contains(languages, l => l.id == 0 && l.languageCode == "en-US");
                Assert.Equal(0, ((MetaConfig.languageDefinition)control.comboLanguage.SelectedItem).id);

                control.textName.Text = "North";
                control.checkEnabled.Checked = false;
                control.textPort.Text = "50123";
                control.textUser.Text = "admin";
                control.textPwd.Text = "secret";
                control.textKey.Text = new string('A', 64);
                control.comboLanguage.SelectedItem = languages.Last();
                // A configuration load finishing while the page is open: its last sync is kept.
                var loaded = new PanelItem(created) { LastSync = "loaded" };
                Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, loaded);
                Assert.True(mgr.ValidateAndSaveUserControl());

                var stored = new PanelItem(Configuration.Instance.GetItem(created.FQID));
                Assert.Equal(new object[] { "North", true, "50123 admin secret " + new string('A', 64), languages.Last().id, "loaded" },
                    new object[] { stored.Name, stored.Disabled, stored.spcAddress, stored.SPCLanguage, stored.LastSync });

                mgr.ClearUserControl();
                Assert.Equal("", control.textPort.Text);
                mgr.FillUserControl(Configuration.Instance.GetItem(created.FQID));
                Assert.Equal(new object[] { "North", false, "50123", "admin", "secret", new string('A', 64), languages.Last() },
                    new object[] { control.textName.Text, control.checkEnabled.Checked, control.textPort.Text, control.textUser.Text,
                        control.textPwd.Text, control.textKey.Text, control.comboLanguage.SelectedItem });
            }
            finally
            {
                mgr.ReleaseUserControl();
                mgr.DeleteItem(created);
            }
            Assert.Null(Configuration.Instance.GetItem(created.FQID));
        }

        [Fact]
        public void LoadButtonShowsBusyThenOkAndSimulatedEventBecomesHostEvent()
        {
            var licensing = SPCMipPluginConfiguration.doLicensing;
            SPCMipPluginConfiguration.doLicensing = false;
            var plugin = new SPCMipPluginDefinition();
            var events = new ConcurrentQueue<BaseEvent>();
            var results = new ConcurrentQueue<string>();
            object receiver = EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { events.Enqueue((BaseEvent)m.Data); return null; },
                new MessageIdFilter(MessageId.Server.NewEventCommand));
            Item panel = null;
            var mgr = SPCMipPluginDefinition.SPC_PanelItemMgr;
            try
            {
                plugin.Init();
                plugin.BackgroundPlugins.ForEach(b => b.Init());
                panel = plugin.ItemNodes[0].ItemManager.CreateItem(null, NewPanelFQID());
                var control = (PanelDetailControl)mgr.GenerateDetailUserControl();
                mgr.FillUserControl(panel);
                control.textPort.Text = ConnectedPanelTests.FreePort().ToString();
                control.textUser.Text = "SIMUL";
                control.textPwd.Text = "pwd";
                control.textKey.Text = ConnectedPanelTests.Key;
                mgr.ValidateAndSaveUserControl();
                control.labelConfig.TextChanged += (s, e) => results.Enqueue(control.labelConfig.Text);

                ConnectedPanelTests.WaitFor(() => control.labelState.Text == MetaConfig.getText("PANEL_STATUS_OK"), "the panel online");
                control.buttonConfig.PerformClick();
                ConnectedPanelTests.WaitFor(() => results.Contains("OK"), "the load result");
                Assert.Equal(new[] { "BUSY", "OK" }, results.Where(r => r != "").ToArray());
                Assert.NotEqual("", new PanelItem(Configuration.Instance.GetItem(panel.FQID)).LastSync);

                // Area 1 of configsimu.csv is set (EV_ID 103): the area becomes the event's source.
                var area = Configuration.Instance.GetItemConfigurations(plugin.Id, panel, SPCMipPluginConfiguration.SPCMipAreaKind)
                    .Single(a => a.Properties["AREA_ID"] == "1");
                control.textSimul.Text = "103;1";
                control.buttonSimul.PerformClick();
                ConnectedPanelTests.WaitFor(() => events.Any(e => e.EventHeader.Source.FQID.ObjectId == area.FQID.ObjectId), "the area event");
            }
            finally
            {
                plugin.BackgroundPlugins?.ForEach(b => b.Close());
                mgr.ReleaseUserControl();
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
                // The connector stops within a cycle and closes its SPCLink.
                Thread.Sleep(1500);
                if (panel != null)
                    DeleteTree(panel);
                SPCMipPluginConfiguration.doLicensing = licensing;
            }
        }

        private static void DeleteTree(Item item)
        {
            foreach (var kind in new[] { SPCMipPluginConfiguration.SPCMipAreaKind, SPCMipPluginConfiguration.SPCMipZoneKind,
                SPCMipPluginConfiguration.SPCMipDoorKind, SPCMipPluginConfiguration.SPCMipOutputKind })
            {
                Configuration.Instance.GetItemConfigurations(SPCMipPluginConfiguration.SPCMipPluginId, item, kind).ForEach(DeleteTree);
            }
            Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, item);
        }
    }
}
