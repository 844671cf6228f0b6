// Stand-in for the host SDK's event server control: tells the maps that an item's icon or menu changed.
using System;
using System.Linq;

namespace VideoOS.Platform
{
    public class EventServerControl
    {
        public static EventServerControl Instance { get; } = new EventServerControl();

        /// <summary>
        /// Raised after every change report, so a host or test can watch what a map would read.
        /// </summary>
        public event Action<Item> ItemChanged;

        public void ItemContextMenuChanged(Item item)
        {
            Changed(item);
        }

        public void ItemStatusChanged(Item item)
        {
            Changed(item);
        }

        /// <summary>
        /// Reads the icon key and menu as a map would and writes them on one console line.
        /// </summary>
        private void Changed(Item item)
        {
            string menu = string.Join(",", item.ContextMenu.Select(m => m.Command));
            Console.WriteLine("MAP {0} icon={1} menu={2}", item.Name, item.MapIconKey, menu);
            ItemChanged?.Invoke(item);
        }
    }
}
