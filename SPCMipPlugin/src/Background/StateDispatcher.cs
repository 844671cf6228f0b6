using VideoOS.Platform;

namespace SPCMipPlugin.Background
{
    /// <summary>
    /// Tells the host that an item's state changed, so maps redraw its icon and menu.
    /// </summary>
    internal static class StateDispatcher
    {
        internal static void ItemChanged(Item item)
        {
            EventServerControl.Instance.ItemStatusChanged(item);
        }
    }
}
