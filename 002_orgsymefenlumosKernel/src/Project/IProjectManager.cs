using System;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Manager for creating, loading, saving and closing projects.
    /// </summary>
    public interface IProjectManager : IGUIProjectManager, ILumosManager, ILumosService
    {
        /// <summary>
        /// Dispatched when a project has been loaded.
        /// </summary>
        event EventHandler ProjectLoaded;

        /// <summary>
        /// The ID of the current project.
        /// </summary>
        string CurrentProjectID { get; }

        /// <summary>
        /// The file version of the current project, if known.
        /// </summary>
        int? CurrentProjectFileVersion { get; }

        /// <summary>
        /// Register a project resource which is saved and loaded with the project.
        /// </summary>
        IProjectResource<T> registerProjectResource<T>(string name, string managedTreeNodeName, IProjectResourceUser<T> owner, string contentDescription) where T : class, IProjectItem;

        /// <summary>
        /// Create a new project.
        /// </summary>
        bool newProject(string sessionName);

        /// <summary>
        /// Load a project from a file.
        /// </summary>
        bool loadProject(string filename, string sessionName);

        /// <summary>
        /// Close the current project.
        /// </summary>
        void closeProject(string sessionName);

        /// <summary>
        /// Save the current project to a file.
        /// </summary>
        bool saveProject(string filename, string sessionName);
    }
}
