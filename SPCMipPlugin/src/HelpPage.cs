using System.Drawing;
using System.Windows.Forms;

using SPCMipPlugin.Utility;

namespace SPCMipPlugin
{
    /// <summary>
    /// Help page shown for the plugin's top node: its name and a short help text.
    /// </summary>
    public class HelpPage : UserControl
    {
        public HelpPage()
        {
            Label helpLabel = new Label()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Text = MetaConfig.getText("HELP_TEXT")
            };
            Label titleLabel = new Label()
            {
                Dock = DockStyle.Top,
                Height = 30,
                Padding = new Padding(8),
                Font = new Font(Font, FontStyle.Bold),
                Text = MetaConfig.getText(SPCMipPluginConfiguration.PluginName)
            };
            Controls.Add(helpLabel);
            Controls.Add(titleLabel);
        }
    }
}
