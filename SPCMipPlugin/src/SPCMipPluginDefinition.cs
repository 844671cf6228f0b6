/*
 * Registers the plug-in with the VideoOS platform. Init first runs an environment check that may
 * verify a license signature file and throw; it then builds the item-node tree (panels with their
 * areas, zones, outputs and doors), the action manager and the background plug-in. The platform
 * reads these back through the overridden properties, so ItemNodes, ActionManager and
 * BackgroundPlugins are null until Init has run. The five item managers are static and shared by
 * all instances. SPCMipPluginConfiguration holds the GUIDs, names and switches that the definition
 * and the node tree use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Management;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Background;
using VideoOS.Platform.Admin;

using System.Diagnostics;
using VideoOS.Platform.RuleAction;
using SPCMipPlugin.Utility;
using System.Linq;
using SPCMipPlugin.Admin;
using SPCMipPlugin.Admin.Manager;

namespace SPCMipPlugin
{
    public class SPCMipPluginDefinition : PluginDefinition
    {
        internal static string CONFIG_DO = "SPCCONFIG.DO";
        internal static string CONFIG_DONE = "SPCCONFIG.DONE";
        internal static string SPCCOMSTATE = "SPCCOMSTATE";
        internal static string SIMUL_EVENT = "SPCCONFIG.SIMUL";

        private ActionManager _actionManager = null;
        private UserControl _treeNodeInfoUserControl;
        private List<ItemNode> _itemNodes;
        private List<BackgroundPlugin> _backgroundPlugins;

        /// <summary>
        /// Each manager is built with the same kind GUID that Init later gives the matching
        /// ItemNode, so a node and its manager agree on the kind.
        /// </summary>
        internal static SPCPanelItemManager SPC_PanelItemMgr = new SPCPanelItemManager(SPCMipPluginConfiguration.SPCMipPanelKind);
        internal static SPCAreaItemManager SPC_AreaItemMgr = new SPCAreaItemManager(SPCMipPluginConfiguration.SPCMipAreaKind);
        internal static SPCDoorItemManager SPC_DoorItemMgr = new SPCDoorItemManager(SPCMipPluginConfiguration.SPCMipDoorKind);
        internal static SPCOutputItemManager SPC_OutputItemMgr = new SPCOutputItemManager(SPCMipPluginConfiguration.SPCMipOutputKind);
        internal static SPCZoneItemManager SPC_ZoneItemMgr = new SPCZoneItemManager(SPCMipPluginConfiguration.SPCMipZoneKind);

        /// <summary>
        /// Works out which host process the plug-in runs in and, depending on the configured name
        /// filters, requires a signature file that matches the license SLC; it throws if that check
        /// fails.
        /// </summary>
        private void CheckEnvironment()
        {
            String runningIn = "";
            // In the Normal environment the host is identified by its main window title; otherwise
            // the WMI lookup below finds the Windows service whose process id equals the current
            // one and uses its name.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
                runningIn = Process.GetCurrentProcess().MainWindowTitle;
            else
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service where ProcessId = " + Process.GetCurrentProcess().Id.ToString());
                // First() throws InvalidOperationException if no service row matches the current
                // process id.
                runningIn = searcher.Get().Cast<ManagementBaseObject>().First()["Name"].ToString();
            }

            PluginTrace.TraceError(String.Format(">>>>>>>>> {0} Running in {1}", typeof(SPCMipPluginDefinition).Assembly.GetName().Version, runningIn));

            bool checkCodeSigning = true;

            // When checkVersionEnable is set and the host name does not contain it, the flag is
            // cleared.
            if (!String.IsNullOrEmpty(SPCMipPluginConfiguration.checkVersionEnable) && !runningIn.Contains(SPCMipPluginConfiguration.checkVersionEnable))
            {
                checkCodeSigning = false;
            }

            // When the host name contains checkVersionDisable, the flag is cleared as well; either
            // rule alone is enough.
            if (!String.IsNullOrEmpty(SPCMipPluginConfiguration.checkVersionDisable) && runningIn.Contains(SPCMipPluginConfiguration.checkVersionDisable))
            {
                checkCodeSigning = false;
            }


            // The signature verification below runs only when the flag has been cleared; with the
            // flag still true the method returns here without checking anything.
            if (!checkCodeSigning)
            {
                var slc = EnvironmentManager.Instance.LicenseManager.SLC;
                // With no SLC reported by the license manager, the method returns and nothing else
                // is checked.
                if (slc == String.Empty)
                {
                    return;
                }

                var current_path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The signature file is looked up in the folder of the executing assembly, and its
                // file name is the SLC itself.
                var certPath = string.Format("{0}\\{1}", current_path, slc);

                if (File.Exists(certPath))
                {
                    string mod_str = "BE0DD9E710449392E967C68F6993F6C548243B709892E83683C73E140353F093D034594D0A2B399ACD177963AB73E3473DE5CC2817C118765028AB7D76FE9CCF15F7857AF06E44183CC8EF7CF0FC180A66DF98DB77BCD1B37939A577A66F030622AA174F56A625B2AB465372917E387CE03C8F3AC9F4885544AFFA22717E40CAFF19A24C3419CC98CC9D28A6C292913FCC148924ADBB98BA33D8DB82E4930639E785D92A33E199BEE99034DC9E29418BA9A750EB5E589B9F99DB4B4F6884CF823BA274E5876C1965E6FD428AA9B48CCD4FAA29EDDFCAE092BD8B332D5A710CEFCA2B9049C120DD2F1D14B091554E5162E9DBAD5FE920DD24776A6D59AA9A8D9D";
                    string exp_str = "010001";

                    // The file must contain hex text; an odd number of digits makes
                    // StringToByteArrayFastest throw, and that exception escapes this method.
                    var data = File.ReadAllText(certPath);
                    var rsa = new RSACryptoServiceProvider();
                    var rsaParameters = new RSAParameters();
                    rsaParameters.Modulus = StringToByteArrayFastest(mod_str);
                    rsaParameters.Exponent = StringToByteArrayFastest(exp_str);
                    rsa.ImportParameters(rsaParameters);
                    // Verifies the file's signature over the ASCII bytes of the SLC using SHA-256
                    // and the embedded public key; a match is the only way past a present file.
                    if (rsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(slc), SHA256.Create(), StringToByteArrayFastest(data)))
                    {
                        return;
                    }
                }
                // A missing file and a failed verification both end up here, and the exception
                // propagates out of Init.
                string exception_str = System.Reflection.Assembly.GetExecutingAssembly().Location + ": Incompatible version! (" + EnvironmentManager.Instance.LicenseManager.SLC + ")";
                PluginTrace.TraceError(">>>>>>>>> " + exception_str);
                throw new Exception(exception_str);
            }
        }

        /// <summary>
        /// Turns a hex string into bytes, two digits per byte with the high nibble first; for
        /// example "1A" gives (1 &lt;&lt; 4) + 10 = 26. The string must have an even length, and
        /// characters are not validated.
        /// </summary>
        private static byte[] StringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Maps a hex digit by its character code: '7' (55) gives 55 - 48 = 7, 'A' (65) gives 65 -
        /// 55 = 10, and 'f' (102) gives 102 - 87 = 15. Characters that are not hex digits give
        /// meaningless values rather than an error.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = (int)hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public override void Init()
        {
            // Runs first so that a failed check throws before any node, manager or background
            // plug-in is assigned.
            CheckEnvironment();

            _actionManager = new SPCPanelActionMgr();

            AdminPlacementHint = AdminPlacementHint.StandardNode;

            // The same list is attached to both panel nodes, so both expose the same three
            // permissions.
            List<SecurityAction> securityActions = new List<SecurityAction>()
            {
                new SecurityAction("GENERIC_WRITE", MetaConfig.getText("Manage")),
                new SecurityAction("GENERIC_READ", MetaConfig.getText("Read")),
                new SecurityAction("RESET", MetaConfig.getText("Reset panel")),
            };

            // The zone node names the area kind as its parent and is placed below as the only
            // child of AreaNode, which gives the hierarchy panel, area, zone.
            ItemNode ZoneNode = new ItemNode(SPCMipPluginConfiguration.SPCMipZoneKind, SPCMipPluginConfiguration.SPCMipAreaKind,
                MetaConfig.getText("ZONE_SINGLE"), MetaConfig.GetIconImage("SPCZone"),
                MetaConfig.getText("ZONE_MULTIPLE"), MetaConfig.GetIconImage("SPCZones"),
                Category.Text, true, ItemsAllowed.Many, SPC_ZoneItemMgr, null)
            {
                MapIcon = MetaConfig.GetIcon("SPCZone"),
                MapIconDictionary = MetaConfig.GetIconsForType("ZONE"),
                PlacementHint = PlacementHint.Camera
            };

            ItemNode OutputNode = new ItemNode(SPCMipPluginConfiguration.SPCMipOutputKind, SPCMipPluginConfiguration.SPCMipPanelKind,
                MetaConfig.getText("OUTPUT_SINGLE"), MetaConfig.GetIconImage("SPCOutput"),
                MetaConfig.getText("OUTPUT_MULTIPLE"), MetaConfig.GetIconImage("SPCOutputs"),
                Category.Text, true, ItemsAllowed.Many, SPC_OutputItemMgr, null)
            {
                MapIcon = MetaConfig.GetIcon("SPCOutput"),
                MapIconDictionary = MetaConfig.GetIconsForType("OUTPUT"),
                PlacementHint = PlacementHint.Camera
            };

            ItemNode AreaNode = new ItemNode(SPCMipPluginConfiguration.SPCMipAreaKind, SPCMipPluginConfiguration.SPCMipPanelKind,
                MetaConfig.getText("AREA_SINGLE"), MetaConfig.GetIconImage("SPCArea"),
                MetaConfig.getText("AREA_MULTIPLE"), MetaConfig.GetIconImage("SPCAreas"),
                Category.Text, true, ItemsAllowed.Many, SPC_AreaItemMgr, new List<ItemNode>() { ZoneNode })
            {
                MapIcon = MetaConfig.GetIcon("SPCArea"),
                MapIconDictionary = MetaConfig.GetIconsForType("AREA"),
                PlacementHint = PlacementHint.Camera
            };

            ItemNode DoorNode = new ItemNode(SPCMipPluginConfiguration.SPCMipDoorKind, SPCMipPluginConfiguration.SPCMipPanelKind,
                MetaConfig.getText("Door"), MetaConfig.GetIconImage("SPCDoor"),
                MetaConfig.getText("Doors"), MetaConfig.GetIconImage("SPCDoors"),
                Category.Text, true, ItemsAllowed.Many, SPC_DoorItemMgr, null)
            {
                MapIcon = MetaConfig.GetIcon("SPCDoor"),
                MapIconDictionary = MetaConfig.GetIconsForType("DOOR"),
                PlacementHint = PlacementHint.Camera
            };

            // These become the children of the panel node; outputs and doors hang directly under a
            // panel, and zones hang under areas.
            List<ItemNode> itemNode = new List<ItemNode>() { AreaNode, OutputNode, DoorNode };

            // The panel is the top-level node, so it uses Guid.Empty as its parent kind.
            _itemNodes = new List<ItemNode>{
                new ItemNode(SPCMipPluginConfiguration.SPCMipPanelKind, Guid.Empty,
                    MetaConfig.getText("PANEL_SINGLE"), MetaConfig.GetIconImage("SPCPanel"),
                    MetaConfig.getText("PANEL_MULTIPLE"), MetaConfig.GetIconImage("SPCPanels"),
                    Category.Text, true, ItemsAllowed.Many, SPC_PanelItemMgr,itemNode, null)
                    {
                        SecurityActions = securityActions,
                        MapIcon = MetaConfig.GetIcon("SPCPanel"),
                        MapIconDictionary = MetaConfig.GetIconsForType("PANEL"),
                        PlacementHint = PlacementHint.Camera
                    },
            };

            // An extra panel-config node is added only in the Normal environment. It reuses the
            // panel manager and security actions, has no children, and uses map-overlay placement.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Normal)
            {

                _itemNodes.Add(new ItemNode(SPCMipPluginConfiguration.SPCMipPanelConfigKind, Guid.Empty,
                            MetaConfig.getText("PANEL_SINGLE"), MetaConfig.GetIconImage("SPCPanel"),
                            MetaConfig.getText("PANEL_MULTIPLE"), MetaConfig.GetIconImage("SPCPanels"),
                            Category.Text, true, ItemsAllowed.Many, SPC_PanelItemMgr, null, null)
                {
                    SecurityActions = securityActions,
                    MapIcon = MetaConfig.GetIcon("SPCPanel"),
                    MapIconDictionary = MetaConfig.GetIconsForType("PANEL"),
                    PlacementHint = PlacementHint.MapOverlay
                });
            }

            // Exactly one background plug-in is registered and handed to the platform through
            // BackgroundPlugins.
            _backgroundPlugins = new List<BackgroundPlugin>
            {
                new SPCMipPlugin.Background.SPCMipBackgroundplugin() 
            };
        }


        public override Guid Id
        {
            get { return SPCMipPluginConfiguration.SPCMipPluginId; }
        }

        public override Guid SharedNodeId
        {
            get { return SPCMipPluginConfiguration.PluginSharedNodeId; }
        }

        public override string Name
        {
            get { return MetaConfig.getText(SPCMipPluginConfiguration.PluginName); }
        }

        public override string SharedNodeName
        {
            get { return MetaConfig.getText(SPCMipPluginConfiguration.PluginSharedName); }
        }

        public override string Manufacturer
        {
            get { return "Zalmelia VOF"; }
        }

        public override string VersionString
        {
            get { return "1.1.0.0"; }
        }

        public override System.Drawing.Image Icon
        {
            get { return VideoOS.Platform.UI.Util.ImageList.Images[VideoOS.Platform.UI.Util.HardwareIx]; }
        }

        public override System.Collections.ObjectModel.Collection<VideoOS.Platform.License.LicenseInformation> PluginLicenseRequest
        {
            get
            {
                // When licensing is switched on, the license request comes from SPCLicenseHandler;
                // otherwise the base class default is used.
                if (SPCMipPluginConfiguration.doLicensing)
                    return SPCLicenseHandler.GetLicenseInformations();
                return base.PluginLicenseRequest;
            }
        }

        public override List<ItemNode> ItemNodes
        {
            get
            {
                return _itemNodes;
            }
        }

        /// <summary>
        /// Each call creates a new HelpPage and overwrites the stored reference.
        /// </summary>
        public override UserControl GenerateUserControl()
        {
            _treeNodeInfoUserControl = new HelpPage();
            return _treeNodeInfoUserControl;
        }

        public override ActionManager ActionManager
        {
            get
            {
                return _actionManager;
            }
        }

        public override List<VideoOS.Platform.Client.ViewItemPlugin> ViewItemPlugins
        {
            // Returning null registers no view-item plug-ins; OptionsDialogPlugins below does the
            // same for options dialogs.
            get { return null; }
        }

        public override List<VideoOS.Platform.Client.OptionsDialogPlugin> OptionsDialogPlugins
        {
            get { return null; }
        }

        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }
    }

    /// <summary>
    /// Static identifiers and switches read by the plug-in definition, its node tree and
    /// CheckEnvironment.
    /// </summary>
    public class SPCMipPluginConfiguration
    {
        // MIP Plugin id constants
        internal static Guid SPCMipPluginId = new Guid("D5252A6D-DE0B-4CEF-B5D4-33AC8F7BEF29");
        /// <summary>
        /// Kind GUIDs that tie each ItemNode to its item manager and give a child node its parent
        /// kind.
        /// </summary>
        internal static Guid SPCMipPanelKind = new Guid("D1B6DC10-F37C-4C05-B94D-D15B14D2A573");
        internal static Guid SPCMipPanelConfigKind = new Guid("4338E0ED-BD03-41E9-B0CE-7B9877E958D3");
        internal static Guid SPCMipDoorKind = new Guid("DA3175C7-CA43-40DB-8C9C-7C2186AF86FE");
        internal static Guid SPCMipAreaKind = new Guid("D6A4DB9C-3AC5-4BFE-B067-F8B4500B7C6C");
        internal static Guid SPCMipZoneKind = new Guid("F10155D1-1C9B-4BA6-8859-94504E4BEAC1");
        internal static Guid SPCMipOutputKind = new Guid("840F9443-8BDF-4366-8565-52F428D760AE");

        internal static Guid PluginSharedNodeId = new Guid("8F5E9651-6222-4DC5-AE52-AE7DC05EF7D9");
        internal static Guid BackgroundId = new Guid("BD978D67-FB2A-43A1-9605-3D2ED1C51FAC");

        internal static Guid CreateGUIDPrivate = new Guid("91F1A777-39A2-49AA-9E9B-8F577CD08C06");
        internal static string PluginName = "SPC Milestone Plugin";
        internal static string PluginSharedName = "SPC Link";

        internal static string PluginNameShort = "SPCMilestone";

        internal static string ComProgram = "\\\\SPCLink.exe";

        /// <summary>
        /// Substring filters that CheckEnvironment matches against the host's window title or
        /// service name to decide whether signature verification runs.
        /// </summary>
        internal static string checkVersionEnable = "";
        internal static string checkVersionDisable = "Siemens";

        /// <summary>
        /// Read by PluginLicenseRequest to choose between the plug-in's own license information and
        /// the base default.
        /// </summary>
        internal static bool doLicensing = true;
        internal static string ServerLicenseId = "SPC-Milestone License";
    }
}
