// Stand-in for the host SDK's plug-in definition base class and the enums its item nodes use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform
{
    public enum AdminPlacementHint
    {
        StandardNode
    }

    public enum Category
    {
        Text
    }

    public enum ItemsAllowed
    {
        Many
    }

    public enum PlacementHint
    {
        Camera,
        MapOverlay
    }

    public abstract class PluginDefinition
    {
        public abstract void Init();

        public virtual void Close()
        {
        }

        public abstract Guid Id { get; }

        public virtual Guid SharedNodeId
        {
            get { return Guid.Empty; }
        }

        public abstract string Name { get; }

        public virtual string SharedNodeName
        {
            get { return null; }
        }

        public virtual string Manufacturer
        {
            get { return null; }
        }

        public virtual string VersionString
        {
            get { return null; }
        }

        public virtual Image Icon
        {
            get { return null; }
        }

        public virtual Collection<License.LicenseInformation> PluginLicenseRequest
        {
            get { return new Collection<License.LicenseInformation>(); }
        }

        public virtual List<Admin.ItemNode> ItemNodes
        {
            get { return null; }
        }

        public virtual UserControl GenerateUserControl()
        {
            return null;
        }

        public virtual RuleAction.ActionManager ActionManager
        {
            get { return null; }
        }

        public virtual List<Client.ViewItemPlugin> ViewItemPlugins
        {
            get { return null; }
        }

        public virtual List<Client.OptionsDialogPlugin> OptionsDialogPlugins
        {
            get { return null; }
        }

        public virtual List<Background.BackgroundPlugin> BackgroundPlugins
        {
            get { return null; }
        }

        public AdminPlacementHint AdminPlacementHint { get; set; }
    }
}
