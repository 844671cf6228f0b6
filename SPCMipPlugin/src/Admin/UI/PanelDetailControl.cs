using System.Windows.Forms;

using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin.UI
{
    /// <summary>
    /// Detail page of one panel: its settings, its connection state, a configuration load and an
    /// event simulation. Messages arrive on the connector's thread, so labels change through
    /// InvokeIfRequired; the connector repeats the state at least every 10 seconds.
    /// </summary>
    public class PanelDetailControl : UserControl
    {
        internal TextBox textName = new TextBox();
        internal CheckBox checkEnabled = new CheckBox();
        internal TextBox textPort = new TextBox();
        internal TextBox textUser = new TextBox();
        internal TextBox textPwd = new TextBox() { UseSystemPasswordChar = true };
        internal TextBox textKey = new TextBox();
        internal ComboBox comboLanguage = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
        internal Label labelLastSync = new Label();
        internal Label labelState = new Label();
        internal Button buttonConfig = new Button();
        internal Label labelConfig = new Label();
        internal Button buttonSimul = new Button();
        internal TextBox textSimul = new TextBox();

        private FQID panelFQID;
        private object[] receivers;
        private int nextTop = 8;

        public PanelDetailControl()
        {
            foreach (var language in MetaConfig.allLanguages.Values)
            {
                comboLanguage.Items.Add(language);
            }
            buttonConfig.Text = MetaConfig.getText("PANEL_CONFIG_DO");
            buttonSimul.Text = MetaConfig.getText("PANEL_SIMUL_EVENT");

            AddRow("PANEL_NAME", textName, 300);
            AddRow("PANEL_ENABLED", checkEnabled, 300);
            AddRow("PANEL_PORT", textPort, 100);
            AddRow("PANEL_USER", textUser, 200);
            AddRow("PANEL_PASSWORD", textPwd, 200);
            AddRow("PANEL_KEY", textKey, 470);
            AddRow("PANEL_LANGUAGE", comboLanguage, 200);
            AddRow("PANEL_LASTSYNC", labelLastSync, 300);
            AddRow("PANEL_STATE", labelState, 300);
            AddRow(buttonConfig, labelConfig, 300);
            AddRow(buttonSimul, textSimul, 200);

            buttonConfig.Click += (s, e) => EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.CONFIG_DO, panelFQID, null));
            buttonSimul.Click += (s, e) => EnvironmentManager.Instance.SendMessage(new Message(SPCMipPluginDefinition.SIMUL_EVENT, panelFQID, textSimul.Text));

            // The load result carries no panel id, so every open page shows it.
            receivers = new object[]
            {
                EnvironmentManager.Instance.RegisterReceiver(StateReceiver, new MessageIdFilter(SPCMipPluginDefinition.SPCCOMSTATE)),
                EnvironmentManager.Instance.RegisterReceiver(ConfigReceiver, new MessageIdFilter("SPC.CONFIGRESULT")),
                EnvironmentManager.Instance.RegisterReceiver(ConfigReceiver, new MessageIdFilter(SPCMipPluginDefinition.CONFIG_DONE)),
            };
        }

        private void AddRow(string textId, Control value, int width)
        {
            AddRow(new Label() { Text = MetaConfig.getText(textId) }, value, width);
        }

        /// <summary>
        /// Places a caption (label or button) and its value side by side below the previous row.
        /// </summary>
        private void AddRow(Control caption, Control value, int width)
        {
            caption.SetBounds(8, nextTop, 150, 23);
            value.SetBounds(166, nextTop, width, 23);
            Controls.Add(caption);
            Controls.Add(value);
            nextTop += 29;
        }

        private object StateReceiver(Message message, FQID destination, FQID sender)
        {
            var fqid = panelFQID;
            if (fqid != null && message.RelatedFQID.ObjectId == fqid.ObjectId)
            {
                this.InvokeIfRequired(() => labelState.Text = MetaConfig.getText(message.Data.ToString()));
            }
            return null;
        }

        private object ConfigReceiver(Message message, FQID destination, FQID sender)
        {
            // "BUSY" when a load starts, "OK" when it has finished.
            this.InvokeIfRequired(() => labelConfig.Text = message.Data as string);
            return null;
        }

        internal void FillContent(PanelItem panel)
        {
            panelFQID = panel.FQID;
            textName.Text = panel.Name;
            checkEnabled.Checked = !panel.Disabled;
            textPort.Text = panel.Port;
            textUser.Text = panel.SPCUser;
            textPwd.Text = panel.SPCPwd;
            textKey.Text = panel.CryptKey;
            MetaConfig.languageDefinition language;
            MetaConfig.allLanguages.TryGetValue(panel.SPCLanguage, out language);
            comboLanguage.SelectedItem = language;
            labelLastSync.Text = panel.LastSync;
            // A panel never reported reads as OK, so the state waits for its connector's next report.
            labelState.Text = labelConfig.Text = "";
        }

        internal void ClearContent()
        {
            panelFQID = null;
            foreach (var box in new TextBox[] { textName, textPort, textUser, textPwd, textKey, textSimul })
            {
                box.Text = "";
            }
            checkEnabled.Checked = false;
            comboLanguage.SelectedItem = null;
            labelLastSync.Text = labelState.Text = labelConfig.Text = "";
        }

        /// <summary>
        /// Copies the fields into the panel as typed; with no language chosen the panel keeps its own.
        /// </summary>
        internal void UpdateItem(PanelItem panel)
        {
            panel.Name = textName.Text;
            panel.Disabled = !checkEnabled.Checked;
            panel.Port = textPort.Text;
            panel.SPCUser = textUser.Text;
            panel.SPCPwd = textPwd.Text;
            panel.CryptKey = textKey.Text;
            var language = comboLanguage.SelectedItem as MetaConfig.languageDefinition;
            if (language != null)
            {
                panel.SPCLanguage = language.id;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && receivers != null)
            {
                foreach (var receiver in receivers)
                {
                    EnvironmentManager.Instance.UnRegisterReceiver(receiver);
                }
                receivers = null;
            }
            base.Dispose(disposing);
        }
    }
}
