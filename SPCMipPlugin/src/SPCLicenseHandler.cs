using System.Collections.ObjectModel;
using System.Linq;

using VideoOS.Platform;
using VideoOS.Platform.License;

namespace SPCMipPlugin
{
    /// <summary>
    /// Builds the licence request the plugin hands to the host.
    /// </summary>
    internal static class SPCLicenseHandler
    {
        /// <summary>
        /// One licence for the plugin, with one item per configured panel, identified by the
        /// panel's object id as PanelItem.LicenseExpirationDate looks it up.
        /// </summary>
        public static Collection<LicenseInformation> GetLicenseInformations()
        {
            var panels = Configuration.Instance.GetItemConfigurations(SPCMipPluginConfiguration.SPCMipPluginId, null, SPCMipPluginConfiguration.SPCMipPanelKind);
            return new Collection<LicenseInformation>()
            {
                new LicenseInformation()
                {
                    PluginId = SPCMipPluginConfiguration.SPCMipPluginId,
                    Name = SPCMipPluginConfiguration.ServerLicenseId,
                    Items = panels.Select(p => new LicenseItem() { ItemIdentification = p.FQID.ObjectId.ToString() }).ToList()
                }
            };
        }
    }
}
