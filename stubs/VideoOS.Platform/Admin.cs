// Stand-in for the host SDK's administration types: item tree nodes, item managers, security actions.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace VideoOS.Platform.Admin
{
    public class SecurityAction
    {
        public string Id { get; }
        public string Name { get; }

        public SecurityAction(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class ItemNode
    {
        public Guid Kind { get; }
        public Guid ParentKind { get; }
        public string SingularName { get; }
        public Image SingularIcon { get; }
        public string PluralName { get; }
        public Image PluralIcon { get; }
        public ItemManager ItemManager { get; }
        public List<ItemNode> Children { get; }
        public Icon MapIcon { get; set; }
        public Dictionary<Guid, Icon> MapIconDictionary { get; set; }
        public PlacementHint PlacementHint { get; set; }
        public List<SecurityAction> SecurityActions { get; set; }

        public ItemNode(Guid kind, Guid parentKind, string sgName, Image sgIcon, string plName, Image plIcon,
            Category category, bool includeInExport, ItemsAllowed itemsAllowed, ItemManager itemManager, List<ItemNode> children)
        {
            Kind = kind;
            ParentKind = parentKind;
            SingularName = sgName;
            SingularIcon = sgIcon;
            PluralName = plName;
            PluralIcon = plIcon;
            ItemManager = itemManager;
            Children = children;
        }

        public ItemNode(Guid kind, Guid parentKind, string sgName, Image sgIcon, string plName, Image plIcon,
            Category category, bool includeInExport, ItemsAllowed itemsAllowed, ItemManager itemManager, List<ItemNode> children, object extra)
            : this(kind, parentKind, sgName, sgIcon, plName, plIcon, category, includeInExport, itemsAllowed, itemManager, children)
        {
        }
    }

    public abstract class ItemManager
    {
        public abstract Item GetItem(FQID fqid);

        public virtual UserControl GenerateDetailUserControl()
        {
            return null;
        }

        public virtual void ReleaseUserControl()
        {
        }

        public virtual void FillUserControl(Item item)
        {
        }

        public virtual void ClearUserControl()
        {
        }

        public virtual bool ValidateAndSaveUserControl()
        {
            return true;
        }

        public virtual Item CreateItem(Item parentItem, FQID suggestedFQID)
        {
            return null;
        }

        public virtual void DeleteItem(Item item)
        {
        }

        public virtual Collection<Data.EventGroup> GetKnownEventGroups(CultureInfo culture)
        {
            return null;
        }

        public virtual Collection<Data.EventType> GetKnownEventTypes(CultureInfo culture)
        {
            return null;
        }
    }
}
