using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

using SPCMipPlugin;

namespace ExampleHost
{
    /// <summary>
    /// Does the host's part and no more: loads the plug-in, starts its background plugins, prints
    /// host events and shows the detail page of one panel with a Save button.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            EnvironmentManager.Instance.EnvironmentType = EnvironmentType.Normal;
            var plugin = new SPCMipPluginDefinition();
            plugin.Init();
            foreach (var background in plugin.BackgroundPlugins)
            {
                background.Init();
            }
            EnvironmentManager.Instance.RegisterReceiver(PrintEvent, new MessageIdFilter(MessageId.Server.NewEventCommand));

            var panelNode = plugin.ItemNodes[0];
            var manager = panelNode.ItemManager;
            var panel = Configuration.Instance.GetItemConfigurations(plugin.Id, null, panelNode.Kind).FirstOrDefault()
                ?? manager.CreateItem(null, new FQID() { ServerId = Guid.NewGuid(), ObjectId = Guid.NewGuid(), Kind = panelNode.Kind, FolderType = FolderType.No });

            var form = new Form() { Text = plugin.Name, ClientSize = new Size(660, 380) };
            var detail = manager.GenerateDetailUserControl();
            detail.Dock = DockStyle.Fill;
            manager.FillUserControl(panel);
            var save = new Button() { Text = "Save", Dock = DockStyle.Bottom };
            save.Click += (s, e) => manager.ValidateAndSaveUserControl();
            form.Controls.Add(detail);
            form.Controls.Add(save);
            Application.Run(form);

            manager.ReleaseUserControl();
            foreach (var background in plugin.BackgroundPlugins)
            {
                background.Close();
            }
            plugin.Close();
        }

        private static object PrintEvent(Message message, FQID destination, FQID sender)
        {
            var header = ((BaseEvent)message.Data).EventHeader;
            Console.WriteLine("EVENT {0:u} {1}: {2}", header.Timestamp, header.Source.Name, header.Message);
            return null;
        }
    }
}
