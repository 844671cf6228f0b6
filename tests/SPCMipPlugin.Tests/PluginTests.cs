using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SPCMipPlugin.Admin;
using SPCMipPlugin.Background;
using SPCMipPlugin.Utility;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

namespace SPCMipPlugin.Tests
{
    /// <summary>
    /// The plug-in as the host loads it, without a panel.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void InitBuildsTheItemTreeSecurityActionsAndBackgroundPlugin()
        {
            var plugin = new SPCMipPluginDefinition();
            plugin.Init();

            Assert.Equal("SPC Milestone Plugin", plugin.Name);
            var panelNode = plugin.ItemNodes[0];
            Assert.Equal(new[] { "SPC panel", "SPC panels" }, new[] { panelNode.SingularName, panelNode.PluralName });
            Assert.Equal(new[] { "Manage", "Read", "Reset panel" }, panelNode.SecurityActions.Select(a => a.Name));
            Assert.Equal(new[] { "Area", "Output", "Door" }, panelNode.Children.Select(n => n.SingularName));
            Assert.Equal("Zone", panelNode.Children[0].Children.Single().SingularName);
            Assert.Equal(SPCMipPluginConfiguration.SPCMipAreaKind, panelNode.Children[0].Children.Single().ParentKind);
            // Every node has its icons, and its map icons hold one per state.
            var nodes = plugin.ItemNodes.Concat(panelNode.Children).Concat(panelNode.Children[0].Children).ToList();
            Assert.All(nodes, n => Assert.True(n.SingularIcon != null && n.PluralIcon != null && n.MapIcon != null));
            Assert.Contains(MetaConfig.IconID("SPCPanel-2"), panelNode.MapIconDictionary.Keys);
            Assert.Contains(MetaConfig.IconID("SPCZone-1"), panelNode.Children[0].Children[0].MapIconDictionary.Keys);
            Assert.Equal(PlacementHint.MapOverlay, plugin.ItemNodes[1].PlacementHint);

            Assert.IsType<SPCMipBackgroundplugin>(plugin.BackgroundPlugins.Single());
            Assert.Equal(17, plugin.ActionManager.GetActionDefinitions().Count);
            var online = MetaConfig.GenerateID("SPC.PANEL.EVENT_ONLINE");
            Assert.Equal("Panel online", panelNode.ItemManager.GetKnownEventTypes(Thread.CurrentThread.CurrentUICulture)
                .Single(t => t.ID == online).Message);
        }

        /// <summary>
        /// The licence stand-in refuses every panel: its connector reports it offline and never
        /// starts SPCLink (nothing listens on the panel's port).
        /// </summary>
        [Fact]
        public void UnlicensedPanelStaysOffline()
        {
            var licensing = SPCMipPluginConfiguration.doLicensing;
            SPCMipPluginConfiguration.doLicensing = true;
            int port = ConnectedPanelTests.FreePort();
            var panel = ConnectedPanelTests.NewPanel(port, "user");
            var states = new ConcurrentQueue<PanelItem.PanelStatus>();
            object receiver = EnvironmentManager.Instance.RegisterReceiver((m, d, s) =>
            {
                if (m.RelatedFQID.ObjectId == panel.FQID.ObjectId)
                    states.Enqueue((PanelItem.PanelStatus)m.Data);
                return null;
            }, new MessageIdFilter(SPCMipPluginDefinition.SPCCOMSTATE));
            var connector = new PanelConnector(panel, SPCMipPluginDefinition.SPC_PanelItemMgr);
            try
            {
                var request = new SPCMipPluginDefinition().PluginLicenseRequest.Single();
                Assert.Equal(SPCMipPluginConfiguration.ServerLicenseId, request.Name);
                Assert.Contains(request.Items, i => i.ItemIdentification == panel.FQID.ObjectId.ToString());

                connector.Start();
                ConnectedPanelTests.WaitFor(() => states.Count > 0, "a connection state");
                Thread.Sleep(2000);
                Assert.All(states, s => Assert.Equal(PanelItem.PanelStatus.PANEL_STATUS_OFFLINE, s));
                Assert.False(panel.HasValidLicense);
                Assert.Empty(panel.ContextMenu);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Close());
            }
            finally
            {
                connector.Stop();
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
                Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, panel);
                SPCMipPluginConfiguration.doLicensing = licensing;
            }
        }

        [Fact]
        public void HelpPageShowsTheHelpText()
        {
            using (var page = new SPCMipPluginDefinition().GenerateUserControl())
            {
                var texts = page.Controls.Cast<Control>().Select(c => c.Text).ToList();
                Assert.Contains(MetaConfig.getText("HELP_TEXT"), texts);
                Assert.DoesNotContain("HELP_TEXT", texts);
            }
        }
    }
}
