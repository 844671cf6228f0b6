// Stand-in for the host SDK's licence manager; it holds no licences, so every request is refused.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.License
{
    public class LicenseManager
    {
        /// <summary>
        /// A fixed code for which no signature file exists.
        /// </summary>
        public string SLC
        {
            get { return "SLC-STANDIN-0000"; }
        }

        public ReservedLicenseManager ReservedLicenseManager { get; } = new ReservedLicenseManager();
    }

    public class ReservedLicenseManager
    {
        /// <summary>
        /// No licence is ever reserved here, so the answer is always null.
        /// </summary>
        public LicenseInformation GetLicenseInformation(Guid pluginId, string licenseType)
        {
            return null;
        }
    }

    public class LicenseInformation
    {
        public Guid PluginId { get; set; }
        public string Name { get; set; }
        public DateTime Expire { get; set; }
        public List<LicenseItem> Items { get; set; } = new List<LicenseItem>();

        public LicenseItem GetConfiguredLicenseItem(string itemId)
        {
            return Items.FirstOrDefault(i => i.ItemIdentification == itemId);
        }
    }

    public class LicenseItem
    {
        public string ItemIdentification { get; set; }
        public DateTime ItemTrialEnd { get; set; }
        public bool ItemTrial { get; set; }
    }
}
