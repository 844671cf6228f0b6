// Stand-in for the host SDK's item configuration store; kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform
{
    public class Configuration
    {
        private class Stored
        {
            public Guid PluginId;
            public Item Item;
        }

        /// <summary>
        /// Copies in save order; a saved item replaces the stored one with the same object id in place.
        /// </summary>
        private readonly List<Stored> _items = new List<Stored>();

        public static Configuration Instance { get; } = new Configuration();

        private static Item Copy(Item item)
        {
            return new Item(item.FQID.Copy(), item.Name) { Properties = new Dictionary<string, string>(item.Properties) };
        }

        public void SaveItemConfiguration(Guid pluginId, Item item)
        {
            var stored = new Stored { PluginId = pluginId, Item = Copy(item) };
            lock (_items)
            {
                int ix = _items.FindIndex(s => s.Item.FQID.ObjectId == item.FQID.ObjectId);
                if (ix < 0)
                    _items.Add(stored);
                else
                    _items[ix] = stored;
            }
        }

        public void DeleteItemConfiguration(Guid pluginId, Item item)
        {
            lock (_items)
            {
                _items.RemoveAll(s => s.PluginId == pluginId && s.Item.FQID.ObjectId == item.FQID.ObjectId);
            }
        }

        public Item GetItem(FQID fqid)
        {
            lock (_items)
            {
                Stored stored = _items.FirstOrDefault(s => s.Item.FQID.ObjectId == fqid.ObjectId);
                return stored == null ? null : Copy(stored.Item);
            }
        }

        /// <summary>
        /// Items of that kind; with a parent item only those whose parent id is its object id.
        /// </summary>
        public List<Item> GetItemConfigurations(Guid pluginId, Item parentItem, Guid kind)
        {
            lock (_items)
            {
                return _items.Where(s => s.PluginId == pluginId && s.Item.FQID.Kind == kind
                        && (parentItem == null || s.Item.FQID.ParentId == parentItem.FQID.ObjectId))
                    .Select(s => Copy(s.Item)).ToList();
            }
        }
    }
}
