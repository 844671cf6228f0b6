// Stand-in for the host SDK's configuration item and its map context menu entry.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace VideoOS.Platform
{
    public class Item
    {
        private Dictionary<string, string> _properties = new Dictionary<string, string>();
        private Collection<MapAlarmContextMenu> _contextMenu = new Collection<MapAlarmContextMenu>();
        private Guid _mapIconKey;

        public FQID FQID { get; set; }
        public string Name { get; set; }

        public Dictionary<string, string> Properties
        {
            get { return _properties; }
            set { _properties = value ?? new Dictionary<string, string>(); }
        }

        public Item()
        {
        }

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        /// <summary>
        /// The stored item whose object id is this item's parent id, or null.
        /// </summary>
        public virtual Item GetParent()
        {
            if (FQID == null)
                return null;
            return Configuration.Instance.GetItem(new FQID { ObjectId = FQID.ParentId });
        }

        public virtual Collection<MapAlarmContextMenu> ContextMenu
        {
            get { return _contextMenu; }
            set { _contextMenu = value; }
        }

        public virtual Guid MapIconKey
        {
            get { return _mapIconKey; }
            set { _mapIconKey = value; }
        }
    }

    public class MapAlarmContextMenu
    {
        public string Text { get; }
        public string Command { get; }
        public Icon Icon { get; }

        public MapAlarmContextMenu(string text, string command, Icon icon)
        {
            Text = text;
            Command = command;
            Icon = icon;
        }
    }
}
