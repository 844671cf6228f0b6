// Stand-in for the host SDK's background, view item and options dialog plug-in base classes.
using System;

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
    }
}

namespace VideoOS.Platform.Client
{
    public abstract class ViewItemPlugin
    {
    }

    public abstract class OptionsDialogPlugin
    {
    }
}
