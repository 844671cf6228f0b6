using System.Windows.Forms;

using VideoOS.Platform;

using SPCMipPlugin.Admin.UI;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin
{
    /// <summary>
    /// The members the host calls to create, show, edit, save and delete a panel.
    /// </summary>
    partial class SPCPanelItemManager
    {
        private PanelDetailControl _detailControl;
        private Item _detailItem;

        public override UserControl GenerateDetailUserControl()
        {
            _detailControl = new PanelDetailControl();
            return _detailControl;
        }

        /// <summary>
        /// Disposing the control also unregisters its message receivers.
        /// </summary>
        public override void ReleaseUserControl()
        {
            if (_detailControl != null)
            {
                _detailControl.Dispose();
                _detailControl = null;
            }
        }

        public override void FillUserControl(Item item)
        {
            _detailItem = item;
            _detailControl.FillContent(new PanelItem(item));
        }

        public override void ClearUserControl()
        {
            _detailItem = null;
            _detailControl.ClearContent();
        }

        /// <summary>
        /// Starts from the stored panel, so a last sync written by a load since the fill is kept.
        /// </summary>
        public override bool ValidateAndSaveUserControl()
        {
            var panel = new PanelItem(Configuration.Instance.GetItem(_detailItem.FQID) ?? _detailItem);
            _detailControl.UpdateItem(panel);
            Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, panel);
            return true;
        }

        /// <summary>
        /// A new panel is enabled and stored at once, so the background plugin gives it a connector.
        /// </summary>
        public override Item CreateItem(Item parentItem, FQID suggestedFQID)
        {
            suggestedFQID.Kind = SPCMipPluginConfiguration.SPCMipPanelKind;
            var panel = new PanelItem(new Item(suggestedFQID, MetaConfig.getText("PANEL_SINGLE")));
            panel.Disabled = false;
            Configuration.Instance.SaveItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, panel);
            return panel;
        }

        public override void DeleteItem(Item item)
        {
            Configuration.Instance.DeleteItemConfiguration(SPCMipPluginConfiguration.SPCMipPluginId, item);
        }
    }
}
