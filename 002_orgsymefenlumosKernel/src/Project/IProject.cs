using System;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The interface to describe a LUMOS project.
    /// </summary>
    public interface IProject : IGUIProject, ILookupable, IDisposable
    {
        /// <summary>
        /// Readable and writable, so project lifecycle code can move the project between states.
        /// </summary>
        EProjectState State { get; set; }

        /// <summary>
        /// Add a resource container.
        /// </summary>
        void AddProjectContainer(IProjectContainer container);

        /// <summary>
        /// Initiater for the saving process.
        /// </summary>
        void saveProject(LumosIOContext context);
    }
}
