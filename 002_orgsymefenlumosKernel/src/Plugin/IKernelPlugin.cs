using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LumosLIB.Attributes;
using LumosLIB.Kernel.Plugin;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Plugin
{
    /// <summary>
    /// Interface for Kernel plugins.
    /// </summary>
    [AssemblyScanInterface]
    public interface IKernelPlugin : IPlugin, IDisposable
    {
        /// <summary>
        /// The method which gets invoked to intialize the plugin.
        /// </summary>
        void initializePlugin(IKernelPluginContext context);

        #region LumosManager

        /// <summary>
        /// All types which are emitted by this manager.
        /// </summary>
        ReadOnlyCollection<Type> EmitTypes { get; }

        /// <summary>
        /// Type emissions in a struct which can be passed to the ManagerContainer.
        /// Don't forget to fill this with values which point from the base type to the real type.
        /// </summary>
        Dictionary<Type, Type> EmitMapping { get; set; }

        /// <summary>
        /// Whether the manager contains unsaved changes.
        /// </summary>
        bool Dirty { get; }

        /// <summary>
        /// Load project method for plugin load/save implementation.
        /// </summary>
        void loadProject(LumosIOContext context);

        /// <summary>
        /// Save project method for plugin load save implementation.
        /// </summary>
        void saveProject(LumosIOContext context);

        /// <summary>
        /// Called after a project closed.
        /// </summary>
        void closeProject(LumosIOContext context);

        #endregion LumosManager
    }
}
