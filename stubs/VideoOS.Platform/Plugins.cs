// Stand-in for the host SDK's background, view item and options dialog plug-in base classes.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();

        /// <summary>
        /// The host environments the plug-in runs in; none unless a plug-in names them.
        /// </summary>
        public virtual List<EnvironmentType> TargetEnvironments
        {
            get { return new List<EnvironmentType>(); }
        }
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
